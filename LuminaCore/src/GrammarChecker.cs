/*
 * Checks English text with a fixed list of rule methods that share one token list from TokenRe and
 * append Issue records to one output list, looking words up in the static GrammarData sets. Check
 * runs the rules in array order and then drops issues near foreign words when a lexicon is loaded.
 * It then keeps the first of any overlapping issues and applies category and ignore filters before
 * filling the context text. Apply splices a chosen replacement into the text using the issue's
 * offsets.
 */
using System.Text.RegularExpressions;

namespace Lumina.Core;

/// <summary>
/// Dictionary-based grammar checking for English text. No AI: every rule is a
/// list, a lexicon, or a regex. English-only for now.
///
/// Issues are sorted by (start, end) and overlapping ones are dropped, keeping
/// the earliest. The lexicon, store, and settings (each may be null, see the
/// constructor) drive the spelling pass, the ignored-suggestion filtering, and
/// the category filtering.
/// </summary>
public sealed class GrammarChecker
{
    /// <summary>
    /// Shorthand for the option every static pattern below is built with.
    /// </summary>
    private const RegexOptions C = RegexOptions.Compiled;
    /// <summary>
    /// A token is a run of ASCII letters, optionally joined by straight or curly apostrophes, so
    /// "don't" is one token, "well-known" is two, and digits never appear in tokens.
    /// </summary>
    private static readonly Regex TokenRe = new("[A-Za-z]+(?:['’][A-Za-z]+)*", C);
    /// <summary>
    /// Group 1 is a lowercase-initial word that starts the text, follows a newline plus optional
    /// whitespace, or follows . ! ? plus optional closing quotes or brackets and whitespace; e.g.
    /// in "done.) next" it captures "next".
    /// </summary>
    private static readonly Regex SentenceStartRe = new(@"(?:^|(?<=[.!?])[""')\]]*\s+|\n\s*)([a-z][A-Za-z']*)", C);
    /// <summary>
    /// Captures the letters just before a trailing run of . ! ? at the end of the string, e.g. "Dr"
    /// from "see Dr.", for the abbreviation check in Caps.
    /// </summary>
    private static readonly Regex WordBeforeEndRe = new(@"[A-Za-z]+(?=[.!?]+$)", C);
    /// <summary>
    /// Two or more spaces between non-whitespace characters; leading indentation and trailing
    /// spaces are not matched.
    /// </summary>
    private static readonly Regex DoubleSpaceRe = new(@"(?<=\S)( {2,})(?=\S)", C);
    /// <summary>
    /// Spaces after a letter, digit, quote or closing paren and before , ; : ! ? or a single
    /// period; " ..." is not matched because the period must not be followed by another.
    /// </summary>
    private static readonly Regex SpaceBeforeRe = new(@"(?<=[A-Za-z0-9""')])( +)(?=[,;:!?]|\.(?!\.))", C);
    /// <summary>
    /// A comma or semicolon glued to a following letter, only after two lowercase letters, so
    /// "cat,dog" is flagged but "1,000" and "a,b" are not.
    /// </summary>
    private static readonly Regex SpaceAfterRe = new(@"(?<=[a-z]{2})([,;])(?=[A-Za-z])", C);
    /// <summary>
    /// Two or more commas, or exactly two periods not touching another period or a digit; "..." and
    /// "1..2" both pass unflagged.
    /// </summary>
    private static readonly Regex DoublePunctRe = new(@",{2,}|(?<![.\d])\.\.(?![.\d])", C);
    /// <summary>
    /// A sentence of 3 to 121 characters starting with a capital at the text start, after ". " or
    /// after a newline, ending in a period followed by whitespace or the end; group 1 excludes the
    /// period.
    /// </summary>
    private static readonly Regex QuestionRe = new(@"(?:^|(?<=[.!?]\s)|(?<=\n))([A-Z][^.!?\n]{2,120})\.(?=\s|$)", C);
    private static readonly Regex WordsRe = new(@"[A-Za-z']+", C);
    /// <summary>
    /// Cache of word-bounded phrase patterns shared by all instances; only touched under the lock
    /// in PhraseRe.
    /// </summary>
    private static readonly Dictionary<string, Regex> PhraseRes = new();
    /// <summary>
    /// Issues from these rules survive the foreign-word filter in Check.
    /// </summary>
    private static readonly HashSet<string> PunctOnlyRules = new() { "space-double", "space-before", "space-after", "punct-double" };
    private readonly IGrammarLexicon? _lex;
    private readonly IGrammarStore? _store;
    private readonly IGrammarSettings? _settings;

