/*
 * Builds the welcome page. The constructor lays out a fixed skeleton once: an empty stats tile
 * area, an empty permissions panel, toggles bound to the settings object S, and a "New" card with
 * two buttons. Refresh repopulates only the tiles and the permissions panel, from Ctrl.Stats() and
 * the Permissions checks, so those two reflect the current state on each call while the toggles
 * stay as built. A permission that is not granted gets an "Allow…" button that runs its request
 * action, if any, and then opens its System Settings pane.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lumina.Core;
using Lumina.Mac.Native;
using Lumina.Mac.Ui;
using Page = Lumina.Mac.Ui.Page;

namespace Lumina.Mac.Pages;

/// <summary>Welcome page: what's working and a few headline numbers.</summary>
public sealed class OverviewPage : Page
{
    private readonly WrapPanel tiles = new();
    private readonly StackPanel perms = new();

    public OverviewPage(MacController ctrl, SettingsWindow window) : base(ctrl, "Welcome back", "Smarter typing and proofreading in every app on your Mac.")
    {
        // The tiles and perms panels are placed here in their final order but stay empty until
        // Refresh fills them.
        Body.Children.Add(tiles);
        Body.Children.Add(Section("Permissions"));
        Body.Children.Add(perms);
        Body.Children.Add(Section("Quick controls"));
        // For the pick hint, a sample combo of the modifier plus "+1" is formatted and its
        // trailing '1' trimmed, leaving only the modifier part ahead of "1…9". An empty modifier
        // shows "—" instead.
        Body.Children.Add(new Card()
            .Add(ToggleRow("Word suggestions",
                $"{HotkeySpec.FormatMac(S.AcceptKey)} accepts, numbered choices with {(string.IsNullOrEmpty(S.PickModifier) ? "—" : HotkeySpec.FormatMac(S.PickModifier + "+1").TrimEnd('1'))}1…9.",
                () => S.Suggestions, v => S.Suggestions = v, icon: "keyboard", color: "#7C8CFF"))
            .Add(ToggleRow("Autocorrect", "Fix typos as you press space. Press Delete once to undo.",
                () => S.Autocorrect, v => S.Autocorrect = v, icon: "check", color: "#FF9F0A"))
            .Add(ToggleRow("Grammar checking", "Review each sentence after you finish it.",
                () => S.Grammar, v => S.Grammar = v, icon: "grammar", color: "#BF5AF2")));

        var learn = new Button { Content = "Learn more" };
        learn.Classes.Add("primary");
        // The "pass" key must match a page the settings window can show.
        learn.Click += (_, _) => window.ShowPage("pass");

        var tour = new Button { Content = "Replay the tour" };
        // Each click creates and shows a new Onboarding window.
        tour.Click += (_, _) => new Onboarding(ctrl, true).Show();

        Body.Children.Add(Section("New"));
        Body.Children.Add(new Card()
            .Add(Row("Lumina Pass",
                "Passwords and passkeys in a vault only you can open. Early access.",
                learn, "key", "#30D158"))
            .Add(Row("Getting started",
                "A one-minute animated tour of everything Lumina does.",
                tour, "play", "#64D2FF")));
    }

    public override void Refresh()
    {
        tiles.Children.Clear();
        var stats = Ctrl.Stats();
        // Each tile pairs a display label with the key used to read its value from the stats
        // returned by Ctrl.Stats().
        foreach (var (label, key) in new[]
        {
            ("Words learned", "words"), ("Characters saved", "saved"),
            ("Typos fixed", "fixes"), ("Suggestions used", "accepts"),
        })
        {
            tiles.Children.Add(new Border
            {
                Width = 170, Margin = new Avalonia.Thickness(0, 10, 10, 0),
                Padding = new Avalonia.Thickness(16, 12),
                CornerRadius = new Avalonia.CornerRadius(14),
                Background = Look.Brush(Look.Surface),
                BorderBrush = Look.Brush(Look.Hairline), BorderThickness = new Avalonia.Thickness(1),
                Child = new StackPanel { Children =
                {
                    new TextBlock { Text = stats[key].ToString("N0"), FontSize = 24, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = label }.Dim(),
                } },
            });
        }

        perms.Children.Clear();
        var card = new Card();
        // Each entry holds a title, a granted flag, a description, a settings-pane URI and an
        // optional request action. Microphone counts as granted only when its status string is
        // exactly "authorized", and its request is null.
        foreach (var (title, granted, detail, pane, request) in new (string, bool, string, string, Action?)[]
        {
            ("Accessibility", Permissions.Accessibility, "Reads the field you're typing in and types corrections.", "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility", Permissions.RequestAccessibility),
            ("Input Monitoring", Permissions.InputMonitoring, "Sees your keystrokes so suggestions can follow them.", "x-apple.systempreferences:com.apple.preference.security?Privacy_ListenEvent", Permissions.RequestInputMonitoring),
            ("Microphone", Permissions.Microphone == "authorized", "Only for voice typing, only while you hold the voice key.", "x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone", null),
        })
        {
            // A granted permission shows a green "Allowed" label with a check icon. A missing one
            // shows the Allow button with an amber info icon.
            card.Add(Row(
                title, detail,
                granted
                    ? new TextBlock { Text = "✓ Allowed", Foreground = Look.Brush(Look.Good), FontWeight = FontWeight.SemiBold }
                    : OpenButton(pane, request),
                icon: granted ? "check" : "info",
                color: granted ? "#30D158" : "#FFB340"));
        }
        perms.Children.Add(card);
    }

    private static Button OpenButton(string pane, Action? request)
    {
        var b = new Button { Content = "Allow…" };
        // The request runs before the pane opens. The null-conditional call skips it for
        // Microphone, so that button only opens the pane.
        b.Click += (_, _) => { request?.Invoke(); Workspace.Open(pane); };
        return b;
    }
}
