using System.IO;
using System.Media;

namespace ZalvoDor.Services;

/// <summary>The capture click, without shipping a recorded file: two short noise bursts synthesized and packed as a WAV once, then replayed.</summary>
internal static class ShutterSound
{
    /// <summary>
    /// Built on the first Play and reused afterwards.
    /// </summary>
    private static byte[]? _wav;

    public static void Play()
    {
        try
        {
            _wav ??= Build();
            // Each play gets its own stream over the shared bytes.
            new SoundPlayer(new MemoryStream(_wav)).Play(); // async, a capture isn't held up by it
        }
        catch { /* a sound failing never stops a capture */ }
    }

    private static byte[] Build()
    {
        const int rate = 44100;
        // 0.12 s at 44100 Hz: 44100 × 0.12 = 5292 samples.
        const int total = 5292;
        var data = new short[total];
        // A fixed seed makes the click sound the same on every run.
        var rng = new Random(7);
        void Burst(int start, int length, double gain)
        {
            for (var i = 0; i < length && start + i < total; i++)
            {
                // The envelope decays to e^-6, about 0.25%, by the end of each burst.
                var envelope = Math.Exp(-i / (length / 6.0));
                var white = (rng.NextDouble() * 2 - 1) * envelope * gain;
                // Overlapping samples add up and are clamped to the 16-bit range.
                data[start + i] = (short)Math.Clamp(data[start + i] + white * 32767, short.MinValue, short.MaxValue);
            }
        }
        // rate / 40 = 1102 samples, 25 ms.
        Burst(0, rate / 40, 0.55); // the first tick
        Burst(2425, 1543, 0.45); // a second, a beat later

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            // 16-bit mono: two bytes per sample.
            var size = total * 2;
            // The RIFF size counts everything after its first 8 bytes: 36 header bytes plus the
            // data.
            writer.Write("RIFF"u8); writer.Write(36 + size); writer.Write("WAVE"u8);
            writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            // The byte rate is rate × 2 and the block align is 2, for one 16-bit channel.
            writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data"u8); writer.Write(size);
            foreach (var sample in data) writer.Write(sample);
            writer.Flush();
            return stream.ToArray();
        }
    }
}
