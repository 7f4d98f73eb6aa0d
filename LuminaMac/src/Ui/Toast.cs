/*
 * Shows an optional icon, a message and optional secondary text in one horizontal row. After a
 * delay it calls Dismiss. Each ShowMessage call replaces the content and restarts a single shared
 * DispatcherTimer, whose tick stops the timer before dismissing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lumina.Mac.Ui;

/// <summary>Brief glass pill confirming an action.</summary>
public sealed class Toast : Overlay
{
    readonly ContentControl glyph;
    readonly TextBlock text;
    readonly TextBlock sub;
    readonly DispatcherTimer timer;

    public Toast()
        : base(12)
    {
        glyph = new ContentControl { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        text = new TextBlock { FontSize = 13.5, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        sub = new TextBlock
        {
            FontSize = 12.5,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Look.Brush(Color.FromArgb(140, 235, 235, 245)),
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 8, 16, 8) };
        panel.Children.Add(glyph);
        panel.Children.Add(text);
        panel.Children.Add(sub);
        Content = panel;
        timer = new DispatcherTimer();
        timer.Tick += (_, _) =>
        {
            // Stopping first makes each countdown fire only once.
            timer.Stop();
            Dismiss();
        };
    }

    public void ShowMessage(string message, string subText = "", string icon = "", string color = "#7C8CFF", int ms = 2200)
    {
        text.Text = message;
        sub.Text = subText;
        // Hiding the empty secondary text also removes its 14-unit left margin from the row.
        sub.IsVisible = subText.Length > 0;
        // The colour string is parsed only when an icon is given, and it tints only that icon.
        glyph.Content = icon.Length > 0 ? Look.Icon(icon, 15, Look.Brush(Look.Lighten(Color.Parse(color), 1.4)), 1.8) : null;
        glyph.IsVisible = icon.Length > 0;
        timer.Interval = TimeSpan.FromMilliseconds(ms);
        // Stopping and then starting resets the countdown, so a second call within the interval
        // keeps the toast up for the full new duration.
        timer.Stop();
        timer.Start();
    }
}
