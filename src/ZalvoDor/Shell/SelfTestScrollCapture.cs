/*
 * Runs scrolling-capture self tests chosen by command-line arguments, writes a text report into
 * the given folder and shuts the application down with code 0 on pass or 1 on any exception. The
 * live test shows a topmost window with a black header over a list of coloured rows. It scrolls
 * the list in uneven steps while a ScrollCaptureSession watches the window's screen rectangle,
 * then reads the stitched image's middle column to check row order and header count. The fault
 * test drives sessions with a synthetic 64 by 64 grabber, throwing injected exceptions at each
 * session checkpoint and at the first and second grab, and checks cleanup after each one.
 * KeysAvailable re-registers Enter and Escape to show whether a session let go of its hotkeys.
 */
using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;

/// <summary>
/// Development self test for scrolling capture. It puts a tall scrolling list in
/// a real window and scrolls the list in steps while the session watches. It then
/// checks that the stitched picture holds every row once, in order, and keeps the
/// window's sticky header once. It can also fault synthetic session steps to prove
/// that the capture's resources are released before an error is shown.
/// </summary>
internal static class SelfTestScrollCapture
{
    /// <summary>
    /// 120 rows of 12 units make a list 1440 units tall, and the 240-unit view leaves 1200 units to
    /// scroll.
    /// </summary>
    private const int Rows = 120;
    private const int RowHeight = 12;
    private const int HeaderHeight = 30;
    private const int ViewHeight = 240;
    private const int Width = 160;

    internal static bool TryRun(string[] args)
    {
        // Exactly two arguments are accepted: the switch and the output folder. Anything else
        // returns false with no side effects.
        if (args.Length != 2 || args[0] is not ("--selftest-scroll-capture" or "--selftest-scroll-fault"))
        {
            return false;
        }
        if (args[0] == "--selftest-scroll-fault")
        {
            // The task is discarded and TryRun returns true at once; the test ends the application
            // itself from its finally block.
            _ = RunFaultAsync(Path.GetFullPath(args[1]));
        }
        else
        {
            _ = RunAsync(Path.GetFullPath(args[1]));
        }
        return true;
    }

