// Stand-in for the PortAudioSharp2 binding: reads the WAV file the stand-in microphone plays
// (see PortAudio.cs). It walks the RIFF chunks for "fmt " and "data" and accepts only 16-bit
// PCM, one channel, 16000 Hz, saying what is wrong otherwise.
using System.Buffers.Binary;

namespace PortAudioSharp;

internal static class WavFile
{
    public const int SampleRate = 16000;

    /// The bytes of the file's "data" chunk (little-endian 16-bit samples).
    public static byte[] ReadPcm16Mono16k(string path)
    {
        byte[] file;
        try { file = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new PortAudioException($"Cannot read the microphone file {path}: {e.Message}"); }

        string Bad(string why) => $"{PortAudio.MicWavVariable}={path} is not a usable WAV file: {why}.";
        if (file.Length < 12 || !Tag(file, 0, "RIFF") || !Tag(file, 8, "WAVE")) throw new PortAudioException(Bad("no RIFF/WAVE header"));

        bool haveFormat = false;
        for (long pos = 12; pos + 8 <= file.Length;)
        {
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan((int)pos + 4));
            long body = pos + 8;
            // A writer that could not seek back leaves the size too large: take what is there.
            int length = (int)Math.Min(size, file.Length - body);
            if (Tag(file, (int)pos, "fmt "))
            {
                if (length < 16) throw new PortAudioException(Bad("short fmt chunk"));
                var f = file.AsSpan((int)body);
                int format = BinaryPrimitives.ReadUInt16LittleEndian(f);
                int channels = BinaryPrimitives.ReadUInt16LittleEndian(f[2..]);
                int rate = BinaryPrimitives.ReadInt32LittleEndian(f[4..]);
                int bits = BinaryPrimitives.ReadUInt16LittleEndian(f[14..]);
                // 1 is PCM; 0xFFFE (extensible) carries PCM when the rest checks out.
                if (format != 1 && format != 0xFFFE) throw new PortAudioException(Bad($"format {format} is not PCM"));
                if (channels != 1 || rate != SampleRate || bits != 16)
                    throw new PortAudioException(Bad($"{bits}-bit, {channels} channel(s), {rate} Hz where 16-bit mono {SampleRate} Hz is needed"));
                haveFormat = true;
            }
            else if (Tag(file, (int)pos, "data"))
            {
                if (!haveFormat) throw new PortAudioException(Bad("data chunk before fmt chunk"));
                return file.AsSpan((int)body, length & ~1).ToArray();
            }
            pos = body + size + (size & 1);   // chunks are padded to an even length
        }
        throw new PortAudioException(Bad(haveFormat ? "no data chunk" : "no fmt chunk"));
    }

    private static bool Tag(byte[] b, int at, string tag) =>
        at + 4 <= b.Length && b[at] == tag[0] && b[at + 1] == tag[1] && b[at + 2] == tag[2] && b[at + 3] == tag[3];
}
