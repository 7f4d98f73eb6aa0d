/*
 * Holds one correction rule as a mutable record: its original and corrected text, its source
 * (default "user"), an enabled flag, three usage counters and a creation value.
 */
namespace Lumina.Core;

/// <summary>A correction rule with its usage counters.</summary>
public sealed class Rule
{
    public string Original { get; set; } = "";
    public string Corrected { get; set; } = "";
    public string Source { get; set; } = "user";
    public bool Enabled { get; set; } = true;
    public int Applied { get; set; }
    public int Kept { get; set; }
    public int Rejected { get; set; }
    public double Created { get; set; }
    public Rule() { }
    /// <summary>
    /// Counters start at zero and Enabled stays true; created defaults to 0 when omitted.
    /// </summary>
    public Rule(string original, string corrected, string source, double created = 0)
    { Original = original; Corrected = corrected; Source = source; Created = created; }
    public override string ToString() =>
        $"Rule(original='{Original}', corrected='{Corrected}', source='{Source}', applied={Applied}, kept={Kept}, " +
        $"rejected={Rejected}, enabled={Enabled})";
}
