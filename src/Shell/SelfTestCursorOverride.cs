/*
 * Runs a cursor-capture self-test: it shows a lime window centred on the pointer, then launches
 * this same executable four times as a command-line capture of that window. Each run covers one
 * pairing of a saved cursor preference (cursor-on or cursor-off) with an explicit --cursor or
 * --no-cursor flag. The captured PNGs are decoded to raw BGRA bytes and compared, so the explicit
 * flag alone must decide whether cursor pixels appear. A report file is always written, and the
 * app shuts down with 0 on pass, 1 on failure or 2 when no cursor pixels show up at all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Native;

namespace ZalvoDor.Shell;

internal static class SelfTestCursorOverride
{
    /// <summary>
    /// Returns false when the arguments are not exactly this switch plus a folder, so the caller
    /// can try other modes; otherwise it starts the test and returns true.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-cursor-override")
        {
            return false;
        }

        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        // The task is discarded, so this returns at once while the test continues asynchronously
        // and ends the app itself through Shutdown.
        _ = RunAsync(folder);
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        // Stays 1 unless every check passes, so any exception or early failure exits with 1.
        int result = 1;
        var report = new List<string>();
        try
        {
            Win32.GetCursorPos(out var cursor);
            // The window is centred on the pointer, so the capture should contain the cursor; a
            // pointer at (1000, 500) gives Left 820 and Top 360. The flat lime fill means any
            // cursor pixels change the captured bytes.
            var window = new Window
            {
                Width = 360,
                Height = 280,
                Background = Brushes.Lime,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                Left = cursor.X - 180,
                Top = cursor.Y - 140,
                ShowActivated = false
            };
            window.Show();
            // Gives the window time to appear before its handle is passed to the child captures.
            await Task.Delay(250);
            var handle = new WindowInteropHelper(window).Handle;
            var results = new Dictionary<string, byte[]>();
            // Four runs in total; names follow bool formatting, for example saved-True-flag-False,
            // which the dictionary lookups below depend on.
            foreach (bool saved in new[] { false, true })
            {
                foreach (bool flag in new[] { false, true })
                {
                    string name = $"saved-{saved}-flag-{flag}";
                    string path = Path.Combine(folder, name + ".png");
                    var psi = new ProcessStartInfo(Environment.ProcessPath!)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    foreach (string argument in new[]
                    {
                        "--selftest-cli-safety",
                        Path.Combine(folder, name),
                        saved ? "cursor-on" : "cursor-off",
                        "capture", "--mode", "window", "--window", handle.ToInt64().ToString(),
                        flag ? "--cursor" : "--no-cursor", "--no-clipboard", "--out", path, "--json"
                    }) psi.ArgumentList.Add(argument);
                    using var process = Process.Start(psi)!;
                    // Both pipes are read concurrently before waiting, so a child that fills one
                    // pipe cannot block waiting for this process to read it.
                    var output = process.StandardOutput.ReadToEndAsync();
                    var errors = process.StandardError.ReadToEndAsync();
                    // Throws TimeoutException after 15 seconds, which the catch below records as a
                    // failure.
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
                    string json = await output;
                    // Success requires exit code zero and the text true somewhere in the JSON
                    // output; otherwise stderr and stdout go into the exception message.
                    if (process.ExitCode != 0 || !json.Contains("true", StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("CLI capture failed: " + await errors + json);
                    }
                    using var stream = File.OpenRead(path);
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                    // Bgra32 is 4 bytes per pixel with a stride of width times 4, so a 360 by 280
                    // capture gives 403,200 bytes.
                    var bytes = new byte[converted.PixelWidth * converted.PixelHeight * 4];
                    converted.CopyPixels(bytes, converted.PixelWidth * 4, 0);
                    results.Add(name, bytes);
                    report.Add(name + ": " + json.Trim());
                }
            }
            // If all four captures match the first one, the cursor never showed even with
            // --cursor, so the test cannot decide and exits with 2 rather than failing.
            if (results.Values.All(bytes => bytes.SequenceEqual(results["saved-False-flag-False"])))
            {
                report.Add("BLOCKED: This desktop session exposes no cursor pixels even with inclusion enabled. Repeat with a visible pointer over the capture window.");
                File.WriteAllLines(Path.Combine(folder, "cursor-override-report.txt"), report);
                App.Instance.Shutdown(2);
                return;
            }
            // Passing needs three facts: without the flag the saved preference makes no
            // difference, with the flag it makes no difference, and the flag itself changes the
            // pixels.
            if (!results["saved-False-flag-False"].SequenceEqual(results["saved-True-flag-False"])
                || !results["saved-False-flag-True"].SequenceEqual(results["saved-True-flag-True"])
                || results["saved-False-flag-False"].SequenceEqual(results["saved-False-flag-True"]))
            {
                throw new InvalidOperationException("Window capture did not follow cursor flags independently of saved preferences.");
            }
            report.Add("Both explicit cursor flags override the opposite saved preference PASS");
            result = 0;
        }
        catch (Exception ex)
        {
            report.Add(ex.ToString());
        }
        File.WriteAllLines(Path.Combine(folder, "cursor-override-report.txt"), report);
        App.Instance.Shutdown(result);
    }
}
