using Avalonia;

namespace Lumina.Mac;

public static class Program
{
    /// <summary>A menu-bar app: closing the settings or onboarding window leaves it running in the
    /// tray; only the tray's Quit shuts it down.</summary>
    [STAThread]
    public static int Main(string[] args) => AppBuilder.Configure<App>().UsePlatformDetect()
        .StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
}
