/*
 * Finds and decodes QR codes in an 8-bit greyscale image. The image is binarised twice, once with
 * a global threshold and once with a local one, and each result is also read inverted. All four
 * images feed one shared results list. For each image, ReadAll ranks triples of finder patterns
 * and derives a grid size from them. It then tries nearby sizes and alignment points until Decode
 * accepts a sampled matrix. Decode checks the version, reads the format, error-corrects the data
 * and decodes its segments.
 */
namespace EvriFen.Qr;

/// <summary>A pixel coordinate in greyscale image space.</summary>
public readonly record struct QrPoint(double X, double Y);

/// <summary>A decoded QR Code.</summary>
public sealed record QrResult(string Text, int Version, QrErrorCorrection ErrorCorrection,
                              IReadOnlyList<QrPoint> Corners);

/// <summary>Reads QR Codes from 8-bit greyscale images.</summary>
public static class QrReader
{
    /// <summary>
    /// Finds and decodes every QR Code in a greyscale image. Two binarisations are tried - a
    /// single global threshold, plus an adaptive one for crumpled, stained or unevenly lit pages -
    /// and each is also read with inverted polarity for white-on-black codes.
    /// </summary>
    /// <param name="gray">Row-major pixels; 0 is black, 255 is white.</param>
    /// <param name="width">Image width in pixels.</param>
    /// <param name="height">Image height in pixels.</param>
    public static IReadOnlyList<QrResult> Read(byte[] gray, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gray);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // The long cast keeps width times height from overflowing int before the comparison.
        if (gray.Length != (long)width * height)
        {
            throw new ArgumentException("The pixel buffer length must equal width times height.",
                                        nameof(gray));
        }

