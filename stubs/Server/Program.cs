// PLAIN STAND-IN, not the real services. It stands in, on 127.0.0.1 only, for
//  - the Lumina account service (sign-in by password or email link, plan, sign-out),
//  - Lumina Cloud (AI text tasks and voice transcription; billing answers unpaid unless the
//    test-only POST /test/plan sets an account to Pro), and
//  - a local OpenAI-compatible model server (POST /v1/chat/completions, no model: the answer is
//    computed from the request's text).
// Accounts, tokens and links live in memory. The email is stood in for by the console: the
// sign-in link is printed there. Transcription hands the WAV to Debian's pocketsphinx.
//
// dotnet run --project stubs/Server -- [--port 8787] [--llm-port 11434]
//     [--user email:password]... [--link-minutes 10]
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Parses the command-line options and seeds the in-memory Store with any --user accounts. It then
// runs one Kestrel app on two loopback ports, where RequireHost splits the routes by the port in
// the request's Host header: the account and cloud endpoints answer only on the service port, and
// the chat-completion endpoint only on the model port. Accounts, tokens, sign-in links and daily
// allowances are held by Store. Transcriber and StandInText compute the voice and text answers.
int port = 8787, llmPort = 11434;
double linkMinutes = 10;
var seeds = new List<(string Email, string Password)>();
for (int i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
    switch (args[i])
    {
        case "--port": port = int.Parse(Next()); break;
        case "--llm-port": llmPort = int.Parse(Next()); break;
        case "--link-minutes": linkMinutes = double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture); break;
        case "--user":
            var u = Next(); var colon = u.IndexOf(':');
            if (colon <= 0) throw new ArgumentException("--user takes email:password");
            seeds.Add((u[..colon], u[(colon + 1)..])); break;
        default: throw new ArgumentException($"unknown argument {args[i]}");
    }
}
// Port 0 picks a free port; the ready line below names the ports actually used.
static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
if (port == 0) port = FreePort();
if (llmPort == 0) llmPort = FreePort();

var store = new Store(TimeSpan.FromMinutes(linkMinutes));
foreach (var (e, p) in seeds) store.Add(e, p);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => { k.Listen(IPAddress.Loopback, port); k.Listen(IPAddress.Loopback, llmPort); });
var app = builder.Build();

static IResult Err(int status, string error, string? countName = null, int count = 0) =>
    Results.Json(countName is null ? new JsonObject { ["error"] = error }
                                   : new JsonObject { ["error"] = error, [countName] = count }, statusCode: status);
static async Task<JsonObject?> Body(HttpRequest r)
{
    try { return await JsonSerializer.DeserializeAsync<JsonObject>(r.Body); }
    catch (JsonException) { return null; }
}
static string? Str(JsonObject b, string k) => b[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
static string? Bearer(HttpRequest r) =>
    r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;

// ── account service + Lumina Cloud ──
var svc = app.MapGroup("").RequireHost($"*:{port}");

svc.MapPost("/api/auth/login", async (HttpRequest req) =>
{
    if (await Body(req) is not { } b) return Err(400, "Expected a JSON body.");
    var tok = store.Login(Str(b, "email") ?? "", Str(b, "password") ?? "");
    return tok is null ? Err(401, "Wrong email or password.") : Results.Json(new { token = tok });
});

svc.MapPost("/api/auth/email-link", async (HttpRequest req) =>
{
    if (await Body(req) is not { } b) return Err(400, "Expected a JSON body.");
    var email = (Str(b, "email") ?? "").Trim();
    if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s.]+$")) return Err(400, "That email address doesn't look right.");
    var link = store.NewLink((Str(b, "name") ?? "").Trim(), email);
    // The console stands in for the email.
    Console.WriteLine($"Sign-in link for {email} (code {link.Code}): http://127.0.0.1:{port}/link/{link.Id}");
    return Results.Json(new { id = link.Id, poll_secret = link.Secret, code = link.Code });
});

svc.MapGet("/api/auth/email-link/{id}", (string id, HttpRequest req) =>
{
    var (status, link) = store.Poll(id, req.Headers["X-Poll-Secret"].ToString());
    return status switch
    {
        "unknown" => Err(404, "No such sign-in link."),
        "forbidden" => Err(403, "Wrong poll secret."),
        "approved" => Results.Json(new { status, token = link!.Token }),
        _ => Results.Json(new { status }),
    };
});

