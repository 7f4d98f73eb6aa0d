/*
 * Builds two floating overlay panels on the Overlay base: a card that shows the progress, result
 * or error of an AI action, and a small pill that shows microphone level and elapsed time while
 * recording. Callers drive each panel through state methods. The card goes from ShowWorking to
 * ShowResult or ShowError. The pill goes from Listening, through repeated Update calls, to
 * Transcribing. The card keeps the latest result text so Copy and Replace act on it. The pill
 * keeps a fixed ring buffer of levels that Render turns into bar heights.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumina.Mac.Native;

namespace Lumina.Mac.Ui;

/// <summary>
/// AI results card: streams text in, Replace / Copy / Dismiss.
/// </summary>
public sealed class AiResultCard : Overlay
{
    readonly TextBlock title;
    readonly TextBlock status;
    readonly SelectableTextBlock body;
    readonly Button replace;
    readonly Button copy;
    /// <summary>
    /// Text of the latest ShowResult call. It stays empty until that method runs.
    /// </summary>
    string result = "";
    /// <summary>
    /// Raised with the stored result, not the body text, after the card has dismissed itself.
    /// </summary>
    public event Action<string>? Replace;

    public AiResultCard() : base(16)
    {
        title = new TextBlock { FontSize = 17, FontWeight = FontWeight.SemiBold };
        status = new TextBlock { FontSize = 12, Foreground = Look.Brush(Look.TextFaint), Margin = new Thickness(0, 2, 0, 0) };
        body = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 12, 0, 0) };
        replace = new Button { Content = "Replace selection", Classes = { "primary" }, Margin = new Thickness(0, 0, 8, 0) };
        copy = new Button { Content = "Copy" };

        var panel = new StackPanel { Width = 440, Margin = new Thickness(18, 14, 18, 16) };

        var head = new DockPanel();
        var close = new Button { Content = "×", Classes = { "flat" }, FontSize = 15, Padding = new Thickness(8, 0) };
        close.Click += (_, _) => Dismiss();
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var titles = new StackPanel();
        titles.Children.Add(new TextBlock { Text = "LUMINA AI", FontSize = 10.5, FontWeight = FontWeight.Bold, Foreground = Look.Brush(Look.Pro) });
        titles.Children.Add(title);
        titles.Children.Add(status);
        head.Children.Add(titles);
        panel.Children.Add(head);

        panel.Children.Add(new ScrollViewer { Content = body, MaxHeight = 320 });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        replace.Click += (_, _) => { Dismiss(); Replace?.Invoke(result); };
        // The button label changes to "Copied" as feedback. ShowResult sets it back to "Copy" for
        // the next result.
        copy.Click += (_, _) => { Pasteboard.SetText(result); copy.Content = "Copied"; };
        actions.Children.Add(replace);
        actions.Children.Add(copy);
        panel.Children.Add(actions);

        Content = panel;
    }

    public void ShowWorking(string label)
    {
        title.Text = label;
        status.Text = "Working…";
        body.Text = "";
        // Hides the body and both actions while waiting. ShowError and ShowResult each show again
        // only what they need.
        body.IsVisible = replace.IsVisible = copy.IsVisible = false;
    }

    /// <summary>
    /// Leaves the title as ShowWorking set it, and leaves Replace and Copy hidden. The error brush
    /// stays on the body until ShowResult resets it.
    /// </summary>
    public void ShowError(string error)
    {
        status.Text = "Couldn't finish";
        body.Text = error;
        body.Foreground = Look.Brush(Look.Bad);
        body.IsVisible = true;
    }

    public void ShowResult(string label, string text, bool canReplace, int remainingToday)
    {
        result = text;
        title.Text = label;
        // A negative count means there is no quota to show. For example, 5 gives "5 AI actions
        // left today" and -1 gives "Review before using it".
        status.Text = remainingToday >= 0 ? $"{remainingToday} AI actions left today" : "Review before using it";
        body.Text = text;
        body.Foreground = Look.Brush(Look.Text);
        body.IsVisible = true;
        replace.IsVisible = canReplace;
        copy.IsVisible = true;
        copy.Content = "Copy";
    }
}

public sealed class VoicePill : Overlay
{
    const int Bars = 28;
    readonly Rectangle[] bars = new Rectangle[Bars];
    /// <summary>
    /// Ring buffer of the last Bars samples. head is the slot the next sample will fill, which is
    /// also the oldest slot once the buffer has wrapped.
    /// </summary>
    readonly float[] levels = new float[Bars];
    readonly Ellipse dot;
    readonly TextBlock timer, hint;
    readonly StackPanel wave;
    int head;

    public VoicePill() : base(14)
    {
        dot = new Ellipse { Width = 9, Height = 9, Fill = Look.Brush("#FF453A"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        timer = new TextBlock { FontSize = 12.5, Width = 38, Foreground = Look.Brush(Look.TextDim), VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Menlo") };
        hint = new TextBlock { FontSize = 11.5, Foreground = Look.Brush(Look.TextFaint), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        wave = new StackPanel { Orientation = Orientation.Horizontal, Height = 26, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < Bars; i++)
        {
            bars[i] = new Rectangle { Width = 3, Height = 3, RadiusX = 1.5, RadiusY = 1.5,
                Fill = new SolidColorBrush(Look.Accent), Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
            wave.Children.Add(bars[i]);
        }
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 8) };
        panel.Children.Add(dot);
        panel.Children.Add(timer);
        panel.Children.Add(wave);
        panel.Children.Add(hint);
        Content = panel;
    }

    public void Listening(string releaseHint)
    {
        // Clears the buffer and head so a new recording starts flat. It also restores the red dot,
        // wave and hint margin that Transcribing changed.
        Array.Clear(levels);
        head = 0;
        Render();
        dot.Fill = Look.Brush("#FF453A");
        wave.IsVisible = true;
        timer.Text = "0:00";
        hint.Margin = new Thickness(12, 0, 0, 0);
        hint.Text = releaseHint;
    }

    public void Transcribing()
    {
        dot.Fill = new SolidColorBrush(Look.Accent);
        wave.IsVisible = false;
        timer.Text = "";
        // The wave is hidden and the timer is blank here, so the margin is dropped and the hint
        // sits right after the dot.
        hint.Margin = new Thickness(0);
        hint.Text = "Transcribing…";
    }

    public void Update(float level, TimeSpan elapsed)
    {
        levels[head] = level;
        // Wraps around: after 28 updates head is back at 0 and starts overwriting the oldest
        // samples.
        head = (head + 1) % Bars;
        // Minutes are not capped at 59. For example, 75.4 seconds shows as "1:15" and 61 minutes
        // shows as "61:00".
        timer.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        Render();
    }

    void Render()
    {
        // The waveform scrolls right-to-left: index 0 is the oldest sample.
        for (int i = 0; i < Bars; i++)
        {
            // Starting at head walks from oldest to newest. With head 5, bar 0 reads slot 5, bar
            // 23 reads slot 0, and bar 27 reads slot 4, the newest sample.
            int b = (head + i) % Bars;
            float level = levels[b];
            // Heights range from 3 to 24. The square root raises quiet levels, and the cap is
            // reached from about 0.39. For example, level 0.25 gives sqrt 0.5, times 1.6 is 0.8,
            // so the height is 3 + 16.8 = 19.8.
            bars[i].Height = 3 + Math.Min(1f, Math.Sqrt(level) * 1.6) * 21;
            // Opacity ramps from 0.45 on the oldest bar to about 0.98 on the newest (i = 27).
            bars[i].Opacity = 0.45 + 0.55 * ((i) / (double)Bars);
        }
    }
}
