using Lumina.Core;

namespace Lumina.Core.Tests;

/// <summary>
/// The core as the app joins it: Settings (file in a temp dir), a Store on a temp database,
/// the Lexicon (waited on until Ready) and a Tracker over them, plus a text box that applies
/// each Outcome the way the platform layer does.
/// </summary>
public sealed class Env : IDisposable
{
    /// <summary>This run's folder: temp/lumina-core-tests/&lt;pid&gt;, also APPDATA.</summary>
    private static readonly string RunDir;
    private static readonly System.Collections.Concurrent.ConcurrentBag<Task> Closing = [];

    static Env()
    {
        var root = Path.Combine(Path.GetTempPath(), "lumina-core-tests");
        // Folders of earlier runs whose process has ended are swept here: a run may end
        // before its stores finished closing in the background (see Dispose).
        if (Directory.Exists(root))
            foreach (var old in Directory.GetDirectories(root))
                if (int.TryParse(Path.GetFileName(old), out var pid) && !Alive(pid))
                    try { Directory.Delete(old, true); } catch (IOException) { }
        RunDir = Path.Combine(root, Environment.ProcessId.ToString());
        Directory.CreateDirectory(RunDir);
        // Per-user state must never reach the real home folder (DESIGN.md, "Running it here").
        Environment.SetEnvironmentVariable("APPDATA", RunDir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Task.WaitAll([.. Closing], 5000);
    }

    private static bool Alive(int pid)
    {
        try { using var p = System.Diagnostics.Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
    }

    public readonly string Dir = Directory.CreateDirectory(Path.Combine(RunDir, Guid.NewGuid().ToString("N"))).FullName;
    public readonly Settings S;
    public Store Store;
    public Lexicon Lex;
    public Tracker T;
    public readonly List<string> Events = [];
    /// <summary>What the focused field holds after the keys sent so far.</summary>
    public string Text = "";

    public string DbPath => Path.Combine(Dir, "memory.db");

    public Env(Action<Settings>? configure = null)
    {
        S = new Settings { FilePath = Path.Combine(Dir, "settings.json") };
        configure?.Invoke(S);
        Store = new Store(DbPath);
        Lex = Join(Store);
        T = new Tracker(S, Store, Lex, (kind, _) => Events.Add(kind));
    }

    /// <summary>A lexicon over the given store, loaded.</summary>
    public Lexicon Join(Store store)
    {
        var lex = new Lexicon(S, store);
        Assert.True(lex.Ready.Wait(TimeSpan.FromSeconds(20)), "lexicon did not load");
        return lex;
    }

    public Env Type(string keys)
    {
        foreach (var ch in keys) Apply(T.OnChar(ch), ch.ToString());
        return this;
    }

    public Env Backspace(int times = 1)
    {
        for (int i = 0; i < times; i++) Apply(T.OnBackspace(), null);
        return this;
    }

    /// <summary>The accept key: inserts the selected suggestion.</summary>
    public Env Tab()
    {
        var o = T.OnAccept();
        Assert.True(o.Swallow, "nothing to accept");
        Apply(o, "\t");
        return this;
    }

    public List<string> Offered => T.View?.Items ?? [];

    private void Apply(Outcome o, string? key)
    {
        if (!o.Swallow)
            Text = key != null ? Text + key : Text[..^Math.Min(1, Text.Length)];
        else if (o.Edit is { } e)
            Text = Text[..^Math.Min(e.Backspaces, Text.Length)] + e.Text + e.Trailing;
    }

    public void Dispose()
    {
        var (store, dir) = (Store, Dir);
        Closing.Add(Task.Factory.StartNew(() =>
        {
            store.Dispose();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }, TaskCreationOptions.LongRunning));                     // own thread: the pool stays free for loading
    }
}
