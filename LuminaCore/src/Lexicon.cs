namespace Lumina.Core;

/// <summary>A ranked word offered by the lexicon.</summary>
public sealed record Candidate(string Word, double Score);

/// <summary>
/// The English word list (Data/en_words.txt, most frequent first) joined with what the user
/// typed (the <see cref="Store"/>): completion, next-word and phrase prediction, spelling
/// correction and the known/foreign tests used by the tracker and the grammar checker.
/// The list loads on a worker thread; until <see cref="Ready"/> is set the list-based members
/// answer as if the list were empty (Correct/Complete/SuggestSpelling give nothing).
/// Correct and Complete run on every keystroke, so neither scans the whole list: completion
/// reads one bucket of a first-letters index, correction looks up generated one-edit variants.
/// </summary>
public sealed class Lexicon
{
    /// <summary>Letters tried by the one-edit generator; the apostrophe lets "dont" reach "don't".</summary>
    private const string EditLetters = "abcdefghijklmnopqrstuvwxyz'";
    /// <summary>Longer tokens (pasted hashes and the like) are never corrected.</summary>
    private const int MaxCorrectLen = 32;
    /// <summary>"conservative" corrects only when the winner's score leads the runner-up by this
    /// much, i.e. it is about ten times likelier.</summary>
    private static readonly double ClearWin = Math.Log(10);

    /// <summary>Romanized word lists as sets, for the foreign and MixedSafe tests.</summary>
    private static readonly Dictionary<string, HashSet<string>> RomanSets =
        Romanized.Lexicons.ToDictionary(kv => kv.Key, kv => new HashSet<string>(kv.Value, StringComparer.Ordinal));

    private readonly Settings s;
    private readonly Store store;
    /// <summary>Swapped in whole once loading ends, so readers never see a half-built table.</summary>
    private volatile Tables t = Tables.Empty;

    /// <summary>Set once the word list has loaded (or failed to load).</summary>
    public ManualResetEventSlim Ready { get; } = new();
    /// <summary>Each list word mapped to a count derived from its rank (Zipf: 1,000,000 / rank).</summary>
    public Dictionary<string, int> Freq => t.Freq;

