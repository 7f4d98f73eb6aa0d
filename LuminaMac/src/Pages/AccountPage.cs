/*
 * Builds the account settings page as a single host panel that Refresh clears and rebuilds, and it
 * rebuilds again whenever the account raises Changed. When signed out, the page shows a sign-in
 * form. A successful sign-in unlocks the engine and redraws the page. When signed in, it shows the
 * email with a sign-out button, a plan label, the daily AI allowance and a link for managing the
 * account. Both states end with the same Pro feature card and trial hint.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Lumina.Mac.Native;
using Lumina.Mac.Ui;
using Page = Lumina.Mac.Ui.Page;

namespace Lumina.Mac.Pages;

/// <summary>Sign in, plan and subscription.</summary>
public sealed class AccountPage : Page
{
    private readonly StackPanel host = new();

    public AccountPage(MacController ctrl) : base(ctrl, "Account & Pro", "Your Lumina account, plan and free trial.")
    {
        Body.Children.Add(host);
        // Posting to the UI dispatcher lets Changed be raised from any thread, and Refresh then
        // runs later on the UI thread rather than inline.
        ctrl.Account.Changed += () => Dispatcher.UIThread.Post(Refresh);
    }

    public override void Refresh()
    {
        // Clearing first makes every Refresh a full rebuild instead of appending a second copy of
        // the page.
        host.Children.Clear();
        var account = Ctrl.Account;

        if (!account.SignedIn)
        {
            var form = new SignInForm(account);
            // On success the engine is unlocked and the page rebuilt at once, without waiting for
            // a Changed event.
            form.SignedIn += () => { Ctrl.Engine.Locked = false; Refresh(); };
            host.Children.Add(Section("Sign in"));
            host.Children.Add(new Card().Add(new Border { Padding = new Avalonia.Thickness(14), Child = form }));
        }
        else
        {
            var plan  = account.Plan;
            // A trial with an end date shows whole days left, rounded up: an end 2.3 days away
            // gives Ceiling 3 and "3 days left", and a past end clamps to 0. Other plans show Pro
            // or Free, and a null plan shows "Checking…".
            var label = plan is not null
                ? plan.Plan == "trial" && plan.TrialEnds is { } end
                    ? $"Pro trial · {Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays))} days left"
                    : plan.Pro ? "Pro" : "Free"
                : "Checking…";

            var signOut = new Button { Content = "Sign out" };
            signOut.Classes.Add("danger");
            // Nothing here calls Refresh, so the page changes only if the account raises Changed
            // after signing out.
            signOut.Click += (_, _) => account.SignOut();

            host.Children.Add(Section("Account"));
            host.Children.Add(new Card()
                .Add(Row(account.Email, "Signed in on this Mac", signOut, "person", "#7C8CFF"))
                .Add(Row("Plan", "", new TextBlock
                {
                    Text        = label,
                    FontWeight  = Avalonia.Media.FontWeight.SemiBold,
                    Foreground  = Look.Brush(plan?.Pro == true ? Look.Pro : Look.Text),
                }, icon: "", color: "#7C8CFF"))
                .Add(Row("Lumina AI today", "", new TextBlock
                {
                    Text = plan is null ? "—" : $"{plan.AiLeftToday} of {plan.AiDailyLimit} left",
                }, icon: "", color: "#7C8CFF"))
                .Add(Row("Manage your account", "Plan, devices and password.",
                    LinkButton("lumina.example", "https://lumina.example/account"),
                    icon: "", color: "#7C8CFF")));
        }

        // The feature list and hint are added in both the signed-in and signed-out states.
        host.Children.Add(Section("What Pro includes"));
        host.Children.Add(new Card()
            .Add(Row("Lumina AI", "Fix, improve, shorten, summarize or change the tone of any selected text.",
                 icon: "ai", color: "#BF5AF2"))
            .Add(Row("Voice typing", "Hold the voice key and talk — your words appear where you type.",
                 icon: "mic", color: "#FF6B7A"))
            .Add(Row("Memory Sync", "Your learned words and languages follow you to every computer, end-to-end encrypted. Coming soon.",
                 icon: "cloud", color: "#0A84FF"))
            .Add(Row("Lumina Pass", "Password manager with passkeys and a browser extension. Coming soon.",
                 icon: "key", color: "#30D158")));

        host.Children.Add(Hint("New accounts get a free Pro trial."));
    }
}