    /// <summary>
    /// Runs deterministic session steps and capture results that fail before their
    /// normal cleanup can run. It then verifies that the failure was the original
    /// error, that the session's frame grabber was disposed once, that no sampling
    /// ran afterward and no capture window remained, that the hotkeys can be
    /// registered again, and that the next capture does not carry the failure.
    /// </summary>
    private static async Task RunFaultAsync(string folder)
    {
        var code = 1;
        var report = new List<string>();
        // Windows that were open before the test are recorded, so a window a session leaves behind
        // shows up as the difference.
        var originalWindows = Application.Current.Windows.Cast<Window>().ToHashSet();
        try
        {
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            App.InitializeKit();
            // If Enter or Escape is already held before any session runs, the later "hotkeys
            // released" checks would fail for reasons unrelated to the session.
            if (!KeysAvailable())
            {
                throw new InvalidOperationException("Enter or Escape was already registered before the test.");
            }
            foreach (var point in Enum.GetValues<ScrollCaptureSession.Checkpoint>())
            {
                var grabber = new SyntheticGrabber();
                var injected = new IOException("Injected scroll fault at " + point);
                // The rectangle spans 64 by 64 pixels, matching the synthetic grabber. The
                // callback runs at each checkpoint reached and throws only at the one under test.
                var session = new ScrollCaptureSession(
                    new Win32.RECT(100, 100, 164, 164),
                    () => grabber,
                    reached =>
                    {
                        if (reached == point)
                        {
                            throw injected;
                        }
                    });
                Exception? failure = null;
                try
                {
                    // WaitAsync bounds the wait to 3 seconds. A session that never finishes turns
                    // into a TimeoutException, which then fails the identity check below.
                    await session.RunAsync().WaitAsync(TimeSpan.FromSeconds(3));
                }
                catch (Exception error)
                {
                    failure = error;
                }
                // These readings are taken before any delay, so cleanup must already be finished
                // when the exception reaches the caller.
                var closed = !Application.Current.Windows.Cast<Window>().Except(originalWindows).Any();
                var released = KeysAvailable();
                var grabs = grabber.Grabs;
                // The pause gives any leftover timer a chance to call Grab. A Grabs count above
                // the one saved just before shows that sampling continued after the failure.
                await Task.Delay(250);
                // The failed session is finished twice, with both argument values. An exception
                // from either call fails the whole test.
                session.TestFinish(true);
                session.TestFinish(false);
                report.Add(
                    $"{point}: original error={ReferenceEquals(failure, injected)}, disposals={grabber.Disposals}, "
                        + $"windows closed={closed}, hotkeys released={released}, extra grabs={grabber.Grabs - grabs}");
                if (!ReferenceEquals(failure, injected) ||
                    grabber.Disposals != 1 || !closed || !released || grabber.Grabs != grabs)
                {
                    throw new InvalidOperationException("A failed scroll capture returned before releasing all session resources.");
                }

                // A fresh session with no checkpoint callback shows the failure left nothing
                // behind. Finished after 150 ms, it must return a 64 by 64 image, dispose its own
                // grabber once and leave the hotkeys free.
                var nextGrabber = new SyntheticGrabber();
                var next = new ScrollCaptureSession(new Win32.RECT(100, 100, 164, 164), () => nextGrabber, null);
                var nextResult = next.RunAsync();
                await Task.Delay(150);
                next.TestFinish(true);
                var image = await nextResult.WaitAsync(TimeSpan.FromSeconds(3));
                // The property pattern also rejects a null image.
                if (image is not { PixelWidth: 64, PixelHeight: 64 } || nextGrabber.Disposals != 1 || !KeysAvailable())
                {
                    throw new InvalidOperationException("The next capture could not complete after scroll fault cleanup.");
                }
            }

            await GrabFaultAsync(report, originalWindows);
            report.Add("Synthetic capture faults clean up before completion, repeated finish is harmless, and a subsequent capture succeeds: PASS");
            code = 0;
        }
        catch (Exception error)
        {
            report.Add(error.ToString());
        }
        finally
        {
            foreach (var window in Application.Current.Windows.Cast<Window>().Except(originalWindows).ToArray())
            {
                window.Close();
            }
            File.WriteAllLines(Path.Combine(folder, "scroll-fault-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }

    private static async Task GrabFaultAsync(List<string> report, HashSet<Window> originalWindows)
    {
        // FailAt 1 makes the first grab throw and 2 the second, so the failure is injected both on
        // the first sample and on a later one.
        foreach (var at in new[] { 1, 2 })
        {
            var error = new IOException("Injected screen-copy failure.");
            var grabber = new SyntheticGrabber { FailAt = at, GrabFailure = error };
            // RunContinuationsAsynchronously keeps the test's continuation from running inline
            // inside the dispatcher's exception handler.
            var escaped = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            void onUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
            {
                // Only this iteration's injected instance is handled. Marking it handled keeps it
                // from taking down the application, and the completed task lets the check below
                // see that the fault bypassed the session's own task.
                if (!ReferenceEquals(args.Exception, error)) return;
                args.Handled = true;
                escaped.TrySetResult(args.Exception);
            }
            Application.Current.DispatcherUnhandledException += onUnhandled;
            var session = new ScrollCaptureSession(new Win32.RECT(100, 100, 164, 164), () => grabber, null);
            try
            {
                var result = session.RunAsync();
                // Waits for whichever comes first: the session's task or the error reaching the
                // dispatcher. If neither happens within 3 seconds, a TimeoutException ends the
                // test.
                await Task.WhenAny(result, escaped.Task).WaitAsync(TimeSpan.FromSeconds(3));
                report.Add($"Grab {at}: result complete={result.IsCompleted}, escaped dispatcher={escaped.Task.IsCompleted}");
                if (escaped.Task.IsCompleted)
                {
                    throw new InvalidOperationException("A capture timer fault escaped the session cleanup path.");
                }
                Exception? failure = null;
                try { await result; }
                catch (Exception ex) { failure = ex; }
                var grabs = grabber.Grabs;
                await Task.Delay(250);
                if (!ReferenceEquals(failure, error) || grabber.Disposals != 1 || grabber.Grabs != grabs ||
                    !KeysAvailable() || Application.Current.Windows.Cast<Window>().Except(originalWindows).Any())
                {
                    throw new InvalidOperationException("A screen-copy failure did not release the session before reporting its original error.");
                }
            }
            finally
            {
                // The handler and the session are released in finally even when a check throws, so
                // nothing carries into the next iteration.
                Application.Current.DispatcherUnhandledException -= onUnhandled;
                session.TestFinish(false);
            }
        }
    }

    // A session's hotkeys must be free for a later capture.
    private static bool KeysAvailable()
    {
        // A zero-size window parented to HWND_MESSAGE gives RegisterHotKey a handle to bind to
        // without showing anything.
        var host = new HwndSource(new HwndSourceParameters("ZalvoDor scroll hotkey test")
        {
            ParentWindow = new IntPtr(-3),
            Width = 0,
            Height = 0,
        });
        try
        {
            // Each registration succeeds only if the bare key, with MOD_NOREPEAT and no other
            // modifier, is not already registered.
            var enter = Win32.RegisterHotKey(host.Handle, 1, Win32.MOD_NOREPEAT, (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(System.Windows.Input.Key.Enter));
            var escape = Win32.RegisterHotKey(host.Handle, 2, Win32.MOD_NOREPEAT, (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(System.Windows.Input.Key.Escape));
            // Each key that registered is released at once, so the probe itself never keeps the
            // keys.
            if (enter) Win32.UnregisterHotKey(host.Handle, 1);
            if (escape) Win32.UnregisterHotKey(host.Handle, 2);
            return enter && escape;
        }
        finally
        {
            host.Dispose();
        }
    }

    /// <summary>
    /// Blue is 20 + (53 i mod 220). 53 and 220 share no factor, so blue alone differs for all 120
    /// rows. The lowest channel values are 40, 30 and 20, so no row is black, which the header-band
    /// search depends on. For example, row 1 is (77, 121, 73).
    /// </summary>
    private static Color RowColor(int i)
        => Color.FromRgb((byte)(40 + (i * 37) % 200), (byte)(30 + (i * 91) % 210), (byte)(20 + (i * 53) % 220));

    private static async Task RunAsync(string folder)
    {
        var code = 1;
        var report = new List<string>();
        Window? fixture = null;
        try
        {
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            App.InitializeKit();

            // A header band and a scrolling list of coloured rows below it. Every row
            // has its own colour, which lets the output check find each one.
            var list = new StackPanel();
            for (var i = 0; i < Rows; i++)
            {
                list.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Height = RowHeight,
                    Fill = new SolidColorBrush(RowColor(i)),
                });
            }
            var scroller = new ScrollViewer
            {
                Content = list,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                Height = ViewHeight,
            };
            var body = new DockPanel();
            var header = new Border { Height = HeaderHeight, Background = Brushes.Black };
            DockPanel.SetDock(header, Dock.Top);
            body.Children.Add(header);
            body.Children.Add(scroller);

            // With SizeToContent the height becomes the header plus the view, 30 + 240 = 270
            // units.
            fixture = new Window
            {
                Content = body,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                Left = 40,
                Top = 40,
                SizeToContent = SizeToContent.WidthAndHeight,
                Width = Width,
                ShowActivated = false,
                Title = "ZalvoDor scroll fixture",
            };
            // Pins the content width to 160 units, so the window that sizes itself to its content
            // is that wide.
            body.Width = Width;
            fixture.Show();
            // The delay lets the window render before its screen rectangle is read.
            await Task.Delay(300);
            // The rectangle is in physical pixels; the DPI scale later converts the 30-unit header
            // into pixels.
            _ = Win32.GetWindowRect(new WindowInteropHelper(fixture).Handle, out var rect);
            var scale = VisualTreeHelper.GetDpi(fixture).DpiScaleY;
            report.Add($"fixture {rect} scale {scale}");

            // Unlike the fault tests, both the grabber factory and the checkpoint callback are
            // null here.
            var session = new ScrollCaptureSession(rect, null, null);
            var result = session.RunAsync();
            await Task.Delay(400);
            // Act like a hand scrolling: scroll downwards in uneven steps until the end.
            var offset = 0.0;
            // max is 120 × 12 − 240 = 1200. The twelve steps add to 1207, so the last step is
            // clamped to 1200.
            var max = (Rows * RowHeight) - ViewHeight;
            foreach (var step in new[] { 30.0, 55, 12, 90, 100, 40, 160, 70, 130, 200, 120, 200 })
            {
                offset = Math.Min(max, offset + step);
                scroller.ScrollToVerticalOffset(offset);
                // Each pause gives the session time to sample the new scroll position.
                await Task.Delay(350);
            }
            scroller.ScrollToVerticalOffset(max);
            await Task.Delay(500);
            session.TestFinish(true);
            var image = await result ?? throw new InvalidOperationException("The scrolling capture returned nothing.");
            ImageOutput.SavePng(image, Path.Combine(folder, "scroll-capture.png"));

            // Walk the stitched picture's middle column. Read downwards, it should
            // hold one black band of the header and then the rows in order.
            var pixels = new byte[image.PixelWidth * image.PixelHeight * 4];
            // Converting to Bgra32 fixes the byte order to blue, green, red, alpha, with a stride
            // of width × 4.
            new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, image.PixelWidth * 4, 0);
            var column = image.PixelWidth / 2;
            // The header band comes first and starts at the window's top edge; skip
            // it, then every distinct colour is a different row of the list.
            var headerBottom = (int)Math.Round(HeaderHeight * scale);
            var rows = new List<int>();
            for (var y = headerBottom; y < image.PixelHeight; y++)
            {
                var offs = (y * image.PixelWidth + column) * 4;
                var color = Color.FromRgb(pixels[offs + 2], pixels[offs + 1], pixels[offs]);
                // Only exact colour matches count. Pixels matching no row give -1 and are ignored.
                // Consecutive repeats collapse, because one row covers several pixel lines, so
                // only a row seen again after another row appears twice.
                var row = Enumerable.Range(0, Rows).FirstOrDefault(r => RowColor(r) == color, -1);
                if (row >= 0 && (rows.Count == 0 || rows[^1] != row)) rows.Add(row);
            }
            // Count where black bands start: the header must be there exactly once.
            var headerBands = new List<int>();
            // A band starts at a black pixel that is on the first line or below a line whose blue
            // byte is non-zero. Every row's blue is at least 20, so a row above always counts as a
            // boundary.
            for (var y = 0; y < image.PixelHeight; y++)
            {
                var offs = (y * image.PixelWidth + column) * 4;
                if (pixels[offs] == 0 && pixels[offs + 1] == 0 && pixels[offs + 2] == 0
                    && (y == 0 || pixels[offs - (image.PixelWidth * 4)] != 0))
                {
                    headerBands.Add(y);
                }
            }
            report.Add($"stitched {image.PixelWidth} x {image.PixelHeight}; rows seen {rows.Count}; header bands {headerBands.Count}");
            // The distinct rows must be exactly 0 through 119, in order.
            if (!rows.SequenceEqual(Enumerable.Range(0, Rows)))
            {
                throw new InvalidOperationException("Rows are missing, repeated or out of order: " + string.Join(",", rows.Take(40)));
            }
            if (headerBands.Count != 1)
            {
                throw new InvalidOperationException("The sticky header was not kept exactly once.");
            }
            report.Add("live scrolling capture keeps every row once and the header once PASS");
            code = 0;
        }
        catch (Exception error)
        {
            report.Add(error.ToString());
        }
        finally
        {
            fixture?.Close();
            File.WriteAllLines(Path.Combine(folder, "scroll-capture-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }


    /// <summary>
    /// Every frame is filled with 255 bytes, so all frames are identical white images. Grabs and
    /// disposals are counted for the checks above.
    /// </summary>
    private sealed class SyntheticGrabber : IFrameGrabber
    {
        public int Width => 64;

        public int Height => 64;

        public int Grabs { get; private set; }

        public int Disposals { get; private set; }

        public int FailAt { get; init; }

        public Exception? GrabFailure { get; init; }

        public bool Grab(byte[] bgra)
        {
            // Any grab after disposal throws, so a timer still sampling after cleanup fails loudly
            // as well as being counted.
            ObjectDisposedException.ThrowIf(Disposals != 0, this);
            Grabs++;
            // The default FailAt of 0 never matches, because Grabs is at least 1 after the
            // increment, so grabbers without FailAt never fail.
            if (Grabs == FailAt && GrabFailure is not null)
            {
                throw GrabFailure;
            }
            Array.Fill(bgra, (byte)255);
            return true;
        }

        /// <summary>
        /// Dispose only counts, so a second disposal shows up as Disposals of 2.
        /// </summary>
        public void Dispose() => Disposals++;
    }
}
