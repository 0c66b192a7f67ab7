/*
 * Runs a headless capture check when the command line carries --selftest. It freezes the desktop
 * once and cuts every crop from that snapshot: one PNG per monitor, one for the whole desktop and,
 * when --window names a handle, one for that window. Timings and sizes go into a report of
 * key=value lines in the same folder. The exit code is 0 on success, 1 when any capture step
 * throws, and 2 when the report itself cannot be written.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;
using ZalvoDor.Capture;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Headless diagnostics for the capture engine: freezes the desktop, saves every monitor, the
/// whole desktop and optionally one window as PNG files, and writes a timing report.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Returns false when no --selftest argument is present; otherwise runs the diagnostics and
    /// reports the exit code to use.
    /// </summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;

        int i = Array.FindIndex(args, a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase));
        if (i < 0) return false;

        // The argument right after --selftest is taken as the output folder; when --selftest is
        // the last argument, a folder under the temp path is used instead.
        string dir = i + 1 < args.Length ? args[i + 1]
            : Path.Combine(Path.GetTempPath(), "ZalvoDor-selftest");
        IntPtr window = IntPtr.Zero;
        int wi = Array.FindIndex(args, a => a.Equals("--window", StringComparison.OrdinalIgnoreCase));
        // The handle must follow --window as a decimal number; a missing or unparsable value
        // leaves window at zero, which skips the window step below.
        if (wi >= 0 && wi + 1 < args.Length && long.TryParse(args[wi + 1], out var hwnd))
            window = new IntPtr(hwnd);

        var report = new System.Text.StringBuilder();
        try
        {
            Directory.CreateDirectory(dir);

            var sw = Stopwatch.StartNew();
            // Every crop below comes from this one frozen image, so the monitor files and all.png
            // show the same instant.
            FrozenDesktop frozen = FrozenDesktop.Capture(includeCursor: false);
            report.AppendLine($"freeze_ms={sw.Elapsed.TotalMilliseconds:F1}");
            report.AppendLine($"desktop={frozen.Bounds}");

            for (int m = 0; m < frozen.Monitors.Count; m++)
            {
                MonitorBounds monitor = frozen.Monitors[m];
                BitmapSource shot = frozen.Crop(monitor.Bounds);
                ImageOutput.SavePng(shot, Path.Combine(dir, $"monitor{m}.png"));
                report.AppendLine($"monitor{m}={monitor.Bounds} primary={monitor.Primary} " +
                                  $"png={shot.PixelWidth}x{shot.PixelHeight} dpi={shot.DpiX}");
            }

            sw.Restart();
            BitmapSource all = frozen.Crop(frozen.Bounds);
            ImageOutput.SavePng(all, Path.Combine(dir, "all.png"));
            report.AppendLine($"all_png_ms={sw.Elapsed.TotalMilliseconds:F1} " +
                              $"size={all.PixelWidth}x{all.PixelHeight}");

            if (window != IntPtr.Zero)
            {
                report.AppendLine($"wgc_supported={WindowCapture.IsSupported}");
                var root = WindowCapture.CapturableRoot(window);
                report.AppendLine($"window_root=0x{root.ToInt64():X} " +
                                  $"bounds={WindowCapture.FrameBounds(window)}");
                sw.Restart();
                // Task.Run moves the async capture off this thread before blocking on it, so its
                // continuations never need the thread that is waiting.
                var (img, usedWgc) = Task.Run(() =>
                    WindowCapture.CaptureAsync(window, frozen, 1500)).GetAwaiter().GetResult();
                report.AppendLine($"window_ms={sw.Elapsed.TotalMilliseconds:F1} " +
                                  $"used_wgc={usedWgc} size={(img is null ? "none" : $"{img.PixelWidth}x{img.PixelHeight}")}");
                if (img is not null) ImageOutput.SavePng(img, Path.Combine(dir, "window.png"));
            }
            report.AppendLine("result=ok");
        }
        catch (Exception ex)
        {
            report.AppendLine("result=error " + ex);
            exitCode = 1;
        }

        // The report is written even after a failure; a write error sets the exit code to 2,
        // replacing 0 or 1.
        try { File.WriteAllText(Path.Combine(dir, "report.txt"), report.ToString()); }
        catch { exitCode = 2; }
        return true;
    }
}
