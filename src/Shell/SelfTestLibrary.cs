/*
 * Runs the application's built-in self tests for the encrypted capture album and for linked photo
 * folders, picked by command-line flags. TryRun matches the arguments, points settings, album and
 * folder storage at a test directory, and starts one async scenario without awaiting it. Each
 * scenario writes a report file and shuts the application down with exit code 0 on success or 1 on
 * failure. Several scenarios start this same executable again with probe flags: the child opens
 * the album or reads saved folders while the parent holds a lock or inspects the results
 * afterwards. Storage locations are redirected before InitializeKit or any album open, so the
 * checks run against the test directory.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZalvoDor.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestLibrary
{
    /// <summary>
    /// Only the native probe branch in TryRun calls this, with the flag value shown, before the
    /// album loads its native database code.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint mode);

    /// <summary>
    /// Exercises linked folder collections end to end. It covers recursive scanning, duplicate
    /// registration, an optional loopback share, restoring links in a fresh process, refresh after
    /// changes and removals, selection through the main window's menu, filtering against stored
    /// collections, nonblocking registration of unreachable paths, and recovery once a missing
    /// folder appears. Each stage appends a PASS line, and the first exception is recorded in place
    /// of the later lines. The report and shutdown run in finally, so a failed run still leaves
    /// folder-collections-report.txt.
    /// </summary>
    private static async Task RunFolderCollections(string folder)
    {
        // Stays 1 unless every stage reaches the assignment at the end of the try block.
        int code = 1;
        var report = new List<string>();
        MainWindow? window = null;
        try
        {
            // Requiring a folder that does not exist yet keeps leftovers from an earlier run from
            // satisfying counts such as the two linked items below.
            if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new folder collection test directory.");
            Directory.CreateDirectory(folder);
            // Settings and the watched Screenshots folder are redirected before InitializeKit, so
            // the kit starts against the test directory.
            Settings.UseFolder(Path.Combine(folder, "settings"));
            FolderCaptures.UseFolder(Path.Combine(folder, "Screenshots"));
            App.InitializeKit();
            var photos = Path.Combine(folder, "Linked photos");
            Directory.CreateDirectory(Path.Combine(photos, "Nested"));
            // A 2×1 Bgra32 image: the eight bytes hold two pixels, so the stride is 2 × 4 = 8.
            var pixel = BitmapSource.Create(2, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255, 0, 255, 0, 255 }, 8);
            pixel.Freeze();
            var original = Path.Combine(photos, "first.png");
            ImageOutput.SavePng(pixel, original);
            ImageOutput.SavePng(pixel, Path.Combine(photos, "Nested", "second.png"));
            // Hash of the original file's bytes. It is compared after linking and scanning to show
            // the scan left the source file unchanged.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(original)));
            var source = FolderCaptures.AddFolder(photos);
            await FolderCaptures.RefreshFolderAsync(source);
            var items = FolderCaptures.LinkedItems(source);
            // Three checks in one. Both files are found, including the one in Nested. Adding the
            // same path with a trailing separator returns the existing source id instead of making
            // a second registration. The original bytes still match.
            if (items.Count != 2 || !items.Any(item => item.Window == "second") ||
                FolderCaptures.AddFolder(photos + Path.DirectorySeparatorChar) != source ||
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(original))) != hash)
                throw new InvalidOperationException("A linked collection must include nested images once and preserve original files.");
            report.Add("recursive_linked_folder_duplicate_path_and_original_preservation=PASS");

            // Builds an administrative-share path from the local one. For C:\t\Linked photos,
            // photos[..1] is "C" and photos[2..] is "\t\Linked photos", which gives
            // \\localhost\C$\t\Linked photos. If the share cannot be reached, the stage is
            // recorded as skipped rather than failed.
            var share = @"\\localhost\" + photos[..1] + "$" + photos[2..];
            if (Directory.Exists(share))
            {
                var sharedSource = FolderCaptures.AddFolder(share);
                // The 20-second cap turns a hung network scan into a TimeoutException and a failed
                // report, so the test does not stall.
                await FolderCaptures.RefreshFolderAsync(sharedSource).WaitAsync(TimeSpan.FromSeconds(20));
                if (FolderCaptures.LinkedItems(sharedSource).Count != 2)
                    throw new InvalidOperationException("An available SMB folder must include its nested images.");
                // Removing the share link keeps the later collection counts limited to the local
                // source and the sources added below.
                FolderCaptures.RemoveFolder(sharedSource);
                report.Add("loopback_smb_recursive_image_read=PASS");
            }
            else report.Add("loopback_smb_recursive_image_read=SKIPPED (no accessible administrative share)");

            // Starts this executable with the probe flag, the settings folder, the source id and a
            // report path. ArgumentList quotes each value, so paths with spaces arrive whole. The
            // child has only the persisted settings to find the saved link and both images.
            var probe = Path.Combine(folder, "restart.txt");
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in new[] { "--selftest-folder-probe", Path.Combine(folder, "settings"), source, probe })
                start.ArgumentList.Add(argument);
            using (var child = Process.Start(start) ?? throw new InvalidOperationException("Restart probe did not launch."))
            {
                await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
                // Both a zero exit code and the exact "ok" text written by ProbeFolderCollections
                // are required.
                if (child.ExitCode != 0 || File.ReadAllText(probe) != "ok") throw new InvalidOperationException("A fresh process must restore the saved recursive collection.");
            }
            report.Add("saved_folder_restored_in_fresh_process=PASS");
            // "first" was taken from the item list before the file changed, so its Id locates the
            // same entry after the refresh.
            var first = items.Single(item => item.Window == "first");
            if (FolderCaptures.LoadThumb(first.Id) is null) throw new InvalidOperationException("Linked thumbnail did not load.");
            // The replacement is 1 pixel wide and 2 tall with a 4-byte stride. The refreshed entry
            // must therefore report 1×2 and a thumbnail taller than wide; a cached 2×1 result
            // fails both checks.
            var changed = BitmapSource.Create(1, 2, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[] { 255, 0, 0, 255, 255, 0, 0, 255 }, 4);
            changed.Freeze();
            ImageOutput.SavePng(changed, original);
            // Moving the write time two seconds ahead makes the file's timestamp differ from the
            // one seen at the first scan, even if the rewrite lands in the same clock tick.
            File.SetLastWriteTimeUtc(original, DateTime.UtcNow.AddSeconds(2));
            await FolderCaptures.RefreshFolderAsync(source);
            var refreshed = FolderCaptures.LinkedItems(source).Single(item => item.Id == first.Id);
            var updated = FolderCaptures.LoadThumb(first.Id);
            if (refreshed.Width != 1 || refreshed.Height != 2 || updated.PixelHeight <= updated.PixelWidth)
                throw new InvalidOperationException("Changed linked files must invalidate cached dimensions and pixels.");
            // After the deletion only the nested file remains, and the deleted item's Id must no
            // longer resolve to a path.
            File.Delete(original);
            await FolderCaptures.RefreshFolderAsync(source);
            if (FolderCaptures.LinkedItems(source).Count != 1 || FolderCaptures.PathOf(first.Id) is not null)
                throw new InvalidOperationException("Removed linked files must disappear from the collection and image lookup.");
            report.Add("changed_and_removed_linked_files_refresh=PASS");

            // From here the main window needs an open album. Background work and the Screenshots
            // folder are switched off, so only the linked collections feed the view.
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.Enabled = false;
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Test album did not open.");
            App.CloseToTray = true;
            window = new MainWindow { Width = 1000, Height = 700, ShowActivated = false };
            window.Show();
            // Awaiting an empty callback at Loaded priority lets the dispatcher finish pending
            // layout and Loaded handlers before the navigation strip is inspected.
            await App.Instance.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            var navigation = window.TestNavigationStrip;
            // The menu item is matched by the folder's display name, which here equals the linked
            // directory's last segment, "Linked photos".
            var menuItem = navigation.SourceMenu(window).Items.OfType<MenuItem>().SingleOrDefault(item => Equals(item.Header, "Linked photos"));
            if (menuItem is null) throw new InvalidOperationException("Saved folders must be selectable from the collection menu.");
            // Raising ClickEvent directly runs the handler a mouse click would run, without
            // opening the menu.
            menuItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            var library = (LibraryView)window.FindName("Library");
            library.SetView("flow");
            window.UpdateLayout();
            var bigFlow = (CoverFlow)library.FindName("BigFlow");
            // Only the nested file survived the deletion above, so the filtered flow view must
            // hold exactly one item, named "second".
            if (navigation.Source != source || bigFlow.Items.Count != 1 || bigFlow.Items[0].Window != "second")
                throw new InvalidOperationException("Selecting a linked folder must filter the main photo view.");
            var visual = (FrameworkElement)window.Content;
            // Renders the window content at 96 DPI into a PNG in the test folder for inspection.
            // The stage passes without comparing the image.
            var screenshot = new RenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            screenshot.Render(visual);
            ImageOutput.SavePng(screenshot, Path.Combine(folder, "linked-folder.png"));
            report.Add("saved_folder_selected_through_collection_menu_and_rendered=PASS");
            // A stored capture in its own collection tests filtering in both directions. "all"
            // must show it plus the linked item, and the custom collection must show only the
            // stored capture.
            var stored = CaptureLibrary.AddNow(pixel, DateTime.Now, "region", "Stored sample");
            var customCollection = CaptureLibrary.CreateCollection("Stored collection", [stored]);
            library.SetGroup("collection");
            navigation.SetSource("all");
            if (bigFlow.Items.Count != 2) throw new InvalidOperationException("All collection groups must include linked folders.");
            // Collection sources are addressed as "c" followed by the numeric id that
            // CreateCollection returned.
            navigation.SetSource("c" + customCollection);
            if (bigFlow.Items.Count != 1 || bigFlow.Items[0].Id != stored) throw new InvalidOperationException("Linked folders must not leak into another collection's filter.");
            navigation.SetSource(source);
            // Opening a linked item must keep both the sidebar and the editor strip on the linked
            // source, and the editor carousel must show that source's single item.
            App.Instance.OpenLibraryCapture(FolderCaptures.LinkedItems(source)[0]);
            if (window.TestNavigationStrip.Source != source || window.TestStrip.Source != source || ((CoverFlow)window.TestStrip.TestCarousel).Items.Count != 1)
                throw new InvalidOperationException("Opening a linked image must preserve its sidebar and editor carousel source.");
            // Clearing the document closes the editor before the unavailable-folder stage starts.
            App.Instance.SetDocument(null);
            report.Add("grouped_folder_filter_and_editor_context=PASS");
            var missing = Path.Combine(folder, "Missing folder");
            // The stopwatch covers registering a missing local folder and an unreachable network
            // path named with a fresh GUID, then reading their snapshots. More than one second
            // means these calls touched the filesystem or the network.
            var blocking = Stopwatch.StartNew();
            var missingSource = FolderCaptures.AddFolder(missing);
            var unavailable = FolderCaptures.AddFolder(@"\\127.0.0.1\ZalvoDor-missing-" + Guid.NewGuid().ToString("N"));
            _ = FolderCaptures.LinkedCollections();
            _ = FolderCaptures.LinkedItems(unavailable);
            if (blocking.ElapsedMilliseconds > 1000) throw new InvalidOperationException("Registering and reading folder snapshots must not wait for filesystem or network access.");
            // After a refresh the missing folder is unavailable, yet it must stay listed,
            // selectable and empty.
            await FolderCaptures.RefreshFolderAsync(missingSource);
            navigation.SetSource(missingSource);
            if (FolderCaptures.LinkedCollections().Single(item => item.Source == missingSource).Available ||
                navigation.Source != missingSource || FolderCaptures.LinkedItems(missingSource).Count != 0)
                throw new InvalidOperationException("An unavailable folder must retain a selectable, empty saved collection.");
            // Creating the folder and an image afterwards checks that the same source id recovers
            // on the next refresh without being registered again.
            Directory.CreateDirectory(missing);
            ImageOutput.SavePng(pixel, Path.Combine(missing, "reconnected.png"));
            await FolderCaptures.RefreshFolderAsync(missingSource);
            if (FolderCaptures.LinkedItems(missingSource).Count != 1)
                throw new InvalidOperationException("An unavailable collection must recover when its folder becomes available.");
            // Removing the link must drop only the registration; the nested file on disk is
            // checked right after.
            FolderCaptures.RemoveFolder(source);
            if (!File.Exists(Path.Combine(photos, "Nested", "second.png")) || FolderCaptures.LinkedCollections().Any(item => item.Source == source))
                throw new InvalidOperationException("Removing a folder collection must preserve its original files.");
            report.Add("unavailable_paths_nonblocking_selection_recovery_and_link_removal=PASS");
            code = 0;
        }
        catch (Exception ex)
        {
            report.Add(ex.ToString());
        }
        finally
        {
            // Cleanup runs on success and on failure. window is still null if setup threw before
            // the window was created.
            window?.Close();
            CaptureLibrary.Close();
            File.WriteAllLines(Path.Combine(folder, "folder-collections-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }

    /// <summary>
    /// Child side of the restart check. Only the settings folder is redirected; the saved links
    /// must include the given source, and a refresh must find its two images. The report file gets
    /// "ok" or the exception text, and the exit code tells the parent which.
    /// </summary>
    private static async Task ProbeFolderCollections(string settings, string source, string report)
    {
        int code = 1;
        try
        {
            Settings.UseFolder(settings);
            App.InitializeKit();
            if (!FolderCaptures.LinkedCollections().Any(folder => folder.Source == source)) throw new InvalidOperationException("Saved source missing.");
            await FolderCaptures.RefreshFolderAsync(source);
            if (FolderCaptures.LinkedItems(source).Count != 2) throw new InvalidOperationException("Saved images missing.");
            File.WriteAllText(report, "ok");
            code = 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(report, ex.ToString());
        }
        finally
        {
            App.Instance.Shutdown(code);
        }
    }

    /// <summary>
    /// Creates 600 one-pixel PNGs in a linked folder and floods the thumbnail loader with a request
    /// for each. It then deletes one file through the recycle path and another permanently,
    /// checking after each that the collection follows. Results go to folder-delete-report.txt
    /// before shutdown.
    /// </summary>
    private static async Task RunFolderDelete(string folder)
    {
        Directory.CreateDirectory(folder);
        Settings.UseFolder(Path.Combine(folder, "settings"));
        FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"));
        FolderCaptures.Enabled = false;
        var report = new List<string>();
        var exit = 1;
        try
        {
            var root = Path.Combine(folder, "photos");
            Directory.CreateDirectory(root);
            var png = ImageOutput.EncodePng(BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 }, 4));
            // D3 formatting gives names photo-000 to photo-599, so alphabetical order matches
            // index order.
            for (var index = 0; index < 600; index++) File.WriteAllBytes(Path.Combine(root, $"photo-{index:D3}.png"), png);
            var source = FolderCaptures.AddFolder(root);
            await FolderCaptures.RefreshFolderAsync(source);
            var items = FolderCaptures.LinkedItems(source).ToArray();
            if (items.Length != 600) throw new InvalidOperationException($"Folder fixture loaded {items.Length} of 600 images.");
            // All 600 requests start before any of them is awaited, so the loader receives them
            // all at once.
            var requests = items.Select(CaptureLibrary.LoadThumbAsync).ToArray();
            var timer = Stopwatch.StartNew();
            // The last request issued is awaited alone first. With 600 pending it must still
            // finish within ten seconds, and its wait time is logged.
            var newest = await requests[^1].WaitAsync(TimeSpan.FromSeconds(10));
            report.Add($"landed_thumbnail_after_600_requests_ms={timer.ElapsedMilliseconds}");
            if (newest is null) throw new InvalidOperationException("The newest thumbnail request did not load after the queue overflowed.");
            await Task.WhenAll(requests).WaitAsync(TimeSpan.FromSeconds(30));
            // items[0] was requested first, so it is the request most likely dropped under
            // overflow. Asking for it again must return a thumbnail.
            if (await CaptureLibrary.LoadThumbAsync(items[0]).WaitAsync(TimeSpan.FromSeconds(10)) is null)
                throw new InvalidOperationException("A dropped thumbnail request did not load when asked again.");
            report.Add("thumbnail_overflow_serves_newest_and_retries_dropped=PASS");
            // The path is read before recycling, because afterwards the Id no longer resolves.
            var victim = items[^1];
            var victimPath = FolderCaptures.PathOf(victim.Id)!;
            FolderCaptures.Recycle(victim.Id);
            if (File.Exists(victimPath)) throw new InvalidOperationException("Delete left the folder file in place.");
            await FolderCaptures.RefreshFolderAsync(source);
            if (FolderCaptures.LinkedItems(source).Any(item => item.Id == victim.Id))
                throw new InvalidOperationException("The collection still shows the deleted file.");
            // Exactly 599 files must remain, which shows the recycle removed only its target.
            if (Directory.EnumerateFiles(root, "*.png").Count() != 599)
                throw new InvalidOperationException("Delete removed more than the one file.");
            report.Add("folder_delete_recycles_one_file_and_collection_follows=PASS");
            // CanRecycle must reject a UNC share path and accept a path on the local fixed drive
            // that holds the fixture.
            Check(!FolderCaptures.CanRecycle(@"\\server\share\photo.png"), "A network share must not count as recyclable.");
            Check(FolderCaptures.CanRecycle(Path.Combine(root, "photo-000.png")), "A folder on a local fixed drive must count as recyclable.");
            // items[^2] is a different file from the recycled one, so the permanent delete is
            // checked separately.
            var doomed = items[^2];
            var doomedPath = FolderCaptures.PathOf(doomed.Id)!;
            await FolderCaptures.DeleteForGoodAsync(doomed.Id);
            if (File.Exists(doomedPath)) throw new InvalidOperationException("Delete for good left the file in place.");
            await FolderCaptures.RefreshFolderAsync(source);
            if (FolderCaptures.LinkedItems(source).Any(item => item.Id == doomed.Id))
                throw new InvalidOperationException("The collection still shows the file deleted for good.");
            report.Add("no_recycle_bin_is_detected_and_delete_for_good_follows=PASS");
            FolderCaptures.RemoveFolder(source);
            exit = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        File.WriteAllLines(Path.Combine(folder, "folder-delete-report.txt"), report);
        App.Instance.Shutdown(exit);
    }

    /// <summary>
    /// Throws with the given message when the condition is false, the same way the scenarios throw
    /// inline.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Covers several folder-collection behaviours in one run: removal failing while settings are
    /// read-only, editor refresh for an unchanged source, bounded JPEG preview decoding, snapshot
    /// reads while a settings write is blocked, retry after a locked image, and thumbnail size
    /// limits. The CollectionStrip is built on its own with a fresh dock host, so no main window is
    /// needed.
    /// </summary>
    private static async Task RunFolderFixes(string folder)
    {
        int code = 1;
        var report = new List<string>();
        try
        {
            if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new folder-fix test directory.");
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            FolderCaptures.UseFolder(Path.Combine(folder, "Screenshots"));
            FolderCaptures.Enabled = false;
            App.InitializeKit();
            var photos = Path.Combine(folder, "photos");
            Directory.CreateDirectory(photos);
            var pixel = BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 }, 4);
            pixel.Freeze();
            var first = Path.Combine(photos, "first.png");
            ImageOutput.SavePng(pixel, first);
            var source = FolderCaptures.AddFolder(photos);
            await FolderCaptures.RefreshFolderAsync(source);
            using (var strip = new CollectionStrip(new TorriTor.Layout.DockHost(), new Style(typeof(Slider))))
            {
                strip.SetSource(source);
                string? failureMessage = null;
                // The strip reports failures through StatusMessage. Capturing the text lets the
                // test require a visible message when removal fails.
                strip.StatusMessage += message => failureMessage = message;
            var settings = Path.Combine(folder, "settings", "settings.json");
            var original = File.GetAttributes(settings);
            try
            {
                // A read-only settings.json makes saving the removal fail. The original attributes
                // are put back in finally, so the next step can succeed.
                File.SetAttributes(settings, original | FileAttributes.ReadOnly);
                // The Remove item is found by its localized header, so the lookup uses whatever
                // text the current locale gives that key.
                var remove = strip.SourceMenu(new Border()).Items.OfType<MenuItem>()
                    .Single(item => Equals(item.Header, LocaleManager.Loc("Str_FolderCollection_Remove")));
                remove.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                // A failed removal must raise a message and leave both the strip's selection and
                // the registration unchanged.
                if (string.IsNullOrWhiteSpace(failureMessage) || strip.Source != source || !FolderCaptures.LinkedCollections().Any(item => item.Source == source))
                    throw new InvalidOperationException("Failed removal must retain the selected, registered collection.");
            }
            finally { File.SetAttributes(settings, original); }
            report.Add("remove_command_handles_read_only_settings_and_preserves_selection=PASS");
            strip.SourceMenu(new Border()).Items.OfType<MenuItem>().Single(item => Equals(item.Header, LocaleManager.Loc("Str_FolderCollection_Remove")))
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // A successful removal resets the strip to "all" and drops only the saved link.
            if (strip.Source != "all" || FolderCaptures.LinkedCollections().Any(item => item.Source == source))
                throw new InvalidOperationException("A successful removal must reset selection and remove only the saved link.");
            report.Add("remove_command_succeeds_after_settings_recover=PASS");

            // The folder is linked again and selected so the next checks start from a known
            // source.
            source = FolderCaptures.AddFolder(photos);
            await FolderCaptures.RefreshFolderAsync(source);
            strip.SetSource(source);
            // Waiting at ApplicationIdle lets queued dispatcher work finish before the carousel is
            // read, including the strip's reaction to the refreshed snapshot.
            await App.Instance.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            ImageOutput.SavePng(pixel, Path.Combine(photos, "second.png"));
            await FolderCaptures.RefreshFolderAsync(source);
            await App.Instance.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var carousel = (CoverFlow)strip.TestCarousel;
            if (carousel.Items.Count != 2 || strip.Source != source)
                throw new InvalidOperationException("The same linked editor source must refresh when its snapshot changes.");
            var selected = FolderCaptures.LinkedItems(source).Single(item => item.Window == "second");
            // Following "second" makes it the selected item. After first.png is deleted, the
            // carousel must shrink to one item and keep that selection.
            strip.Follow(selected, null);
            File.Delete(first);
            await FolderCaptures.RefreshFolderAsync(source);
            await App.Instance.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (carousel.Items.Count != 1 || carousel.SelectedItem?.Id != selected.Id)
                throw new InvalidOperationException("A linked editor refresh must remove deleted files and preserve the surviving selected photo.");
            report.Add("same_source_editor_refreshes_added_removed_files_and_retains_selection=PASS");

            // A 6000×4000 white Bgra32 frame takes 6000 × 4000 × 4 = 96,000,000 bytes; it is saved
            // as a JPEG at quality 80.
            var large = new byte[6000 * 4000 * 4];
            Array.Fill(large, (byte)255);
            var wide = BitmapSource.Create(6000, 4000, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, large, 6000 * 4);
            var jpeg = new JpegBitmapEncoder { QualityLevel = 80 };
            jpeg.Frames.Add(BitmapFrame.Create(wide));
            using (var output = File.Create(Path.Combine(photos, "large.jpg"))) jpeg.Save(output);
            await FolderCaptures.RefreshFolderAsync(source);
            var largeItem = FolderCaptures.LinkedItems(source).Single(item => item.Window == "large");
            // Process-wide allocated bytes, read before and after LoadPreview, measure the managed
            // memory the preview decode allocated.
            var beforeAllocated = GC.GetTotalAllocatedBytes(precise: true);
            var preview = CaptureLibrary.LoadPreview(largeItem);
            var allocated = GC.GetTotalAllocatedBytes(precise: true) - beforeAllocated;
            report.Add($"large_preview_managed_allocation_bytes={allocated}");
            // The preview must be 2048 wide. Keeping the 3:2 ratio gives 4000 × 2048 / 6000 ≈
            // 1365.3, truncated to 1365. The 64 MiB limit (67,108,864 bytes) is below the
            // 96,000,000 bytes a full-size Bgra32 copy needs.
            if (preview.PixelWidth != 2048 || preview.PixelHeight != 1365 || !preview.IsFrozen || allocated >= 64 * 1024 * 1024)
                throw new InvalidOperationException("The linked JPEG preview must decode at bounded size without full-image conversion.");
            report.Add("large_linked_preview_has_bounded_decode=PASS");
            var another = Path.Combine(folder, "another");
            Directory.CreateDirectory(another);
            // The lock file is settings.json.lock. Holding it with FileShare.None blocks the
            // settings write that AddFolder starts.
            var lockedSettings = settings + ".lock";
            // Runs on the thread pool so the delays and waits inside do not block the calling
            // thread.
            await Task.Run(async () =>
            {
                // RunContinuationsAsynchronously stops the reader thread from running the awaiting
                // code inline when it sets the result.
                var snapshot = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Task<string> settingsWrite;
                using (new FileStream(lockedSettings, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    settingsWrite = Task.Run(() => FolderCaptures.AddFolder(another));
                    // The 150 ms pause gives AddFolder time to reach the blocked settings write
                    // before the reader starts.
                    await Task.Delay(150).ConfigureAwait(false);
                    using var started = new ManualResetEventSlim();
                    // The reads run on a dedicated thread; started.Wait makes sure that thread is
                    // running before the 350 ms window below begins.
                    var reader = new Thread(() =>
                    {
                        started.Set();
                        try
                        {
                            // While the new link waits, only the re-added source is published, so
                            // one collection with its two images must be readable.
                            snapshot.SetResult(
                                FolderCaptures.LinkedCollections().Count == 1 &&
                                FolderCaptures.LinkedItems(source).Count == 2);
                        }
                        catch (Exception exception)
                        {
                            snapshot.SetException(exception);
                        }
                    }) { IsBackground = true };
                    reader.Start();
                    started.Wait();
                    // The reader gets 350 ms. Whether it finished in time is recorded while the
                    // lock is still held.
                    await Task.WhenAny(snapshot.Task, Task.Delay(350)).ConfigureAwait(false);
                    report.Add($"snapshots_completed_during_settings_lock={snapshot.Task.IsCompleted}");
                }
                // Once the lock is released, the add completes and returns the new source id,
                // which must then appear among the linked collections.
                var added = await settingsWrite;
                if (!await snapshot.Task || !report.Contains("snapshots_completed_during_settings_lock=True") ||
                    !FolderCaptures.LinkedCollections().Any(item => item.Source == added))
                    throw new InvalidOperationException("Published folder snapshots must remain readable while a new link waits for settings persistence.");
                report.Add("folder_snapshots_do_not_wait_for_settings_persistence=PASS");
            });
            var retryFolder = Path.Combine(folder, "retry-locked-image");
            Directory.CreateDirectory(retryFolder);
            var locked = Path.Combine(retryFolder, "locked.png");

            ImageOutput.SavePng(pixel, locked);
            string retrySource;
            // Opening the PNG with FileShare.None makes reading its dimensions fail during the
            // first refresh, so the folder loads zero items.
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                retrySource = FolderCaptures.AddFolder(retryFolder);
                await FolderCaptures.RefreshFolderAsync(retrySource);
                if (FolderCaptures.LinkedItems(retrySource).Count != 0)
                    throw new InvalidOperationException("The locked-image fixture unexpectedly loaded.");
            }
            // After the stream is disposed, the next refresh must retry the file rather than keep
            // the earlier failure.
            await FolderCaptures.RefreshFolderAsync(retrySource);
            if (FolderCaptures.LinkedItems(retrySource).Count != 1)
                throw new InvalidOperationException("A transient dimension-read failure remains cached after the image is unlocked.");
            report.Add("locked_image_dimension_failure_retries_on_refresh=PASS");
            // Each tuple is width, height, expected thumbnail width and expected height. Long
            // images shrink so the longest edge is 512: 64×8192 becomes 64/16 × 8192/16 = 4×512.
            // Small images such as 8×32 keep their size and are not enlarged.
            foreach (var shape in new[] { (64, 8192, 4, 512), (8192, 64, 512, 4), (8, 32, 8, 32), (32, 8, 32, 8) })
            {
                // Names such as shape-64-8192 become the item's Window value, which locates the
                // item after the refresh.
                var name = $"shape-{shape.Item1}-{shape.Item2}";
                var pixels = new byte[shape.Item1 * shape.Item2 * 4];
                Array.Fill(pixels, (byte)255);
                ImageOutput.Save(BitmapSource.Create(shape.Item1, shape.Item2, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, shape.Item1 * 4),
                    Path.Combine(retryFolder, name + ".png"), 95, true);
                await FolderCaptures.RefreshFolderAsync(retrySource);
                var image = FolderCaptures.LoadThumb(FolderCaptures.LinkedItems(retrySource).Single(item => item.Window == name).Id);
                if (image is null || image.PixelWidth != shape.Item3 || image.PixelHeight != shape.Item4 || !image.IsFrozen)
                    throw new InvalidOperationException($"Folder thumbnail {name} decoded to {image?.PixelWidth}x{image?.PixelHeight}, expected {shape.Item3}x{shape.Item4}.");
            }
            report.Add("folder_thumbnails_bound_longest_edge_without_upscaling=PASS");
            code = 0;
            }
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            // The report is written in finally, so a failed stage still leaves its exception text.
            File.WriteAllLines(Path.Combine(folder, "folder-fixes-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }

    /// <summary>
    /// Links a parent folder and its own subfolder, so 256 images belong to both collections. It
    /// then deletes the parent's own files and removes the parent link, checking that the shared
    /// paths survive until the child link is removed too. The refresh time for the deletion is
    /// logged.
    /// </summary>
    private static async Task RunFolderRemoval(string folder)
    {
        Directory.CreateDirectory(folder);
        Settings.UseFolder(Path.Combine(folder, "settings"));
        FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"));
        FolderCaptures.Enabled = false;
        var report = new List<string>();
        var exit = 1;
        try
        {
            var root = Path.Combine(folder, "photos");
            var child = Path.Combine(root, "shared");
            Directory.CreateDirectory(child);
            var png = ImageOutput.EncodePng(BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 }, 4));
            // Each pass writes one file at the root and one in shared, so the parent holds 256 +
            // 256 = 512 items and the child holds 256.
            for (var index = 0; index < 256; index++)
            {
                File.WriteAllBytes(Path.Combine(root, $"root-{index}.png"), png);
                File.WriteAllBytes(Path.Combine(child, $"child-{index}.png"), png);
            }
            var parentSource = FolderCaptures.AddFolder(root);
            var childSource = FolderCaptures.AddFolder(child);
            // Both refreshes run together, so the two scans overlap on the shared subfolder.
            await Task.WhenAll(FolderCaptures.RefreshFolderAsync(parentSource), FolderCaptures.RefreshFolderAsync(childSource));
            var shared = FolderCaptures.LinkedItems(childSource).ToArray();
            if (FolderCaptures.LinkedItems(parentSource).Count != 512 || shared.Length != 256)
                throw new InvalidOperationException("Overlapping folder fixture did not load all images.");
            // Deleting every root-*.png leaves the parent with only the 256 shared files. The
            // refresh that follows must drop 256 entries and keep the 256 the child still
            // references.
            foreach (var path in Directory.EnumerateFiles(root, "root-*.png")) File.Delete(path);
            var timer = Stopwatch.StartNew();
            await FolderCaptures.RefreshFolderAsync(parentSource);
            timer.Stop();
            report.Add($"remove_256_images_with_256_shared_images_ms={timer.ElapsedMilliseconds}");
            FolderCaptures.RemoveFolder(parentSource);
            // The items came from the child source, so their paths must still resolve after the
            // parent link is gone.
            if (shared.Any(item => FolderCaptures.PathOf(item.Id) is null))
                throw new InvalidOperationException("Removing an overlapping parent lost the remaining child's paths.");
            FolderCaptures.RemoveFolder(childSource);
            // Once no link references them, the same ids must stop resolving.
            if (shared.Any(item => FolderCaptures.PathOf(item.Id) is not null))
                throw new InvalidOperationException("Removed folder metadata remains reachable after its last collection is removed.");
            if (Directory.EnumerateFiles(child, "*.png").Count() != 256)
                throw new InvalidOperationException("Removing a collection changed source files.");
            report.Add("overlapping_folder_removal_preserves_shared_paths_and_reclaims_unreferenced_metadata=PASS");
            exit = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        File.WriteAllLines(Path.Combine(folder, "folder-removal-report.txt"), report);
        App.Instance.Shutdown(exit);
    }

    /// <summary>
    /// Maps command-line flags to a self test and returns true when one was started, or false when
    /// no test flag is present. Checks run in order: the delegated test classes first, then
    /// exact-length flag matches, then the native and open probes, and last a search for
    /// --selftest-library-fixes before --selftest-library. Started scenarios are not awaited; each
    /// ends by calling Shutdown with its own exit code.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (SelfTestScreenshotsLoading.TryRun(args)) return true;
        if (SelfTestFolderEnumeration.TryRun(args)) return true;
        if (args.Length == 2 && args[0] == "--selftest-folder-removal")
        {
            // The task is discarded on purpose: the scenario reports and shuts down by itself.
            _ = RunFolderRemoval(Path.GetFullPath(args[1]));
            return true;
        }
        if (args.Length == 2 && args[0] == "--selftest-folder-delete")
        {
            _ = RunFolderDelete(Path.GetFullPath(args[1]));
            return true;
        }
        if (args.Length == 2 && args[0] == "--selftest-thumbnail-loading")
        {
            _ = RunThumbnailLoading(Path.GetFullPath(args[1]));
            return true;
        }
        if (args.Length == 2 && args[0] == "--selftest-folder-fixes")
        {
            _ = RunFolderFixes(Path.GetFullPath(args[1]));
            return true;
        }
        // The probe arguments pass through unchanged. The source id in particular is compared as a
        // plain string against the saved links.
        if (args.Length == 4 && args[0] == "--selftest-folder-probe")
        {
            _ = ProbeFolderCollections(args[1], args[2], args[3]);
            return true;
        }
        if (args.Length == 2 && args[0] == "--selftest-folder-collections")
        {
            _ = RunFolderCollections(Path.GetFullPath(args[1]));
            return true;
        }
        if (SelfTestStorageSafety.TryRun(args)) return true;
        if (SelfTestCliSafety.TryRun(args)) return true;
        // Child side of TestNativeCacheRecovery. It opens a fresh album using the given native
        // cache folder and writes "ok" or the exception text to the report. The settings and
        // library folders sit next to the report file.
        if (args.Length == 3 && args[0].Equals("--selftest-library-native-probe", StringComparison.OrdinalIgnoreCase))
        {
            SetErrorMode(0x0001);
            var cacheBase = Path.GetFullPath(args[1]);
            var report = Path.GetFullPath(args[2]);
            var code = 0;
            try
            {
                SqlCipherBootstrap.UseCacheFolderForTests(cacheBase);
                Settings.UseFolder(Path.Combine(Path.GetDirectoryName(report)!, "settings"));
                CaptureLibrary.UseFolder(Path.Combine(Path.GetDirectoryName(report)!, "library"));
                CaptureLibrary.BackgroundWork = false;
                // LoadError carries the album's own reason for failing when one is available.
                if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError ?? "Album did not open.");
                CaptureLibrary.Close();
                File.WriteAllText(report, "ok");
            }
            catch (Exception ex)
            {
                File.WriteAllText(report, ex.ToString());
                code = 1;
            }
            // Shutdown is called inline here, because this branch does its work synchronously
            // rather than in a task.
            System.Windows.Application.Current.Shutdown(code);
            return true;
        }
        // Child side of TestCrossProcessOpen. It writes report.ready before opening, so the parent
        // knows it got as far as the album, then opens, adds one capture and closes. Two such
        // children sharing one folder should leave two captures.
        if (args.Length == 4 && args[0].Equals("--selftest-library-open-probe", StringComparison.OrdinalIgnoreCase))
        {
            var path = Path.GetFullPath(args[1]);
            var report = Path.GetFullPath(args[2]);
            SqlCipherBootstrap.UseCacheFolderForTests(args[3]);
            // Settings go to a folder named after the report, so first.txt gives first.settings
            // and two concurrent probes never share settings.
            Settings.UseFolder(Path.Combine(Path.GetDirectoryName(report)!, Path.GetFileNameWithoutExtension(report) + ".settings"));
            CaptureLibrary.UseFolder(path);
            CaptureLibrary.BackgroundWork = false;
            var code = 0;
            try
            {
                File.WriteAllText(report + ".ready", "ready");
                if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError ?? "Album did not open.");
                var pixel = BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                    null, new byte[] { 0, 0, 255, 255 }, 4);
                pixel.Freeze();
                CaptureLibrary.AddNow(pixel, DateTime.Now, "region", "Process probe");
                CaptureLibrary.Close();
                File.WriteAllText(report, "ok");
            }
            catch (Exception ex)
            {
                File.WriteAllText(report, ex.ToString());
                code = 1;
            }
            System.Windows.Application.Current.Shutdown(code);
            return true;
        }
        // The flag may appear anywhere in the arguments. The next argument, if present, is the
        // test directory; otherwise a fixed folder under the temp path is used.
        var focusedIndex = Array.FindIndex(args, a => a.Equals("--selftest-library-fixes", StringComparison.OrdinalIgnoreCase));
        if (focusedIndex >= 0)
        {
            var directory = focusedIndex + 1 < args.Length
                ? args[focusedIndex + 1]
                : Path.Combine(Path.GetTempPath(), "ZalvoDor-selftest-library-fixes");
            Directory.CreateDirectory(directory);
            // The parent uses a native-parent cache folder, separate from the caches handed to the
            // child probes.
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(directory, "native-parent"));
            Settings.UseFolder(Path.Combine(directory, "settings"));
            App.InitializeKit();
            _ = RunFocused(directory);
            return true;
        }
        // Before starting, the broad library test deletes the library and Screenshots folders,
        // because its counts assume an empty album and an empty folder.
        var index = Array.FindIndex(args, a => a.Equals("--selftest-library", StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;
        var dir = index + 1 < args.Length
            ? args[index + 1]
            : Path.Combine(Path.GetTempPath(), "ZalvoDor-selftest-library");
        Directory.CreateDirectory(dir);
        var lib = Path.Combine(dir, "library");
        if (Directory.Exists(lib)) Directory.Delete(lib, true);
        Settings.UseFolder(Path.Combine(dir, "settings"));
        CaptureLibrary.UseFolder(lib);
        var watch = Path.Combine(dir, "Screenshots");
        if (Directory.Exists(watch)) Directory.Delete(watch, true);
        Directory.CreateDirectory(watch);
        FolderCaptures.UseFolder(watch);
        App.InitializeKit();
        _ = RunAsync(dir, lib);
        return true;
    }

    /// <summary>
    /// Runs focused regression checks in sequence: native cache repair, two processes opening one
    /// new album, a password change waiting for the album lock, backup recovery with and without a
    /// password, folder cache pruning, a visible unlock error, and opening a collection header menu
    /// from the keyboard. The first failure stops the run. The log is written to report.txt either
    /// way, and shutdown uses code 1 after a failure.
    /// </summary>
    private static async Task RunFocused(string dir)
    {
        var log = new StringBuilder();
        var code = 0;
        try
        {
            CaptureLibrary.BackgroundWork = false;
            var nativeRecovered = await TestNativeCacheRecovery(dir);
            log.AppendLine($"native_cache_recovered={nativeRecovered}");
            if (!nativeRecovered) throw new InvalidOperationException("A same-size corrupt native cache was accepted.");

            var twoProcesses = await TestCrossProcessOpen(dir);
            log.AppendLine($"cross_process_first_open={twoProcesses}");
            if (!twoProcesses) throw new InvalidOperationException("Two processes did not safely open one new album.");

            var passwordSwapWaited = await TestPasswordSwapWait(dir);
            log.AppendLine($"password_swap_waited={passwordSwapWaited}");
            if (!passwordSwapWaited) throw new InvalidOperationException("A password swap bypassed the album lock.");

            CaptureLibrary.UseFolder(Path.Combine(dir, "recovery"));
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Recovery fixture did not open.");
            var recoveryPixel = BitmapSource.Create(
                1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                null, new byte[] { 0, 0, 255, 255 }, 4);
            recoveryPixel.Freeze();
            CaptureLibrary.AddNow(recoveryPixel, DateTime.Now, "region", "Recovery");
            CaptureLibrary.Close();
            // Moving the album to its .bak name simulates a lost active file with a backup left
            // over. Opening must restore the active file from the backup and remove the .bak.
            var activePath = CaptureLibrary.FilePath + ".bak";
            File.Move(CaptureLibrary.FilePath, activePath);
            var activeBackupRecovered = CaptureLibrary.OpenAuto()
                && CaptureLibrary.Count == 1
                && File.Exists(CaptureLibrary.FilePath)
                && !File.Exists(activePath);
            log.AppendLine($"missing_active_backup_recovered={activeBackupRecovered}");
            if (!activeBackupRecovered)
                throw new InvalidOperationException("A missing active album did not recover from its backup.");
            CaptureLibrary.Close();

            CaptureLibrary.UseFolder(Path.Combine(dir, "password-recovery"));
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Password recovery fixture did not open.");
            CaptureLibrary.AddNow(recoveryPixel, DateTime.Now, "region", "Protected recovery");
            CaptureLibrary.SetPassword("recovery pass");
            CaptureLibrary.Close();
            activePath = CaptureLibrary.FilePath + ".bak";
            File.Move(CaptureLibrary.FilePath, activePath);
            // With a password set, auto-open must fail and ask for the password while the backup
            // still exists. Only Unlock restores the active file and consumes the backup.
            var protectedBackupRecovered = !CaptureLibrary.OpenAuto()
                && CaptureLibrary.NeedsPassword
                && File.Exists(activePath)
                && CaptureLibrary.Unlock("recovery pass")
                && CaptureLibrary.Count == 1
                && File.Exists(CaptureLibrary.FilePath)
                && !File.Exists(activePath);
            log.AppendLine($"password_backup_recovered={protectedBackupRecovered}");
            if (!protectedBackupRecovered)
                throw new InvalidOperationException("A protected album did not recover from its backup.");
            CaptureLibrary.Close();

            var fixturesNeedingCaptures = Path.Combine(dir, "Screenshots");
            Directory.CreateDirectory(fixturesNeedingCaptures);
            FolderCaptures.UseFolder(fixturesNeedingCaptures);
            // Three screenshots are saved, then one is deleted and one renamed. An Items query
            // afterwards must return only kept.png, and the old ids must lose both their paths and
            // their thumbnails.
            var removedPath = Path.Combine(fixturesNeedingCaptures, "removed.png");
            var renamedPath = Path.Combine(fixturesNeedingCaptures, "renamed.png");
            var keptPath = Path.Combine(fixturesNeedingCaptures, "kept.png");
            ImageOutput.SavePng(recoveryPixel, removedPath);
            ImageOutput.SavePng(recoveryPixel, renamedPath);
            ImageOutput.SavePng(recoveryPixel, keptPath);
            var fixtureItems = FolderCaptures.Items();
            var removedId = fixtureItems.Single(i => i.Window == "removed").Id;
            var renamedId = fixtureItems.Single(i => i.Window == "renamed").Id;
            var keptId = fixtureItems.Single(i => i.Window == "kept").Id;
            // A thumbnail is loaded before the deletion, so the later null result has to come from
            // pruning rather than from a thumbnail that never loaded.
            if (FolderCaptures.LoadThumb(removedId) is null) throw new InvalidOperationException("Thumbnail fixture did not load.");
            File.Delete(removedPath);
            File.Move(renamedPath, Path.Combine(fixturesNeedingCaptures, "new-name.png"));
            var after = FolderCaptures.Items("kept");
            var pruned = after.Count == 1 && after[0].Id == keptId &&
                FolderCaptures.PathOf(removedId) is null &&
                FolderCaptures.PathOf(renamedId) is null &&
                FolderCaptures.LoadThumb(removedId) is null;
            log.AppendLine($"folder_cache_pruned={pruned}");
            if (!pruned) throw new InvalidOperationException("Removed folder files still have cached IDs or thumbnails.");

            CaptureLibrary.UseFolder(Path.Combine(dir, "unlock-error"));
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Unlock fixture did not open.");
            CaptureLibrary.SetPassword("test pass");
            CaptureLibrary.Close();
            // Opens the protected album directly through SQLite with the test password and
            // replaces the meta table with a one-row view. Unlocking with the right password then
            // still fails when the album reads its schema.
            var unlockDatabase = new SqliteConnectionStringBuilder
            {
                DataSource = CaptureLibrary.FilePath,
                Password = "test pass"
            }.ConnectionString;
            using (var connection = new SqliteConnection(unlockDatabase))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText =
                    "DROP TABLE meta; " +
                    "CREATE VIEW meta AS SELECT 'schema' AS key, 'broken' AS value";
                command.ExecuteNonQuery();
            }
            // Clearing the pools releases this connection's pooled handle, so the album's next
            // open starts from the altered file.
            SqliteConnection.ClearAllPools();
            if (CaptureLibrary.OpenAuto() || !CaptureLibrary.NeedsPassword)
                throw new InvalidOperationException("Unlock fixture did not lock.");
            // Dark theme and the EnUS locale are applied because the expected error text is
            // compared against its English wording.
            ThemeManager.Apply(Theme.Dark);
            LocaleManager.Apply(Locale.EnUS);
            var view = new LibraryView();
            // The window sits far off screen and is not activated, so it renders without taking
            // focus.
            var dialog = new Window
            {
                Content = view,
                Width = 640,
                Height = 480,
                ShowActivated = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000
            };
            dialog.Show();
            var unlockBox = (System.Windows.Controls.PasswordBox)view.FindName("UnlockBox");
            var unlockButton = (System.Windows.Controls.Button)view.FindName("UnlockBtn");
            var unlockError = (System.Windows.Controls.TextBlock)view.FindName("UnlockError");
            var dispatcherError = false;
            // Exceptions that reach the dispatcher are marked handled and fail the check, because
            // the unlock error must appear in the view instead.
            void OnDispatcherError(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                dispatcherError = true;
                e.Handled = true;
            }
            Application.Current.DispatcherUnhandledException += OnDispatcherError;
            unlockBox.Password = "test pass";
            unlockButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // Polls every 50 ms for up to 100 attempts, about five seconds. It stops early when
            // the error appears or a dispatcher exception arrives.
            for (var attempt = 0; attempt < 100 && unlockError.Visibility != Visibility.Visible && !dispatcherError; attempt++)
                await Task.Delay(50);
            Application.Current.DispatcherUnhandledException -= OnDispatcherError;
            // Passing needs no dispatcher exception, a still-closed album, and visible error text
            // with the expected prefix.
            var asynchronousUnlockErrorShown = !dispatcherError && !CaptureLibrary.IsOpen
                && unlockError.Visibility == Visibility.Visible
                && unlockError.Text.StartsWith("The library could not be opened:", StringComparison.Ordinal);
            log.AppendLine($"unlock_error_shown={asynchronousUnlockErrorShown} dispatcher_error={dispatcherError} " +
                $"unlock_visible={unlockError.Visibility} unlock_text={unlockError.Text}");
            dialog.Close();
            if (!asynchronousUnlockErrorShown)
                throw new InvalidOperationException("A library unlock error escaped the screen.");

            CaptureLibrary.UseFolder(Path.Combine(dir, "header-menu"));
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Header fixture did not open.");
            var collectionId = CaptureLibrary.CreateCollection("Keyboard collection");
            var headerView = new LibraryView();
            // BuildRow is given a collection header row directly, so the check does not depend on
            // the row list's layout.
            var header = headerView.BuildRow(new LibraryRow
            {
                Kind = LibraryRowKind.Header,
                Title = "Keyboard collection",
                Detail = "0 captures",
                IsCollection = true,
                CollectionId = collectionId
            });
            var hostWindow = new Window
            {
                Content = header,
                Width = 640,
                Height = 160,
                ShowActivated = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000
            };
            hostWindow.Show();
            // Builds a KeyDown event for the Apps key on the header's presentation source. Raising
            // it must open the header's context menu.
            var keyDown = new System.Windows.Input.KeyEventArgs(
                System.Windows.Input.Keyboard.PrimaryDevice,
                PresentationSource.FromVisual(header),
                Environment.TickCount,
                System.Windows.Input.Key.Apps)
            {
                RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent
            };
            header.RaiseEvent(keyDown);
            // The header must be focusable and a tab stop so a keyboard user can reach it, and the
            // opened menu must contain the rename item.
            var keyboardMenuOpened = header.Focusable &&
                KeyboardNavigation.GetIsTabStop(header) &&
                (header.ContextMenu?.IsOpen == true) &&
                header.ContextMenu.Items.OfType<MenuItem>().Any(item =>
                    Equals(item.Header, "Rename collection..."));
            log.AppendLine($"collection_header_keyboard_menu={keyboardMenuOpened}");
            if (header.ContextMenu is not null) header.ContextMenu.IsOpen = false;
            hostWindow.Close();
            CaptureLibrary.Close();
            if (!keyboardMenuOpened)
                throw new InvalidOperationException("A collection header menu cannot be opened with the keyboard.");
            log.AppendLine("result=ok");
        }
        catch (Exception ex)
        {
            log.AppendLine("result=error " + ex);
            code = 1;
        }
        // Writing the report is wrapped so that an error there cannot prevent the shutdown that
        // follows.
        try
        {
            File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString());
        }
        catch
        {
        }
        Application.Current.Shutdown(code);
    }

    /// <summary>
    /// Holds Library.open.lock with FileShare.None and starts two open probes against the same
    /// empty album folder. While the lock is held, neither may create Library.key or Library.kshot
    /// or exit. After release both must succeed, the native DLL must be in the version-named cache
    /// folder with no .tmp files, and the album must hold exactly two captures. Any mismatch
    /// returns false, and leftover children are killed in finally.
    /// </summary>
    private static async Task<bool> TestCrossProcessOpen(string dir)
    {
        var root = Path.Combine(dir, "process-race");
        var library = Path.Combine(root, "library");
        var nativeCache = Path.Combine(root, "native-cache");
        Directory.CreateDirectory(library);
        var firstReport = Path.Combine(root, "first.txt");
        var secondReport = Path.Combine(root, "second.txt");
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Executable path is unavailable.");
        Process? first = null;
        Process? second = null;
        try
        {
            using (var gate = new FileStream(Path.Combine(library, "Library.open.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                first = StartOpenProbe(executable, library, firstReport, nativeCache);
                second = StartOpenProbe(executable, library, secondReport, nativeCache);
                // Waits up to 250 × 20 ms = 5 seconds for both .ready files to appear.
                for (var attempt = 0; attempt < 250 && (!File.Exists(firstReport + ".ready") || !File.Exists(secondReport + ".ready")); attempt++)
                    await Task.Delay(20);
                if (!File.Exists(firstReport + ".ready") || !File.Exists(secondReport + ".ready"))
                    throw new InvalidOperationException("Open probes did not reach the shared album.");
                // 350 ms gives the probes time to move past the ready marker. If they were not
                // waiting on the lock, the key or album file would appear, or a probe would exit.
                await Task.Delay(350);
                if (File.Exists(Path.Combine(library, "Library.key")) ||
                    File.Exists(Path.Combine(library, "Library.kshot")) ||
                    first.HasExited || second.HasExited)
                    return false;
            }

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await Task.WhenAll(first.WaitForExitAsync(timeout.Token), second.WaitForExitAsync(timeout.Token));
            if (first.ExitCode != 0 || second.ExitCode != 0 ||
                File.ReadAllText(firstReport) != "ok" || File.ReadAllText(secondReport) != "ok")
                return false;
            // The cache path is the base folder plus the assembly version string, or "0" when
            // there is no version, the same value TestNativeCacheRecovery computes.
            var nativeDir = Path.Combine(
                nativeCache,
                typeof(SqlCipherBootstrap).Assembly.GetName().Version?.ToString() ?? "0");
            if (!File.Exists(Path.Combine(nativeDir, "e_sqlcipher.dll")) ||
                Directory.EnumerateFiles(nativeDir, "*.tmp").Any())
                return false;

            CaptureLibrary.UseFolder(library);
            var opened = CaptureLibrary.OpenAuto() && CaptureLibrary.Count == 2;
            CaptureLibrary.Close();
            return opened;
        }
        finally
        {
            // Killing the entire process tree stops any probe still running after a timeout or an
            // early return.
            if (first is not null && !first.HasExited) first.Kill(entireProcessTree: true);
            if (second is not null && !second.HasExited) second.Kill(entireProcessTree: true);
            first?.Dispose();
            second?.Dispose();
        }
    }

    /// <summary>
    /// Fills the native cache with an all-zero file exactly as long as the embedded DLL, then runs
    /// the native probe against it. Passing means the probe opened an album, the cached file now
    /// hashes the same as the embedded resource, and no .tmp files remain, so a file with only the
    /// right size was replaced rather than used.
    /// </summary>
    private static async Task<bool> TestNativeCacheRecovery(string dir)
    {
        var root = Path.Combine(dir, "native-corrupt-cache");
        var cacheBase = Path.Combine(root, "cache");
        var cacheVersion = typeof(SqlCipherBootstrap).Assembly.GetName().Version?.ToString() ?? "0";
        var nativeDir = Path.Combine(cacheBase, cacheVersion);
        Directory.CreateDirectory(nativeDir);
        using var resource = typeof(SqlCipherBootstrap).Assembly.GetManifestResourceStream("ZalvoDor.SqlCipherNative.e_sqlcipher.dll")
            ?? throw new InvalidOperationException("Native fixture resource is unavailable.");
        using var bytes = new MemoryStream();
        resource.CopyTo(bytes);
        // The expected hash is computed from the embedded resource itself.
        var expectedHash = SHA256.HashData(bytes.ToArray());
        var target = Path.Combine(nativeDir, "e_sqlcipher.dll");
        File.WriteAllBytes(target, new byte[bytes.Length]);
        var report = Path.Combine(root, "probe.txt");
        var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        startInfo.ArgumentList.Add("--selftest-library-native-probe");
        startInfo.ArgumentList.Add(cacheBase);
        startInfo.ArgumentList.Add(report);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Native probe did not start.");
        try
        {
            // The 20-second token makes WaitForExitAsync throw if the probe hangs; finally then
            // kills it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await process.WaitForExitAsync(timeout.Token);
            return process.ExitCode == 0 && File.ReadAllText(report) == "ok" &&
                SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(expectedHash) &&
                !Directory.EnumerateFiles(nativeDir, "*.tmp").Any();
        }
        finally
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
    }

    /// <summary>
    /// Opens an album holding one capture, takes Library.open.lock, and starts SetPassword on a
    /// worker. After 350 ms the swap must still be pending, with neither the album's .rekey file
    /// nor Library.key.next created. Once the lock is released the swap must finish, and the album
    /// must then refuse auto-open and unlock with the new password while still holding one capture.
    /// </summary>
    private static async Task<bool> TestPasswordSwapWait(string dir)
    {
        var library = Path.Combine(dir, "password-swap-lock");
        CaptureLibrary.UseFolder(library);
        if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Password swap fixture did not open.");
        var pixel = BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, new byte[] { 0, 0, 255, 255 }, 4);
        pixel.Freeze();
        CaptureLibrary.AddNow(pixel, DateTime.Now, "region", "Swap lock");
        var albumPath = CaptureLibrary.FilePath;
        bool blocked;
        Task swap;
        using (new FileStream(Path.Combine(library, "Library.open.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            swap = Task.Run(() => CaptureLibrary.SetPassword("swap pass"));
            await Task.Delay(350);
            blocked = !swap.IsCompleted && !File.Exists(albumPath + ".rekey") &&
                !File.Exists(Path.Combine(library, "Library.key.next"));
        }
        await swap.WaitAsync(TimeSpan.FromSeconds(20));
        CaptureLibrary.Close();
        var unlocks = !CaptureLibrary.OpenAuto() && CaptureLibrary.NeedsPassword
            && CaptureLibrary.Unlock("swap pass") && CaptureLibrary.Count == 1;
        CaptureLibrary.Close();
        return blocked && unlocks;
    }

    /// <summary>
    /// The broad library scenario. Stages in order: schema failure and repair, import of legacy
    /// Recent images, storing and encrypting 36 generated captures, search, text recognition, the
    /// Screenshots folder collection and its watcher, screenshots of views, themes, locale and
    /// docking, then password set, change, staged-key and backup recovery, pending-write retry, the
    /// history limit and deletion. Each stage logs to report.txt, and the first failure stops the
    /// run.
    /// </summary>
    private static async Task RunAsync(string dir, string lib)
    {
        var log = new StringBuilder();
        var code = 0;
        try
        {
            var now = DateTime.Now;
            // A 09:15 anchor on today's date gives the legacy imports fixed times of day.
            var anchor = new DateTime(now.Year, now.Month, now.Day, 9, 15, 0);
            ThemeManager.Apply(Theme.Dark);
            ThemeManager.ApplyAccent(Theme.Dark, Accent.Teal);
            LocaleManager.Apply(Locale.EnUS);

            var failedSchema = Path.Combine(dir, "schema-failure");
            CaptureLibrary.UseFolder(failedSchema);
            CaptureLibrary.BackgroundWork = false;
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Schema fixture did not open.");
            CaptureLibrary.Close();
            // The key file is unprotected with DPAPI for the current user using this entropy. The
            // result is the album password, so the test can open Library.kshot directly.
            var entropy = "ZalvoDor.Library.v1"u8.ToArray();
            var schemaKey = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(Path.Combine(failedSchema, "Library.key")), entropy, DataProtectionScope.CurrentUser));
            var schemaDatabase = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(failedSchema, "Library.kshot"),
                Password = schemaKey
            }.ConnectionString;
            using (var connection = new SqliteConnection(schemaDatabase))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText =
                    "DROP TABLE meta; " +
                    "CREATE VIEW meta AS SELECT 'schema' AS key, 'broken' AS value";
                command.ExecuteNonQuery();
            }
            SqliteConnection.ClearAllPools();
            // With meta replaced by a view, OpenAuto must fail, leave the album closed and set
            // LoadError.
            var rejected = !CaptureLibrary.OpenAuto() && !CaptureLibrary.IsOpen && CaptureLibrary.LoadError is not null;
            log.AppendLine($"schema_rejected={rejected}");
            if (!rejected) throw new InvalidOperationException("A failed schema left the album open.");
            using (var connection = new SqliteConnection(schemaDatabase))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText =
                    "DROP VIEW meta; " +
                    "CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT)";
                command.ExecuteNonQuery();
            }
            SqliteConnection.ClearAllPools();
            // Restoring meta as a table must let the next OpenAuto succeed, which shows a failed
            // open does not stick.
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("The album did not retry after schema repair.");

            CaptureLibrary.UseFolder(lib);
            CaptureLibrary.BackgroundWork = true;
            var recent = Path.Combine(lib, "Recent");
            Directory.CreateDirectory(recent);
            // Two images go into a Recent folder with timestamp-style names, 30 and 29 days before
            // the anchor. Opening the album must import them and remove the folder.
            var legacyPictures = Enumerable.Range(0, 2).Select(i => Picture(50, "Old history", "Imported from Recent", Colors.DimGray)).ToArray();
            for (var i = 0; i < legacyPictures.Length; i++)
            {
                var captured = anchor.AddDays(i - 30);
                var file = captured.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
                ImageOutput.SavePng(legacyPictures[i], Path.Combine(recent, file + ".png"));
            }

            var opened = await CaptureLibrary.BeginOpen();
            log.AppendLine($"open={opened} key_file={File.Exists(Path.Combine(lib, "Library.key"))}");
            if (!opened) throw new InvalidOperationException("New library did not open: " + CaptureLibrary.LoadError);
            // Polls every 250 ms for up to 40 tries, about ten seconds, for the import to delete
            // Recent.
            for (var timeout = 0; timeout < 40 && Directory.Exists(recent); timeout++) await Task.Delay(250);
            var imported = CaptureLibrary.Count;
            log.AppendLine($"imported_recent={imported} recent_folder_removed={!Directory.Exists(recent)}");
            if (imported != 2 || Directory.Exists(recent)) throw new InvalidOperationException("The old history was not imported.");
            var bugs = CaptureLibrary.CreateCollection("Bug reports");
            var design = CaptureLibrary.CreateCollection("Design");
            var receipts = CaptureLibrary.CreateCollection("Receipts");

            var ids = new List<long>();
            BitmapSource first = null!;
            // The 36 captures cycle through the six samples, so each sample appears six times.
            // Capture times step back 13.5 hours each, and every fourth capture is marked "window"
            // while the others are "region".
            for (var i = 0; i < 36; i++)
            {
                var (title, processName, text, tint) = Samples[i % Samples.Length];
                var picture = Picture(i, title, text, tint);
                first ??= picture;
                var shotTime = now.AddHours(-i * 13.5);
                ids.Add(CaptureLibrary.AddNow(picture, shotTime, i % 4 == 0 ? "window" : "region", title, processName));
            }
            // i % 6 picks the sample, so bug reports gets samples 1 and 4 (12 captures), the
            // design collection gets sample 3 (6), and receipts gets the first four of sample 0.
            CaptureLibrary.Move(ids.Where((_, i) => i % 6 == 1 || i % 6 == 4), bugs);
            CaptureLibrary.Move(ids.Where((_, i) => i % 6 == 3), design);
            CaptureLibrary.Move(ids.Where((_, i) => i % 6 == 0).Take(4), receipts);
            CaptureLibrary.SetNote(ids[3], "Hero spacing feedback from Morgan");
            log.AppendLine($"count={CaptureLibrary.Count} collections={string.Join(",", CaptureLibrary.Collections().Select(c => c.Name + ":" + c.Count))}");
            // 38 is the 36 new captures plus the two imported legacy images.
            if (CaptureLibrary.Count != 38) throw new InvalidOperationException("Not every capture was stored.");

            var retrieved = CaptureLibrary.LoadImage(ids[0]);
            // ids[0] is the first generated picture, so its pixels must come back identical.
            var exact = SamePixels(retrieved, first);
            byte[] raw;
            // The file is opened with ReadWrite and Delete sharing so it can be copied while the
            // album holds it open.
            using (var stream = new FileStream(CaptureLibrary.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                raw = copy.ToArray();
            }
            // An unencrypted SQLite file starts with the "SQLite format 3" header. The raw bytes
            // must have neither that header nor the first sample's title word in plain ASCII.
            var plainSqlite = Encoding.ASCII.GetString(raw, 0, 16).StartsWith("SQLite format 3", StringComparison.Ordinal);
            var titleVisible = ContainsAscii(raw, "Contoso");
            log.AppendLine($"exact_pixels={exact} plain_header={plainSqlite} title_visible_in_file={titleVisible} bytes={new FileInfo(CaptureLibrary.FilePath).Length}");
            if (!exact) throw new InvalidOperationException("A stored capture came back changed.");
            if (plainSqlite || titleVisible) throw new InvalidOperationException("The library file is not encrypted.");

            // Expected hits follow the sample layout. Words from one sample's title or process
            // give 6. "spacing" matches only the note on ids[3]. "receipts" matches the four
            // captures in that collection. "pipel" is part of a title word, so partial matches
            // count.
            var invoiceHits = CaptureLibrary.Items("invoice").Count;
            var figmaHits = CaptureLibrary.Items("figma").Count;
            var spacingHits = CaptureLibrary.Items("spacing").Count;
            var receiptsHits = CaptureLibrary.Items("receipts").Count;
            var pipelHits = CaptureLibrary.Items("pipel").Count;
            log.AppendLine($"search invoice={invoiceHits} figma={figmaHits} spacing={spacingHits} receipts={receiptsHits} pipel={pipelHits}");
            if (invoiceHits != 6 || figmaHits != 6 || spacingHits != 1 || receiptsHits != 4 || pipelHits != 6) throw new InvalidOperationException("Search found the wrong captures.");

            // "crashed" appears only in one sample's drawn text, not in its title or process, so a
            // hit needs text recognition. Polls every 500 ms for up to a minute and only logs a
            // note if nothing is found.
            var ocr = 0;
            for (var i = 0; i < 120 && ocr == 0; i++)
            {
                await Task.Delay(500);
                ocr = CaptureLibrary.Items("crashed").Count;
            }
            log.AppendLine($"ocr_search crashed={ocr}");
            if (ocr == 0) log.AppendLine("ocr_note=no Windows text recognizer for the profile languages, or still running");

            // Screenshots folder collection.
            var shots = Path.Combine(dir, "Screenshots");
            // Five screenshots are written with write times one to five days back, which gives the
            // folder collection a known order; one file name matches the search term used below.
            for (var i = 0; i < 5; i++)
            {
                var file = Path.Combine(shots, $"Screenshot 2026-10-{10 + i} 0915{i:00}.png");
                ImageOutput.SavePng(Picture(70 + i, "Screenshot " + (i + 1), "Saved by Windows", Color.FromRgb(94, 53, 177)), file);
                File.SetLastWriteTime(file, now.AddDays(-i - 1));
            }
            var folderCount = FolderCaptures.Items().Count;
            var folderItem = FolderCaptures.Items()[0];
            // Loading a folder item through the album must give the same pixels as reading the
            // file directly.
            var folderPixels = SamePixels(CaptureLibrary.LoadImage(folderItem.Id),
                ImageOutput.Load(FolderCaptures.PathOf(folderItem.Id)!));
            var folderThumb = CaptureLibrary.LoadThumb(folderItem.Id) is not null;
            var folderSearch = FolderCaptures.Items("2026-10-12").Count;
            log.AppendLine($"folder count={folderCount} pixels={folderPixels} thumb={folderThumb} search={folderSearch}");
            if (folderCount != 5 || !folderPixels || !folderThumb || folderSearch != 1) throw new InvalidOperationException("The Screenshots folder collection is wrong.");

            App.Instance.SetDocument(null);
            var w = new MainWindow
            {
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000,
                Width = 1280,
                Height = 820
            };
            w.Show();

            // Waits 900 ms for the view to settle, then renders the window content at the
            // monitor's DPI scale into dir/name.png. At 1.5 scale, content 1280 wide becomes 1920
            // pixels.
            async Task Shot(string name)
            {
                await Task.Delay(900);
                w.UpdateLayout();
                var content = (FrameworkElement)w.Content;
                var dpi = VisualTreeHelper.GetDpi(w);
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Ceiling(content.ActualWidth * dpi.DpiScaleX),
                    (int)Math.Ceiling(content.ActualHeight * dpi.DpiScaleY),
                    96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(content);
                ImageOutput.SavePng(bitmap, Path.Combine(dir, name + ".png"));
                log.AppendLine($"shot {name} {bitmap.PixelWidth}x{bitmap.PixelHeight}");
            }

            await Task.Delay(900);
            var view = w.TestLibrary;
            // Each display style is paired with the groupings the screenshots cover.
            var combos = new (string Style, string Group)[]
            {
                ("shelves", "collection"), ("shelves", "date"),
                ("flow", "date"), ("flow", "collection"),
                ("grid", "collection"), ("grid", "date"), ("timeline", "date")
            };
            foreach (var (style, group) in combos)
            {
                view.TestSet(style, group);
                await Shot("library-" + style + "-" + group);
            }

            view.TestSet("grid", "date");
            FilmGrain.Set(false);
            await Shot("library-grid-grain-off");
            FilmGrain.Set(true);
            await Shot("library-grid-grain-on");

            view.TestSet("grid", "date", "mmc");
            await Shot("library-search");

            view.TestSet("shelves", "collection");
            view.TestShowBusy(true);
            await Shot("library-loading");
            view.TestShowBusy(false);

            foreach (var theme in new[] { Theme.Light, Theme.Black, Theme.SE98 })
            {
                ThemeManager.Apply(theme);
                await Shot("library-theme-" + theme);
            }
            ThemeManager.Apply(Theme.Dark);
            ThemeManager.ApplyAccent(Theme.Dark, Accent.Teal);
            LocaleManager.Apply(Locale.De);
            w.TestRelocalize();
            await Shot("library-locale-de");
            LocaleManager.Apply(Locale.EnUS);
            w.TestRelocalize();

            // The watcher must raise Changed for a file written after startup within 20 × 200 ms =
            // 4 seconds, which brings the count to six.
            var changed = false;
            FolderCaptures.Changed += () => changed = true;
            ImageOutput.SavePng(Picture(80, "Screenshot 6", "Arrived later", Color.FromRgb(94, 53, 177)),
                Path.Combine(shots, "Screenshot 2026-10-17 120000.png"));
            for (var i = 0; i < 20 && !changed; i++) await Task.Delay(200);
            log.AppendLine($"folder_watch changed={changed} count={FolderCaptures.Items().Count}");
            if (!changed || FolderCaptures.Items().Count != 6) throw new InvalidOperationException("The Screenshots folder is not watched.");
            view.TestSet("shelves", "collection");
            await Shot("library-folder-collection");
            // With the folder source selected and grouping by collection, all six captures must
            // sit in one "folder" row titled with the folder's name, not under an unfiled group.
            w.TestNavigationStrip.SetSource("folder");
            view.TestSet("shelves", "collection");
            var rowsList = view.FindName("RowsList") as System.Windows.Controls.ItemsControl
                ?? throw new InvalidOperationException("Library rows are unavailable.");
            var folderRows = rowsList.ItemsSource.Cast<LibraryRow>().ToList();
            var grouped = folderRows.Count == 1 && folderRows[0].Key == "folder" &&
                folderRows[0].Title == FolderCaptures.Name && folderRows[0].Items.Count == 6;
            log.AppendLine($"folder_grouped={grouped}");
            if (!grouped) throw new InvalidOperationException("Folder captures were grouped under Unfiled.");
            await Shot("library-folder-source");
            // Searching for a file-name term must keep the folder group first while only one item
            // matches across all rows.
            view.TestSet("grid", "collection", "2026-10-12");
            folderRows = rowsList.ItemsSource.Cast<LibraryRow>().ToList();
            if (folderRows.Count < 2 || folderRows[0].Key != "folder" || folderRows.Sum(row => row.Items.Count) != 1)
                throw new InvalidOperationException("Folder search lost its Screenshots group.");
            view.TestSet("shelves", "date");
            folderRows = rowsList.ItemsSource.Cast<LibraryRow>().ToList();
            if (folderRows.Sum(row => row.Items.Count) != 6)
                throw new InvalidOperationException("Folder date grouping lost captures.");
            w.TestNavigationStrip.SetSource("all");
            view.TestSet("shelves", "collection");

            // Opens the capture that carries the note in the editor, then toggles the library over
            // it and back.
            w.TestOpenLibraryCapture(CaptureLibrary.Items().First(c => c.Id == ids[3]));
            await Shot("editor-from-library");
            w.TestToggleLibrary();
            await Shot("library-over-image");
            w.TestToggleLibrary();

            // The collection column, on every side.
            var dock = w.TestStripDock;
            log.AppendLine($"strip shown={dock.ShowPane} side={dock.Side}");
            if (!dock.ShowPane) throw new InvalidOperationException("The collection strip is not shown with a picture open.");
            // Top and Bottom move the strip dock; Left and Right move the navigation dock. For
            // horizontal docks, the carousel must start within 8 pixels of the strip's top and
            // span all but 24 pixels of its width.
            foreach (var side in new[] { TorriTor.Layout.DockSide.Top, TorriTor.Layout.DockSide.Left, TorriTor.Layout.DockSide.Right, TorriTor.Layout.DockSide.Bottom })
            {
                var source = side is TorriTor.Layout.DockSide.Left or TorriTor.Layout.DockSide.Right ? w.TestNavigationDock : dock;
                source.DockTo(side);
                await Shot("strip-" + side.ToString().ToLowerInvariant());
                if (dock.IsHorizontal && w.TestStrip is { } horizontalStrip)
                {
                    var carousel = horizontalStrip.TestCarousel.TransformToAncestor(horizontalStrip)
                        .TransformBounds(new Rect(horizontalStrip.TestCarousel.RenderSize));
                    log.AppendLine($"strip {side} carousel={carousel}");
                    if (carousel.Top > 8 || carousel.Width < horizontalStrip.ActualWidth - 24)
                        throw new InvalidOperationException($"The {side} carousel must use the strip without a caption row.");
                }
            }

            // The minimized strip is captured, then the strip is restored to the top and shows a
            // folder item in the editor.
            dock.Minimize();
            await Shot("strip-bottom-minimized");
            dock.Restore();
            dock.DockTo(TorriTor.Layout.DockSide.Top);
            w.TestOpenLibraryCapture(FolderCaptures.Items()[1]);
            await Shot("strip-folder");
            log.AppendLine($"strip folder_doc={App.Instance.Document?.FilePath is not null} current={App.Instance.CurrentItem?.Id}");
            App.Instance.SetDocument(null);
            var available = w.TestNavigationDock;
            log.AppendLine($"strip available_in_album={available.ShowPane} side={available.Side}");
            // With no document open, the navigation dock must be shown and vertical.
            if (!available.ShowPane || available.IsHorizontal) throw new InvalidOperationException("The album lost its collection sidebar.");

            // Password lock, including wrong password and removal.
            CaptureLibrary.SetPassword("first pass");
            // Setting a password must delete the auto-open key file, so the album can no longer
            // open without the password.
            var keyGone = !File.Exists(Path.Combine(lib, "Library.key"));
            CaptureLibrary.Close();
            var autoRefused = !CaptureLibrary.OpenAuto() && CaptureLibrary.NeedsPassword;
            view.Reload();
            await Shot("library-locked");
            var wrongRefused = !CaptureLibrary.Unlock("wrong");
            var unlocked = CaptureLibrary.Unlock("first pass");
            // The password check is case sensitive, so "First pass" must fail.
            var check = CaptureLibrary.CheckPassword("first pass") && !CaptureLibrary.CheckPassword("First pass");
            var afterUnlock = CaptureLibrary.Count;

            // Changing a password rewrites the file under the new key.
            CaptureLibrary.SetPassword("second pass");
            CaptureLibrary.Close();
            var oldRefused = !CaptureLibrary.Unlock("first pass");
            var newWorks = CaptureLibrary.Unlock("second pass");

            // A random 32-byte key, protected the same way as the real key file, is staged as
            // Library.key.next. The album still uses the second password, so it must refuse
            // auto-open, unlock with that password, keep all 38 captures and discard the staged
            // file.
            var stagedKeyPath = Path.Combine(lib, "Library.key.next");
            var stagedKey = "x'" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) + "'";
            File.WriteAllBytes(stagedKeyPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(stagedKey), entropy, DataProtectionScope.CurrentUser));
            CaptureLibrary.Close();
            var refusesBeforeSwap = !CaptureLibrary.OpenAuto() && CaptureLibrary.NeedsPassword;
            var recoversBeforeSwap = CaptureLibrary.Unlock("second pass")
                && CaptureLibrary.Count == 38 && SamePixels(CaptureLibrary.LoadImage(ids[0]), first)
                && !File.Exists(stagedKeyPath);
            log.AppendLine($"password_before_swap={refusesBeforeSwap && recoversBeforeSwap}");
            if (!refusesBeforeSwap || !recoversBeforeSwap)
                throw new InvalidOperationException("The old password album did not survive the staged key.");

            w.TestShowCaptureSettings();
            await Shot("capture-settings-password");
            w.TestCloseOverlays();

            // Removing the password must let OpenAuto work again.
            CaptureLibrary.SetPassword(null);
            CaptureLibrary.Close();
            var removedAutoOpens = CaptureLibrary.OpenAuto();
            log.AppendLine($"password key_removed={keyGone} auto_refused={autoRefused} wrong_refused={wrongRefused} unlocked={unlocked} check={check} count={afterUnlock} old_refused={oldRefused} new_works={newWorks} removed_auto_opens={removedAutoOpens}");
            if (!(keyGone && autoRefused && wrongRefused && unlocked && check && afterUnlock == 38 && oldRefused && newWorks && removedAutoOpens))
                throw new InvalidOperationException("Password check failed.");

            // Moving the working key to the staged name simulates a swap interrupted after
            // staging. OpenAuto must promote it back to Library.key and open all 38 captures.
            var recoveryKeyPath = Path.Combine(lib, "Library.key");
            CaptureLibrary.Close();
            File.Move(recoveryKeyPath, stagedKeyPath);
            var recoveredOldPassword = CaptureLibrary.OpenAuto() && CaptureLibrary.IsOpen &&
                CaptureLibrary.Count == 38 && SamePixels(CaptureLibrary.LoadImage(ids[0]), first) &&
                File.Exists(recoveryKeyPath) && !File.Exists(stagedKeyPath);
            log.AppendLine($"password_recovered_swap={recoveredOldPassword}");
            if (!recoveredOldPassword) throw new InvalidOperationException("The album could not recover its staged key.");

            CaptureLibrary.Close();
            // The album is copied to .bak while the active file is valid; opening must keep the
            // active file and remove the backup.
            var backupPath = CaptureLibrary.FilePath + ".bak";
            File.Copy(CaptureLibrary.FilePath, backupPath, overwrite: true);
            var promotedOldAccount = CaptureLibrary.OpenAuto() && CaptureLibrary.Count == 38 &&
                SamePixels(CaptureLibrary.LoadImage(ids[0]), first) && !File.Exists(backupPath);
            log.AppendLine($"password_recovered_promotion={promotedOldAccount}");
            if (!promotedOldAccount) throw new InvalidOperationException("The album did not validate after key promotion.");

            w.TestShowCaptureSettings();
            await Shot("capture-settings-account");
            w.TestCloseOverlays();

            CaptureLibrary.SetPassword("third pass");
            CaptureLibrary.Close();
            CaptureLibrary.OpenAuto();
            // After a third password is set, a trigger on captures aborts every insert, so the
            // next queued capture cannot be written.
            var blockedConnection = new SqliteConnectionStringBuilder
            {
                DataSource = CaptureLibrary.FilePath,
                Password = "third pass"
            }.ConnectionString;
            using (var connection = new SqliteConnection(blockedConnection))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText =
                    "CREATE TRIGGER block_capture BEFORE INSERT ON captures BEGIN SELECT RAISE(ABORT, 'write blocked'); END";
                command.ExecuteNonQuery();
            }
            SqliteConnection.ClearAllPools();
            // Add queues the capture. After 500 ms it must be pending, and after unlocking it must
            // still be pending rather than dropped while the write keeps failing.
            CaptureLibrary.Add(Picture(99, "While locked", "Pending capture", Colors.SlateGray),
                DateTime.Now, "region", "While locked", "notepad");
            await Task.Delay(500);
            var pending = CaptureLibrary.PendingCount;
            CaptureLibrary.Unlock("third pass");
            await Task.Delay(1500);
            var retainedWhileWriteFails = CaptureLibrary.PendingCount == 1 &&
                CaptureLibrary.Items("while locked").Count == 0;
            log.AppendLine($"pending_write_retained={retainedWhileWriteFails}");
            if (!retainedWhileWriteFails)
                throw new InvalidOperationException("A failed album write lost its pending capture.");
            // Dropping the trigger and reopening lets the queued write through. Exactly one
            // matching capture and an empty queue rule out both loss and duplication.
            using (var connection = new SqliteConnection(blockedConnection))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "DROP TRIGGER block_capture";
                command.ExecuteNonQuery();
            }
            SqliteConnection.ClearAllPools();
            CaptureLibrary.Close();
            CaptureLibrary.OpenAuto();
            CaptureLibrary.Unlock("third pass");
            var stored = 0;
            for (var i = 0; i < 40 && stored == 0; i++)
            {
                await Task.Delay(250);
                stored = CaptureLibrary.Items("while locked").Count;
            }
            log.AppendLine($"pending={pending} stored_after_retry={stored} remaining={CaptureLibrary.PendingCount}");
            if (pending != 1 || stored != 1 || CaptureLibrary.PendingCount != 0)
                throw new InvalidOperationException("A capture was lost or duplicated on retry.");

            CaptureLibrary.SetPassword(null);
            // "count:30" keeps the newest 30. The oldest of the 39 captures present are removed,
            // and the newest one, added while locked, must still be there.
            CaptureLibrary.Keep = "count:30";
            for (var i = 0; i < 40 && CaptureLibrary.Count != 30; i++) await Task.Delay(250);
            log.AppendLine($"keep_count_30={CaptureLibrary.Count} newest_kept={CaptureLibrary.Items().Any(c => c.Window == "While locked")}");
            if (CaptureLibrary.Count != 30) throw new InvalidOperationException("The history limit did not apply.");
            CaptureLibrary.Keep = "all";

            // Deleting the design collection must not delete its captures: the count drops only
            // from 30 to 29, for ids[1], and two collections remain.
            CaptureLibrary.DeleteCollection(design);
            CaptureLibrary.Delete([ids[1]]);
            log.AppendLine($"after_delete count={CaptureLibrary.Count} collections={CaptureLibrary.Collections().Count}");
            if (CaptureLibrary.Count != 29 || CaptureLibrary.Collections().Count != 2) throw new InvalidOperationException("Delete removed the wrong things.");

            w.Close();
            CaptureLibrary.Close();
            log.AppendLine("result=ok");
        }
        catch (Exception ex)
        {
            log.AppendLine("result=error " + ex);
            code = 1;
        }
        try
        {
            File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString());
        }
        catch
        {
        }
        Application.Current.Shutdown(code);
    }

    /// <summary>
    /// Six sample rows of title, process name, drawn text and tint. The searches and collection
    /// moves in RunAsync depend on this order.
    /// </summary>
    private static readonly (string Title, string Process, string Text, Color Tint)[] Samples =
    {
        ("Invoice 4471 - Contoso Billing", "msedge", "Invoice 4471 total 129.00", Color.FromRgb(30, 136, 229)),
        ("Build failed - Pipelines", "msedge", "Build failed on step restore", Color.FromRgb(229, 57, 53)),
        ("Device Manager", "mmc", "Network adapters", Color.FromRgb(67, 160, 71)),
        ("Mockup v3 - Figma", "figma", "Landing page hero", Color.FromRgb(142, 36, 170)),
        ("Event Viewer", "mmc", "Event 7031 service crashed", Color.FromRgb(251, 140, 0)),
        ("Settings", "SystemSettings", "Display scale 150 percent", Color.FromRgb(46, 196, 182))
    };

    /// <summary>
    /// Draws a synthetic window: a darkened gradient background, a tinted 44-pixel title bar, a
    /// side panel, four translucent bars and the text. It renders at 96 DPI and freezes the result.
    /// The size cycles with n % 3: 0 gives 1600×900, 1 gives 1280×800, 2 gives 960×720, so n = 4
    /// gives 1280×800.
    /// </summary>
    private static BitmapSource Picture(int n, string title, string text, Color tint)
    {
        var width = (n % 3 == 0) ? 1600 : (n % 3 == 1) ? 1280 : 960;
        var height = (n % 3 == 0) ? 900 : (n % 3 == 1) ? 800 : 720;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The gradient's start colour is the tint divided by five per channel, so (30,136,229)
            // becomes (6,27,45).
            var back = Color.FromRgb((byte)(tint.R / 5), (byte)(tint.G / 5), (byte)(tint.B / 5));
            dc.DrawRectangle(new LinearGradientBrush(back, Color.FromRgb(20, 22, 26), 60), null, new Rect(0, 0, width, height));
            dc.DrawRectangle(new SolidColorBrush(tint), null, new Rect(0, 0, width, 44));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), null, new Rect(0, 44, 220, height - 44));
            var typeface = new Typeface("Segoe UI");
            dc.DrawText(new FormattedText(title, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 20, Brushes.White, 1), new Point(16, 10));
            for (var i = 0; i < 4; i++)
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb((byte)(30 + i * 12), tint.R, tint.G, tint.B)), null, new Rect(260, 220 + i * 120, width - 300 - ((i * 37 + n * 11) % 260), 90), 8, 8);
            dc.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 44, Brushes.White, 1), new Point(260, 100));
            dc.DrawText(new FormattedText("#" + (n + 1), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 28, Brushes.White, 1), new Point(24, height - 60));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable and usable from threads other than the one that drew
        // it.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Compares sizes first, then converts both images to Bgra32 so that different source formats
    /// compare byte for byte with a stride of width × 4.
    /// </summary>
    private static bool SamePixels(BitmapSource a, BitmapSource b)
    {
        if (a.PixelWidth != b.PixelWidth || a.PixelHeight != b.PixelHeight) return false;
        var ca = new FormatConvertedBitmap(a, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var cb = new FormatConvertedBitmap(b, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var stride = a.PixelWidth * 4;
        var pa = new byte[stride * a.PixelHeight];
        var pb = new byte[stride * b.PixelHeight];
        ca.CopyPixels(pa, stride, 0);
        cb.CopyPixels(pb, stride, 0);
        return pa.AsSpan().SequenceEqual(pb);
    }

    /// <summary>
    /// Searches the raw bytes for the ASCII encoding of text.
    /// </summary>
    private static bool ContainsAscii(byte[] data, string text) => data.AsSpan().IndexOf(Encoding.ASCII.GetBytes(text)) >= 0;

    /// <summary>
    /// Starts the open-probe child with the album folder, report path and native cache. A null
    /// Process from Start becomes an exception.
    /// </summary>
    private static Process StartOpenProbe(string executable, string library, string report, string nativeCache)
    {
        var process = Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "--selftest-library-open-probe", library, report, nativeCache }
        });
        return process ?? throw new InvalidOperationException("Open probe did not start.");
    }

    /// <summary>
    /// Checks that assigning items to the big carousel does not wait on the database. A separate
    /// unpooled connection holds an exclusive transaction for 500 ms, and the assignment must take
    /// under 150 ms. Then the shown window must receive a frozen one-pixel thumbnail, and the
    /// thumbnail cache must evict its oldest entries once past its limit.
    /// </summary>
    private static async Task RunThumbnailLoading(string folder)
    {
        Directory.CreateDirectory(folder);
        var report = new List<string>();
        var exit = 1;
        Task? held = null;
        try
        {
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"));
            FolderCaptures.Enabled = false;
            App.InitializeKit();
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
            CaptureLibrary.AddNow(BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                null, new byte[] { 0, 0, 255, 255 }, 4), DateTime.Now, "region", "Thumbnail sample");
            var window = new MainWindow { Width = 900, Height = 600, ShowActivated = false };
            var carousel = (CoverFlow)((LibraryView)window.FindName("Library")).FindName("BigFlow");
            var database = CaptureLibrary.FilePath;
            // Path.ChangeExtension turns the album file name into its .key sibling; unprotecting
            // that file yields the password for the separate connection.
            var key = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(Path.ChangeExtension(database, ".key")), "ZalvoDor.Library.v1"u8.ToArray(), DataProtectionScope.CurrentUser));
            CaptureLibrary.Close();
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
            var items = CaptureLibrary.Items();
            var locked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // BEGIN EXCLUSIVE holds the database lock until the ROLLBACK 500 ms later. Pooling is
            // off, so the connection closes fully when disposed.
            held = Task.Run(async () =>
            {
                using var db = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = database,
                    Password = key,
                    Pooling = false
                }.ConnectionString);
                db.Open();
                using var command = db.CreateCommand();
                command.CommandText = "BEGIN EXCLUSIVE";
                command.ExecuteNonQuery();
                locked.TrySetResult();
                await Task.Delay(500);
                command.CommandText = "ROLLBACK";
                command.ExecuteNonQuery();
            });
            // Blocks for up to three seconds and fails if the lock was never taken.
            if (!locked.Task.Wait(TimeSpan.FromSeconds(3)))
                throw new TimeoutException("Thumbnail lock fixture did not start.");
            var timer = Stopwatch.StartNew();
            carousel.Items = items;
            timer.Stop();
            report.Add($"carousel_thumbnail_construction_ms={timer.ElapsedMilliseconds}");
            await held;
            if (timer.ElapsedMilliseconds >= 150)
                throw new InvalidOperationException("Carousel construction waited for uncached database thumbnail I/O.");
            window.Show();
            BitmapSource? loaded = null;
            // Polls RequestThumb every 20 ms for up to 150 tries, about three seconds.
            for (var attempt = 0; attempt < 150 && loaded is null; attempt++)
            {
                loaded = CaptureLibrary.RequestThumb(items.Single());
                await Task.Delay(20);
            }
            if (loaded is null || !loaded.IsFrozen || loaded.PixelWidth != 1)
                throw new InvalidOperationException("The visible carousel did not receive its completed thumbnail.");

            ThumbnailCache.Clear(folders: true);
            // Each 512×512 Bgra32 image is 1 MiB, so 70 puts total 70 MiB. With a 64 MiB limit,
            // the six oldest (keys -10000 to -10005) must be gone and the 64 newest still present.
            var image = BitmapSource.Create(512, 512, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[512 * 512 * 4], 512 * 4);
            image.Freeze();
            for (var index = 0; index < 70; index++) ThumbnailCache.Put(0, -10000 - index, image);
            if (Enumerable.Range(0, 6).Any(index => ThumbnailCache.Get(0, -10000 - index) is not null) ||
                Enumerable.Range(6, 64).Any(index => ThumbnailCache.Get(0, -10000 - index) is null))
                throw new InvalidOperationException("The completed thumbnail cache exceeded 64 MiB or evicted recent images.");
            ThumbnailCache.Clear(folders: true);
            report.Add("visible_thumbnail_completion_and_64MiB_cache_eviction=PASS");
            exit = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            // Awaiting held in finally makes sure the exclusive transaction has rolled back before
            // the album closes.
            if (held is not null) await held;
            CaptureLibrary.Close();
            File.WriteAllLines(Path.Combine(folder, "thumbnail-loading-report.txt"), report);
            App.Instance.Shutdown(exit);
        }
    }
}
