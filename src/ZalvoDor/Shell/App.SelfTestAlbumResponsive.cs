/*
 * Runs a self-test that switches from a first album to a second while a handle holds the second
 * album's ".open.lock" for 1.5 seconds, and measures that the window stays responsive. A 20 ms
 * input-priority heartbeat records the longest gap between ticks, and a one-shot timer at 500 ms
 * adds a capture and times it. Once the switch completes, the capture must have taken at most 250
 * ms, the window must be unfrozen, the second album must be open, the switch must have taken at
 * least 1300 ms, and no gap may exceed 250 ms. Switching back must then show both captures in the
 * first album.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestAlbumResponsive
{
    /// <summary>
    /// Returns false unless there are exactly two arguments starting with the flag; otherwise it
    /// starts the run unawaited.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-album-responsive")
        {
            return false;
        }

        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var code = 1;
        var report = new List<string>();
        MainWindow? window = null;
        try
        {
            if (Directory.Exists(folder))
            {
                throw new InvalidOperationException("Use a new album-responsive test folder.");
            }
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            App.InitializeKit();
            LocaleManager.Apply(ZalvoDor.Services.Locale.EnUS);
            if (!CaptureLibrary.OpenAuto())
            {
                throw new InvalidOperationException("The scratch library did not open.");
            }
            // A one-pixel bitmap, frozen so it can be reused for both captures.
            var pixel = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 }, 4);
            pixel.Freeze();
            CaptureLibrary.AddNow(pixel, DateTime.Now, "region", "Kept");
            var first = CaptureLibrary.FilePath;
            var second = CaptureLibrary.CreateAlbum("Second");

            // Placed far off-screen and not activated, so the window is shown without taking
            // focus; the 200 ms delay gives it time to load.
            window = new MainWindow
            {
                ShowActivated = false,
                Left = -20000,
                Top = -20000,
                Width = 1000,
                Height = 700,
                WindowStartupLocation = WindowStartupLocation.Manual,
            };
            window.Show();
            await Task.Delay(200);

            var held = new FileStream(
                System.IO.Path.ChangeExtension(second, ".open.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
            // Releases the lock on a thread-pool thread after 1500 ms, so the switch cannot finish
            // sooner; this is why the lower bound below is 1300 ms.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                held.Dispose();
            });

            // A heartbeat records the longest interval the dispatcher slips
            // while the switch waits.
            var beat = Stopwatch.StartNew();
            long last = 0, worst = 0;
            // Example: ticks at 20, 40 and then 400 ms give worst = 360, which fails the 250 ms
            // limit.
            var heartbeat = new System.Windows.Threading.DispatcherTimer(
                TimeSpan.FromMilliseconds(20), System.Windows.Threading.DispatcherPriority.Input,
                (_, _) =>
                {
                    var now = beat.ElapsedMilliseconds;
                    worst = Math.Max(worst, now - last);
                    last = now;
                }, window.Dispatcher);
            heartbeat.Start();

            // A capture added while the switch waits must not wait on it.
            long dropTook = -1;
            var drop = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal, window.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
            drop.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire only once.
                drop.Stop();
                var dropAt = Stopwatch.StartNew();
                // The switch is still pending, so this capture goes into the first album, where
                // the final check expects it.
                CaptureLibrary.AddNow(pixel, DateTime.Now, "region", "Dropped");
                dropTook = dropAt.ElapsedMilliseconds;
            };
            drop.Start();
            var took = Stopwatch.StartNew();
            await window.TestOpenAlbumAsync(second);
            heartbeat.Stop();
            {
                report.Add($"capture added during the wait in {dropTook} ms; window frozen after switch: {window.TestAlbumSwitchFrozen}");
                // A value of -1 means the timer never fired before the switch finished, which also
                // fails.
                if (dropTook is < 0 or > 250)
                {
                    throw new InvalidOperationException("Adding a capture waited on the album switch.");
                }
                // The test-reported frozen flag and the window content's IsEnabled must both show
                // the window as usable.
                if (window.TestAlbumSwitchFrozen
                    || (window.Content as UIElement)?.IsEnabled == false)
                {
                    throw new InvalidOperationException("The window stayed frozen after the album switch.");
                }
            }
            report.Add($"switch took {took.ElapsedMilliseconds} ms; longest interface pause {worst} ms");
            // Paths are compared case-insensitively.
            if (!string.Equals(CaptureLibrary.FilePath, second, StringComparison.OrdinalIgnoreCase)
                || !CaptureLibrary.IsOpen)
            {
                throw new InvalidOperationException("The album did not open once the lock was released.");
            }
            if (took.ElapsedMilliseconds < 1300)
            {
                throw new InvalidOperationException("The switch did not wait for the other process's lock.");
            }
            if (worst > 250)
            {
                throw new InvalidOperationException($"The interface froze for {worst} ms while the album switch waited.");
            }

            await window.TestOpenAlbumAsync(first);
            // The first album must hold exactly "Kept" and "Dropped"; names are sorted so the
            // order of Items does not matter.
            if (CaptureLibrary.Count != 2
                || !CaptureLibrary.Items().Select(i => i.Window).OrderBy(w => w)
                    .SequenceEqual(["Dropped", "Kept"]))
            {
                throw new InvalidOperationException("Switching albums lost a capture of the first album.");
            }
            report.Add("album switch waits for the lock without freezing the window, and data is intact PASS");
            code = 0;
        }
        catch (Exception ex)
        {
            report.Add(ex.ToString());
        }
        finally
        {
            // The report is written before the window and library close, and the exit code is 0
            // only on a pass.
            File.WriteAllLines(Path.Combine(folder, "album-responsive-report.txt"), report);
            window?.Close();
            CaptureLibrary.Close();
            App.Instance.Shutdown(code);
        }
    }
}
