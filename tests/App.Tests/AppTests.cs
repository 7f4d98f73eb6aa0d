/*
 * Tests the desktop app as its pieces are joined: MacController, start-up and the tray menu,
 * onboarding with the server stopped, ContextWatcher's rules, the settings each page saves, and
 * the settings window's status line. StartUp runs start-up on a second App with a classic desktop
 * lifetime and collects the windows opened meanwhile. LaterRun saves settings that skip onboarding
 * and grant grace. The Click overloads raise the same events a user's click or a tray menu would.
 * DiskStat opens the SQLite file directly, so its counts prove what reached the disk rather than
 * what the store holds in memory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Lumina.Core;
using Lumina.Mac;
using Lumina.Mac.Ui;
using Microsoft.Data.Sqlite;

namespace Lumina.Tests;

/// <summary>The desktop app's jobs, through the code as the app joins it: the controller, start-up
/// and the tray, onboarding with no server, the context rules, the settings each page saves and
/// the settings window's status line.</summary>
public class AppTests(StandIn server)
{
    // ---- helpers ------------------------------------------------------------------------------

    /// <summary>Runs the app's start-up under a classic desktop lifetime with these arguments.
    /// Application.Current's lifetime cannot be set once the headless app is set up, so a second
    /// App is made for it; the windows it opens are collected as they open.</summary>
    static (Lumina.Mac.App App, List<Window> Opened) StartUp(params string[] args)
    {
        var opened = new List<Window>();
        // The class handler sees every window that opens. The using removes it when StartUp
        // returns, so only windows opened during start-up are collected.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => opened.Add(w));
        var app = new Lumina.Mac.App
        {
            ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { Args = args, ShutdownMode = ShutdownMode.OnExplicitShutdown },
        };
        app.OnFrameworkInitializationCompleted();
        return (app, opened);
    }

    /// <summary>A user who has been through onboarding and is in the grace window.</summary>
    static void LaterRun(bool startHidden = false)
    {
        var s = Settings.Load();
        s.Onboarded = true;
        // A grace end seven days ahead lets the engine run with no signed-in account.
        s.OfflineGraceUntil = DateTime.UtcNow.AddDays(7).ToString("o");
        s.StartHidden = startHidden;
        // Saving comes before StartUp, because start-up loads its settings from disk.
        s.Save();
    }

    /// <summary>
    /// Uses the app's first tray icon and the first menu item with this header.
    /// </summary>
    static NativeMenuItem Item(Lumina.Mac.App app, string header) =>
        TrayIcon.GetIcons(app)![0].Menu!.Items.OfType<NativeMenuItem>().First(i => i.Header == header);
    /// <summary>
    /// The status line is the first item in the tray menu.
    /// </summary>
    static NativeMenuItem StatusItem(Lumina.Mac.App app) => (NativeMenuItem)TrayIcon.GetIcons(app)![0].Menu!.Items[0];
    /// <summary>
    /// RaiseClicked goes through the exporter bridge, so the item's Click handlers run as they
    /// would for a platform menu.
    /// </summary>
    static void Click(NativeMenuItem i) => ((INativeMenuItemExporterEventsImplBridge)i).RaiseClicked();

    static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(match);
    static Button Btn(Control root, string text) => Find<Button>(root, b => b.Content as string == text);
    static IEnumerable<string?> Texts(Control root) => root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);

    /// <summary>A click as the user makes it: only on a button that is shown and enabled.</summary>
    static void Click(Button b)
    {
        // Fails the test, rather than clicking, when the button is hidden or disabled anywhere up
        // its tree.
        Assert.True(b.IsEffectivelyVisible && b.IsEffectivelyEnabled, $"{b.Content} can be clicked");
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>The settings row titled so (icon, title and description, control).</summary>
    static Grid Row(Control root, string title) => Find<Grid>(root, g =>
        g.Children.OfType<StackPanel>().Any(p => p.Children.FirstOrDefault() is TextBlock t && t.Text == title));
    static void Flip(Control root, string title)
    {
        var sw = Find<ToggleSwitch>(Row(root, title), _ => true);
        sw.IsChecked = !sw.IsChecked;
    }
    /// <summary>
    /// Choice buttons in a row are told apart by their Tag, not by their label.
    /// </summary>
    static void Pick(Control root, string title, string value) => Click(Find<Button>(Row(root, title), b => b.Tag as string == value));

    static async Task Until(Func<bool> done, int ms = 5000)
    {
        // Polls every 20 ms up to the limit. The final assert checks once more, so a timeout fails
        // the test.
        for (int t = 0; t < ms && !done(); t += 20) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>A counter as it stands on disk, read past the store.</summary>
    static long DiskStat(string db, string key)
    {
        // A read-only connection with pooling off keeps no pooled handle on the file after this
        // read.
        using var c = new SqliteConnection($"Data Source={db};Mode=ReadOnly;Pooling=False");
        c.Open();
        using var q = c.CreateCommand();
        q.CommandText = "SELECT value FROM stats WHERE key=$k";
        q.Parameters.AddWithValue("$k", key);
        // A missing row, or a value that is not an integer, counts as 0.
        return q.ExecuteScalar() is long v ? v : 0;
    }

    // ---- the controller -----------------------------------------------------------------------

    [AvaloniaFact]
    public void Controller_applies_settings_pauses_counts_and_shuts_down()
    {
        TestApp.NewUserDir();
        var ctrl = new MacController();
        int changed = 0;
        ctrl.Changed += () => changed++;
        ctrl.Start();
        // Start raises Changed once. Each applied change or pause toggle below adds exactly one
        // more.
        Assert.Equal(1, changed);

        ctrl.S.Accent = "#30D158";
        ctrl.S.PopupOpacity = 0.7;
        ctrl.ApplySettings();
        Assert.Equal(2, changed);
        Assert.Equal(Color.Parse("#30D158"), Look.Accent);
        Assert.Equal(Color.Parse("#30D158"), ((ISolidColorBrush)Application.Current!.Resources["LuminaAccent"]!).Color);
        // Opacity is compared to 6 decimal places.
        Assert.Equal(0.7, ctrl.Popup.Opacity, 6);

        ctrl.OnHotkey("pause");
        Assert.True(ctrl.Engine.Paused);
        Assert.Equal(3, changed);
        ctrl.OnHotkey("grammar");              // only "pause" is a controller hotkey
        Assert.True(ctrl.Engine.Paused);
        Assert.Equal(3, changed);
        ctrl.OnHotkey("pause");
        Assert.False(ctrl.Engine.Paused);
        Assert.Equal(4, changed);

        ctrl.Store.Inc("words", 12);
        ctrl.Store.Inc("fixes", 2);
        // Stats lists all four counters, with 0 for those never incremented.
        Assert.Equal(new Dictionary<string, int> { ["words"] = 12, ["saved"] = 0, ["fixes"] = 2, ["accepts"] = 0 }, ctrl.Stats());

        ctrl.Shutdown();                       // closes the store: what was counted is on disk
        Assert.Equal(12, DiskStat(ctrl.Store.Path, "words"));
        ctrl.Shutdown();                       // and a second shutdown is harmless
    }

    // ---- start-up and the tray ------------------------------------------------------------------

    [AvaloniaFact]
    public void Start_up_opens_onboarding_first_then_settings_unless_hidden()
    {
        TestApp.NewUserDir();
        var (app, opened) = StartUp();
        // A first run opens only Onboarding, and the engine stays locked until sign-in or grace.
        Assert.IsType<Onboarding>(Assert.Single(opened));
        Assert.True(app.Ctrl.Engine.Locked);
        Assert.Equal("Sign in to use Lumina", StatusItem(app).Header);
        Click(Item(app, "Settings…"));         // while locked, settings stay behind the sign-in
        // No settings window was made while locked.
        Assert.Null(app.Window);
        opened[0].Close();
        app.Ctrl.Shutdown();

        // LaterRun writes to the same user directory, so the next start-up counts as a later run.
        LaterRun();
        (app, opened) = StartUp();
        Assert.IsType<SettingsWindow>(Assert.Single(opened));
        Assert.Same(app.Window, opened[0]);
        Assert.False(app.Ctrl.Engine.Locked);
        Assert.Equal("Lumina is on", StatusItem(app).Header);
        app.Window!.Close();
        app.Ctrl.Shutdown();

        (app, opened) = StartUp("--hidden");
        Assert.Empty(opened);
        Assert.Null(app.Window);
        app.Ctrl.Shutdown();

        LaterRun(startHidden: true);           // "Start without opening this window"
        (app, opened) = StartUp();
        Assert.Empty(opened);
        app.Ctrl.Shutdown();
    }

    [AvaloniaFact]
    public void Tray_items_run_what_they_say()
    {
        TestApp.NewUserDir();
        LaterRun();
        var (app, _) = StartUp("--hidden");
        var ctrl = app.Ctrl;

        var pause = Item(app, "Pause");
        // Pause toggles both its own header and the status line, and Resume undoes both.
        Click(pause);
        Assert.True(ctrl.Engine.Paused);
        Assert.Equal(("Resume", "Lumina is paused"), (pause.Header, StatusItem(app).Header));
        Click(pause);
        Assert.False(ctrl.Engine.Paused);
        Assert.Equal(("Pause", "Lumina is on"), (pause.Header, StatusItem(app).Header));

        foreach (var label in new[] { "Word suggestions", "Autocorrect", "Grammar checking" })
        {
            var item = Item(app, label);
            Assert.True(item.IsChecked);
            Click(item);
            Assert.False(item.IsChecked);
        }
        // Each tray toggle is saved to disk as well as applied.
        var disk = Settings.Load();
        Assert.Equal((false, false, false), (disk.Suggestions, disk.Autocorrect, disk.Grammar));

        Click(Item(app, "Settings…"));
        var w = Assert.IsType<SettingsWindow>(app.Window);
        Assert.True(w.IsVisible);
        Click(Item(app, "Typing practice…"));
        Assert.Same(w, app.Window);
        // Typing practice reuses the open settings window and switches it to the "game" page.
        Assert.Equal("game", w.Current);

        // The stand-in sees no app but Lumina: typing in its window makes it the front app, and
        // Lumina is never excluded from itself.
        var apps = ctrl.S.ExcludedApps.ToList();
        // A key typed in Lumina's window makes this process the current app.
        w.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.None);
        Assert.Equal((Environment.ProcessId, "Lumina"), (ctrl.Ctxt.Cur.Pid, ctrl.Ctxt.Cur.Name));
        // Excluding the current app leaves the list unchanged in memory and on disk, because the
        // current app is Lumina.
        Click(Item(app, "Don't run in the current app"));
        Assert.Equal(apps, ctrl.S.ExcludedApps);
        Assert.Equal(apps, Settings.Load().ExcludedApps);
        w.Close();
        ctrl.Shutdown();
    }

    [AvaloniaFact]
    public void Quit_shuts_the_controller_down_so_the_last_writes_reach_the_disk()
    {
        TestApp.NewUserDir();
        LaterRun();
        var (app, _) = StartUp("--hidden");
        app.Ctrl.Store.Inc("words", 7);
        // Quit shuts the controller down, which writes the last count to disk before this read.
        Click(Item(app, "Quit Lumina"));
        Assert.Equal(7, DiskStat(app.Ctrl.Store.Path, "words"));
    }

    // ---- onboarding with no server --------------------------------------------------------------

    [AvaloniaFact]
    public async Task Onboarding_with_no_server_offers_grace_and_then_Lumina_runs()
    {
        TestApp.NewUserDir();
        await server.StopAsync();
        // The finally block restarts the server even when onboarding fails.
        try { await NoServerOnboarding(); }
        finally { await server.StartAsync(); }
    }

    async Task NoServerOnboarding()
    {
        var (app, opened) = StartUp();
        var ob = Assert.IsType<Onboarding>(Assert.Single(opened));
        Click(Btn(ob, "Get started"));

        Find<TextBox>(ob, t => t.PlaceholderText == "Your name").Text = "Ada";
        Find<TextBox>(ob, t => t.PlaceholderText == "Email").Text = "ada@example.com";
        var send = Btn(ob, "Email me a sign-in link");
        Assert.False(send.IsEnabled);          // the terms come first
        Find<CheckBox>(ob, _ => true).IsChecked = true;
        var grace = Find<Button>(ob, b => (b.Content as string ?? "").StartsWith("Continue for now"));
        // The grace button stays hidden until a send fails for lack of a network.
        Assert.False(grace.IsVisible);
        Click(send);
        // Sending is asynchronous, so the test waits for the failure to reveal the grace button.
        await Until(() => grace.IsVisible);
        Assert.True(app.Ctrl.Account.LastFailureWasNetwork);
        Assert.Contains("Can't reach Lumina. Check your connection and try again.", Texts(ob));  // in words, not "NetworkError"
        Assert.False(app.Ctrl.Account.MayRun);
        Assert.True(app.Ctrl.Engine.Locked);

        Click(grace);
        Assert.True(app.Ctrl.Account.MayRun);
        // Grace lets Lumina run with no token, so the account is still not signed in.
        Assert.Null(app.Ctrl.Account.Token);
        var ends = app.Ctrl.Account.GraceEnds;
        // The grace end must fall between 6.9 and 7 days from now.
        Assert.InRange(ends!.Value, DateTime.UtcNow.AddDays(6.9), DateTime.UtcNow.AddDays(7));
        Assert.False(app.Ctrl.Engine.Locked);

        Click(Btn(ob, "Continue"));            // permissions (the stand-in grants them)
        // Three more onboarding pages, each passed with Next.
        for (int i = 0; i < 3; i++) Click(Btn(ob, "Next"));
        Click(Btn(ob, "Start using Lumina"));
        Assert.True(app.Ctrl.S.Onboarded);
        Assert.False(ob.IsVisible);
        Assert.Equal("Lumina is on", StatusItem(app).Header);
        app.Ctrl.Shutdown();
    }

    // ---- the context rules ----------------------------------------------------------------------

    [Fact]
    public void Context_rules_decide_where_Lumina_may_work()
    {
        // Apps are excluded by display name or by bundle id; the site is excluded by host.
        var s = new Settings { ExcludedApps = ["KeePassXC", "com.apple.Terminal"], ExcludedSites = ["bank.example"] };
        var cx = new ContextWatcher(s);
        // Why returns the reason and also checks the rule that a verdict is allowed exactly when
        // its reason is empty.
        string Why(string name = "Notes", string bundle = "com.apple.Notes", int pid = 1, string title = "Groceries",
            string url = "", string role = "text", bool secure = false)
        {
            var c = cx.Judge(name, bundle, pid, title, url, role, secure);
            Assert.Equal(c.Reason.Length == 0, c.Allowed);
            return c.Reason;
        }

        Assert.Equal("", Why());
        // A window of this process is refused unless AllowSelf is set.
        Assert.Equal("Lumina's own windows", Why(pid: Environment.ProcessId));
        cx.AllowSelf = true;                   // the Playground page
        Assert.Equal("", Why(pid: Environment.ProcessId));

        // App names and bundle ids match without regard to case.
        Assert.Equal("excluded in Apps & Sites", Why(name: "keepassxc"));
        Assert.Equal("excluded in Apps & Sites", Why(name: "Terminal", bundle: "COM.APPLE.TERMINAL"));
        // An excluded site is found in the window title as well as in the URL, also without regard
        // to case.
        Assert.Equal("excluded site", Why(title: "Bank.Example — Sign on"));
        Assert.Equal("excluded site", Why(url: "https://bank.example/login"));
        // A title naming a private tab marks a private or sign-in window.
        Assert.Equal("private or sign-in window", Why(title: "New Incognito Tab"));
        Assert.Equal("password field", Why(role: "password"));
        Assert.Equal("password field", Why(secure: true));
        Assert.Equal("", Why(role: "search"));  // short fields are only skipped when asked
        s.SkipShortFields = true;
        Assert.Equal("search or address field", Why(role: "search"));
        Assert.Equal("search or address field", Why(role: "recipient"));

        s.IgnorePrivateWindows = s.IgnorePasswordFields = false;
        // With both of these guards off, a private window and a secure field are both allowed.
        Assert.Equal("", Why(title: "New Incognito Tab", secure: true));
        s.Enabled = false;                     // off wins over every other rule but Lumina's own windows
        Assert.Equal("Lumina is off", Why(name: "keepassxc"));
    }

    // ---- the settings each page saves -----------------------------------------------------------

    [AvaloniaFact]
    public void Each_page_saves_what_its_controls_say()
    {
        TestApp.NewUserDir();
        var ctrl = new MacController();
        ctrl.Start();
        var w = new SettingsWindow(ctrl);
        w.Show();

        w.ShowPage("typing");
        Flip(w, "Word suggestions");
        Pick(w, "Start suggesting after", "3");
        Pick(w, "Confidence", "aggressive");
        w.ShowPage("grammar");
        Flip(w, "Check my writing");
        // The clarity category's row is found by the label GrammarInfo gives it.
        Flip(w, GrammarInfo.Categories["clarity"].Label);
        w.ShowPage("privacy");
        Flip(w, "Skip search, address and recipient fields");
        w.ShowPage("appearance");
        // The swatch is picked by the colour of its background.
        Click(Find<Button>(Row(w, "Accent colour"), b => b.Background is ISolidColorBrush { Color: var c } && c == Color.Parse("#FF9F0A")));
        Flip(w, "Start without opening this window");

        // Nothing is saved explicitly: each control has already written its change to disk.
        var disk = Settings.Load();
        Assert.Equal((false, 3, "aggressive"), (disk.Suggestions, disk.MinChars, disk.Aggressiveness));
        Assert.False(disk.Grammar);
        Assert.False(disk.GrammarCategories["clarity"]);
        Assert.True(disk.SkipShortFields);
        Assert.Equal(("#FF9F0A", true), (disk.Accent, disk.StartHidden));
        Assert.Equal(Color.Parse("#FF9F0A"), Look.Accent);   // the swatch recolours the app at once
        w.Close();
        ctrl.Shutdown();
    }

    [AvaloniaFact]
    public void Shortcuts_page_refuses_a_bare_key_but_not_a_shortcut_left_unset()
    {
        TestApp.NewUserDir();
        var ctrl = new MacController();
        var w = new SettingsWindow(ctrl);
        w.Show();
        w.ShowPage("shortcuts");
        // Each shortcut block is a StackPanel holding exactly a row Grid and a warning TextBlock.
        // The block is chosen by the title in its row, and its warning is returned.
        TextBlock Warning(string title) => (TextBlock)Find<StackPanel>(w, p => p.Children is [Grid row, TextBlock]
            && row.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == title)).Children[1];

        foreach (var title in new[] { "Lumina AI actions", "Summarize", "Pause / resume Lumina" })
            Assert.False(Warning(title).IsVisible, title);     // None on a fresh install: not set, not refused
        // A bare key with no modifier. Showing the page again rebuilds it, so the warning reflects
        // the new value.
        ctrl.S.PauseHotkey = "p";
        w.ShowPage("shortcuts");
        Assert.True(Warning("Pause / resume Lumina").IsVisible);
        Assert.StartsWith("Global shortcuts need at least one modifier", Warning("Pause / resume Lumina").Text);
        w.Close();
        ctrl.Shutdown();
    }

    [AvaloniaFact]
    public void Memory_page_adds_a_shortcut_that_survives_export_forget_and_import()
    {
        var dir = TestApp.NewUserDir();
        var ctrl = new MacController();
        ctrl.Start();
        var w = new SettingsWindow(ctrl);
        w.Show();
        w.ShowPage("memory");

        // The short form is stored as "omw", so surrounding spaces and capitals are removed before
        // the rule is saved.
        Find<TextBox>(w, t => t.PlaceholderText == "omw").Text = " OMW ";
        Find<TextBox>(w, t => t.PlaceholderText == "On my way").Text = "On my way";
        Click(Btn(w, "Add"));
        // A rule added on this page is saved with the source "user".
        Assert.Equal(("On my way", "user"), (ctrl.Store.GetRule("omw")?.Corrected, ctrl.Store.GetRule("omw")?.Source));
        Assert.Contains("omw → On my way", Texts(w));

        // Export… and Import… open the desktop's file pickers, which cannot be driven headless:
        // this is what the page does with the file the picker gives.
        var file = Path.Combine(dir, "lumina-memory.json");
        // Writes the same JSON the export would put into the file the user picks.
        File.WriteAllText(file, ctrl.Store.ExportJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Click(Btn(w, "Forget everything"));
        Assert.Null(ctrl.Store.GetRule("omw"));
        Assert.DoesNotContain("omw → On my way", Texts(w));

        // Imports straight into the store. The page only shows the rule again after it is rebuilt
        // on the next line.
        ctrl.Store.ImportJson(JsonNode.Parse(File.ReadAllText(file))!);
        w.ShowPage("memory");                  // the page refreshes after an import
        Assert.Equal("On my way", ctrl.Store.GetRule("omw")?.Corrected);
        Assert.Contains("omw → On my way", Texts(w));
        w.Close();
        ctrl.Shutdown();
    }

    // ---- the settings window's status line ------------------------------------------------------

    [AvaloniaFact]
    public async Task Status_line_follows_pause_off_and_sign_in()
    {
        TestApp.NewUserDir();
        var ctrl = new MacController();
        ctrl.Start();
        var w = new SettingsWindow(ctrl);
        w.Show();
        // The status line's text starts with "●" and two spaces. It updates asynchronously, hence
        // the polling.
        Task Shows(string text) => Until(() => Texts(w).Contains("●  " + text));

        await Shows("Active");
        ctrl.OnHotkey("pause");
        await Shows("Paused");
        ctrl.OnHotkey("pause");
        ctrl.S.Enabled = false;
        await Shows("Off");
        ctrl.Engine.Locked = true;             // locked wins over off
        await Shows("Sign in to start");
        ctrl.S.Enabled = true;
        // Clearing both the lock and the off switch brings the status back to Active.
        ctrl.Engine.Locked = false;
        await Shows("Active");
        w.Close();
        ctrl.Shutdown();
    }
}
