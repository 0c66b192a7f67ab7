/*
 * Self test behind the "--selftest-pile-edges" switch: it builds a fresh library of fourteen
 * generated captures in the given folder, opens the main window off screen, switches to the Pile
 * through the navigation strip's menu, and walks the visible sidebar's visual tree. For each fully
 * visible list item, every Border under the Canvas elements of its CollectionPreview is measured
 * against the clip of each FrameworkElement between it and the sidebar. It then saves the sidebar
 * as a PNG, writes a report, and shuts the app down with code 0 only when at least six frames were
 * checked and none was clipped. The result reaches the outside only through that exit code and
 * report file.
 */
using ZalvoDor.Editor;
using ZalvoDor.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;

/// <summary>
/// Opens a Pile, renders the sidebar, and checks that nothing along the way cuts a photo short: every tilt frame
/// sits inside the clips above it.
/// </summary>
internal static class SelfTestPileEdges
{
    /// <summary>
    /// Runs the check when asked, and quits with its result.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        // Anything but exactly this switch, compared case-sensitively, plus one folder returns
        // false and lets normal startup continue.
        if (args.Length != 2 || args[0] != "--selftest-pile-edges")
        {
            return false;
        }

        // The task is not awaited; RunAsync catches its own failures and ends the app itself, so
        // true only means the switch matched.
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    /// <summary>
    /// Builds the library, opens the Pile, and walks the sidebar's visuals.
    /// </summary>
    private static async Task RunAsync(string folder)
    {
        var report = new List<string>();
        var code = 1;
        MainWindow? window = null;
        try
        {
            // Refusing an existing folder keeps a library or settings left by an earlier run out
            // of the check.
            if (Directory.Exists(folder))
            {
                throw new InvalidOperationException("Use a new pile-edges test folder.");
            }

            Directory.CreateDirectory(folder);
            // Every store is pointed inside the test folder, and background work and folder
            // captures are switched off, before the kit initializes.
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.UseFolder(Path.Combine(folder, "Screenshots"));
            FolderCaptures.Enabled = false;
            App.InitializeKit();
            // The width the problem shows at, on pictures of several shapes.
            Settings.Set("AlbumStripWidth", "180");
            // A false here ends the run through the catch, with exit code 1.
            if (!CaptureLibrary.OpenAuto())
            {
                throw new InvalidOperationException("Synthetic album did not open.");
            }

            var ids = new List<long>();
            for (var i = 0; i < 14; i++)
            {
                // When i is a multiple of three the picture is 120 by 160, otherwise 200 by 120; i
                // = 0, 3, 6, 9 and 12 give five of the first shape.
                var wide = i % 3 == 0;
                var width = wide ? 120 : 200;
                var height = wide ? 160 : 120;
                // The largest shade, for i = 13, is 60 + 156 = 216, so the cast never wraps.
                var shade = (byte)(60 + i * 12);
                var pixels = new byte[width * height * 4];
                for (var p = 0; p < pixels.Length; p += 4)
                {
                    // Bytes run blue, green, red, alpha, matching Bgra32.
                    pixels[p] = shade;
                    pixels[p + 1] = (byte)(255 - shade);
                    pixels[p + 2] = 200;
                    pixels[p + 3] = 255;
                }

                var bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                    null, pixels, width * 4);
                bitmap.Freeze();
                // Each capture is dated i minutes before the start of today; the ids keep creation
                // order for the collection below.
                ids.Add(CaptureLibrary.AddNow(bitmap, DateTime.Today.AddMinutes(-i), "region", $"Pile {i}"));
            }

            // Half the Pile as a collection, so its icon and photo layout run too.
            CaptureLibrary.CreateCollection("Half the pile", ids.Where((_, i) => i % 2 == 0));

            // Far off screen and not activated, so the window neither shows nor takes focus.
            window = new MainWindow { Width = 900, Height = 760, Left = -20000, Top = -20000, ShowActivated = false };
            window.Show();
            App.Instance.SetDocument(null);
            // The fixed waits give loading and layout time; if they fall short, fewer frames are
            // found and the six-frame check fails.
            await Task.Delay(400);
            // Single throws unless exactly one menu item carries the "pile" tag.
            window.TestNavigationStrip.PreviewMenu().Items
                .OfType<MenuItem>().Single(item => Equals(item.Tag, "pile")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await Task.Delay(800);
            window.UpdateLayout();

            // The sidebar is the one in the tab panel that is on screen; the hidden tab keeps its own copy of the
            // markup, and a search across the whole window would meet both.
            var sidebar = Visuals(window).OfType<CollectionBrowser>().First(b => b.IsVisible);
            // The first ScrollContentPresenter is the viewport items are measured against.
            var viewer = Visuals(sidebar).OfType<ScrollContentPresenter>().First();
            var frames = 0;
            var problems = new List<string>();
            foreach (var item in Visuals(sidebar).OfType<ListBoxItem>().Where(i => i.IsVisible))
            {
                // Items reaching past the viewport are skipped, since scrolling clips them there
                // anyway.
                var stage = item.TransformToAncestor(viewer).TransformBounds(new Rect(item.RenderSize));
                if (stage.Top < 0 || stage.Bottom > viewer.ActualHeight)
                {
                    continue;
                }

                foreach (var tilt in Visuals(Visuals(item).OfType<CollectionPreview>().First()).OfType<Canvas>()
                             .SelectMany(canvas => canvas.Children.OfType<Border>()))
                {
                    frames++;
                    // Every clip between the frame and the sidebar, outermost last.
                    for (DependencyObject? at = VisualTreeHelper.GetParent(tilt); at is not null && at != sidebar; at = VisualTreeHelper.GetParent(at))
                    {
                        if (at is not FrameworkElement element)
                        {
                            continue;
                        }

                        // The frame is expressed in the element's own space so it compares
                        // directly with that element's clip.
                        var frame = tilt.TransformToAncestor(element).TransformBounds(new Rect(tilt.RenderSize));
                        // ClipToBounds wins, then an explicit clip geometry, then the layout clip;
                        // null means this element clips nothing and the walk moves up.
                        Rect? clip = element.ClipToBounds ? new Rect(element.RenderSize)
                            : VisualTreeHelper.GetClip(element)?.Bounds ?? LayoutInformation.GetLayoutClip(element)?.Bounds;
                        // Shrinking by half a pixel per side absorbs rounding: a frame (-0.3, 0,
                        // 50, 40) becomes (0.2, 0.5, 49, 39) and fits a clip starting at 0.
                        if (clip is { } area && !area.Contains(Rect.Inflate(frame, -.5, -.5)))
                        {
                            problems.Add($"{(item.DataContext as CollectionChoice)?.Name}: clipped by " +
                                $"{element.GetType().Name}{(string.IsNullOrEmpty(element.Name) ? "" : "#" + element.Name)} " +
                                $"frame={frame} clip={area}");
                            // Only the innermost clip that cuts a frame is reported.
                            break;
                        }
                    }
                }
            }

            var picture = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)sidebar.ActualWidth, (int)sidebar.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            picture.Render(sidebar);
            ImageOutput.SavePng(picture, Path.Combine(folder, "pile-sidebar.png"));
            report.Add($"frames checked={frames}");
            // Only the report is trimmed; the failure check below still counts every problem.
            report.AddRange(problems.Distinct().Take(12));
            if (frames < 6)
            {
                throw new InvalidOperationException("The pile sidebar showed too few photos to check.");
            }

            if (problems.Count > 0)
            {
                throw new InvalidOperationException("Scattered photos in the pile sidebar are sliced by a clip.");
            }

            report.Add("Pile photos reach past their card without being sliced PASS");
            code = 0;
        }
        catch (Exception exception)
        {
            report.Add(exception.ToString());
        }
        finally
        {
            // Runs on success and failure alike, so the report is always written before shutdown.
            File.WriteAllLines(Path.Combine(folder, "pile-edges-report.txt"), report);
            window?.Close();
            CaptureLibrary.Close();
            App.Instance.Shutdown(code);
        }
    }

    /// <summary>
    /// Every visual under the root, parents before children.
    /// </summary>
    private static IEnumerable<DependencyObject> Visuals(DependencyObject root)
    {
        // Depth-first, parent before children, and lazy, so the tree is read as the caller
        // iterates.
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            foreach (var child in Visuals(VisualTreeHelper.GetChild(root, i)))
            {
                yield return child;
            }
        }
    }
}
