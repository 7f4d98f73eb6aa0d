/*
 * A window that walks the user through welcome, sign-in, permissions and a four-page tour, or
 * through the tour alone when built with tourOnly. Each Show method builds a new page and passes
 * it to Step, which redraws the progress dots and swaps what the stage shows. Buttons move forward
 * in a chain: welcome to account, account to permissions, permissions to tour, and tour to Finish.
 * While the permissions page is showing, a one-second timer rebuilds it so newly granted access
 * appears without user action. Finish records onboarding as done, saves, raises Completed and
 * closes the window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumina.Core;
using Lumina.Mac.Native;
using Lumina.Mac.Pages;

namespace Lumina.Mac.Ui;

/// <summary>
/// Welcome, sign-in, permissions and a guided tour.
/// </summary>
public sealed class Onboarding : Window
{
    /// <summary>
    /// Raised only from Finish, just before Close. Closing the window any other way does not raise
    /// it.
    /// </summary>
    public event Action? Completed;

    private readonly MacController ctrl;
    private readonly ContentControl stage = new ();
    private readonly StackPanel dots = new () { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Ticks only act while the permissions page is on stage. Continue stops the timer, and so does
    /// closing the window.
    /// </summary>
    private readonly DispatcherTimer permTimer = new () { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Decides both the first page and how the tour pages fill the progress dots in Step.
    /// </summary>
    private readonly bool tourOnly;
    /// <summary>
    /// Holds the tour index currently shown, so the Next handler reads it when clicked rather than
    /// when the page was built.
    /// </summary>
    private int tourStep;

    public Onboarding(MacController ctrl, bool tourOnly = false)
    {
        this.ctrl = ctrl;
        this.tourOnly = tourOnly;
        Title = "Welcome to Lumina";
        Width = 760;
        Height = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ExtendClientAreaToDecorationsHint = true;
        Icon = new WindowIcon(LogoMark.Bitmap(128));
        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(Color.FromRgb(30, 30, 42), 0),
                new GradientStop(Color.FromRgb(15, 15, 21), 1),
            },
        };

        var root = new DockPanel { Margin = new Thickness(48, 44, 48, 26) };
        DockPanel.SetDock(dots, Dock.Bottom);
        root.Children.Add(dots);
        root.Children.Add(stage);
        Content = root;

        // The Tag check makes ticks that arrive after leaving the permissions page do nothing.
        // While that page shows, each tick builds a new page that re-reads the current permission
        // states.
        permTimer.Tick += (_, _) => { if (stage.Content is Control c && c.Tag is "permissions") ShowPermissions(); };
        // Stops the timer so ticks do not keep firing after the window is gone.
        Closed += (_, _) => permTimer.Stop();

        if (tourOnly) ShowTour(0);
        else ShowWelcome();
    }

    /// <summary>
    /// Clears and rebuilds the dots on every call, so repeated calls never pile up dots. The dot at
    /// index is 22 wide in the accent colour and the rest are 7 wide. For example, Step(2, 4, page)
    /// gives four dots with the third one stretched.
    /// </summary>
    private void Step(int index, int count, Control content)
    {
        dots.Children.Clear();
        for (var i = 0; i < count; i++)
            dots.Children.Add(new Border
            {
                Width = i == index ? 22 : 7,
                Height = 7,
                CornerRadius = new CornerRadius(3.5),
                Background = i == index ? new SolidColorBrush(Look.Accent) : new SolidColorBrush(Colors.White, 0.24),
            });
        stage.Content = content;
    }

    private static TextBlock H(string t) => new () { Text = t, FontSize = 30, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
    private static TextBlock Sub(string t) => new () { Text = t, Classes = { "dim" }, FontSize = 14.5, Margin = new Thickness(0, 0, 0, 20) };

    /// <summary>
    /// Each tuple becomes one right-aligned button, in the order given. A true Primary adds the
    /// "primary" class, and a click runs the tuple's action.
    /// </summary>
    private static StackPanel Buttons(params (string Text, bool Primary, Action Click)[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 16) };
        foreach (var (text, primary, click) in buttons)
        {
            var b = new Button { Content = text, MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (primary) b.Classes.Add("primary");
            b.Click += (_, _) => click();
            row.Children.Add(b);
        }
        return row;
    }

    // ── 1. Welcome ──────────────────────────────────────────────────────

    private void ShowWelcome()
    {
        var page = new DockPanel();
        var nav = Buttons(("Get started", true, ShowAccount));
        DockPanel.SetDock(nav, Dock.Bottom);
        page.Children.Add(nav);

        var body = new StackPanel();
        body.Children.Add(new LogoMark.View { Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 18) });
        body.Children.Add(H("Welcome to Lumina"));
        body.Children.Add(Sub("Your writing assistant for every app on your Mac: it completes, corrects and learns how you write."));

        // The accept-key text is formatted from the settings when the page is built, so the
        // welcome page shows the key that is current at that moment.
        foreach (var (icon, title, detail) in new[]
        {
            ("keyboard", "Smart suggestions", $"{HotkeySpec.FormatMac(ctrl.S.AcceptKey)} accepts, numbered choices pick the others."),
            ("grammar", "Grammar fixes in place", "See why, accept with Tab, or keep typing."),
            ("lock", "Private by default", "The engine works offline. Your text never leaves your Mac."),
        })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 0, 0, 14) };
            row.Children.Add(new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Look.Accent, 0.18),
                Child = Look.Icon(icon, 18, new SolidColorBrush(Look.Lighten(Look.Accent, 1.25)), 1.8),
            });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 15 });
            text.Children.Add(new TextBlock { Text = detail, Classes = { "dim" } });
            row.Children.Add(text);
            body.Children.Add(row);
        }

        page.Children.Add(body);
        Step(0, 4, page);
    }

    // ── 2. Account ──────────────────────────────────────────────────────

    private void ShowAccount()
    {
        // An account that may already run skips the sign-in form. In that case the dot at index 1
        // is never shown, and the flow goes straight to permissions.
        if (ctrl.Account.MayRun)
        {
            ShowPermissions();
            return;
        }

        var page = new StackPanel();
        page.Children.Add(H("Sign in to Lumina"));
        page.Children.Add(Sub("An account keeps your plan, free Pro trial and (soon) your synced memory and passwords. We email you a link — no password to remember."));

        var form = new SignInForm(ctrl.Account);
        // Unlocks the engine before moving on, so that the Continue step on the permissions page
        // can restart it.
        form.SignedIn += () =>
        {
            ctrl.Engine.Locked = false;
            ShowPermissions();
        };
        page.Children.Add(form);
        Step(1, 4, page);
    }

    // ── 3. Permissions ──────────────────────────────────────────────────

    private void ShowPermissions()
    {
        // The timer's Tick handler looks for this Tag to tell that the permissions page is still
        // showing.
        var page = new DockPanel { Tag = "permissions" };

        // Changes only the subtitle. Continue is offered whether or not both permissions are
        // granted.
        var granted = Permissions.Accessibility && Permissions.InputMonitoring;
        // Continue stops the refresh timer and restarts the engine so it picks up the current
        // permissions. It then starts the tour at its first page.
        var next = Buttons(("Continue", true, () =>
        {
            permTimer.Stop();
            ctrl.Engine.Restart();
            ShowTour(0);
        }));
        DockPanel.SetDock(next, Dock.Bottom);
        page.Children.Add(next);

        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(H("Let Lumina help in every app"));
        body.Children.Add(Sub(granted
            ? "All set. Lumina can now help wherever you type."
            : "macOS asks you to allow these once. Turn Lumina on in each list — this page updates by itself."));

        // The microphone row passes a null request, so its button only opens the settings pane.
        // Its ok value is true only when the status string equals "authorized".
        foreach (var (title, ok, detail, pane, request) in new (string, bool, string, string, Action?)[]
        {
            ("Accessibility", Permissions.Accessibility, "Reads the field you're typing in and types corrections for you.",
                "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility", Permissions.RequestAccessibility),
            ("Input Monitoring", Permissions.InputMonitoring, "Sees your keystrokes so suggestions follow what you type.",
                "x-apple.systempreferences:com.apple.preference.security?Privacy_ListenEvent", Permissions.RequestInputMonitoring),
            ("Microphone (optional)", Permissions.Microphone == "authorized", "Only for voice typing, only while you hold the voice key. Asked the first time you use it.",
                "x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone", null),
        })
        {
            // A granted permission shows a check label. Anything not yet granted gets an Open
            // settings button instead.
            Control action = ok
                ? new TextBlock { Text = "✓ Allowed", Foreground = Look.Brush(Look.Good), FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }
                : OpenButton(pane, request);

            // The "*,Auto" columns let the text take the free width while the action sits at its
            // natural size on the right.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 15 },
                    new TextBlock { Text = detail, Classes = { "dim" } },
                },
            });
            Grid.SetColumn(action, 1);
            row.Children.Add(action);

            body.Children.Add(new Border
            {
                Background = Look.Brush(Look.Surface),
                BorderBrush = Look.Brush(Look.Hairline),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12),
                Child = row,
            });
        }

        body.Children.Add(new TextBlock
        {
            Text = "Not in the list? Use the + button there and choose Lumina in Applications. After an update, macOS may ask again.",
            Classes = { "dim" },
            FontSize = 12,
        });

        page.Children.Add(body);
        Step(2, 4, page);
        // The timer is started after the page is on stage. Each tick rebuilds the page and comes
        // back through here.
        permTimer.Start();
    }

    private static Button OpenButton(string pane, Action? request)
    {
        var b = new Button { Content = "Open settings", VerticalAlignment = VerticalAlignment.Center };
        b.Click += (_, _) =>
        {
            // Runs the permission request, if there is one, before opening the settings pane.
            request?.Invoke();
            Workspace.Open(pane);
        };
        return b;
    }

    // ── 4. Guided tour ──────────────────────────────────────────────────

    private static readonly (string Title, string Detail)[] Tour =
    {
        ("Suggestions as you type", "A small pill appears by your text. Accept with the accept key, or pick a numbered choice."),
        ("Grammar fixes, explained", "Finish a sentence and the fix appears right by it. Tab applies it — keep typing to leave it."),
        ("Lumina AI on any selection", "Select text and press the AI shortcut: fix, improve, shorten, summarize or change the tone."),
        ("Lumina Pass is coming", "Passwords and passkeys in a vault only you can open — included in Pro."),
    };

    private void ShowTour(int i)
    {
        tourStep = i;
        // i has to lie in 0 to Tour.Length - 1. Callers pass 0, or tourStep + 1 only when the
        // current page is not the last.
        var (title, detail) = Tour[i];
        var page = new DockPanel();

        // On the last page the primary button reads "Start using Lumina" and calls Finish instead
        // of moving forward.
        var last = i == Tour.Length - 1;
        var nav = Buttons(
            ("Skip", false, Finish),
            (last ? "Start using Lumina" : "Next", true, () => { if (last) Finish(); else ShowTour(tourStep + 1); }));
        DockPanel.SetDock(nav, Dock.Bottom);
        page.Children.Add(nav);

        var body = new StackPanel();
        body.Children.Add(H(title));
        body.Children.Add(Sub(detail));
        // Page 0 shows the typing demo, 1 the fix demo and 2 the AI demo. Any other index, which
        // here is page 3, shows the Pass demo.
        body.Children.Add(i switch
        {
            2 => AiDemo(),
            1 => new FixDemo(),
            _ => i == 0 ? new TypingDemo(ctrl.S) : PassDemo(),
        });

        page.Children.Add(body);
        // In the full flow every tour page lights dot 3 of 4. In tourOnly mode each tour page gets
        // its own dot. For example, i = 2 gives Step(2, 4) in tourOnly mode and Step(3, 4)
        // otherwise.
        Step(tourOnly ? i : 3, tourOnly ? Tour.Length : 4, page);
    }

    private static Control AiDemo()
    {
        var panel = new StackPanel { Spacing = 4, Width = 260 };
        // Each entry's value is deconstructed as a pair, and only the first element, the label, is
        // shown. Rows appear in the order in which AiClient.Labels enumerates.
        foreach (var (_, (label, _)) in AiClient.Labels)
            panel.Children.Add(new TextBlock { Text = label, FontSize = 14, Margin = new Thickness(12, 6) });
        return new Border
        {
            Background = Look.GlassFill(246),
            BorderBrush = Look.Rim,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8),
            Child = panel,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    private static Control PassDemo()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            Children =
            {
                Look.Icon("lock", 72, new SolidColorBrush(Look.Pro), 1.4),
                Look.Icon("key", 72, new SolidColorBrush(Look.Accent), 1.4),
            },
        };
    }

    /// <summary>
    /// Both Skip and the last tour button end here. The settings are saved before Completed fires,
    /// so handlers see onboarding recorded. Close then raises Closed, which stops the timer.
    /// </summary>
    private void Finish()
    {
        ctrl.S.Onboarded = true;
        ctrl.S.Save();
        Completed?.Invoke();
        Close();
    }
}
