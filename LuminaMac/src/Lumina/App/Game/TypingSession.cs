namespace Lumina.App.Game;

/// <summary>The four kinds of test; the page parses them from "time", "words", "sentences" and "mywords".</summary>
public enum GameMode { Time, Words, Sentences, MyWords }

/// <summary>How a test is made: Amount is seconds in Time, sentences in Sentences, words otherwise.</summary>
public sealed record GameConfig(GameMode Mode, int Amount, bool Punctuation, bool Numbers)
{
    /// <summary>One key per distinct configuration, e.g. "time-30" or "words-25-punctuation-numbers"; bests are stored under it.</summary>
    public string Key => $"{Mode.ToString().ToLowerInvariant()}-{Amount}" + (Punctuation ? "-punctuation" : "") + (Numbers ? "-numbers" : "");

    /// <summary>What the page shows, e.g. "Time 30s · punctuation".</summary>
    public string Label => Mode switch
    {
        GameMode.Time => $"Time {Amount}s",
        GameMode.Sentences => Amount == 1 ? "1 sentence" : $"{Amount} sentences",
        GameMode.MyWords => $"My words {Amount}",
        _ => $"Words {Amount}",
    } + (Punctuation ? " · punctuation" : "") + (Numbers ? " · numbers" : "");
}

/// <summary>A finished test. Speeds are in wpm, Accuracy and Consistency in percent, Seconds is the time typed.</summary>
public sealed class GameResult
{
    public double Wpm { get; init; }
    public double Raw { get; init; }
    public double Accuracy { get; init; }
    public double Consistency { get; init; }
    public int Correct { get; init; }
    public int Incorrect { get; init; }
    public int Extra { get; init; }
    public int Missed { get; init; }
    public double Seconds { get; init; }
    /// <summary>One point a second: T in seconds since the first key, Wpm the net speed so far, Gross the raw speed
    /// within that second, Wrong the wrong keystrokes within it.</summary>
    public List<(double T, double Wpm, double Gross, int Wrong)> Samples { get; init; } = new();
}

/// <summary>
/// One typing test. Times are seconds on any monotonic clock (the page passes a Stopwatch's); only differences count.
/// The clock starts with the first key. A space moves to the next word (ignored while the current word is empty).
/// A Time test ends when its seconds run out and asks <c>more(n)</c> for words before they run out; the other
/// modes end when the last word is typed correctly, or with a space on it. Backspace edits the current word only.
/// Speeds count five characters to a word: wpm the correct ones (correct letters, plus the spaces after correctly
/// typed words), raw every keystroke; accuracy is correct keystrokes over all keystrokes.
/// </summary>
public sealed class TypingSession
{
    /// <summary>A Time test keeps at least this many words ahead of the cursor, more than the page shows.</summary>
    private const int Ahead = 40;

    private readonly GameConfig cfg;
    private readonly List<string> words;
    private readonly List<string> typed = new() { "" };
    private readonly Func<int, IEnumerable<string>>? more;
    private readonly List<(double T, double Wpm, double Gross, int Wrong)> samples = new();
    private double start, end = double.PositiveInfinity;
    private int keys, goodKeys, goodSpaces, secKeys, secWrong;

    public TypingSession(GameConfig cfg, IEnumerable<string> words, Func<int, IEnumerable<string>>? more = null)
    {
        this.cfg = cfg;
        this.words = words.ToList();
        this.more = more;
        TopUp();
    }

    public IReadOnlyList<string> Words => words;
    /// <summary>What was typed for each word reached so far; the last entry is the current word unless finished.</summary>
    public IReadOnlyList<string> Typed => typed;
    /// <summary>Index of the word being typed; Words.Count once a word test is finished.</summary>
    public int Current { get; private set; }
    public bool Started { get; private set; }
    public bool Finished { get; private set; }

    public void Type(char ch, double now)
    {
        if (Finished || char.IsControl(ch) || Current >= words.Count) return;
        string word = words[Current], cur = typed[Current];
        if (ch == ' ' && cur.Length == 0) return;
        if (!Started) { Started = true; start = now; if (cfg.Mode == GameMode.Time) end = start + cfg.Amount; }
        Tick(now);
        if (Finished) return;

        // Samples are flushed before counting, so this key lands in the second it was typed in.
        keys++; secKeys++;
        bool ok;
        if (ch == ' ')
        {
            ok = cur == word;
            if (ok) goodSpaces++;
            Advance(now);
        }
        else
        {
            ok = cur.Length < word.Length && word[cur.Length] == ch;
            typed[Current] = cur + ch;
            if (Current == words.Count - 1 && typed[Current] == word) { Current++; Finish(now); }
        }
        if (ok) goodKeys++; else secWrong++;
    }

