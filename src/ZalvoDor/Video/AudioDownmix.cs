/*
 * Reads one interleaved frame from native WASAPI memory, turns each channel's sample into a float
 * of roughly -1 to 1, matches each channel to the next speaker bit of the mask and adds it to left
 * and right using that speaker's gains.
 */
using System.Runtime.InteropServices;

namespace ZalvoDor.Video;

/// <summary>Folds one frame of a WASAPI buffer (any speaker layout) into stereo float.</summary>
internal static class AudioDownmix
{
    const uint FrontLeft = 0x1, FrontRight = 0x2, FrontCenter = 0x4, LowFrequency = 0x8,
        BackLeft = 0x10, BackRight = 0x20, FrontLeftOfCenter = 0x40, FrontRightOfCenter = 0x80,
        SideLeft = 0x200, SideRight = 0x400, TopFrontLeft = 0x1000, TopFrontRight = 0x4000,
        TopBackLeft = 0x8000, TopBackRight = 0x20000;
    /// <summary>
    /// About 0.707: a source at this gain on both sides keeps the same total power as one side at
    /// full gain.
    /// </summary>
    static readonly float Half = MathF.Sqrt(.5f);

    /// <summary>Channels come in ascending speaker-mask order; a zero mask means mono for one
    /// channel and the front layout (FL, FR, FC, …) otherwise. Sums are clamped, not normalised.</summary>
    public static (float left, float right) Frame(nint data, int frame, int channels, int bitsPerSample, bool isFloat, uint channelMask)
    {
        int bytes = bitsPerSample / 8;
        nint start = data + (nint)frame * channels * bytes;
        if (channelMask == 0 && channels == 1)
        {
            float mono = Sample(start, bitsPerSample, isFloat);
            return (Math.Clamp(mono, -1f, 1f), Math.Clamp(mono, -1f, 1f));
        }
        // Without a mask, the first N speaker bits are assumed; for example, 6 channels give 0x3F
        // (FL, FR, FC, LFE, BL, BR). At 32 or more channels the shift would wrap, so every bit is
        // set instead.
        if (channelMask == 0) channelMask = channels >= 32 ? uint.MaxValue : (1u << channels) - 1;

        float left = 0, right = 0;
        uint remaining = channelMask;
        for (int channel = 0; channel < channels && remaining != 0; channel++)
        {
            // Isolates the lowest set bit (mask 0x3 gives 0x1, then 0x2), and the next line clears
            // it. Channels beyond the mask's bit count are skipped.
            uint speaker = remaining & (~remaining + 1);
            remaining &= remaining - 1;
            float value = Sample(start + channel * bytes, bitsPerSample, isFloat);
            var (l, r) = Gains(speaker);
            left += value * l;
            right += value * r;
        }
        return (Math.Clamp(left, -1f, 1f), Math.Clamp(right, -1f, 1f));
    }

    static (float Left, float Right) Gains(uint speaker) => speaker switch
    {
        FrontLeft => (1f, 0f),
        FrontRight => (0f, 1f),
        FrontCenter => (Half, Half),
        LowFrequency => (.5f, .5f),
        BackLeft or SideLeft or FrontLeftOfCenter or TopFrontLeft or TopBackLeft => (Half, 0f),
        BackRight or SideRight or FrontRightOfCenter or TopFrontRight or TopBackRight => (0f, Half),
        _ => (.5f, .5f),
    };

    static float Sample(nint at, int bitsPerSample, bool isFloat) => bitsPerSample switch
    {
        32 when isFloat => BitConverter.Int32BitsToSingle(Marshal.ReadInt32(at)),
        32 => Marshal.ReadInt32(at) / 2147483648f,
        24 => ((Marshal.ReadByte(at) | Marshal.ReadByte(at, 1) << 8 | Marshal.ReadByte(at, 2) << 16) << 8 >> 8) / 8388608f,
        16 => Marshal.ReadInt16(at) / 32768f,
        _ => throw new NotSupportedException($"{bitsPerSample}-bit audio is not supported."),
    };
}
