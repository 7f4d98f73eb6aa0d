/*
 * Covers MacAccount end to end against the server fixture passed to the constructor: password and
 * emailed-link sign-in, plan refresh, a session revoked on the server that locks the engine, and
 * offline failures with the one-time grace window. Each test first calls TestApp.NewUserDir, so
 * Settings.Load and the account start from an empty user directory. Tests that stop the server or
 * restart it with other options start it again in a finally block, so the next test finds it
 * listening. Private members of SignInForm and Mac.App are reached by reflection, so renaming
 * those members breaks these tests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Lumina.Core;
using Lumina.Mac;
using Lumina.Mac.Native;
using Lumina.Mac.Pages;
using Lumina.Mac.Ui;
using static Lumina.Tests.Playground;

namespace Lumina.Tests;

/// <summary>Issue 4: sign-in, plan and the lapse → lock path, against the stand-in server.</summary>
public class AccountTests(StandIn server)
{
    /// <summary>
    /// The new user directory must exist before Settings.Load, so the account reads fresh settings
    /// rather than what an earlier test saved.
    /// </summary>
    static MacAccount NewAccount() { TestApp.NewUserDir(); return new MacAccount(Settings.Load()); }

    [AvaloniaFact]
    public async Task Password_sign_in_shows_the_refusal_then_signs_in_on_the_free_plan()
    {
        TestApp.NewUserDir();
        var ctrl = new MacController();
        var account = ctrl.Account;
        Assert.Equal("Wrong email or password.", await account.SignInWithPasswordAsync(StandIn.Email, "wrong"));
        // A refused password is neither a sign-in nor a network failure, so both flags must stay
        // false.
        Assert.False(account.SignedIn || account.LastFailureWasNetwork);

        var token = await account.SignInWithPasswordAsync(StandIn.Email, StandIn.Password);
        Assert.True(account.SignedIn && account.MayRun);
        Assert.Equal(account.Token, token);
        // PlanInfo is compared by value across all five fields: plan "free", not Pro, no trial
        // end, and an AI limit and remaining count of zero.
        Assert.Equal(new PlanInfo("free", false, null, 0, 0), account.Plan);

        // Account & Pro and the AI page show the plan; Sign out returns to the form.
        var w = new SettingsWindow(ctrl);
        w.Show();
        w.ShowPage("ai");
        Assert.Contains("Lumina AI is part of Pro.", Texts(w));
        w.ShowPage("account");
        Assert.Contains(StandIn.Email, Texts(w));
        Assert.Contains("Free", Texts(w));
        Assert.Contains("0 of 0 left", Texts(w));
        Click(w, "Sign out");
        // Sign out rebuilds the page after an await, so the test polls for the form's button text
        // instead of checking at once.
        await WaitFor(() => Texts(w).Contains("Email me a sign-in link"), what: "the sign-in form");
        Assert.False(account.SignedIn);
        w.Close();
        ctrl.Shutdown();
    }

    [AvaloniaFact]
    public async Task Email_link_signs_in_once_the_printed_link_is_opened()
    {
        var account = NewAccount();
        // The result is a (request, error) pair. An address with no dot in its domain gives no
        // request and a readable message.
        Assert.Equal((null, "That email address doesn't look right."), await account.RequestEmailLinkAsync("Ann", "ann@example", false));

        var (req, _) = await account.RequestEmailLinkAsync("Ann", "ann@example.com", true);
        // A request carries a six-digit code that the app shows to the user.
        Assert.Matches("^[0-9]{6}$", req!.Code);
        // Until the link is opened, polling reports "pending" and the account stays signed out.
        Assert.Equal("pending", await account.PollEmailLinkAsync(req));
        Assert.False(account.SignedIn);

        // Fetching the printed link's page approves the request on the server, so the next poll
        // sees "approved".
        var page = await server.Http.GetStringAsync(await server.PrintedLinkAsync("ann@example.com"));
        Assert.Contains($">{req.Code}<", page);   // the link's page shows the code the app shows
        Assert.Equal("approved", await account.PollEmailLinkAsync(req));
        Assert.True(account.SignedIn);
        Assert.Equal("free", account.Plan?.Plan);
    }

    [AvaloniaFact]
    public async Task The_form_drops_a_poll_for_a_link_it_left_and_tells_a_failed_resend()
    {
        var form = new SignInForm(NewAccount());
        int signedIn = 0;
        form.SignedIn += () => signedIn++;
        var w = new Window { Content = form };
        w.Show();
        async Task Send(string email)
        {
            form.GetLogicalDescendants().OfType<TextBox>().First(t => t.PlaceholderText == "Email").Text = email;
            form.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = true;
            Click(w, "Email me a sign-in link");
            await WaitFor(() => Texts(w).Contains("Check your inbox"), what: "the waiting page");
        }
        // Reads a private instance field of the form by name. The cast throws if the field's type
        // differs from T.
        T Field<T>(string name) => (T)typeof(SignInForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

        await Send("dee@example.com");
        Field<DispatcherTimer>("poll").Stop();                 // this test polls by hand, as a tick does
        (await server.Http.GetAsync(await server.PrintedLinkAsync("dee@example.com"))).EnsureSuccessStatusCode();
        // Calls the private Poll directly and keeps its Task without awaiting it, so the click
        // below lands while the poll is still running.
        var inFlight = (Task)typeof(SignInForm).GetMethod("Poll", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null)!;
        Click(w, "Use a different email");                     // while the poll is in flight
        await inFlight;
        // The link was approved on the server, yet SignedIn never fires: the form drops the result
        // of a poll for a request it has already left.
        Assert.Equal(0, signedIn);
        Assert.Contains("Email me a sign-in link", Texts(w));

        await Send("eve@example.com");
        // Moving sentAt two minutes back makes the resend cooldown look over. The "Resend link"
        // button only appears on a later timer tick, hence the wait.
        typeof(SignInForm).GetField("sentAt", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, DateTime.UtcNow.AddMinutes(-2));
        await WaitFor(() => Texts(w).Contains("Resend link"), what: "the cooldown to pass");
        // With the server stopped, the resend fails as a network failure. The finally block
        // restarts the server for the tests that follow.
        await server.StopAsync();
        try
        {
            Click(w, "Resend link");
            await WaitFor(() => Texts(w).Contains("Can't reach Lumina. Check your connection and try again."), what: "the failure");
            // After a failed resend the form stays on the waiting page and shows the error there.
            Assert.Contains("Check your inbox", Texts(w));
        }
        finally { await server.StartAsync(); }
        w.Close();
    }

    [AvaloniaFact]
    public async Task A_link_left_unopened_expires()
    {
        await server.StopAsync();
        // The restart sets the link lifetime in minutes: 0.005 × 60 s = 0.3 s.
        await server.StartAsync(linkMinutes: 0.005);   // 0.3 s
        try
        {
            var account = NewAccount();
            var (req, _) = await account.RequestEmailLinkAsync("Bo", "bo@example.com", false);
            // 800 ms is well past the 0.3 s lifetime, so the poll must report "expired".
            await Task.Delay(800);
            Assert.Equal("expired", await account.PollEmailLinkAsync(req!));
            var late = await server.Http.GetAsync(await server.PrintedLinkAsync("bo@example.com"));
            // Opening the link after it expires gets HTTP 410 Gone, and the account stays signed
            // out.
            Assert.Equal(410, (int)late.StatusCode);
            Assert.False(account.SignedIn);
        }
        finally
        {
            // Stopping and starting again with default options puts the normal link lifetime back
            // for the other tests.
            await server.StopAsync();
            await server.StartAsync();
        }
    }

    [AvaloniaFact]
    public async Task The_plan_follows_the_account_when_it_is_made_pro()
    {
        var account = NewAccount();
        // SignInNewAsync signs the account in as a newly made user and returns that user's email,
        // which is needed to change the plan.
        var email = await server.SignInNewAsync(account);
        Assert.Equal(new PlanInfo("free", false, null, 0, 0), account.Plan);

        await server.SetPlanAsync(email, "pro", aiDailyLimit: 7);
        // A plan change on the server only reaches the account through RefreshAsync.
        await account.RefreshAsync();
        // Pro with a daily limit of 7 and nothing used yet gives 7 of 7 left.
        Assert.Equal(new PlanInfo("pro", true, null, 7, 7), account.Plan);

        await server.SetPlanAsync(email, "trial", aiDailyLimit: 3);
        await account.RefreshAsync();
        Assert.Equal(("trial", true, 3), (account.Plan!.Plan, account.Plan.Pro, account.Plan.AiDailyLimit));
        // The trial end must be about seven days ahead. The ±0.1-day tolerance absorbs time spent
        // in the test.
        Assert.InRange((account.Plan.TrialEnds!.Value.ToUniversalTime() - DateTime.UtcNow).TotalDays, 6.9, 7.1);
    }

    [AvaloniaFact]
    public async Task A_session_revoked_elsewhere_signs_out_and_locks_the_engine()
    {
        TestApp.NewUserDir();
        var ctrl = new MacController();
        await server.SignInNewAsync(ctrl.Account);
        var token = ctrl.Account.Token;

        // App start-up returns early without a desktop lifetime: join the account to the app's
        // handler the way its start-up does.
        var app = (Mac.App)Application.Current!;
        // Sets the app's Ctrl through reflection. The last lines of the test set it back to null
        // so later tests see no controller.
        typeof(Mac.App).GetProperty(nameof(Mac.App.Ctrl))!.SetValue(app, ctrl);
        var onChanged = typeof(Mac.App).GetMethod("OnAccountChanged", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The handler is posted to the UI thread, so the lock arrives later than the account
        // change itself.
        ctrl.Account.Changed += () => Dispatcher.UIThread.Post(() => onChanged.Invoke(app, null));
        // The engine's lock state starts out from MayRun, which is true here because the account
        // is signed in.
        ctrl.Engine.Locked = !ctrl.Account.MayRun;
        ctrl.Start();
        Assert.False(ctrl.Engine.Locked);

        // Logs the session out by calling the server's API directly with the account's own token.
        // The app does not take part, as if the user had signed out on another device.
        using (var logout = new HttpRequestMessage(HttpMethod.Post, server.Api + "/api/auth/logout"))
        {
            logout.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            (await server.Http.SendAsync(logout)).EnsureSuccessStatusCode();
        }
        // The account only finds out on refresh: afterwards it is signed out, may not run, and has
        // no plan.
        await ctrl.Account.RefreshAsync();
        Assert.False(ctrl.Account.SignedIn || ctrl.Account.MayRun);
        Assert.Null(ctrl.Account.Plan);

        await WaitFor(() => ctrl.Engine.Locked, what: "the engine to lock");
        var onboarding = (Window?)typeof(Mac.App).GetField("onboarding", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app);
        Assert.True(onboarding?.IsVisible, "onboarding reopens");
        // OnKey returning false means the key is not consumed, so a locked engine leaves typing
        // alone.
        Assert.False(ctrl.Engine.OnKey(new KeyEvent("text", "", "", "a")), "a locked engine lets every key pass");

        onboarding!.Close();
        typeof(Mac.App).GetProperty(nameof(Mac.App.Ctrl))!.SetValue(app, null);
        ctrl.Shutdown();
    }

    [AvaloniaFact]
    public async Task With_the_server_stopped_sign_in_fails_as_offline_and_grace_is_granted_once()
    {
        TestApp.NewUserDir();
        var settings = Settings.Load();
        var account = new MacAccount(settings);
        await server.StopAsync();
        try
        {
            // With nothing listening, both sign-in paths return the "NetworkError" code and set
            // LastFailureWasNetwork.
            Assert.Equal((null, "NetworkError"), await account.RequestEmailLinkAsync("Cy", "cy@example.com", false));
            Assert.True(account.LastFailureWasNetwork);
            Assert.Equal("NetworkError", await account.SignInWithPasswordAsync(StandIn.Email, StandIn.Password));

            // An HttpListener on the server's API prefix answers every request with an HTML 502
            // body. This is a reply that arrives, but not the one the account expects.
            using var proxy = new HttpListener { Prefixes = { server.Api + "/" } };   // a proxy's error page in its place
            proxy.Start();
            _ = Task.Run(async () =>
            {
                while (proxy.IsListening)
                    (await proxy.GetContextAsync()).Response.Close("<html>502 Bad Gateway</html>"u8.ToArray(), false);
            });
            // A reply that is not usable gives the generic messages rather than "NetworkError".
            Assert.Equal("Couldn't sign in. Please try again.", await account.SignInWithPasswordAsync(StandIn.Email, StandIn.Password));
            Assert.Equal((null, "Couldn't send the email. Please try again."), await account.RequestEmailLinkAsync("Cy", "cy@example.com", false));
            proxy.Stop();
        }
        finally { await server.StartAsync(); }

        // The failures above give no right to run; only StartGrace does.
        Assert.False(account.MayRun);
        // StartGrace grants roughly seven days of offline use and records the end time in
        // GraceEnds.
        Assert.True(account.StartGrace());
        var ends = account.GraceEnds!.Value;
        Assert.True(account.MayRun);
        Assert.InRange((ends - DateTime.UtcNow).TotalDays, 6.9, 7.1);
        // Calling it again while the window is open still returns true, but it does not move the
        // end time.
        Assert.True(account.StartGrace());
        Assert.Equal(ends, account.GraceEnds);                      // not extended

        // Writes an expired end time into settings in round-trip format. StartGrace then refuses,
        // because grace is granted only once.
        settings.OfflineGraceUntil = DateTime.UtcNow.AddMinutes(-1).ToString("o");   // the window has run out
        Assert.False(account.StartGrace());
        Assert.False(account.MayRun);
    }
}
