/*
 * Builds word sequences for the typing game and keeps the saved results of finished runs. Generate
 * reads a GameConfig: Sentences mode shuffles whole sentences and splits them into words, while
 * every other mode draws single words from the common list or the user's own list, optionally
 * adding numbers and punctuation and capitalising the word after a sentence end. TypingStats is
 * loaded from a snake_case JSON file and written back after every change. Record appends a run,
 * trims the history and the day list, and updates the best run for that setup, keyed by
 * GameConfig.Key. Streak counts consecutive practice days from the stored date strings.
 */
using Lumina.Core;

namespace Lumina.App.Game;

/// <summary>Produces the word list for each game mode — the built-in list, or (in My words) the user's own when it
/// holds enough words.</summary>
public static class WordSource
{
    /// <summary>
    /// One space-separated string, split once when the type is first used into the default pool of
    /// single words.
    /// </summary>
    public static readonly string[] Common = ("the be of and a to in he have it that for they with as not on she at by this we you do but from or which one would all will there say who make when can more if no man out other so what time up go about than into could state only new year some take come these know see use get like then first any work now may such give over think most even find day also after way many must look before great back through long where much should well people down own just because good each those feel seem how high too place little world very still nation hand old life tell write become here show house both between need mean call develop under last right move thing general school never same another begin while number part turn real leave might want point form off child few small since against ask late home interest large person end open public follow during present without again hold govern around possible head consider word program problem however lead system set order eye plan run keep face fact group play stand increase early course change help line city light water music story simple quick bright minute letter garden travel answer market window morning friend machine paper").Split(' ');

    public static readonly string[] Sentences =
    {
        "The early train was quiet, so she finished the chapter before the city woke up.",
        "Good habits are built in small steps that feel almost too easy to skip.",
        "He packed a thermos of tea and a map that still smelled of last summer.",
        "Our team ships one small improvement every day instead of one big one each month.",
        "The river turned silver as the clouds moved away from the hills.",
        "Please send the final draft by Friday so we have time to review it together.",
        "A good question is often more useful than a quick answer.",
        "The bakery on the corner sells out of cinnamon rolls before nine.",
        "She labelled every box carefully, then forgot which one held the kettle.",
        "Typing fast is nice, but typing accurately saves far more time.",
        "The museum opens late on Thursdays, which makes it perfect after work.",
        "We watched the storm roll in from the balcony with our coffee going cold.",
        "Every great project starts with a messy first version.",
        "The old radio crackled for a moment and then played a song nobody remembered.",
        "If the plan changes, we will update the calendar and message everyone.",
        "His notebook was full of sketches of bridges he wanted to build one day.",
        "Fresh mangoes, a sunny window and a long weekend are hard to beat.",
        "The meeting ended early, so the whole team went for a walk outside.",
        "Learning a new language feels slow until one day it suddenly clicks.",
        "She set three alarms and still woke up five minutes before all of them.",
        "The library had a reading room with tall windows and very soft chairs.",
        "Write the idea down now, because it will not be there tomorrow morning.",
        "The kids built a fort out of cushions and refused to come out for dinner.",
        "Our flight was delayed, but the airport bookstore made the wait easy.",
        "A clean desk at the end of the day makes the next morning feel lighter.",
        "The garden needs water every evening while the weather stays this warm.",
        "He practiced the opening line of his speech until it sounded natural.",
        "Small kindnesses are remembered long after big gestures are forgotten.",
        "The street market smelled of roasted peanuts, rain and fresh flowers.",
        "Back up your files today, because tomorrow is when the laptop will fail.",
        "The puzzle had one missing piece, which the cat was quietly sitting on.",
        "Clear writing comes from clear thinking, and both take practice.",
        "We took the long road home just to see the lake one more time.",
        "The new update fixed the bug, but it also moved every button we knew.",
        "Her grandmother's recipe called for a handful of this and a pinch of that.",
        "The tram rattled past the station as the lights came on along the bay.",
        "Nobody remembers who suggested the trip, but everyone is glad we went.",
        "Keep your wrists relaxed and let your fingers find the keys on their own.",
        "The quiz started easy and ended with a question about volcanoes on Mars.",
        "A short walk after lunch is the best cure for a slow afternoon.",
        "He finally fixed the squeaky door with a single drop of oil.",
        "The festival lit up the whole street with lanterns and music.",
        "Read the instructions once, then try it, then read them again.",
        "The puppy learned to sit in a day and to listen in about a year.",
        "She keeps a list of books she wants to read that only ever grows.",
        "The bus driver waved at every child waiting at the school gate.",
        "Ideas get better when you share them with people who disagree.",
        "The mountain trail was steep, but the view from the top was worth it.",
        "Turn off notifications for an hour and see how much you get done.",
        "The chef tasted the soup, frowned, and added a little more lemon.",
        "We painted the fence blue because the shop had run out of green.",
        "Your future self will thank you for the notes you write today.",
        "The concert hall went silent just before the first note was played.",
        "Rain tapped on the roof all night, and nobody wanted to get up.",
        "The bridge opened at noon to let a tall ship sail slowly through.",
        "Ask for help early; it is cheaper than fixing a mistake later.",
        "The robot vacuum spent the afternoon stuck under the same chair.",
        "Old friends are the ones who still laugh at your worst jokes.",
        "He counted the stars until the sky was too bright to see them.",
        "Practice a little every day and your hands will remember the way.",
    };