    /// <summary>
    /// Constructs a checker. The three dependencies are optional and may each
    /// be null: a null <paramref name="lexicon"/> disables the spelling pass
    /// (Spelling returns immediately) and disables the frequency-list
    /// foreign-language guard at the end of Check; a null
    /// <paramref name="store"/> skips the ignored-suggestion filtering of
    /// matched issues; and a null <paramref name="settings"/> leaves every
    /// category enabled in Check's category filtering.
    /// </summary>
    public GrammarChecker(IGrammarLexicon? lexicon = null, IGrammarStore? store = null, IGrammarSettings? settings = null)
    {
        _lex = lexicon;
        _store = store;
        _settings = settings;
    }

    /// <summary>
    /// The returned list is in ascending start order with no two issues overlapping; a token list
    /// is built once and handed to every rule.
    /// </summary>
    public List<Issue> Check(string text, bool startKnown = true)
    {
        // `startKnown` tells whether the start of the text is known to be the
        // start of a block. When false, a lowercase word at the very start of
        // the text is not flagged as an uncapitalized sentence start.
        var toks = TokenRe.Matches(text).Select(m => new Tok(m.Index, m.Index + m.Length, m.Value)).ToList();
        var output = new List<Issue>();
        // Order matters: the sort below is stable, so when two issues have the same start and end,
        // the one from the earlier rule in this array wins.
        RuleFn[] rules = { Repeat, Articles, Confusables, Agreement, Verbs, PhrasesRule, Caps, Punct, WordyRule, Spelling };
        foreach (var f in rules)
        {
            // An exception stops only the rest of that rule; issues it had already appended stay
            // in the output.
            try { f(text, toks, output, startKnown); }
            catch (Exception) { } // a bad rule must never break the checker
        }
        // Foreign-language guard: if the lexicon is loaded and at least 40% of
        // the words (and at least two) are foreign, drop all issues. Otherwise
        // drop the non-punctuation issues that touch a foreign word or its
        // neighbours.
        var lex = _lex;
        if (lex != null && lex.IsReady && toks.Count > 0)
        {
            // One flag per token, indexed like toks.
            var foreign = toks.Select(t => lex.IsForeign(t.L)).ToList();
            int foreignCount = foreign.Count(f => f);
            // Whole-text drop example: 10 tokens with 4 foreign gives 0.4, so nothing is reported.
            // A single foreign token never triggers this, even when it is the only token, because
            // foreignCount must be at least 2.
            if ((double)foreignCount / toks.Count >= 0.4 && foreignCount >= 2) return new List<Issue>();
            if (foreignCount > 0)
            {
                // Each foreign token is widened to cover its neighbours; e.g. if token 2 is
                // foreign, the span runs from toks[1].S to toks[3].E, and at either end of the
                // list it is clamped to the token itself.
                var spans = new List<(int Start, int End)>();
                for (int k = 0; k < foreign.Count; k++)
                    if (foreign[k]) spans.Add((toks[Math.Max(0, k - 1)].S, toks[Math.Min(toks.Count - 1, k + 1)].E));
                // The overlap test is half-open, so an issue ending exactly at a span's start is
                // kept.
                output = output.Where(i => PunctOnlyRules.Contains(i.Rule)
                                           || !spans.Any(sp => i.Start < sp.End && i.End > sp.Start)).ToList();
            }
        }
        // Resolve overlapping issues: keep the earliest one; ignore any that overlap with it.
        var sorted = output.OrderBy(i => i.Start).ThenBy(i => i.End).ToList();
        var final = new List<Issue>();
        // Starting at -1 lets an issue at offset 0 through; an issue starting exactly where the
        // last kept one ended is accepted as adjacent.
        int lastEnd = -1;
        foreach (var issue in sorted)
        {
            if (issue.Start >= lastEnd)
            {
                // Category settings: skip issues whose category the user has
                // turned off. Without settings every category is shown.
                var cats = _settings?.GrammarCategories;
                // A category missing from the settings map counts as enabled.
                if (cats is null || !cats.TryGetValue(issue.Category, out var catOn) || catOn)
                {
                    // Learn from rejections: drop a suggestion the user has
                    // previously told us to stop making.
                    if (_store != null && _store.IsGrammarIgnored(issue.Rule, (issue.Original ?? "").ToLowerInvariant())) continue;
                    // Context is filled in only for issues that are returned.
                    SetContext(issue, text);
                    final.Add(issue);
                    lastEnd = issue.End;
                }
            }
        }
        return final;
    }

