// Stand-in for the PortAudioSharp2 binding: the stream parameters and the format and flag enums.
// The stand-in microphone delivers only 16-bit samples on one channel, so Int16 is the only
// sample format; ClipOff is accepted and has nothing to do (no output is ever clipped).
namespace PortAudioSharp;

public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    /// Seconds; the stand-in accepts any value and delivers each buffer as soon as its time is up.
    public double suggestedLatency;
    public IntPtr hostApiSpecificStreamInfo;
}

public enum SampleFormat
{
    Int16 = 1,
}

[Flags]
public enum StreamFlags
{
    ClipOff = 1,
}
