// Stand-in for the PortAudioSharp2 binding's Stream and its callback types. An input stream on
// the stand-in microphone (see PortAudio.cs) runs a background thread that calls the callback at
// real-time pace: one buffer of framesPerBuffer frames each framesPerBuffer / sampleRate seconds
// (800 frames at 16 kHz: every 50 ms), holding the WAV file's samples from its start and then
// silence once the file has ended, until the stream is stopped. The callback's result is
// honoured: Continue asks for the next buffer, Complete and Abort end the calls (Stop and Dispose
// are still fine afterwards). Every Start plays the file from its beginning. Stop and Dispose wait
// for a callback in flight, except when called from the callback's own thread.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PortAudioSharp;

public enum StreamCallbackResult
{
    Continue = 0,
    Complete = 1,
    Abort = 2,
}

/// The stand-in never under- or overflows, so it always passes no flags.
[Flags]
public enum StreamCallbackFlags
{
}

/// The stand-in passes no timing information.
public struct StreamCallbackTimeInfo
{
}

public sealed class Stream : IDisposable
{
    /// Called on the stream's own thread with `frameCount` frames of input at `input` (unmanaged
    /// memory, valid for the call only). `output` is always zero: the stand-in has no output.
    public delegate StreamCallbackResult Callback(IntPtr input, IntPtr output, uint frameCount,
        ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, IntPtr userDataPtr);

    private readonly byte[] pcm;        // the file's 16-bit samples
    private readonly uint frames;
    private readonly double sampleRate;
    private readonly Callback callback;
    private readonly GCHandle userData;
    private readonly object gate = new();
    private Thread? thread;
    private ManualResetEventSlim? stopSignal;
    private bool disposed;

    public Stream(StreamParameters? inParams, StreamParameters? outParams, double sampleRate,
        uint framesPerBuffer, StreamFlags streamFlags, Callback callback, object? userData)
    {
        PortAudio.EnsureInitialized();
        ArgumentNullException.ThrowIfNull(callback);
        if (outParams != null) throw new PortAudioException("Invalid device: the stand-in has no output device.");
        if (inParams is not { } p) throw new PortAudioException("A stream needs input or output parameters.");
        var file = PortAudio.MicFile();
        if (file == null || p.device != 0) throw new PortAudioException($"Invalid device index {p.device}.");
        if (p.channelCount != 1) throw new PortAudioException($"Invalid number of channels ({p.channelCount}): the stand-in microphone has one.");
        if (p.sampleFormat != SampleFormat.Int16) throw new PortAudioException($"Sample format {p.sampleFormat} not supported: the stand-in microphone delivers Int16.");
        if (sampleRate != WavFile.SampleRate) throw new PortAudioException($"Invalid sample rate {sampleRate}: the stand-in microphone runs at {WavFile.SampleRate} Hz.");
        if (framesPerBuffer == 0) throw new PortAudioException("The stand-in needs a fixed framesPerBuffer.");
        pcm = WavFile.ReadPcm16Mono16k(file);
        frames = framesPerBuffer;
        this.sampleRate = sampleRate;
        this.callback = callback;
        if (userData != null) this.userData = GCHandle.Alloc(userData);
    }

    public void Start()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (thread != null) throw new PortAudioException("Stream is not stopped.");
            var signal = new ManualResetEventSlim(false);
            stopSignal = signal;
            thread = new Thread(() => Run(signal)) { IsBackground = true, Name = "PortAudio stand-in stream" };
            thread.Start();
        }
    }

    public void Stop()
    {
        Thread? running;
        ManualResetEventSlim? signal;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (thread == null) throw new PortAudioException("Stream is stopped.");
            (running, signal) = Detach();
        }
        Halt(running, signal);
    }

    public void Dispose()
    {
        Thread? running = null;
        ManualResetEventSlim? signal = null;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            if (thread != null) (running, signal) = Detach();
        }
        Halt(running, signal);
        if (userData.IsAllocated) userData.Free();
    }

    private (Thread, ManualResetEventSlim) Detach()
    {
        var taken = (thread!, stopSignal!);
        thread = null;
        stopSignal = null;
        return taken;
    }

    // Outside the lock, so a callback that stops its own stream while another thread is stopping
    // it cannot deadlock.
    private static void Halt(Thread? running, ManualResetEventSlim? signal)
    {
        if (running == null || signal == null) return;
        signal.Set();
        // Joining from the callback's own thread would wait forever; that thread ends by itself
        // once the callback returns.
        if (Thread.CurrentThread == running) return;
        running.Join();
        signal.Dispose();
    }

    private void Run(ManualResetEventSlim stop)
    {
        int bytes = checked((int)frames * 2);
        var buffer = Marshal.AllocHGlobal(bytes);
        var chunk = new byte[bytes];
        var user = userData.IsAllocated ? GCHandle.ToIntPtr(userData) : IntPtr.Zero;
        var clock = Stopwatch.StartNew();
        try
        {
            for (long n = 0; ; n++)
            {
                // Buffer n is whole once its last frame has been "heard".
                var due = TimeSpan.FromSeconds((n + 1) * frames / sampleRate);
                var wait = due - clock.Elapsed;
                if (stop.Wait(wait > TimeSpan.Zero ? wait : TimeSpan.Zero)) return;
                long offset = n * bytes;
                int have = offset >= pcm.Length ? 0 : (int)Math.Min(bytes, pcm.Length - offset);
                if (have > 0) Array.Copy(pcm, offset, chunk, 0, have);
                Array.Clear(chunk, have, bytes - have);
                Marshal.Copy(chunk, 0, buffer, bytes);
                var time = new StreamCallbackTimeInfo();
                var result = callback(buffer, IntPtr.Zero, frames, ref time, default, user);
                if (result != StreamCallbackResult.Continue) return;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