    /// <summary>
    /// Offsets refer to the text that was checked, so after one issue is applied, the positions of
    /// later issues shift by the length difference. An empty replacement deletes the span.
    /// </summary>
    public static string Apply(string text, Issue issue, string? replacement = null)
        => text.Substring(0, issue.Start) + (replacement ?? issue.Replacement) + text.Substring(issue.End);

    // ---- helpers ----
    private delegate void RuleFn(string text, List<Tok> toks, List<Issue> output, bool startKnown);

    /// <summary>
    /// S is the inclusive start and E the exclusive end in the text; T is the surface form; L is
    /// lowercased with curly apostrophes made straight, so rules can compare against forms such as
    /// "it's".
    /// </summary>
    private sealed class Tok
    {
        public readonly int S, E;
        public readonly string T, L;
        public Tok(int s, int e, string t) { S = s; E = e; T = t; L = t.ToLowerInvariant().Replace('’', '\''); }
    }

    /// <summary>Sets the text shown on each side of an issue.</summary>
    public static void SetContext(Issue issue, string text)
    {
        // Up to 22 characters on each side; e.g. Start 30 takes text[8..30] and gets a leading
        // "…", while Start 22 takes text[0..22] with no ellipsis.
        var beforeFull = Slice(text, Math.Max(0, issue.Start - 22), issue.Start);
        var afterFull = Slice(text, issue.End, issue.End + 22);
        // Newlines are flattened to spaces, and an ellipsis marks text that continues beyond the
        // 22-character window.
        issue.CtxBefore = (issue.Start > 22 ? "…" : "") + beforeFull.Replace("\n", " ");
        issue.CtxAfter = afterFull.Replace("\n", " ") + ((issue.End + 22 < text.Length) ? "…" : "");
    }

    /// <summary>Python text[a:b] with negative indices + clamping.</summary>
    private static string Slice(string s, int start, int end)
    {
        // A negative index counts from the end, then both are clamped; e.g. Slice("abc", -1, 5)
        // gives "c". With t.S = 0, Slice(text, t.S - 1, t.S) makes start n-1 and end 0, so the
        // result is "", which the rules rely on for "no character before".
        int n = s.Length;
        if (start < 0) start = Math.Max(0, n + start);
        if (end < 0) end = Math.Max(0, n + end);
        start = Math.Min(start, n); end = Math.Min(end, n);
        return end <= start ? "" : s.Substring(start, end - start);
    }

    /// <summary>Python 's.isupper()': at least one cased char and all cased chars uppercase.</summary>
    private static bool IsUpperPy(string s)
    {
        // E.g. "ABC" and "A1" are true; "123" and "AbC" are false.
        bool any = false;
        foreach (var c in s)
        {
            if (char.IsLower(c)) return false;
            if (char.IsUpper(c)) any = true;
        }
        return any;
    }

    /// <summary>True if a/an should be 'an'; null if unknown.</summary>
    private static bool? VowelSound(string word)
    {
        string lower = word.ToLowerInvariant();
        // Acronyms of two or more capitals are judged only by the two lists; an acronym in neither
        // gives null and the article is left alone. A single capital letter falls through to the
        // letter tests.
        if (IsUpperPy(word) && word.Length > 1)
        {
            if (GrammarData.VowelAcronyms.Contains(word)) return true;
            if (GrammarData.ConsAcronyms.Contains(word)) return false;
            return null;
        }
        // A silent h takes "an", e.g. "hour" gives true.
        if (StartsWithAny(lower, "hour", "honest", "honor", "honour", "heir", "herb")) return true;
        // An "un-" prefix before in/im/id is read as a vowel sound, e.g. "uninformed" gives true.
        if (StartsWithAny(lower, "unin", "unim", "unid")) return true;
        // Words with these prefixes return false, so they take "a", e.g. "useful" or "one".
        if (StartsWithAny(lower, "uni", "use", "usu", "uti", "eu", "one", "once", "ubi", "ura", "ute"))
            return Slice(lower, 0, 3) == "une";
        // Otherwise the answer comes from the first letter alone.
        return "aeiou".Contains(Slice(lower, 0, 1));
    }

