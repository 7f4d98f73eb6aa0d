namespace Lumina.Core;

/// <summary>Adapts a Store to the grammar engine's <see cref="IGrammarStore"/> port.</summary>
public sealed class StoreForGrammar : IGrammarStore
{
    /// <summary>
    /// Reads go straight to the store on every call, so ignore entries added later take effect at
    /// once.
    /// </summary>
    private Store store;
    public StoreForGrammar(Store store) => this.store = store;
    public bool IsGrammarIgnored(string ruleId, string text) => store.IsGrammarIgnored(ruleId, text);
}

/// <summary>Adapts a Settings instance to the grammar engine's <see cref="IGrammarSettings"/> port.</summary>
public sealed class SettingsForGrammar : IGrammarSettings
{
    private Settings settings;
    public SettingsForGrammar(Settings settings) => this.settings = settings;
    /// <summary>
    /// The live dictionary from Settings is returned, so category changes show up without
    /// rebuilding the adapter.
    /// </summary>
    public IReadOnlyDictionary<string, bool> GrammarCategories => settings.GrammarCategories;
}

/// <summary>
/// Adapts a Lexicon (spell) to the grammar engine's <see cref="IGrammarLexicon"/> port,
/// including IsForeign and SuggestSpelling.
/// </summary>
public sealed class LexiconForGrammar : IGrammarLexicon
{
    private Lexicon lex;
    public LexiconForGrammar(Lexicon lex) => this.lex = lex;

    /// <summary>
    /// Ready is an event that is set once the lexicon has loaded; lookups before then may miss
    /// words.
    /// </summary>
    public bool IsReady => lex.Ready.IsSet;
    /// <summary>
    /// Only the keys of the frequency table are consulted; the counts are ignored here.
    /// </summary>
    public bool InFrequencyList(string lw) => lex.Freq.ContainsKey(lw);
    public bool IsKnown(string lw) => lex.IsKnown(lw);
    public bool IsForeign(string lw) => lex.IsForeign(lw);
    public IReadOnlyList<string> SuggestSpelling(string word, string? prev, int k) => lex.SuggestSpelling(word, prev, k);
}
