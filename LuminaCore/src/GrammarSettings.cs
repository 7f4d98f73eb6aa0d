namespace Lumina.Core;

/// <summary>Slice of settings the grammar engine reads.</summary>
public interface IGrammarSettings
{
    /// <summary>Per-category flags, keyed by category name.</summary>
    IReadOnlyDictionary<string, bool> GrammarCategories { get; }
}

/// <summary>Per-rule-ID suppression check.</summary>
public interface IGrammarStore
{
    /// <summary>True when this suggestion is suppressed.</summary>
    bool IsGrammarIgnored(string ruleId, string text);
}
