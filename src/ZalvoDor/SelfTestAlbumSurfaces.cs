/*
 * Runs an unattended WPF check of how the album looks, with every file kept in a scratch folder
 * named on the command line. A carousel host is checked first, so that populating or clearing the
 * carousel leaves the surface behind it the same colour. Then one sample capture is added and the
 * main window is cycled through four themes and four library views. The content pane must stay
 * opaque, the cards must stand apart from it, and a custom card colour must be kept. Each step
 * writes a PNG or a line to a report, and the app shuts down with exit code 0 only if every check
 * passes.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;

/// <summary>Exercises album presentation in a normal WPF desktop window.</summary>
internal static class SelfTestAlbumSurfaces
{
    /// <summary>
    /// Returns false unless the arguments are exactly the switch and one folder, so that normal
    /// startup can go on. Otherwise it starts the test without awaiting it and returns true, and
    /// the test itself ends the process through Shutdown.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args == null || args.Length != 2 || args[0] != "--selftest-album-surfaces")
        {
            return false;
        }
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    /// <summary>
    /// The exit code starts at 1 and becomes 0 only after the last check. Any exception ends the
    /// run early, and its text becomes the last report line.
    /// </summary>
    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var report = new List<string>();
        MainWindow? window = null;
        var exit = 1;
        try
        {
            // Settings, the native cache, the library and the screenshots are pointed into the
            // scratch folder before App.InitializeKit and OpenAuto run. Background work and folder
            // captures are switched off.
            Settings.UseFolder(Path.Combine(folder, "settings"));
            Services.SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            Services.CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            Services.CaptureLibrary.BackgroundWork = false;
            Services.FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"), null);
            Services.FolderCaptures.Enabled = false;
            App.InitializeKit();
            Services.LocaleManager.Apply(Services.Locale.EnUS);
            App.CloseToTray = true;
            // The album opened from the scratch library folder is where the sample capture is
            // added later.
            if (!Services.CaptureLibrary.OpenAuto())
            {
                throw new InvalidOperationException("Scratch album did not open.");
            }
            // The buffer holds a 240×140 Bgra32 image at 4 bytes per pixel, which is 134,400
            // bytes. Each pixel gets blue 70, green 130, red 210 and alpha 255, so the picture is
            // a flat, fully opaque colour.
            var pixels = new byte[240 * 4 * 140];
            for (var index = 0; index < pixels.Length; index += 4)
            {
                pixels[index] = 70;
                pixels[index + 1] = 130;
                pixels[index + 2] = 210;
                pixels[index + 3] = 255;
            }
            // The stride of 960 is 240 pixels times 4 bytes. Freezing the bitmap makes it
            // read-only, so it can be shared with other threads.
            var picture = BitmapSource.Create(240, 140, 96, 96, PixelFormats.Bgra32, null, pixels, 960);
            picture.Freeze();
            // The carousel check uses its own window and runs before the library holds any
            // capture.
            await CheckCarouselBackingAsync(folder, report, picture);
            // Adding this item gives the grid and timeline views a card to inspect.
            Services.CaptureLibrary.AddNow(picture, DateTime.Today, "region", "Surface sample");
            // The window is placed far above and to the left and is shown without taking focus,
            // but it still lays out and renders.
            window = new MainWindow
            {
                Width = 1100,
                Height = 720,
                Left = -20000,
                Top = -20000,
                ShowActivated = false,
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual
            };
            window.Show();
            // Four themes times four views give sixteen combinations. Each one is checked and
            // saved as "{theme}-{view}.png" in the scratch folder.
            foreach (var theme in new[] { Services.Theme.Dark, Services.Theme.Light, Services.Theme.Black, Services.Theme.Malaise })
            {
                Services.ThemeManager.Apply(theme);
                foreach (var view in new[] { "grid", "timeline", "flow", "shelves" })
                {
                    window.TestShowLibraryView(view);
                    await Task.Delay(180);
                    window.UpdateLayout();
                    // The pane background must be a solid brush of the same colour as the theme's
                    // ContentPaneBrush resource, with alpha 255.
                    var pane = (Border)window.FindName("ContentPane");
                    var expected = (SolidColorBrush)window.FindResource("ContentPaneBrush");
                    if (pane.Background is not SolidColorBrush paneBrush
                        || paneBrush.Color != expected.Color
                        || paneBrush.Color.A != 255)
                    {
                        throw new InvalidOperationException($"{theme}/{view}: album lost its opaque content pane.");
                    }
                    if (view is "grid" or "timeline")
                    {
                        // The first button whose Tag is a CaptureItem counts as the capture card.
                        // First throws if no such button exists in the library's visual tree.
                        var card = System.Linq.Enumerable.First(
                            System.Linq.Enumerable.OfType<Button>(Visuals(window.Library)),
                            button => button.Tag is Services.CaptureItem);
                        if (card.Background is not SolidColorBrush cardBrush
                            || cardBrush.Color.A != 255
                            || cardBrush.Color == paneBrush.Color)
                        {
                            throw new InvalidOperationException($"{theme}/{view}: info card does not separate from its content pane.");
                        }
                        // Single throws unless the card holds exactly one Image.
                        var thumbnail = System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<Image>(Visuals(card)));
                        // The loop polls for up to 100 × 30 ms, about three seconds, so the
                        // thumbnail can load asynchronously before the render.
                        for (var wait = 0; wait < 100 && thumbnail.Source == null; wait++)
                        {
                            await Task.Delay(30);
                        }
                        if (thumbnail.Source == null)
                        {
                            throw new InvalidOperationException("The card thumbnail did not load.");
                        }
                        window.UpdateLayout();
                    }
                    // The whole window content is rendered at 96 DPI at its actual size and saved,
                    // as a visual record beside the report line.
                    var rendered = new RenderTargetBitmap(
                        (int)window.ActualWidth,
                        (int)window.ActualHeight,
                        96,
                        96,
                        PixelFormats.Pbgra32);
                    rendered.Render((Visual)window.Content);
                    Services.ImageOutput.SavePng(rendered, Path.Combine(folder, $"{theme}-{view}.png"));
                    report.Add($"{theme}/{view}: opaque pane and separate cards PASS");
                }
            }
            window.TestShowLibraryView("grid");
            // A custom card colour is set after the theme loop, in grid view. The first card must
            // then show exactly MediumPurple, not a theme surface.
            Services.CardColors.SetCard(System.Windows.Media.Colors.MediumPurple);
            await Task.Delay(180);
            window.UpdateLayout();
            var customized = System.Linq.Enumerable.First(
                System.Linq.Enumerable.OfType<Button>(Visuals(window.Library)),
                button => button.Tag is Services.CaptureItem).Background as SolidColorBrush;
            if (customized == null || customized.Color != System.Windows.Media.Colors.MediumPurple)
            {
                throw new InvalidOperationException("The chosen card color was replaced by the default surface.");
            }
            report.Add("Chosen card color remains intact PASS");
            exit = 0;
        }
        catch (Exception error)
        {
            // The full exception text, including the stack trace, goes into the report.
            report.Add(error.ToString());
        }
        finally
        {
            // The window and the library are closed, the report is written, and the process shuts
            // down with the code reached, whether the checks passed or not.
            window?.Close();
            Services.CaptureLibrary.Close();
            File.WriteAllLines(Path.Combine(folder, "album-surfaces-report.txt"), report);
            App.Instance.Shutdown(exit);
        }
    }

    /// <summary>
    /// Walks the visual tree depth-first, yielding the root before each child's subtree in
    /// child-index order.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> Visuals(System.Windows.DependencyObject root)
    {
        yield return root;
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            foreach (var child in Visuals(System.Windows.Media.VisualTreeHelper.GetChild(root, index)))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Renders a CoverFlow on a gray Grid three times: empty, with one item, and cleared again. It
    /// compares one edge pixel across the three renders, so anything the carousel draws must leave
    /// its backing surface unchanged.
    /// </summary>
    private static async Task CheckCarouselBackingAsync(
        string folder,
        List<string> report,
        BitmapSource picture)
    {
        var flow = new Controls.CoverFlow
        {
            ThumbnailSource = _ => picture
        };
        var panel = new Grid { Background = System.Windows.Media.Brushes.Gray };
        panel.Children.Add(flow);
        var host = new System.Windows.Window
        {
            Content = panel,
            Width = 420,
            Height = 300,
            Left = -20000,
            Top = -20000,
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual
        };
        try
        {
            host.Show();
            await Task.Delay(100);
            host.UpdateLayout();
            // Saves the panel render as "backing-{name}.png" and reads a single pixel 5 px in from
            // the left edge at half the height. Only that pixel's first byte is returned.
            byte Capture(string name)
            {
                var rendered = new RenderTargetBitmap(
                    (int)panel.ActualWidth, (int)panel.ActualHeight,
                    96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rendered.Render(panel);
                Services.ImageOutput.SavePng(rendered, Path.Combine(folder, "backing-" + name + ".png"));
                var pixels = new byte[4];
                rendered.CopyPixels(
                    new System.Windows.Int32Rect(5, rendered.PixelHeight / 2, 1, 1),
                    pixels, 4, 0);
                return pixels[0]; // Pbgra32 stores blue first.
            }
            var empty = Capture("empty");
            flow.Items = new[] { new Services.CaptureItem(501, DateTime.Today, 240, 140, "region", "Backing sample") };
            await Task.Delay(80);
            var populated = Capture("populated");
            flow.Items = Array.Empty<Services.CaptureItem>();
            await Task.Delay(80);
            var cleared = Capture("cleared");
            report.Add($"Carousel backing edge pixel: empty={empty}, populated={populated}, cleared={cleared}");
            // All three readings must equal the empty one, for example 128, 128 and 128. Any
            // difference throws.
            if (populated != empty || cleared != empty)
            {
                throw new InvalidOperationException("The carousel shadow recolored the surrounding theme surface.");
            }
        }
        finally
        {
            host.Close();
        }
    }
}