    private void Advance(double now)
    {
        Current++;
        TopUp();
        if (Current >= words.Count) { Finish(now); return; }
        typed.Add("");
    }

    /// <summary>A Time test asks for more words while fewer than <see cref="Ahead"/> remain after the current one.</summary>
    private void TopUp()
    {
        if (cfg.Mode == GameMode.Time && more != null && words.Count - Current - 1 < Ahead)
            words.AddRange(more(Ahead + 20));
    }

    /// <summary>Deletes the current word's last character, or all of it; never reaches back into earlier words.</summary>
    public void Backspace(bool wholeWord)
    {
        if (Finished || Current >= typed.Count || typed[Current].Length == 0) return;
        typed[Current] = wholeWord ? "" : typed[Current][..^1];
    }

    /// <summary>Records a sample for every whole second passed, and ends a Time test whose seconds ran out.</summary>
    public void Tick(double now)
    {
        if (!Started || Finished) return;
        double t = Elapsed(now);
        while (samples.Count + 1 <= t + 1e-9)
        {
            samples.Add((samples.Count + 1, Net(samples.Count + 1), secKeys * 12, secWrong));
            secKeys = secWrong = 0;
        }
        if (now >= end) Finish(end);
    }

    private void Finish(double at)
    {
        if (at < end) end = at;
        Finished = true;
    }

    private double Elapsed(double now) => Started ? Math.Max(0, Math.Min(now, end) - start) : 0;

    /// <summary>Characters a minute over five, over at least a second so the first keys don't read as thousands.</summary>
    private static double Wpm(int chars, double seconds) => chars / 5.0 * 60 / Math.Max(1, seconds);

    private double Net(double seconds) => Wpm(CharCounts().Correct + goodSpaces, seconds);

    /// <summary>Net and raw wpm so far.</summary>
    public (double Net, double Raw) Speeds(double now)
    {
        double t = Elapsed(now);
        return Started ? (Net(t), Wpm(keys, t)) : (0, 0);
    }

    /// <summary>Letters as they stand (spaces not counted): right, wrong, past a word's end, and left out of words
    /// already moved past.</summary>
    public (int Correct, int Incorrect, int Extra, int Missed) CharCounts()
    {
        int c = 0, i = 0, x = 0, m = 0;
        for (int w = 0; w < typed.Count && w < words.Count; w++)
        {
            string word = words[w], t = typed[w];
            for (int k = 0; k < Math.Min(word.Length, t.Length); k++)
                if (word[k] == t[k]) c++; else i++;
            x += Math.Max(0, t.Length - word.Length);
            if (w < Current) m += Math.Max(0, word.Length - t.Length);
        }
        return (c, i, x, m);
    }

    /// <summary>Seconds left in a Time test (all of them before the first key); seconds typed in the other modes.</summary>
    public double Clock(double now) => cfg.Mode == GameMode.Time ? Math.Max(0, cfg.Amount - Elapsed(now)) : Elapsed(now);

    public GameResult Result(double now)
    {
        Tick(now);
        double secs = Elapsed(now);
        var pts = samples.ToList();
        double rest = secs - pts.Count;
        if (Started && (rest > 1e-6 || secKeys > 0))
        {
            // The keys after the last whole second make a last point when that part-second is at least half a
            // second; a shorter one is folded into the last whole second so a few final keys don't spike the chart.
            if (pts.Count > 0 && rest < 0.5)
            {
                var (_, _, g, w) = pts[^1];
                pts[^1] = (secs, Net(secs), (g + secKeys * 12) / (1 + rest), w + secWrong);
            }
            else pts.Add((secs, Net(secs), secKeys * 12 / Math.Max(rest, pts.Count == 0 ? 1 : 0.5), secWrong));
        }
        var (corr, inc, extra, missed) = CharCounts();
        (double net, double raw) = Speeds(now);
        return new GameResult
        {
            Wpm = net, Raw = raw, Seconds = secs, Samples = pts,
            Accuracy = keys == 0 ? 100 : 100.0 * goodKeys / keys,
            Consistency = Consistency(pts.Select(p => p.Gross).ToList()),
            Correct = corr, Incorrect = inc, Extra = extra, Missed = missed,
        };
    }

    /// <summary>100 less the per-second raw speeds' coefficient of variation (in percent), kept within 0..100.</summary>
    private static double Consistency(List<double> speeds)
    {
        if (speeds.Count == 0) return 0;
        double mean = speeds.Average();
        if (mean <= 0) return 0;
        double sd = Math.Sqrt(speeds.Sum(v => (v - mean) * (v - mean)) / speeds.Count);
        return Math.Clamp(100 - 100 * sd / mean, 0, 100);
    }
}
