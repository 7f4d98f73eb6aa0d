// Stand-in for the accessibility API's focused element (AXFocusedUIElement) and for typing by
// posted key events: it reads and edits the focused text box of Lumina's own active window.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.VisualTree;

namespace Lumina.Mac.Native;

public static class Field
{
    static TextBox? Box => Workspace.ActiveWindow()?.FocusManager?.GetFocusedElement() as TextBox;

    /// <summary>A password box or secure entry.</summary>
    public static bool IsSecure() => Box is { PasswordChar: not '\0' };

    /// <summary>"search", "address" or "recipient" for a field marked so by its classes, "text" for
    /// any other text box, "" with no text box focused.</summary>
    public static string Role() =>
        Box is not { } b ? "" : new[] { "search", "address", "recipient" }.FirstOrDefault(b.Classes.Contains) ?? "text";

    /// <summary>The bottom-left of the caret on screen, or null with no text box focused.</summary>
    public static PixelPoint? Caret()
    {
        if (Box is not { } b || b.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault() is not { } p) return null;
        var r = p.TextLayout.HitTestTextPosition(Math.Min(b.CaretIndex, b.Text?.Length ?? 0));
        return p.PointToScreen(r.BottomLeft);
    }

    public static string SelectedText() => Box?.SelectedText ?? "";

    /// <summary>Puts text in place of the selection, leaving the caret after it.</summary>
    public static void ReplaceSelection(string text) => ReplaceSelection(text, false);

    /// <summary>Puts text in place of the selection, leaving the caret after it, or with
    /// <paramref name="select"/> the new text selected (on macOS: AXSelectedText, then
    /// AXSelectedTextRange over what was put there).</summary>
    public static void ReplaceSelection(string text, bool select)
    {
        if (Box is not { } b) return;
        int start = Math.Min(b.SelectionStart, b.SelectionEnd), end = Math.Max(b.SelectionStart, b.SelectionEnd);
        b.Text = (b.Text ?? "")[..start] + text + (b.Text ?? "")[end..];
        b.SelectionStart = b.SelectionEnd = b.CaretIndex = start + text.Length;
        if (select) b.SelectionStart = start;
    }

    /// <summary>Deletes <paramref name="backspaces"/> characters before the caret, then types text there.</summary>
    public static void Type(int backspaces, string text)
    {
        if (Box is not { } b) return;
        var s = b.Text ?? "";
        int caret = Math.Min(b.CaretIndex, s.Length), from = Math.Max(0, caret - backspaces);
        b.Text = s[..from] + text + s[caret..];
        b.SelectionStart = b.SelectionEnd = b.CaretIndex = from + text.Length;
    }
}
