using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriFen.Qr;

internal sealed record Finder(double X, double Y, double ModuleSize, int Hits);

internal static class FinderLocator
{
    /// <summary>
    /// Scans each row for dark-light-dark-light-dark runs. Even states count dark runs and odd
    /// states count light runs.
    /// </summary>
    public static List<Finder> Find(BitImage image)
    {
        var raw = new List<(double X, double Y, double Module, int Hits)>();
        var row = new int[5];
        for (int y = 0; y < image.Height; y++)
        {
            Array.Clear(row);
            int state = 0;
            // Runs to Width inclusive, so a virtual light pixel closes a pattern that touches the
            // right edge.
            for (int x = 0; x <= image.Width; x++)
            {
                bool dark = x < image.Width && image[x, y];
                if ((state & 1) == 1) { if (dark) { state++; } row[state]++; continue; }
                if (dark) { row[state]++; continue; }
                if (state == 4)
                {
                    if (IsFinderRatio(row))
                    {
                        // x is the first light pixel after run 4, so this is the middle of the
                        // dark center run.
                        double center = x - row[4] - row[3] - row[2] / 2.0;
                        TryAdd(image, raw, center, y, row);
                    }
                    // Slides the window by two runs, keeping the last dark-light-dark and counting
                    // the current light pixel, so overlapping patterns are still found.
                    row[0] = row[2]; row[1] = row[3]; row[2] = row[4]; row[3] = 1; row[4] = 0; state = 3;
                }
                else { row[++state]++; }
            }
        }
        return raw.Select(f => new Finder(f.X, f.Y, f.Module, f.Hits)).ToList();
    }

    /// <summary>
    /// Checks for a 1:1:3:1:1 split over 7 units. Each run may miss by unit/1.5, tripled for the
    /// center run. For runs 2,2,6,2,2 the unit is 2 and the margin is 1.33. Any zero run, or a
    /// total under 7, is rejected.
    /// </summary>
    internal static bool IsFinderRatio(ReadOnlySpan<int> runs)
    {
        int total = 0;
        foreach (int run in runs)
        {
            if (run == 0) return false;
            total += run;
        }
        if (total < 7) return false;
        double unit = total / 7.0, margin = unit / 1.5;
        return Math.Abs(unit - runs[0]) < margin && Math.Abs(unit - runs[1]) < margin &&
               Math.Abs(3 * unit - runs[2]) < 3 * margin && Math.Abs(unit - runs[3]) < margin &&
               Math.Abs(unit - runs[4]) < margin;
    }

    /// <summary>
    /// Cross-checks vertically at the row center, then horizontally on the refined row. A nearby
    /// hit of similar size is merged into a hits-weighted mean instead of being added.
    /// </summary>
    private static void TryAdd(BitImage image, List<(double X, double Y, double Module, int Hits)> found,
        double centerX, int row, int[] across)
    {
        int total = across.Sum();
        var mid = CrossCheck(image, centerX, row, total, vertical: true, out double midModule);
        if (mid == null) return;
        var center = CrossCheck(image, centerX, mid.Value, total, vertical: false, out double module);
        if (center == null) return;
        double size = (midModule + module) / 2;
        for (int i = 0; i < found.Count; i++)
        {
            var f = found[i];
            if (Math.Abs(f.X - center.Value) <= size * 1.5 && Math.Abs(f.Y - mid.Value) <= size * 1.5 && Math.Abs(f.Module - size) <= Math.Max(1, f.Module * 0.5))
            {
                found[i] = ((f.X * f.Hits + center.Value) / (f.Hits + 1), (f.Y * f.Hits + mid.Value) / (f.Hits + 1),
                    (f.Module * f.Hits + size) / (f.Hits + 1), f.Hits + 1);
                return;
            }
        }
        found.Add((center.Value, mid.Value, size, 1));
    }

    /// <summary>
    /// Grows runs outward from a dark center pixel. The total must lie within 40% of expectedTotal.
    /// Returns the middle of the center run along the scan direction.
    /// </summary>
    private static double? CrossCheck(BitImage image, double cx, double cy, int expectedTotal, bool vertical, out double module)
    {
        module = 0;
        int x0 = (int)cx, y0 = (int)cy;
        bool At(int p) => vertical ? image[x0, p] : image[p, y0];
        int extreme = vertical ? image.Height : image.Width;
        int fixedAxis = vertical ? y0 : x0;
        if (fixedAxis < 0 || fixedAxis >= extreme || !At(fixedAxis)) return null;
        Span<int> runs = [0, 0, 0, 0, 0];
        int p = fixedAxis;
        while (p >= 0 && At(p)) { runs[2]++; p--; }
        while (p >= 0 && !At(p)) { runs[1]++; p--; }
        while (p >= 0 && At(p)) { runs[0]++; p--; }
        p = fixedAxis + 1;
        while (p < extreme && At(p)) { runs[2]++; p++; }
        while (p < extreme && !At(p)) { runs[3]++; p++; }
        while (p < extreme && At(p)) { runs[4]++; p++; }
        int total = runs[0] + runs[1] + runs[2] + runs[3] + runs[4];
        if (5 * Math.Abs(total - expectedTotal) >= 2 * expectedTotal) return null;
        if (!IsFinderRatio(runs)) return null;
        module = total / 7.0;
        return p - runs[4] - runs[3] - runs[2] / 2.0;
    }
}
