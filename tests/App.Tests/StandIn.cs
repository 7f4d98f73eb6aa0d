using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.RegularExpressions;
using Lumina.Mac;

[assembly: AssemblyFixture(typeof(Lumina.Tests.StandIn))]
// The app keeps its state per process (APPDATA, the keyboard tap, the window typed in), and async
// UI tests would interleave on the one UI thread: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lumina.Tests;

/// <summary>The stand-in server (stubs/Server, built by the project reference), run once for the
/// test run on free ports of 127.0.0.1. It sets LUMINA_API and LUMINA_CLOUD before any test runs,
/// since MacAccount and AiClient read them once, in static initializers.</summary>
public sealed class StandIn : IAsyncLifetime
{
    public const string Email = "sam@example.com", Password = "right horse battery";
    public int Port, LlmPort;
    public string Api => $"http://127.0.0.1:{Port}";
    public string Llm => $"http://127.0.0.1:{LlmPort}/v1";
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    readonly ConcurrentQueue<string> console = new();
    Process? proc;

    public async ValueTask InitializeAsync()
    {
        await StartAsync();
        Environment.SetEnvironmentVariable("LUMINA_API", Api);
        Environment.SetEnvironmentVariable("LUMINA_CLOUD", Api + "/api");
    }

    public async ValueTask DisposeAsync() { await StopAsync(); Http.Dispose(); }

    /// <summary>Starts the server: on free ports, then again on the same ones (the app read them
    /// once). A restart forgets every account but the seeded one.</summary>
    public async Task StartAsync(double linkMinutes = 10)
    {
        var dll = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StandInServer").Value!;
        if (!File.Exists(dll)) throw new FileNotFoundException("The stand-in server isn't built (dotnet build stubs/Server)", dll);
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "exec", dll, "--port", $"{Port}", "--llm-port", $"{LlmPort}", "--user", $"{Email}:{Password}",
                                  "--link-minutes", linkMinutes.ToString(CultureInfo.InvariantCulture) })
            psi.ArgumentList.Add(a);
        var ready = new TaskCompletionSource<Match>(TaskCreationOptions.RunContinuationsAsynchronously);
        var p = proc = Process.Start(psi)!;
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not { } line) return;
            console.Enqueue(line);
            if (Regex.Match(line, @"ready: LUMINA_API=http://127\.0\.0\.1:(\d+) .*http://127\.0\.0\.1:(\d+)/v1") is { Success: true } m) ready.TrySetResult(m);
        };
        p.ErrorDataReceived += (_, e) => { if (e.Data is { } line) console.Enqueue(line); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        await Task.WhenAny(ready.Task, p.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(60)));
        if (!ready.Task.IsCompleted) { await StopAsync(); throw new InvalidOperationException("The stand-in server didn't start:\n" + string.Join('\n', console)); }
        (Port, LlmPort) = (int.Parse(ready.Task.Result.Groups[1].Value), int.Parse(ready.Task.Result.Groups[2].Value));
    }

    public async Task StopAsync()
    {
        if (proc is not { } p) return;
        proc = null;
        if (!p.HasExited) p.Kill(entireProcessTree: true);
        await p.WaitForExitAsync();
        p.Dispose();
    }

    /// <summary>The test-only call that sets an account's plan.</summary>
    public async Task SetPlanAsync(string email, string plan = "pro", int aiDailyLimit = 20, int voiceSeconds = 600)
    {
        using var r = await Http.PostAsJsonAsync(Api + "/test/plan",
            new { email, plan, ai_daily_limit = aiDailyLimit, voice_seconds = voiceSeconds });
        r.EnsureSuccessStatusCode();
    }

    /// <summary>The sign-in link the server printed for an address (its stand-in for the email).</summary>
    public async Task<string> PrintedLinkAsync(string email)
    {
        for (int i = 0; i < 200; i++, await Task.Delay(25))
            if (console.LastOrDefault(l => l.StartsWith($"Sign-in link for {email} ")) is { } line)
                return line[(line.LastIndexOf(": ") + 2)..];
        throw new TimeoutException($"no sign-in link printed for {email}");
    }

    /// <summary>Signs a new account in by the email link, the way a person does; with a plan,
    /// sets it by the test-only call and refreshes.</summary>
    public async Task<string> SignInNewAsync(MacAccount account, string? plan = null, int aiDailyLimit = 20)
    {
        var email = $"u{Guid.NewGuid():N}@example.com";
        var (req, error) = await account.RequestEmailLinkAsync("Test", email, false);
        Assert.True(req is not null, error);
        (await Http.GetAsync(await PrintedLinkAsync(email))).EnsureSuccessStatusCode();
        Assert.Equal("approved", await account.PollEmailLinkAsync(req!));
        if (plan is not null) { await SetPlanAsync(email, plan, aiDailyLimit); await account.RefreshAsync(); }
        return email;
    }
}

