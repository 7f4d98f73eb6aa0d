/*
 * Runs a two-screen sign-in: a details form that asks the account to email a sign-in link, then a
 * waiting page that shows the link's code and polls the account until the link is approved or
 * expires. A password screen is offered as a fallback. All three screens are swapped into Content
 * by ShowDetails, ShowPassword and ShowWaiting. The pending field is shared state: a successful
 * send sets it, and the two timers and Poll act only while it holds the current request. Either
 * path ends in Done, which raises SignedIn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumina.Mac.Ui;
using Lumina.Mac.Native;

namespace Lumina.Mac.Pages;

/// <summary>
/// Email-link sign-in. Nobody is asked to create a password to log in: the
/// server mails a link, and the code it carries is shown here to be matched.
///
/// Screen 1 is the details and consent form (marketing choices are separate
/// and unticked by default). Screen 2 shows the code once the link is sent;
/// this app polls until the link is clicked, on this Mac or any other.
/// </summary>
public sealed class SignInForm : ContentControl
{
    /// <summary>
    /// The only backend this form uses. It sends links, polls them, signs in with a password,
    /// starts the grace period and supplies the prefilled email and Token.
    /// </summary>
    private readonly MacAccount account;

    /// <summary>
    /// These controls live for the whole form, and the details panel is built once around them, so
    /// typed text survives a trip to the waiting or password screen and back.
    /// </summary>
    private readonly TextBox name = new() { PlaceholderText = "Your name", Width = 360 },
                             email = new() { PlaceholderText = "Email", Width = 360 };
    /// <summary>
    /// Ticking terms is what enables send. The offers value is only passed through as the marketing
    /// flag of the link request.
    /// </summary>
    private readonly CheckBox terms = new(), offers = new();
    private readonly TextBlock error = new() { Foreground = Look.Brush(Look.Bad), FontSize = 12.5,
                                               TextWrapping = TextWrapping.Wrap, MaxWidth = 360, IsVisible = false };
    /// <summary>
    /// The send button starts disabled because terms starts unticked. The grace button stays hidden
    /// until a send fails for network reasons.
    /// </summary>
    private readonly Button send = new() { Content = "Email me a sign-in link", Classes = { "primary" }, Width = 360,
                                           Height = 40, HorizontalContentAlignment = HorizontalAlignment.Center,
                                           IsEnabled = false },
                            grace = new() { Content = "Continue for now — sign in within 7 days", Classes = { "flat" },
                                            IsVisible = false };

    /// <summary>
    /// Checks the pending request every 2 seconds. It runs only between a successful send and
    /// approval, expiry, going back or detaching.
    /// </summary>
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Ticks once a second only to refresh the resend label on the waiting page. It does no network
    /// work.
    /// </summary>
    private readonly DispatcherTimer cooldown = new() { Interval = TimeSpan.FromSeconds(1) };
    private static readonly TimeSpan ResendCooldown = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The link request being waited on. A successful send sets it, and ShowDetails, ShowPassword
    /// and Done clear it; Poll compares its captured request against it by reference.
    /// </summary>
    private MacAccount.LinkRequest? pending;
    /// <summary>
    /// UTC time of the last successful send. The resend cooldown is measured from here.
    /// </summary>
    private DateTime sentAt;
    /// <summary>
    /// Replaced each time a waiting page is built, so the cooldown timer always refreshes the page
    /// now on screen.
    /// </summary>
    private Action? cooldownTick;
    /// <summary>
    /// The error line of the most recent waiting page. It stays null until ShowWaiting has run
    /// once.
    /// </summary>
    private TextBlock? waitError;

    /// <summary>
    /// Raised from Done after a link approval, a password sign-in or a started grace period.
    /// </summary>
    public event Action? SignedIn;

    public SignInForm(MacAccount account)
    {
        this.account = account;
        email.Text = account.Email;

        // IsChecked is a nullable bool, so only an explicit tick enables sending. An unticked or
        // indeterminate box disables it.
        terms.IsCheckedChanged += (_, _) => send.IsEnabled = terms.IsChecked == true;
        send.Click += async (_, _) => await SendLink();

        // Password sign-in, kept as an option. The link is still the default:
        // nobody must have to invent and remember a password.
        pwSend.Click += async (_, _) => await PasswordSignIn();
        pwBox.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await PasswordSignIn(); };
        email.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SendLink(); };

        // The form only finishes when the account reports that the grace period actually started.
        // Otherwise the details screen stays up.
        grace.Click += (_, _) => { if (account.StartGrace()) Done(); };
        poll.Tick += async (_, _) => await Poll();
        cooldown.Tick += (_, _) => cooldownTick?.Invoke();
        // Timers stop while the form is off screen; polling and the cooldown display resume on
        // reattach if a link request is still pending (the waiting page is showing).
        DetachedFromVisualTree += (_, _) => { poll.Stop(); cooldown.Stop(); };
        AttachedToVisualTree += (_, _) => { if (pending != null) { poll.Start(); cooldown.Start(); } };

        ShowDetails();
    }

    /// <summary>
    /// Builds an accent-coloured flat button that hands the URL to Workspace.Open when clicked.
    /// </summary>
    private static Button Link(string text, string url)
    {
        var b = new Button { Content = text, Classes = { "flat" }, Padding = new Thickness(2, 0),
                             Foreground = new SolidColorBrush(Look.Accent) };
        b.Click += (_, _) => Workspace.Open(url);
        return b;
    }

    /// <summary>
    /// Puts the checkbox first, then each text piece in order, all vertically centred so mixed text
    /// and link buttons line up on one row.
    /// </summary>
    private static StackPanel Check(CheckBox box, params Control[] text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(box);
        foreach (var t in text) { t.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(t); }
        return row;
    }

    private static TextBlock Dim(string t) => new() { Text = t, Classes = { "dim" }, FontSize = 12.5 };

    private StackPanel? details;
    private StackPanel? passwordStep;
    private readonly TextBox pwEmail = new() { PlaceholderText = "Email", Width = 360 },
                             pwBox = new() { PlaceholderText = "Password", PasswordChar = '•', Width = 360 };
    private readonly TextBlock pwError = new() { Foreground = Look.Brush(Look.Bad), FontSize = 12.5,
                                                 TextWrapping = TextWrapping.Wrap, MaxWidth = 360, IsVisible = false };
    private readonly Button pwSend = new() { Content = "Sign in", Classes = { "primary" }, Width = 360, Height = 40,
                                             HorizontalContentAlignment = HorizontalAlignment.Center };

    /// <summary>
    /// The panel is built on the first call only and then reused. Clearing pending and stopping
    /// poll here means any poll already awaiting will find its request no longer current and do
    /// nothing.
    /// </summary>
    private void ShowDetails()
    {
        pending = null;
        poll.Stop();
        if (details == null)
        {
            details = new StackPanel { Spacing = 10 };
            details.Children.Add(new TextBlock
            {
                Text = "New here or coming back — enter your email and we'll send you a " +
                       "sign-in link. No password to remember.",
                Classes = { "dim" }, MaxWidth = 360,
            });
            details.Children.Add(name);
            details.Children.Add(email);
            details.Children.Add(Check(terms, Dim("I agree to the"),
                Link("Terms of Service", "https://lumina.example/terms"), Dim("and"),
                Link("Privacy Policy", "https://lumina.example/privacy")));
            details.Children.Add(Check(offers, Dim("Send me tips, product news and offers " +
                "(optional — unsubscribe any time).")));
            details.Children.Add(error);
            details.Children.Add(send);
            details.Children.Add(grace);

            var usePassword = new Button { Content = "Sign in with a password instead",
                                           Classes = { "flat" }, Foreground = new SolidColorBrush(Look.Accent),
                                           HorizontalAlignment = HorizontalAlignment.Center };
            usePassword.Click += (_, _) => ShowPassword();
            details.Children.Add(usePassword);
        }
        // Hides any message left from an earlier visit before the screen is shown again.
        error.IsVisible = false;
        Content = details;
    }

    private void ShowPassword()
    {
        pending = null;
        poll.Stop();
        if (passwordStep == null)
        {
            passwordStep = new StackPanel { Spacing = 10 };
            passwordStep.Children.Add(new TextBlock
            {
                Text = "Use the email and password of your Lumina account.",
                Classes = { "dim" }, MaxWidth = 360,
            });
            passwordStep.Children.Add(pwEmail);
            passwordStep.Children.Add(pwBox);
            passwordStep.Children.Add(pwError);
            passwordStep.Children.Add(pwSend);

            var back = new Button { Content = "Email me a sign-in link instead",
                                    Classes = { "flat" }, Foreground = new SolidColorBrush(Look.Accent),
                                    HorizontalAlignment = HorizontalAlignment.Center };
            back.Click += (_, _) => ShowDetails();
            passwordStep.Children.Add(back);
        }
        // Carry across what was typed on the first screen rather than making
        // the person enter an email twice.
        if ((pwEmail.Text ?? "").Length == 0)
            pwEmail.Text = (email.Text ?? "").Trim().Length > 0 ? email.Text!.Trim() : account.Email;
        pwError.IsVisible = false;
        Content = passwordStep;
    }

    /// <summary>
    /// Signs in with email and password. The button's enabled state doubles as the busy flag shared
    /// by the click and Enter handlers.
    /// </summary>
    private async Task PasswordSignIn()
    {
        // Enter in the password box reaches here too: one sign-in at a time.
        if (!pwSend.IsEnabled) return;
        var mail = (pwEmail.Text ?? "").Trim();
        // Only a minimal check here; the account call reports any other problem as text, and the
        // token means success.
        if (!mail.Contains('@') || (pwBox.Text ?? "").Length == 0)
        {
            pwError.Text = "Enter your email and password.";
            pwError.IsVisible = true;
            return;
        }
        // Disabling before the await is what makes the guard at the top reject a second Enter
        // press while the call is running.
        pwSend.IsEnabled = false;
        pwSend.Content = "Signing in…";
        var problem = await account.SignInWithPasswordAsync(mail, pwBox.Text!);
        pwSend.Content = "Sign in";
        pwSend.IsEnabled = true;
        if (problem == account.Token)
        {
            // The password is cleared on success so it does not stay in the box if the form is
            // shown again.
            pwBox.Text = "";
            Done();
        }
        else
        {
            pwError.Text = Say(problem);
            pwError.IsVisible = true;
        }
    }

    /// <summary>
    /// Validates the address, asks the account to mail a link and switches to the waiting page. The
    /// details button, the Enter key and resend all come here, so the send.IsEnabled guard also
    /// blocks overlapping requests.
    /// </summary>
    private async Task SendLink()
    {
        if (!send.IsEnabled) return;
        var mail = (email.Text ?? "").Trim();
        if (mail.Length < 5 || !mail.Contains('@') || !mail[(mail.IndexOf('@') + 1)..].Contains('.'))
        { ShowError("Enter a valid email address."); return; }

        send.IsEnabled = false;
        send.Content = "Sending…";
        var (request, problem) = await account.RequestEmailLinkAsync(
            (name.Text ?? "").Trim(), mail, offers.IsChecked == true);
        send.Content = "Email me a sign-in link";
        // Re-enabled only if terms is still ticked, rather than unconditionally.
        send.IsEnabled = terms.IsChecked == true;

        if (request == null)
        {
            ShowError(problem ?? "Something went wrong. Try again.");
            // The grace offer appears only when the failure was a network one and no grace period
            // has been set yet.
            grace.IsVisible = account.LastFailureWasNetwork && account.GraceEnds == null;
            return;
        }

        // This must be set before ShowWaiting, which reads the code from pending.
        pending = request;
        sentAt = DateTime.UtcNow;
        ShowWaiting(mail);
        poll.Start();
    }

    /// <summary>
    /// Builds a new waiting page on every call, including each resend, and points waitError and
    /// cooldownTick at that page's controls.
    /// </summary>
    private void ShowWaiting(string mail)
    {
        var page = new StackPanel { Spacing = 8, Width = 360 };
        page.Children.Add(Look.Icon("mail", 44, new SolidColorBrush(Look.Accent), 1.5));
        page.Children.Add(new TextBlock { Text = "Check your inbox", FontSize = 22, FontWeight = FontWeight.SemiBold });
        page.Children.Add(new TextBlock
        {
            Classes = { "dim" }, TextWrapping = TextWrapping.Wrap,
            Inlines = new InlineCollection
                      { new Run("We sent a sign-in link to "),
                        new Run(mail) { FontWeight = FontWeight.SemiBold, Foreground = Look.Brush(Look.Text) },
                        new Run(". Click it on this Mac or your phone — Lumina continues here by itself.") },
        });

        // The code the email shows. The person checks the page shows the same one.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                   HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 2) };
        // One boxed monospace character per character of the code, so the sequence can be compared
        // against the emailed page.
        foreach (var c in pending!.Code)
        {
            row.Children.Add(new Border
            {
                Width = 44, Height = 52, CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Colors.White, 0.07),
                BorderBrush = new SolidColorBrush(Colors.White, 0.12), BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = c.ToString(), FontSize = 24, FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Menlo"), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
        }
        page.Children.Add(row);
        page.Children.Add(new TextBlock { Text = "Make sure the page shows this same code.",
                                          Classes = { "dim" }, FontSize = 12,
                                          HorizontalAlignment = HorizontalAlignment.Center });
        page.Children.Add(new TextBlock { Text = "Waiting for you to click the link…",
                                          Classes = { "dim" }, HorizontalAlignment = HorizontalAlignment.Center,
                                          Margin = new Thickness(0, 10, 0, 0) });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                       HorizontalAlignment = HorizontalAlignment.Center };
        var resend = new Button { Classes = { "flat" } };
        // A failed resend is told here, where it was pressed; the details screen is not on show.
        page.Children.Add(waitError = new TextBlock { Foreground = Look.Brush(Look.Bad), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                                                      HorizontalAlignment = HorizontalAlignment.Center, IsVisible = false });
        var back = new Button { Content = "Use a different email", Classes = { "flat" } };

        // Resend is held back until the cooldown since the last send has passed.
        void RefreshResend()
        {
            // Remaining wait equals 60 seconds minus the elapsed time. With 59.4 s left, the label
            // reads "Resend in 60s"; with 0.3 s left, it reads "Resend in 1s". Once wait reaches
            // zero, the button is enabled.
            var wait = ResendCooldown - (DateTime.UtcNow - sentAt);
            resend.IsEnabled = wait <= TimeSpan.Zero;
            resend.Content = wait > TimeSpan.Zero ? $"Resend in {(int)wait.TotalSeconds + 1}s" : "Resend link";
        }
        cooldownTick = RefreshResend;
        cooldown.Start();
        RefreshResend();

        // SendLink's guard reads the details-screen button, so it is enabled first to let a resend
        // through from this page.
        resend.Click += async (_, _) => { send.IsEnabled = true; await SendLink(); };
        // The cooldown timer is stopped here, since ShowDetails stops only the poll timer.
        back.Click += (_, _) => { cooldown.Stop(); ShowDetails(); };
        actions.Children.Add(resend); actions.Children.Add(back);
        page.Children.Add(actions);

        Content = page;
    }

    /// <summary>
    /// Asks the account for the state of the captured request and acts only if that request is
    /// still the pending one.
    /// </summary>
    private async Task Poll()
    {
        if (pending is not { } request) return;
        var result = await account.PollEmailLinkAsync(request);
        // A poll still in flight when the request was dropped or replaced (back, resend, or an
        // earlier overlapping poll that finished it) has nothing left to act on.
        if (request != pending) return;
        // Any result other than "approved" or "expired" leaves the timer running for another poll.
        if (result == "approved")
        {
            poll.Stop(); cooldown.Stop();
            Done();
        }
        else if (result == "expired")
        {
            poll.Stop(); cooldown.Stop();
            // The details screen must be showing before ShowError, so that ShowError picks the
            // details error line.
            ShowDetails();
            ShowError("That link expired. Send a new one.");
        }
    }

    private void ShowError(string message)
    {
        // Chooses the error line of whichever screen is showing. It is the details line when that
        // panel is the content, and otherwise the latest waiting page's line.
        var box = Content == details ? error : waitError!;
        box.Text = Say(message); box.IsVisible = true;
    }
    /// <summary>The account's "NetworkError" marker, said in words.</summary>
    private static string Say(string problem) =>
        problem == "NetworkError" ? "Can't reach Lumina. Check your connection and try again." : problem;
    /// <summary>
    /// Clearing pending first stops a later reattach from restarting the timers and makes any poll
    /// still in flight discard its result.
    /// </summary>
    private void Done() { pending = null; SignedIn?.Invoke(); }
}
