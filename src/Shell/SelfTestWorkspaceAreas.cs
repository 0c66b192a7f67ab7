/*
 * Runs a layout self-test of the main window when the app is started with a specific flag and a
 * folder path, and keeps all storage inside that folder. The test seeds three generated captures
 * and opens the main window. It then walks every pairing of sidebar side (left or right), carousel
 * edge (top or bottom) and library view, checking which panes show, that the panes do not overlap
 * and keep usable sizes, and that minimizing one pane leaves the others alone. Last, it tries
 * docking each pane to a disallowed edge, writes a report line per check or the exception text,
 * and shuts the app down with exit code 0 on success or 1 on failure.
 */
using TorriTor.Layout;
using ZalvoDor.Services;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;

/// <summary>
/// Exercises the workspace pane placements in each library view. The collection sidebar
/// docks left or right; the photo carousel only top or bottom.
/// </summary>
internal static class SelfTestWorkspaceAreas
{
    internal static bool TryRun(string[] args)
    {
        // Any other argument shape returns false so that normal startup continues; exactly two
        // arguments are required, the flag and the folder.
        if (args.Length != 2 || args[0] != "--selftest-workspace-areas")
            return false;

        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        // Settings, the native cache, the library and screenshots are all pointed at subfolders of
        // the test folder before App.InitializeKit runs.
        Settings.UseFolder(Path.Combine(folder, "settings"));
        SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
        CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
        CaptureLibrary.BackgroundWork = false;
        FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"), null);
        FolderCaptures.Enabled = false;
        App.InitializeKit();
        // Not awaited: TryRun returns true at once, and RunAsync shuts the application down itself
        // when it finishes.
        _ = RunAsync(folder);
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var report = new List<string>();
        // Starts as the failure code and becomes 0 only after the last check passes, so any
        // exception leaves the exit code at 1.
        int code = 1;
        try
        {
            // A failed open is turned into an exception carrying LoadError, so it ends up in the
            // report like any other failure.
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
            for (int i = 0; i < 3; i++)
            {
                // Repeats one 4-byte Bgra32 pixel 160 * 100 = 16000 times. The blue byte is i *
                // 80, giving 0, 80 and 160, so the three samples differ.
                byte[] pixels = Enumerable.Repeat(new byte[] { (byte)(i * 80), 100, 200, 255 }, 160 * 100).SelectMany(p => p).ToArray();
                CaptureLibrary.AddNow(BitmapSource.Create(160, 100, 96, 96, PixelFormats.Bgra32, null, pixels, 160 * 4), DateTime.Today, "region", "Workspace sample " + i, null);
            }

            // A fixed window size keeps the minimum size checks below comparable between runs.
            var window = new MainWindow { Width = 1100, Height = 760, ShowActivated = false };
            window.Show();
            // The casts throw if an element is missing or has another type, and that failure is
            // reported through the catch.
            var sidebar = (DockHost)window.FindName("NavigationDock");
            var carousel = (DockHost)window.FindName("StripDock");
            var library = (LibraryView)window.FindName("Library");
            var root = (FrameworkElement)window.Content;

            foreach (var side in new[] { DockSide.Left, DockSide.Right })
            foreach (var edge in new[] { DockSide.Top, DockSide.Bottom })
            {
                sidebar.DockTo(side);
                carousel.DockTo(edge);
                // Both panes are restored after docking so that each combination starts with both
                // of them expanded.
                carousel.Restore();
                sidebar.Restore();

                foreach (var view in new[] { "flow", "shelves", "timeline", "grid" })
                {
                    library.SetView(view);
                    window.UpdateLayout();
                    // Yielding briefly gives pending dispatcher work a chance to run before the
                    // checks read layout state.
                    await Task.Delay(80);

                    // Exactly one visible ComboBox is allowed in the toolbar, and none inside the
                    // carousel pane.
                    if (Descendants((FrameworkElement)window.FindName("ToolbarGrid")).OfType<ComboBox>().Count(p => p.IsVisible) != 1
                        || Descendants(carousel.Pane).OfType<ComboBox>().Any())
                        throw new InvalidOperationException("The collection dropdown must be in the main toolbar, outside the carousel.");

                    if (view is "flow" or "shelves")
                    {
                        // These views own the carousel, so no second photo strip is shown beside them.
                        if (!sidebar.ShowPane || carousel.ShowPane || !library.IsVisible)
                            throw new InvalidOperationException("The photo strip doubles the album carousel: " + view);
                        report.Add($"{side}/{edge}/{view}: collection sidebar and main carousel, no second carousel PASS");
                        continue;
                    }

                    // In timeline and grid, the sidebar and carousel pane must both be shown along
                    // with the library view.
                    if (!sidebar.ShowPane || !carousel.ShowPane || !carousel.Pane.IsVisible || !library.IsVisible)
                        throw new InvalidOperationException("Browsing hides one of the three workspace areas: " + view);

                    // All three bounds are converted to the window content's coordinates so they
                    // can be compared directly.
                    Rect sb = sidebar.Pane.TransformToAncestor(root).TransformBounds(new Rect(sidebar.Pane.RenderSize));
                    Rect cb = carousel.Pane.TransformToAncestor(root).TransformBounds(new Rect(carousel.Pane.RenderSize));
                    Rect vb = library.TransformToAncestor(root).TransformBounds(new Rect(library.RenderSize));
                    // Rect.Intersect returns Rect.Empty, whose size is negative infinity, when
                    // rectangles do not meet. A 1-pixel touch is tolerated. The minimums are a
                    // sidebar 100 wide, a carousel 100 high and a view 200 high.
                    if (Rect.Intersect(sb, cb).Width > 1 || Rect.Intersect(cb, vb).Height > 1
                        || sb.Width < 100 || cb.Height < 100 || vb.Height < 200)
                        throw new InvalidOperationException("The workspace areas overlap or lose their usable size.");
                    if (((FrameworkElement)window.FindName("FooterStripControls")).Visibility != Visibility.Visible)
                        throw new InvalidOperationException("Carousel placement controls disappear in the library.");

                    // Single throws when there are zero or several sliders, which also fails the
                    // test.
                    var stripSlider = Descendants(carousel.Pane).OfType<Slider>().Single();
                    var stripSplitter = Descendants(carousel).OfType<GridSplitter>().Single();
                    Rect slider = stripSlider.TransformToAncestor(root).TransformBounds(new Rect(stripSlider.RenderSize));
                    Rect splitter = stripSplitter.TransformToAncestor(root).TransformBounds(new Rect(stripSplitter.RenderSize));
                    // Any positive vertical overlap fails. Disjoint rectangles give Rect.Empty,
                    // whose Height is negative infinity.
                    if (Rect.Intersect(slider, splitter).Height > 0)
                        throw new InvalidOperationException("The carousel slider overlaps its resize grabber.");
                    report.Add($"{side}/{edge}/{view}: collection sidebar, photo carousel and main view visible PASS");
                }

                // Minimizing the carousel must not minimize the sidebar or hide the library, and
                // the carousel must keep ShowPane true.
                carousel.Minimize();
                window.UpdateLayout();
                if (sidebar.IsMinimized || !library.IsVisible || !carousel.ShowPane)
                    throw new InvalidOperationException("Collapsing the carousel changed another workspace area.");
                carousel.Restore();

                sidebar.Minimize();
                window.UpdateLayout();
                if (carousel.IsMinimized || !carousel.Pane.IsVisible || !library.IsVisible)
                    throw new InvalidOperationException("Collapsing collections hid the carousel or main view.");
                sidebar.Restore();
                window.UpdateLayout();

                // Screenshots are taken only for the left sidebar, which gives one file per edge,
                // for example workspace-Top.png.
                if (side == DockSide.Left)
                {
                    // Actual sizes are truncated to whole pixels at 96 DPI.
                    var bitmap = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(root);
                    ImageOutput.SavePng(bitmap, Path.Combine(folder, "workspace-" + edge + ".png"));
                }
            }

            // The dock model may expose all sides, but the carousel itself does not.
            DockSide carouselSide = carousel.Side, sidebarSide = sidebar.Side;
            // The original sides are recorded first; the check passes only if both DockTo calls
            // leave the sides unchanged and the orientations stay as expected.
            carousel.DockTo(DockSide.Left);
            sidebar.DockTo(DockSide.Top);
            if (carousel.Side != carouselSide || sidebar.Side != sidebarSide
                || !carousel.IsHorizontal || sidebar.IsHorizontal)
                throw new InvalidOperationException("The photo carousel or collection sidebar docked to the wrong kind of edge.");
            report.Add("photo carousel stays top or bottom, collections left or right PASS");

            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }

        // This runs whether the checks passed or failed, so the library is closed and the report
        // is written in both cases.
        CaptureLibrary.Close();
        File.WriteAllLines(Path.Combine(folder, "workspace-areas-report.txt"), report);
        App.Instance.Shutdown(code);
    }

    /// <summary>
    /// Lazily walks the whole visual tree below parent depth-first, yielding each child before its
    /// own descendants; the parent itself is not yielded.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var grandchild in Descendants(child)) yield return grandchild;
        }
    }
}
