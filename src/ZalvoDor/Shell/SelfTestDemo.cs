/*
 * Runs an off-screen screenshot pass when the command line carries "--selftest-demo", then shuts
 * the application down with an exit code. TryRun points the native cache and the demo state into
 * the output folder, enters demo mode and starts RunAsync without awaiting it, so it returns true
 * while the sequence goes on as continuations on the UI thread. RunAsync seeds the library on a
 * worker thread, shows a main window far off-screen and steps it through layouts, preview styles,
 * toolbar sizes and dock sides, calling Shot after each change. With "--landing" it runs the
 * nine-shot landing sequence instead. Each shot adds a line to a log that is saved as report.txt
 * before shutdown.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorriTor.Layout;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// Screenshot recorder for the demo and landing images. The demo library is
/// seeded from code\Demo\ZalvoDor, then the main window is rendered through
/// its layouts, toolbar styles, dock sides and Theme/Accent pairs. Every image
/// and a report are written to the output folder.
internal static class SelfTestDemo
{
    /// <summary>
    /// Set by TryRun before RunAsync starts, and read once there to choose between the full pass
    /// and the landing sequence.
    /// </summary>
    private static bool _landing;
    public static bool TryRun(string[] args)
    {
        // The argument right after the flag is the output folder; when the flag is last, a folder
        // under the temp path is used instead.
        var index = Array.FindIndex(args, a => a.Equals("--selftest-demo", StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;
        var dir = index + 1 < args.Length
            ? args[index + 1]
            : Path.Combine(Path.GetTempPath(), "ZalvoDor-selftest-demo");
        _landing = args.Any(a => a.Equals("--landing", StringComparison.OrdinalIgnoreCase));
        Directory.CreateDirectory(dir);
        SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(dir, "native"));
        // The path is made absolute because TryEnter only uses a fully qualified folder as given.
        // For example, a relative "out" becomes its full path plus "state", so Settings, Library
        // and Output all land under the output folder rather than LocalAppData. TryEnter also
        // deletes the old Library folder, so each run starts from an empty library.
        DemoMode.TryEnter(new[] { "--demo" }, Path.Combine(Path.GetFullPath(dir), "state"));
        App.InitializeKit();
        // Not awaited: RunAsync catches its own failures, writes the report and ends the
        // application itself.
        _ = RunAsync(dir);
        return true;
    }

    private static async System.Threading.Tasks.Task RunAsync(string dir)
    {
        var log = new StringBuilder();
        var code = 0;
        MainWindow window = null!;
        try
        {
            // BeginSeed runs on a worker thread, and the value of CaptureLibrary.Opening it
            // returns is logged as "open=".
            var opened = await System.Threading.Tasks.Task.Run(() =>
            {
                DemoMode.BeginSeed();
                return CaptureLibrary.Opening;
            });
            log.AppendLine($"open={opened} count={CaptureLibrary.Count} collections={string.Join(",", CaptureLibrary.Collections().Select(c => c.Name + ":" + c.Count))} folder={FolderCaptures.Items().Count}");
            // A count of zero means seeding added nothing; the throw goes to the catch below,
            // which logs the error and sets exit code 1.
            if (CaptureLibrary.Count == 0) throw new InvalidOperationException("The demo library is empty; code\\Demo\\ZalvoDor was not found.");
            var collection = CaptureLibrary.Collections().FirstOrDefault(c => c.Name == "KillerScan");
            if (collection is not null)
                CardColors.SetCollection(collection.Id, Color.FromRgb(232, 150, 44));

            App.Instance.SetDocument(null);
            // The far negative position keeps the window out of view and ShowActivated false keeps
            // it from taking focus. The fixed size keeps image sizes the same between runs at a
            // given DPI.
            window = new MainWindow
            {
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000, Top = -20000,
                Width = 1440, Height = 900
            };
            window.Show();

            // Landing recordings run their own sequence and finish the run.
            var view = window.TestLibrary;
            // The return leaves RunAsync entirely, so the report and shutdown after the catch are
            // skipped; RunLandingAsync does both itself.
            if (_landing) { await RunLandingAsync(view); return; }

            // Every layout hierarchy.
            foreach (var (style, group) in new[]
            {
                ("shelves", "collection"), ("flow", "date"), ("grid", "collection"), ("timeline", "date")
            })
            {
                view.TestSet(style, group);
                await Shot("demo-" + style + "-" + group);
            }

            // Every option delivered by the preview's right-click style menu,
            // produced through its real command.
            view.TestSet("flow", "date");
            // Each menu item gets a raised Click so its own handler applies the style, and the
            // item's Tag names the image.
            foreach (var item in window.TestStrip.PreviewMenu().Items.OfType<System.Windows.Controls.MenuItem>())
            {
                item.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
                await Shot("demo-collection-" + item.Tag);
            }

            view.TestSet("grid", "date", "theme");
            await Shot("demo-search");

            // Opening one library item exposes the editor and its compact
            // strip.
            var keepAlive = CaptureLibrary.Items().First(c => c.Window?.Contains("Keep Alive") == true);
            // First throws when no capture's window title contains the text, and the catch records
            // that as an error.
            window.TestOpenLibraryCapture(keepAlive);
            await Shot("demo-strip-top");

            // Both toolbar sizes against each group style.
            foreach (var size in new[] { 1, 2 })
                foreach (var group in new[] { 3, 4, 5, 6 })
                {
                    // Style is set twice per pass, size first and then group, giving eight images
                    // such as size 1 with group 3 as "demo-toolbar-1-3".
                    window.TestToolbarStyle(size);
                    window.TestToolbarStyle(group);
                    await Shot($"demo-toolbar-{size}-{group}");
                }
            // Puts the toolbar back to size 2 and group 3 before the next shots.
            window.TestToolbarStyle(2);
            window.TestToolbarStyle(3);

            // The three string lists hold the command ids for each toolbar side. The layout is
            // reset with null after the customize dialog.
            window.TestToolbarLayout(new MainWindow.ToolbarLayout(
                new[] { "capture", "record", "library", "-", "open", "save", "saveas", "copy", "-",
                    "undo", "redo", "-", "select", "pen", "highlighter", "arrow", "rectangle",
                    "ellipse", "text", "redact", "crop" },
                new[] { "color", "width", "-", "fit", "actualsize" },
                new[] { "recent", "print" }));
            await Shot("demo-toolbar-sides");

            var customize = window.TestCustomizeToolbarDialog();
            // The dialog is its own window, so Shot, which only renders the main window's content,
            // cannot capture it; it gets the same settle delay and render here.
            await System.Threading.Tasks.Task.Delay(1200);
            customize.UpdateLayout();
            if (customize.Content is FrameworkElement dialog)
            {
                var dpi = VisualTreeHelper.GetDpi(customize);
                // Pixel size is the layout size times the DPI scale, rounded up. A 400-unit-wide
                // dialog at scale 1.5 gives 600 pixels and a 144 DPI bitmap.
                var surface = new RenderTargetBitmap(
                    (int)Math.Ceiling(dialog.ActualWidth * dpi.DpiScaleX),
                    (int)Math.Ceiling(dialog.ActualHeight * dpi.DpiScaleY),
                    96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
                surface.Render(dialog);
                ImageOutput.SavePng(surface, Path.Combine(dir, "demo-customize-toolbar.png"));
                log.AppendLine("shot demo-customize-toolbar");
            }
            customize.Close();
            window.TestToolbarLayout(null);

            // Four sidebar and strip pairs, each shot with the editor still open.
            foreach (var sidebar in new[] { DockSide.Left, DockSide.Right })
                foreach (var strip in new[] { DockSide.Top, DockSide.Bottom })
                {
                    window.TestNavigationDock.DockTo(sidebar);
                    window.TestStripDock.DockTo(strip);
                    await Shot($"demo-editor-{sidebar}-{strip}");
                }

            window.Close();
            log.AppendLine("result=ok");
        }
        catch (Exception e) { log.AppendLine("result=error " + e); code = 1; }
        // A failed report write is swallowed so Shutdown still runs.
        try { File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString()); } catch { /* closing */ }
        Application.Current.Shutdown(code);

        /// Nine landing combinations of theme, window size, dock sides, preview
        /// style and library view.
        async System.Threading.Tasks.Task RunLandingAsync(LibraryView view)
        {
            // The landing shots reuse the window shown by RunAsync and change only its size, theme
            // and docking between shots.
            window.Width = 1600; window.Height = 1000;
            // A fixed display path, so the output folder shown in the shots does not depend on the
            // machine running them.
            CaptureSettings.OutputFolder = "C:\\Users\\You\\Pictures\\Screenshots";
            var photo = CaptureLibrary.Items().First(c => c.Window?.Contains("Keep Alive") == true);
            // Falls back to the first capture when no capture's process matches, so the seventh
            // shot still has an item to open.
            var pdf = CaptureLibrary.Items().FirstOrDefault(c => c.Process == "KillerPDF") ?? photo;

            // Dark Shelves: rail left, strip top.
            Apply(Theme.Dark, Accent.Teal);
            window.Width = 1600; window.Height = 1000;
            Place(DockSide.Left, DockSide.Top);
            PreviewStyle("pile");
            view.TestSet("shelves", "collection");
            await Shot("landing-01-shelves-dark");

            // Blood Carousel: rail right, strip top, with focus on the middle.
            Apply(Theme.Blood, Accent.Red);
            window.Width = 1400; window.Height = 900;
            Place(DockSide.Right, DockSide.Top);
            PreviewStyle("stack");
            // TestScrollTo takes a fraction of the strip's scroll range; 0.35 puts the view about
            // a third of the way along.
            window.TestStrip.TestScrollTo(0.35); view.TestSet("flow", "date");
            await Shot("landing-02-carousel-blood");

            // Light Grid: rail left, strip top.
            Apply(Theme.Light, Accent.Blue);
            window.Width = 1280; window.Height = 960;
            Place(DockSide.Left, DockSide.Top);
            PreviewStyle("grid");
            window.TestStrip.TestScrollTo(0.7); view.TestSet("grid", "date");
            await Shot("landing-03-grid-light");

            // Black Timeline: rail right, strip top.
            Apply(Theme.Black, Accent.Purple);
            window.Width = 1500; window.Height = 860;
            Place(DockSide.Right, DockSide.Top);
            PreviewStyle("mini");
            window.TestStrip.TestScrollTo(1); view.TestSet("timeline", "date");
            await Shot("landing-04-timeline-black");

            // Cyanotic Search: rail left, strip top, searching the grid.
            Apply(Theme.Cyanotic, Accent.Blue);
            window.Width = 1200; window.Height = 900;
            Place(DockSide.Left, DockSide.Top);
            PreviewStyle("pile");
            window.TestStrip.TestScrollTo(0.5);
            view.TestSet("grid", "date", "theme");
            await Shot("landing-05-search-cyanotic");

            // Editor with an opened library capture.
            Apply(Theme.Dark, Accent.Orange);
            window.Width = 1600; window.Height = 1000;
            PreviewStyle("stack");
            window.TestOpenLibraryCapture(photo);
            Place(DockSide.Left, DockSide.Top);
            await Shot("landing-06-editor-strip-top");

            Apply(Theme.Ectoplasm, Accent.Green);
            window.Width = 1360; window.Height = 1000;
            PreviewStyle("grid");
            window.TestOpenLibraryCapture(pdf);
            Place(DockSide.Right, DockSide.Bottom);
            await Shot("landing-07-editor-right-bottom");

            Apply(Theme.Delirium, Accent.Magenta);
            window.Width = 1440; window.Height = 900;
            PreviewStyle("mini");
            Place(DockSide.Left, DockSide.Top);
            window.TestShowCaptureSettings();
            await Shot("landing-08-capture-settings");
            // Closes the settings overlay so it does not appear in the final shot.
            window.TestCloseOverlays();

            // 98 Shelves at XGA with the library toggled.
            Apply(Theme.SE98, Accent.Teal);
            window.Width = 1024; window.Height = 768;
            PreviewStyle("pile");
            window.TestStrip.TestScrollTo(0.2);
            window.TestToggleLibrary();
            view.TestSet("shelves", "date");
            await Shot("landing-09-shelves-98se");
            window.Close();
            log.AppendLine("result=ok");
            // Unlike the main pass, this write has no try, so a failure here goes to the catch in
            // RunAsync, which logs the error and sets exit code 1.
            File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString());
            Application.Current.Shutdown(0);
        }

        void Place(DockSide sidebar, DockSide strip)
        {
            window.TestNavigationDock.DockTo(sidebar);
            window.TestStripDock.DockTo(strip);
        }

        // Clicks the menu item whose Tag equals the style; an unknown style matches nothing and
        // leaves the preview unchanged.
        void PreviewStyle(string style)
        {
            foreach (var item in window.TestStrip.PreviewMenu().Items.OfType<System.Windows.Controls.MenuItem>())
                if ((string)item.Tag == style)
                    item.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
        }

        /// Renders the main window's content at its DPI into a PNG.
        async System.Threading.Tasks.Task Shot(string name)
        {
            // STA timer messages drain before this continuation, so transitions and
            // imported thumbnail decodes have returned before capture.
            await System.Threading.Tasks.Task.Delay(1200);
            // Forces a layout pass so ActualWidth and ActualHeight reflect the latest size and
            // dock changes before rendering.
            window.UpdateLayout();
            var content = (FrameworkElement)window.Content;
            var dpi = VisualTreeHelper.GetDpi(window);
            // Same DPI scaling as the dialog capture: a 1440-unit-wide content area at scale 1.25
            // gives 1800 pixels.
            var surface = new RenderTargetBitmap(
                (int)Math.Ceiling(content.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(content.ActualHeight * dpi.DpiScaleY),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            surface.Render(content);
            ImageOutput.SavePng(surface, Path.Combine(dir, name + ".png"));
            log.AppendLine("shot " + name);
        }
    }

    /// <summary>
    /// Sets the accent for the theme first and then applies the theme itself.
    /// </summary>
    internal static void Apply(Theme theme, Accent accent)
    {
        ThemeManager.ApplyAccent(theme, accent);
        ThemeManager.Apply(theme);
    }
}
