namespace Lumina.Core;

/// <summary>Path helpers for a portable build: data ships beside the exe;
/// writable state lives in the per-user dir.</summary>
public static class Paths
{
    /// <summary>Read-only data folder shipped beside the executable.</summary>
    public static string DataDir => Path.Combine(AppContext.BaseDirectory, "Data");

    /// <summary>Writable per-user dir for settings and the learned store.
    /// Windows: %APPDATA%\Lumina; macOS: ~/Library/Application Support/Lumina;
    /// elsewhere: ~/Lumina unless APPDATA is set.</summary>
    public static string UserDir()
    {
        var dir = Path.Combine(UserBaseDir(), "Lumina");
        // Creates the folder on every call, so SettingsPath and DbPath never hand out a path whose
        // directory is missing; CreateDirectory does nothing when it already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The base is checked in order: macOS first, then APPDATA, then the home folder.
    /// </summary>
    private static string UserBaseDir()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // AppKit apps expect ~/Library/Application Support on macOS.
        if (OperatingSystem.IsMacOS())
            return Path.Combine(home, "Library", "Application Support");
        // APPDATA (AppData\Roaming on Windows) when set, otherwise the home folder.
        var appData = Environment.GetEnvironmentVariable("APPDATA");
        // An empty APPDATA counts as unset, so the home folder is used instead of a relative path.
        return string.IsNullOrEmpty(appData) ? home : appData;
    }

    public static string SettingsPath() => Path.Combine(UserDir(), "settings.json");
    public static string DbPath() => Path.Combine(UserDir(), "memory.db");
}
