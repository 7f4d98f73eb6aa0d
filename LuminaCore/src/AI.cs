using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Lumina.Core;

/// <summary>Outcome of an AI request. <paramref name="RemainingToday"/> is from the Cloud quota (-1 when unknown).</summary>
public sealed record AiResult(bool Ok, string Text, string Error = "", int RemainingToday = -1);

/// <summary>
/// AI text tasks. Two sources, chosen by Settings.AiSource:
/// "lumina" (default) — the account + Lumina Cloud proxy, and
/// "local" — a user-supplied OpenAI-compatible endpoint. Best-effort, cancellable, plus a
/// TranscribeAsync helper for voice typing. Sensitive text is never logged.
/// </summary>
public sealed class AiClient
{
    /// <summary>
    /// One client is shared by every request; its 45 s timeout also bounds Cloud calls, which add
    /// no timeout of their own.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };

    public static readonly string CloudBase = Environment.GetEnvironmentVariable("LUMINA_CLOUD") ?? "https://service.example/api";

    private Settings settings;
    private Func<string> accountToken;
    public AiClient(Settings settings, Func<string> accountToken)
    {
        this.settings = settings;
        this.accountToken = accountToken;
    }

    public bool UsesCloud => settings.AiSource == "lumina";

    /// <summary>True when AI can run now: logged in + Cloud, or a local endpoint with an enabled model.</summary>
    public bool Ready => UsesCloud
        ? !string.IsNullOrEmpty(accountToken())
        : settings.LlmEnabled && settings.LlmEndpoint.Length > 0 && settings.LlmModel.Length > 0;

    // ── task prompts ──

    /// <summary>The AI verbs offered in the context menu, in menu order: label + Lucide icon name.</summary>
    public static readonly IReadOnlyDictionary<AiTask, (string Label, string Icon)> Labels =
        new Dictionary<AiTask, (string, string)>
        {
            [AiTask.Fix]      = ("Fix grammar & spelling", "check"),
            [AiTask.Improve]  = ("Improve writing", "sparkle"),
            [AiTask.Shorten]  = ("Make it shorter", "edit"),
            [AiTask.Summarize] = ("Summarize", "summary"),
            [AiTask.Formal]   = ("Make it formal", "person"),
            [AiTask.Friendly] = ("Make it friendly", "person"),
            // AiTask.Continue is intentionally omitted — it's not a panel verb.
        };

    private static readonly Dictionary<AiTask, string> Prompts = new()
    {
        [AiTask.Continue] = "You are an inline autocomplete engine. Continue the user's text with the most likely next words (at most 14 words, finish the sentence if natural). Output ONLY the continuation text, with no quotes and no explanation. Do not repeat the user's text. Match their language and tone.",
        [AiTask.Fix]      = "Fix grammar, spelling and punctuation only. Keep wording, meaning, tone, language and formatting. Output ONLY the corrected text.",
        [AiTask.Improve]  = "You are a careful editor. Fix grammar, spelling and punctuation and make the text clearer and more concise while keeping the meaning, tone, language and formatting. Output ONLY the revised text.",
        [AiTask.Shorten]  = "Rewrite the text to be noticeably shorter while keeping every key point, the tone and the language. Output ONLY the rewritten text.",
        [AiTask.Summarize] = "Summarize the text in a few short sentences or bullet points, in the same language. Output ONLY the summary.",
        [AiTask.Formal]   = "Rewrite the text in a polite, professional tone, same language and meaning. Output ONLY the rewritten text.",
        [AiTask.Friendly] = "Rewrite the text in a warm, friendly tone, same language and meaning. Output ONLY the rewritten text.",
    };

    /// <summary>Runs an AI task. Cloud path needs an account token; the local path needs an endpoint + model.</summary>
    public async Task<AiResult> RunAsync(AiTask task, string text, CancellationToken ct = default)
    {
        // Trim long inputs: Continue works off the last ~400 chars, the others cap at 4000.
        text = task == AiTask.Continue
            ? text[^Math.Min(400, text.Length)..]
            : text[..Math.Min(4000, text.Length)];

        try
        {
            var r = UsesCloud ? await CloudAsync(task, text, ct)
                              : await LocalAsync(task, text, ct);
            // Failures and non-Continue results pass through untouched; only Continue output is
            // cleaned.
            if (!r.Ok || task != AiTask.Continue) return r;
            var c = CleanContinuation(text, r.Text);
            // A rejected continuation becomes a failure so no ghost text is shown.
            return c is null ? new AiResult(false, "", "no continuation") : r with { Text = c };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // A timeout and a caller cancellation both arrive as TaskCanceledException, so both
            // get the same "too long" message.
            return new AiResult(false, "", ex is TaskCanceledException ? "The AI took too long to answer." : ex.Message);
        }
    }

    /// <summary>Postprocess: refuse junk — empty, or a repeat of the context.</summary>
    private static string? CleanContinuation(string context, string output)
    {
        var s = output.Trim().Trim('"');
        // Output that begins with the last 30 chars of the context (or all of it when shorter) is
        // the model echoing the input, not continuing it.
        if (s.Length == 0 || s.StartsWith(context[^Math.Min(30, context.Length)..], StringComparison.OrdinalIgnoreCase))
            return null;  // "repeated context" — useless for ghost text
        // Only the first line is kept, so a multi-line answer never becomes multi-line ghost text.
        s = s.Split('\n')[0];  // one line, end-of-sentence friendly
        // When the context ends mid-word and the suggestion does not start with punctuation, a
        // leading space is added: "Hello" + "world" becomes "Hello world".
        if (context.Length > 0 && !char.IsWhiteSpace(context[^1]) && !".,;:!?'".Contains(s[0]))
            s = " " + s;   // word continuation
        return s;
    }