        var results = new List<QrResult>();
        // The order matters because results is shared: later passes skip finders that lie inside
        // codes already found.
        BitImage global = Binarizer.Global(gray, width, height);
        ReadAll(global, results);
        ReadAll(global.Inverted(), results);
        BitImage local = Binarizer.Local(gray, width, height);
        ReadAll(local, results);
        ReadAll(local.Inverted(), results);
        return results;
    }

    private static void ReadAll(BitImage image, List<QrResult> results)
    {
        List<Finder> found = FinderLocator.Find(image);
        // Finders are marked as used only after a successful decode and only within this image.
        var usedFinders = new HashSet<Finder>();
        foreach ((Finder first, Finder second, Finder third) in Triples(found))
        {
            // A triple is skipped if any of its finders already helped decode a code, or if a
            // finder centre lies inside the corners of any result so far, including results from
            // earlier binarisations.
            if (usedFinders.Contains(first) || usedFinders.Contains(second) || usedFinders.Contains(third) ||
                results.Any(r => Inside(r.Corners, first) || Inside(r.Corners, second) ||
                                 Inside(r.Corners, third)))
            {
                continue;
            }

            (Finder a, Finder b, Finder c) = Detector.Order(first, second, third);
            if (!Detector.Plausible(a, b, c))
            {
                continue;
            }

            double module = Detector.ModuleSize(image, a, b, c);
            int dimension = Detector.Dimension(a, b, c, module);
            // A QR grid side is 17 + 4 × version, so 21 to 177 covers versions 1 to 40.
            if (dimension is < 21 or > 177)
            {
                continue;
            }

            QrResult? decoded = null;
            // The estimated size is tried first, then one version smaller and one version larger,
            // to allow for a module size measured slightly off.
            foreach (int candidate in new[] { dimension, dimension - 4, dimension + 4 })
            {
                if (candidate is < 21 or > 177)
                {
                    continue;
                }

                decoded = Decode(image, Detector.Place(a, b, c, candidate));
                if (decoded is not null)
                {
                    break;
                }

                // For each alignment point found, the grid is placed with that point and, if that
                // fails, placed again with the extra flag set.
                foreach (QrPoint alignment in Detector.Alignments(image, a, b, c, candidate))
                {
                    decoded = Decode(image, Detector.Place(a, b, c, candidate, alignment));
                    decoded ??= Decode(image, Detector.Place(a, b, c, candidate, alignment, true));
                    if (decoded is not null)
                    {
                        break;
                    }
                }

                if (decoded is not null)
                {
                    break;
                }
            }

            if (decoded is not null)
            {
                results.Add(decoded);
                usedFinders.Add(first);
                usedFinders.Add(second);
                usedFinders.Add(third);
            }
        }
    }

    private static IEnumerable<(Finder First, Finder Second, Finder Third)> Triples(List<Finder> found)
    {
        // Only finders seen at least twice are kept, and at most the 40 with the most hits, which
        // caps the search at 9,880 triples. The score is the hit total divided by 1 + 4 × relative
        // module-size spread. For sizes 4, 4 and 5 the spread is about 1.333 / 4.333 ≈ 0.308, so
        // nine hits score about 9 / 2.23 ≈ 4.03.
        var considered = found.Where(x => x.Hits >= 2).OrderByDescending(x => x.Hits).Take(40).ToList();
        var ranked = new List<(Finder First, Finder Second, Finder Third, double Score)>();
        for (int i = 0; i < considered.Count; i++)
        {
            for (int j = i + 1; j < considered.Count; j++)
            {
                for (int k = j + 1; k < considered.Count; k++)
                {
                    double mean = (considered[i].ModuleSize + considered[j].ModuleSize +
                                   considered[k].ModuleSize) / 3;
                    double variance = (Math.Abs(considered[i].ModuleSize - mean) +
                                       Math.Abs(considered[j].ModuleSize - mean) +
                                       Math.Abs(considered[k].ModuleSize - mean)) / mean;
                    ranked.Add((considered[i], considered[j], considered[k],
                                (considered[i].Hits + considered[j].Hits + considered[k].Hits) /
                                (1 + 4 * variance)));
                }
            }
        }

        return ranked.OrderByDescending(t => t.Score).Select(t => (t.First, t.Second, t.Third));
    }

    private static bool Inside(IReadOnlyList<QrPoint> quad, Finder f)
    {
        bool inside = false;
        // Even–odd ray casting: each edge that straddles the finder's Y and crosses to the right
        // of its X toggles the result. The straddle test also ensures the division never has a
        // zero denominator.
        for (int i = 0, j = quad.Count - 1; i < quad.Count; j = i++)
        {
            if ((quad[i].Y > f.Y) != (quad[j].Y > f.Y) &&
                f.X < (quad[j].X - quad[i].X) * (f.Y - quad[i].Y) / (quad[j].Y - quad[i].Y) + quad[i].X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    private static QrResult? Decode(BitImage image, Placement placement)
    {
        bool[,] matrix = Detector.Sample(image, placement);
        // Inverts the size formula, so a 25-module grid gives version 2.
        int version = (placement.Dimension - 17) / 4;
        // If the version read from the matrix differs from the one implied by the placement, the
        // placement is rejected.
        if (MatrixDecoder.ReadVersion(matrix) != version)
        {
            return null;
        }

        (QrErrorCorrection level, int mask)? format = MatrixDecoder.ReadFormat(matrix);
        if (format is not { } f)
        {
            return null;
        }

        // Codewords are unmasked, split into their error-correction blocks and corrected with
        // Reed–Solomon; null means the errors were too many to correct.
        byte[]? data = MatrixDecoder.Deinterleave(MatrixDecoder.ReadCodewords(matrix, version, f.mask), version,
                                                  f.level, ReedSolomon.Correct);
        if (data is null)
        {
            return null;
        }

        string? text;
        try
        {
            text = Segments.Decode(data, version);
        }
        catch (InvalidDataException)
        {
            return null;
        }

        return text is null ? null : new QrResult(text, version, f.level, Detector.Corners(placement));
    }
}
