/*
 * Builds the two onboarding pictures as StackPanels. TypingDemo replays a line letter by letter on
 * a DispatcherTimer and reveals a suggestion pill that shows the accept key from settings. FixDemo
 * is fixed: a sentence with a wrong word underlined, and a pill going from that word to its
 * correction. Both take their colours, glass fill and rim from Look.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumina.Core;

namespace Lumina.Mac.Ui;

/// <summary>Onboarding tour, first picture: a line being typed with the suggestion pill and the
/// accept key from settings.</summary>
public sealed class TypingDemo : StackPanel
{
    const string Typed = "Thanks for the quick resp";
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Timer ticks into the current loop, from 0 up to Typed.Length + 12 = 37. A full loop is 38
    /// ticks of 120 ms, about 4.6 s, and its last 12 ticks hold the whole line.
    /// </summary>
    int shown;

    public TypingDemo(Settings s)
    {
        Spacing = 10;
        Margin = new Thickness(0, 18, 0, 0);
        var line = new TextBlock { FontSize = 18 };
        // The pill starts hidden, and its accept-key text is formatted once here, so a later
        // change to AcceptKey shows only in a newly built TypingDemo.
        var pill = new Border
        {
            Background = Look.GlassFill(), BorderBrush = Look.Rim, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 6), HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = false,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "response", FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Look.Accent) },
                    new TextBlock { Text = "responsible", Foreground = Look.Brush(Look.TextDim) },
                    new TextBlock { Text = HotkeySpec.FormatMac(s.AcceptKey), Foreground = Look.Brush(Look.TextFaint) },
                },
            },
        };
        Children.Add(line);
        Children.Add(pill);
        // Types the line a letter at a time; the pill appears once the word has four letters.
        timer.Tick += (_, _) =>
        {
            // After 37 the count wraps to 0, which clears the line and hides the pill before
            // typing starts again.
            shown = shown >= Typed.Length + 12 ? 0 : shown + 1;
            line.Text = Typed[..Math.Min(shown, Typed.Length)];
            // Typed has 25 characters, so the pill shows from shown 24, when the line ends in
            // "res", and stays through the hold.
            pill.IsVisible = shown >= Typed.Length - 1;
        };
        // The timer runs only while the demo is on screen; shown is kept, so a reattached demo
        // resumes where it stopped.
        AttachedToVisualTree += (_, _) => timer.Start();
        DetachedFromVisualTree += (_, _) => timer.Stop();
    }
}

/// <summary>Onboarding tour, second picture: a sentence with a "their → they're" fix pill.</summary>
public sealed class FixDemo : StackPanel
{
    public FixDemo()
    {
        Spacing = 10;
        Margin = new Thickness(0, 18, 0, 0);
        var line = new TextBlock { FontSize = 18 };
        // The line is split into three Runs so only "their" takes the underline and the Bad
        // colour.
        line.Inlines!.Add(new Avalonia.Controls.Documents.Run("I think "));
        line.Inlines.Add(new Avalonia.Controls.Documents.Run("their") { TextDecorations = TextDecorations.Underline, Foreground = Look.Brush(Look.Bad) });
        line.Inlines.Add(new Avalonia.Controls.Documents.Run(" going home."));
        Children.Add(line);
        Children.Add(new Border
        {
            Background = Look.GlassFill(), BorderBrush = Look.Rim, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 6), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "their", Foreground = Look.Brush(Look.TextFaint), TextDecorations = TextDecorations.Strikethrough },
                    new TextBlock { Text = "→", Foreground = Look.Brush(Look.TextDim) },
                    new TextBlock { Text = "they're", FontWeight = FontWeight.SemiBold, Foreground = Look.Brush(Look.Good) },
                },
            },
        });
    }
}
