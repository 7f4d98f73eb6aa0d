// Stand-in for the macOS Keychain: the account token is kept in a file under Paths.UserDir()
// that only the user may read.
using Lumina.Core;

namespace Lumina.Mac.Native;

public static class Keychain
{
    static string FilePath => Path.Combine(Paths.UserDir(), "token");

    public static string? Load() => File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;

    /// <summary>Stores the token; null deletes it.</summary>
    public static void Save(string? value)
    {
        if (value is null) { File.Delete(FilePath); return; }
        File.WriteAllText(FilePath, "");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(FilePath, value);
    }
}
