/*
 * Static lookup data for an English grammar checker, plus the record type for one detected
 * problem. GrammarInfo pairs each rule key with a category key, a title, an explanation and a
 * wrong/right example. The category key resolves through Categories to a display label and colour.
 * GrammarData builds its wordlists from space-separated strings and derives the present-tense verb
 * maps from Verbs through Third when the type initializes. It also holds the phrase and acronym
 * tables, while Issue carries a single finding with its span, original and replacement text,
 * alternatives and surrounding context.
 */
using System.Text.RegularExpressions;

namespace Lumina.Core;

/// <summary>
/// Human-readable explanations attached to every issue: a short title, a plain
/// explanation, a category (with its display colour) and a small
/// before/after example.
/// </summary>
public static class GrammarInfo
{
    /// <summary>
    /// Keys are the category values used as the first tuple element in Info. Every Info entry uses
    /// one of these four keys, so looking up an Info category here succeeds. "grammar" and
    /// "spelling" share one colour but keep separate labels, and colours are hex RGB strings.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Label, string Colour)> Categories =
        new Dictionary<string, (string, string)>
        {
            ["grammar"] = ("Correctness", "#FF6B7A"),
            ["spelling"] = ("Spelling", "#FF6B7A"),
            ["punctuation"] = ("Punctuation", "#FFB86B"),
            ["clarity"] = ("Clarity", "#6BB8FF"),
        };