svc.MapGet("/link/{id}", (string id) =>
{
    var (status, link) = store.Approve(id);
    static IResult Page(int code, string title, string text) => Results.Content(
        $"<!doctype html><meta charset=utf-8><title>Lumina</title><body style=\"font-family:sans-serif;text-align:center;padding-top:60px\">" +
        $"<h1>{WebUtility.HtmlEncode(title)}</h1><p>{text}</p></body>", "text/html; charset=utf-8", statusCode: code);
    return status switch
    {
        "unknown" => Page(404, "Link not found", "This sign-in link doesn't exist."),
        "expired" => Page(410, "This link expired", "Send a new one from Lumina."),
        _ => Page(200, "You're signed in", $"Make sure Lumina shows this same code:</p>" +
                  $"<p id=code style=\"font-size:44px;letter-spacing:10px;font-family:monospace\">{link!.Code}</p>" +
                  "<p>You can close this page; Lumina continues by itself."),
    };
});

svc.MapGet("/api/me", (HttpRequest req) =>
    store.ByToken(Bearer(req)) is { } a ? Results.Json(store.Me(a)) : Err(401, "Not signed in."));

svc.MapPost("/api/auth/logout", (HttpRequest req) =>
    store.Logout(Bearer(req)) ? Results.Json(new { ok = true }) : Err(401, "Not signed in."));

svc.MapPost("/api/ai/run", async (HttpRequest req) =>
{
    if (store.ByToken(Bearer(req)) is not { } a) return Err(401, "Not signed in.", "remaining", 0);
    if (await Body(req) is not { } b) return Err(400, "Expected a JSON body.", "remaining", 0);
    var task = (Str(b, "task") ?? "").ToLowerInvariant();
    if (!StandInText.Tasks.Contains(task)) return Err(400, "Unknown task.", "remaining", 0);
    var (ok, left) = store.UseAi(a);
    if (!ok) return a.Pro ? Err(429, "You've used today's Lumina AI actions. They renew tomorrow.", "remaining", 0)
                          : Err(402, "Lumina AI is part of Pro.", "remaining", 0);
    return Results.Json(new { text = StandInText.Run(task, Str(b, "text") ?? ""), remaining = left });
});

svc.MapPost("/api/voice/transcribe", async (HttpRequest req) =>
{
    const string Left = "seconds_left_today";
    if (store.ByToken(Bearer(req)) is not { } a) return Err(401, "Not signed in.", Left, 0);
    if (!a.Pro) return Err(402, "Voice typing is part of Pro.", Left, 0);
    if (await Body(req) is not { } b) return Err(400, "Expected a JSON body.", Left, store.VoiceLeft(a));
    if (store.VoiceLeft(a) <= 0) return Err(429, "You've used today's voice typing. It renews tomorrow.", Left, 0);
    byte[] wav;
    try { wav = Convert.FromBase64String(Str(b, "audio") ?? ""); }
    catch (FormatException) { return Err(400, "The audio isn't base64.", Left, store.VoiceLeft(a)); }
    var seconds = b["seconds"] is JsonValue sv && sv.TryGetValue<double>(out var s) ? s : wav.Length / 32000.0;
    var (text, problem) = await Transcriber.RunAsync(wav);
    if (problem is not null) return Err(problem.Value.Status, problem.Value.Error, Left, store.VoiceLeft(a));
    return Results.Json(new { text, seconds_left_today = store.UseVoice(a, seconds) });
});

// Test-only: the one way to make an account Pro (or trial, or back to free).
svc.MapPost("/test/plan", async (HttpRequest req) =>
{
    if (await Body(req) is not { } b) return Err(400, "Expected a JSON body.");
    var a = store.ByEmail(Str(b, "email") ?? "");
    if (a is null) return Err(404, "No such account.");
    int Int(string k, int dflt) => b[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : dflt;
    var plan = Str(b, "plan") ?? "pro";
    if (plan is not ("pro" or "trial" or "free")) return Err(400, "plan is pro, trial or free.");
    DateTime? trialEnds = Str(b, "trial_ends") is { } te ? DateTime.Parse(te, null, System.Globalization.DateTimeStyles.AdjustToUniversal)
                        : plan == "trial" ? DateTime.UtcNow.AddDays(7) : null;
    var me = store.SetPlan(a, plan, trialEnds, Int("ai_daily_limit", 20), Int("ai_left_today", -1), Int("voice_seconds", 600));
    me["voice_seconds_left_today"] = store.VoiceLeft(a);
    return Results.Json(me);
});

// ── local OpenAI-compatible model ──
app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
{
    if (await Body(req) is not { } b || b["messages"] is not JsonArray msgs)
        return Results.Json(new { error = new { message = "Expected {model, messages}.", type = "invalid_request_error" } }, statusCode: 400);
    string Content(string role) => msgs.OfType<JsonObject>().LastOrDefault(m => Str(m, "role") == role) is { } m ? Str(m, "content") ?? "" : "";
    var text = Content("user");
    // The OpenAI chat API generates from the whole conversation and honours request settings such
    // as max_tokens, temperature and stream. This handler reads only the content of the last
    // system message and the last user message and ignores every other field except model, so the
    // same two texts always give the same reply, returned whole in one JSON body.
    var reply = StandInText.Run(StandInText.TaskFromPrompt(Content("system")), text);
    // The usage figures are whitespace-separated word counts of the last user message and of the
    // reply. The OpenAI API counts tokenizer tokens over all the messages instead.
    return Results.Json(new
    {
        id = "chatcmpl-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = Str(b, "model") ?? "stand-in",
        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
        usage = new { prompt_tokens = StandInText.Words(text).Length, completion_tokens = StandInText.Words(reply).Length,
                      total_tokens = StandInText.Words(text).Length + StandInText.Words(reply).Length },
    });
}).RequireHost($"*:{llmPort}");

