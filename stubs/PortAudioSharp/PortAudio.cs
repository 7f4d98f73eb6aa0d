// Stand-in for the PortAudioSharp2 binding (PortAudio.Initialize, the device queries and
// DeviceInfo). There is no sound hardware here: the only input device is a "microphone" that
// plays the 16-bit mono 16 kHz WAV file named by the LUMINA_MIC_WAV environment variable. While
// the variable names an existing file there is one device (index 0, the default input); without
// it, or when the file is missing, DeviceCount is 0 and DefaultInputDevice is -1. The variable is
// read on every query, so a process may point it at another file (or unset it) between calls.
namespace PortAudioSharp;

public static class PortAudio
{
    /// The environment variable naming the WAV file the stand-in microphone plays.
    public const string MicWavVariable = "LUMINA_MIC_WAV";

    private static volatile bool initialized;

    /// Like the real call, required before any other; calling it again is harmless.
    public static void Initialize() => initialized = true;

    public static int DeviceCount
    {
        get { EnsureInitialized(); return MicFile() == null ? 0 : 1; }
    }

    /// Index of the default input device, or -1 when there is none.
    public static int DefaultInputDevice
    {
        get { EnsureInitialized(); return MicFile() == null ? -1 : 0; }
    }

    public static DeviceInfo GetDeviceInfo(int device)
    {
        EnsureInitialized();
        var file = MicFile();
        if (file == null || device != 0) throw new PortAudioException($"Invalid device index {device}.");
        return new DeviceInfo
        {
            name = $"Lumina test microphone ({Path.GetFileName(file)})",
            maxInputChannels = 1,
            defaultLowInputLatency = 0.01,
        };
    }

    /// The WAV file the microphone plays, or null when there is no microphone.
    internal static string? MicFile()
    {
        var path = Environment.GetEnvironmentVariable(MicWavVariable);
        return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : Path.GetFullPath(path);
    }

    internal static void EnsureInitialized()
    {
        if (!initialized) throw new PortAudioException("PortAudio not initialized: call PortAudio.Initialize() first.");
    }
}

/// What the stand-in reports about a device.
public struct DeviceInfo
{
    public string name;
    public int maxInputChannels;
    /// Seconds.
    public double defaultLowInputLatency;
}

public class PortAudioException : Exception
{
    public PortAudioException(string message) : base(message) { }
}