    /// <summary>
    /// Keyed by rule id, e.g. "a-an" or "space-before". Example.Wrong and Example.Right are short
    /// illustrative sentences, not patterns matched against text. Titles are not unique ("sva" and
    /// "be-agree" both use "Subject-verb agreement"), so only the rule id identifies an entry. The
    /// field is readonly, but only the reference is fixed: entries can still be added or replaced.
    /// </summary>
    public static readonly Dictionary<string, (string Category, string Title,
        string Message, (string Wrong, string Right) Example)> Info = new()
    {
        ["repeat"] = ("grammar", "Repeated word",
            "The same word appears twice in a row. This is almost always a slip.",
            ("This is is a test.", "This is a test.")),
        ["a-an"] = ("grammar", "Use the right article",
            "Use \"an\" before a vowel sound and \"a\" before a consonant sound. It is the sound that matters, not the spelling (an hour, a university).",
            ("a apple, an book", "an apple, a book")),
        ["its"] = ("grammar", "its / it's",
            "\"It's\" is short for \"it is\" or \"it has\". \"Its\" shows possession.",
            ("Its a good idea.", "It's a good idea.")),
        ["your"] = ("grammar", "your / you're",
            "\"You're\" means \"you are\". \"Your\" shows that something belongs to you.",
            ("Your welcome.", "You're welcome.")),
        ["their"] = ("grammar", "their / there / they're",
            "\"Their\" shows possession, \"there\" points to a place or introduces a statement, and \"they're\" means \"they are\".",
            ("Their going home.", "They're going home.")),
        ["then-than"] = ("grammar", "then / than",
            "Use \"than\" to compare two things and \"then\" to talk about time or sequence.",
            ("Better then before.", "Better than before.")),
        ["modal-of"] = ("grammar", "\"of\" instead of \"have\"",
            "After could, would, should, must and might the verb is \"have\". \"Of\" only sounds the same when spoken.",
            ("I could of won.", "I could have won.")),
        ["sva"] = ("grammar", "Subject-verb agreement",
            "A singular subject (he, she, it) takes a verb ending in -s; I, you, we and they take the base form.",
            ("She go to school.", "She goes to school.")),
        ["be-agree"] = ("grammar", "Subject-verb agreement",
            "The form of \"to be\" must match the subject: I am, you are, he is, we are, they are; you/we/they were.",
            ("They was late.", "They were late.")),
        ["there-is"] = ("grammar", "There is / there are",
            "Use \"there are\" before a plural noun and \"there is\" before a singular one.",
            ("There is two cats.", "There are two cats.")),
        ["much-many"] = ("grammar", "much / many",
            "Use \"many\" with things you can count and \"much\" with things you cannot.",
            ("Much people came.", "Many people came.")),
        ["double-comp"] = ("grammar", "Double comparative",
            "A comparative already says \"more\"; adding \"more\" or \"most\" repeats it.",
            ("more better", "better")),
        ["participle"] = ("grammar", "Past participle",
            "After have, has or had the verb takes its past-participle form (gone, seen, done), not the simple past (went, saw, did).",
            ("I have went.", "I have gone.")),
        ["did-base"] = ("grammar", "Verb form after did / does",
            "After did, didn't, does or doesn't the main verb stays in its base form.",
            ("She didn't went.", "She didn't go.")),
        ["dont-doesnt"] = ("grammar", "don't / doesn't",
            "With he, she and it use \"doesn't\".",
            ("He don't know.", "He doesn't know.")),
        ["to-too"] = ("grammar", "to / too",
            "\"Too\" means \"excessively\" or \"also\"; \"to\" is a preposition or part of a verb.",
            ("Too much to handle; to much sugar.", "Too much to handle; too much sugar.")),
        ["lose"] = ("grammar", "lose / loose",
            "\"Lose\" is the verb (to misplace or fail to win); \"loose\" means not tight.",
            ("Don't loose it.", "Don't lose it.")),
        ["affect"] = ("grammar", "affect / effect",
            "\"Affect\" is usually a verb (to influence); \"effect\" is usually a noun (a result).",
            ("It will effect me.", "It will affect me.")),
        ["whose"] = ("grammar", "who's / whose",
            "\"Who's\" means \"who is\" or \"who has\"; \"whose\" shows ownership.",
            ("Whose coming?", "Who's coming?")),
        ["lets"] = ("grammar", "let's",
            "\"Let's\" is short for \"let us\" and is used for suggestions.",
            ("Lets go.", "Let's go.")),
        ["phrase"] = ("grammar", "Incorrect phrase",
            "This expression is commonly misquoted.",
            ("for all intensive purposes", "for all intents and purposes")),
        ["cap-sentence"] = ("grammar", "Capitalize the first word",
            "A sentence begins with a capital letter.", ("this is a test.", "This is a test.")),
        ["cap-i"] = ("grammar", "Capitalize \"I\"",
            "The pronoun \"I\" is always capitalized in English.", ("i think so", "I think so")),
        ["cap-proper"] = ("grammar", "Capitalize proper nouns",
            "Days, months, languages and nationalities are always capitalized.",
            ("on monday", "on Monday")),
        ["question"] = ("punctuation", "Question mark",
            "A direct question should end with a question mark.",
            ("How are you.", "How are you?")),
        ["space-double"] = ("punctuation", "Extra space",
            "Use a single space between words.", ("two  spaces", "two spaces")),
        ["space-before"] = ("punctuation", "Space before punctuation",
            "Do not put a space before , . ; : ! or ?.", ("Hello , world .", "Hello, world.")),
        ["space-after"] = ("punctuation", "Missing space",
            "Add a space after a comma or semicolon.", ("red,green", "red, green")),
        ["punct-double"] = ("punctuation", "Repeated punctuation",
            "A repeated comma or a two-dot ellipsis is usually a typo.",
            ("Well,, ok..", "Well, ok.")),
        ["spelling"] = ("spelling", "Possible misspelling",
            "This word is not in the dictionary or in your personal memory.",
            ("recieve", "receive")),
        ["wordy"] = ("clarity", "Wordy phrase",
            "A shorter phrase says the same thing and is easier to read.",
            ("in order to win", "to win")),
    };

    /// <summary>
    /// Assigns the same HashSet instance, not a copy, so a change made through either name shows
    /// through the other. Reading this field also triggers GrammarData's static initialization.
    /// </summary>
    public static readonly HashSet<string> Abbrev = GrammarData.Abbrev;
}

