// Stand-in for the macOS keyboard event tap (CGEventTap): every key pressed, released or typed in
// one of Lumina's own windows reaches the handler before the focused control, and a key the
// handler swallows never reaches the control.
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Lumina.Mac.Native;

/// <summary>One keyboard event: Kind is "down", "up", "text" or "click" (a mouse press); Key and Mods are spelled the way
/// HotkeySpec spells them; Text is the typed text of a "text" event.</summary>
public sealed record KeyEvent(string Kind, string Key, string Mods, string Text = "");

public static class KeyTap
{
    static Func<KeyEvent, bool>? handler;
    static bool hooked;

    /// <summary>Starts delivering events; the handler returns true to swallow one.</summary>
    public static void Start(Func<KeyEvent, bool> onEvent)
    {
        handler = onEvent;
        if (hooked) return;
        hooked = true;
        InputElement.KeyDownEvent.AddClassHandler<Window>((w, e) => e.Handled |= Send(w, new KeyEvent("down", Name(e.Key), Mods(e.KeyModifiers & ~Own(e.Key)))), RoutingStrategies.Tunnel);
        InputElement.KeyUpEvent.AddClassHandler<Window>((w, e) => e.Handled |= Send(w, new KeyEvent("up", Name(e.Key), Mods(e.KeyModifiers & ~Own(e.Key)))), RoutingStrategies.Tunnel);
        // A click moves the caret; clicks on the floating overlays, which never take focus, do not.
        InputElement.PointerPressedEvent.AddClassHandler<Window>((w, _) =>
        {
            if (!w.ShowActivated) return;
            Workspace.Focus(w);
            Send(w, new KeyEvent("click", "", ""));
        }, RoutingStrategies.Tunnel);
        InputElement.TextInputEvent.AddClassHandler<Window>((w, e) => e.Handled |= Send(w, new KeyEvent("text", "", "", e.Text ?? "")), RoutingStrategies.Tunnel);
    }

    public static void Stop() => handler = null;

    static bool Send(Window w, KeyEvent e)
    {
        Workspace.TypingIn = w;
        return handler?.Invoke(e) == true;
    }

    /// <summary>A modifier key's own flag, which the real tap does not count among the modifiers held
    /// with it: Right Alt alone is "altgr", not "alt" + "altgr".</summary>
    static KeyModifiers Own(Key k) => k switch
    {
        Key.LeftCtrl or Key.RightCtrl => KeyModifiers.Control, Key.LeftAlt or Key.RightAlt => KeyModifiers.Alt,
        Key.LeftShift or Key.RightShift => KeyModifiers.Shift, Key.LWin or Key.RWin => KeyModifiers.Meta, _ => KeyModifiers.None,
    };

    static string Mods(KeyModifiers m) => string.Join("+", new[]
    {
        m.HasFlag(KeyModifiers.Control) ? "ctrl" : "", m.HasFlag(KeyModifiers.Alt) ? "alt" : "",
        m.HasFlag(KeyModifiers.Shift) ? "shift" : "", m.HasFlag(KeyModifiers.Meta) ? "cmd" : "",
    }.Where(x => x.Length > 0));

    static string Name(Key k) => k switch
    {
        >= Key.A and <= Key.Z => ((char)('a' + (k - Key.A))).ToString(),
        >= Key.D0 and <= Key.D9 => ((char)('0' + (k - Key.D0))).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (k - Key.NumPad0))).ToString(),
        >= Key.F1 and <= Key.F24 => "f" + (k - Key.F1 + 1),
        Key.Tab => "tab", Key.Space => "space", Key.Enter => "enter", Key.Back => "backspace",
        Key.Escape => "esc", Key.Delete => "delete", Key.Insert => "insert",
        Key.Up => "up", Key.Down => "down", Key.Left => "left", Key.Right => "right",
        Key.Home => "home", Key.End => "end", Key.PageUp => "pageup", Key.PageDown => "pagedown",
        Key.LeftCtrl or Key.RightCtrl => "ctrl", Key.LeftAlt => "alt", Key.RightAlt => "altgr",
        Key.LeftShift or Key.RightShift => "shift", Key.LWin or Key.RWin => "cmd",
        Key.OemPlus => "=", Key.OemMinus => "-", Key.OemComma => ",", Key.OemPeriod => ".",
        _ => k.ToString().ToLowerInvariant(),
    };
}
