/*
 * Exercises Lumina AI through the engine on a Playground page: the palette on a selection, the
 * summary shortcut, plan gating for the Lumina cloud source, whole-line suggestions, dropping a
 * stale continuation, and the error paths. Local builds a Playground that uses the local source at
 * the server's Llm endpoint with both AI shortcuts set. Silent opens a socket that accepts
 * connections but never answers, which makes a request hang; once that socket is stopped,
 * connections to it are refused. Pick and Finished carry the shared sequence: select text, open
 * the palette, choose a task, then wait until the card no longer shows "Working…".
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Lumina.Core;
using static Lumina.Tests.Playground;

namespace Lumina.Tests;

/// <summary>Issue 6: Lumina AI on a selection, the summary shortcut and whole-line suggestions,
/// through the engine on the Playground page against the stand-in server.</summary>
public class AiTests(StandIn server)
{
    /// <summary>
    /// The modifiers for both AI shortcuts: ctrl+shift+r for the palette and ctrl+shift+u for the
    /// summary.
    /// </summary>
    const RawInputModifiers CtrlShift = RawInputModifiers.Control | RawInputModifiers.Shift;

    /// <summary>
    /// Sets the source, the LLM switch, the endpoint and the hotkeys first. The optional callback
    /// runs last, so it can override any of them.
    /// </summary>
    Playground Local(Action<Settings>? more = null) => new(s =>
    {
        (s.AiSource, s.LlmEnabled, s.LlmEndpoint) = ("local", true, server.Llm);
        (s.RewriteHotkey, s.SummarizeHotkey) = ("ctrl+shift+r", "ctrl+shift+u");
        more?.Invoke(s);
    });

    /// <summary>An endpoint that takes requests and never answers (stop it and nothing listens).</summary>
    static (TcpListener, string) Silent()
    {
        // Port 0 lets the operating system choose a free loopback port, which is read back after
        // Start to build the URL.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return (l, $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/v1");
    }

    /// <summary>Selects text (or part of it), opens the palette with the AI shortcut and picks a task.</summary>
    static void Pick(Playground p, string text, string task, string? part = null)
    {
        // When no part is given, the whole text is selected.
        p.Select(text, part ?? text);
        p.Press(PhysicalKey.R, CtrlShift);
        Assert.True(p.Ctrl.Engine.Palette.IsVisible);
        Click(p.Ctrl.Engine.Palette, task);
        Assert.False(p.Ctrl.Engine.Palette.IsVisible);
        Assert.True(p.Ctrl.Engine.AiCard.IsVisible);   // "Working…" until the answer (which may already be in)
    }

    [AvaloniaFact]
    public void Esc_a_typed_key_or_a_click_closes_the_palette()
    {
        using var p = Local();
        var palette = p.Ctrl.Engine.Palette;
        // Each way of leaving the palette is tried in turn, starting from a fresh selection and a
        // freshly opened palette.
        foreach (var leave in new Action[] { () => p.Press(PhysicalKey.Escape), () => p.Type("x"), () => Click(p.Box) })
        {
            p.Select("Hi Jo, see you soon.", "see you soon");
            p.Press(PhysicalKey.R, CtrlShift);
            Assert.True(palette.IsVisible);
            leave();
            Assert.False(palette.IsVisible);
        }
    }

    /// <summary>
    /// The card counts as finished once "Working…" has left its texts, whether it now shows an
    /// answer or an error.
    /// </summary>
    static Task Finished(Playground p) => WaitFor(() => !Texts(p.Ctrl.Engine.AiCard).Contains("Working…"), what: "the AI card");

    [AvaloniaFact]
    public async Task Local_model_rewrites_the_selection_from_the_palette()
    {
        using var p = Local();
        var card = p.Ctrl.Engine.AiCard;
        const string said = "I really think that we should probably meet again next week.";
        Pick(p, "Hi Jo. " + said, "Make it shorter", said);
        await Finished(p);
        const string shorter = "I really think that we should.";
        // The card's texts must appear in this exact order, ignoring the "×" close glyph. The
        // answer is the reply the server gives for this task.
        Assert.Equal(["LUMINA AI", "Make it shorter", "Review before using it", shorter, "Replace selection", "Copy"], Texts(card).Where(t => t != "×"));

        Click(card, "Copy");
        Assert.Contains("Copied", Texts(card));
        Assert.Equal(shorter, await p.Window.Clipboard!.TryGetTextAsync());
        Click(card, "Replace selection");
        Assert.False(card.IsVisible);
        // Replacing swaps only the selected part, so the text before the selection is kept.
        Assert.Equal("Hi Jo. " + shorter, p.Box.Text);

        // Thirty copies of the sentence make an answer far taller than the card. With no part
        // given, the whole text is selected.
        Pick(p, string.Join(" ", Enumerable.Repeat(said, 30)), "Fix grammar & spelling");
        await Finished(p);
        var scroll = card.GetLogicalDescendants().OfType<ScrollViewer>().Single();
        // The content must be more than 200 units taller than the visible area, which proves the
        // result overflows inside the ScrollViewer.
        Assert.True(scroll.Extent.Height > scroll.Viewport.Height + 200, "a long result scrolls to its end");
    }

    [AvaloniaFact]
    public async Task Summary_shortcut_shows_a_summary_without_replace()
    {
        using var p = Local();
        const string text = "The meeting moved to Friday. Bring the slides and the budget numbers.";
        p.Select(text, text);
        // The summary shortcut runs its task at once, without the palette.
        p.Press(PhysicalKey.U, CtrlShift);
        await Finished(p);
        var shown = Texts(p.Ctrl.Engine.AiCard);
        Assert.Contains("Summarize", shown);
        Assert.Contains("The meeting moved to Friday.", shown);
        // A summary offers no replace, and the text box keeps the original text.
        Assert.DoesNotContain("Replace selection", shown);
        Assert.Equal(text, p.Box.Text);
    }

    [AvaloniaFact]
    public async Task Lumina_cloud_refuses_a_free_account_and_serves_a_pro_one()
    {
        // Uses the "lumina" source with only the palette hotkey, not Local's settings.
        using var p = new Playground(s => (s.AiSource, s.RewriteHotkey) = ("lumina", "ctrl+shift+r"));
        var email = await server.SignInNewAsync(p.Ctrl.Account);
        Pick(p, "hi, i'm gonna be late", "Make it formal");
        await Finished(p);
        // A free account gets the Pro notice on the card instead of an answer.
        Assert.Contains("Lumina AI is part of Pro.", Texts(p.Ctrl.Engine.AiCard));

        // After the server makes the account Pro, the next run is served, with no refresh called
        // here.
        await server.SetPlanAsync(email, "pro", aiDailyLimit: 3);
        Pick(p, "hi, i'm gonna be late", "Make it formal");
        await Finished(p);
        Assert.Contains("Hello, I am going to be late.", Texts(p.Ctrl.Engine.AiCard));
        // With a daily limit of 3, one action used leaves 2.
        Assert.Contains("2 AI actions left today", Texts(p.Ctrl.Engine.AiCard));
    }

    [AvaloniaFact]
    public async Task A_pause_offers_the_rest_of_the_line_and_tab_takes_it()
    {
        using var p = Local(s => s.LlmLineSuggestions = true);
        p.Type("I will send you the ");
        // A pause after typing asks for a line. Both the tracker's mode and the visible popup must
        // show it before the suggestion is read.
        await WaitFor(() => p.Ctrl.Tracker.View?.Mode == "line" && p.Ctrl.Popup.IsVisible, what: "the line suggestion");
        var line = p.Ctrl.Popup.View.Items[0];
        Assert.Equal("line", p.Ctrl.Popup.View.Mode);
        Assert.NotEmpty(line.Trim());
        p.Press(PhysicalKey.Tab);
        // Tab appends the suggested line right after what was typed.
        Assert.Equal("I will send you the " + line, p.Box.Text);
    }

    [AvaloniaFact]
    public void A_stale_continuation_is_dropped()
    {
        using var p = Local();
        p.Type("I will send you the ");
        // Seq marks the typing state a suggestion was asked for; typing more moves it on.
        var asked = p.Ctrl.Tracker.Seq;
        p.Type("report ");
        // A suggestion tagged with an older Seq is refused: the call returns false and the view
        // does not switch to line mode.
        Assert.False(p.Ctrl.Tracker.SetLineSuggestion("and the slides", asked));
        Assert.NotEqual("line", p.Ctrl.Tracker.View?.Mode);
        // The same text tagged with the current Seq is accepted.
        Assert.True(p.Ctrl.Tracker.SetLineSuggestion("and the slides", p.Ctrl.Tracker.Seq));
    }

    [AvaloniaFact]
    public async Task A_stopped_endpoint_shows_a_failure_on_the_card()
    {
        var (silent, endpoint) = Silent();
        using var p = Local(s => s.LlmEndpoint = endpoint);
        var card = p.Ctrl.Engine.AiCard;
        Pick(p, "Some text to fix.", "Fix grammar & spelling");
        // The short idle lets the request reach the silent socket, so the card is still working
        // when the socket stops.
        await Idle(0.3);
        Assert.Contains("Working…", Texts(card));
        silent.Stop();                                       // the endpoint goes away mid-request
        // The second argument allows up to 10 s for the dropped connection to show as a failure.
        await WaitFor(() => Texts(card).Contains("Couldn't finish"), 10, "the failure");
        Assert.DoesNotContain("Replace selection", Texts(card));
    }

    [AvaloniaFact]
    public async Task Not_ready_http_errors_and_timeouts_come_back_as_errors()
    {
        using var p = Local(s => (s.AiSource, s.LlmLineSuggestions) = ("lumina", true));
        var (ai, s) = (p.Ctrl.Ai, p.Ctrl.S);
        Assert.False(ai.Ready);                                // Lumina Cloud, signed out
        Assert.Equal("Sign in to your Lumina account to use AI.", (await ai.RunAsync(AiTask.Fix, "a text")).Error);

        (s.AiSource, s.LlmEnabled) = ("local", false);
        Assert.False(ai.Ready);                                // no line is asked for when not ready
        p.Type("I will send you the ");
        // 1.2 s of idle is long enough for a pause to ask for a line, so missing line mode proves
        // nothing was asked.
        await Idle(1.2);
        Assert.NotEqual("line", p.Ctrl.Tracker.View?.Mode);

        (s.LlmEnabled, s.LlmEndpoint) = (true, server.Api + "/v1");   // a server without the endpoint
        Assert.Equal("HTTP 404: Not Found", (await ai.RunAsync(AiTask.Fix, "a text")).Error);

        var (silent, endpoint) = Silent();
        s.LlmEndpoint = endpoint;
        // The token cancels after 300 ms while the silent socket holds the request. The
        // cancellation comes back as Ok false with the timeout message, not as an exception.
        var slow = await ai.RunAsync(AiTask.Fix, "a text", new CancellationTokenSource(300).Token);
        Assert.Equal((false, "The AI took too long to answer."), (slow.Ok, slow.Error));
        silent.Stop();
    }

    [AvaloniaFact]
    public async Task Test_connection_reports_the_answer_or_the_failure()
    {
        using var p = Local();
        p.Window.ShowPage("ai");
        Click(p.Window, "Test connection");
        // A working endpoint is reported as "Works:" followed by the model's reply.
        await WaitFor(() => Texts(p.Window).Contains("Works: This is a test."), what: "Works");

        // Finds the endpoint box by its current text, which Local set to the server's Llm URL.
        var endpoint = p.Window.GetLogicalDescendants().OfType<TextBox>().First(t => t.Text == server.Llm);
        var (silent, dead) = Silent();
        silent.Stop();                                       // nothing listens there now
        endpoint.Text = dead;
        Click(p.Window, "Test connection");
        await WaitFor(() => Texts(p.Window).Any(t => t.StartsWith("Failed: ")), what: "Failed");
        // The endpoint typed into the page is saved to settings even though the test failed.
        Assert.Equal(endpoint.Text, p.Ctrl.S.LlmEndpoint);
    }
}
