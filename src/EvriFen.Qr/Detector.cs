using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriFen.Qr;

internal static class Detector
{
    /// <summary>
    /// The corner finder is the one opposite the longest side, because the two sides that meet at
    /// the corner are at right angles and the diagonal is the longest.
    /// </summary>
    public static (Finder TopLeft, Finder TopRight, Finder BottomLeft) Order(Finder a, Finder b, Finder c)
    {
        double ab = Dist(a, b), bc = Dist(b, c), ac = Dist(a, c);
        Finder corner, right, bottom;
        if (bc >= ab && bc >= ac) { corner = a; right = b; bottom = c; }
        else if (ac >= ab && ac >= bc) { corner = b; right = a; bottom = c; }
        else { corner = c; right = a; bottom = b; }
        // The sign of the cross product decides which remaining finder is on the right. With y
        // pointing down, corner (0,0), right (10,0) and bottom (0,10) give +100, so that order is
        // kept.
        double crossZ = (right.X - corner.X) * (bottom.Y - corner.Y) - (right.Y - corner.Y) * (bottom.X - corner.X);
        return crossZ > 0 ? (corner, right, bottom) : (corner, bottom, right);
    }

    /// <summary>
    /// Rejects a triple when module sizes or side lengths differ by more than a factor of 1.6, when
    /// the shorter side is under 10 modules, or when |cos| of the corner angle is 0.45 or more
    /// (outside roughly 63 to 117 degrees).
    /// </summary>
    public static bool Plausible(Finder tl, Finder tr, Finder bl)
    {
        double small = Math.Min(tl.ModuleSize, Math.Min(tr.ModuleSize, bl.ModuleSize));
        if (Math.Max(tl.ModuleSize, Math.Max(tr.ModuleSize, bl.ModuleSize)) > small * 1.6)
            return false;
        double top = Dist(tl, tr), lef = Dist(tl, bl);
        if (Math.Max(top, lef) > Math.Min(top, lef) * 1.6)
            return false;
        if (Math.Min(top, lef) < 10 * small)
            return false;
        return Math.Abs(((tr.X - tl.X) * (bl.X - tl.X) + (tr.Y - tl.Y) * (bl.Y - tl.Y)) / (top * lef)) < 0.45;
    }

    /// <summary>
    /// Finder centers sit 3.5 modules in from each edge, so their spacing is dimension minus 7. The
    /// result is snapped to 1 mod 4 because sizes are 4v+17: 24 and 23 become 25, and 22 becomes
    /// 21.
    /// </summary>
    public static int Dimension(Finder tl, Finder tr, Finder bl, double module)
    {
        int a = (int)Math.Round(Dist(tl, tr) / module);
        int b = (int)Math.Round(Dist(tl, bl) / module);
        int dimension = (a + b) / 2 + 7;
        return (dimension & 3) switch { 0 => dimension + 1, 2 => dimension - 1, 3 => dimension + 2, _ => dimension };
    }

    public static double ModuleSize(BitImage image, Finder tl, Finder tr, Finder bl)
    {
        // Measures the finder's width along the line toward another finder, then divides by its 7
        // modules.
        static double Across(BitImage image, Finder from, Finder toward)
        {
            double dist = Dist(from, toward);
            double dx = (toward.X - from.X) / dist, dy = (toward.Y - from.Y) / dist;
            static double WalkFrom(int sign, BitImage image, Finder from, double dx, double dy)
            {
                bool dark = true; int hops = 0;
                // The walk starts on the dark center, and the third colour change is the light
                // edge past the outer dark ring, 3.5 modules out. It gives up after 8 module sizes
                // and returns NaN.
                for (double t = 0; t < from.ModuleSize * 8; t += 0.25)
                {
                    bool here = image.At(from.X + sign * dx * t, from.Y + sign * dy * t);
                    if (here != dark)
                    {
                        dark = here;
                        if (++hops == 3) return t;
                    }
                }
                return double.NaN;
            }
            // Both walks together span 7 modules. The 0.25 offsets the step overshoot of the two
            // walks.
            return (WalkFrom(1, image, from, dx, dy) + WalkFrom(-1, image, from, dx, dy) - 0.25) / 7;
        }
        var module = new[] { Across(image, tl, tr), Across(image, tr, tl), Across(image, tl, bl), Across(image, bl, tl) }
            .Where(double.IsFinite).ToArray();
        // Falls back to the finders' own estimates when every walk fails.
        return module.Length == 0 ? (tl.ModuleSize + tr.ModuleSize + bl.ModuleSize) / 3 : module.Average();
    }

