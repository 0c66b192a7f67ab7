namespace EvriFen.Qr;

/// <summary>Turns 8-bit greyscale (0 black, 255 white) into dark and light pixels.</summary>
internal static class Binarizer
{
    private const int Block = 8;
    private const int MinimumContrast = 24;

    /// <summary>One threshold for the whole image, chosen from its histogram by Otsu's method.</summary>
    public static BitImage Global(byte[] gray, int width, int height)
    {
        var histogram = new long[256];
        foreach (byte value in gray) histogram[value]++;

        long total = gray.Length;
        double sumAll = 0;
        for (int i = 0; i < 256; i++) sumAll += i * (double)histogram[i];

        long below = 0;
        double sumBelow = 0, best = 0;
        int threshold = -1;
        for (int t = 0; t < 255; t++)
        {
            below += histogram[t];
            sumBelow += t * (double)histogram[t];
            long above = total - below;
            if (below == 0 || above == 0) continue;
            double meanBelow = sumBelow / below, meanAbove = (sumAll - sumBelow) / above;
            double between = (double)below * above * (meanBelow - meanAbove) * (meanBelow - meanAbove);
            if (between > best)
            {
                best = between;
                threshold = t;
            }
        }

        // A flat image has no dark side: threshold stays -1 and every pixel reads light.
        var dark = new bool[gray.Length];
        for (int i = 0; i < dark.Length; i++) dark[i] = gray[i] <= threshold;
        return new BitImage(width, height, dark);
    }

    /// <summary>
    /// A threshold per 8×8 block, averaged over the 5×5 blocks around it, so shadows and uneven light don't swallow
    /// modules. Flat blocks borrow their neighbours' level, and count as light when nothing around them is lighter.
    /// Images under 5×5 blocks use <see cref="Global"/>.
    /// </summary>
    public static BitImage Local(byte[] gray, int width, int height)
    {
        if (width < 5 * Block || height < 5 * Block) return Global(gray, width, height);

        int columns = (width + Block - 1) / Block, rows = (height + Block - 1) / Block;
        var levels = new int[rows, columns];
        for (int by = 0; by < rows; by++)
        {
            int top = Math.Min(by * Block, height - Block);
            for (int bx = 0; bx < columns; bx++)
            {
                int left = Math.Min(bx * Block, width - Block);
                int sum = 0, min = 255, max = 0;
                for (int y = top; y < top + Block; y++)
                    for (int x = left; x < left + Block; x++)
                    {
                        int value = gray[y * width + x];
                        sum += value;
                        min = Math.Min(min, value);
                        max = Math.Max(max, value);
                    }

                int level = sum / (Block * Block);
                if (max - min <= MinimumContrast)
                {
                    level = min / 2;
                    if (by > 0 && bx > 0)
                    {
                        int around = (levels[by - 1, bx] + 2 * levels[by, bx - 1] + levels[by - 1, bx - 1]) / 4;
                        if (min < around) level = around;
                    }
                }

                levels[by, bx] = level;
            }
        }

        var dark = new bool[gray.Length];
        for (int by = 0; by < rows; by++)
        {
            int top = Math.Min(by * Block, height - Block);
            int cy = Math.Clamp(by, 2, rows - 3);
            for (int bx = 0; bx < columns; bx++)
            {
                int left = Math.Min(bx * Block, width - Block);
                int cx = Math.Clamp(bx, 2, columns - 3);
                int sum = 0;
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        sum += levels[cy + dy, cx + dx];
                int threshold = sum / 25;
                for (int y = top; y < top + Block; y++)
                    for (int x = left; x < left + Block; x++)
                        dark[y * width + x] = gray[y * width + x] <= threshold;
            }
        }

        return new BitImage(width, height, dark);
    }
}
