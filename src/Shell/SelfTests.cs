/*
 * Four startup harnesses each recognise one exact two-argument command line, run a scenario
 * against scratch state inside the given folder, write a plain-text report there and shut the app
 * down with exit code 0 on success or 1 on failure. The folder-enumeration harness injects a
 * directory reader into the folder-capture service, so denial, partial failure, reparse exclusion
 * and a paused scan can be staged without touching real access rules. The footer and gesture
 * harnesses show off-screen windows and inspect WPF layout or editor state. The GDI harness feeds
 * a fault-injecting resource set into the screen grabber. The async harnesses are started without
 * being awaited, so their TryRun returns true before the checks finish.
 */
using System.IO;
using ZalvoDor.Capture;

#pragma warning disable CA1416, CS0162
namespace ZalvoDor.Shell;

// Test-only startup harness for controlled folder enumeration coverage of linked folders and the
// Screenshots folder.
internal static class SelfTestFolderEnumeration
{
    /// <summary>
    /// Returns false unless the arguments are exactly the marker followed by one folder, leaving
    /// any other command line unhandled.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (args is not [var marker, var folder] || marker != "--selftest-folder-enumeration") return false;
        // The returned task is not awaited: TryRun reports the arguments as handled while the
        // checks run on, and the shutdown at the end of RunAndExitAsync ends the process.
        RunAndExitAsync(Path.GetFullPath(folder));
        return true;
    }

    /// <summary>
    /// A failure is recorded as the full exception text with exit code 1. Otherwise the report is
    /// the single PASS line.
    /// </summary>
    private static async Task RunAndExitAsync(string folder)
    {
        int code = 0;
        string report;
        try
        {
            await RunChecksAsync(folder);
            report = "PASS: controlled folder enumeration coverage.";
        }
        catch (Exception exception)
        {
            code = 1;
            report = exception.ToString();
        }
        // CreateDirectory is idempotent, so this makes sure the report can be written whichever
        // step failed.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "folder-enumeration-report.txt"), report);
        App.Instance.Shutdown(code);
    }

    // Public read-only folder snapshots must retain accessible images even when one child directory cannot
    // be enumerated, retry without replacing surviving media IDs, keep removal obsolete, and distinguish
    // a true source-level denial from a normal missing folder. The self-test overrides enumeration only;
    // it never changes, requests or restores any operating-system access rule.
    internal static async Task RunChecksAsync(string folder)
    {
        // A reused folder would hold leftover images and break the exact item counts asserted
        // below.
        if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new enumeration test folder.");
        Directory.CreateDirectory(folder);
        Settings.UseFolder(Path.Combine(folder, "settings"));
        string images = Path.Combine(folder, "photos");
        string denied = Path.Combine(images, "denied");
        string sibling = Path.Combine(images, "accessible-sibling");
        Directory.CreateDirectory(denied);
        Directory.CreateDirectory(sibling);
        // A 1x1 Bgra32 image needs a stride of 1 pixel x 4 bytes = 4. Freezing makes it immutable
        // and usable from any thread.
        var pixel = System.Windows.Media.Imaging.BitmapSource.Create(1, 1, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 }, 4);
        pixel.Freeze();
        // The expected counts are derived from these files: root.png and sibling.png stay
        // readable, and hidden.png is only visible once denial is lifted. That gives 2 items
        // first, then 3.
        Services.ImageOutput.SavePng(pixel, Path.Combine(images, "root.png"));
        Services.ImageOutput.SavePng(pixel, Path.Combine(sibling, "sibling.png"));
        Services.ImageOutput.SavePng(pixel, Path.Combine(denied, "hidden.png"));
        // The constructor turns denial on, so the first scan refuses the denied child.
        var reader = new DenyingDirectoryReader(denied);
        string reparse = Path.Combine(images, "controlled-reparse-directory");
        Directory.CreateDirectory(reparse);
        Services.ImageOutput.SavePng(pixel, Path.Combine(reparse, "excluded.png"));
        // This directory is only hidden when the scan's options skip the ReparsePoint attribute.
        // The counts of 2 and 3 therefore also prove that excluded.png is never listed.
        reader.ReparseDirectories.Add(reparse);
        // The reader is handed to the capture service so that every directory read in this test
        // goes through the seam. The Screenshots source stays disabled until the later checks.
        Services.FolderCaptures.UseFolder(Path.Combine(folder, "Screenshots"), reader);
        Services.FolderCaptures.Enabled = false;
        // The returned source key is what identifies this linked folder in later status and item
        // lookups.
        string source = Services.FolderCaptures.AddFolder(images);
        // Test-only synchronization: awaiting the scan's own Task proves its terminal snapshot has finished.
        await Services.FolderCaptures.RefreshFolderAsync(source).WaitAsync(TimeSpan.FromSeconds(3));
        // Single also throws when the source is missing or duplicated, which fails the test the
        // same way.
        var status = Services.FolderCaptures.LinkedCollections().Single(item => item.Source == source);
        var partial = Services.FolderCaptures.LinkedItems(source);
        // Items are matched by their Window values, which the check expects to be "root" and
        // "sibling" for root.png and sibling.png.
        if (status.Available || status.Loading || partial.Count != 2 || !partial.Any(item => item.Window == "root")
            || !partial.Any(item => item.Window == "sibling"))
            throw new InvalidOperationException("Linked folder denial must publish unavailable coverage and retain accessible siblings.");
        Console.WriteLine("PASS: linked folder denial preserves accessible siblings and reports unavailable coverage.");
        // A second rescan is the controlled retry: success recovers normal availability without republishing
        // a replacement media ID.
        reader.DenyEnabled = false;
        // Now the expected count is 3: root, sibling and hidden. The reparse child is still
        // excluded.
        await Services.FolderCaptures.RefreshFolderAsync(source).WaitAsync(TimeSpan.FromSeconds(3));
        if (!Services.FolderCaptures.LinkedCollections().Single(item => item.Source == source).Available
            || Services.FolderCaptures.LinkedItems(source).Count != 3)
            throw new InvalidOperationException("A linked folder must recover available coverage after retry.");

        // This folder sits outside photos, so it becomes a separate linked source with its own
        // scan.
        string removal = Path.Combine(folder, "removed-during-enumeration");
        Directory.CreateDirectory(removal);
        Services.ImageOutput.SavePng(pixel, Path.Combine(removal, "removed.png"));
        // RunContinuationsAsynchronously stops SetResult, called on the scan's thread, from
        // running this method's continuation inline while that thread is about to block.
        var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var release = new ManualResetEventSlim(false);
        // Set to 1 by the first matching read. Because a recursive scan can call BeforeRead more
        // than once per directory, this keeps the pause to one.
        int paused = 0;
        reader.BeforeRead = directory =>
        {
            // Block exactly once, immediately after enumeration of the removed folder begins, so the
            // removal happens while its scan is still running.
            if (directory.FullName != removal || Interlocked.Exchange(ref paused, 1) != 0) return;
            entered.SetResult();
            // If release never comes, the scan gets an IOException after 3 seconds instead of
            // hanging.
            if (!release.Wait(TimeSpan.FromSeconds(3))) throw new IOException("Controlled enumeration pause exceeded its deadline.");
        };
        string removedSource = Services.FolderCaptures.AddFolder(removal);
        // The scan task is kept but not awaited yet, so RemoveFolder can run while it is blocked
        // inside BeforeRead.
        var removedScan = Services.FolderCaptures.RefreshFolderAsync(removedSource);
        try
        {
            await entered.Task.WaitAsync(TimeSpan.FromSeconds(2));
            Services.FolderCaptures.RemoveFolder(removedSource);
        }
        finally { release.Set(); }
        await removedScan.WaitAsync(TimeSpan.FromSeconds(3));
        // The hook is cleared so that the Screenshots checks below are not paused.
        reader.BeforeRead = null;
        // After removal there must be no collection entry and zero items, even though the scan
        // finished after the removal.
        if (Services.FolderCaptures.LinkedCollections().Any(item => item.Source == removedSource)
            || Services.FolderCaptures.LinkedItems(removedSource).Count != 0)
            throw new InvalidOperationException("Removing a folder during enumeration must prevent its stale scan from republishing.");

        // This is the same path given to UseFolder earlier. It is created only now, with one
        // screenshot.
        string screenshots = Path.Combine(folder, "Screenshots");
        Directory.CreateDirectory(screenshots);
        Services.ImageOutput.SavePng(pixel, Path.Combine(screenshots, "screenshot.png"));
        Services.FolderCaptures.UseFolder(screenshots, reader);
        Services.FolderCaptures.Enabled = true;
        // Single requires exactly one item. Its ID is kept to prove that later scans reuse rather
        // than replace it.
        long screenshotId = Services.FolderCaptures.Items().Single().Id;
        // A read failure of the Screenshots directory reports an unavailable source while its known IDs are
        // preserved until a later successful retry. A genuinely missing Screenshots directory is checked last
        // and stays a normal empty collection.
        reader.Denied = screenshots;
        reader.DenyEnabled = true;
        // Only the reader's flags change between these checks, so they rely on each Items call
        // reading the folder again. A non-null PathOf shows the known ID survived the failed read.
        if (Services.FolderCaptures.Items().Count != 0
            || Services.FolderCaptures.StatusForSource("folder") is not { Available: false, Loading: false }
            || Services.FolderCaptures.PathOf(screenshotId) is null)
            throw new InvalidOperationException("A Screenshots read failure must report unavailable instead of a normal empty folder and preserve known IDs.");
        reader.DenyEnabled = false;
        if (Services.FolderCaptures.Items().Single().Id != screenshotId
            || Services.FolderCaptures.StatusForSource("folder") is not { Available: true })
            throw new InvalidOperationException("Screenshots coverage must recover after retry without replacing the surviving image ID.");
        // A failure after one image keeps that image while still reporting available=false.
        reader.FailAfterFirstFile = true;
        if (Services.FolderCaptures.Items().Count != 1
            || Services.FolderCaptures.StatusForSource("folder") is not { Available: false })
            throw new InvalidOperationException("A partial Screenshots enumeration must preserve observed images and report unavailable coverage.");
        reader.FailAfterFirstFile = false;
        // This folder is never created, so the reader refuses nothing. The result must be zero
        // items with available status, unlike a denied folder.
        Services.FolderCaptures.UseFolder(Path.Combine(folder, "missing-screenshots"), reader);
        if (Services.FolderCaptures.Items().Count != 0
            || Services.FolderCaptures.StatusForSource("folder") is not { Available: true })
            throw new InvalidOperationException("A genuinely missing Screenshots folder must remain a normal empty collection.");
        Console.WriteLine("PASS: public folder snapshots retain partial accessible results, unavailable status, retry recovery, reparse exclusions, removal guards and missing Screenshots empty behavior. No OS access rules were changed.");
    }

    // Test seam only: deny or make reparse children unavailable below one root, otherwise delegate.
    private sealed class DenyingDirectoryReader : Services.IFolderDirectoryReader
    {
        /// <summary>
        /// The full path to refuse, compared case-insensitively. It can be retargeted while the
        /// test runs.
        /// </summary>
        internal string Denied;
        internal bool DenyEnabled;
        internal bool FailAfterFirstFile;
        /// <summary>
        /// Only paths listed here are treated as reparse points. Real file attributes are never
        /// inspected.
        /// </summary>
        internal readonly HashSet<string> ReparseDirectories = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Called on every directory read by both enumeration methods. A recursive scan calls it
        /// for a child from the parent's EnumerateDirectories step and again from the child's own
        /// reads.
        /// </summary>
        internal Action<DirectoryInfo>? BeforeRead;
        public DenyingDirectoryReader(string denied)
        {
            Denied = denied;
            DenyEnabled = true;
        }

        /// <summary>
        /// This is an iterator, so BeforeRead and the denial check run on the first MoveNext, not
        /// when the method is called. Recursion is done here rather than by the framework, so
        /// denial, reparse filtering and BeforeRead apply at every depth.
        /// </summary>
        public IEnumerable<FileInfo> EnumerateFiles(DirectoryInfo directory, EnumerationOptions options)
        {
            BeforeRead?.Invoke(directory);
            if (DenyEnabled && string.Equals(directory.FullName, Denied, StringComparison.OrdinalIgnoreCase))
            {
                // With IgnoreInaccessible set, a denied directory silently contributes nothing.
                // Without it, the enumeration throws, as a real access failure would.
                if (options.IgnoreInaccessible) yield break;
                throw new UnauthorizedAccessException("Controlled inaccessible image directory.");
            }
            foreach (FileInfo file in directory.EnumerateFiles("*", TopOnly(options)))
            {
                yield return file;
                // The throw comes after the yield, so the consumer has already received the first
                // file when the failure arrives.
                if (FailAfterFirstFile) throw new IOException("Controlled enumeration failure after one image.");
            }
            // Child directories are visited only after the directory's own files, and each child
            // goes through EnumerateFiles again, so denial can apply below the root.
            if (options.RecurseSubdirectories)
                foreach (DirectoryInfo child in EnumerateDirectories(directory, options))
                    foreach (FileInfo file in EnumerateFiles(child, options)) yield return file;
        }

        /// <summary>
        /// Not an iterator: BeforeRead and the denial check run immediately at call time.
        /// </summary>
        public IEnumerable<DirectoryInfo> EnumerateDirectories(DirectoryInfo directory, EnumerationOptions options)
        {
            BeforeRead?.Invoke(directory);
            if (DenyEnabled && string.Equals(directory.FullName, Denied, StringComparison.OrdinalIgnoreCase))
            {
                if (options.IgnoreInaccessible) return [];
                throw new UnauthorizedAccessException("Controlled inaccessible image directory.");
            }
            // A child is dropped only when the options skip reparse points and the child is
            // registered in ReparseDirectories.
            return directory.EnumerateDirectories("*", TopOnly(options))
                .Where(child => (options.AttributesToSkip & FileAttributes.ReparsePoint) == 0
                    || !ReparseDirectories.Contains(child.FullName));
        }

        /// <summary>
        /// A fresh top-level-only copy is made so the framework never recurses itself.
        /// ReturnSpecialDirectories false keeps "." and ".." out.
        /// </summary>
        private static EnumerationOptions TopOnly(EnumerationOptions options) => new()
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = options.IgnoreInaccessible,
            AttributesToSkip = options.AttributesToSkip,
            ReturnSpecialDirectories = false,
        };
    }
}

