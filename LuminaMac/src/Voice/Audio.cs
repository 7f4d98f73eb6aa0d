using System.Runtime.InteropServices;
using PortAudioSharp;

namespace Lumina.Mac.Voice;

/// <summary>
/// Microphone capture via PortAudio at 16 kHz mono, 16-bit. The recorder's own output is the whole
/// clip, wrapped as WAV when recording stops. Levels come off the same callback. The microphone can
/// be picked by name.
/// </summary>
public sealed class MacVoiceRecorder : IDisposable
{
    public const int SampleRate = 16000;
    public static readonly TimeSpan MaxLength = TimeSpan.FromSeconds(120);

    private static bool initialized;
    private PortAudioSharp.Stream? stream;
    private MemoryStream? pcm;
    private DateTime started;

    public bool Recording { get; private set; }
    public TimeSpan Elapsed => Recording ? DateTime.UtcNow - started : TimeSpan.Zero;
    public event Action<float>? Level;
    public event Action? LimitReached;

    private static void Init()
    {
        if (initialized) return;
        PortAudio.Initialize();
        initialized = true;
    }

    // A machine with the library but no microphone throws PortAudioException rather than
    // DllNotFoundException, so both count as "no microphone".
    public static bool HasMicrophone
    {
        get
        {
            try { Init(); return PortAudio.DefaultInputDevice != -1; }
            catch (Exception e) when (e is DllNotFoundException or PortAudioException) { return false; }
        }
    }

    public static List<string> Devices()
    {
        try
        {
            Init();
            return Enumerable.Range(0, PortAudio.DeviceCount).Select(PortAudio.GetDeviceInfo)
                .Where(d => d.maxInputChannels > 0).Select(d => d.name).ToList();
        }
        catch (Exception e) when (e is DllNotFoundException or PortAudioException) { return new List<string>(); }
    }

    /// Index of the named microphone, or the default input when it isn't there — an unplugged mic
    /// falls back rather than refusing to record.
    private static int DeviceIndex(string name)
    {
        if (!string.IsNullOrEmpty(name))
            for (int i = 0; i < PortAudio.DeviceCount; i++)
            {
                var d = PortAudio.GetDeviceInfo(i);
                if (d.maxInputChannels > 0 && d.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
            }
        // Returns -1 when there is no default input, and Start treats that as no microphone.
        return PortAudio.DefaultInputDevice;
    }

    public void Start(string microphone = "")
    {
        if (Recording) return;
        Init();
        var device = DeviceIndex(microphone);
        if (device == -1) throw new InvalidOperationException("No microphone found.");
        var info = PortAudio.GetDeviceInfo(device);
        var input = new StreamParameters
        {
            device = device,
            channelCount = 1,
            sampleFormat = SampleFormat.Int16,
            suggestedLatency = info.defaultLowInputLatency,
            hostApiSpecificStreamInfo = IntPtr.Zero,
        };
        pcm = new MemoryStream();
        // The 800-frame buffer sets the Level update rate at 20 per second.
        stream = new PortAudioSharp.Stream(input, null, SampleRate, 800, StreamFlags.ClipOff, OnAudio, null);
        started = DateTime.UtcNow;
        Recording = true;
        stream.Start();
    }

    private StreamCallbackResult OnAudio(nint input, nint output, uint frames,
        ref StreamCallbackTimeInfo time, StreamCallbackFlags flags, nint user)
    {
        // Takes a local copy because Stop clears pcm from another thread. A callback still in
        // flight then writes to the old stream or skips.
        var bytes = pcm;
        if (bytes == null || input == IntPtr.Zero) return StreamCallbackResult.Continue;
        // Each frame is one 16-bit mono sample, so the byte count is frames * 2. With 800 frames
        // per buffer at 16 kHz this is 1600 bytes, which is 50 ms of audio.
        var buffer = new byte[(int)frames * 2];
        Marshal.Copy(input, buffer, 0, buffer.Length);
        bytes.Write(buffer, 0, buffer.Length);
        float peak = 0f;
        for (int i = 0; i + 1 < buffer.Length; i += 2)
            peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(buffer, i) / 32768f));
        Level?.Invoke(peak);
        // This fires on every callback once the limit is passed. Capture doesn't stop here; the
        // listener has to call Stop.
        if (Elapsed >= MaxLength) LimitReached?.Invoke();
        return StreamCallbackResult.Continue;
    }

    /// Stop capturing and return the finished clip as WAV, or null when there is nothing to keep
    /// (empty or just a press-and-release).
    public byte[]? Stop(bool keep = true)
    {
        if (!Recording) return null;
        Recording = false;
        // The hold time is taken before the stream is torn down, so a slow Stop on the device
        // doesn't stretch a short press past the 400 ms cutoff.
        var heldFor = DateTime.UtcNow - started;   // computed before Elapsed stops ticking on Recording=false
        try { stream?.Stop(); } catch (PortAudioException) { }
        try { stream?.Dispose(); } catch (PortAudioException) { }
        stream = null;
        var raw = pcm?.ToArray();
        pcm = null;
        // A press shorter than 400 ms, which is 6400 samples at 16 kHz, counts as accidental and
        // yields null even when keep is true.
        if (!keep || raw == null || heldFor < TimeSpan.FromMilliseconds(400)) return null;
        return Wav.FromPcm16(raw, SampleRate);
    }

    public void Dispose() => Stop(keep: false);
}

/// Wraps 16-bit mono PCM in a minimal WAV header.
internal static class Wav
{
    public static byte[] FromPcm16(byte[] pcm, int sampleRate)
    {
        using var stream = new MemoryStream(44 + pcm.Length);
        using var w = new BinaryWriter(stream);
        // The RIFF size counts everything after this field: 36 header bytes plus the data. For
        // example, 32000 bytes of PCM gives 32036.
        w.Write("RIFF"u8); w.Write(36 + pcm.Length);
        w.Write("WAVE"u8); w.Write("fmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1);   // PCM, mono
        // The byte rate is sampleRate * 2 because this is mono 16-bit audio, so 16000 Hz gives
        // 32000 bytes per second.
        w.Write(sampleRate); w.Write(sampleRate * 2);        // rate, byte rate
        w.Write((short)2); w.Write((short)16);               // block align, bits
        w.Write("data"u8); w.Write(pcm.Length);
        w.Write(pcm);
        w.Flush();
        return stream.ToArray();
    }
}
