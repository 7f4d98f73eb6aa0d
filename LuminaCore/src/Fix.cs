namespace Lumina.Core;

/// <summary>One confirmed correction, deferred: what to remove on commit,
/// what replaces it, and what boundary to put back behind.</summary>
public sealed record Fix(string Original, string Corrected, string Boundary, string Kind);

/// <summary>A committed correction together with the words that preceded it.</summary>
internal sealed record Commit(string Final, string Boundary, string Token,
                              string Prev1, string Prev2, bool SentenceStart, string Original);
