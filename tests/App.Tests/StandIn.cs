using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Lumina.Core;
using Lumina.Mac;
using Lumina.Mac.Ui;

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

/// <summary>The Playground page with the whole engine behind it, and ways to read what the
/// overlays show.</summary>
public sealed class Playground : IDisposable
{
    public readonly MacController Ctrl;
    public readonly SettingsWindow Window;
    public readonly TextBox Box;

    public Playground(Action<Settings> setup)
    {
        TestApp.NewUserDir();
        Ctrl = new MacController();
        setup(Ctrl.S);
        Ctrl.Engine.Locked = false;
        Ctrl.Start();
        // Headless windows resize at once: a SizeToContent window whose ScrollViewer (scroll bar
        // Auto) loses its content re-measures forever there (not under X11). The card gets a size.
        (Ctrl.Engine.AiCard.SizeToContent, Ctrl.Engine.AiCard.Width, Ctrl.Engine.AiCard.Height) = (SizeToContent.Manual, 480, 420);
        Window = new SettingsWindow(Ctrl);
        Window.Show();
        Window.ShowPage("playground");
        Box = Window.GetLogicalDescendants().OfType<TextBox>().First(t => t.PlaceholderText == "Start typing…");
        Dispatcher.UIThread.RunJobs();
        Box.Focus();
    }

    /// <summary>Puts text in the box with part of it selected.</summary>
    public void Select(string text, string part)
    {
        Box.Text = text;
        Box.SelectionStart = text.IndexOf(part);
        Box.SelectionEnd = text.IndexOf(part) + part.Length;
    }

    public void Type(string text) { foreach (var c in text) Window.KeyTextInput(c.ToString()); }

    public void Press(PhysicalKey key, RawInputModifiers mods = RawInputModifiers.None)
    {
        Window.KeyPressQwerty(key, mods);
        Window.KeyReleaseQwerty(key, mods);
    }

    /// <summary>The visible texts of a window, buttons' labels included.</summary>
    public static List<string> Texts(Window w) =>
        w.GetLogicalDescendants().OfType<Control>().Where(c => c.IsVisible && c.GetLogicalAncestors().OfType<Control>().All(a => a.IsVisible))
         .Select(c => c switch { TextBlock t when !t.GetLogicalAncestors().Any(a => a is Button { Content: string }) => t.Text, Button { Content: string s } => s, _ => null })
         .OfType<string>().Where(s => s.Length > 0).ToList();

    /// <summary>Clicks the visible button that shows this text.</summary>
    public static void Click(Window w, string text) =>
        w.GetLogicalDescendants().OfType<Button>().First(b => b.IsVisible && (b.Content as string == text
            || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The toast on show (MacController keeps it private), or null.</summary>
    public Window? Toast =>
        typeof(MacController).GetField("toast", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Ctrl) as Window is { IsVisible: true } t ? t : null;

    /// <summary>Runs the UI thread's jobs until the condition holds (or fails after a while).</summary>
    public static async Task WaitFor(Func<bool> condition, double seconds = 30, string what = "")
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return;
            if (DateTime.UtcNow > until) Assert.Fail($"timed out waiting for {what}");
            await Task.Delay(25);
        }
    }

    /// <summary>Lets the UI thread run for a while.</summary>
    public static Task Idle(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        return WaitFor(() => DateTime.UtcNow > until, seconds + 5);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LUMINA_MIC_WAV", null);
        Dispatcher.UIThread.RunJobs();
        var e = Ctrl.Engine;
        foreach (var w in new Window?[] { Window, Toast, Ctrl.Popup, e.Palette, e.AiCard, e.Pill, e.Badge, e.Card }) w?.Close();
        Ctrl.Shutdown();
        Dispatcher.UIThread.RunJobs();
    }
}