    public Lexicon(Settings settings, Store store, string? path = null)
    {
        s = settings; this.store = store;
        path ??= Path.Combine(Paths.DataDir, "en_words.txt");
        Task.Run(() =>
        {
            try { t = new Tables(File.ReadLines(path)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceError($"Lumina: word list not loaded from {path}: {e.Message}");
            }
            finally { Ready.Set(); }
        });
    }

    // ---- known / foreign ------------------------------------------------------------------

    /// <summary>A list word, a pinned word, or one typed LearnThreshold times or more.</summary>
    public bool IsKnown(string lw)
    {
        lw = lw.ToLowerInvariant();
        if (t.Freq.ContainsKey(lw)) return true;
        var (count, pinned) = User(lw);
        return pinned || count >= Math.Max(1, s.LearnThreshold);
    }

    /// <summary>A word of an enabled romanized language that is not an English list word.</summary>
    public bool IsForeign(string lw)
    {
        lw = lw.ToLowerInvariant();
        return Ready.IsSet && !t.Freq.ContainsKey(lw) && InEnabledLanguage(lw);
    }

    private bool InEnabledLanguage(string lw)
    {
        var langs = s.Languages;
        if (langs == null) return false;
        foreach (var lang in langs.ToArray())
            if (lang != null && RomanSets.TryGetValue(lang.ToLowerInvariant(), out var set) && set.Contains(lw))
                return true;
        return false;
    }

    /// <summary>
    /// The user's count and pin for a lowercase word, summed over the casings the store may
    /// hold it under ("lumina", "Lumina", "LUMINA"): the tracker stores names as typed.
    /// </summary>
    private (int Count, bool Pinned) User(string lw)
    {
        int n = 0; bool pin = false;
        void Add(string v) { if (store.TryGetWord(v, out var e)) { n += e.Count; pin |= e.Pinned; } }
        Add(lw);
        if (lw.Length == 0) return (n, pin);
        var cap = char.ToUpperInvariant(lw[0]) + lw[1..];
        if (cap != lw) Add(cap);
        var up = lw.ToUpperInvariant();
        if (up != cap && up != lw) Add(up);
        return (n, pin);
    }

    private bool Blocked(string w) => store.IsBlocked(w) || store.IsBlocked(w.ToLowerInvariant());

    // ---- correction -----------------------------------------------------------------------

    /// <summary>
    /// The correction for a typed word, or null. Known, kept, digit/apostrophe words and (with
    /// MixedSafe) words of an enabled language are left alone; otherwise the best known,
    /// unblocked word one edit away (two for "aggressive"), in the typed word's casing.
    /// </summary>
    public string? Correct(string word, string prev1, string? prev2)
    {
        // A single letter has too many one-edit neighbours to guess from ("x" → "a").
        if (!Ready.IsSet || word.Length < 2 || word.Length > MaxCorrectLen) return null;
        if (word.Any(c => char.IsDigit(c) || c is '\'' or '’')) return null;
        var lw = word.ToLowerInvariant();
        if (!lw.All(char.IsLetter)) return null;
        if (IsKnown(lw) || store.IsKept(lw)) return null;
        if (s.MixedSafe && InEnabledLanguage(lw)) return null;

        var mode = (s.Aggressiveness ?? "").Trim().ToLowerInvariant();
        var ranked = Rank(OneEdit(lw), prev1 ?? "", prev2 ?? "");
        if (ranked.Count == 0 && mode == "aggressive") ranked = Rank(TwoEdits(lw), prev1 ?? "", prev2 ?? "");
        if (ranked.Count == 0) return null;
        // "conservative" only; "balanced", "Off" and anything else take the best candidate.
        if (mode == "conservative" && ranked.Count > 1 && ranked[0].Score - ranked[1].Score < ClearWin) return null;
        return MatchCase(word, ranked[0].Word);
    }

    /// <summary>Up to k known words near the word (one edit, then two), best first, none blocked.</summary>
    public IReadOnlyList<string> SuggestSpelling(string word, string? prev, int k)
    {
        if (!Ready.IsSet || k <= 0 || word.Length == 0 || word.Length > MaxCorrectLen) return [];
        var lw = word.ToLowerInvariant().Replace('’', '\'');
        var result = Rank(OneEdit(lw), prev ?? "", "").Select(c => c.Word).Take(k).ToList();
        if (result.Count < k)
            result.AddRange(Rank(TwoEdits(lw), prev ?? "", "").Select(c => c.Word).Take(k - result.Count));
        return result.Select(w => MatchCase(word, w)).ToList();
    }

    /// <summary>Known, unblocked words exactly one edit (delete, swap of neighbours, replace,
    /// insert) from lw, found by generating the edits and looking each one up.</summary>
    private HashSet<string> OneEdit(string lw)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        void Try(string e) { if (e.Length > 0 && e != lw && !found.Contains(e) && IsKnown(e) && !Blocked(e)) found.Add(e); }
        var chars = lw.ToCharArray();
        for (int i = 0; i < lw.Length; i++)
        {
            Try(lw.Remove(i, 1));
            if (i + 1 < lw.Length && lw[i] != lw[i + 1])
            {
                (chars[i], chars[i + 1]) = (chars[i + 1], chars[i]);
                Try(new string(chars));
                (chars[i], chars[i + 1]) = (chars[i + 1], chars[i]);
            }
            var orig = chars[i];
            foreach (var c in EditLetters)
                if (c != orig) { chars[i] = c; Try(new string(chars)); }
            chars[i] = orig;
        }
        for (int i = 0; i <= lw.Length; i++)
            foreach (var c in EditLetters) Try(lw.Insert(i, c.ToString()));
        return found;
    }

