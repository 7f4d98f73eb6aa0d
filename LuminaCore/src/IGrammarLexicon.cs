namespace Lumina.Core;

/// <summary>The slice of the word lexicon the grammar engine needs.</summary>
public interface IGrammarLexicon
{
    /// <summary>Ready signal.</summary>
    bool IsReady { get; }
    /// <summary>Frequency-list membership.</summary>
    bool InFrequencyList(string lw);
    /// <summary>Known wordform.</summary>
    bool IsKnown(string lw);
    /// <summary>Clear foreign name / loanword.</summary>
    bool IsForeign(string lw);
    /// <summary>Ranked in-dictionary spelling candidates.</summary>
    IReadOnlyList<string> SuggestSpelling(string word, string? prev, int k);
}
