/*
 * Checks the CoverFlow perspective zoom by rendering the same eleven-card shelf twice, once with
 * zoom off and once with it on, and measuring the red front card along the middle pixel row of
 * each render. TryRun claims the command line, points settings at a subfolder and starts RunAsync
 * without awaiting it. RunAsync compares the two spans, writes a report and two PNGs into the
 * given folder, and shuts the app down with code 0 on a pass or 1 on any exception.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>The carousel's perspective zoom brings the front card towards the viewer: with it on, the front card is
/// drawn wider than with it off, and stays centred either way. Launch with --selftest-carousel-perspective &lt;folder&gt;.</summary>
internal static class SelfTestCarouselPerspective
{
    internal static bool TryRun(string[] args)
    {
        // Exactly two arguments are accepted; anything else returns false so normal startup goes
        // on.
        if (args.Length != 2 || args[0] != "--selftest-carousel-perspective") return false;
        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        Settings.UseFolder(Path.Combine(folder, "settings"));
        App.InitializeKit();
        // Not awaited: true tells the caller the arguments were handled, and RunAsync ends the app
        // itself through Shutdown.
        _ = RunAsync(folder);
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var report = new List<string>();
        int code = 1;
        try
        {
            var flat = await FrontCardAsync(folder, zoom: false);
            var zoomed = await FrontCardAsync(folder, zoom: true);
            report.Add($"front card without zoom: {flat.Left}..{flat.Right}; with zoom: {zoomed.Left}..{zoomed.Right}");
            // A card counts as centred when the midpoint of its red span is within 4 px of the
            // view's middle, e.g. span 400..499 in a 900 px view gives 449.5 against 450.
            foreach (var (left, right, width) in new[] { flat, zoomed })
                if (Math.Abs((left + right) / 2.0 - width / 2.0) > 4)
                    throw new InvalidOperationException("The front card must stay centred in the view.");
            // Equal widths fail as well as a narrower zoomed card.
            if (zoomed.Right - zoomed.Left <= flat.Right - flat.Left)
                throw new InvalidOperationException("Perspective zoom must bring the front card towards the viewer.");
            report.Add("CoverFlow: perspective zoom enlarges the centred front card PASS");
            code = 0;
        }
        catch (Exception e) { report.Add(e.ToString()); }
        // Written whether the checks passed or threw, so exit code 1 always comes with the
        // exception text.
        File.WriteAllLines(Path.Combine(folder, "carousel-perspective-report.txt"), report);
        App.Instance.Shutdown(code);
    }

    /// <summary>Renders a shelf whose front card is red among grey ones and finds the red span on the middle row.</summary>
    private static async Task<(int Left, int Right, int Width)> FrontCardAsync(string folder, bool zoom)
    {
        BitmapSource Solid(Color color)
        {
            // 64×40 pixels of one colour, four bytes each in Bgra32's blue, green, red, alpha
            // order, fully opaque.
            var pixels = Enumerable.Range(0, 64 * 40).SelectMany(_ => new[] { color.B, color.G, color.R, (byte)255 }).ToArray();
            var image = BitmapSource.Create(64, 40, 96, 96, PixelFormats.Bgra32, null, pixels, 64 * 4);
            image.Freeze();
            return image;
        }
        BitmapSource red = Solid(Colors.Red), grey = Solid(Colors.Gray);
        // Eleven items with ids 0 to 10; only id 5 gets the red picture, and SelectedIndex 5 below
        // selects that item.
        var flow = new CoverFlow
        {
            ThumbnailSource = item => item.Id == 5 ? red : grey,
            Items = Enumerable.Range(0, 11).Select(i => new CaptureItem(i, DateTime.Today, 64, 40, "window", "Picture " + i, null)).ToArray(),
            ViewHeight = 1.52,
            ViewCenterY = 0.255,
            PerspectiveZoomEnabled = zoom,
        };
        // Far off screen and not activated, so the test takes no focus, yet the window is shown so
        // the control lays out and can be rendered.
        var window = new Window
        {
            Content = flow, Width = 900, Height = 300, Left = -20000, Top = -20000,
            ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual,
        };
        try
        {
            window.Show();
            flow.SelectedIndex = 5;
            await Task.Delay(1200);
            var bitmap = new RenderTargetBitmap((int)flow.ActualWidth, (int)flow.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(flow);
            ImageOutput.SavePng(bitmap, Path.Combine(folder, zoom ? "zoomed.png" : "flat.png"));
            int stride = bitmap.PixelWidth * 4, y = bitmap.PixelHeight / 2;
            var row = new byte[stride];
            bitmap.CopyPixels(new Int32Rect(0, y, bitmap.PixelWidth, 1), row, stride, 0);
            int left = -1, right = -1;
            for (int x = 0; x < bitmap.PixelWidth; x++)
            {
                byte b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2];
                // Pbgra32 rows hold blue, green, red in that order; a pixel is red when red is at
                // least 160 and green and blue at most 80, which rejects the grey cards at 128
                // each.
                if (r < 160 || g > 80 || b > 80) continue;
                if (left < 0) left = x;
                right = x;
            }
            if (left < 0) throw new InvalidOperationException("The front card is not drawn on the middle row.");
            return (left, right, bitmap.PixelWidth);
        }
        finally { window.Close(); }
    }
}