// Test-only startup harness for footer Portable layout. The Portable control must stay inside the footer
// without overlapping its actions or readout, and installed mode must keep its attribution visible.
internal static class SelfTestFooterLayout
{
    internal static bool TryRun(string[] args)
    {
        if (args is not [var marker, var folder] || marker != "--selftest-footer-layout") return false;
        RunAsync(Path.GetFullPath(folder));
        return true;
    }

    /// <summary>
    /// Exit stays 1 unless every layout combination and the installed-mode check pass. The finally
    /// block always writes the report and shuts down.
    /// </summary>
    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        MainWindow? window = null;
        var report = new List<string>();
        int exit = 1;
        try
        {
            // Every store the window can touch is redirected into the scratch folder. Background
            // library work and the Screenshots source are switched off.
            Settings.UseFolder(Path.Combine(folder, "settings"));
            Services.SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            Services.CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            Services.CaptureLibrary.BackgroundWork = false;
            Services.FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"));
            Services.FolderCaptures.Enabled = false;
            App.InitializeKit();
            App.CloseToTray = true;
            // The window needs an open album, so a failed open aborts before any layout is
            // checked.
            if (!Services.CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Scratch album did not open.");
            // An 8x8 Bgra32 image has a stride of 8 x 4 = 32 bytes. The zeroed buffer makes it
            // fully transparent.
            var image = System.Windows.Media.Imaging.BitmapSource.Create(8, 8, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, new byte[8 * 8 * 4], 8 * 4);
            image.Freeze();
            // Placing the window at -20000 keeps it off-screen, and ShowActivated false keeps it
            // from taking focus while it still gets real layout.
            window = new MainWindow { Width = 800, Height = 600, Left = -20000, Top = -20000,
                ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual };
            window.Show();
            var footer = (System.Windows.FrameworkElement)window.FindName("FooterBar");
            var portable = (System.Windows.Controls.Button)window.FindName("PortableBadge");
            // The badge is forced visible so that portable layout is tested whatever mode the app
            // is in.
            portable.Visibility = System.Windows.Visibility.Visible;
            // Inspect the footer at 640, 800 and 1200 pixels for each theme, language and workspace mode.
            // An empty workspace omits context labels, while the editor mode fills the left readout with its
            // widest dimensions and cursor text.
            foreach (var theme in new[] { Services.Theme.Dark, Services.Theme.SE98 })
                foreach (var locale in new[] { Services.Locale.EnUS, Services.Locale.De })
                    foreach (var editor in new[] { false, true })
                    {
                        Services.ThemeManager.Apply(theme);
                        Services.LocaleManager.Apply(locale);
                        // A null document gives the empty workspace. Returning false means the
                        // switch was refused.
                        if (!App.Instance.SetDocument(editor ? new Editor.EditorDocument(image, null, null) : null))
                            throw new InvalidOperationException("The footer fixture could not change workspace.");
                        // 2 themes x 2 locales x 2 modes x 3 widths gives 24 checks, each saving
                        // one PNG and adding one report line.
                        foreach (int width in new[] { 640, 800, 1200 })
                        {
                            window.Width = width;
                            // The delay lets the width change propagate before the readout text is
                            // set and layout is forced.
                            await Task.Delay(120);
                            var readout = (System.Windows.Controls.TextBlock)window.FindName("ImageInfoText");
                            if (editor) readout.Text = "10000 x 10000 px   9999, 9999";
                            window.UpdateLayout();
                            // An empty callback at Render priority waits until queued work up to
                            // that priority has run. The second UpdateLayout then measures the
                            // settled tree.
                            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                            window.UpdateLayout();
                            // Confirms that nothing overwrote the long readout during those
                            // passes, so the overlap check tests the widest text.
                            if (editor && readout.Text != "10000 x 10000 px   9999, 9999")
                                throw new InvalidOperationException("The long footer readout fixture changed before its layout assertion.");
                            var badge = LayoutBounds(portable, footer);
                            // Casting ActualWidth and ActualHeight to int truncates them. The
                            // snapshot is only a visual record and takes no part in the
                            // assertions.
                            var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(
                                (int)window.ActualWidth, (int)window.ActualHeight, 96, 96,
                                System.Windows.Media.PixelFormats.Pbgra32);
                            rendered.Render((System.Windows.Media.Visual)window.Content);
                            Services.ImageOutput.SavePng(rendered, Path.Combine(folder,
                                $"footer-{theme}-{locale}-{editor}-{width}.png"));
                            // One pixel of tolerance is allowed on the right edge for rounding.
                            // The left edge must not be negative.
                            if (badge.Left < 0 || badge.Right > footer.ActualWidth + 1)
                                throw new InvalidOperationException("Portable is outside the footer.");
                            if (editor)
                            {
                                var imageInformation = LayoutBounds(readout, footer);
                                var overlap = System.Windows.Rect.Intersect(badge, imageInformation);
                                // Rect.Intersect yields Rect.Empty when nothing overlaps, so
                                // IsEmpty is checked first. Overlaps of half a pixel or less are
                                // ignored.
                                if (!overlap.IsEmpty && overlap.Width > .5)
                                    throw new InvalidOperationException("Portable overlaps the image dimensions and cursor readout.");
                            }
                            // Every visible button in the footer's visual tree is checked,
                            // including ones inside templates, except the badge itself.
                            foreach (var button in Visuals(footer).OfType<System.Windows.Controls.Primitives.ButtonBase>()
                                .Where(button => button != portable && button.IsVisible))
                            {
                                var buttonBounds = LayoutBounds(button, footer);
                                // Buttons must stay within the footer with half a pixel of
                                // tolerance. A width under 8 counts as squeezed. The message
                                // carries bounds and view-cell sizes for diagnosis.
                                if (buttonBounds.Left < -.5 || buttonBounds.Right > footer.ActualWidth + .5
                                    || buttonBounds.Width < 8)
                                    throw new InvalidOperationException($"{theme}/{locale}/editor={editor}/{width}: footer action '{System.Windows.Automation.AutomationProperties.GetName(button)}' bounds={buttonBounds}, footer={footer.ActualWidth}, Portable={badge}, image information={LayoutBounds(readout, footer)}, view size={((System.Windows.FrameworkElement)window.FindName("FooterViewCell")).RenderSize}, view desired={((System.Windows.FrameworkElement)window.FindName("FooterViewCell")).DesiredSize}.");
                                var intersection = System.Windows.Rect.Intersect(badge, buttonBounds);
                                // An overlap counts only if it exceeds half a pixel in both width
                                // and height.
                                if (!intersection.IsEmpty && intersection.Width > .5 && intersection.Height > .5)
                                    throw new InvalidOperationException($"{theme}/{locale}/editor={editor}/{width}: Portable overlaps {button.Name} by {intersection.Width:F1} pixels.");
                            }
                            report.Add($"{theme}/{locale}/editor={editor}/{width}: Portable and footer controls do not overlap PASS");
                        }
                    }
            // A collapsed badge at the narrowest width stands in for installed mode, where the
            // attribution must still show.
            portable.Visibility = System.Windows.Visibility.Collapsed;
            window.Width = 640;
            await Task.Delay(120);
            window.UpdateLayout();
            if (((System.Windows.UIElement)window.FindName("FooterCopyright")).Visibility != System.Windows.Visibility.Visible)
                throw new InvalidOperationException("Installed-mode attribution was changed by portable layout handling.");
            report.Add("Installed-mode attribution remains visible PASS");
            exit = 0;
        }
        catch (Exception exception) { report.Add(exception.ToString()); }
        finally
        {
            window?.Close();
            Services.CaptureLibrary.Close();
            File.WriteAllLines(Path.Combine(folder, "footer-layout-report.txt"), report);
            App.Instance.Shutdown(exit);
        }
    }