await app.StartAsync();
Console.WriteLine($"Lumina stand-in server ready: LUMINA_API=http://127.0.0.1:{port} LUMINA_CLOUD=http://127.0.0.1:{port}/api " +
                  $"local model http://127.0.0.1:{llmPort}/v1");
await app.WaitForShutdownAsync();

sealed class Account
{
    public required string Email;
    public string? Password, Name;
    public string Plan = "free";
    public DateTime? TrialEnds;
    public int AiLimit, AiLeft, VoiceLimit, VoiceLeft;
    public DateOnly Day = DateOnly.FromDateTime(DateTime.UtcNow);
    public bool Pro => Plan is "pro" or "trial";
}

sealed class Link
{
    public required string Id, Secret, Code, Name, Email;
    public DateTime Created = DateTime.UtcNow;
    public string? Token;
}

/// <summary>Accounts, tokens and links in memory, all behind one lock.</summary>
sealed class Store(TimeSpan linkLife)
{
    readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Account> tokens = [];
    readonly Dictionary<string, Link> links = [];
    readonly Lock gate = new();

    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public Account Add(string email, string? password, string? name = null)
    {
        lock (gate)
        {
            if (!accounts.TryGetValue(email, out var a)) accounts[email] = a = new Account { Email = email };
            a.Password ??= password; a.Name ??= name;
            return a;
        }
    }

    string Issue(Account a) { var t = Random(32); tokens[t] = a; return t; }

    public string? Login(string email, string password)
    {
        lock (gate)
            return accounts.TryGetValue(email.Trim(), out var a) && a.Password is { } p && p == password ? Issue(a) : null;
    }

    public Link NewLink(string name, string email)
    {
        var l = new Link { Id = Random(16), Secret = Random(24), Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"),
                           Name = name, Email = email };
        lock (gate) links[l.Id] = l;
        return l;
    }

    bool Expired(Link l) => l.Token is null && DateTime.UtcNow - l.Created > linkLife;

