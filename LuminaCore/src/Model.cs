namespace Lumina.Core;

/// <summary>Everything the overlay needs, as a plain immutable record —
/// renderers read it, nothing on the record back-references the engine.</summary>
public sealed record FixOffer(int AbsStart, string Original, string Replacement, string Color);

public sealed class View {
    public View(string mode, List<string> items, int sel = 0, string prefix = "",
                FixOffer fix = null) {
        Mode = mode; Items = items; Sel = sel; Prefix = prefix; Fix = fix;
    }
    public string Mode { get; }
    public List<string> Items { get; }
    /// <summary>
    /// Sel has the only setter, so selection moves in place while the rest stays fixed.
    /// </summary>
    public int Sel { get; set; }
    /// <summary>The word being completed.</summary>
    public string Prefix { get; }
    public FixOffer Fix { get; }
    /// <summary>
    /// Items is copied so a caller can reorder the list without touching this view, while Fix, an
    /// immutable record, stays shared.
    /// </summary>
    public View Copy() => new View(Mode, Items.ToList(), Sel, Prefix, Fix);
}
