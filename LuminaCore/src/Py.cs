namespace Lumina.Core;

/// <summary>
/// The Python-semantics text predicates the engine relies on.
/// </summary>
public static class Py
{
    /// <summary>
    /// Empty strings are not alphabetic.
    /// </summary>
    public static bool IsAlpha(string t) => t.Length > 0 && t.All(char.IsLetter);
    /// <summary>
    /// Needs at least one letter; non-letters are ignored, so "A1" counts as upper.
    /// </summary>
    public static bool IsUpper(string t) => t.Any(char.IsLetter) && !t.Any(char.IsLower);
    public static bool IsLower(string t) => t.Any(char.IsLetter) && !t.Any(char.IsUpper);
}
