/*
 * Runs a typing test on a page: text input and keys go from the prompt box into a TypingSession,
 * each stamped with the same shared stopwatch time, and a 100 ms timer also feeds that time to the
 * session between keystrokes. After every change, Render redraws the live figures and a coloured
 * window of words. When the session reports it is finished, ShowResults stops the timer, records
 * the result in TypingStats and replaces the prompt with a results panel and a chart. The session
 * field is only assigned in NewTest, so the constructor must call it before any event or tick can
 * arrive.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumina.App.Game;
using Lumina.Core;
using Lumina.Mac.Ui;
using Page = Lumina.Mac.Ui.Page;

namespace Lumina.Mac.Pages;

/// <summary>
/// Native typing practice, driven by keyboard events and a Stopwatch.
/// </summary>
public sealed class TypingGamePage : Page
{
    /// <summary>
    /// Loaded once when the page is built; it supplies the best score and streak for the header and
    /// stores each finished result.
    /// </summary>
    private readonly TypingStats stats;
    private readonly Random rng = new();
    /// <summary>
    /// Replaced as a whole with `with` expressions on every option change; it starts as a 30-second
    /// time test without punctuation or numbers.
    /// </summary>
    private GameConfig cfg = new(GameMode.Time, 30, false, false);
    /// <summary>
    /// Null until the constructor's NewTest call; every handler and Render read it without a check.
    /// </summary>
    private TypingSession session;

    private readonly TextBlock header, clock, live, prompt;
    private readonly Border promptBox;
    private readonly StackPanel results, modes;
    /// <summary>
    /// Started by NewTest and stopped by ShowResults, so it only ticks while a test is running.
    /// </summary>
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(100) };

    /// <summary>
    /// Static, so every page instance stamps keystrokes and ticks on the same monotonic clock, in
    /// seconds.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    private static double Now => Clock.Elapsed.TotalSeconds;

    public TypingGamePage(MacController ctrl) : base(ctrl, "Typing practice", "Warm up, build speed and accuracy. Tab restarts, Esc gives you new words.")
    {
        stats = TypingStats.Load();

        header = new TextBlock { Classes = { "dim" } };
        clock = new TextBlock { FontSize = 30, FontWeight = FontWeight.SemiBold };
        live = new TextBlock { Classes = { "dim" }, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        prompt = new TextBlock { FontSize = 26, TextWrapping = TextWrapping.Wrap, LineHeight = 44 };
        results = new StackPanel { IsVisible = false, Spacing = 14, Focusable = true };
        modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        Body.Children.Add(header);
        Body.Children.Add(modes);
        DockPanel dock = new() { Margin = new Thickness(0, 16, 0, 6) };
        DockPanel.SetDock(live, Dock.Right);
        dock.Children.Add(live);
        clock.Foreground = new SolidColorBrush(Look.Accent, 1);
        dock.Children.Add(clock);
        Body.Children.Add(dock);

        promptBox = new Border
        {
            Background = Look.Brush(Look.Surface), BorderBrush = Look.Brush(Look.Hairline), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(30, 22), Child = prompt, Focusable = true, Height = 180, ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Ibeam),
        };
        // Clicking gives the box focus, which text input and key events need to reach the handlers
        // attached to it.
        promptBox.PointerPressed += (_, _) => promptBox.Focus();
        Body.Children.Add(promptBox);
        Body.Children.Add(new TextBlock { Text = "Tab  restart      Esc  new words      ⌥⌫  delete word", Classes = { "dim" }, FontSize = 12, Margin = new Thickness(2, 8, 0, 0) });
        Body.Children.Add(results);

        // Registered for tunnelling so the box sees input aimed at it or anything inside it before
        // a handler further down can take it.
        promptBox.AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            // Input that arrives after the test ends is dropped, but Render still runs; every
            // character of a multi-character input gets the same timestamp.
            if (!string.IsNullOrEmpty(e.Text) && !session.Finished)
                foreach (char c in e.Text)
                    session.Type(c, Now);
            Render();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        promptBox.AddHandler(InputElement.KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The results take the keyboard while they show, so Enter and Tab reach OnKey there too.
        results.AddHandler(InputElement.KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Ticking lets the session move on without a keystroke, and the Render that follows shows
        // the results if the test finished.
        tick.Tick += (_, _) => { session.Tick(Now); Render(); };

        BuildModes();
        NewTest();
    }

    private void BuildModes()
    {
        // Rebuilt from scratch because the choice of counts depends on the current mode.
        modes.Children.Clear();
        // Keys must match GameMode names ignoring case, since the getter lowercases the mode and
        // the setter parses case-insensitively. A mode change resets Amount to that mode's
        // default: 30 for Time, 3 for Sentences, 25 otherwise; each default is one of the offered
        // options.
        modes.Children.Add(Segmented(new[] { ("time", "Time"), ("words", "Words"), ("sentences", "Sentences"), ("mywords", "My words") },
            () => cfg.Mode.ToString().ToLowerInvariant(), v => { cfg = cfg with { Mode = Enum.Parse<GameMode>(v, true) }; cfg = cfg with { Amount = cfg.Mode == GameMode.Time ? 30 : (cfg.Mode == GameMode.Sentences ? 3 : 25) }; BuildModes(); NewTest(); }));
        (string Key, string Name)[] counts = cfg.Mode switch
        {
            GameMode.Time => new[] { ("15", "15s"), ("30", "30s"), ("60", "60s"), ("120", "120s") },
            GameMode.Sentences => new[] { ("1", "1"), ("3", "3"), ("5", "5") },
            _ => new[] { ("10", "10"), ("25", "25"), ("50", "50"), ("100", "100") },
        };
        // The options don't change with the amount, so only a new test is needed, not a rebuild.
        modes.Children.Add(Segmented(counts, () => cfg.Amount.ToString(), v => { cfg = cfg with { Amount = int.Parse(v) }; NewTest(); }));
        // A one-option toggle: the getter reports "p" while punctuation is on and "" otherwise,
        // and any selection flips the flag.
        modes.Children.Add(Segmented(new[] { ("p", "Punctuation") }, () => cfg.Punctuation ? "p" : "", _ => { cfg = cfg with { Punctuation = !cfg.Punctuation }; BuildModes(); NewTest(); }));
        modes.Children.Add(Segmented(new[] { ("n", "Numbers") }, () => cfg.Numbers ? "n" : "", _ => { cfg = cfg with { Numbers = !cfg.Numbers }; BuildModes(); NewTest(); }));
    }

    /// <summary>The most used words plus the corrected forms of the rules seed the My Words test.</summary>
    private List<string> MyWords()
    {
        // Reads the store under its lock. Takes the 150 most frequent words, adds corrected rule
        // forms longer than two characters that contain no space, then keeps only all-letter words
        // without duplicates. A form such as "don't" is dropped for its apostrophe, and an empty
        // store yields an empty list.
        lock (Ctrl.Store.Sync) return Ctrl.Store.Words.OrderByDescending(kv => kv.Value.Count).Take(150).Select(kv => kv.Key)
            .Concat(Ctrl.Store.Rules.Values.Where(r => r.Corrected.Length > 2 && !r.Corrected.Contains(' ')).Select(r => r.Corrected))
            .Where(w => w.All(char.IsLetter)).Distinct().ToList();
    }

    /// <summary>
    /// With sameWords, the new session reuses the current session's list; otherwise fresh words are
    /// generated. The callback lets the session ask for n more words later, and it queries MyWords
    /// again on each call.
    /// </summary>
    private void NewTest(bool sameWords = false)
    {
        // The current words are copied before the session they belong to is replaced.
        List<string> words = sameWords ? session.Words.ToList() : WordSource.Generate(cfg, rng, MyWords());
        session = new TypingSession(cfg, words, n => WordSource.Generate(cfg, rng, MyWords(), n));
        results.IsVisible = false;
        promptBox.IsVisible = true;
        (double? best, int streak) = (stats.BestFor(cfg), stats.Streak(DateTime.Now));
        header.Text = (best is { } b ? $"Best {b:0} wpm · {cfg.Label}" : $"No record yet · {cfg.Label}") + (streak > 0 ? $"   ·   {streak}-day streak" : "   ·   start a streak today");
        tick.Start();
        Render();
        // Focus returns to the prompt so typing can begin at once, including after a results
        // button is clicked.
        promptBox.Focus();
    }

    /// <summary>
    /// Shared by the prompt box and the results panel. Tab and Esc start a test from either one,
    /// Enter only counts while results show, and Backspace with Alt or Meta deletes a whole word.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Tab restarts with the same words, during a test and on its results alike ("Tab retry").
        if (e.Key == Key.Tab) { NewTest(sameWords: true); e.Handled = true; return; }
        if (e.Key == Key.Escape) { NewTest(); e.Handled = true; return; }
        if (e.Key == Key.Back) { session.Backspace(e.KeyModifiers.HasFlag(KeyModifiers.Alt) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)); Render(); e.Handled = true; return; }
        if (e.Key == Key.Enter && results.IsVisible) { NewTest(); e.Handled = true; }
    }

    private void Render()
    {
        double now = Now;
        (double net, double raw) = session.Speeds(now);
        (int corr, int inc, _, _) = session.CharCounts();
        // No characters typed yet counts as 100%; 45 correct and 5 incorrect give 90%.
        double acc = corr + inc == 0 ? 100 : 100.0 * corr / (corr + inc);

        // Time mode shows the clock rounded up (12.3 shows 13); other modes show progress such as
        // "7/25".
        clock.Text = cfg.Mode == GameMode.Time ? $"{Math.Ceiling(session.Clock(now)):0}" : $"{session.Current}/{session.Words.Count}";
        live.Text = session.Started ? $"{net:0} wpm    {raw:0} raw    {acc:0}% acc" : "Start typing — the clock starts with your first key";

        // A window around the cursor, each word coloured glyph by glyph as it's typed.
        int first = Math.Max(0, session.Current - 8);
        // The window starts up to 8 words before the current one and holds at most 45 words; with
        // Current at 20 it shows words 12 to 56.
        InlineCollection runs = new();
        for (int i = first; i < Math.Min(session.Words.Count, first + 45); i++)
        {
            string word = session.Words[i], typed = i < session.Typed.Count ? session.Typed[i] : "";
            bool current = i == session.Current;
            // Runs over the longer of the target and the typed text, so extra typed characters
            // show after the word.
            int len = Math.Max(word.Length, typed.Length);
            for (int k = 0; k < len; k++)
            {
                Color colour;
                string glyph;
                // Where typed and target overlap, the target glyph is shown, red if the keystroke
                // differed. Extra typed characters show in a darker red. Untyped letters are shown
                // in the warning colour in words already passed, which marks skipped letters, and
                // faint in the rest.
                if (k < typed.Length && k < word.Length)
                {
                    glyph = word[k].ToString();
                    colour = typed[k] == word[k] ? Look.Text : Look.Bad;
                }
                else if (k < typed.Length) { glyph = typed[k].ToString(); colour = Look.Darken(Look.Bad, 1.6); }
                else { glyph = word[k].ToString(); colour = i < session.Current ? Look.Warn : Look.TextFaint; }
                Run run = new(glyph) { Foreground = new SolidColorBrush(colour, 1) };
                // The caret is a highlight on the next glyph to type in the current word.
                if (current && k == typed.Length)
                    run.Background = new SolidColorBrush(Look.Accent, 0.45);
                runs.Add(run);
            }
            // Once the current word is fully typed or overrun, the caret moves to the space after
            // it.
            if (current && typed.Length >= word.Length)
                runs.Add(new Run(" ") { Background = new SolidColorBrush(Look.Accent, 0.45) });
            else
                runs.Add(new Run(" "));
        }
        // The whole inline collection is replaced on every render.
        prompt.Inlines = runs;

        // The visibility check makes ShowResults run once per test, because results stay visible
        // until NewTest hides them.
        if (session.Finished && !results.IsVisible) ShowResults();
    }

    private void ShowResults()
    {
        // Stopped first so no further tick re-renders or changes the finished session.
        tick.Stop();
        GameResult result = session.Result(Now);
        // Stores the result and returns true when it beats the previous best for this
        // configuration.
        bool isBest = stats.Record(cfg, result, DateTime.Now);
        promptBox.IsVisible = false;
        results.Children.Clear();

        // Hero numbers, then the detail grid, then the WPM-over-time chart.
        StackPanel hero = new() { Orientation = Orientation.Horizontal, Spacing = 50 };
        hero.Children.Add(Stat("WPM", $"{result.Wpm:0}", Look.Accent, 64));
        hero.Children.Add(Stat("ACCURACY", $"{result.Accuracy:0}%", Look.Text, 64));
        if (isBest) hero.Children.Add(new Border { Background = Look.Brush(Look.Good, 0.18), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 8), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = "New best!", Foreground = Look.Brush(Look.Good), FontWeight = FontWeight.Bold, FontSize = 16 } });
        results.Children.Add(hero);

        WrapPanel grid = new();
        // Characters appear as correct/incorrect/extra/missed, for example "230/4/1/2".
        foreach ((string label, string value) in new (string, string)[] { ("Raw wpm", $"{result.Raw:0}"), ("Consistency", $"{result.Consistency:0}%"), ("Characters", $"{result.Correct}/{result.Incorrect}/{result.Extra}/{result.Missed}"), ("Time", $"{result.Seconds:0.0}s") })
            grid.Children.Add(new Border
            {
                Width = 170, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(16, 12), CornerRadius = new CornerRadius(14),
                Background = Look.Brush(Look.Surface), BorderBrush = Look.Brush(Look.Hairline), BorderThickness = new Thickness(1),
                Child = new StackPanel { Children = { new TextBlock { Text = label, Classes = { "dim" } }, new TextBlock { Text = value, FontSize = 24, FontWeight = FontWeight.SemiBold } } },
            });
        results.Children.Add(grid);
        results.Children.Add(Chart(result));

        Button next = new() { Content = "Next test", Classes = { "primary" } }; next.Click += (_, _) => NewTest();
        Button again = new() { Content = "Retry same words" }; again.Click += (_, _) => NewTest(sameWords: true);
        results.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { next, again, new TextBlock { Text = "↩ next    Tab retry", Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center } } });
        results.IsVisible = true;
        // The prompt box is hidden now, so the focusable results panel takes the keyboard.
        results.Focus();
    }

    private static StackPanel Stat(string label, string value, Color color, double size) => new()
    {
        Children =
        {
            new TextBlock { Text = label, Classes = { "dim" }, FontWeight = FontWeight.Bold, FontSize = 13 },
            new TextBlock { Text = value, FontSize = size, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(color, 1) },
        },
    };

    /// <summary>WPM over the test: area under the net line, gross line, red dots on misses.</summary>
    private static Control Chart(GameResult r)
    {
        // The plot area maps time to x from 30 to 750 and speed to y from 180 (zero) up to 20
        // (maxV), leaving room at the left for labels.
        Canvas canvas = new() { Width = 760, Height = 200 };
        List<(double T, double Wpm, double Gross, int Wrong)> s = r.Samples;
        // An empty sample list gives a blank canvas; this also guards the first and last sample
        // lookups below.
        if (s.Count == 0) return canvas;

        // maxT is at least 1 so the division in P stays finite. maxV is at least 60 and adds 15%
        // headroom, so a peak of 80 gives 92.
        double maxT = Math.Max(1, s[^1].T), maxV = Math.Max(60, s.Max(p => Math.Max(p.Wpm, p.Gross)) * 1.15);
        Func<double, double, Point> P = (t, v) => new(t / maxT * 720 + 30, 180 - v / maxV * 160);

        // Five grid lines at 0, 25, 50, 75 and 100% of maxV; each label is raised 7 pixels to sit
        // centred on its line.
        for (int i = 0; i <= 4; i++)
        {
            double v = maxV * i / 4;
            canvas.Children.Add(new Line { StartPoint = P(0, v), EndPoint = P(maxT, v), Stroke = Look.Brush(Look.Hairline), StrokeThickness = 1 });
            var label = new TextBlock { Text = $"{v:0}", FontSize = 10, Foreground = Look.Brush(Look.TextFaint) };
            Canvas.SetLeft(label, 0); Canvas.SetTop(label, P(0, v).Y - 7);
            canvas.Children.Add(label);
        }
        Polyline gross = new() { Stroke = Look.Brush(Look.TextFaint), StrokeThickness = 1.5, StrokeDashArray = new AvaloniaList<double> { 4, 3 } };
        Polyline net = new() { Stroke = new SolidColorBrush(Look.Accent, 1), StrokeThickness = 2.5, StrokeJoin = PenLineJoin.Round };
        AvaloniaList<Point> netPts = new(), grossPts = new();
        foreach ((double t, double wpm, double grossWpm, _) in s) { netPts.Add(P(t, wpm)); grossPts.Add(P(t, grossWpm)); }
        gross.Points = grossPts; net.Points = netPts;
        // The area polygon drops to the baseline at the first and last sample times so the
        // gradient fill closes under the net line.
        AvaloniaList<Point> area = new() { P(s[0].T, 0) };
        foreach (Point p in netPts) area.Add(p);
        area.Add(P(s[^1].T, 0));
        // The gradient runs from alpha 90 at the top of the polygon's bounds to transparent at its
        // base. The fill is added before the lines so they are drawn over it.
        canvas.Children.Add(new Polygon { Points = area, Fill = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Color.FromArgb(90, Look.Accent.R, Look.Accent.G, Look.Accent.B), 0), new GradientStop(Color.FromArgb(0, Look.Accent.R, Look.Accent.G, Look.Accent.B), 1) } } });
        canvas.Children.Add(gross);
        canvas.Children.Add(net);
        // Samples with misses get a dot on the gross line, shifted by half its 7-pixel size so it
        // is centred on the point.
        foreach ((double t, _, double grossWpm, int wrong) in s.Where(p => p.Wrong > 0))
        {
            var dot = new Ellipse { Width = 7, Height = 7, Fill = Look.Brush(Look.Bad) };
            Point p = P(t, grossWpm);
            Canvas.SetLeft(dot, p.X - 3.5); Canvas.SetTop(dot, p.Y - 3.5);
            canvas.Children.Add(dot);
        }
        return new Border { Background = Look.Brush(Look.Surface), BorderBrush = Look.Brush(Look.Hairline), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(16), Child = canvas, HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>
    /// Refreshing the page returns keyboard focus to the prompt box.
    /// </summary>
    public override void Refresh()
    {
        promptBox.Focus();
    }
}