    private async Task<AiResult> CloudAsync(AiTask task, string text, CancellationToken ct)
    {
        var token = accountToken();
        if (string.IsNullOrEmpty(token))
            return new AiResult(false, "", "Sign in to your Lumina account to use AI.");

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{CloudBase}/ai/run")
        {
            Content = JsonContent.Create(new { task = task.ToString().ToLowerInvariant(), text }),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var resp = await Http.SendAsync(req, ct);
        // The body is read before the status check so error replies can still report the quota and
        // a server error message; an empty body yields an empty object.
        var o = await resp.Content.ReadFromJsonAsync<JsonObject>(ct) ?? new JsonObject();
        // Missing "remaining" leaves -1, meaning unknown.
        var remaining = o["remaining"]?.GetValue<int>() ?? -1;
        if (!resp.IsSuccessStatusCode)
            return new AiResult(false, "", o["error"]?.GetValue<string>() ?? $"HTTP {(int)resp.StatusCode}", remaining);
        return new AiResult(true, (o["text"]?.GetValue<string>() ?? "").Trim(), "", remaining);
    }

    private async Task<AiResult> LocalAsync(AiTask task, string text, CancellationToken ct)
    {
        // Token budget: Continue 40, Summarize 300, rewrites twice the character count plus 60,
        // capped at 1500; a 100-char input gets 260.
        var maxTokens = task == AiTask.Continue ? 40
            : task == AiTask.Summarize ? 300
            : Math.Min(1500, text.Length * 2 + 60);  // rewrites stay proportional to the input
        using var req = new HttpRequestMessage(HttpMethod.Post,
            settings.LlmEndpoint.TrimEnd('/') + "/chat/completions");
        req.Content = JsonContent.Create(new
        {
            model = settings.LlmModel,
            messages = new object[]
            {
                new { role = "system", content = Prompts[task] },
                new { role = "user",   content = text },
            },
            max_tokens = maxTokens,
            temperature = 0.3,
            stream = false,
        });
        if (settings.LlmApiKey.Length > 0)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.LlmApiKey);

        // The linked source keeps the caller's cancellation while adding a per-task deadline: 6 s
        // for Continue so autocomplete stays responsive, 40 s otherwise, which is under the shared
        // client's 45 s.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(task == AiTask.Continue ? TimeSpan.FromSeconds(6) : TimeSpan.FromSeconds(40));

        using var resp = await Http.SendAsync(req, cts.Token);
        if (!resp.IsSuccessStatusCode)
            return new AiResult(false, "", $"HTTP {(int)resp.StatusCode}: {resp.ReasonPhrase}");

        var json = await resp.Content.ReadFromJsonAsync<JsonObject>(cts.Token);
        // An unexpected response shape yields an empty but successful result, not an error.
        var content = json?["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? "";
        return new AiResult(true, content.Trim());
    }

    /// <summary>
    /// Voice typing: uploads a WAV recording to the Cloud transcribe endpoint. Returns the transcript and
    /// — via <see cref="AiResult.RemainingToday"/> — the seconds left in today's quota.
    /// </summary>
    public async Task<AiResult> TranscribeAsync(byte[] wav, double seconds, CancellationToken ct = default)
    {
        var token = accountToken();
        if (string.IsNullOrEmpty(token))
            return new AiResult(false, "", "Sign in to your Lumina account to use voice typing.");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{CloudBase}/voice/transcribe")
            {
                Content = JsonContent.Create(new
                {
                    audio = Convert.ToBase64String(wav),
                    mime = "audio/wav",
                    seconds = Math.Round(seconds, 1),
                    languages = new[] { "en" }.Concat(settings.Languages).Distinct().ToArray(),
                }),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            var o = await resp.Content.ReadFromJsonAsync<JsonObject>(ct) ?? new JsonObject();
            // Here RemainingToday holds seconds of voice quota left, not a request count.
            var remaining = o["seconds_left_today"]?.GetValue<int>() ?? -1;
            if (!resp.IsSuccessStatusCode)
                return new AiResult(false, "", o["error"]?.GetValue<string>() ?? $"HTTP {(int)resp.StatusCode}", remaining);
            return new AiResult(true, (o["text"]?.GetValue<string>() ?? "").Trim(), "", remaining);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Unlike RunAsync, raw exception text is never shown; each failure kind maps to a
            // fixed message.
            var msg = ex is TaskCanceledException ? "Voice typing took too long — try again."
                : ex is HttpRequestException ? "You're offline — voice typing needs an internet connection."
                : "Couldn't reach Lumina.";
            return new AiResult(false, "", msg);
        }
    }

    /// <summary>Settings → AI "Test connection" button: sends "this are a test" and reports the outcome.</summary>
    public async Task<(bool Ok, string Message)> TestAsync()
    {
        // The sample is deliberately ungrammatical so a working Fix returns visibly changed text.
        var r = await RunAsync(AiTask.Fix, "this are a test");
        // A successful call with an empty reply still counts as a pass, shown as "(empty reply)".
        return r.Ok
            ? (true, r.Text.Length > 0 ? r.Text : "(empty reply)")
            : (false, r.Error);
    }
}
