using Lumina.Core;
using Lumina.Mac.Native;

namespace Lumina.Mac;

/// <summary>Where the user is typing now, and whether Lumina may help there.</summary>
public sealed record FocusContext(string Name, string BundleId, int Pid, string Title, string Url,
    string FieldRole, bool Secure, bool Allowed, string Reason);

/// <summary>
/// Reads the frontmost app, its window and the focused field, and applies the Apps &amp; Sites rules.
/// </summary>
public sealed class ContextWatcher(Settings s)
{
    /// <summary>Set while the Playground page is showing: Lumina's own windows are off otherwise.</summary>
    public bool AllowSelf { get; set; }

    public FocusContext Cur
    {
        get
        {
            var (name, bundle, pid) = Workspace.FrontApp();
            return Judge(name, bundle, pid, Workspace.FrontWindowTitle(), "", Field.Role(), Field.IsSecure());
        }
    }

    public FocusContext Judge(string name, string bundle, int pid, string title, string url, string role, bool secure)
    {
        string reason =
            pid == Environment.ProcessId && !AllowSelf ? "Lumina's own windows"
            : !s.Enabled ? "Lumina is off"
            : s.ExcludedApps.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase) || a.Equals(bundle, StringComparison.OrdinalIgnoreCase)) ? "excluded in Apps & Sites"
            : s.ExcludedSites.Any(x => x.Length > 0 && (url.Contains(x, StringComparison.OrdinalIgnoreCase) || title.Contains(x, StringComparison.OrdinalIgnoreCase))) ? "excluded site"
            : s.IgnorePrivateWindows && s.TitleKeywords.Any(k => k.Length > 0 && title.Contains(k, StringComparison.OrdinalIgnoreCase)) ? "private or sign-in window"
            : s.IgnorePasswordFields && (secure || role == "password") ? "password field"
            : s.SkipShortFields && role is "search" or "address" or "recipient" ? "search or address field"
            : "";
        return new FocusContext(name, bundle, pid, title, url, role, secure, reason.Length == 0, reason);
    }
}