    public (string Status, Link? Link) Poll(string id, string secret)
    {
        lock (gate)
        {
            if (!links.TryGetValue(id, out var l)) return ("unknown", null);
            if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(secret), System.Text.Encoding.UTF8.GetBytes(l.Secret)))
                return ("forbidden", l);
            return (l.Token is not null ? "approved" : Expired(l) ? "expired" : "pending", l);
        }
    }

    /// Opening the link: approves it once (creating the account if the email has none).
    public (string Status, Link? Link) Approve(string id)
    {
        lock (gate)
        {
            if (!links.TryGetValue(id, out var l)) return ("unknown", null);
            if (Expired(l)) return ("expired", l);
            l.Token ??= Issue(Add(l.Email, null, l.Name.Length > 0 ? l.Name : null));
            return ("approved", l);
        }
    }

    public Account? ByToken(string? t) { lock (gate) return t is not null && tokens.TryGetValue(t, out var a) ? a : null; }
    public Account? ByEmail(string e) { lock (gate) return accounts.GetValueOrDefault(e.Trim()); }
    public bool Logout(string? t) { lock (gate) return t is not null && tokens.Remove(t); }

    /// Daily allowances renew when the UTC date changes.
    void Renew(Account a)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (a.Day != today) { a.Day = today; a.AiLeft = a.AiLimit; a.VoiceLeft = a.VoiceLimit; }
    }

    public JsonObject Me(Account a)
    {
        lock (gate)
        {
            Renew(a);
            return new JsonObject
            {
                ["plan"] = a.Plan, ["pro"] = a.Pro,
                ["trial_ends"] = a.Plan == "trial" && a.TrialEnds is { } te ? te.ToString("yyyy-MM-ddTHH:mm:ssZ") : null,
                ["ai_left_today"] = a.Pro ? a.AiLeft : 0, ["ai_daily_limit"] = a.Pro ? a.AiLimit : 0,
            };
        }
    }

    public JsonObject SetPlan(Account a, string plan, DateTime? trialEnds, int aiLimit, int aiLeft, int voiceSeconds)
    {
        lock (gate)
        {
            Renew(a);
            a.Plan = plan; a.TrialEnds = trialEnds;
            a.AiLimit = plan == "free" ? 0 : Math.Max(0, aiLimit);
            a.AiLeft = aiLeft < 0 ? a.AiLimit : Math.Min(aiLeft, a.AiLimit);
            a.VoiceLimit = a.VoiceLeft = plan == "free" ? 0 : Math.Max(0, voiceSeconds);
        }
        return Me(a);
    }

    public (bool Ok, int Left) UseAi(Account a)
    {
        lock (gate)
        {
            Renew(a);
            if (!a.Pro || a.AiLeft <= 0) return (false, 0);
            return (true, --a.AiLeft);
        }
    }

    public int VoiceLeft(Account a) { lock (gate) { Renew(a); return a.Pro ? a.VoiceLeft : 0; } }

    public int UseVoice(Account a, double seconds)
    {
        lock (gate) { Renew(a); return a.VoiceLeft = Math.Max(0, a.VoiceLeft - (int)Math.Ceiling(Math.Max(0, seconds))); }
    }
}

/// <summary>Stand-in speech recognition: Debian's pocketsphinx on a temp copy of the WAV.</summary>
static class Transcriber
{
    static string? OnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);

    public static async Task<(string Text, (int Status, string Error)? Problem)> RunAsync(byte[] wav)
    {
        if (wav.Length < 44 || wav[0] != 'R' || wav[1] != 'I' || wav[2] != 'F' || wav[3] != 'F')
            return ("", (400, "The audio isn't a WAV file."));
        // Debian ships pocketsphinx 5prealpha ("pocketsphinx_continuous -infile", one line per
        // utterance); pocketsphinx 5 has "pocketsphinx single file.wav" printing JSON with "t".
        var legacy = OnPath("pocketsphinx_continuous");
        var modern = legacy is null ? OnPath("pocketsphinx") : null;
        if (legacy is null && modern is null)
            return ("", (503, "Speech recognition isn't installed (apt-get install pocketsphinx pocketsphinx-en-us)."));
        var file = Path.Combine(Path.GetTempPath(), $"lumina-voice-{Guid.NewGuid():N}.wav");
        try
        {
            await File.WriteAllBytesAsync(file, wav);
            var psi = legacy is not null ? new ProcessStartInfo(legacy, ["-infile", file, "-logfn", "/dev/null"])
                                         : new ProcessStartInfo(modern!, ["single", file]);
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            using var p = Process.Start(psi)!;
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { p.Kill(true); return ("", (504, "Speech recognition took too long.")); }
            var output = await stdout; await stderr;
            if (p.ExitCode != 0) return ("", (422, "Couldn't transcribe that audio (send 16-bit mono 16 kHz WAV)."));
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var parts = legacy is not null ? lines
                : lines.Select(l => { try { return JsonNode.Parse(l)?["t"]?.GetValue<string>() ?? ""; } catch (JsonException) { return ""; } });
            return (string.Join(' ', parts.Where(s => s.Length > 0)), null);
        }
        finally { File.Delete(file); }
    }
}

/// <summary>Stand-in "AI": plain text rules computed from the request, no model.</summary>
static class StandInText
{
    public static readonly HashSet<string> Tasks = ["continue", "fix", "improve", "shorten", "summarize", "formal", "friendly"];

    public static string[] Words(string t) => t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// Which task a chat request asks for, read from the system prompt (AiClient's prompts).
    public static string TaskFromPrompt(string system)
    {
        var s = system.ToLowerInvariant();
        return s.Contains("autocomplete") || s.Contains("continue the") ? "continue"
             : s.Contains("summar") ? "summarize"
             : s.Contains("shorter") ? "shorten"
             : s.Contains("professional") || s.Contains("formal") ? "formal"
             : s.Contains("friendly") || s.Contains("warm") ? "friendly"
             : s.Contains("editor") || s.Contains("clearer") || s.Contains("improve") ? "improve"
             : "fix";
    }

