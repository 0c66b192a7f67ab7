/*
 * Runs a self-test of the CoverFlow carousel when the program is started with
 * "--selftest-carousel" and a folder. Each check uses a window placed far off screen. A 40-picture
 * jump must drop the starting cards within 100 ms and settle on a centred card within about a
 * second. A mouse-down followed by a move with the real button up must not leave the mouse
 * captured. A very wide shelf must build more than 19 cards whose drawn pixels reach both edges.
 * Results go to carousel-report.txt in the folder, and the app shuts down with exit code 0 only if
 * every check passed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using ZalvoDor.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestCarousel
{
    /// <summary>
    /// Any other argument shape returns false so the caller can try other modes; on a match the
    /// test task is discarded unawaited, because RunAsync catches its own failures, writes the
    /// report and shuts the app down itself.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-carousel") return false;
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        // Stays 1 unless the try block runs to its last line.
        var code = 1;
        Window? window = null;
        Directory.CreateDirectory(folder);
        var report = new List<string>();
        try
        {
            var items = Enumerable.Range(0, 80)
                .Select(i => new CaptureItem(i, DateTime.Today, 320, 200, "window", "Picture " + i, null)).ToArray();
            // Four bytes per Bgra32 pixel: 320 * 200 * 4 = 256000 bytes, every pixel filled with
            // the same opaque colour (alpha 255).
            var pixels = new byte[320 * 200 * 4];
            for (var i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = 170; pixels[i + 1] = 110; pixels[i + 2] = 60; pixels[i + 3] = 255;
            }
            var image = BitmapSource.Create(320, 200, 96, 96,
                PixelFormats.Bgra32, null, pixels, 320 * 4);
            // The single frozen bitmap is returned for every item by ThumbnailSource.
            image.Freeze();
            var flow = new CoverFlow
            {
                ThumbnailSource = _ => image,
                Items = items
            };
            // A focusable control with a null FocusVisualStyle would show no keyboard focus
            // indicator.
            if (flow.FocusVisualStyle == null)
                throw new InvalidOperationException("Keyboard-focusable carousel has no visible focus style.");
            // The far negative position keeps the window off screen, and ShowActivated false keeps
            // it from taking focus.
            window = new Window
            {
                Content = flow,
                Width = 1000,
                Height = 500,
                Left = -20000,
                Top = -20000,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            window.Show();
            // Gives layout and rendering time to build the 3D scene before its visual tree is
            // inspected.
            await Task.Delay(150);
            // Expects the carousel's first visual child to be a Viewport3D whose first child holds
            // the cards' Model3DGroup; a changed structure makes these casts throw, which is
            // caught and reported.
            var host = (Viewport3D)VisualTreeHelper.GetChild(flow, 0);
            var scene = (Model3DGroup)((ModelVisual3D)host.Children[0]).Content;
            // The front card is the one with zero X and Y offset; Single throws if there are none
            // or several.
            var firstCard = scene.Children.OfType<Model3DGroup>()
                .Single(c => Math.Abs(c.Transform.Value.OffsetX) < 0.001 && Math.Abs(c.Transform.Value.OffsetY) < 0.001);
            flow.SelectedIndex = 40;
            await Task.Delay(100);
            // 100 ms after selecting index 40, the card that was in front at index 0 must already
            // be gone from the scene rather than still passing through intermediate cards.
            if (scene.Children.Contains(firstCard))
                throw new InvalidOperationException(flow.GetType().Name + " was still crawling past its starting cards 100ms after a 40-picture jump.");
            await Task.Delay(900);
            // After 900 ms more, about one second in total, some card must sit at zero offset
            // again.
            if (scene.Children.OfType<Model3DGroup>().Select(c => c.Transform.Value)
                .Any(m => Math.Abs(m.OffsetX) < 0.001 && Math.Abs(m.OffsetY) < 0.001) is false)
                throw new InvalidOperationException("A 40-picture jump did not settle on a card within one second.");
            report.Add(flow.GetType().Name + ": long jump keeps up with the pointer and settles within one second PASS");

            // The move event below only tests release handling if the real left button reports
            // Released.
            if (Mouse.LeftButton != MouseButtonState.Released)
                throw new InvalidOperationException("Release the mouse before the carousel input check.");
            // A synthetic mouse-down with no matching mouse-up, then a move: the carousel must
            // notice the released button and drop its capture.
            flow.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            {
                RoutedEvent = Mouse.MouseDownEvent
            });
            flow.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseMoveEvent });
            if (flow.IsMouseCaptured)
                throw new InvalidOperationException(flow.GetType().Name + " stays attached to the pointer after its left button is released.");
            report.Add(flow.GetType().Name + ": a missed button-up cannot leave the carousel stuck to the mouse PASS");
            window.Close();
            // Cleared so the finally block does not close this window again.
            window = null;
            var shelf = new CoverFlow
            {
                ThumbnailSource = _ => image,
                Items = Enumerable.Range(0, 60)
                    .Select(i => new CaptureItem(i, DateTime.Today, 320, 200, "window", "Picture " + i, null)).ToArray(),
                ViewHeight = 1.52,
                PerspectiveZoomEnabled = true,
                ViewCenterY = 0.255
            };
            var shelfWindow = new Window
            {
                Content = shelf,
                Width = 2560,
                Height = 280,
                SizeToContent = SizeToContent.Manual,
                Left = -20000,
                Top = -20000,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            // Tracked in window so the finally block closes it if a later step throws.
            window = shelfWindow;
            shelfWindow.Show();
            shelf.SelectedIndex = 30;
            // 1200 ms lets the jump to index 30 settle before rendering.
            await Task.Delay(1200);
            var shelfHost = (Viewport3D)VisualTreeHelper.GetChild(shelf, 0);
            var shelfScene = (Model3DGroup)((ModelVisual3D)shelfHost.Children[0]).Content;
            var shelfCards = shelfScene.Children.OfType<Model3DGroup>().Count();
            // Renders the shelf at its actual size, truncated to whole pixels.
            var shelfBitmap = new RenderTargetBitmap((int)shelf.ActualWidth, (int)shelf.ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            shelfBitmap.Render(shelf);
            ImageOutput.SavePng(shelfBitmap, Path.Combine(folder, "wide-shelf.png"));
            var shelfStride = shelfBitmap.PixelWidth * 4;
            var shelfPixels = new byte[shelfStride * shelfBitmap.PixelHeight];
            shelfBitmap.CopyPixels(shelfPixels, shelfStride, 0);
            var shelfLeft = -1;
            var shelfRight = -1;
            // Scans columns left to right, checking rows in the top two thirds for any pixel with
            // non-zero alpha; the first such column becomes shelfLeft and the last shelfRight,
            // both staying -1 if nothing was drawn. At width 2560 the checks below need shelfLeft
            // <= 128 and shelfRight >= 2432.
            for (var x = 0; x < shelfBitmap.PixelWidth; x++)
            {
                for (var y = 0; y < shelfBitmap.PixelHeight * 2 / 3; y++)
                {
                    // Byte 3 of each Pbgra32 pixel is alpha.
                    if (shelfPixels[y * shelfStride + x * 4 + 3] == 0) continue;
                    if (shelfLeft < 0) shelfLeft = x;
                    shelfRight = x;
                    break;
                }
            }
            report.Add($"wide shelf: {shelfCards} cards, pictures from x={shelfLeft} to x={shelfRight} of {shelfBitmap.PixelWidth}");
            // Requires more than 19 cards, that is, more than nine on each side plus the centre.
            if (shelfCards <= 19)
                throw new InvalidOperationException("A wide shelf still builds only nine pictures on each side.");
            if (shelfLeft > shelfBitmap.PixelWidth * 0.05 || shelfRight < shelfBitmap.PixelWidth * 0.95)
                throw new InvalidOperationException("A wide shelf's pictures must reach both ends.");
            report.Add("CoverFlow: a maximized shelf with enough pictures reaches both ends PASS");
            window.Close();
            window = null;
            code = 0;
        }
        catch (Exception exception)
        {
            // The exception text becomes the report's last line and the exit code stays 1.
            report.Add(exception.ToString());
        }
        finally
        {
            window?.Close();
            // The report is written whether the checks passed or failed, before the shutdown.
            File.WriteAllLines(Path.Combine(folder, "carousel-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }
}
