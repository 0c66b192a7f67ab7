/*
 * Runs a command-line self-test of the editor's whole-picture transforms and resizing, writing one
 * report line per passed check and exiting with 0 or 1. Source builds a 60 by 40 picture of four
 * flat colored quadrants. Run turns, mirrors, resizes, pads and auto-crops that picture while
 * tracking one step marker, checking single pixels with At and whole images with Same. The
 * redaction checks build pairs of documents that differ only in hidden pixels, and require their
 * renders and PNG exports to stay identical through resizes, undo and redo. Expect throws at the
 * first failed check, and TryRun records that exception in the report.
 */
using ZalvoDor.Editor;
using ZalvoDor.Services;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace ZalvoDor.Shell;

/// <summary>
/// Proves that turning and mirroring the picture also moves everything drawn on it, and that
/// undo puts all of it back exactly. A step marker left behind would point at the wrong
/// thing, which is worse than no marker at all.
/// </summary>
internal static class SelfTestEditorTransforms
{
    /// <summary>
    /// Colors are indexed top-left, top-right, bottom-left, bottom-right, and all four are
    /// distinct, so reading one pixel tells which source corner now sits there.
    /// </summary>
    private static readonly System.Windows.Media.Color[] Quadrant =
    [
        System.Windows.Media.Color.FromRgb(220, 30, 30), System.Windows.Media.Color.FromRgb(30, 200, 40),
        System.Windows.Media.Color.FromRgb(30, 40, 220), System.Windows.Media.Color.FromRgb(240, 220, 30),
    ];
    /// <summary>
    /// The picture is wider than tall, so a quarter turn visibly swaps the size. Both sides are
    /// even, so the quadrant split and the later halving to 30 by 20 land on whole pixels.
    /// </summary>
    private const int W = 60, H = 40;

