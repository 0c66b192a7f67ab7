namespace EvriFen.Qr;

/// <summary>The layout of each QR version (ISO/IEC 18004): its function modules and its error correction blocks.</summary>
internal static class QrVersion
{
    /// <summary>How a version's codewords split into blocks: <see cref="Count1"/> short blocks, then long ones one data codeword longer.</summary>
    public readonly record struct Blocks(int Count1, int Data1, int Count2, int EcPerBlock)
    {
        public int BlockCount => Count1 + Count2;

        public int Data2 => Data1 + 1;

        public int DataCodewords => Count1 * Data1 + Count2 * Data2;
    }

    // Per level in enum order L, M, Q, H; index 0 is version 1.
    private static readonly int[][] EcCodewordsPerBlock =
    [
        [7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22, 24, 28, 30, 28, 28, 28, 28, 30, 30, 26, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30],
        [10, 16, 26, 18, 24, 16, 18, 22, 22, 26, 30, 22, 22, 24, 24, 28, 28, 26, 26, 26, 26, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28],
        [13, 22, 18, 26, 18, 24, 18, 22, 20, 24, 28, 26, 24, 20, 30, 24, 28, 28, 26, 30, 28, 30, 30, 30, 30, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30],
        [17, 28, 22, 16, 22, 28, 26, 26, 24, 28, 24, 28, 22, 24, 24, 30, 28, 28, 26, 28, 30, 24, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30],
    ];

    private static readonly int[][] BlockCounts =
    [
        [1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6, 6, 6, 6, 7, 8, 8, 9, 9, 10, 12, 12, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 22, 24, 25],
        [1, 1, 1, 2, 2, 4, 4, 4, 5, 5, 5, 8, 9, 9, 10, 10, 11, 13, 14, 16, 17, 17, 18, 20, 21, 23, 25, 26, 28, 29, 31, 33, 35, 37, 38, 40, 43, 45, 47, 49],
        [1, 1, 2, 2, 4, 4, 6, 6, 8, 8, 8, 10, 12, 16, 12, 17, 16, 18, 21, 20, 23, 23, 25, 27, 29, 34, 34, 35, 38, 40, 43, 45, 48, 51, 53, 56, 59, 62, 65, 68],
        [1, 1, 2, 4, 4, 4, 5, 6, 8, 8, 11, 11, 16, 16, 18, 16, 19, 21, 25, 25, 25, 34, 30, 32, 35, 37, 40, 42, 45, 48, 51, 54, 57, 60, 63, 66, 70, 74, 77, 81],
    ];

    public static Blocks For(int version, QrErrorCorrection level)
    {
        int count = BlockCounts[(int)level][version - 1];
        int ec = EcCodewordsPerBlock[(int)level][version - 1];
        int total = DataModules(version) / 8;
        int longBlocks = total % count;
        return new Blocks(count - longBlocks, total / count - ec, longBlocks, ec);
    }

    /// <summary>Modules that carry no data bits, indexed [row, column].</summary>
    public static bool[,] FunctionModules(int version)
    {
        int d = 17 + 4 * version;
        var reserved = new bool[d, d];

        void Fill(int top, int left, int height, int width)
        {
            for (int r = top; r < top + height; r++)
                for (int c = left; c < left + width; c++)
                    reserved[r, c] = true;
        }

        Fill(0, 0, 9, 9); // finder, separator and both format strips around the top-left corner
        Fill(0, d - 8, 9, 8);
        Fill(d - 8, 0, 8, 9); // includes the dark module beside the format strip
        Fill(6, 0, 1, d);
        Fill(0, 6, d, 1);

        int[] centres = AlignmentCentres(version);
        foreach (int r in centres)
            foreach (int c in centres)
            {
                bool underFinder = (r == 6 && c == 6) || (r == 6 && c == d - 7) || (r == d - 7 && c == 6);
                if (!underFinder) Fill(r - 2, c - 2, 5, 5);
            }

        if (version >= 7)
        {
            Fill(0, d - 11, 6, 3);
            Fill(d - 11, 0, 3, 6);
        }

        return reserved;
    }

    private static int DataModules(int version)
    {
        bool[,] reserved = FunctionModules(version);
        int free = 0;
        foreach (bool taken in reserved)
            if (!taken) free++;
        return free;
    }

    /// <summary>The row (and column) centres of the alignment patterns (Annex E), evenly spaced from 6 to d − 7.</summary>
    private static int[] AlignmentCentres(int version)
    {
        if (version == 1) return [];
        int count = version / 7 + 2;
        int step = (version * 8 + count * 3 + 5) / (count * 4 - 4) * 2;
        var centres = new int[count];
        centres[0] = 6;
        for (int i = count - 1, position = 4 * version + 10; i >= 1; i--, position -= step) centres[i] = position;
        return centres;
    }
}
