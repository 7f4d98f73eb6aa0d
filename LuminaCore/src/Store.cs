/*
 * Keeps a typing assistant's learned data (word counts, next-word counts, correction rules,
 * blocked words, grammar ignores, counters) in a SQLite file, mirrored by in-memory collections.
 * The constructor creates the tables, loads every table into its dictionary or set, and rebuilds
 * the prefix index before starting a writer thread. Public methods take `Sync`, change the
 * in-memory copy first, then queue a parameterised statement that writes the new absolute value to
 * disk. The writer runs those statements in batched transactions on the one connection. `Flush`
 * waits for queued writes to commit, and `Close` drains the queue before the connection is
 * released.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Lumina.Core;

/// SQLite-backed store = the Python system's JSON file (every field preserved:
/// counts, last_used, pinned, applied/kept/rejected, original_[corrected]).
/// Reads are served from in-memory mirrors dictionaries (loaded once); writes go through
/// a background worker so the typing path never waits on a disk commit.
public sealed class Store : IDisposable
{
    /// <summary>
    /// Row cap checked by `PruneNgrams`, counted as the total of (a, b, c) entries across all inner
    /// maps.
    /// </summary>
    public const int MaxNgramRows = 60000;
    private readonly SqliteConnection _db;
    private readonly Thread _t;
    /// <summary>
    /// Volatile because `Close` sets it on one thread while the writer loop reads it on its own
    /// thread.
    /// </summary>
    private volatile bool _stop;

    public string Path { get; }
    public readonly Lock Sync = new();                 // shared by the UI thread and hotkey worker
    /// <summary>
    /// Keyed by the word as typed, case preserved; each entry holds its count, last-used time and
    /// pinned flag.
    /// </summary>
    public Dictionary<string, WordEntry> Words { get; } = [];
    // Whole-word prefix index keyed by lowercased 2-char prefix, so completion lookups
    // only touch one bucket instead of scanning the whole dictionary.
    public Dictionary<string, HashSet<string>> PrefixIndex { get; private set; } = [];
    /// <summary>
    /// Maps a two-word context (A, B) to the words seen after it, with how often each was seen.
    /// </summary>
    public Dictionary<(string A, string B), Dictionary<string, int>> Ng { get; } = [];  // the PERSONAL copy
    /// <summary>
    /// Keyed by the original (misspelt) text, the same key as the `rules` table.
    /// </summary>
    public Dictionary<string, Rule> Rules { get; } = [];
    public HashSet<string> Blocked { get; } = [];
    public HashSet<(string, string)> GIgnores { get; } = [];        // (rule_id, text) pairs; ("","") = rule-wide
    public Dictionary<string, int> Stats { get; } = [];

    // Writer plumbing. The writer thread never takes `Sync`, so enqueueing while holding it is safe.
    private readonly BlockingCollection<(string Sql, object?[] P, ManualResetEventSlim? Done)> _q = [];
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so opening an existing file keeps its data, and each
    /// table matches one in-memory collection.
    /// </summary>
    public const string Schema = """
        CREATE TABLE IF NOT EXISTS words(word TEXT PRIMARY KEY, count INTEGER NOT NULL DEFAULT 0,
            last_used REAL NOT NULL DEFAULT 0, pinned INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS ngrams(a TEXT NOT NULL, b TEXT NOT NULL, c TEXT NOT NULL,
            count INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(a,b,c));
        CREATE TABLE IF NOT EXISTS rules(original TEXT PRIMARY KEY, corrected TEXT NOT NULL,
            source TEXT NOT NULL, applied INTEGER NOT NULL DEFAULT 0, kept INTEGER NOT NULL DEFAULT 0,
            rejected INTEGER NOT NULL DEFAULT 0, enabled INTEGER NOT NULL DEFAULT 1, created REAL NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS blocked(word TEXT PRIMARY KEY, created REAL NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS grammar_ignores(rule_id TEXT NOT NULL, text TEXT NOT NULL DEFAULT '',
            PRIMARY KEY(rule_id,text));
        CREATE TABLE IF NOT EXISTS stats(key TEXT PRIMARY KEY, value INTEGER NOT NULL DEFAULT 0);
        """;

    /// <summary>
    /// The order matters: tables must exist before `LoadAll` reads them, and the index is built
    /// from the loaded words. The writer starts last, so after construction only the writer thread
    /// uses `_db`.
    /// </summary>
    public Store(string? path = null)
    {
        Path = path ?? Paths.DbPath();
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path, Pooling = false      // we manage our own connection lifetime
        }.ToString());
        _db.Open();
        using (var c = _db.CreateCommand()) { c.CommandText = Schema; c.ExecuteNonQuery(); }
        LoadAll();
        RebuildIndex();
        _t = new Thread(Writer) { Name = "lumina-store", IsBackground = true };
        _t.Start();
    }

    /// <summary>
    /// Unix time in seconds with a millisecond fraction, e.g. 1,700,000,000,500 ms gives
    /// 1700000000.5.
    /// </summary>
    public static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Reads every table once into its in-memory mirror; it runs before the writer thread starts.
    /// </summary>
    void LoadAll()
    {
        foreach (var w in Query("SELECT word,count,last_used,pinned FROM words"))
            Words[(string)w[0]!] = new WordEntry(ToInt(w[1]), Convert.ToDouble(w[2]), ToInt(w[3]) != 0);
        foreach (var g in Query("SELECT a,b,c,count FROM ngrams"))
            NgDict((string)g[0]!, (string)g[1]!)[(string)g[2]!] = ToInt(g[3]);
        foreach (var q in Query("SELECT original,corrected,source,applied,kept,rejected,enabled,created FROM rules"))
            Rules[(string)q[0]!] = new Rule((string)q[0]!, (string)q[1]!, (string)q[2]!, Convert.ToDouble(q[7]))
                { Applied = ToInt(q[3]), Kept = ToInt(q[4]), Rejected = ToInt(q[5]), Enabled = ToInt(q[6]) != 0 };
        foreach (var b in Query("SELECT word FROM blocked")) Blocked.Add((string)b[0]!);
        foreach (var g in Query("SELECT rule_id,text FROM grammar_ignores"))
            GIgnores.Add(((string)g[0]!, (string)g[1]!));
        foreach (var s in Query("SELECT key,value FROM stats")) Stats[(string)s[0]!] = ToInt(s[1]);
    }

    /// <summary>
    /// SQLite integers come back as 64-bit values, so the value is converted to long first and then
    /// narrowed to int.
    /// </summary>
    static int ToInt(object? o) => (int)Convert.ToInt64(o);

    /// <summary>
    /// Reads all rows into arrays before returning, so the reader is closed before callers start
    /// filling collections.
    /// </summary>
    List<object?[]> Query(string sql)
    {
        var list = new List<object?[]>();
        using var c = _db.CreateCommand();
        c.CommandText = sql;
        using var r = c.ExecuteReader();
        while (r.Read()) { var row = new object?[r.FieldCount]; r.GetValues(row); list.Add(row); }
        return list;
    }

    /// <summary>
    /// Returns the inner map for a context, creating and storing an empty one on first use, so
    /// callers can write counts into it directly.
    /// </summary>
    Dictionary<string, int> NgDict(string a, string b)
    {
        if (!Ng.TryGetValue((a, b), out var d)) Ng[(a, b)] = d = [];
        return d;
    }

    // Rebuilds the prefix index from the current word dictionary.
    public void RebuildIndex()
    {
        // Replaces the whole index under the lock, so readers never see a half-built index.
        using (Sync.EnterScope())
        {
            PrefixIndex = [];
            foreach (var w in Words.Keys) IndexWord(w);
        }
    }

    /// <summary>
    /// Words shorter than two characters are never indexed and so never come back from
    /// `UserWordsWithPrefix`. The bucket key is lowercased but the stored word keeps its case, e.g.
    /// "Hello" goes into bucket "he".
    /// </summary>
    void IndexWord(string w)
    {
        if (w.Length < 2) return;
        var pfx = w[..2].ToLowerInvariant();
        if (!PrefixIndex.TryGetValue(pfx, out var s)) PrefixIndex[pfx] = s = [];
        s.Add(w);
    }

    // Completion candidates for a query -- a snapshot, safe to iterate lock-free afterwards.
    // 2+ chars: one bucket lookup, then filter to the actual prefix. 0-1 chars: scan every
    // bucket.
    public List<string> UserWordsWithPrefix(string lp)
    {
        // Both branches compare against lowercase keys and lowercased words, so `lp` must already
        // be lowercase to match. Example: "hel" looks up bucket "he", and "Hello" matches because
        // "hello" starts with "hel". An empty `lp` returns every indexed word, and "h" returns
        // every bucket starting with "h".
        var outList = new List<string>();
        using (Sync.EnterScope())
        {
            if (lp.Length >= 2)
            {
                if (PrefixIndex.TryGetValue(lp[..2], out var bucket))
                    outList.AddRange(bucket.Where(w => w.ToLowerInvariant().StartsWith(lp, StringComparison.Ordinal)));
            }
            else
            {
                foreach (var (pfx, words) in PrefixIndex)
                    if (pfx.StartsWith(lp, StringComparison.Ordinal))
                        outList.AddRange(words);
            }
        }
        return outList;
    }

    // ---- write plumbing ----
    void Exec(string sql, params object?[] args) => _q.Add((sql, args, null));

    /// <summary>
    /// Runs each queued statement inside an open transaction and commits after 500 statements, or
    /// after 50 once the queue is empty. A 1.5 s idle wait commits any smaller remainder, e.g. 20
    /// quick writes followed by silence are committed after the timeout.
    /// </summary>
    void Writer()
    {
        SqliteTransaction? tx = null;
        int pending = 0;
        // After `_stop` is set, the loop keeps running until the queue is empty, so writes queued
        // before `Close` still reach the file.
        while (!_stop || _q.Count > 0)
        {
            if (!_q.TryTake(out var job, 1500))
            {
                if (pending > 0) { tx?.Commit(); tx?.Dispose(); tx = null; pending = 0; }
                continue;
            }
            try
            {
                // A job carrying an event is a flush marker, not SQL: it commits whatever is
                // pending and then wakes the waiting caller.
                if (job.Done is not null)
                {
                    tx?.Commit(); tx?.Dispose(); tx = null; pending = 0;
                    job.Done.Set();
                    continue;
                }
                tx ??= _db.BeginTransaction();
                using var c = _db.CreateCommand();
                c.Transaction = tx;
                c.CommandText = job.Sql;
                // Parameters are bound by position as @p0, @p1 and so on. Upserts that reuse a
                // value in their UPDATE clause pass it a second time under a higher number.
                for (int i = 0; i < job.P.Length; i++) c.Parameters.AddWithValue("@p" + i, job.P[i]!);
                c.ExecuteNonQuery();
                if (++pending >= 500 || (pending >= 50 && _q.Count == 0))
                {
                    tx.Commit(); tx.Dispose(); tx = null; pending = 0;
                }
            }
            catch (SqliteException) { /* never kill the worker on a bad row */ }
        }
        // Commits the last open batch on shutdown.
        try { tx?.Commit(); tx?.Dispose(); } catch (SqliteException) { }
    }

    /// <summary>
    /// Blocks until every write queued before it is committed, or until 3 seconds pass, whichever
    /// comes first.
    /// </summary>
    public void Flush()
    {
        using var done = new ManualResetEventSlim();
        _q.Add(("", [], done));
        done.Wait(3000);
    }

    /// <summary>
    /// Repeat calls return at once. Flushing before setting `_stop` commits the pending batch. The
    /// join ensures the writer no longer uses the connection when it is closed, and clearing pools
    /// releases the file handle.
    /// </summary>
    public void Close()
    {
        if (_stop) return;
        Flush();
        _stop = true;
        _t.Join();
        try { _db.Close(); } catch (SqliteException) { }
        _db.Dispose();
        SqliteConnection.ClearAllPools();
    }
    public void Dispose() => Close();

    // ================= API mirroring Dictionary/Stats =================
    public bool TryGetWord(string word, out WordEntry entry) { using (Sync.EnterScope()) return Words.TryGetValue(word, out entry!); }

    /// <summary>
    /// Creates a missing word with count 0 and indexes it, then adds `n`. Example: count 3 and n =
    /// 1 gives 4, which is written as the absolute count. On conflict the row's pinned flag is left
    /// unchanged.
    /// </summary>
    public int BumpWord(string word, int n = 1)
    {
        using (Sync.EnterScope())
        {
            var t = Now();
            if (!Words.TryGetValue(word, out var e)) { Words[word] = e = new WordEntry(0, t, false); IndexWord(word); }
            e.Count += n; e.LastUsed = t;
            Exec("INSERT INTO words(word,count,last_used,pinned) VALUES(@p0,@p1,@p2,@p3) ON CONFLICT(word) DO UPDATE SET count=@p4, last_used=@p5",
                word, e.Count, t, e.Pinned ? 1 : 0, e.Count, t);
            return e.Count;
        }
    }

    /// <summary>
    /// Calling `IndexWord` on an already-indexed word is harmless, since the bucket is a set. On
    /// conflict only the pinned column changes, so the stored count survives.
    /// </summary>
    public void PinWord(string word)
    {
        using (Sync.EnterScope())
        {
            if (!Words.TryGetValue(word, out var e)) Words[word] = e = new WordEntry(0, Now(), true);
            IndexWord(word);
            e.Pinned = true;
            Exec("INSERT INTO words(word,count,last_used,pinned) VALUES(@p0,@p1,@p2,1) ON CONFLICT(word) DO UPDATE SET pinned=1",
                word, e.Count, e.LastUsed);
        }
    }

    public void DeleteWord(string word)
    {
        using (Sync.EnterScope())
        {
            Words.Remove(word);
            // Only the word is removed from its bucket; an emptied bucket stays in the index.
            if (word.Length >= 2 && PrefixIndex.TryGetValue(word[..2].ToLowerInvariant(), out var s)) s.Remove(word);
            Exec("DELETE FROM words WHERE word=@p0", word);
        }
    }

    public int WordCount(string word) { using (Sync.EnterScope()) return Words.TryGetValue(word, out var e) ? e.Count : 0; }
    public bool IsPinned(string word) { using (Sync.EnterScope()) return Words.TryGetValue(word, out var e) && e.Pinned; }

    // ngram lookup hands back a SNAPSHOT copy -- never the live inner map -- so scoring can walk
    // it lock-free while BumpNgram keeps writing to the original.
    public Dictionary<string, int> NgFor(string a, string b)
    {
        // Every miss returns the same shared empty instance, so callers must treat results as
        // read-only.
        using (Sync.EnterScope())
            return Ng.TryGetValue((a, b), out var d) ? new Dictionary<string, int>(d) : NoNgrams;
    }
    static readonly Dictionary<string, int> NoNgrams = [];

    public void BumpNgram(string a, string b, string c)
    {
        using (Sync.EnterScope())
        {
            var d = NgDict(a, b);
            // The count is raised in memory and written as an absolute value, so the row always
            // matches the in-memory count.
            d[c] = d.GetValueOrDefault(c) + 1;
            Exec("INSERT INTO ngrams(a,b,c,count) VALUES(@p0,@p1,@p2,@p3) ON CONFLICT(a,b,c) DO UPDATE SET count=@p4",
                a, b, c, d[c], d[c]);
        }
    }

    public void ClearNgrams()
    {
        using (Sync.EnterScope()) { Ng.Clear(); Exec("DELETE FROM ngrams"); }
    }

    public int NgramRows() { using (Sync.EnterScope()) return Ng.Values.Sum(v => v.Count); }

    // Above the cap, evict every entry seen only once so the file stays bounded.
    public void PruneNgrams()
    {
        using (Sync.EnterScope())
        {
            // `NgramRows` takes `Sync` again on the same thread, which `Lock` allows.
            if (NgramRows() <= MaxNgramRows) return;
            // Keys are copied to a list because inner maps and the outer map are modified inside
            // the loop.
            foreach (var pair in Ng.Keys.ToList())
            {
                var d = Ng[pair];
                foreach (var kv in d.Where(kv => kv.Value <= 1).Select(kv => kv.Key).ToList())
                {
                    d.Remove(kv); Exec("DELETE FROM ngrams WHERE a=@p0 AND b=@p1 AND c=@p2", pair.A, pair.B, kv);
                }
                // After removing every entry with count 1 or less, context pairs left empty are
                // dropped. The total can still exceed the cap when most counts are above 1: e.g.
                // 60,001 rows with 20,000 single-use ones leaves 40,001.
                if (d.Count == 0) Ng.Remove(pair);
            }
        }
    }

    public Rule? GetRule(string original) { using (Sync.EnterScope()) return Rules.GetValueOrDefault(original); }
    /// <summary>
    /// Writes the rule's current fields without taking `Sync` itself. `created` is set only when
    /// the row is inserted, so later saves never change it.
    /// </summary>
    public void SaveRule(Rule r) =>
        Exec("INSERT INTO rules(original,corrected,source,applied,kept,rejected,enabled,created) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7) ON CONFLICT(original) DO UPDATE SET corrected=@p8,source=@p9,applied=@p10,kept=@p11,rejected=@p12,enabled=@p13",
            r.Original, r.Corrected, r.Source, r.Applied, r.Kept, r.Rejected, r.Enabled ? 1 : 0, r.Created,
            r.Corrected, r.Source, r.Applied, r.Kept, r.Rejected, r.Enabled ? 1 : 0);

    /// <summary>
    /// An existing rule keeps its counters and creation time; only the text, source and enabled
    /// flag are replaced.
    /// </summary>
    public Rule SetRule(string original, string corrected, string source = "user", bool enabled = true)
    {
        using (Sync.EnterScope())
        {
            if (!Rules.TryGetValue(original, out var r)) Rules[original] = r = new Rule(original, corrected, source, Now());
            r.Corrected = corrected; r.Source = source; r.Enabled = enabled;
            SaveRule(r); return r;
        }
    }

    /// <summary>
    /// Deltas are added to the stored counters; an unknown original is ignored and nothing is
    /// written.
    /// </summary>
    public void TouchRule(string original, int applied = 0, int kept = 0, int rejected = 0)
    {
        using (Sync.EnterScope())
        {
            if (!Rules.TryGetValue(original, out var r)) return;
            r.Applied += applied; r.Kept += kept; r.Rejected += rejected;
            SaveRule(r);
        }
    }

    public void DeleteRule(string original) { using (Sync.EnterScope()) { Rules.Remove(original); Exec("DELETE FROM rules WHERE original=@p0", original); } }

    /// <summary>
    /// Records the word as deliberate with a rule whose source is "keep" and whose corrected text
    /// is empty, replacing any correction stored for it.
    /// </summary>
    public void KeepAsTyped(string word)
    {
        using (Sync.EnterScope())
        {
            if (!Rules.TryGetValue(word, out var r)) Rules[word] = r = new Rule(word, "", "keep", Now());
            else { r.Source = "keep"; r.Corrected = ""; }
            r.Enabled = true; SaveRule(r);
        }
    }

    /// <summary>
    /// True only for a "keep" rule that is also enabled.
    /// </summary>
    public bool IsKept(string word) { using (Sync.EnterScope()) return Rules.TryGetValue(word, out var r) && r.Source == "keep" && r.Enabled; }

    public bool IsBlocked(string word) { using (Sync.EnterScope()) return Blocked.Contains(word); }
    public void Block(string word) { using (Sync.EnterScope()) { Blocked.Add(word); Exec("INSERT OR IGNORE INTO blocked(word,created) VALUES(@p0,@p1)", word, Now()); } }
    public void Unblock(string word) { using (Sync.EnterScope()) { Blocked.Remove(word); Exec("DELETE FROM blocked WHERE word=@p0", word); } }

    public void IgnoreGrammar(string ruleId, string text = "")
    {
        using (Sync.EnterScope())
        {
            GIgnores.Add((ruleId, text));
            Exec("INSERT OR IGNORE INTO grammar_ignores(rule_id,text) VALUES(@p0,@p1)", ruleId, text);
        }
    }
    public void UnignoreGrammar(string ruleId, string text = "")
    {
        using (Sync.EnterScope())
        {
            GIgnores.Remove((ruleId, text));
            Exec("DELETE FROM grammar_ignores WHERE rule_id=@p0 AND text=@p1", ruleId, text);
        }
    }
    /// <summary>
    /// Matches either a rule-wide entry (empty text) or the lowercased text, so text-specific
    /// entries only match when stored in lowercase.
    /// </summary>
    public bool IsGrammarIgnored(string ruleId, string text)
    {
        using (Sync.EnterScope())
            return GIgnores.Contains((ruleId, "")) || GIgnores.Contains((ruleId, text.ToLowerInvariant()));
    }

    public int Stat(string key) { using (Sync.EnterScope()) return Stats.GetValueOrDefault(key); }
    public void Inc(string key, int n = 1)
    {
        using (Sync.EnterScope())
        {
            // The new total is stored in memory and written as an absolute value.
            var v = Stats[key] = Stats.GetValueOrDefault(key) + n;
            Exec("INSERT INTO stats(key,value) VALUES(@p0,@p1) ON CONFLICT(key) DO UPDATE SET value=@p2", key, v, v);
        }
    }

    /// <summary>
    /// Accepted values are "all", "words", "ngrams", "rules", "blocked" and "grammar"; any other
    /// value changes nothing. Counters are cleared only by "all".
    /// </summary>
    public void Wipe(string what)
    {
        using (Sync.EnterScope())
        {
            if (what is "all" or "words") { Words.Clear(); PrefixIndex.Clear(); Exec("DELETE FROM words"); }
            if (what is "all" or "ngrams") ClearNgrams();
            if (what is "all" or "rules") { Rules.Clear(); Exec("DELETE FROM rules"); }
            if (what is "all" or "blocked") { Blocked.Clear(); Exec("DELETE FROM blocked"); }
            if (what is "all" or "grammar") { GIgnores.Clear(); Exec("DELETE FROM grammar_ignores"); }
            if (what == "all") { Stats.Clear(); Exec("DELETE FROM stats"); }
        }
    }

    // ================= export / import (JSON portability, same shape as the Python file) =================
    public JsonObject ExportJson()
    {
        using (Sync.EnterScope())
        {
            var d = new JsonObject();
            var words = new JsonObject();
            // Each word becomes an array [count, last_used, pinned as 0 or 1].
            foreach (var (w, e) in Words) words[w] = new JsonArray(e.Count, e.LastUsed, e.Pinned ? 1 : 0);
            d["words"] = words;
            var rules = new JsonArray();
            foreach (var r in Rules.Values)
                rules.Add(new JsonObject { ["original"] = r.Original, ["corrected"] = r.Corrected, ["source"] = r.Source,
                    ["applied"] = r.Applied, ["kept"] = r.Kept, ["rejected"] = r.Rejected, ["enabled"] = r.Enabled, ["created"] = r.Created });
            d["rules"] = rules;
            var blocked = new JsonArray();
            // Blocked words and grammar ignores are sorted by ordinal comparison so repeated
            // exports list them in the same order; rules and n-grams follow dictionary order.
            foreach (var w in Blocked.Order(StringComparer.Ordinal)) blocked.Add(w);
            d["blocked"] = blocked;
            var gi = new JsonArray();
            foreach (var (rid, t) in GIgnores.OrderBy(g => g.Item1, StringComparer.Ordinal).ThenBy(g => g.Item2, StringComparer.Ordinal))
                gi.Add(new JsonArray(rid, t));
            d["grammar_ignores"] = gi;
            var ng = new JsonArray();
            foreach (var ((a, b), m) in Ng)
                foreach (var (c, cnt) in m) ng.Add(new JsonArray(a, b, c, cnt));
            d["ngrams"] = ng;
            return d;
        }
    }

    // `ImportJson` can arrive from any thread while other threads read the store.
    // Locking here makes the whole restore atomic against them.
    public void ImportJson(JsonNode data)
    {
        // Imported data is merged into what is stored: word and n-gram counts keep the larger
        // value, while rules with the same original are replaced.
        using (Sync.EnterScope())
        {
            if (data["words"] is JsonObject words)
                foreach (var (w, v) in words)
                {
                    if (v is not JsonArray arr || arr.Count == 0) continue;
                    // Words new to the store get the current time as last_used; the imported time
                    // in the array is not read.
                    if (!Words.TryGetValue(w, out var e)) Words[w] = e = new WordEntry(0, Now(), false);
                    // Example: a stored count of 5 and an imported 3 keep 5.
                    e.Count = Math.Max(e.Count, (int)Num(arr[0]));
                    if (arr.Count > 2) e.Pinned = Num(arr[2]) != 0;
                    IndexWord(w);
                    Exec("INSERT INTO words(word,count,last_used,pinned) VALUES(@p0,@p1,@p2,@p3) ON CONFLICT(word) DO UPDATE SET count=@p4,pinned=@p5",
                        w, e.Count, e.LastUsed, e.Pinned ? 1 : 0, e.Count, e.Pinned ? 1 : 0);
                }
            if (data["rules"] is JsonArray rules)
                foreach (var n in rules)
                    if (n is JsonObject o)
                    {
                        var r = new Rule((string)o["original"]!, (string?)o["corrected"] ?? "", (string?)o["source"] ?? "user", Num(o["created"]))
                            { Applied = (int)Num(o["applied"]), Kept = (int)Num(o["kept"]), Rejected = (int)Num(o["rejected"]),
                              Enabled = o["enabled"] is not JsonValue v || (v.TryGetValue<bool>(out var flag) ? flag : Num(v) != 0) };
                        Rules[r.Original] = r; SaveRule(r);
                    }
            // `Block` and `IgnoreGrammar` take `Sync` again on the same thread, which `Lock`
            // allows, and queue their own writes.
            if (data["blocked"] is JsonArray blocked) foreach (var w in blocked) if (w is not null) Block((string)w);
            if (data["grammar_ignores"] is JsonArray gi)
                foreach (var e in gi)
                    if (e is JsonArray p && p.Count == 2) IgnoreGrammar((string)p[0]!, (string)p[1]!);
            if (data["ngrams"] is JsonArray ng)
                foreach (var e in ng)
                    if (e is JsonArray p && p.Count == 4)
                    {
                        var a = (string)p[0]!; var b = (string)p[1]!; var c = (string)p[2]!;
                        var d = NgDict(a, b);
                        // Keeps the larger of the stored and imported counts, as the words section
                        // does.
                        d[c] = Math.Max(d.GetValueOrDefault(c), (int)Num(p[3]));
                        Exec("INSERT INTO ngrams(a,b,c,count) VALUES(@p0,@p1,@p2,@p3) ON CONFLICT(a,b,c) DO UPDATE SET count=@p4", a, b, c, d[c], d[c]);
                    }
        }
    }

    /// <summary>
    /// Reads a JSON value as a number, trying double, long, int and bool (1 or 0) in turn, then
    /// parsing its text with invariant culture. A null, object, array or unparsable value gives 0.
    /// </summary>
    static double Num(JsonNode? n)
    {
        if (n is not JsonValue v) return 0;
        return v.TryGetValue<double>(out var d) ? d
            : v.TryGetValue<long>(out var l) ? l
            : v.TryGetValue<int>(out var i) ? i
            : v.TryGetValue<bool>(out var b) ? (b ? 1 : 0)
            : double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;
    }

}
