using System;
using System.Linq;

namespace EvriFen.Qr;

internal static class MatrixDecoder
{
    /// <summary>
    /// Indexed by the two level bits of the format data.
    /// </summary>
    private static readonly QrErrorCorrection[] LevelFromBits = [QrErrorCorrection.M, QrErrorCorrection.L, QrErrorCorrection.H, QrErrorCorrection.Q];

    /// <summary>
    /// Holds all 32 masked BCH(15,5) format words (generator 0x537, mask 0x5412), so reading is a
    /// nearest match.
    /// </summary>
    private static readonly int[] FormatWords = Enumerable.Range(0, 32).Select(data =>
    {
        int bch = data;
        for (int i = 0; i < 10; i++) bch = (bch << 1) ^ (((bch >> 9) & 1) * 0x537);
        return ((data << 10) | bch) ^ 0x5412;
    }).ToArray();

    public static int? ReadVersion(bool[,] modules)
    {
        int d = modules.GetLength(0);
        // Below 45 modules there is no version block, so the version follows from d = 4v + 17.
        if (d < 45) return (d - 17) / 4;
        int topRight = 0, bottomLeft = 0;
        // Reads both 18-bit version blocks. The top-right one is read as [row, column] and the
        // bottom-left one transposed.
        for (int i = 0; i < 18; i++)
        {
            int far = d - 11 + i % 3, near = i / 3;
            if (modules[near, far]) topRight |= 1 << i;
            if (modules[far, near]) bottomLeft |= 1 << i;
        }
        // best starts at 4, so at most 3 bit errors are accepted. The match must also agree with
        // the sampled size.
        int bestVersion = 0, best = 4;
        for (int v = 7; v <= 40; v++)
        {
            int bch = v << 12;
            for (int bit = 17; bit >= 12; bit--)
                if ((bch & (1 << bit)) != 0) bch ^= 0x1F25 << (bit - 12);
            int word = (v << 12) | bch;
            int diff = Math.Min(int.PopCount(word ^ topRight), int.PopCount(word ^ bottomLeft));
            if (diff < best) { best = diff; bestVersion = v; }
        }
        if (bestVersion == 0 || bestVersion * 4 + 17 != d) return null;
        return bestVersion;
    }

    public static (QrErrorCorrection EccLevel, int Mask)? ReadFormat(bool[,] m)
    {
        int d = m.GetLength(0);
        int top = 0, mid = 0;
        // The first copy wraps the top-left finder and skips timing row and column 6. The second
        // copy is split between the top-right and bottom-left.
        for (int i = 0; i < 15; i++)
        {
            (int ax, int ay) p = i switch { < 6 => (8, i), 6 => (8, 7), 7 => (8, 8), 8 => (7, 8), _ => (14 - i, 8) };
            (int bx, int by) q = i < 8 ? (d - 1 - i, 8) : (8, d - 15 + i);
            if (m[p.ay, p.ax]) top |= 1 << i;
            if (m[q.by, q.bx]) mid |= 1 << i;
        }
        int bestData = -1, best = int.MaxValue;
        for (int s = 0; s < 32; s++)
            foreach (int w in new[] { top, mid })
            {
                int diff = int.PopCount(w ^ FormatWords[s]);
                if (diff < best) { best = diff; bestData = s; }
            }
        // More than 3 differing bits rejects the format. The upper two data bits give the level
        // and the lower three the mask.
        if (best > 3) return null;
        return (LevelFromBits[bestData >> 3], bestData & 7);
    }

    /// <summary>
    /// x is the column and y the row. true means the module is flipped.
    /// </summary>
    public static bool Masked(int mask, int x, int y)
    {
        return mask switch
        {
            0 => (x + y) % 2 == 0,
            1 => y % 2 == 0,
            2 => x % 3 == 0,
            3 => (x + y) % 3 == 0,
            4 => (x / 3 + y / 2) % 2 == 0,
            5 => (x * y) % 2 + (x * y) % 3 == 0,
            6 => ((x * y) % 2 + (x * y) % 3) % 2 == 0,
            _ => ((x + y) % 2 + (x * y) % 3) % 2 == 0,
        };
    }

    public static byte[] ReadCodewords(bool[,] m, int version, int mask)
    {
        int d = m.GetLength(0);
        var reserved = QrVersion.FunctionModules(version);
        // Remainder bits that do not fill a byte are never read.
        int total = (d * d - Count(reserved)) / 8;
        var codewords = new byte[total];
        int bit = 0;
        // Reads two-column strips from the right edge. Timing column 6 is skipped by moving to 5.
        for (int right = d - 1; right >= 1; right -= 2)
        {
            if (right == 6) right = 5;
            // Basing the direction on right + 1 keeps the alternation after the skip: the strip at
            // d-1 goes up and the one at 5 goes down.
            bool upward = ((right + 1) & 2) == 0;
            for (int i = 0; i < d; i++)
            {
                int y = upward ? d - 1 - i : i;
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    if (reserved[y, x] || bit >= total * 8) continue;
                    if (m[y, x] ^ Masked(mask, x, y))
                        codewords[bit >> 3] |= (byte)(0x80 >> (bit & 7));
                    bit++;
                }
            }
        }
        return codewords;
    }

    private static int Count(bool[,] f)
    {
        int n = 0;
        foreach (bool b in f) if (b) n++;
        return n;
    }

    /// <summary>
    /// Data codewords are interleaved across blocks one index at a time, with shorter blocks
    /// dropping out once full, and EC codewords follow the same way. Each block is corrected in
    /// place, and any failed block returns null.
    /// </summary>
    public static byte[] Deinterleave(byte[] codewords, int version, QrErrorCorrection level, Func<byte[], int, bool> correct)
    {
        var blocks = QrVersion.For(version, level);
        int count = blocks.BlockCount;
        var block = new byte[count][];
        var dataLen = new int[count];
        for (int b = 0; b < count; b++)
        {
            dataLen[b] = b < blocks.Count1 ? blocks.Data1 : blocks.Data2;
            block[b] = new byte[dataLen[b] + blocks.EcPerBlock];
        }
        int taken = 0;
        for (int i = 0, longest = dataLen.Max(); i < longest; i++)
            for (int b = 0; b < count; b++)
                if (i < dataLen[b]) block[b][i] = codewords[taken++];
        for (int i = 0; i < blocks.EcPerBlock; i++)
            for (int b = 0; b < count; b++)
                block[b][dataLen[b] + i] = codewords[taken++];

        var data = new System.Collections.Generic.List<byte>(blocks.DataCodewords);
        for (int b = 0; b < count; b++)
        {
            if (!correct(block[b], blocks.EcPerBlock)) return null;
            data.AddRange(block[b].AsSpan(0, dataLen[b]).ToArray());
        }
        return data.ToArray();
    }
}