    /// <summary>
    /// Known, unblocked words exactly two edits from lw. Only the list words within two letters
    /// of lw's length (the length index) and the user's own words are measured, each with a
    /// bounded distance that stops as soon as a row exceeds two. Used only when one edit found
    /// nothing (aggressive correction, spelling suggestions), never per keystroke.
    /// </summary>
    private HashSet<string> TwoEdits(string lw)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        var tb = t;
        for (int len = Math.Max(1, lw.Length - 2); len <= lw.Length + 2; len++)
            if (tb.ByLength.TryGetValue(len, out var words))
                foreach (var w in words)
                    if (Distance(lw, w, 2) == 2 && !Blocked(w)) found.Add(w);
        foreach (var uw in store.UserWordsWithPrefix(""))
        {
            var w = uw.ToLowerInvariant();
            if (Math.Abs(w.Length - lw.Length) <= 2 && !tb.Freq.ContainsKey(w) && !found.Contains(w)
                && Distance(lw, w, 2) == 2 && IsKnown(w) && !Blocked(w)) found.Add(w);
        }
        return found;
    }

    /// <summary>
    /// Edit distance where a swap of two neighbouring letters counts as one edit (optimal string
    /// alignment); any distance above max is reported as max + 1.
    /// </summary>
    internal static int Distance(string a, string b, int max)
    {
        if (Math.Abs(a.Length - b.Length) > max) return max + 1;
        int m = b.Length;
        var p2 = new int[m + 1]; var p1 = new int[m + 1]; var cur = new int[m + 1];
        for (int j = 0; j <= m; j++) p1[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            int rowMin = i;
            for (int j = 1; j <= m; j++)
            {
                int v = Math.Min(Math.Min(p1[j] + 1, cur[j - 1] + 1), p1[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) v = Math.Min(v, p2[j - 2] + 1);
                cur[j] = v;
                if (v < rowMin) rowMin = v;
            }
            if (rowMin > max) return max + 1;
            (p2, p1, cur) = (p1, cur, p2);
        }
        return Math.Min(p1[m], max + 1);
    }

    /// <summary>
    /// Candidates scored by list frequency, the user's own count of the word and how often it
    /// followed prev1 (and prev2 prev1) in the user's typing; best first.
    /// </summary>
    private List<Candidate> Rank(IEnumerable<string> words, string prev1, string prev2)
    {
        var pair = prev1.Length > 0 ? store.NgFor("", prev1) : null;
        var triple = prev1.Length > 0 && prev2.Length > 0 ? store.NgFor(prev2, prev1) : null;
        var freq = t.Freq;
        return words.Select(w => new Candidate(w,
                Math.Log(1 + freq.GetValueOrDefault(w))
                + 2 * Math.Log(1 + User(w).Count)
                + 3 * Math.Log(1 + (pair?.GetValueOrDefault(w) ?? 0))
                + 3 * Math.Log(1 + (triple?.GetValueOrDefault(w) ?? 0))))
            .OrderByDescending(c => c.Score).ThenBy(c => c.Word, StringComparer.Ordinal)
            .ToList();
    }

    // ---- prediction -----------------------------------------------------------------------

    /// <summary>
    /// Up to k words longer than the typed letters that start with them (ignoring case), from
    /// the list and the user's known words, none blocked: pinned first, then the user's counts
    /// and pairs after prev2 prev1, then list frequency; in the casing of the typed prefix.
    /// </summary>
    public List<Candidate> Complete(string word, string prev1, string prev2, int k)
    {
        if (!Ready.IsSet || k <= 0 || word.Length == 0) return [];
        var lp = word.ToLowerInvariant();
        var tb = t;
        var pair = prev1.Length > 0 ? store.NgFor("", prev1) : null;
        var triple = prev1.Length > 0 && prev2.Length > 0 ? store.NgFor(prev2, prev1) : null;

        // lowercase word → the form to show (the user's most used casing of a non-list word).
        var pool = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var uw in store.UserWordsWithPrefix(lp))
        {
            var l = uw.ToLowerInvariant();
            if (l.Length <= lp.Length || Blocked(uw) || Blocked(l)) continue;
            if (tb.Freq.ContainsKey(l)) { pool[l] = l; continue; }
            if (!IsKnown(l)) continue;
            if (!pool.TryGetValue(l, out var shown) || store.WordCount(uw) > store.WordCount(shown)) pool[l] = uw;
        }
        foreach (var next in new[] { pair, triple })
            if (next != null)
                foreach (var w in next.Keys)
                    if (w.Length > lp.Length && w.StartsWith(lp, StringComparison.Ordinal) && !pool.ContainsKey(w)
                        && IsKnown(w) && !Blocked(w)) pool[w] = w;
        // A list word the user never typed has no personal score, so after the user's words the
        // first k of its bucket in rank order are all that can place.
        int plain = 0;
        if (tb.ByPrefix.TryGetValue(lp.Length >= 2 ? lp[..2] : lp, out var bucket))
            foreach (var w in bucket)
            {
                if (plain >= k) break;
                if (w.Length <= lp.Length || !w.StartsWith(lp, StringComparison.Ordinal) || Blocked(w)) continue;
                if (pool.TryAdd(w, w)) plain++;
            }

        return pool.Select(kv =>
            {
                var (count, pinned) = User(kv.Key);
                double personal = Math.Log(1 + count)
                    + 2 * Math.Log(1 + (pair?.GetValueOrDefault(kv.Key) ?? 0))
                    + 3 * Math.Log(1 + (triple?.GetValueOrDefault(kv.Key) ?? 0));
                return (Shown: kv.Value, Pinned: pinned, Personal: personal,
                        Freq: Math.Log(1 + tb.Freq.GetValueOrDefault(kv.Key)));
            })
            .OrderByDescending(c => c.Pinned).ThenByDescending(c => c.Personal).ThenByDescending(c => c.Freq)
            .ThenBy(c => c.Shown, StringComparer.Ordinal)
            .Take(k)
            .Select(c => new Candidate(MatchCase(word, c.Shown), (c.Pinned ? 1000 : 0) + c.Personal * 20 + c.Freq))
            .ToList();
    }

    /// <summary>Up to k words that followed prev2 prev1 (then prev1 alone) in the user's typing,
    /// most frequent first, none blocked.</summary>
    public List<Candidate> NextWords(string prev1, string prev2, int k)
    {
        var result = new List<Candidate>();
        if (k <= 0 || string.IsNullOrEmpty(prev1)) return result;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Take(Dictionary<string, int> d)
        {
            foreach (var (w, n) in d.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (result.Count >= k) return;
                if (!Blocked(w) && seen.Add(w)) result.Add(new Candidate(w, n));
            }
        }
        if (!string.IsNullOrEmpty(prev2)) Take(store.NgFor(prev2, prev1));
        Take(store.NgFor("", prev1));
        return result;
    }

    /// <summary>
    /// The words that most often followed prev2 prev1, one after another (each step reading the
    /// last two words), each seen at least twice; at most n words.
    /// </summary>
    public List<string> Phrase(string prev2, string prev1, int n)
    {
        var result = new List<string>();
        var (a, b) = (prev2 ?? "", prev1 ?? "");
        while (b.Length > 0 && result.Count < n)
        {
            string? best = null; int bestN = 1;
            foreach (var (w, c) in store.NgFor(a, b))
                if ((c > bestN || (c == bestN && best != null && string.CompareOrdinal(w, best) < 0)) && !Blocked(w))
                    (best, bestN) = (w, c);
            if (best == null) break;
            result.Add(best);
            (a, b) = (b, best);
        }
        return result;
    }

    /// <summary>
    /// Casing of the typed word: all capitals (two letters or more) gives capitals, a leading
    /// capital a capitalised word, anything else the word as it is.
    /// </summary>
    public static string MatchCase(string typed, string word)
    {
        if (string.IsNullOrEmpty(typed) || string.IsNullOrEmpty(word)) return word;
        if (typed.Count(char.IsLetter) > 1 && Py.IsUpper(typed)) return word.ToUpperInvariant();
        if (char.IsUpper(typed[0])) return char.ToUpperInvariant(word[0]) + word[1..];
        return word;
    }

    /// <summary>The loaded list: frequencies and the two indexes, built once, then read-only.</summary>
    private sealed class Tables
    {
        public static readonly Tables Empty = new([]);
        public readonly Dictionary<string, int> Freq = new(StringComparer.Ordinal);
        /// <summary>Words by their first one and first two letters, most frequent first.</summary>
        public readonly Dictionary<string, List<string>> ByPrefix = new(StringComparer.Ordinal);
        /// <summary>Words by length, for the two-edit search.</summary>
        public readonly Dictionary<int, List<string>> ByLength = [];

        public Tables(IEnumerable<string> lines)
        {
            int rank = 0;
            foreach (var line in lines)
            {
                var w = line.Trim().ToLowerInvariant();
                if (w.Length == 0 || Freq.ContainsKey(w)) continue;
                rank++;
                Freq[w] = Math.Max(1, (int)Math.Round(1_000_000.0 / rank));
                Index(w[..1], w);
                if (w.Length >= 2) Index(w[..2], w);
                if (!ByLength.TryGetValue(w.Length, out var byLen)) ByLength[w.Length] = byLen = [];
                byLen.Add(w);
            }
        }

        private void Index(string key, string w)
        {
            if (!ByPrefix.TryGetValue(key, out var list)) ByPrefix[key] = list = [];
            list.Add(w);
        }
    }
}