/// <summary>Wordlists and verb tables backing the grammar engine.</summary>
internal static class GrammarData
{
    /// <summary>
    /// A null separator array splits on any whitespace, and RemoveEmptyEntries drops the empty
    /// pieces left by runs of spaces or line breaks, so "a  b\n c" yields {a, b, c}. Repeated words
    /// collapse into one entry, and an empty or all-space string gives an empty set. The set uses
    /// the default case-sensitive comparer, so every list built here matches only words that were
    /// lowercased first.
    /// </summary>
    private static HashSet<string> Set(string words)
    {
        var s = new HashSet<string>();
        foreach (var w in words.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            s.Add(w);
        return s;
    }

    // The 3rd-person singular form of a base-form verb.
    public static string Third(string v)
    {
        // The irregular forms are checked before the suffix rules, which would otherwise produce
        // "haves", "dos" and "gos".
        if (v == "have") return "has";
        if (v == "do") return "does";
        if (v == "go") return "goes";
        // e.g. "watch" -> "watches", "fix" -> "fixes", "miss" -> "misses", "push" -> "pushes".
        if (SibilantEnd.IsMatch(v)) return v + "es";                      // x, z, s, ch, sh
        // The character before y must be a non-vowel, so "worry" -> "worries" and "study" ->
        // "studies". "play", "enjoy" and "buy" fall through to the plain +s rule.
        if (ConsonantYEnd.IsMatch(v)) return v[..^1] + "ies";             // dry -> dries
        // Default case, e.g. "walk" -> "walks". "lie" also ends here as "lies", since it ends in
        // e, not y.
        return v + "s";
    }

    // Conjugation tables built from the verb list.
    public static readonly string[] Verbs = (@"go do have want need like know think make take come see get say work play eat run live love feel look give use try tell ask seem become leave keep begin help show hear turn start wait talk walk read write sit stand lose pay meet include continue set learn change watch follow stop create speak buy wonder believe hold bring happen provide sell offer remember consider appear expect mean add spend grow open win send build stay fall cut reach remain suggest raise pass require report decide pull enjoy answer call care carry catch check choose clean close cook cost count drive drop fill find fix forget hate hope hurt kick laugh lie lift listen mind miss move order own prefer press promise push put receive refuse relax rely rest ride rise save search sell shake share shout sing sleep smell smile sound spend stick study suppose support surprise teach test throw touch train travel trust understand visit wake wash wear wish worry")
        .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Static fields initialize in textual order. These two regexes and Verbs must stay above
    /// BaseTo3rd, because BuildBaseTo3rd calls Third, which would hit a null field if they were
    /// still unset. Both patterns are end-anchored and case-sensitive.
    /// </summary>
    private static readonly Regex SibilantEnd = new(@"(s|x|z|ch|sh)$", RegexOptions.Compiled);
    private static readonly Regex ConsonantYEnd = new(@"[^aeiou]y$", RegexOptions.Compiled);

    /// <summary>
    /// One entry per distinct verb in Verbs, e.g. "go" -&gt; "goes", "carry" -&gt; "carries",
    /// "catch" -&gt; "catches".
    /// </summary>
    public static readonly Dictionary<string, string> BaseTo3rd = BuildBaseTo3rd();
    /// <summary>
    /// Must stay below BaseTo3rd, which BuildThirdToBase reads while initializing; placed earlier,
    /// it would see a null dictionary.
    /// </summary>
    public static readonly Dictionary<string, string> ThirdToBase = BuildThirdToBase();

    /// Irregular past participles of simple-past forms (went -> gone, ...).
    public static readonly Dictionary<string, string> IrregPart = new()
    {
        ["went"] = "gone", ["came"] = "come", ["saw"] = "seen", ["did"] = "done",
        ["ate"] = "eaten", ["wrote"] = "written", ["took"] = "taken", ["began"] = "begun",
        ["drank"] = "drunk", ["broke"] = "broken", ["spoke"] = "spoken", ["gave"] = "given",
        ["ran"] = "run", ["rang"] = "rung", ["sang"] = "sung", ["swam"] = "swum",
        ["threw"] = "thrown", ["grew"] = "grown", ["knew"] = "known", ["drove"] = "driven",
        ["rode"] = "ridden", ["chose"] = "chosen", ["froze"] = "frozen", ["stole"] = "stolen",
        ["fell"] = "fallen", ["forgot"] = "forgotten", ["hid"] = "hidden", ["shook"] = "shaken",
        ["woke"] = "woken", ["wore"] = "worn", ["tore"] = "torn", ["flew"] = "flown",
        ["drew"] = "drawn", ["blew"] = "blown",
    };

    /// PastToBase: common irregular simple-past forms back to the base verb.
    public static readonly Dictionary<string, string> PastToBase = new()
    {
        ["went"] = "go", ["came"] = "come", ["saw"] = "see", ["took"] = "take",
        ["ate"] = "eat", ["wrote"] = "write", ["gave"] = "give", ["knew"] = "know",
        ["got"] = "get", ["made"] = "make", ["said"] = "say", ["thought"] = "think",
        ["told"] = "tell", ["found"] = "find", ["felt"] = "feel", ["left"] = "leave",
        ["had"] = "have", ["bought"] = "buy", ["brought"] = "bring",
    };

    /// <summary>
    /// Lowercase comparative adjectives; as with every Set list, lookups must use lowercase words.
    /// </summary>
    public static readonly HashSet<string> Comparatives = Set(
        "better worse bigger smaller larger faster slower higher lower greater older younger easier harder cheaper longer shorter taller stronger weaker happier sooner earlier later nicer simpler cleaner closer safer wiser lighter heavier brighter darker louder quieter");

    /// <summary>
    /// Holds every word in Comparatives except "later", plus more, less, rather, other, fewer,
    /// further and farther. The two sets are independent, so editing one does not change the other.
    /// </summary>
    public static readonly HashSet<string> ThanPrev = Set(
        "more less better worse bigger smaller larger faster slower higher lower greater rather older younger easier harder cheaper longer shorter taller stronger weaker happier sooner earlier other fewer further farther nicer simpler cleaner closer safer wiser lighter heavier brighter darker louder quieter");

    /// <summary>
    /// Built by BuildItsNext, which removes one word after parsing the list.
    /// </summary>
    public static readonly HashSet<string> ItsNext = BuildItsNext();

    /// <summary>
    /// Matching is exact, so both spellings "color" and "colour" are listed, as are both numbers of
    /// "feature" and "content".
    /// </summary>
    public static readonly HashSet<string> ItsOwnNoun = Set(
        "own name value purpose size color colour shape owner life meaning content contents features feature results position role population history weight price cost impact performance capacity speed");

    public static readonly HashSet<string> YourNext = Set(
        "welcome going not being doing right wrong so very too a an the always never just really getting coming still also all already able here there such looking trying making taking having probably definitely only now sure correct mistaken late early ready");

    public static readonly HashSet<string> YoureNoun = Set(
        "car house name mom dad friend email phone work job family team company home account order message own help book website profile password number address question idea opinion");

    public static readonly HashSet<string> ThereIng = Set(
        "going not coming doing being getting always never really very so still just probably gonna trying looking making taking having only already also");

    public static readonly HashSet<string> TheirBe = Set("is are was were will would");

    public static readonly HashSet<string> TheirIng = Set(
        "going not being doing coming getting always never very so really still just");

    public static readonly HashSet<string> TheyreNoun = Set(
        "car house home name own family friends friend team work job money phone parents kids children books idea company country life way mom dad");

    /// <summary>
    /// Words before "there" that keep it from being read as "they're", e.g. "is there going".
    /// </summary>
    public static readonly HashSet<string> ThereBlock = Set(
        "is are was were will would could should might may can has have had be been isn't aren't wasn't weren't if whether does do did there's how why when where what");

    public static readonly HashSet<string> TooNext = Set(
        "much many late early long short big small hot cold fast slow good bad far often soon expensive difficult hard easy little few tired busy");

    /// <summary>
    /// Contractions such as "don't" and "can't" are stored with a straight apostrophe. A word only
    /// matches if it keeps that same apostrophe character.
    /// </summary>
    public static readonly HashSet<string> LosePrev = Set(
        "to will would can could should might may must not don't doesn't didn't won't cannot can't");

    public static readonly HashSet<string> AffectNounPrev = Set(
        "the an a no any positive negative little great side big");

    public static readonly HashSet<string> EffectVerbPrev = Set(
        "to will would can could may might not doesn't didn't don't");

    public static readonly HashSet<string> EffectVerbNext = Set(
        "the my your his her our their a an this that it us me them him you");

    public static readonly HashSet<string> LetsNext = Set(
        "go get start try do see make take talk meet begin move stop keep just all not be have put call check find look play work plan pick hit use run review discuss focus figure think wait stay leave hope catch grab celebrate");

    public static readonly HashSet<string> LetsPrev = Set(
        "and but so ok okay well now then hey yes please just oh ah right");

    /// <summary>
    /// Besides verbs, the set holds the words "that", "if" and "whether". Each inflected form
    /// (help, helps) is listed separately because lookups are exact.
    /// </summary>
    public static readonly HashSet<string> SubjBlockPrev = Set(
        // indirect causative / perception / desire verbs take a BARE verb
        // object: "help students understand" - never "helps".
        "let make makes made help helps watch watched see saw hear heard want wants need needs get gets got have has had keep keeps kept feel felt force forces allow allows enable enables cause causes lets suggest suggests suggested insist insists insisted recommend recommended demand demanded require required request requested that wish if whether");

    public static readonly HashSet<string> ManyNoun = Set(
        "people friends things cars books times days years students users questions problems ideas words children members customers options reasons ways places");

    /// <summary>
    /// Number words go only up to "ten"; digits such as "11" are not in the set.
    /// </summary>
    public static readonly HashSet<string> ThereArePlural = Set(
        "many several two three four five six seven eight nine ten few multiple numerous various both some");

    public static readonly HashSet<string> ThereAreSkipNext = Set(
        "lot few couple number bunch variety range handful group");

    /// <summary>
    /// Built with a collection initializer instead of Set, giving the same kind of case-sensitive
    /// set.
    /// </summary>
    public static readonly HashSet<string> WhStart = new() { "how", "what", "why", "when", "where", "who", "which" };
    public static readonly HashSet<string> WhSecond = Set(
        "is are was were do does did can could would should will have has had about many much long old far often");
    public static readonly HashSet<string> AuxStart = Set(
        "do does did can could would should will is are was were have has had");
    /// <summary>
    /// Holds a lowercase "i", so a lowercased "I" from the text matches here.
    /// </summary>
    public static readonly HashSet<string> PronounSecond = Set(
        "you we they he she i there anyone everyone someone");

    /// <summary>
    /// Entries are lowercase without periods, and the single letters "e", "g" and "i" are separate
    /// entries.
    /// </summary>
    public static readonly HashSet<string> Abbrev = Set(
        "mr mrs ms dr prof sr jr st vs etc inc ltd co e g i");

    public static readonly Dictionary<string, string> Proper = BuildProper();

    private static Dictionary<string, string> BuildBaseTo3rd()
    {
        var m = new Dictionary<string, string>();
        // Uses the indexer rather than Add because Verbs lists "sell" and "spend" twice, and Add
        // would throw on the second occurrence.
        foreach (var v in Verbs) m[v] = Third(v);
        return m;
    }

    private static Dictionary<string, string> BuildThirdToBase()
    {
        var m = new Dictionary<string, string>();
        // Inverts BaseTo3rd, so "goes" -> "go" and "has" -> "have". If two base verbs produced the
        // same form, the one enumerated last would win.
        foreach (var (b, t) in BaseTo3rd) m[t] = b;
        // After this removal "lies" has no base form here, while BaseTo3rd still maps "lie" ->
        // "lies". Remove on an absent key just returns false, so neither line throws.
        m.Remove("lies");
        m.Remove("ties");
        return m;
    }

    private static HashSet<string> BuildItsNext()
    {
        var s = Set(
            "a an the been not going very so too just also still really always never fine ok okay true good great important possible clear hard easy getting being raining like about my your our their his her what how why because only now all over time");
        // The final set excludes "time" even though the literal above lists it. Editing the string
        // alone will not add it back.
        s.Remove("time");
        return s;
    }

    private static Dictionary<string, string> BuildProper()
    {
        var m = new Dictionary<string, string>();
        // The month list has ten names; "march" and "may" are not among them, so those words get
        // no entry here.
        foreach (var w in Set(
            "monday tuesday wednesday thursday friday saturday sunday january february april june july august september october november december english french spanish german chinese japanese indian american european african asian british canadian australian hindi russian italian"))
        {
            // Set never yields empty strings, so w[0] always exists. Each value is its key with
            // the first letter uppercased, e.g. "monday" -> "Monday", "hindi" -> "Hindi".
            m[w] = char.ToUpperInvariant(w[0]) + w[1..];
        }
        return m;
    }

    // Wordiness and multi-word-phrase tables.
    public static readonly (string Wrong, string Right)[] Wordy =
    {
        ("in order to", "to"),
        ("due to the fact that", "because"),
        ("at this point in time", "now"),
        ("a large number of", "many"),
        ("in the event that", "if"),
        ("is able to", "can"),
        ("are able to", "can"),
        ("has the ability to", "can"),
        ("for the purpose of", "for"),
        ("with regard to", "about"),
        ("with regards to", "about"),
        ("in spite of the fact that", "although"),
        ("on a daily basis", "daily"),
        ("the majority of", "most"),
        ("in the near future", "soon"),
        ("at the present time", "now"),
        ("each and every", "every"),
        ("first and foremost", "first"),
        ("whether or not", "whether"),
        ("prior to", "before"),
        ("subsequent to", "after"),
        ("in close proximity to", "near"),
        ("a number of", "several"),
        ("very unique", "unique"),
        ("utilize", "use"),
        ("utilise", "use"),
        ("in the process of", ""),
        ("it is worth noting that", ""),
        ("needless to say", "")
    };

    /// <summary>
    /// Each Wrong string is lowercase, and some are single words such as "supposably" and
    /// "irregardless".
    /// </summary>
    public static readonly (string Wrong, string Right)[] Phrases =
    {
        ("for all intensive purposes", "for all intents and purposes"),
        ("could care less", "couldn't care less"),
        ("case and point", "case in point"),
        ("nip it in the butt", "nip it in the bud"),
        ("one in the same", "one and the same"),
        ("on accident", "by accident"),
        ("supposably", "supposedly"),
        ("irregardless", "regardless"),
        ("should of", "should have")
    };

    // Acronyms read with a leading vowel sound ("an") and with a leading consonant sound ("a").
    public static readonly HashSet<string> VowelAcronyms = new() {
        "FBI", "MBA", "SQL", "HTML", "HR", "MRI", "LLC", "NBA", "NFL", "SMS", "SUV",
        "MP3", "NDA", "FAQ", "LCD", "LED", "MSc", "MD", "RSVP", "SOS", "XML",
        "ETA", "ATM", "IRS", "NGO", "API", "SEO", "ROI", "EU"
    };

    /// <summary>
    /// Like VowelAcronyms, this set uses the default case-sensitive comparer with mixed-case
    /// entries ("PhD", "MSc"). Lookups must therefore keep the original casing, unlike the
    /// lowercase Set lists.
    /// </summary>
    public static readonly HashSet<string> ConsAcronyms = new() {
        "UFO", "UN", "USA", "UK", "UI", "UX", "URL", "USB", "UAE", "CEO",
        "CFO", "PDF", "CSS", "GPS", "TV", "PC", "DVD", "VIP", "PhD", "PR", "KPI",
        "CRM", "B2B", "VPN"
    };
}

/// <summary>
/// Mutable record of one finding. Every string property defaults to "" and Alternatives to an empty
/// list, so a new Issue has no null members until a caller assigns one.
/// </summary>
public sealed class Issue
{
    /// <summary>
    /// ToString prints the span as [Start,End), the half-open form in which End is one past the
    /// last character.
    /// </summary>
    public int Start { get; set; }
    public int End { get; set; }
    public string Rule { get; set; } = "";
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Replacement { get; set; } = "";
    public string Original { get; set; } = "";
    public List<string> Alternatives { get; set; } = new();
    public (string Wrong, string Right) Example { get; set; } = ("", "");
    public string CtxBefore { get; set; } = "";
    public string CtxAfter { get; set; } = "";

