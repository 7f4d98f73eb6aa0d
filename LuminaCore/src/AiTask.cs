namespace Lumina.Core;

/// <summary>The kinds of AI writing tasks.</summary>
public enum AiTask
{
    Continue,
    Fix,
    Improve,
    Shorten,
    Summarize,
    Formal,
    Friendly,
}
