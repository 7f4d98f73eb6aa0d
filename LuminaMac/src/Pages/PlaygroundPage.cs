/*
 * Builds a practice page: a multi-line wrapping text box followed by a card of example phrases,
 * each row telling the user what to type and which correction or suggestion to expect. All
 * controls are created once in the constructor, and the page has no refresh logic of its own.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lumina.Core;
using Lumina.Mac.Ui;
using Page = Lumina.Mac.Ui.Page;

namespace Lumina.Mac.Pages;

/// <summary>Try-it surface.</summary>
public sealed class PlaygroundPage : Page
{
    public PlaygroundPage(MacController ctrl) : base(ctrl, "Playground", "Everything here works exactly like it does in other apps. Try the examples below.")
    {
        // Multi-line wrapping text box where every feature can be tried out, as the page subtitle
        // says.
        var box = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 240, FontSize = 16,
            PlaceholderText = "Start typing…",
        };
        Body.Children.Add(new Border { Margin = new Avalonia.Thickness(0, 12, 0, 0), Child = box });
        Body.Children.Add(Section("Try this"));
        // The accept-key text is read from the settings only when the page is constructed, so a
        // later change to that key shows here only after the page is built again.
        Body.Children.Add(new Card()
            .Add(Row("Type “i think teh ”", "Autocorrect fixes it as you press space; press Delete once to undo.", icon: "check", color: "#FF9F0A"))
            .Add(Row("Type “tha”", $"Pick a suggestion with {HotkeySpec.FormatMac(S.AcceptKey)} or the numbered choices.", icon: "keyboard", color: "#7C8CFF"))
            .Add(Row("Type “I think their going home. ”", "The fix appears right by your text — Tab applies it.", icon: "grammar", color: "#BF5AF2")));
    }
}
