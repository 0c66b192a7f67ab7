/*
 * Turns the data bits of a QR symbol into text. Decode reads a four-bit mode, then that mode's
 * count and payload, through a BitReader that returns the most significant bits first. It repeats
 * until it reads a zero mode or fewer than four bits remain. Numeric and alphanumeric segments go
 * straight into the output, and Kanji segments go through code page 932. Byte segments collect in
 * a buffer that is decoded when another mode, an ECI or the end arrives, using the last ECI
 * encoding or else a UTF-8 or Latin-1 guess. Malformed segments make Decode return null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace EvriFen.Qr;

internal static class Segments
{
    private const string Alphanumeric = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    /// <summary>
    /// Hands out bits from the array most significant first, keeping one bit cursor across all
    /// reads.
    /// </summary>
    private sealed class BitReader
    {
        private readonly byte[] _bits;
        private int _position;

        public BitReader(byte[] data)
        {
            _bits = data;
        }

        public int Available => _bits.Length * 8 - _position;

        public int Read(int count)
        {
            // Throws rather than returning partial data; Decode checks Available first wherever it
            // wants null instead.
            if (count > Available) throw new InvalidDataException("The code ends inside a segment.");

            int value = 0;
            for (int i = 0; i < count; i++, _position++)
                value = (value << 1) | ((_bits[_position >> 3] >> (7 - (_position & 7))) & 1);
            return value;
        }
    }

    static Segments()
    {
        // Shift JIS and the other legacy code pages need this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Returns null when the gathered codewords do not describe a valid segment list.</summary>
    public static string Decode(byte[] data, int version)
    {
        var bits = new BitReader(data);
        var text = new StringBuilder();
        var pendingBytes = new System.Collections.Generic.List<byte>();
        Encoding eci = null;

        // The count field of every segment keeps growing with the version.
        int size = version <= 9 ? 0 : version <= 26 ? 1 : 2;

        // Decodes all buffered byte-segment bytes as one string, so a character split between
        // adjacent byte segments still decodes. Every other mode, and the end, calls this first so
        // the text stays in order.
        void FlushBytes()
        {
            if (pendingBytes.Count == 0) return;
            byte[] raw = pendingBytes.ToArray();
            text.Append((eci ?? Guess(raw)).GetString(raw));
            pendingBytes.Clear();
        }

        // Fewer than four bits cannot hold a mode indicator, so the loop also stops there.
        while (bits.Available >= 4)
        {
            int mode = bits.Read(4);

            // Mode 0 is the terminator; whatever follows is padding.
            if (mode == 0) break;

            if (mode == 1) // digits, three to ten bits a group
            {
                FlushBytes();
                // The width comes from size: a version 5 code reads a 10-bit count, a version 20
                // code a 12-bit one.
                int count = bits.Read(new[] { 10, 12, 14 }[size]);
                // Full groups of three digits take 10 bits; a leftover pair takes 7 bits and a
                // single digit 4.
                while (count >= 3)
                {
                    if (!Digits(bits, 10, 3, text)) return null;
                    count -= 3;
                }

                if (count == 2 && !Digits(bits, 7, 2, text)) return null;
                if (count == 1 && !Digits(bits, 4, 1, text)) return null;
            }
            else if (mode == 2) // 45 character alphabet
            {
                FlushBytes();
                int count = bits.Read(new[] { 9, 11, 13 }[size]);
                while (count >= 2)
                {
                    if (bits.Available < 11) return null;
                    int pair = bits.Read(11);
                    // Eleven bits reach 2047, but the first index must be below 45, so 2025 and
                    // above are rejected. For example, 779 is 17 * 45 + 14, which gives H then E.
                    if (pair / 45 >= 45) return null;
                    text.Append(Alphanumeric[pair / 45]).Append(Alphanumeric[pair % 45]);
                    count -= 2;
                }

                if (count == 1)
                {
                    if (bits.Available < 6) return null;
                    int single = bits.Read(6);
                    if (single >= 45) return null;
                    text.Append(Alphanumeric[single]);
                }
            }
            else if (mode == 4) // eight bit bytes
            {
                // Byte segments do not flush, so consecutive ones join in the buffer.
                int count = bits.Read(new[] { 8, 16, 16 }[size]);
                if (bits.Available < count * 8) return null;
                for (int i = 0; i < count; i++) pendingBytes.Add((byte)bits.Read(8));
            }
            else if (mode == 8) // thirteen bit Shift JIS pairs
            {
                FlushBytes();
                int count = bits.Read(new[] { 8, 10, 12 }[size]);
                if (bits.Available < count * 13) return null;

                var raw = new byte[count * 2];
                for (int i = 0; i < count; i++)
                {
                    int packed = bits.Read(13);
                    // 192 cells per row, one window at 0x8140 and one at 0xC140.
                    int pair = ((packed / 192) << 8) | (packed % 192);
                    // For example, packed 193 gives 0x0101, which is below 0x1F00 and so becomes
                    // 0x8241.
                    pair += pair < 0x1F00 ? 0x8140 : 0xC140;
                    raw[2 * i] = (byte)(pair >> 8);
                    raw[(2 * i) + 1] = (byte)pair;
                }

                // Kanji segments ignore any ECI and always use code page 932.
                text.Append(Encoding.GetEncoding(932).GetString(raw));
            }
            else if (mode == 7) // ECI, picks the encoding of the segments that follow
            {
                FlushBytes();
                int first = bits.Read(8);
                // The ECI number takes one, two or three bytes, marked by its leading bits. A
                // first byte of 0x81 followed by 0x00 gives 256; a first byte starting 110 adds 16
                // more bits.
                int value = (first & 0x80) == 0
                    ? first
                    : (first & 0xC0) == 0x80 ? ((first & 0x3F) << 8) | bits.Read(8)
                    : ((first & 0x1F) << 16) | bits.Read(16);
                // An unknown number sets eci to null, so later byte segments fall back to Guess.
                eci = FromEci(value);
            }
            else if (mode == 3) // structured append: symbol sequence and parity
            {
                // The sequence and parity bits are read and discarded.
                bits.Read(16);
            }
            else if (mode == 9) // FNC1 in second position
            {
                bits.Read(8); // and application indicator
            }
            else if (mode == 5) // FNC1 in first position, no data follows
            {
            }
            else
            {
                // Any mode not handled above.
                return null;
            }
        }

        FlushBytes();
        return text.ToString();
    }

    /// <summary>
    /// Reads one fixed-width digit group and rejects values with too many digits, since 10 bits can
    /// reach 1023. It zero-pads the rest, so 7 in a three-digit group appends 007.
    /// </summary>
    private static bool Digits(BitReader bits, int width, int digits, StringBuilder text)
    {
        if (bits.Available < width) return false;
        int value = bits.Read(width);
        if (value >= (digits == 3 ? 1000 : digits == 2 ? 100 : 10)) return false;
        text.Append(value.ToString(digits == 3 ? "000" : digits == 2 ? "00" : "0", CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Strict UTF-8 decoding throws on any invalid sequence; bytes that pass are read as UTF-8 and
    /// all others as Latin-1.
    /// </summary>
    private static Encoding Guess(byte[] raw)
    {
        try
        {
            new UTF8Encoding(false, true).GetString(raw);
            return Encoding.UTF8;
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1;
        }
    }

    /// <summary>
    /// Turns an unknown or unsupported encoding into null instead of an exception, so Decode falls
    /// back to guessing.
    /// </summary>
    private static Encoding FromEci(int value)
    {
        try
        {
            return EciEncoding(value);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    // Maps ECI assignment numbers to encodings.
    private static Encoding EciEncoding(int value)
    {
        // Values 4 to 18 map to the ISO 8859 part two below them, so 4 is iso-8859-2 and 18 is
        // iso-8859-16; 14 is left out.
        if (value is >= 4 and <= 18 && value != 14) return Encoding.GetEncoding("iso-8859-" + (value - 2));

        return value switch
        {
            0 or 2 => Encoding.GetEncoding(437),
            1 or 3 => Encoding.Latin1,
            20 => Encoding.GetEncoding(932),
            21 => Encoding.GetEncoding(1250),
            22 => Encoding.GetEncoding(1251),
            23 => Encoding.GetEncoding(1252),
            24 => Encoding.GetEncoding(1256),
            25 => Encoding.BigEndianUnicode,
            26 => Encoding.UTF8,
            27 => Encoding.ASCII,
            28 => Encoding.GetEncoding(950),
            29 => Encoding.GetEncoding(936),
            30 => Encoding.GetEncoding(949),
            _ => null
        };
    }
}
