// Stand-in for NSPasteboard: the desktop clipboard through Avalonia.
using Avalonia.Input.Platform;

namespace Lumina.Mac.Native;

public static class Pasteboard
{
    public static void SetText(string text) => _ = Workspace.ActiveWindow()?.Clipboard?.SetTextAsync(text);
}
