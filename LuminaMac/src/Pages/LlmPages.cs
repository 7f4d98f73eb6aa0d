/*
 * Builds three settings pages: grammar checking, AI, and an early-access page for the password
 * vault. Each constructor appends headings and cards to Body once, and the toggles and segmented
 * rows read and write the shared settings object S through getter and setter lambdas. GrammarPage
 * and AiPage override Refresh to rebuild the parts that change after construction: the muted-rule
 * list taken from the store, and the daily AI usage line taken from the account plan. PassPage
 * holds fixed content plus buttons that pass web links to Workspace.Open.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lumina.Core;
using Lumina.Mac.Native;
using Lumina.Mac.Ui;
using Page = Lumina.Mac.Ui.Page;

namespace Lumina.Mac.Pages;

public sealed class GrammarPage : Page
{
    /// <summary>
    /// Kept as a field so Refresh can clear and refill it, while its place in Body stays fixed
    /// right after the "Muted rules" heading.
    /// </summary>
    private readonly StackPanel muted = new();

    public GrammarPage(MacController ctrl) : base(ctrl, "Grammar", "Proofreading with explanations, entirely on your Mac.")
    {
        Body.Children.Add(new Card()
            .Add(ToggleRow("Check my writing", "Looks for grammar, spelling, punctuation and wordiness.", () => S.Grammar, v => S.Grammar = v, "grammar", "#BF5AF2"))
            .Add(ToggleRow("Review each sentence when I finish it", "Runs after . ! or ?", () => S.GrammarOnSentenceEnd, v => S.GrammarOnSentenceEnd = v, "", "#7C8CFF"))
            .Add(ToggleRow("Suggest the fix right by the text", "Tab applies it, keep typing to leave it.", () => S.GrammarInline, v => S.GrammarInline = v, "", "#7C8CFF"))
            .Add(ToggleRow("Show the floating indicator", "The ring that shows how many suggestions are waiting.", () => S.GrammarBadge, v => S.GrammarBadge = v, "sparkle", "#FF6B7A")));

        Body.Children.Add(Section("What to look for"));
        var cats = new Card();
        foreach (var (key, c) in GrammarInfo.Categories)
        {
            // A category missing from the dictionary shows as on, because GetValueOrDefault falls
            // back to true. The dictionary only gains an entry once that row is toggled. Each pass
            // of the loop captures its own key, so every row writes only its own category.
            cats.Add(ToggleRow(c.Label, desc: "", () => S.GrammarCategories.GetValueOrDefault(key, true), v => S.GrammarCategories[key] = v, "check", c.Colour));
        }
        Body.Children.Add(cats);

        Body.Children.Add(Section("Shortcuts"));
        // The hotkey text is read once, here in the constructor, so this row shows the value that
        // S held when the page was built.
        Body.Children.Add(new Card().Add(Row("Check selection", "Select text anywhere, press the shortcut, and review it in a card.", Caps(S.GrammarHotkey), color: "#7C8CFF")));

        Body.Children.Add(Section("Muted rules"));
        Body.Children.Add(muted);
    }

    /// <summary>
    /// Rebuilds the muted list from scratch on each call, so it also serves as the reload after an
    /// unmute.
    /// </summary>
    public override void Refresh()
    {
        muted.Children.Clear();
        List<(string Rule, string Text)> list;
        // The ignore list is copied while Store.Sync is held, and the rows are then built from
        // that copy outside the lock.
        lock (Ctrl.Store.Sync) list = Ctrl.Store.GIgnores.ToList();
        if (list.Count == 0)
        {
            muted.Children.Add(Hint("No muted rules. Use “Never flag this” on a suggestion card to mute one."));
            return;
        }
        var card = new Card();
        foreach (var (rule, text) in list)
        {
            // Rules that GrammarInfo.Info does not know are shown by their raw rule id instead of
            // a title.
            var label = GrammarInfo.Info.TryGetValue(rule, out var info) ? info.Title : rule;
            var button = new Button { Content = "Unmute" };
            // Each button captures its own rule and text pair. Calling Refresh after the unmute
            // rebuilds the whole card, so the row disappears.
            button.Click += (_, _) => { Ctrl.Store.UnignoreGrammar(rule, text); Refresh(); };
            card.Add(Row(label, text, button, color: "#7C8CFF"));
        }
        muted.Children.Add(card);
    }
}

public sealed class AiPage : Page
{
    /// <summary>
    /// Held as a field because only Refresh sets its text. The constructor leaves it empty.
    /// </summary>
    private readonly TextBlock usage;

    public AiPage(MacController ctrl, SettingsWindow window) : base(ctrl, "Lumina AI", "Fix, improve, shorten, summarize or change the tone of any text you select, in any app.")
    {
        usage = new TextBlock { Classes = { "dim" } };

        Body.Children.Add(Section("Where AI runs"));
        Body.Children.Add(new Card()
            .Add(SegRow("AI source", "Lumina Cloud is part of Pro. A local model runs on your own hardware.",
                new[] { ("lumina", "Lumina Cloud"), ("local", "Local model") },
                () => S.AiSource, v => S.AiSource = v, "cloud", "#BF5AF2")));

        var account = new Button { Content = "Account & Pro…" };
        account.Click += (_, _) => window.ShowPage("account");
        Body.Children.Add(new Card()
            .Add(Row("Lumina Cloud", icon: "cloud", color: "#BF5AF2", control: account))
            .Add(Row("Today", control: usage, color: "#7C8CFF")));

        Body.Children.Add(Section("Local model"));
        var endpoint = new TextBox { Text = S.LlmEndpoint, Width = 280 };
        var model = new TextBox { Text = S.LlmModel, Width = 280 };
        var key = new TextBox { Text = S.LlmApiKey, Width = 280, PasswordChar = '•' };

        // Writes all three boxes together and then saves. A null Text is stored as an empty
        // string. It runs whenever any box loses focus and also before a connection test.
        void Commit()
        {
            S.LlmEndpoint = endpoint.Text ?? "";
            S.LlmModel = model.Text ?? "";
            S.LlmApiKey = key.Text ?? "";
            Save();
        }

        endpoint.LostFocus += (_, _) => Commit();
        model.LostFocus += (_, _) => Commit();
        key.LostFocus += (_, _) => Commit();

        var result = new TextBlock { Classes = { "dim" }, MaxWidth = 300 };
        var test = new Button { Content = "Test connection" };
        // Commit runs first so TestAsync sees what is typed in the boxes even if none of them has
        // lost focus. "Testing…" stays shown for as long as the await is pending.
        test.Click += async (_, _) =>
        {
            Commit();
            result.Text = "Testing…";
            var (ok, detail) = await Ctrl.Ai.TestAsync();
            // For example, ok = false with detail "timeout" shows "Failed: timeout" in the
            // Look.Bad colour.
            result.Text = (ok ? "Works: " : "Failed: ") + detail;
            result.Foreground = Look.Brush(ok ? Look.Good : Look.Bad);
        };

        Body.Children.Add(new Card()
            .Add(ToggleRow("Enable the local model", "Your own chat-completions endpoint on this Mac or network.", () => S.LlmEnabled, v => S.LlmEnabled = v, "ai", "#BF5AF2"))
            .Add(Row("Endpoint", control: endpoint, color: "#7C8CFF"))
            .Add(Row("Model", control: model, color: "#7C8CFF"))
            .Add(Row("API key", "Optional.", key, color: "#7C8CFF"))
            .Add(Row("", "", new StackPanel { Spacing = 6, Children = { test, result } }, color: "#7C8CFF"))
            .Add(ToggleRow("Whole-line suggestions", "Pauses after a few words and offers to finish the sentence (local model only).", () => S.LlmLineSuggestions, v => S.LlmLineSuggestions = v)));

        Body.Children.Add(Section("AI actions"));
        var actions = new Card();
        // The second item of each label tuple is discarded. Summarize shows SummarizeHotkey, and
        // every other task shows the shared RewriteHotkey.
        foreach (var (task, (label, _)) in AiClient.Labels)
        {
            var hotkey = task == AiTask.Summarize ? S.SummarizeHotkey : S.RewriteHotkey;
            actions.Add(Row(label, color: "#7C8CFF", control: Caps(hotkey)));
        }
        Body.Children.Add(actions);
        Body.Children.Add(Hint("Every result opens in a preview card first: Replace selection, Copy, or close it. AI is only used when you ask — the offline engine does everything else."));
    }

    public override void Refresh()
    {
        var account = Ctrl.Account.Plan;
        // The checks run in order: signed out first, then a plan that is still null, then Pro. A
        // Pro plan with AiLeftToday = 7 and AiDailyLimit = 20 reads "7 of 20 AI actions left
        // today", and a plan without Pro reads the upsell line.
        usage.Text = !Ctrl.Account.SignedIn ? "Sign in to use Lumina Cloud."
            : account == null ? "Checking your plan…"
            : account.Pro ? $"{account.AiLeftToday} of {account.AiDailyLimit} AI actions left today"
            : "Lumina AI is part of Pro.";
    }
}

public sealed class PassPage : Page
{
    public PassPage(MacController ctrl) : base(ctrl, "Lumina Pass", "Your passwords and passkeys, locked in a vault only you can open.")
    {
        var banner = new Border { CornerRadius = new CornerRadius(18), Padding = new Avalonia.Thickness(26), Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        // The gradient runs diagonally from the top-left corner to the bottom-right, using
        // relative points. Both stops are partly transparent, with alpha 70 and 60 out of 255.
        banner.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops { new GradientStop(Color.FromArgb(70, 124, 140, 255), 0), new GradientStop(Color.FromArgb(60, 191, 90, 242), 1) },
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children =
        {
            Look.Icon("key", 34, Brushes.White, 1.8),
            new TextBlock { Text = "Early access — rolling out soon", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
        } });
        panel.Children.Add(new TextBlock { Text = "Included in Pro · try it free with your trial", Classes = { "dim" } });
        var download = new Button { Content = "Get early access", Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Left };
        // The button hands this fixed link to Workspace.Open. The page keeps no state of its own.
        download.Click += (_, _) => Workspace.Open("https://lumina.example/pass");
        panel.Children.Add(download);
        banner.Child = panel;
        Body.Children.Add(banner);

        Body.Children.Add(Section("What you get"));
        Body.Children.Add(new Card()
            .Add(Row("Zero-knowledge vault", "Everything is encrypted on your Mac with a key from your master password. We can't read it, and neither can anyone else.", icon: "lock", color: "#30D158"))
            .Add(Row("Passkeys", "Create and use passkeys to sign in without passwords on sites that support them.", icon: "key", color: "#FFB340"))
            .Add(Row("Autofill in your browser", "The Lumina Pass extension fills logins and saves new ones.", icon: "globe", color: "#64D2FF"))
            .Add(Row("Encrypted backup, twice", "A local encrypted copy on this Mac plus an encrypted cloud backup, synced to your other devices.", icon: "cloud", color: "#0A84FF"))
            .Add(Row("Password generator & health", "Strong unique passwords in one click, and warnings for reused or weak ones.", icon: "shield", color: "#BF5AF2")));

        Body.Children.Add(Section("How your data is protected"));
        Body.Children.Add(new Card()
            .Add(Row("Your master password never leaves this Mac", "Only an encrypted vault is ever stored or synced. Lose the master password and we can't recover the vault, by design.", color: "#7C8CFF"))
            .Add(Row("Strong, standard encryption", "Modern authenticated encryption with a slow, memory-hard key derivation that makes guessing very expensive.", color: "#7C8CFF"))
            .Add(Row("Locks itself", "The vault locks when your Mac sleeps or after a few minutes of inactivity.", color: "#7C8CFF")));
        // Footer row of link buttons, spaced 12 units below the last card by the top margin.
        Body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 12, 0, 0), Children =
        {
            LinkButton("Terms", "https://lumina.example/terms"),
            LinkButton("Privacy", "https://lumina.example/privacy"),
            LinkButton("Security", "https://lumina.example/security"),
        } });
    }
}
