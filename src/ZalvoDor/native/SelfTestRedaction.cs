/*
 * Runs a check that a redaction box blacks out exactly the pixels it touches, on a synthetic 12×12
 * bitmap, after placing it, moving it by a fractional offset and cropping the image. After each
 * stage Check renders the document to a PNG in the given folder and reads it back as Bgra32. It
 * then compares every pixel: those under the box must be opaque black, and all others must equal
 * the source pixel shifted by the crop origin. Results go to redaction-report.txt, and the app
 * exits with 0 only if all three stages pass.
 */
using System.IO;
using ZalvoDor.Editor;
using EditorAnnotation = ZalvoDor.Editor.Annotation;

namespace ZalvoDor.Shell;

internal static class SelfTestRedaction
{
    private const int Size = 12;

    internal static bool TryRun(string[] args)
    {
        // Only this exact two-argument form runs the test; anything else returns false before any
        // folder is created.
        if (args.Length != 2 || args[0] != "--selftest-redaction")
            return false;

        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        var report = new System.Collections.Generic.List<string>();
        int code = 1;
        try
        {
            var source = Pattern();
            var box = new Editor.ShapeAnnotation(
                Editor.ShapeKind.Redact, new System.Windows.Point(2.25, 3.5),
                new System.Windows.Point(5.5, 7.75),
                System.Windows.Media.Colors.Black, 1, false);

            var document = new Editor.EditorDocument(source, null, default);
            document.Add(box);
            Check(report, "placed", folder, document, source, 0, 0, box);

            // Move the box by a fractional offset.
            var moved = (ShapeAnnotation)box.Offset(new System.Windows.Vector(1.4, 0.3));
            document.Replace(box, moved);
            Check(report, "moved", folder, document, source, 0, 0, moved);

            // Crop the image: the box still covers the pixels under it.
            if (!document.Crop(new System.Windows.Int32Rect(1, 2, Size - 3, Size - 3)))
                throw new InvalidOperationException("Crop was refused.");
            // Crop origin (1, 2) is the offset, so result pixel (x, y) is compared with source
            // pixel (x+1, y+2) in a 9×9 image; the box is read back from the document state rather
            // than reusing moved.
            Check(report, "cropped", folder, document, source, 1, 2,
                (ShapeAnnotation)document.State.Items[0]);
            code = 0;
        }
        catch (Exception error) { report.Add(error.ToString()); }

        // The report is written even after a failure, with the exception text as its last line.
        File.WriteAllLines(Path.Combine(folder, "redaction-report.txt"), report);
        App.Instance.Shutdown(code);
        return true;
    }

    private static System.Windows.Media.Imaging.BitmapSource Pattern()
    {
        // Distinct values per channel and per pixel.
        var bytes = new byte[Size * Size * 4];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                int i = (y * Size + x) * 4;
                // Blue rises 17 per column from 40, green 15 per row from 60 and red falls 9 per
                // column from 240; at 11 they reach 227, 225 and 141, so no byte wraps and any
                // shifted pixel mismatches.
                bytes[i] = (byte)(40 + x * 17);
                bytes[i + 1] = (byte)(60 + y * 15);
                bytes[i + 2] = (byte)(240 - x * 9);
                bytes[i + 3] = 255;
            }
        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
            Size, Size, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bytes, Size * 4);
        bitmap.Freeze();
        return bitmap;
    }

    private static void Check(
        System.Collections.Generic.List<string> report, string name, string folder,
        Editor.EditorDocument document, System.Windows.Media.Imaging.BitmapSource source,
        int ox, int oy, ShapeAnnotation box)
    {
        string path = Path.Combine(folder, name + ".png");
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(document.Render()));
        using (var out_ = File.Create(path))
            encoder.Save(out_);

        System.Windows.Media.Imaging.BitmapSource result;
        // The reload checks the encoded PNG rather than the in-memory render; OnLoad reads the
        // pixels before the stream closes.
        using (var in_ = File.OpenRead(path))
            result = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                System.Windows.Media.Imaging.BitmapFrame.Create(in_,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad),
                System.Windows.Media.PixelFormats.Bgra32, null, 0);

        int w = result.PixelWidth, h = result.PixelHeight;
        var got = new byte[w * h * 4];
        result.CopyPixels(got, w * 4, 0);
        var orig = new byte[Size * Size * 4];
        source.CopyPixels(orig, Size * 4, 0);

        var rect = box.Box;
        int covered = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                int j = ((y + oy) * Size + x + ox) * 4;
                // A pixel covers x to x+1, so it counts when any part overlaps the box: a box
                // spanning 2.25 to 5.5 across and 3.5 to 7.75 down takes columns 2–5 and rows 3–7,
                // 20 pixels.
                bool inside = x + 1 > rect.Left && x < rect.Right
                    && y + 1 > rect.Top && y < rect.Bottom;
                if (inside)
                {
                    covered++;
                    // Bytes are in blue, green, red, alpha order, so the message reorders them as
                    // red, green, blue, alpha.
                    if (got[i] != 0 || got[i + 1] != 0 || got[i + 2] != 0 || got[i + 3] != 255)
                        throw new InvalidOperationException(
                            $"{name}: pixel {x},{y} under the redaction kept {got[i + 2]},{got[i + 1]},{got[i]},{got[i + 3]}.");
                }
                else if (got[i] != orig[j] || got[i + 1] != orig[j + 1]
                         || got[i + 2] != orig[j + 2] || got[i + 3] != orig[j + 3])
                    throw new InvalidOperationException(
                        $"{name}: pixel {x},{y} outside the redaction changed.");
            }

        report.Add($"{name}: size={w}x{h} covered={covered} ok");
    }
}