    private static bool StartsWithAny(string s, params string[] prefixes)
        => prefixes.Any(p => s.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// Copies the case style of src onto rep, e.g. ("Its", "it's") gives "It's" and ("ITS", "it's")
    /// gives "IT'S"; a single capital letter such as "A" only capitalizes the first letter.
    /// </summary>
    private static string CaseLike(string src, string rep)
    {
        if (rep.Length == 0) return rep;
        if (src.Length > 1 && IsUpperPy(src)) return rep.ToUpperInvariant();
        if (src.Length > 0 && char.IsUpper(src[0]))
        {
            return char.ToUpperInvariant(rep[0]) + rep.Substring(1);
        }
        return rep;
    }

    private static void Add(List<Issue> output, string text, string rule, int start, int end, string replacement, string? msg = null, List<string>? alts = null)
    {
        // Category, title, default message and example come from GrammarInfo.Info keyed by rule
        // name; a non-empty msg replaces the default message, and Original is the slice of text
        // being replaced.
        var (cat, title, pmsg, example) = GrammarInfo.Info[rule];
        output.Add(new Issue(start, end, rule, cat, title, string.IsNullOrEmpty(msg) ? pmsg : msg,
            replacement, Slice(text, start, end), alts != null && alts.Count > 0 ? alts : new List<string>(), example));
    }

    private static bool GapIsSpace(string text, Tok a, Tok b)
    {
        // True when only spaces or tabs (or nothing) separate the tokens, e.g. "the the"; any
        // punctuation or newline, as in "the. The", gives false, so pair rules do not fire across
        // sentences or lines.
        var gap = Slice(text, a.E, b.S);
        return gap.Trim(new[] { ' ', '\t' }).Length == 0 && !gap.Contains('\n');
    }

    /// <summary>
    /// At either end these return "", which no word set is expected to contain.
    /// </summary>
    private static string Prev(List<Tok> toks, int i) => i > 0 ? toks[i - 1].L : "";
    private static string Next(List<Tok> toks, int i) => i + 1 < toks.Count ? toks[i + 1].L : "";

    /// <summary>
    /// Each phrase is compiled once and wrapped in \b boundaries so "a lot" does not match inside a
    /// longer word; the lock is needed because the cache is static and shared across threads.
    /// </summary>
    private static Regex PhraseRe(string wrong)
    {
        lock (PhraseRes)
        {
            if (!PhraseRes.TryGetValue(wrong, out var re))
                PhraseRes[wrong] = re = new Regex(@"\b" + Regex.Escape(wrong) + @"\b", RegexOptions.Compiled);
            return re;
        }
    }

    // ---- rules ----
    private void Repeat(string text, List<Tok> toks, List<Issue> output, bool _startKnown)
    {
        // The issue runs from the end of the first copy to the end of the second, so an empty
        // replacement removes the gap and the repeat, e.g. "the the cat" gives span 3..7 and
        // becomes "the cat"; "had had" and "that that" are exempt.
        for (int i = 0; i + 1 < toks.Count; i++)
        {
            var a = toks[i]; var b = toks[i + 1];
            if (a.L == b.L && GapIsSpace(text, a, b) && a.L != "had" && a.L != "that")
                Add(output, text, "repeat", a.E, b.E, "", $"\"{b.T}\" is repeated.");
        }
    }

    /// <summary>
    /// E.g. "a apple": VowelSound is true, want is "an", and the "a" token is replaced; "A hour"
    /// becomes "An hour" through CaseLike.
    /// </summary>
    private void Articles(string text, List<Tok> toks, List<Issue> output, bool _startKnown)
    {
        for (int i = 0; i + 1 < toks.Count; i++)
        {
            var a = toks[i]; var b = toks[i + 1];
            if (a.L != "a" && a.L != "an") continue;
            if (!GapIsSpace(text, a, b)) continue;
            var sound = VowelSound(b.T);
            if (sound is null) continue;
            string want = sound.Value ? "an" : "a";
            if (a.L != want)
                Add(output, text, "a-an", a.S, a.E, CaseLike(a.T, want),
                    $"Use \"{want}\" before \"{b.T}\" - it starts with a {(sound.Value ? "vowel" : "consonant")} sound.");
        }
    }

    private void Confusables(string text, List<Tok> toks, List<Issue> output, bool _startKnown)
    {
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i];
            string w = t.L;
            string nxt = Next(toks, i);
            string prv = Prev(toks, i);
            // The next word is blanked when it is not separated by plain spaces, so "its, ..."
            // never looks past the comma; prv is not blanked.
            if (!(i + 1 < toks.Count && GapIsSpace(text, t, toks[i + 1]))) nxt = "";

            // Only the first matching branch applies to each token.
            if (w == "its" && GrammarData.ItsNext.Contains(nxt))
                Add(output, text, "its", t.S, t.E, CaseLike(t.T, "it's"), "Did you mean \"it's\" (it is)?");
            else if (w == "it's" && GrammarData.ItsOwnNoun.Contains(nxt))
                Add(output, text, "its", t.S, t.E, CaseLike(t.T, "its"), "Use \"its\" to show possession (belonging to it).");
            else if (w == "your" && GrammarData.YourNext.Contains(nxt))
                Add(output, text, "your", t.S, t.E, CaseLike(t.T, "you're"), "Did you mean \"you're\" (you are)?");
            else if (w == "you're" && GrammarData.YoureNoun.Contains(nxt))
                Add(output, text, "your", t.S, t.E, CaseLike(t.T, "your"), "Use \"your\" to show that something belongs to you.");
            else if (w == "there" && GrammarData.ThereIng.Contains(nxt) && !GrammarData.ThereBlock.Contains(prv))
                Add(output, text, "their", t.S, t.E, CaseLike(t.T, "they're"), "Did you mean \"they're\" (they are)?", new List<string> { "their" });
            else if (w == "their" && GrammarData.TheirBe.Contains(nxt))
                Add(output, text, "their", t.S, t.E, CaseLike(t.T, "there"), "Use \"there\" to introduce a statement or point to a place.");
            else if (w == "their" && GrammarData.TheirIng.Contains(nxt))
                Add(output, text, "their", t.S, t.E, CaseLike(t.T, "they're"), "Did you mean \"they're\" (they are)?");
            else if (w == "they're" && GrammarData.TheyreNoun.Contains(nxt))
                Add(output, text, "their", t.S, t.E, CaseLike(t.T, "their"), "Use \"their\" to show that something belongs to them.");
            else if (w == "then" && GrammarData.ThanPrev.Contains(prv))
                Add(output, text, "then-than", t.S, t.E, CaseLike(t.T, "than"), "Use \"than\" when comparing two things.");
            else if (w == "than" && (prv == "and" || prv == "but" || prv == "so" || prv == "until" || prv == "before" || prv == "just"))
                Add(output, text, "then-than", t.S, t.E, CaseLike(t.T, "then"), "Use \"then\" to talk about what happens next.");
            else if (w == "of" && (prv == "could" || prv == "would" || prv == "should" || prv == "must" || prv == "might" || prv == "may"))
                Add(output, text, "modal-of", t.S, t.E, CaseLike(t.T, "have"), "After \"" + prv + "\" use \"have\", not \"of\".");
            else if (w == "to" && GrammarData.TooNext.Contains(nxt) && !Slice(text, t.E + 1, t.E + 2 + nxt.Length).EndsWith('-'))
                Add(output, text, "to-too", t.S, t.E, CaseLike(t.T, "too"), "Use \"too\" (excessively) before \"" + nxt + "\".");
            else if (w == "loose" && GrammarData.LosePrev.Contains(prv))
                Add(output, text, "lose", t.S, t.E, CaseLike(t.T, "lose"), "\"Lose\" is the verb here (to misplace or fail to win).");
            else if (w == "affect" && GrammarData.AffectNounPrev.Contains(prv))
                Add(output, text, "affect", t.S, t.E, CaseLike(t.T, "effect"), "Here you need the noun \"effect\" (a result).");
            else if (w == "effect" && GrammarData.EffectVerbPrev.Contains(prv) && GrammarData.EffectVerbNext.Contains(nxt))
                Add(output, text, "affect", t.S, t.E, CaseLike(t.T, "affect"), "Here you need the verb \"affect\" (to influence).");
            else if (w == "whose" && (nxt == "going" || nxt == "doing" || nxt == "there" || nxt == "ready" || nxt == "been" || nxt == "here" || nxt == "coming" || nxt == "not"))
                Add(output, text, "whose", t.S, t.E, CaseLike(t.T, "who's"), "Did you mean \"who's\" (who is)?");
            else if (w == "who's" && (nxt == "car" || nxt == "house" || nxt == "fault" || nxt == "phone" || nxt == "idea" || nxt == "book" || nxt == "turn" || nxt == "name"))
                Add(output, text, "whose", t.S, t.E, CaseLike(t.T, "whose"), "Use \"whose\" to ask who something belongs to.");
            else if (w == "lets" && GrammarData.LetsNext.Contains(nxt) && (i == 0 || GrammarData.LetsPrev.Contains(prv)))
                Add(output, text, "lets", t.S, t.E, CaseLike(t.T, "let's"), "Did you mean \"let's\" (let us)?");
        }
    }

    /// <summary>
    /// Looks at adjacent pairs joined by plain spaces; most branches flag the second word, but
    /// much-many and double-comp flag the first.
    /// </summary>
    private void Agreement(string text, List<Tok> toks, List<Issue> output, bool _startKnown)
    {
        for (int i = 0; i + 1 < toks.Count; i++)
        {
            var a = toks[i]; var b = toks[i + 1];
            if (!GapIsSpace(text, a, b)) continue;
            string pw = a.L, w = b.L, prv = Prev(toks, i);
            bool heSheIt = pw == "he" || pw == "she" || pw == "it";
            bool youWeThey = pw == "you" || pw == "we" || pw == "they";

            // The word before the pronoun can block this, via SubjBlockPrev.
            if (heSheIt && GrammarData.BaseTo3rd.TryGetValue(w, out var thirdForm) && !GrammarData.SubjBlockPrev.Contains(prv))
                Add(output, text, "sva", b.S, b.E, CaseLike(b.T, thirdForm), $"With \"{a.T}\" use \"{thirdForm}\" (third-person singular).");
            else if ((pw == "i" || youWeThey) && GrammarData.ThirdToBase.TryGetValue(w, out var baseForm) && w != "lies" && w != "ties" && w != "does")
                Add(output, text, "sva", b.S, b.E, CaseLike(b.T, baseForm), $"With \"{a.T}\" use \"{baseForm}\".");
            else if (heSheIt && w == "don't")
                Add(output, text, "dont-doesnt", b.S, b.E, CaseLike(b.T, "doesn't"), $"With \"{a.T}\" use \"doesn't\".");
            else if (pw == "i" && (w == "is" || w == "are"))
                Add(output, text, "be-agree", b.S, b.E, CaseLike(b.T, "am"), "With \"I\" use \"am\".");
            else if (youWeThey && w == "is")
                Add(output, text, "be-agree", b.S, b.E, CaseLike(b.T, "are"), $"With \"{a.T}\" use \"are\".");
            else if (heSheIt && w == "are")
                Add(output, text, "be-agree", b.S, b.E, CaseLike(b.T, "is"), $"With \"{a.T}\" use \"is\".");
            else if (youWeThey && w == "was")
                Add(output, text, "be-agree", b.S, b.E, CaseLike(b.T, "were"), $"With \"{a.T}\" use \"were\".");
            else if (pw == "there" && w == "is" && i + 2 < toks.Count && GrammarData.ThereArePlural.Contains(toks[i + 2].L) && GapIsSpace(text, b, toks[i + 2]))
                Add(output, text, "there-is", b.S, b.E, CaseLike(b.T, "are"), $"\"{toks[i + 2].T}\" is plural, so use \"there are\".");
            else if (pw == "there" && w == "are" && i + 2 < toks.Count
                     && (toks[i + 2].L == "a" || toks[i + 2].L == "an" || toks[i + 2].L == "one")
                     && GapIsSpace(text, b, toks[i + 2]))
            {
                // The fourth token, or "" at the end, can cancel the singular correction through
                // ThereAreSkipNext.
                string thereNext = (i + 3 < toks.Count) ? toks[i + 3].L : "";
                if (!GrammarData.ThereAreSkipNext.Contains(thereNext))
                    Add(output, text, "there-is", b.S, b.E, CaseLike(b.T, "is"), $"\"{toks[i + 2].T}\" is singular, so use \"there is\".");
            }
            else if (pw == "much" && GrammarData.ManyNoun.Contains(w))
                Add(output, text, "much-many", a.S, a.E, CaseLike(a.T, "many"), $"\"{b.T}\" can be counted, so use \"many\".");
            else if ((pw == "more" || pw == "most") && GrammarData.Comparatives.Contains(w))
                Add(output, text, "double-comp", a.S, b.S, "", $"\"{b.T}\" is already a comparative; drop \"{a.T}\".");
        }
    }

    private void Verbs(string text, List<Tok> toks, List<Issue> output, bool _startKnown)
    {
        for (int i = 0; i + 1 < toks.Count; i++)
        {
            var p = toks[i]; var part = toks[i + 1];
            if (!GapIsSpace(text, p, part)) continue;
            // Any token ending in "'ve" counts as an auxiliary, so "could've" is handled like
            // "have".
            bool aux = p.L == "have" || p.L == "has" || p.L == "had" || p.L == "haven't" || p.L == "hasn't" || p.L == "hadn't" || p.L.EndsWith("'ve", StringComparison.Ordinal);
            if (aux && GrammarData.IrregPart.TryGetValue(part.L, out var pp))
                Add(output, text, "participle", part.S, part.E, CaseLike(part.T, pp), $"After \"{p.T}\" use \"{pp}\".");
            else if ((p.L == "did" || p.L == "didn't" || p.L == "does" || p.L == "doesn't" || p.L == "don't")
                     && GrammarData.PastToBase.TryGetValue(part.L, out var bv))
                Add(output, text, "did-base", part.S, part.E, CaseLike(part.T, bv), $"After \"{p.T}\" use the base form \"{bv}\".");
        }
    }

    /// <summary>
    /// Matches run on a lowercased copy; invariant lowercasing maps char by char, so match indexes
    /// line up with the original text.
    /// </summary>
    private void PhrasesRule(string text, List<Tok> toks, List<Issue> output, bool _startKnown)
    {
        string lower = text.ToLowerInvariant();
        foreach (var (wrong, right) in GrammarData.Phrases)
        {
            // "should of" is left to Confusables, whose modal-of branch flags "of" after "should".
            if (wrong == "should of") continue;
            foreach (Match m in PhraseRe(wrong).Matches(lower))
                Add(output, text, "phrase", m.Index, m.Index + m.Length, CaseLike(text[m.Index].ToString(), right),
                    $"The usual phrase is \"{right}\".");
        }
    }

    private void Caps(string text, List<Tok> toks, List<Issue> output, bool startKnown)
    {
        foreach (var t in toks)
        {
            string w = t.L;
            if (w == "i" || w == "i'm" || w == "i'll" || w == "i've" || w == "i'd")
            {
                // Only a lowercase first letter is flagged, and only that one character is
                // replaced.
                if (t.T[0] == 'i')
                {
                    string ch = Slice(text, t.E, t.E + 1), prev = Slice(text, t.S - 1, t.S);
                    // A period right after, or a period, "@" or "/" right before, suggests an
                    // abbreviation, address or path, so the word is skipped.
                    if (ch != "." && prev != "." && prev != "@" && prev != "/")
                        Add(output, text, "cap-i", t.S, t.S + 1, "I");
                }
            }
            else if (GrammarData.Proper.TryGetValue(t.L, out var fix) && t.T == t.L)
                Add(output, text, "cap-proper", t.S, t.E, fix);
        }

        foreach (Match m in SentenceStartRe.Matches(text))
        {
            var grp = m.Groups[1];
            string w = grp.Value;
            int start = grp.Index;
            if (start == 0 && !startKnown) continue;      // caller marked mid-paragraph; skip
            // Closing quotes and brackets are trimmed so the sentence-ending punctuation before
            // them can be seen.
            string textBefore = text.Substring(0, start).TrimEnd(new[] { ' ', '\t', '"', '\'', ')', ']' });
            if (textBefore.Length > 0 && ".!?".Contains(textBefore[textBefore.Length - 1]))
            {
                var mm = WordBeforeEndRe.Matches(textBefore);
                if (mm.Count > 0)
                {
                    string lastWord = mm[mm.Count - 1].Value;
                    // A sentence start after a listed abbreviation, or after a one-letter word
                    // with a period such as an initial, is not a real sentence start.
                    if (GrammarData.Abbrev.Contains(lastWord.ToLowerInvariant()) || lastWord.Length == 1)
                        continue;
                }
            }
            // A lone "i" is already handled by cap-i.
            if (w.ToLowerInvariant() == "i") continue;
            // Stops a second issue at the same spot, e.g. "i'm" starting a sentence already has a
            // cap-i issue from the loop above.
            if (output.Any(i => i.Rule == "cap-i" && i.Start == start)) continue;
            // A one-letter word followed by a period, as in "b. note", is not flagged.
            if (w.Length == 1 && Slice(text, start + 1, start + 2) == ".") continue;
            Add(output, text, "cap-sentence", start, start + 1, char.ToUpperInvariant(w[0]).ToString());
        }
    }

    private void Punct(string text, List<Tok> toks, List<Issue> output, bool _startKnown)
    {
        foreach (Match m in DoubleSpaceRe.Matches(text))
        {
            var g = m.Groups[1];
            // The run of spaces is replaced by one space.
            Add(output, text, "space-double", g.Index, g.Index + g.Length, " ");
        }
        foreach (Match m in SpaceBeforeRe.Matches(text))
        {
            var g = m.Groups[1];
            // The two characters after the spaces are checked so that emoticons keep their leading
            // space.
            string after = Slice(text, g.Index + g.Length, g.Index + g.Length + 2);
            if (Slice(after, 0, 1) == ":" &&
                (Slice(after, 1, 2) == ")" || Slice(after, 1, 2) == "(" || Slice(after, 1, 2) == "D" || Slice(after, 1, 2) == "P" || Slice(after, 1, 2) == "/"))
                continue; // :) :( :D :P :/
            Add(output, text, "space-before", g.Index, g.Index + g.Length, "");
        }
        foreach (Match m in SpaceAfterRe.Matches(text))
        {
            var g = m.Groups[1];
            // E.g. "cat,dog" gives a replacement of ", " for the comma alone.
            Add(output, text, "space-after", g.Index, g.Index + g.Length, g.Value + " ");
        }
        foreach (Match m in DoublePunctRe.Matches(text))
            Add(output, text, "punct-double", m.Index, m.Index + m.Length, m.Value.StartsWith(',') ? "," : ".");
        foreach (Match m in QuestionRe.Matches(text))
        {
            // At least three words are required before a sentence is treated as a question.
            var words = WordsRe.Matches(m.Groups[1].Value);
            if (words.Count >= 3)
            {
                string w0 = words[0].Value.ToLowerInvariant();
                string w1 = words[1].Value.ToLowerInvariant();
                if ((GrammarData.WhStart.Contains(w0) && GrammarData.WhSecond.Contains(w1)) ||
                    (GrammarData.AuxStart.Contains(w0) && GrammarData.PronounSecond.Contains(w1)))
                {
                    // The match ends with the period, so end - 1 is the period's offset and only
                    // that character becomes "?"; e.g. "Can you help me." is flagged if "can" is
                    // in AuxStart and "you" in PronounSecond.
                    int end = m.Index + m.Length;
                    Add(output, text, "question", end - 1, end, "?");
                }
            }
        }
    }

    private void WordyRule(string text, List<Tok> toks, List<Issue> output, bool _startKnown)
    {
        string lower = text.ToLowerInvariant();
        foreach (var (longPhrase, shortPhrase) in GrammarData.Wordy)
        {
            // Word-bounded matches on a lowercased copy, so indexes also fit the original text.
            foreach (Match m in PhraseRe(longPhrase).Matches(lower))
            {
                int s = m.Index, e = m.Index + m.Length;
                if (shortPhrase.Length > 0)
                    Add(output, text, "wordy", s, e, CaseLike(text[s].ToString(), shortPhrase),
                        $"\"{shortPhrase}\" is shorter than \"{text.Substring(s, e - s)}\" and means the same.");
                else
                {
                    // An empty short form means the phrase is removed along with the spaces after
                    // it, which keeps the deletion from leaving a double space.
                    int removeEnd = e;
                    while (removeEnd < text.Length && text[removeEnd] == ' ') removeEnd++;
                    Add(output, text, "wordy", s, removeEnd, "", $"\"{text.Substring(s, e - s)}\" can usually be removed.");
                }
            }
        }
    }

    private void Spelling(string text, List<Tok> toks, List<Issue> output, bool startKnown)
    {
        var lex = _lex;
        // Without a ready lexicon no spelling issues are made.
        if (lex == null || !lex.IsReady) return; // lexicon disabled or not loaded: skip
        for (int j = 0; j < toks.Count; j++)
        {
            var t = toks[j];
            string w = t.L;
            // Words shorter than three letters are never checked.
            if (w.Length < 3) continue;
            if (lex.InFrequencyList(w)) continue;            // high-frequency word: confirmed correct
            if (lex.IsKnown(w)) continue;                    // known English word, not a misspelling
            if (IsUpperPy(t.T)) continue;                    // acronym
            string before = Slice(text, t.S - 1, t.S);
            string after = Slice(text, t.E, t.E + 1);
            string after2 = Slice(text, t.E + 1, t.E + 2);
            // A word preceded by one of these characters looks like part of a tag, path, address
            // or identifier and is skipped.
            if (before == "#" || before == "." || before == "/" || before == ":" || before == "@" || before == "\\" || before == "_") continue;
            if (after == "@" || after == "/" || after == "_" || after == "\\") continue;
            // A period followed by a letter, as in a domain or file name, skips the word.
            if (after == "." && after2.Length == 1 && char.IsLetter(after2[0])) continue; // domain/filename
            if (w.Contains('\'')) continue;
            // A capitalized word is checked only at the text start or after . ! ? or a newline;
            // elsewhere it is taken as a name and skipped.
            if (char.IsUpper(t.T[0]))
            {
                string textBefore = text.Substring(0, t.S).TrimEnd(new[] { ' ', '\t', '"', '\'', '(' });
                if (textBefore.Length > 0 && !".!?\n".Contains(textBefore[textBefore.Length - 1])) continue;
            }
            // The previous token is passed as context; the first suggestion becomes the
            // replacement and the rest become alternatives, and with no suggestions no issue is
            // made.
            var alts = lex.SuggestSpelling(t.T, j > 0 ? toks[j - 1].L : "", 4);
            if (alts.Count > 0)
                Add(output, text, "spelling", t.S, t.E, alts[0],
                    $"\"{t.T}\" doesn't look like a known word.", alts.Skip(1).ToList());
        }
    }
}
