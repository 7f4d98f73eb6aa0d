namespace Lumina.Core;

/// <summary>A learned word's usage count, last-use time and pinned flag.</summary>
public sealed class WordEntry
{
    /// <summary>
    /// Every field is supplied by the caller; there are no defaults.
    /// </summary>
    public WordEntry(int count, double lastUsed, bool pinned)
    {
        Count = count;
        LastUsed = lastUsed;
        Pinned = pinned;
    }

    public int Count { get; set; }
    public double LastUsed { get; set; }
    public bool Pinned { get; set; }
}