    private static BitmapSource Source()
    {
        // The buffer holds 4 bytes per pixel, with rows stored one after another.
        byte[] pixels = new byte[W * H * 4];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // The top half picks index 0 or 1 and the bottom half 2 or 3, plus one on the
                // right half. For example, pixel (45, 30) takes 2 + 1 = 3, which is yellow.
                var c = Quadrant[(y < H / 2 ? 0 : 2) + (x >= W / 2 ? 1 : 0)];
                int i = (y * W + x) * 4;
                // Bytes are stored as blue, green, red, alpha to match Bgra32, with alpha fully
                // opaque.
                pixels[i] = c.B; pixels[i + 1] = c.G; pixels[i + 2] = c.R; pixels[i + 3] = 255;
            }
        var bmp = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, pixels, W * 4);
        // Freezing makes the bitmap immutable, so every later comparison against it sees the
        // original pixels.
        bmp.Freeze();
        return bmp;
    }

    private static System.Windows.Media.Color At(BitmapSource bmp, int x, int y)
    {
        var px = new byte[4];
        // Whatever the bitmap's format, it is converted to Bgra32 and a single pixel is copied out
        // with a 4-byte stride.
        new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0).CopyPixels(new System.Windows.Int32Rect(x, y, 1, 1), px, 4, 0);
        // The bytes are reordered from B, G, R, A into the alpha, red, green, blue order that
        // FromArgb takes.
        return System.Windows.Media.Color.FromArgb(px[3], px[2], px[1], px[0]);
    }

    private static void Expect(bool ok, string message)
    {
        // Throwing stops the whole run at the first failed check, and TryRun writes the message
        // into the report.
        if (!ok) throw new System.InvalidOperationException(message);
    }

    private static bool Same(BitmapSource a, BitmapSource b)
    {
        // Images of different sizes count as unequal before any pixel is read.
        if (a.PixelWidth != b.PixelWidth || a.PixelHeight != b.PixelHeight) return false;
        int width = a.PixelWidth, height = a.PixelHeight;
        byte[] first = new byte[width * height * 4], second = new byte[width * height * 4];
        // Both images go through the same Bgra32 conversion, so a format difference alone cannot
        // make them unequal. The comparison is then byte for byte, alpha included.
        new FormatConvertedBitmap(a, PixelFormats.Bgra32, null, 0).CopyPixels(first, width * 4, 0);
        new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0).CopyPixels(second, width * 4, 0);
        return first.AsSpan().SequenceEqual(second);
    }

    /// <summary>
    /// Paints a 10 by 10 white square at 15..24 in a gray 40 by 40 picture, redacts exactly that
    /// square and triples the size. No channel in the render may exceed 130, so any white smoothed
    /// across the redaction edge would fail the check.
    /// </summary>
    private static void UpscaleKeepsRedaction(System.Collections.Generic.List<string> report)
    {
        // A uniform mid-gray source lets the interpolation kernel carry at most clamp rounding.
        byte[] pixels = new byte[40 * 40 * 4];
        for (int y = 0; y < 40; y++)
            for (int x = 0; x < 40; x++)
            {
                byte tone = (x is >= 15 and < 25 && y is >= 15 and < 25) ? (byte)255 : (byte)128;
                int i = (y * 40 + x) * 4; pixels[i] = pixels[i + 1] = pixels[i + 2] = tone; pixels[i + 3] = 255;
            }
        var source = BitmapSource.Create(40, 40, 96, 96, PixelFormats.Bgra32, null, pixels, 40 * 4);
        source.Freeze();
        var document = new EditorDocument(source);
        document.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(15, 15), new System.Windows.Point(25, 25), System.Windows.Media.Colors.Black, 1, false));
        // Tripling maps the redaction to 45..75 on a 120 by 120 canvas.
        document.Scale(120, 120);
        var rendered = new FormatConvertedBitmap(document.Render(), PixelFormats.Bgra32, null, 0);
        var output = new byte[120 * 120 * 4];
        rendered.CopyPixels(output, 120 * 4, 0);
        int brightest = 0;
        // Takes the largest blue, green or red byte over all pixels and skips alpha.
        for (int i = 0; i < output.Length; i += 4) brightest = Math.Max(brightest, Math.Max(output[i], Math.Max(output[i + 1], output[i + 2])));
        report.Add($"upscaled redaction: brightest pixel {brightest} (gray is 128)");
        Expect(brightest <= 130, "Enlarging let the redacted pixels bleed past the redaction.");
    }

    /// <summary>
    /// Runs Check over four layouts: whole-pixel and opaque, fractional edges with translucent
    /// pixels, an inserted image partly outside the canvas, and a shrink to a new aspect ratio.
    /// </summary>
    private static void InsertedImageRedaction(System.Collections.Generic.List<string> report)
    {
        // Builds two documents whose base picture and inserted image differ only under the
        // redaction, in alpha too when transparent. After each resize, undo and redo, their
        // renders and PNG exports must still match, so no secret value reaches the output.
        void Check(string name, Rect box, System.Windows.Point a, System.Windows.Point b, bool transparent, int width, int height)
        {
            EditorDocument Make(byte secret)
            {
                var document = new EditorDocument(RedactionPicture(128, transparent));
                document.Add(new ImageAnnotation(RedactionPicture(secret, transparent), box));
                document.Add(new ShapeAnnotation(ShapeKind.Redact, a, b, System.Windows.Media.Colors.Black, 1, false));
                return document;
            }
            var first = Make(0);
            var second = Make(255);
            // The state before the resize is kept so that undo can be checked by object identity,
            // not just by pixels.
            var beforeState = first.State;
            var png = Export(first);
            // This check only proves the fixture. If the two documents already differed here, the
            // later comparisons would mean nothing.
            Expect(Same(first.Render(), second.Render()) && Same(png, Export(second)), name + ": the fixture did not hide the original secret.");
            first.Scale(width, height); second.Scale(width, height);
            bool rendered = Same(first.Render(), second.Render()), export = Same(Export(first), Export(second));
            report.Add($"inserted-image {name}: equal before resize=True, render after={rendered}, PNG after={export}");
            Expect(rendered && export, name + ": resizing exposed secret pixels under an inserted-image redaction.");
            // Resizing must keep the inserted image and the redaction as separate items in their
            // original order.
            Expect(first.State.Items.Count == 2 && first.State.Items[0] is ImageAnnotation && first.State.Items[1] is ShapeAnnotation { Kind: ShapeKind.Redact },
                name + ": resizing flattened or reordered editable objects.");
            // Pixel (2, 2) lies outside the covered square, so the inserted image's own bitmap
            // must come through with the same color and alpha.
            Expect(At(((ImageAnnotation)first.State.Items[0]).Image, 2, 2) == At(((ImageAnnotation)beforeState.Items[0]).Image, 2, 2),
                name + ": resizing changed uncovered image pixels or alpha.");
            var transformedState = first.State;
            first.Undo();
            // One undo must bring back the very same state object, and the export must match the
            // PNG taken before the resize.
            Expect(ReferenceEquals(beforeState, first.State) && Same(png, Export(first)), name + ": one undo did not restore the original objects and pixels.");
            first.Redo();
            Expect(ReferenceEquals(transformedState, first.State), name + ": redo did not restore the safe resized state.");
            // Only first went through undo and redo, yet both documents are in the same resized
            // state here. A second resize to an unrelated odd size must therefore also keep them
            // identical.
            first.Scale(137, 91); second.Scale(137, 91);
            Expect(Same(Export(first), Export(second)), name + ": a second resize exposed the secret.");
        }

        Check("integer opaque", new Rect(0, 0, 40, 40), new System.Windows.Point(15, 15), new System.Windows.Point(25, 25), false, 120, 120);
        // The redaction corners sit a fraction outside the 15..25 square, so it still covers every
        // secret pixel while its edges fall between pixels.
        Check("fractional transparent", new Rect(0.25, 0.5, 39.5, 38.75), new System.Windows.Point(14.25, 13.75), new System.Windows.Point(25.75, 26.25), true, 99, 77);
        // Shifted by (-5.25, -3.5), the secret square lands at about 9.75..19.75 across and
        // 11.5..21.5 down, which lies inside the 8.5..20.5 by 10.1..22.5 redaction.
        Check("clipped fractional", new Rect(-5.25, -3.5, 40, 40), new System.Windows.Point(8.5, 10.1), new System.Windows.Point(20.5, 22.5), true, 73, 51);
        // Shrinking 40 by 40 to 23 by 17 both reduces the size and changes the aspect ratio.
        Check("downscale", new Rect(0, 0, 40, 40), new System.Windows.Point(15, 15), new System.Windows.Point(25, 25), false, 23, 17);
    }

    /// <summary>
    /// Draws a 40 by 40 gray picture whose 10 by 10 square at 15..24 holds the secret tone. When
    /// transparent, alpha is 96 outside the square and 40 or 220 inside it depending on the secret,
    /// so both color and alpha must be hidden.
    /// </summary>
    private static BitmapSource RedactionPicture(byte secret, bool transparent = false)
    {
        const int Side = 40;
        byte[] pixels = new byte[Side * Side * 4];
        for (int y = 0; y < Side; y++)
            for (int x = 0; x < Side; x++)
            {
                int index = (y * Side + x) * 4;
                bool covered = x is >= 15 and < 25 && y is >= 15 and < 25;
                byte tone = covered ? secret : (byte)128;
                pixels[index] = pixels[index + 1] = pixels[index + 2] = tone;
                pixels[index + 3] = transparent
                    ? (covered ? (byte)(secret == 0 ? 40 : 220) : (byte)96)
                    : (byte)255;
            }
        var source = BitmapSource.Create(Side, Side, 96, 96, PixelFormats.Bgra32, null, pixels, Side * 4);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Stacks a base picture, a full-size secret image, a redaction and a small image on top, then
    /// triples the size. The top image spans 18..22, which becomes 54..66, so (60, 60) shows its
    /// white center over the redaction. Moving it 30 to the right uncovers the redaction there and
    /// turns that pixel black.
    /// </summary>
    private static void ResizePreservesImageLayers(System.Collections.Generic.List<string> report)
    {
        var document = new EditorDocument(RedactionPicture(128));
        document.Add(new ImageAnnotation(RedactionPicture(255), new Rect(0, 0, 40, 40)));
        document.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(15, 15), new System.Windows.Point(25, 25), System.Windows.Media.Colors.Black, 1, false));
        var top = RedactionPicture(255);
        document.Add(new ImageAnnotation(top, new Rect(18, 18, 4, 4)));
        document.Scale(120, 120);
        Expect(document.State.Items.Count == 3 &&
            document.State.Items[0] is ImageAnnotation &&
            document.State.Items[1] is ShapeAnnotation &&
            document.State.Items[2] is ImageAnnotation,
            "Resize changed the layer order or object types.");
        var upperImage = document.State.Items[2] as ImageAnnotation;
        // Resizing scales where the image is placed, not its bitmap, which must still equal top.
        Expect(Same(upperImage!.Image, top) && At(Export(document), 60, 60) == System.Windows.Media.Colors.White,
            "A redaction damaged a picture above it.");
        var movedUpper = upperImage.Offset(new System.Windows.Vector(30, 0));
        document.Replace(upperImage, movedUpper);
        Expect(ReferenceEquals(document.State.Items[2], movedUpper) && At(Export(document), 60, 60) == System.Windows.Media.Colors.Black,
            "The resized image object could not be moved independently.");
        document.Undo();
        Expect(At(Export(document), 60, 60) == System.Windows.Media.Colors.White, "Undo did not restore the moved image object.");
        report.Add("image layer order, independent movement, upper-layer pixels and undo PASS");
    }

    /// <summary>
    /// Gives the redaction a stored color with alpha 40 over a translucent base. Only an opaque
    /// black rendering can make the 0 and 255 secrets look alike, and the pair must still match
    /// after a resize.
    /// </summary>
    private static void BaseRedactionUsesOpaqueBlack(System.Collections.Generic.List<string> report)
    {
        EditorDocument Make(byte secret)
        {
            var document = new EditorDocument(RedactionPicture(secret, transparent: true));
            document.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(15, 15), new System.Windows.Point(25, 25),
                System.Windows.Media.Color.FromArgb(40, 255, 32, 64), 1, false));
            return document;
        }

        var first = Make(0);
        var second = Make(255);
        Expect(Same(Export(first), Export(second)), "The base-image fixture did not hide the secret.");
        first.Scale(120, 120);
        second.Scale(120, 120);
        bool equal = Same(Export(first), Export(second));
        report.Add($"base-image redaction with stored translucent color: equal after resize={equal}");
        Expect(equal, "Resize used the stored redaction color instead of its opaque black rendering.");
    }

    /// <summary>
    /// Renders, encodes to PNG and decodes again, so checks see what a saved file would hold.
    /// OnLoad reads the pixels before the stream is disposed.
    /// </summary>
    private static BitmapSource Export(EditorDocument doc)
    {
        using var stream = new MemoryStream(ImageOutput.EncodePng(doc.Render()));
        return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }

    /// <summary>
    /// Each step starts from the state the previous step left, so reordering the steps changes what
    /// the coordinates below mean.
    /// </summary>
    private static void Run(System.Collections.Generic.List<string> report)
    {
        var source = Source();
        var doc = new EditorDocument(source);
        // The marker is read from the current state on each call instead of being held, so every
        // check sees the marker the latest transform or undo left in place.
        StepAnnotation Step() => (StepAnnotation)doc.State.Items[0];
        doc.Add(new StepAnnotation(new System.Windows.Point(10, 10), 1, System.Windows.Media.Colors.White, 8));

        // Turn once. The image is now 40 wide and 60 tall, and the corners moved with it.
        doc.Rotate(clockwise: true);
        Expect(doc.PixelWidth == H && doc.PixelHeight == W, "Rotating did not swap the size.");
        // A clockwise turn sends the red top-left corner to the top-right, near x = 37, and the
        // blue bottom-left corner to the top-left.
        Expect(At(doc.Image, H - 3, 2) == Quadrant[0] && At(doc.Image, 2, 2) == Quadrant[2], "Clockwise turn put the corners in the wrong place.");
        // Points map from (x, y) to (H - y, x), so the marker at (10, 10) lands at (30, 10).
        Expect(Step().Center == new System.Windows.Point(H - 10, 10), "The step did not turn with the picture: " + Step().Center);
        Expect(doc.Render().PixelWidth == H, "Export did not take the turned size.");

        // Turn back and everything is back where it started, exactly.
        doc.Rotate(clockwise: false);
        Expect(Same(doc.Image, source) && Step().Center == new System.Windows.Point(10, 10), "Turning back did not restore the picture and step exactly.");
        report.Add("rotate clockwise and back: exact pixels and mark position PASS");

        doc.Flip(horizontal: true);
        // Mirroring left to right maps x to W - x, so red appears near x = 57 and the marker moves
        // to (50, 10).
        Expect(At(doc.Image, W - 3, 2) == Quadrant[0] && Step().Center == new System.Windows.Point(W - 10, 10), "Mirroring left to right went wrong.");
        // The second horizontal mirror reverses the first. The vertical mirror that follows maps y
        // to H - y and sends the marker to (10, 30).
        doc.Flip(horizontal: true);
        doc.Flip(horizontal: false);
        Expect(At(doc.Image, 2, H - 3) == Quadrant[0] && Step().Center == new System.Windows.Point(10, H - 10), "Mirroring top to bottom went wrong.");
        doc.Flip(horizontal: false);
        Expect(Same(doc.Image, source), "Mirroring twice did not restore the picture.");
        report.Add("mirror both ways and back: exact PASS");

        // Halving both sides moves the marker from (10, 10) to (5, 5) and shrinks its width from 8
        // to 4.
        doc.Scale(30, 20);
        Expect(doc.PixelWidth == 30 && doc.PixelHeight == 20 && doc.Render().PixelWidth == 30, "Resizing did not take the new size.");
        Expect(Step().Center == new System.Windows.Point(5, 5) && Math.Abs(Step().Width - 4) < 0.01, "The step did not scale with the picture.");
        Expect(At(doc.Image, 2, 2) == Quadrant[0] && At(doc.Image, 27, 17) == Quadrant[3], "The resized picture lost its corners.");
        doc.Undo();
        Expect(Same(doc.Image, source) && Step().Center == new System.Windows.Point(10, 10), "One undo did not restore the original size.");
        report.Add("resize to half and undo PASS");

        var paper = System.Windows.Media.Color.FromRgb(128, 128, 128);
        // An 8-pixel margin makes the picture 76 by 56, with the source starting at (8, 8) and the
        // marker at (18, 18).
        doc.AddMargin(8, paper);
        Expect(doc.PixelWidth == W + 16 && doc.PixelHeight == H + 16 && At(doc.Image, 0, 0) == paper && At(doc.Image, 8, 8) == Quadrant[0], "The margin is the wrong size or color.");
        Expect(Step().Center == new System.Windows.Point(18, 18), "Marks did not move inside the margin.");
        Expect(doc.AutoCrop(12), "Auto crop found no border to trim.");
        Expect(Same(doc.Image, source) && Step().Center == new System.Windows.Point(10, 10), "Auto crop did not trim exactly the margin.");
        // Every edge of the quadrant picture spans two colors. With the margin gone there is no
        // uniform border, so a second auto crop must return false.
        Expect(!doc.AutoCrop(12), "Auto crop trimmed a picture that has no plain border.");
        report.Add("margin and auto crop round trip PASS");
    }

    internal static bool TryRun(string[] args)
    {
        // Any other command line returns false and runs nothing.
        if (args.Length != 2 || args[0] != "--selftest-editor-transforms") return false;
        var folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        var report = new System.Collections.Generic.List<string>();
        // The exit code stays 1 unless every check completes.
        int exit = 1;
        try
        {
            Run(report);
            UpscaleKeepsRedaction(report);
            InsertedImageRedaction(report);
            ResizePreservesImageLayers(report);
            BaseRedactionUsesOpaqueBlack(report);
            exit = 0;
        }
        catch (System.Exception ex) { report.Add(ex.ToString()); }
        // The report is written before shutdown whatever the outcome, so a failed run still leaves
        // its evidence.
        File.WriteAllLines(Path.Combine(folder, "editor-transforms-report.txt"), report);
        App.Instance.Shutdown(exit);
        return true;
    }
}