    /// <summary>
    /// Depth-first pre-order walk that yields the root first, then each child subtree in index
    /// order.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> Visuals(System.Windows.DependencyObject root)
    {
        yield return root;
        for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
            foreach (var child in Visuals(System.Windows.Media.VisualTreeHelper.GetChild(root, index))) yield return child;
    }

    /// <summary>
    /// The element's RenderSize rectangle at its own origin, mapped into footer coordinates.
    /// TransformToAncestor throws if the footer is not an ancestor.
    /// </summary>
    private static System.Windows.Rect LayoutBounds(System.Windows.FrameworkElement element, System.Windows.FrameworkElement footer)
        => element.TransformToAncestor(footer).TransformBounds(new System.Windows.Rect(element.RenderSize));
}

// Test-only startup harness for GDI handle lifetime. Every failing acquisition stage must release exactly
// the handles already acquired, and a second Dispose must release nothing twice.
internal static class SelfTestGdiLifetime
{
    /// <summary>
    /// Unlike the other harnesses this one runs synchronously. The report and shutdown happen
    /// before TryRun returns.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args is not [var marker, var folder] || marker != "--selftest-gdi-lifetime") return false;
        string output = Path.GetFullPath(folder);
        Directory.CreateDirectory(output);
        var report = new List<string>();
        int exit = 1;
        try
        {
            // Six stages each inject one failure, and "success" injects none, so the construction
            // must succeed only in the last case.
            foreach (string failure in new[] { "screen", "memory", "bitmap", "bits", "select-zero", "select-error", "success" })
            {
                var faults = new FailingGdi(failure);
                bool rejected = false;
                ScreenGrabber? grabber = null;
                try
                {
                    // Only InvalidOperationException counts as rejection. Any other exception
                    // reaches the outer catch and fails the harness.
                    grabber = new ScreenGrabber(new Native.Win32.RECT(0, 0, 2, 2), false, faults);
                }
                catch (InvalidOperationException)
                {
                    rejected = true;
                }
                // When construction fails, grabber stays null and nothing is disposed, so an empty
                // Live set proves the constructor released its partial handles itself. The second
                // Dispose must be a no-op, since Release throws on a repeated handle.
                grabber?.Dispose();
                grabber?.Dispose();
                if (rejected != (failure != "success") || faults.Live.Count != 0)
                    throw new InvalidOperationException($"GDI {failure}: rejected={rejected} live_handles={faults.Live.Count}");
                report.Add($"{failure}: no leaked or double-released handles PASS");
            }
            // One minimal real capture keeps this harness a true smoke coverage of the GDI session and
            // capture interop right after the deterministic faults above. 16x16 is the small fixed size
            // and no image is produced beyond one temporary frame buffer.
            using (var grabber = new ScreenGrabber(new Native.Win32.RECT(0, 0, 16, 16), false))
                if (!grabber.Grab(new byte[16 * 16 * 4])) throw new InvalidOperationException("Real GDI capture failed.");
            report.Add("real 16x16 GDI capture PASS");
            exit = 0;
        }
        catch (Exception exception) { report.Add(exception.ToString()); }
        // Written after the try/catch, so the report is saved whether the loop passed or threw.
        File.WriteAllLines(Path.Combine(output, "gdi-lifetime-report.txt"), report);
        App.Instance.Shutdown(exit);
        return true;
    }

    // Models the screen DC, memory DC and selected DIB handles; the named stage fails and every live
    // handle is tracked so that leaks and double releases are detected.
    private sealed class FailingGdi : ScreenGrabber.GdiResources
    {
        private readonly string failure;
        public FailingGdi(string failure) => this.failure = failure;
        /// <summary>
        /// Handles currently acquired but not yet released. It must be empty after each stage's
        /// Dispose.
        /// </summary>
        internal HashSet<nint> Live { get; } = [];
        /// <summary>
        /// The failing stage returns a zero handle and records nothing. Otherwise the fixed ID (1
        /// screen, 2 memory, 3 bitmap) is recorded as live.
        /// </summary>
        private nint Acquire(string stage, int handle)
        {
            if (failure == stage) return 0;
            Live.Add(handle);
            return handle;
        }
        /// <summary>
        /// Releasing an unknown or already released handle throws, which propagates out of Dispose
        /// and fails the stage.
        /// </summary>
        private void Release(nint handle)
        {
            if (!Live.Remove(handle)) throw new InvalidOperationException("A GDI handle was released twice or was never acquired.");
        }
        internal override nint GetScreen() => Acquire("screen", 1);
        internal override nint CreateMemory(nint screen) => Acquire("memory", 2);
        /// <summary>
        /// In the "bits" stage the bitmap handle 3 is still acquired while the bits pointer is
        /// zero, so the grabber must delete that bitmap while rejecting.
        /// </summary>
        internal override nint CreateBitmap(nint screen, ref Native.Win32.BITMAPINFOHEADER info, out nint bits)
        {
            bits = failure == "bits" ? 0 : 5;
            return Acquire("bitmap", 3);
        }
        /// <summary>
        /// Mirrors SelectObject, which returns the previously selected object, or zero or
        /// HGDI_ERROR (-1) on failure. Selecting 4 back in returns the DIB 3. Handle 4 is never in
        /// Live, so releasing it would throw.
        /// </summary>
        internal override nint Select(nint memory, nint bitmap) =>
            bitmap == 4 ? 3 : failure == "select-zero" ? 0 : failure == "select-error" ? -1 : 4;
        internal override void DeleteBitmap(nint bitmap) => Release(bitmap);
        internal override void DeleteMemory(nint memory) => Release(memory);
        internal override void ReleaseScreen(nint screen) => Release(screen);
    }
}