    public static IEnumerable<QrPoint> Alignments(BitImage image, Finder tl, Finder tr, Finder bl, int dimension)
    {
        // Dimension 21 has no alignment pattern, so nothing is yielded.
        if (dimension == 21) yield break;
        double span = dimension - 7;
        double stepX = (tr.X - tl.X) / span, stepY = (tr.Y - tl.Y) / span;
        double stepX2 = (bl.X - tl.X) / span, stepY2 = (bl.Y - tl.Y) / span;
        double module = (Math.Sqrt(stepX * stepX + stepY * stepY) + Math.Sqrt(stepX2 * stepX2 + stepY2 * stepY2)) / 2;
        // The alignment center lies span - 3 modules from the top-left center on both axes. For
        // dimension 25 that is 15 modules.
        double predX = tl.X + (span - 3) * (stepX + stepX2);
        double predY = tl.Y + (span - 3) * (stepY + stepY2);
        var candidates = new List<(double X, double Y, int Hits, double Dist)>();
        double win = 8 * module;
        // Scans 8 modules around the prediction in half-pixel steps.
        for (double y = Math.Max(0, predY - win); y < Math.Min(image.Height, predY + win); y += 0.5)
            for (double x = Math.Max(0, predX - win); x < Math.Min(image.Width, predX + win); x += 0.5)
            {
                if (!image.At(x, y)) continue;
                int hits = 0;
                // The 5x5 template is in module steps: the center and outer ring are dark and the
                // ring at distance 1 is light. Requiring 24 of 25 hits allows one mismatch.
                for (int ky = -2; ky <= 2; ky++)
                    for (int kx = -2; kx <= 2; kx++)
                        if (image.At(x + kx * stepX + ky * stepX2, y + kx * stepY + ky * stepY2) ==
                            (Math.Max(Math.Abs(kx), Math.Abs(ky)) != 1))
                            hits++;
                if (hits >= 24)
                    candidates.Add((x, y, hits, (x - predX) * (x - predX) + (y - predY) * (y - predY)));
            }
        // Yields the best candidates first: most hits, then nearest the prediction. Equal-hit
        // neighbours within one module are averaged, and all candidates within two modules are
        // then dropped, so each pattern is yielded once.
        while (candidates.Count > 0)
        {
            var best = candidates.OrderByDescending(c => c.Hits).ThenBy(c => c.Dist).First();
            var cluster = candidates.Where(cdd => Math.Abs(cdd.X - best.X) < module && Math.Abs(cdd.Y - best.Y) < module && cdd.Hits == best.Hits).ToArray();
            yield return new QrPoint(cluster.Average(cc => cc.X), cluster.Average(cc => cc.Y));
            candidates.RemoveAll(cdd => Math.Abs(cdd.X - best.X) < module * 2 && Math.Abs(cdd.Y - best.Y) < module * 2);
        }
    }

    public static Placement Place(Finder tl, Finder tr, Finder bl, int dimension, QrPoint? alignment = null, bool bilinear = false)
    {
        // In module space the anchors are the finder centers at 3.5. The fourth anchor is the
        // alignment center at dimension - 6.5, or without one, the parallelogram completion of the
        // finders. The order tl, tr, bottom-right, bl runs around the quad.
        double e = dimension - 3.5;
        var src = new[] { new QrPoint(3.5, 3.5), new QrPoint(e, 3.5), new QrPoint(0, 0), new QrPoint(3.5, e) };
        var image = new[]
        {
            new QrPoint(tl.X, tl.Y), new QrPoint(tr.X, tr.Y), new QrPoint(0, 0),
            new QrPoint(bl.X, bl.Y),
        };
        if (alignment is { } align)
        {
            src[2] = new QrPoint(dimension - 6.5, dimension - 6.5);
            image[2] = align;
        }
        else
        {
            src[2] = new QrPoint(e, e);
            image[2] = new QrPoint(tr.X - tl.X + bl.X, tr.Y - tl.Y + bl.Y);
        }
        QrPoint? fit = null;
        if (bilinear && alignment is { } fitAlign)
        {
            // s is the alignment offset divided by the finder spacing. fit solves tl + s(tr-tl) +
            // s(bl-tl) + s²·fit = alignment for the quadratic term.
            double span = (dimension - 10) / (double)(dimension - 7);
            fit = new QrPoint(
                (fitAlign.X - tl.X - span * (tr.X + bl.X - 2 * tl.X)) / (span * span),
                (fitAlign.Y - tl.Y - span * (tr.Y + bl.Y - 2 * tl.Y)) / (span * span));
        }
        return new Placement(Perspective.Between(src, image), dimension, tl, tr, bl, fit);
    }

    public static bool[,] Sample(BitImage image, Placement placement)
    {
        int d = placement.Dimension;
        var modules = new bool[d, d];
        for (int r = 0; r < d; r++)
            for (int c = 0; c < d; c++)
            {
                // Samples at module centers. The result is indexed [row, column].
                var p = placement.Map(c + 0.5, r + 0.5);
                modules[r, c] = image.At(p.X, p.Y);
            }
        return modules;
    }

    public static QrPoint[] Corners(Placement placement)
    {
        int d = placement.Dimension;
        // These are the outer symbol corners, clockwise from top-left.
        return [placement.Map(0, 0), placement.Map(d, 0), placement.Map(d, d), placement.Map(0, d)];
    }

    internal static double Dist(Finder a, Finder b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
