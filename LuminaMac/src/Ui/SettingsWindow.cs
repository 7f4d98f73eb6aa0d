/*
 * Builds the main window: a fixed-width sidebar of navigation buttons beside a content host that
 * shows one page at a time. Pages are created on first visit and cached by key, so each keeps its
 * state between visits. Closing only hides the window. An 800 ms timer, started on open and
 * stopped on close, refreshes the sidebar status line and, for two pages, the page itself.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Lumina.Mac.Pages;

namespace Lumina.Mac.Ui;

/// <summary>The whole management surface.</summary>
public sealed class SettingsWindow : Window
{
    private readonly MacController ctrl;
    private readonly Dictionary<string, Button> navs = new();
    private readonly Dictionary<string, Page> pages = new();
    private readonly ContentControl host;
    private readonly TextBlock status;
    private readonly DispatcherTimer tick;
    public string Current { get; private set; } = "overview";

    /// <summary>
    /// Array order is sidebar order. Key feeds ShowPage and Make, Icon names a Look.Icons entry,
    /// and Pro adds a badge.
    /// </summary>
    private static readonly (string Key, string Icon, string Label, bool Pro)[] Nav =
    {
        ("overview", "home", "Overview", false), ("playground", "play", "Playground", false),
        ("game", "game", "Typing practice", false), ("typing", "edit", "Typing", false),
        ("shortcuts", "command", "Shortcuts", false), ("grammar", "grammar", "Grammar", false),
        ("ai", "ai", "Lumina AI", false), ("pass", "key", "Lumina Pass", true),
        ("memory", "memory", "Memory", false), ("privacy", "shield", "Apps & Sites", false),
        ("account", "person", "Account & Pro", false), ("appearance", "palette", "Appearance", false),
        ("about", "info", "About", false),
    };

    public SettingsWindow(MacController controller)
    {
        ctrl = controller;
        Title = "Lumina";
        Width = 1000; Height = 700;
        MinWidth = 920; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Look.GlassFill(242);

        status = new TextBlock { FontSize = 12, Classes = { "dim" } };

        tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        tick.Tick += (_, _) => Tick();
        Opened += (_, _) => tick.Start();
        // Cancelling the close keeps the window and its cached pages alive for the next show.
        // Stopping the timer means no ticks run while it is hidden this way.
        Closing += (_, e) => { e.Cancel = true; tick.Stop(); Hide(); };

        // Sidebar
        var side = new StackPanel { Margin = new Thickness(10, 16, 10, 16), Spacing = 2 };
        side.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 9, Margin = new Thickness(6, 2, 6, 16),
            Opacity = 0.95,
            Children = { new LogoMark.View { Width = 26, Height = 26 },
                new TextBlock { Text = "Lumina", FontSize = 15, FontWeight = FontWeight.SemiBold } }
        });
        foreach (var n in Nav)
        {
            // Copied so the click handler captures this entry's key string.
            var key = n.Key;
            var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,auto"),
                ColumnSpacing = 9, Margin = new Thickness(2) };
            body.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center,
                Children = { Look.Icon(n.Icon, 15), new TextBlock { Text = n.Label } }
            });
            // Pro entries get a gradient badge in the grid's second, auto-sized column, next to
            // the label.
            if (n.Pro)
            {
                var pro = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
                var pg = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
                pg.GradientStops.Add(new GradientStop(Color.Parse("#EC4899"), 0));
                pg.GradientStops.Add(new GradientStop(Color.Parse("#7C3AED"), 1));
                pro.Background = pg;
                pro.Child = new TextBlock { Text = "PRO", FontSize = 8, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(6, 2) };
                Grid.SetColumn(pro, 1);
                body.Children.Add(pro);
            }
            // Kept in navs so ShowPage can highlight the selected button.
            var b = new Button { Content = body, Classes = { "flat" }, CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 6, 10, 6) };
            b.Click += (_, _) => ShowPage(key);
            navs[key] = b;
            side.Children.Add(b);
        }
        side.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Look.Hairline) });
        status.Margin = new Thickness(6, 8, 0, 0); side.Children.Add(status);
        side.Children.Add(new TextBlock { Margin = new Thickness(6, 8, 0, 0), Text = "© 2026 Lumina", FontSize = 10, Classes = { "faint" } });
        var sidebar = new Border
        {
            Width = 222, Background = Brushes.Transparent, BorderThickness = new Thickness(0, 0, 1, 0),
            BorderBrush = new SolidColorBrush(Look.Hairline),
            Child = new ScrollViewer { Content = side, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }
        };

        host = new ContentControl();
        var root = new DockPanel();
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(sidebar);
        root.Children.Add(host);
        Content = root;

        KeyDown += (_, e) =>
        {
            // Command-W hides the window without raising Closing, so the timer keeps running.
            // Tick's visibility check turns those ticks into no-ops.
            if (e.Key == Key.W && e.KeyModifiers.HasFlag(KeyModifiers.Meta)) Hide();
        };

        // Shows the first page during construction, so Current and the highlight are set before
        // the window opens.
        ShowPage("overview");
    }

    public void ShowPage(string key)
    {
        // The first visit builds the page through Make, and later visits reuse the same instance.
        if (!pages.TryGetValue(key, out var page)) { pages[key] = page = Make(key); }
        foreach (var (k, btn) in navs)
            btn.Background = k == key ? new SolidColorBrush(Look.Accent, 0.35) : Brushes.Transparent;
        host.Content = page;
        Current = key;
        // AllowSelf is true only while the playground page is shown and is set back to false on
        // any other page.
        ctrl.Ctxt.AllowSelf = key == "playground";
        // Runs on every visit, whether the page is new or cached.
        page.Refresh();
    }

    /// <summary>
    /// Any key not listed, including about, falls through to AboutPage. Overview, typing and ai
    /// also receive the window itself.
    /// </summary>
    private Page Make(string key) => key switch
    {
        "overview" => new OverviewPage(ctrl, this),
        "playground" => new PlaygroundPage(ctrl),
        "game" => new TypingGamePage(ctrl),
        "typing" => new TypingPage(ctrl, this),
        "shortcuts" => new ShortcutsPage(ctrl),
        "grammar" => new GrammarPage(ctrl),
        "ai" => new AiPage(ctrl, this),
        "pass" => new PassPage(ctrl),
        "memory" => new MemoryPage(ctrl),
        "privacy" => new PrivacyPage(ctrl),
        "account" => new AccountPage(ctrl),
        "appearance" => new AppearancePage(ctrl),
        _ => new AboutPage(ctrl),
    };

    private void Tick()
    {
        if (!IsVisible) return;
        // Example: enabled, not paused and unlocked gives Active in green. Locked takes precedence
        // and shows Sign in to start. Otherwise enabled shows Paused and disabled shows Off, both
        // in amber.
        bool active = ctrl.S.Enabled && !ctrl.Engine.Paused && !ctrl.Engine.Locked;
        status.Text = "●  " + (ctrl.Engine.Locked ? "Sign in to start" : active ? "Active" : ctrl.S.Enabled ? "Paused" : "Off");
        status.Foreground = Look.Brush(active ? "#30D158" : "#FFB340");
        // Only overview and privacy refresh on each tick, and only while they are the shown page.
        if ((Current == "overview" || Current == "privacy") && pages.TryGetValue(Current, out var p)) p.Refresh();
    }
}
