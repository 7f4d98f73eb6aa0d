namespace Lumina.Core;

/// <summary>What every keystroke hook returns: how many glyphs to remove,
/// what to type in their place, and the boundary char to flush behind —
/// together with whether the key is consumed by the engine.</summary>
public sealed class Edit {
    /// <summary>
    /// Every part defaults to a no-op, so a hook that returns a bare Edit erases nothing and types
    /// nothing.
    /// </summary>
    public Edit(int backspaces = 0, string text = "", string trailing = "") {
        Backspaces = backspaces; Text = text; Trailing = trailing;
    }
    public int Backspaces { get; set; }
    public string Text    { get; set; }
    public string Trailing { get; set; }
}

public sealed class Outcome {
    /// <summary>
    /// When true, the engine consumes the key and it never reaches the focused text.
    /// </summary>
    public bool Swallow { get; set; }
    public Edit Edit    { get; set; }
    /// <summary>False if this key neither mutated nor confirmed anything.</summary>
    public bool Changed { get; set; }
}
