// Stand-in for NSWorkspace / NSRunningApplication: web links go to xdg-open where there is one,
// anything else (System Settings panes) is printed. The frontmost app is Lumina itself whenever
// one of its windows is active, since no other app can be seen from here.
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Lumina.Mac.Native;

public static class Workspace
{
    public static void Open(string url)
    {
        if (url.StartsWith("http") && File.Exists("/usr/bin/xdg-open"))
            try { Process.Start("/usr/bin/xdg-open", url)?.Dispose(); return; } catch (System.ComponentModel.Win32Exception) { }
        Console.WriteLine("open " + url);
    }

    /// <summary>Brings Lumina to the front; its windows activate themselves here.</summary>
    public static void ActivateSelf() { }

    [DllImport("libX11.so.6")] static extern nint XOpenDisplay(nint name);
    [DllImport("libX11.so.6")] static extern int XRaiseWindow(nint display, nint window);
    [DllImport("libX11.so.6")] static extern int XSetInputFocus(nint display, nint window, int revertTo, nint time);
    [DllImport("libX11.so.6")] static extern int XFlush(nint display);
    static nint display;

    /// <summary>Brings a window to the front without activating it (orderFrontRegardless): on X11,
    /// which keeps a window where it was created unless a window manager restacks it, it is raised.</summary>
    public static void OrderFront(Window w) => X11(w, XRaiseWindow);

    /// <summary>Gives a clicked window the keyboard, as a desktop does on a click; without a window
    /// manager the keyboard would otherwise follow the pointer onto the floating overlays.</summary>
    public static void Focus(Window w) => X11(w, (d, h) => XSetInputFocus(d, h, 2, 0));

    static void X11(Window w, Func<nint, nint, int> call)
    {
        if (!OperatingSystem.IsLinux() || w.TryGetPlatformHandle() is not { } h) return;
        try
        {
            if (display == 0) display = XOpenDisplay(0);
            if (display != 0) { call(display, h.Handle); XFlush(display); }
        }
        catch (DllNotFoundException) { }
    }

    /// <summary>The window that last took a key or a click; set by the keyboard tap.</summary>
    internal static Window? TypingIn;

    /// <summary>The active window of this app: the one that has the keyboard, or the one typed in
    /// last (without a window manager no window reports itself active). A click on a floating
    /// overlay, which never takes focus, keeps the window being typed in.</summary>
    public static Window? ActiveWindow()
    {
        var w = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?
            .Windows.FirstOrDefault(w => w.IsActive && w.Focusable);
        return w ?? (TypingIn is { IsVisible: true } t ? t : null);
    }

    /// <summary>The frontmost app: its name, bundle id and process id ("" and 0 when unknown).</summary>
    public static (string Name, string BundleId, int Pid) FrontApp() =>
        ActiveWindow() is null ? ("", "", 0) : ("Lumina", "app.lumina.mac", Environment.ProcessId);

    /// <summary>The title of the frontmost window.</summary>
    public static string FrontWindowTitle() => ActiveWindow()?.Title ?? "";
}
