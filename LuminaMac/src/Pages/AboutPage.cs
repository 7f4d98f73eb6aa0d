/*
 * Builds the read-only About page: a card listing each shortcut from the current settings, a card
 * of privacy statements, a version hint and a row of link buttons. All of it is assembled once in
 * the constructor, so shortcuts changed later are not reflected until a new page is built. The
 * StackPanel helper lets a panel be filled inline inside a builder chain.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using Lumina.Core;
using Page = Lumina.Mac.Ui.Page;

namespace Lumina.Mac.Pages;

public sealed class AboutPage : Page
{
    public AboutPage(MacController ctrl) : base(ctrl, "About Lumina", "System-wide autocomplete, autocorrect and grammar help that you control.")
    {
        Body.Children.Add(Section("Shortcuts"));
        // An empty pick modifier shows "Off". Otherwise the modifier plus "+1" is formatted for
        // macOS, every trailing '1' is trimmed, and "1…9" is appended, so one label covers all
        // nine numbered picks.
        string pick = string.IsNullOrEmpty(S.PickModifier) ? "Off" : HotkeySpec.FormatMac(S.PickModifier + "+1").TrimEnd('1') + "1…9";
        // Each Row gets an empty description, the key caps as its right-hand control and the
        // shared accent colour; Card.Add returns the card, so the rows chain.
        Body.Children.Add(new Card()
            .Add(Row("Accept the highlighted suggestion or grammar fix", "", Caps(S.AcceptKey), "", "#7C8CFF"))
            .Add(Row("Insert that numbered suggestion", "", new TextBlock { Text = pick, FontWeight = FontWeight.SemiBold }, "", "#7C8CFF"))
            .Add(Row("Move the highlight to another suggestion", "", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }.Tap(h => { h.Children.Add(Caps(S.PrevChoiceKey)); h.Children.Add(Caps(S.NextChoiceKey)); }), "", "#7C8CFF"))
            .Add(Row("Dismiss the suggestion", "", Caps(S.DismissKey), "", "#7C8CFF"))
            .Add(Row("Right after an autocorrect: undo it and keep your spelling", "", Caps("backspace"), "", "#7C8CFF"))
            .Add(Row("Check the selected text", "", Caps(S.GrammarHotkey), "", "#7C8CFF"))
            .Add(Row("Lumina AI actions on the selection", "", Caps(S.RewriteHotkey), "", "#7C8CFF"))
            .Add(Row("Summarize the selection with Lumina AI", "", Caps(S.SummarizeHotkey), "", "#7C8CFF"))
            .Add(Row("Hold to talk (voice typing)", "", Caps(S.VoiceKey), "", "#7C8CFF"))
            .Add(Row("Pause / resume everywhere", "", Caps(S.PauseHotkey), "", "#7C8CFF")));

        Body.Children.Add(Section("Privacy"));
        // These rows pass null as the control, so they carry only a title and an explanatory line.
        Body.Children.Add(new Card()
            .Add(Row("Local by default", "Dictionary, grammar rules and your memory all live on this Mac (~/Library/Application Support/Lumina).", null, "", "#7C8CFF"))
            .Add(Row("Never stores your text", "Only word counts and short word pairs are remembered, and you can inspect or erase them in Memory.", null, "", "#7C8CFF"))
            .Add(Row("Sensitive places are skipped", "Password fields, secure keyboard entry, private windows, excluded apps and sites are never read.", null, "", "#7C8CFF"))
            .Add(Row("No telemetry", "Lumina only goes online for your account, AI on text you select, and Memory Sync if you turn it on.", null, "", "#7C8CFF")));

        Body.Children.Add(Hint("Lumina 2.0 · native app for macOS"));
        // The 8-unit top margin separates the link buttons from the version hint above.
        Body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 8, 0, 0) }
            .Tap(h => { h.Children.Add(LinkButton("Terms", "https://app.example/terms")); h.Children.Add(LinkButton("Privacy", "https://app.example/privacy")); h.Children.Add(LinkButton("Security", "https://app.example/security")); }));
    }
}

internal static class StackPanelExt
{
    /// <summary>
    /// Runs the action on the panel and returns the same panel, so children can be added without
    /// leaving an expression.
    /// </summary>
    public static StackPanel Tap(this StackPanel panel, Action<StackPanel> action) { action(panel); return panel; }
    /// <summary>Marks the block as secondary text (the "dim" style) and returns it.</summary>
    public static TextBlock Dim(this TextBlock block) { block.Classes.Add("dim"); return block; }
}
