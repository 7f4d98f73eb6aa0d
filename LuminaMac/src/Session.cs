using Lumina.Core;

namespace Lumina.Mac;

/// What the panel shows: the issues, the text, its provenance. Mode is part of a session
/// so the same list serves typed and clipboard text.
public sealed class Session(string text, int offset, List<Issue> issues, string mode = "typed")
{
    /// <summary>
    /// Text and Issues are replaced together when a recheck finds new results.
    /// </summary>
    public string Text { get; set; } = text;
    /// <summary>
    /// Offset and Mode stay fixed for the session's lifetime.
    /// </summary>
    public int Offset { get; } = offset;
    public List<Issue> Issues { get; set; } = issues;
    public string Mode { get; } = mode;
}
