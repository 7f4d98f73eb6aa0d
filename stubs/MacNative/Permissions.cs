// Stand-in for the macOS privacy permissions (TCC): the stand-in keyboard tap always sees
// Lumina's own windows, and the microphone is authorized when the PortAudio stand-in has one.
using PortAudioSharp;

namespace Lumina.Mac.Native;

public static class Permissions
{
    public static bool Accessibility => true;
    public static bool InputMonitoring => true;

    public static string Microphone
    {
        get
        {
            PortAudio.Initialize();
            return PortAudio.DefaultInputDevice != -1 ? "authorized" : "not-determined";
        }
    }

    public static void RequestAccessibility() { }
    public static void RequestInputMonitoring() { }
}
