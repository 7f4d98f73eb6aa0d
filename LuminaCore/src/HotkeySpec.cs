namespace Lumina.Core;

/// <summary>
/// Parses cross-platform hotkey spec strings such as "ctrl+shift+space" or
/// "ctrl+=" into a canonical (mods, key) pair. Tokens are matched case-
/// insensitively and spaces are ignored. "+" separates the key from
/// modifiers; the empty key means "off". Pure - no registration here.
/// </summary>
public static class HotkeySpec
{
    /// <summary>
    /// This fixes both which tokens count as modifiers and the order they are emitted in, so
    /// "shift+ctrl+a" and "ctrl+shift+a" parse to the same result.
    /// </summary>
    private static readonly string[] ModOrder = { "ctrl", "alt", "shift", "cmd" };

    /// <summary>
    /// Aliases are looked up after lowercasing, so their keys must be lowercase. The arrow
    /// characters are matched as single tokens.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new()
    {
        ["control"] = "ctrl",
        ["option"] = "alt", ["opt"] = "alt",
        ["command"] = "cmd", ["meta"] = "cmd", ["win"] = "cmd", ["super"] = "cmd",
        ["escape"] = "esc", ["return"] = "enter", ["del"] = "delete",
        ["ins"] = "insert", ["pgup"] = "pageup", ["pgdn"] = "pagedown",
        ["→"] = "right", ["←"] = "left", ["↑"] = "up", ["↓"] = "down",
    };

    /// <summary>
    /// Returns (Mods, Key) with Mods in the fixed order ctrl+alt+shift+cmd.
    /// The key is lowercase; empty means off.
    /// </summary>
    public static (string Mods, string Key) Parse(string? spec)
    {
        // Lowercasing and stripping spaces first makes "Ctrl + Shift + A" identical to
        // "ctrl+shift+a". Null input behaves like "" and gives ("", "").
        string s = (spec ?? "").ToLowerInvariant().Replace(" ", "");
        // "+" as the final token (e.g. "ctrl++") is read as the "=" key, not a separator.
        string[] parts = s.EndsWith("++") ? [.. s[..^2].Split('+', StringSplitOptions.RemoveEmptyEntries), "="]
                                          : s.Split('+', StringSplitOptions.RemoveEmptyEntries);
        var mods = new HashSet<string>();
        string key = "";
        foreach (string raw in parts)
        {
            // Tokens with no alias pass through unchanged, so unknown names reach the key slot as
            // they are.
            string t = Aliases.GetValueOrDefault(raw, raw);
            // Repeated modifiers collapse in the set. When several non-modifier tokens appear, the
            // last one wins, so "a+b" gives key "b".
            if (Array.IndexOf(ModOrder, t) >= 0) mods.Add(t);
            else key = t;
        }
        // Mods are emitted in ModOrder rather than input order. A spec of only modifiers, such as
        // "ctrl+", gives an empty key, which means off.
        return (string.Join("+", ModOrder.Where(mods.Contains)), key);
    }

    private static readonly Dictionary<string, string> MacKeyGlyphs = new()
    {
        ["tab"] = "⇥", ["space"] = "Space", ["enter"] = "↩", ["esc"] = "Esc",
        ["backspace"] = "⌫", ["delete"] = "⌦", ["up"] = "↑", ["down"] = "↓",
        ["left"] = "←", ["right"] = "→", ["home"] = "↖", ["end"] = "↘",
        ["pageup"] = "⇞", ["pagedown"] = "⇟",
    };

    private static readonly Dictionary<string, string> MacModGlyphs = new()
    {
        ["ctrl"] = "⌃", ["alt"] = "⌥", ["shift"] = "⇧", ["cmd"] = "⌘",
    };

    /// <summary>The Mac/menu rendering of a spec, e.g. "cmd+shift+l" -> "⌘⇧L".</summary>
    public static string FormatMac(string? spec)
    {
        var (mods, key) = Parse(spec);
        // With no key there is nothing to show, even if modifiers were given.
        if (key.Length == 0) return "";
        // Parse emits only names from ModOrder, so every token has a glyph and the indexer cannot
        // throw. For example, "ctrl+alt" becomes "⌃⌥".
        string m = string.Concat(mods.Split('+',
            StringSplitOptions.RemoveEmptyEntries).Select(x => MacModGlyphs[x]));
        // "tab" is checked before the glyph table, so it renders as the word "Tab". Other keys
        // without a glyph are uppercased, so "ctrl+alt+f5" gives "⌃⌥F5" and "ctrl+=" gives "⌃=".
        string k = key == "tab" ? "Tab"
            : MacKeyGlyphs.TryGetValue(key, out string? g) ? g
            : key.Length > 1 && key[0] == 'f' && int.TryParse(key[1..], out _) ? key.ToUpperInvariant()
            : key.ToUpperInvariant();
        return m + k;
    }
}
