using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Lumina.Core;
using Lumina.Mac.Native;

namespace Lumina.Mac;

/// <summary>
/// The signed-in account. Token lives in the Keychain (where it belongs — it is a secret);
/// the email lives in settings (it is not).
/// </summary>
public sealed class MacAccount
{
    static readonly string ApiBase = Environment.GetEnvironmentVariable("LUMINA_API") ?? "https://lumina.example";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    readonly Settings gb;
    string? token;

    public MacAccount(Settings settings)
    {
        gb = settings;
        token = Keychain.Load();
    }

    public sealed record LinkRequest(string Id, string PollSecret, string Code);

    public string? Token => token;
    public bool SignedIn => !string.IsNullOrEmpty(token);
    public string? Email => gb.AccountEmail;
    public PlanInfo? Plan { get; private set; }
    public event Action? Changed;
    public bool LastFailureWasNetwork { get; private set; }

    /// <summary>
    /// Either a stored token or an unexpired offline grace window lets the app run; an unparsable
    /// grace value counts as no grace.
    /// </summary>
    public bool MayRun => SignedIn || (GraceEnds is { } e && e > DateTime.UtcNow);
    public DateTime? GraceEnds =>
        DateTime.TryParse(gb.OfflineGraceUntil, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d : null;

    /// Start the offline grace window the first time it is asked for. Idempotent.
    public bool StartGrace()
    {
        // Any stored grace value, even an expired one, blocks a fresh window, so grace is granted
        // once per settings file.
        if (gb.OfflineGraceUntil.Length > 0) return MayRun;
        // Round-trip "o" format keeps the UTC kind, which GraceEnds parses back with
        // RoundtripKind.
        gb.OfflineGraceUntil = DateTime.UtcNow
            .AddDays(7).ToString("o");
        gb.Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>The address the user signs in with is kept in settings, where Email reads it.</summary>
    void RememberEmail(string email)
    {
        gb.AccountEmail = email.Trim();
        gb.Save();
    }

    void Save(string? value)
    {
        // Field, Keychain and listeners are updated together; passing null clears the Keychain
        // entry on sign-out.
        token = value;
        Keychain.Save(value);
        Changed?.Invoke();
    }

    /// <summary>
    /// The single sign-in path. Returns the JWT, a human-readable error, or
    /// <c>"NetworkError"</c> (distinguishable from a real refusal so the client can say so).
    /// </summary>
    public async Task<string> SignInWithPasswordAsync(string email, string password)
    {
        var body = new JsonObject { ["email"] = email, ["password"] = password };
        try
        {
            // Reset first so a refusal after an earlier network failure is not reported as
            // offline.
            LastFailureWasNetwork = false;
            using var r = await Http.PostAsync(ApiBase + "/api/auth/login",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            var data = await r.Content.ReadFromJsonAsync<JsonObject>(
                          cancellationToken: default) ?? [];
            var tok = data["token"]?.GetValue<string>();
            // A success status without a token is treated as a refusal, using the server's error
            // text when given.
            if (!r.IsSuccessStatusCode || string.IsNullOrEmpty(tok))
                return data["error"]?.GetValue<string>() ?? "Couldn't sign in. Please try again.";
            RememberEmail(email);
            Save(tok);
            // Plan is fetched before returning so callers see it as soon as sign-in completes.
            await RefreshAsync();
            return tok;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LastFailureWasNetwork = true;
            return "NetworkError";
        }
        // A reply that is not JSON (a proxy's error page, an empty body) is a refusal, not a crash.
        catch (System.Text.Json.JsonException) { return "Couldn't sign in. Please try again."; }
    }

    /// Ask the server to mail a sign-in link. Returns the request to poll with, and
    /// an error message instead when the request itself fails.
    public async Task<(LinkRequest? Req, string? Error)> RequestEmailLinkAsync(
        string name, string email, bool marketingOptIn)
    {
        var body = new JsonObject { ["name"] = name.Trim(), ["email"] = email.Trim() };
        if (marketingOptIn) body["marketing_optin"] = true;
        try
        {
            LastFailureWasNetwork = false;
            using var r = await Http.PostAsync(ApiBase + "/api/auth/email-link",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            var data = await r.Content.ReadFromJsonAsync<JsonObject>(
                          cancellationToken: default) ?? [];
            var id = data["id"]?.GetValue<string>();
            var secret = data["poll_secret"]?.GetValue<string>();
            var code = data["code"]?.GetValue<string>();
            // The code is optional and becomes an empty string; id and poll secret are required to
            // poll at all.
            if (!r.IsSuccessStatusCode || id is null || secret is null)
                return (null, data["error"]?.GetValue<string>()
                    ?? "Couldn't send the email. Please try again.");
            RememberEmail(email);
            return (new LinkRequest(id, secret, code ?? ""), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LastFailureWasNetwork = true;
            return (null, "NetworkError");
        }
        catch (System.Text.Json.JsonException) { return (null, "Couldn't send the email. Please try again."); }
    }

    /// <summary>
    /// Check on the link. Called every few seconds while the sign-in window is open.
    /// Returns "pending", "approved" (and stores the token) or "expired". Transport
    /// failures read as "pending" — the link is still live, the next tick retries.
    /// </summary>
    public async Task<string> PollEmailLinkAsync(LinkRequest r)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"{ApiBase}/api/auth/email-link/{Uri.EscapeDataString(r.Id)}");
            req.Headers.Add("X-Poll-Secret", r.PollSecret);
            using var resp = await Http.SendAsync(req);
            var data = await resp.Content.ReadFromJsonAsync<JsonObject>(
                          cancellationToken: default) ?? [];
            // With no status field, a success response reads as pending and any other as expired.
            var status = data["status"]?.GetValue<string>()
                      ?? (resp.IsSuccessStatusCode ? "pending" : "expired");
            // Approval without a non-empty token stores nothing but still returns "approved".
            if (status == "approved" && data["token"]?.GetValue<string>() is { Length: > 0 } tok)
            {
                Save(tok);
                await RefreshAsync();
            }
            return status;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                 or System.Text.Json.JsonException)
        { return "pending"; }
    }

    public async Task RefreshAsync()
    {
        // Without a token there is nothing to ask for, so Plan is left as it is.
        if (!SignedIn) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                ApiBase + "/api/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var r = await Http.SendAsync(req);
            // A rejected token signs the user out rather than keeping a dead session.
            if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) { SignOut(); return; }
            var j = await r.Content.ReadFromJsonAsync<JsonObject>(
                          cancellationToken: default) ?? [];
            // Missing fields fall back to the free plan with no pro flag, no trial and a zero AI
            // allowance.
            Plan = new PlanInfo(
                j["plan"]?.GetValue<string>() ?? "free",
                j["pro"]?.GetValue<bool>() ?? false,
                j["trial_ends"]?.GetValue<string>() is { } te ? DateTime.Parse(te) : null,
                j["ai_left_today"]?.GetValue<int>() ?? 0,
                j["ai_daily_limit"]?.GetValue<int>() ?? 0);
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or System.Text.Json.JsonException) { }
    }

    public void SignOut()
    {
        // The token is captured before Save(null) clears it, so the logout call can still
        // authenticate.
        var old = token;
        Plan = null;
        Save(null);
        if (old is not null)
            _ = Task.Run(async () =>
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post,
                        ApiBase + "/api/auth/logout");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", old);
                    using var resp = await Http.SendAsync(req);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
            });
    }
}
