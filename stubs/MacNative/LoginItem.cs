// Stand-in for SMAppService's login item: a flag file under Paths.UserDir().
using Lumina.Core;

namespace Lumina.Mac.Native;

public static class LoginItem
{
    static string FlagPath => Path.Combine(Paths.UserDir(), "open-at-login");

    public static bool Enabled => File.Exists(FlagPath);

    public static void Set(bool on)
    {
        if (on) File.WriteAllText(FlagPath, "");
        else File.Delete(FlagPath);
    }
}