    public static string Run(string task, string text) => task switch
    {
        "continue" => Continue(text),
        "shorten" => Fix(string.Join(' ', Words(text).Take((Words(text).Length + 1) / 2)).TrimEnd(',', ';', ':', '-')),
        "summarize" => Fix(Regex.Match(text.Trim(), @"^.*?[.!?](?=\s|$)", RegexOptions.Singleline) is { Success: true } m ? m.Value : text),
        "improve" => Fix(Swap(Fix(text), Fillers)),
        "formal" => Fix(Swap(Fix(text), Formal)),
        "friendly" => Friendly(Fix(Swap(Fix(text), Casual))),
        _ => Fix(text),
    };

    static readonly (string, string)[] Typos =
    [
        ("this are", "this is"), ("these is", "these are"), ("teh", "the"), ("recieve", "receive"), ("alot", "a lot"),
        ("dont", "don't"), ("cant", "can't"), ("wont", "won't"), ("doesnt", "doesn't"), ("im", "I'm"),
        ("could of", "could have"), ("should of", "should have"), ("would of", "would have"), ("definately", "definitely"),
        ("seperate", "separate"), ("occured", "occurred"), ("untill", "until"), ("wich", "which"), ("thier", "their"),
        ("becuase", "because"), ("i", "I"),
    ];
    static readonly (string, string)[] Fillers =
        [("really ", ""), ("very ", ""), ("just ", ""), ("basically ", ""), ("actually ", ""), ("kind of ", ""), ("sort of ", ""), ("in order to", "to")];
    static readonly (string, string)[] Formal =
    [
        ("don't", "do not"), ("can't", "cannot"), ("won't", "will not"), ("I'm", "I am"), ("it's", "it is"), ("we're", "we are"),
        ("you're", "you are"), ("isn't", "is not"), ("gonna", "going to"), ("wanna", "want to"), ("yeah", "yes"),
        ("thanks", "thank you"), ("hi", "Hello"), ("hey", "Hello"),
    ];
    static readonly (string, string)[] Casual =
    [
        ("do not", "don't"), ("cannot", "can't"), ("will not", "won't"), ("I am", "I'm"), ("it is", "it's"), ("we are", "we're"),
        ("you are", "you're"), ("is not", "isn't"), ("Hello", "Hi"), ("Dear", "Hi"),
    ];

    /// Whole-word, case-insensitive replacements that keep a leading capital.
    static string Swap(string text, (string From, string To)[] table)
    {
        foreach (var (from, to) in table)
            text = Regex.Replace(text, $@"\b{Regex.Escape(from)}" + (char.IsLetter(from[^1]) ? @"\b" : ""), m =>
                to.Length > 0 && char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(to[0]) + to[1..] : to,
                RegexOptions.IgnoreCase);
        return text;
    }

    /// Basic fix: spacing, a few common slips, capital letters starting sentences, a final stop.
    static string Fix(string text)
    {
        var s = Regex.Replace(text.Trim(), @"[ \t]+", " ");
        s = Regex.Replace(s, @" +([,.;:!?])", "$1");
        foreach (var (from, to) in Typos)
            s = Regex.Replace(s, $@"\b{Regex.Escape(from)}\b", m => char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(to[0]) + to[1..] : to,
                              RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"(^|[.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        return s.Length > 0 && !".!?:…\"')".Contains(s[^1]) ? s + "." : s;
    }

    static string Friendly(string s) =>
        Regex.IsMatch(s, @"^(hi|hey|hello)\b", RegexOptions.IgnoreCase) ? s : "Hi! " + s;

    /// A few next words: what followed the last word where it occurred before, else "and" plus the
    /// text's opening words (never the text's own ending, which AiClient would reject as an echo).
    static string Continue(string text)
    {
        var w = Words(text);
        if (w.Length == 0) return "";
        static string Bare(string x) => x.Trim('.', ',', ';', ':', '!', '?', '"', '\'').ToLowerInvariant();
        var last = Bare(w[^1]);
        for (int i = w.Length - 2; i >= 0; i--)
            if (Bare(w[i]) == last && last.Length > 0)
            {
                var next = w.Skip(i + 1).Take(Math.Min(6, w.Length - 1 - (i + 1))).ToArray();
                if (next.Length > 0) return string.Join(' ', next);
            }
        var start = string.Join(' ', w.Take(4).Select(Bare));
        return (".!?".Contains(text.TrimEnd()[^1]) ? "And " : "and ") + start;
    }
}