// Test-only startup harness: a drag begun on one document must not affect a same-size replacement document.
internal static class SelfTestGestureLifetime
{
    internal static bool TryRun(string[] args)
    {
        if (args is not [var marker, var folder] || marker != "--selftest-gesture-lifetime") return false;
        RunAsync(Path.GetFullPath(folder));
        return true;
    }

    /// <summary>
    /// 200 x 150 Bgra32 needs a stride of 200 x 4 = 800 bytes. Both documents get fresh blank
    /// images of the same size.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource Image()
    {
        var source = System.Windows.Media.Imaging.BitmapSource.Create(200, 150, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, new byte[200 * 150 * 4], 200 * 4);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Raises a synthetic left-button-down directly on the element, with no real pointer input and
    /// a timestamp of 0.
    /// </summary>
    private static void Press(System.Windows.UIElement target) => target.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(
        System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left)
    { RoutedEvent = System.Windows.UIElement.MouseLeftButtonDownEvent });

    private static void Release(System.Windows.UIElement target) => target.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(
        System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left)
    { RoutedEvent = System.Windows.UIElement.MouseLeftButtonUpEvent });

    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var report = new List<string>();
        int exit = 1;
        System.Windows.Window? window = null;
        try
        {
            var canvas = new Editor.EditorCanvas();
            window = new System.Windows.Window { Content = canvas, Width = 400, Height = 300,
                Left = -20000, Top = -20000, ShowActivated = false, WindowStyle = System.Windows.WindowStyle.None };
            window.Show();
            // The same replacement sequence is repeated for each tool, with a fresh pair of
            // documents each time.
            foreach (Editor.ToolKind tool in new[] { Editor.ToolKind.Crop, Editor.ToolKind.Pen, Editor.ToolKind.Redact })
            {
                canvas.SetTool(tool);
                var oldImage = new Editor.EditorDocument(Image(), null);
                var replacement = new Editor.EditorDocument(Image(), null);
                // The old document is laid out and pressed first, so a drag is in progress when
                // the replacement is assigned.
                canvas.Document = oldImage;
                window.UpdateLayout();
                Press(canvas);
                canvas.Document = replacement;
                // Replacing the document must end the old drag, so cancelling afterwards finds nothing to
                // cancel. A new drag on the replacement is then pressed and released.
                bool stillDragging = canvas.CancelGesture();
                // The replacement is assigned again between press and release. The following press
                // and release at one point must leave it unchanged.
                Press(canvas);
                canvas.Document = replacement;
                Release(canvas);
                // The short delay lets work queued by the release run before the documents are
                // inspected.
                await Task.Delay(20);
                if (stillDragging)
                    throw new InvalidOperationException($"{tool}: the old picture's drag was still active on the new one.");
                // The replacement must stay clean, keep its width of 200 and hold no items, and
                // the old document must not be marked dirty either.
                if (replacement.Dirty || replacement.PixelWidth != 200 || !replacement.State.Items.IsEmpty || oldImage.Dirty)
                    throw new InvalidOperationException($"{tool}: a drag started on the old picture changed the new one.");
                report.Add($"{tool}: replacement mid-drag leaves both pictures unchanged PASS");
            }
            exit = 0;
        }
        catch (Exception exception) { report.Add(exception.ToString()); }
        finally
        {
            // The window is closed and the report written whatever happened. Exit is 0 only if all
            // three tools passed.
            window?.Close();
            File.WriteAllLines(Path.Combine(folder, "gesture-lifetime-report.txt"), report);
            App.Instance.Shutdown(exit);
        }
    }
}