    /// <summary>
    /// Marks that may be appended to a word; only ".", "?" and "!" make the next word start with a
    /// capital.
    /// </summary>
    private static readonly string[] Punct = { ",", ".", "?", "!", ";", ":" };

    /// <summary>Pick <c>count</c> words for a game — numbers and punctuation are sprinkled in when their options are on.</summary>
    public static List<string> Generate(GameConfig cfg, Random rng, IReadOnlyList<string>? myWords = null, int count = 0)
    {
        // In this mode count, Numbers and Punctuation are ignored, and Amount counts sentences,
        // not words, with a minimum of one. Ordering by random keys shuffles the list, and an
        // Amount above the list's length simply returns every sentence.
        if (cfg.Mode == GameMode.Sentences)
        {
            // A handful of sentences, shuffled, then flattened into words so the whole thing fits the usual layout.
            return Sentences.OrderBy(_ => rng.Next()).Take(Math.Max(1, cfg.Amount))
                            .SelectMany(s => s.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
        }

        // An explicit count wins; otherwise Time mode gets 120 words and other modes get Amount.
        // An n of zero returns an empty list.
        int n = count > 0 ? count : (cfg.Mode == GameMode.Time ? 120 : cfg.Amount);
        // The user's own words are used only in MyWords mode and only when there are at least five
        // of them; otherwise the common list is used.
        var pool = cfg.Mode == GameMode.MyWords && myWords != null && myWords.Count >= 5 ? myWords : Common;
        var words = new List<string>(n);
        string prev = "";
        // With punctuation on, the first word is capitalised, as if it began a sentence.
        bool capNext = cfg.Punctuation;

        for (int i = 0; i < n; i++)
        {
            string w;
            // About one word in ten becomes a number. The three kinds are equally likely: 1–99, a
            // year from 1900–2030, or 100–9999, since the upper bound of Next is exclusive.
            if (cfg.Numbers && rng.NextDouble() < 0.1)
            {
                w = rng.Next(0, 3) switch { 0 => rng.Next(1, 100).ToString(), 1 => rng.Next(1900, 2031).ToString(), _ => rng.Next(100, 10000).ToString() };
            }
            else
            {
                // Redraws while the pick repeats the previous word. The Count check stops a
                // one-word pool from looping forever.
                do { w = pool[rng.Next(pool.Count)]; } while (w == prev && pool.Count > 1);
            }
            // prev is stored before capitalisation and punctuation are added, so the repeat check
            // compares plain pool entries.
            prev = w;

            if (cfg.Punctuation)
            {
                // Only a word that starts with a letter is capitalised. A number after a full stop
                // stays as it is, and the pending capital is dropped either way.
                if (capNext && w.Length > 0 && char.IsLetter(w[0])) w = char.ToUpperInvariant(w[0]) + w[1..];
                capNext = false;
                // Roughly a 16% chance per word, never on the last word, because the last word
                // always gets a full stop instead.
                if (rng.NextDouble() < 0.16 && i < n - 1)
                {
                    var p = Punct[rng.Next(Punct.Length)];
                    w += p;
                    // For example, if "day" becomes "day?", the next word "then" is written as
                    // "Then".
                    capNext = p is "." or "?" or "!";
                }
                // The final word ends with a full stop even when it is a number or the only word.
                if (i == n - 1) w += ".";
            }

            words.Add(w);
        }
        return words;
    }
}

/// <summary>One finished run, as saved.</summary>
public sealed class TypingRun
{
    public DateTime Date { get; set; }
    /// <summary>
    /// Holds GameConfig.Key, the same key that Best is indexed by.
    /// </summary>
    public string Mode { get; set; } = "";
    public double Wpm { get; set; }
    public double Raw { get; set; }
    public double Accuracy { get; set; }
    public double Consistency { get; set; }
}

/// <summary>Typing-practice records, keyed by how the run was made, so WPM stays comparable between runs.</summary>
public sealed class TypingStats
{
    /// <summary>
    /// Filled in by Load after deserialising. As a private field it is not part of the JSON, so the
    /// file's own location is never written into it.
    /// </summary>
    private string path = "";
    /// <summary>
    /// The same options are used for reading and writing, so the snake_case property names
    /// round-trip.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// Holds one run per setup key, the fastest run that met the accuracy rule.
    /// </summary>
    public Dictionary<string, TypingRun> Best { get; set; } = new();
    public List<TypingRun> History { get; set; } = new();
    public List<string> Days { get; set; } = new();

