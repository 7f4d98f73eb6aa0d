namespace Lumina.Core;

/// <summary>Case probes modelled on Python's str.isupper/islower, using char.IsUpper/IsLower.
/// Returns false on the empty/caseless string, like Python.</summary>
internal static class StrCase
{
    public static bool IsUpper(string s)
    {
        var sawCased = false;
        foreach (var c in s)
        {
            // Any lowercase char settles the answer at once; caseless chars such as digits are
            // skipped and leave sawCased unchanged.
            if (char.IsLower(c)) return false;
            if (char.IsUpper(c)) sawCased = true;
        }
        // False unless at least one cased char was seen, so "123" and "" are not upper.
        return sawCased;
    }
    public static bool IsLower(string s)
    {
        var sawCased = false;
        foreach (var c in s)
        {
            if (char.IsUpper(c)) return false;
            if (char.IsLower(c)) sawCased = true;
        }
        // Same rule mirrored: "abc1" is lower, "1" is not.
        return sawCased;
    }
    /// <summary>
    /// Counts only chars below 128, so the empty string is ASCII; this differs from IsUpper and
    /// IsLower, which return false on empty.
    /// </summary>
    public static bool IsAscii(string s) => s.All(c => c < 128);
}