    /// <summary>
    /// Leaves every property at its default; the public setters let callers fill them in
    /// afterwards, e.g. with an object initializer.
    /// </summary>
    public Issue() { }

    /// <summary>
    /// Only start through replacement are required; original, alternatives and example are
    /// optional.
    /// </summary>
    public Issue(int start, int end, string rule, string category, string title,
                 string message, string replacement, string original = "",
                 List<string>? alternatives = null,
                 (string, string) example = default)
    {
        Start = start;
        End = end;
        Rule = rule;
        Category = category;
        Title = title;
        Message = message;
        Replacement = replacement;
        Original = original;
        // A null alternatives argument becomes a fresh empty list. A list that is passed in is
        // stored by reference, so the caller and this Issue share it.
        Alternatives = alternatives ?? new List<string>();
        // An omitted example is default, i.e. (null, null), and each part becomes "", matching the
        // property's own default ("", "").
        Example = (example.Item1 ?? "", example.Item2 ?? "");
    }

    /// <summary>
    /// e.g. Rule "repeat", Start 5, End 10, Original "is is" and Replacement "is" give: repeat
    /// [5,10) 'is is' -&gt; 'is'.
    /// </summary>
    public override string ToString() => $"{Rule} [{Start},{End}) '{Original}' -> '{Replacement}'";
}
