/*
 * Runs the menu-bar application. Under a classic desktop lifetime it creates the MacController and
 * locks the engine unless the account may run. It then builds the tray menu and keeps that menu in
 * step through SyncTray whenever the controller changes. Account changes are posted to the UI
 * thread, where they can re-lock the engine and reopen onboarding. Every request to open settings
 * goes through ShowWindow, which sends the user to onboarding while the engine is locked. The
 * controller is shut down from the desktop Exit event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Lumina.Mac.Native;
using Lumina.Mac.Ui;
using Lumina.Mac.Engine;

namespace Lumina.Mac;

/// <summary>
/// The menu-bar app: the tray icon, the typing popup and the settings window are the whole user interface.
/// </summary>
public sealed class App : Avalonia.Application
{
    /// <summary>
    /// Assigned only in OnFrameworkInitializationCompleted under a classic desktop lifetime; the
    /// null! initialiser means it is unset before then.
    /// </summary>
    public MacController Ctrl { get; private set; } = null!;
    /// <summary>
    /// Created on the first ShowWindow that is not blocked by the lock, then reused for every later
    /// call.
    /// </summary>
    public SettingsWindow? Window { get; private set; }

    private IClassicDesktopStyleApplicationLifetime? desktop;
    private TrayIcon? tray;
    private NativeMenuItem? status, pause;
    /// <summary>
    /// Keyed by the same names that Toggle switches on and SyncTray indexes directly, so a key
    /// added in BuildTray must be handled in both places.
    /// </summary>
    private readonly Dictionary<string, NativeMenuItem> toggles = new();
    private Onboarding? onboarding;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(Look.Styles());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Without a classic desktop lifetime nothing is built: no controller, no tray and no
        // window.
        desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desktop == null) { base.OnFrameworkInitializationCompleted(); return; }

        // Args may be null, and comparing with true treats that as not hidden. The flag only skips
        // the settings window; onboarding still opens when it is needed.
        bool hidden = desktop.Args?.Contains("--hidden") == true;

        Ctrl = new MacController();
        // The lock is set before Start so that, if the account may not run, the engine is locked
        // from its first moment.
        Ctrl.Engine.Locked = !Ctrl.Account.MayRun;

        BuildTray();
        Ctrl.Changed += SyncTray;
        // The handler touches windows and menu items, so it is posted to the UI thread rather than
        // run wherever the event is raised.
        Ctrl.Account.Changed += () => Dispatcher.UIThread.Post(OnAccountChanged);
        Ctrl.Start();

        // Heal a session that expired while Lumina was closed.
        Ctrl.Account.RefreshAsync();

        // Exit, not ShutdownRequested: the tray's Quit (Shutdown()) never raises the request, and a
        // request can still be cancelled.
        desktop.Exit += (_, _) => Ctrl.Shutdown();

        // Onboarding outranks every hide option: a first run, or an account that may not run,
        // always opens it, even with --hidden or StartHidden.
        if (!Ctrl.Account.MayRun || !Ctrl.S.Onboarded)
            ShowOnboarding();
        else if (!hidden && !Ctrl.S.StartHidden)
            ShowWindow(null);

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>First run, or a launch with no session: make the user sign in before anything else.</summary>
    private void ShowOnboarding()
    {
        // A second call while the window is visible only brings it forward, so at most one
        // onboarding window exists through this field.
        if (onboarding is { IsVisible: true }) { onboarding.Activate(); return; }
        onboarding = new Onboarding(Ctrl, false);
        // On completion the lock is recomputed from the account instead of being cleared, so
        // finishing without a usable account keeps the engine locked.
        onboarding.Completed += () => { Ctrl.Engine.Locked = !Ctrl.Account.MayRun; SyncTray(); };
        // Clearing the field on close lets the next call build a fresh window rather than reuse a
        // closed one.
        onboarding.Closed += (_, _) => { onboarding = null; SyncTray(); };
        onboarding.Show();
        Workspace.ActivateSelf();
    }

    /// <summary>The signed-in account may have just lapsed — lock the running session rather than leave it on
    /// until Lumina is restarted.</summary>
    private void OnAccountChanged()
    {
        // There is nothing to lock if the account may still run or the engine is already locked,
        // but the tray is still refreshed so its labels match.
        if (Ctrl.Account.MayRun || Ctrl.Engine.Locked) { SyncTray(); return; }
        Ctrl.Engine.Locked = true;            // lock before anything else, so a keystroke can't slip through
        Ctrl.Popup.Dismiss();
        SyncTray();
        ShowOnboarding();
    }

    private void BuildTray()
    {
        var menu = new NativeMenu();

        status = new NativeMenuItem("Lumina is on") { IsEnabled = false };
        menu.Add(status);
        menu.Add(new NativeMenuItemSeparator());

        pause = new NativeMenuItem("Pause");
        pause.Click += (_, _) => Ctrl.OnHotkey("pause");
        menu.Add(pause);

        // Each key here must match a case in Toggle and an index in SyncTray.
        foreach (var (key, label) in new[]
        {
            ("suggestions", "Word suggestions"),
            ("autocorrect", "Autocorrect"),
            ("grammar", "Grammar checking"),
        })
        {
            var item = new NativeMenuItem(label) { ToggleType = MenuItemToggleType.CheckBox };
            // Each lambda captures its own loop variable, so every item toggles its own setting.
            item.Click += (_, _) => Toggle(key);
            toggles[key] = item;
            menu.Add(item);
        }
        menu.Add(new NativeMenuItemSeparator());

        var play = new NativeMenuItem("Typing practice…");
        play.Click += (_, _) => ShowWindow("game");
        menu.Add(play);

        var exclude = new NativeMenuItem("Don't run in the current app");
        exclude.Click += (_, _) => ExcludeCurrent();
        menu.Add(exclude);

        var settings = new NativeMenuItem("Settings…");
        settings.Click += (_, _) => ShowWindow(null);
        menu.Add(settings);

        menu.Add(new NativeMenuItemSeparator());
        var quit = new NativeMenuItem("Quit Lumina");
        quit.Click += (_, _) => desktop?.Shutdown();
        menu.Add(quit);

        tray = new TrayIcon
        {
            ToolTipText = "Lumina",
            Menu = menu,
            Icon = new WindowIcon(LogoMark.Bitmap(44)),
            IsVisible = true,
        };
        TrayIcon.SetIcons(this, new TrayIcons { tray });

        SyncTray();
    }

    private void SyncTray()
    {
        // Onboarding callbacks and controller events can call this before BuildTray has run;
        // status and pause are assigned together with the tray, so the null-forgiving uses below
        // rely on this guard.
        if (tray == null) return;
        var s = Ctrl.S;
        bool paused = Ctrl.Engine.Paused;
        // Locked wins over paused, and paused wins over the enabled flag. For example, a locked
        // and paused engine shows "Sign in to use Lumina".
        status!.Header = Ctrl.Engine.Locked ? "Sign in to use Lumina"
                       : paused ? "Lumina is paused"
                       : s.Enabled ? "Lumina is on" : "Lumina is off";
        pause!.Header = paused ? "Resume" : "Pause";
        toggles["suggestions"].IsChecked = s.Suggestions;
        toggles["autocorrect"].IsChecked = s.Autocorrect;
        toggles["grammar"].IsChecked = s.Grammar;
        // Paused, disabled or locked greys the icon; in every other case null is passed instead of
        // the grey colour.
        tray.Icon = new WindowIcon(LogoMark.Bitmap(44, paused || !s.Enabled || Ctrl.Engine.Locked ? Avalonia.Media.Color.Parse("#8E8E93") : null));
    }

    /// <summary>
    /// Flips one setting, saves it, then has the controller apply it. An unknown key changes
    /// nothing but still saves and applies.
    /// </summary>
    private void Toggle(string key)
    {
        var s = Ctrl.S;
        switch (key)
        {
            case "suggestions": s.Suggestions = !s.Suggestions; break;
            case "autocorrect": s.Autocorrect = !s.Autocorrect; break;
            case "grammar": s.Grammar = !s.Grammar; break;
        }
        s.Save();
        Ctrl.ApplySettings();
    }

    private void ExcludeCurrent()
    {
        var cur = Ctrl.Ctxt.Cur;
        // Prefers the bundle id and falls back to the app name when the id is empty.
        string id = cur.BundleId.Length > 0 ? cur.BundleId : cur.Name;
        // Nothing is excluded when neither the id nor the name is known, or when the current app
        // is this process itself.
        if (id.Length == 0 || cur.Pid == Environment.ProcessId) return;
        // The case-insensitive check stops the same app from being added twice under different
        // casing.
        if (Ctrl.S.ExcludedApps.Any(a => a.Equals(id, StringComparison.OrdinalIgnoreCase))) return;
        Ctrl.S.ExcludedApps.Add(id);
        Ctrl.S.Save();
        Ctrl.ShowToast("Won't run here any more", cur.Name, "shield", "#FFB340", 2500);
    }

    public void ShowWindow(string? page)
    {
        if (Ctrl.Engine.Locked) { ShowOnboarding(); return; }     // signed out: settings are behind the gate
        Window ??= new SettingsWindow(Ctrl);
        Window.Show();
        // Restores a minimised window before it is activated.
        Window.WindowState = WindowState.Normal;
        Window.Activate();
        Workspace.ActivateSelf();
        // The page is switched only after the window is shown; null leaves whatever page was last
        // open.
        if (page != null) Window.ShowPage(page);
    }
}
