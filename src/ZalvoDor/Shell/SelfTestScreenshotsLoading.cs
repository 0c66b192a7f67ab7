/*
 * Checks that the Library's Screenshots source loads off the UI thread, using a directory reader
 * the test controls, when started with the screenshots-loading switch and a folder. DelayedReader
 * signals Entered when a read starts, blocks on Release, yields the folder's files and then
 * throws. This lets the test hold a read open, confirm the view and dispatcher stay responsive,
 * then release it and inspect the partial result and status. Each stage adds a PASS line to
 * screenshots-loading-report.txt, and the app exits with code 0 only if all stages pass.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>The Library's Screenshots-specific boundary: render state arrives only after a
/// same-process, blocked directory read has completed; reload/search cannot restart that read;
/// and an accessible partial result is visible even if the traversal later throws. No clipboard
/// operation or real monitored directory is used.</summary>
internal static class SelfTestScreenshotsLoading
{
    internal static bool TryRun(string[] args)
    {
        // The property pattern also rejects null args.
        if (args is not { Length: 2 } || args[0] != "--selftest-screenshots-loading") return false;
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        List<string> report = [];
        int code = 1;
        // The reader is disposed when the method ends, after the finally block has already set
        // Release.
        using var reader = new DelayedReader();
        try
        {
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            string screenshots = Path.Combine(folder, "Screenshots");
            Directory.CreateDirectory(screenshots);
            // A valid image and the blocked reader's scripted later failure make the partial
            // result and unavailable status concrete without reading real media.
            ImageOutput.Save(BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                null, new byte[] { 0, 0, 255, 255 }, 4), Path.Combine(screenshots, "accessible.png"),
                quality: 95, overwrite: true);
            FolderCaptures.UseFolder(screenshots, reader);
            FolderCaptures.Enabled = true;
            App.InitializeKit();
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
            App.CloseToTray = true;
            // A background backstop releases the reader after 1.5 s. The loading-state check below
            // must therefore be reached before then, or it fails because Release is already set.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                reader.Release.Set();
            });
            var constructionTimer = Stopwatch.StartNew();
            var view = new LibraryView();
            view.Reload();
            constructionTimer.Stop();
            // Construction and Reload must return within a second, even though the reader is
            // blocked for up to three.
            if (constructionTimer.ElapsedMilliseconds >= 1000)
                throw new InvalidOperationException(
                    $"Library construction/reload blocked {constructionTimer.ElapsedMilliseconds} ms on Screenshots I/O.");
            // Completion proves the background read started. WaitAsync throws TimeoutException if
            // it does not start within two seconds.
            await reader.Entered.Task.WaitAsync(TimeSpan.FromSeconds(2));
            // This continuation can only run if the UI thread is free while the reader is blocked.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                report.Add("Dispatcher progresses while Screenshots reader is blocked: PASS");
            });
            // Loading must already be published while Release is still unset, which proves the
            // status comes before the read finishes.
            if (reader.Release.IsSet || FolderCaptures.StatusForSource("folder") is not { Loading: true })
                throw new InvalidOperationException("Loading state was not published while directory work remained blocked.");
            reader.Release.Set();

            // Wait, bounded, for the released read to finish.
            for (int i = 0; i < 100 && FolderCaptures.StatusForSource("folder") is not { Loading: false }; i++)
                await Task.Delay(20);
            // One item, accessible.png, together with Available false, shows the files read before
            // the reader's IOException were kept.
            view.Reload();
            if (FolderCaptures.ItemsForSource("folder", null).Count != 1
                || FolderCaptures.StatusForSource("folder") is not { Available: false, Loading: false })
                throw new InvalidOperationException("Partial failure did not publish the accessible image and unavailable status.");
            report.Add("Background Screenshots read publishes accessible partial result and unavailable status: PASS");

            // Resetting Release makes the next refresh block inside the reader again.
            reader.Release.Reset();
            Task refresh = FolderCaptures.RefreshFolderAsync("folder");
            var repeatedReloadTimer = Stopwatch.StartNew();
            // Ten reloads must finish under a second while the refresh is blocked, and a search
            // for "accessible" must still find the cached entry.
            for (int i = 0; i < 10; i++) view.Reload();
            repeatedReloadTimer.Stop();
            if (repeatedReloadTimer.ElapsedMilliseconds >= 1000
                || FolderCaptures.ItemsForSource("folder", "accessible").Count != 1)
                throw new InvalidOperationException("Refresh or search blocked or discarded the cached partial snapshot.");
            reader.Release.Set();
            // Waits up to three seconds, matching the reader's own deadline, for the released
            // refresh to finish.
            await refresh.WaitAsync(TimeSpan.FromSeconds(3));
            report.Add("Repeated reload/search retains cached entries during a blocked refresh: PASS");
            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            // Releases any read still blocked before the reader and its event are disposed.
            reader.Release.Set();
            File.WriteAllLines(Path.Combine(folder, "screenshots-loading-report.txt"), report);
            CaptureLibrary.Close();
            Application.Current.Shutdown(code);
        }
    }

    private sealed class DelayedReader : IFolderDirectoryReader, IDisposable
    {
        public readonly ManualResetEventSlim Release = new();
        /// <summary>
        /// Continuations run asynchronously, so TrySetResult does not run the awaiting test code
        /// inline on the reader's thread.
        /// </summary>
        public readonly TaskCompletionSource Entered = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// As an iterator, it does nothing until enumerated. Each read signals Entered, which is
        /// ignored after the first time. It fails if not released within three seconds, and it
        /// always throws after yielding the folder's top-level files, so every finished read ends
        /// in failure.
        /// </summary>
        public IEnumerable<FileInfo> EnumerateFiles(DirectoryInfo directory, EnumerationOptions options)
        {
            Entered.TrySetResult();
            if (!Release.Wait(TimeSpan.FromSeconds(3)))
                throw new IOException("Controlled read deadline expired.");
            foreach (FileInfo file in directory.EnumerateFiles()) yield return file;
            throw new IOException("Controlled failure after accessible image.");
        }

        /// <summary>
        /// Reports no subdirectories, so only the top-level files are ever read.
        /// </summary>
        public IEnumerable<DirectoryInfo> EnumerateDirectories(DirectoryInfo directory,
            EnumerationOptions options) => [];

        public void Dispose() => Release.Dispose();
    }
}
