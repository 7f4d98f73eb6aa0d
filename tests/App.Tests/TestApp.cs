using Avalonia;
using Avalonia.Headless;
using Lumina.Mac;

[assembly: AvaloniaTestApplication(typeof(Lumina.Tests.TestApp))]

namespace Lumina.Tests;

/// <summary>The app under the headless platform. Its start-up returns early without a desktop
/// lifetime, so each test builds its own <see cref="MacController"/>.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Lumina.Mac.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A fresh per-user folder, so nothing touches the real home folder.</summary>
    public static string NewUserDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lumina-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("APPDATA", dir);
        return dir;
    }
}
