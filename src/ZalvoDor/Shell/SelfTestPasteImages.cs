using System.Windows;
using System.Windows.Media.Imaging;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Runs clipboard data objects, built by hand, through what a paste does with a picture as an annotation and writes
/// a report.
/// </summary>
internal static class SelfTestPasteImages
{
    /// <summary>
    /// The entry point. When the switch is on, runs every check and quits and reports whether it ran.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        // The switch compares verbatim, so a caller writing "--SELFTEST-PASTE-IMAGES" would skip the self test.
        if (args.Length != 2 || args[0] != "--selftest-paste-images")
        {
            return false;
        }

        // Resolving the path here means a relative folder is taken against the current directory,
        // and the report lands in the same place.
        var folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);

        var report = new List<string>();
        // This starts as a failure and only turns to 0 once every check has passed, so any
        // exception leaves exit code 1.
        var code = 1;
        Window? window = null;
        try
        {
            Settings.UseFolder(Path.Combine(folder, "settings"));
            App.InitializeKit();
            LocaleManager.Apply(Locale.EnUS);
            // The window is passed by ref so one created partway through is still closed below
            // when a later check throws.
            Run(report, ref window);
            code = 0;
        }
        catch (Exception exception)
        {
            report.Add(exception.ToString());
        }

        window?.Close();
        // The report is written on failure too, with the exception as its last line.
        File.WriteAllLines(Path.Combine(folder, "paste-images-report.txt"), report);
        App.Instance.Shutdown(code);
        // This returns true whenever the switch matched, pass or fail; the exit code carries the
        // result.
        return true;
    }

    /// <summary>
    /// A small picture of one colour, frozen.
    /// </summary>
    private static BitmapSource Picture(int w, int h, byte r, byte g, byte b, byte a)
    {
        // There are four bytes per pixel, e.g. 30 by 20 gives 2400 bytes, with a stride of 120.
        var pixels = new byte[w * h * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // BGRA.
            pixels[i] = b;
            pixels[i + 1] = g;
            pixels[i + 2] = r;
            pixels[i + 3] = a;
        }

        var bitmap = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, w * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// One pixel of a picture, as BGRA.
    /// </summary>
    private static byte[] At(BitmapSource bitmap, int x, int y)
    {
        var pixel = new byte[4];
        // Converting to Bgra32 fixes the byte order whatever format the source has, so index 2 is
        // red and index 3 is alpha.
        new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0)
            .CopyPixels(new System.Windows.Int32Rect(x, y, 1, 1), pixel, 4, 0);
        return pixel;
    }

    private static void Expect(bool ok, string message)
    {
        if (!ok)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// All the checks, reporting each as it passes and throwing at the first that fails.
    /// </summary>
    private static void Run(List<string> report, ref Window? window)
    {
        // The PNG variant is preferred, and its transparency is kept.
        var source = Picture(30, 20, 200, 40, 40, 128);
        // The bitmap variant is opaque blue, so reading red 200 and alpha 128 can only come from
        // the PNG.
        var both = new DataObject();
        both.SetData("PNG", new MemoryStream(ImageOutput.EncodePng(source)));
        both.SetData(DataFormats.Bitmap, Picture(30, 20, 0, 0, 255, 255));
        var image = ClipboardImages.Read(both);
        Expect(image != null, "The PNG clipboard picture was not read.");
        var corner = At(image!, 5, 5);
        Expect(image!.PixelWidth == 30 && corner[3] == 128 && corner[2] == 200,
            "The PNG variant was not preferred or lost its transparency.");

        // Without a PNG, the bitmap is used, with the alpha it carries.
        var bitmap = new DataObject();
        bitmap.SetData(DataFormats.Bitmap, Picture(16, 9, 10, 220, 10, 255));
        var fallback = ClipboardImages.Read(bitmap);
        Expect(fallback != null && fallback!.PixelWidth == 16 && At(fallback, 1, 1)[1] == 220,
            "The standard bitmap variant was not read.");
        Expect(ClipboardImages.Read(new DataObject(DataFormats.UnicodeText, "not a picture")) == null,
            "Text was taken for a picture.");
        report.Add("PNG preferred with alpha, bitmap fallback, text ignored PASS");

        // A declared size past the cap is refused before the picture is allocated.
        var huge = new DataObject();
        huge.SetData("PNG", new MemoryStream(SelfTestImageImport.OversizedPng()));
        try
        {
            ClipboardImages.Read(huge);
            throw new InvalidOperationException("A 900 megapixel paste was decoded.");
        }
        catch (ImageTooLargeException)
        {
        }

        report.Add("oversized paste refused PASS");

        // A damaged PNG falls back to the bitmap behind it.
        var broken = new DataObject();
        // These seven bytes are too short to be a whole picture.
        broken.SetData("PNG", new MemoryStream([0x89, 0x50, 0x4E, 0x47, 1, 2, 3]));
        broken.SetData(DataFormats.Bitmap, Picture(8, 8, 1, 2, 3, 255));
        var fell = ClipboardImages.Read(broken);
        Expect(fell != null && fell!.PixelWidth == 8, "A damaged PNG did not fall back to the bitmap variant.");
        report.Add("damaged PNG falls back to the bitmap PASS");

        // And a picture becomes an annotation: placed, selectable, exported, turnable, and saved.
        var canvas = new EditorCanvas();
        // The window is shown far off screen and not activated, so layout and rendering run
        // without taking focus.
        window = new Window
        {
            Content = canvas,
            Width = 500,
            Height = 400,
            Left = -20000,
            Top = -20000,
            ShowActivated = false,
            WindowStyle = WindowStyle.None,
        };
        window.Show();

        var document = new EditorDocument(Picture(300, 200, 20, 20, 20, 255));
        canvas.Document = document;
        window.UpdateLayout();

        // This 40 by 20 picture is 2:1, and the shape checks below depend on that ratio.
        var red = Picture(40, 20, 250, 250, 0, 255);
        Expect(canvas.InsertImage(red) && canvas.Selected is ImageAnnotation, "The picture was not placed and selected.");
        var placed = (ImageAnnotation)canvas.Selected!;
        var inside = new Point(placed.Box.X + placed.Box.Width / 2, placed.Box.Y + placed.Box.Height / 2);
        Expect(At(document.Render(), (int)inside.X, (int)inside.Y)[2] == 250, "The placed picture did not export.");

        // Resizing it keeps its shape.
        canvas.ResizeSelected(new Vector(40, 0));
        var resized = (ImageAnnotation)canvas.Selected!;
        Expect(Math.Abs(resized.Box.Width / resized.Box.Height - 2) < 0.01 &&
               resized.Box.Width == placed.Box.Width + 40, "Resizing did not keep the picture's shape.");

        // Turning the capture turns the picture too.
        document.Rotate(true);
        var turned = document.State.Items.OfType<ImageAnnotation>().Single();
        Expect(turned.Image.PixelWidth == 20 && turned.Image.PixelHeight == 40 &&
               Math.Abs(turned.Box.Height / turned.Box.Width - 2) < 0.01,
            "Turning the capture did not turn the placed picture.");
        report.Add("placed object exports, keeps shape, turns with the capture PASS");

        // And it survives the mark format.
        var written = MarksFormat.Write(document.State.Items);
        var reread = MarksFormat.Read(written)?.OfType<ImageAnnotation>().Single()
                     ?? throw new InvalidOperationException("The placed picture did not survive the mark format.");
        // The box must match exactly, not within a tolerance.
        Expect(reread.Box == turned.Box && reread.Image.PixelWidth == 20 &&
               At(reread.Image, 3, 3)[2] == 250,
            "The stored placed picture changed.");
        report.Add("placed picture round trips through the album format PASS");
    }
}