    public static TypingStats Load(string? file = null)
    {
        // Without an argument, the stats live in typing.json under Paths.UserDir().
        string f = file ?? Path.Combine(Paths.UserDir(), "typing.json");
        TypingStats s;
        // A missing, unreadable or malformed file, or a file holding JSON null, yields empty stats
        // instead of an error.
        try { s = System.Text.Json.JsonSerializer.Deserialize<TypingStats>(File.ReadAllText(f), Json) ?? new TypingStats(); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { s = new TypingStats(); }
        s.path = f;
        return s;
    }

    public void Save()
    {
        // Save as write-beside-and-swap: a stats file cut short mid-write would otherwise read back as broken JSON,
        // and the records would be reset to nothing.
        try { string tmp = path + ".tmp"; File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, Json)); File.Move(tmp, path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* stats still count for this run; they will persist next time */ }
    }

    /// <summary>Record a run; returns true if it is a new personal best for that mode.</summary>
    public bool Record(GameConfig cfg, GameResult r, DateTime now)
    {
        // The same object goes into History and, when it is a best, into Best.
        var rec = new TypingRun { Date = now, Mode = cfg.Key, Wpm = r.Wpm, Raw = r.Raw, Accuracy = r.Accuracy, Consistency = r.Consistency };
        History.Add(rec);
        // Keeps only the newest 50 runs by dropping from the front; with 51 entries, the oldest
        // one is removed.
        if (History.Count > 50) History.RemoveRange(0, History.Count - 50);

        string day = now.ToString("yyyy-MM-dd");
        // Each date is stored once, in the order first seen. Past 400 entries the oldest are
        // dropped, which bounds how long a streak can be counted.
        if (!Days.Contains(day)) Days.Add(day);
        if (Days.Count > 400) Days.RemoveRange(0, Days.Count - 400);

        // Runs below 75% accuracy never set a best, and a run that only ties the previous best
        // does not replace it.
        bool newBest = r.Accuracy >= 75 && (!Best.TryGetValue(cfg.Key, out var prev) || r.Wpm > prev.Wpm);
        if (newBest) Best[cfg.Key] = rec;
        Save();
        return newBest;
    }

    /// <summary>
    /// Null when this setup has no recorded best.
    /// </summary>
    public double? BestFor(GameConfig cfg) => Best.TryGetValue(cfg.Key, out var b) ? b.Wpm : null;
    /// <summary>
    /// Zero when no best has been recorded for any setup.
    /// </summary>
    public double TopWpm => Best.Count > 0 ? Best.Values.Max(b => b.Wpm) : 0;

    /// <summary>
    /// Example: with runs yesterday and the day before but none today, counting starts at yesterday
    /// and returns 2. With no run today or yesterday, it returns 0.
    /// </summary>
    public int Streak(DateTime today)
    {
        // Consecutive days with a run; yesterday keeps the streak alive through the start of a new day.
        var set = Days.ToHashSet();
        DateTime d = today.Date;
        // A missing today does not break the streak yet; counting starts from the day before.
        if (!set.Contains(d.ToString("yyyy-MM-dd"))) d = d.AddDays(-1);
        int n = 0;
        // Walks back one day at a time until it reaches a date with no recorded run.
        while (set.Contains(d.ToString("yyyy-MM-dd"))) { n++; d = d.AddDays(-1); }
        return n;
    }
}
