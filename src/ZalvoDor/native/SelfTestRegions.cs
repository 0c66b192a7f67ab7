/*
 * Runs a scripted check of capture targeting and interval capture, given a folder that must not
 * exist yet. It first drives RegionSelector with key and pointer calls against a synthetic
 * FrozenDesktop. Next it tests RegionMemory's remembered region and named presets against made-up
 * monitor layouts. Last, it opens a scratch library and runs real interval captures on the live
 * desktop, counting files, library entries and clipboard changes. Each failed expectation throws,
 * the report goes to regions-report.txt, and the app exits with 0 only when every stage passes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Data.Sqlite;
using ZalvoDor.Native;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestRegions
{
    /// <summary>
    /// Win32 counter that rises whenever the clipboard content changes; two equal readings show
    /// nothing wrote to it in between.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-regions") return false;
        // The task is discarded: TryRun returns at once, and RunAsync catches its own failures,
        // writes the report and shuts the app down itself.
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    /// <summary>Target selection from the keyboard, without moving the pointer: the same selector gives
    /// a result and cancels on Escape.</summary>
    private static async Task KeyboardTargets(List<string> report)
    {
        // The desktop spans x −200 to 200 and y 0 to 120, matching the 400×120 BGRA buffer; window
        // 33 lies wholly outside it, leaving windows 11 and 22 as targets.
        var desktop = new Native.Win32.RECT(-200, 0, 200, 120);
        var monitors = new Capture.MonitorBounds[]
        {
            new((IntPtr)1, new Native.Win32.RECT(-200, 0, 0, 120), true),
            new((IntPtr)2, new Native.Win32.RECT(0, 0, 200, 120), false),
        };
        var windows = new Capture.WindowBounds[]
        {
            new((IntPtr)11, new Native.Win32.RECT(-190, 10, -90, 80)),
            new((IntPtr)22, new Native.Win32.RECT(20, 20, 170, 100)),
            new((IntPtr)33, new Native.Win32.RECT(500, 0, 550, 50)),
        };
        var desktopFrame = new Capture.FrozenDesktop(desktop, new byte[400 * 120 * 4], monitors, windows);

        foreach (var mode in new[] { Capture.CaptureMode.Window, Capture.CaptureMode.Monitor })
        {
            // The point (−180, 30) used throughout lies in window 11 and on monitor 1, the first
            // target in either mode.
            var selector = new RegionSelector(desktopFrame, false, false, mode, false);
            // The pointer on the first monitor: keys take over from it.
            selector.MoveAt(new Native.Win32.POINT { X = -180, Y = 30 });
            Expect(selector.HandleKey(System.Windows.Input.Key.F2, System.Windows.Input.ModifierKeys.None, null),
                $"F2 cannot start keyboard target selection for {mode}");
            Expect(selector.HandleKey(System.Windows.Input.Key.Right, System.Windows.Input.ModifierKeys.None, null),
                $"Arrow key did not select another target.");
            // From the first target, Right lands on window 22 or monitor 2, and the announcement
            // must read 2 / 2, which also shows window 33 was left out of the cycle.
            var expected = mode == Capture.CaptureMode.Window ? windows[1].Bounds : monitors[1].Bounds;
            Expect(selector.CurrentSelection is { } keyboardRect && keyboardRect.Equals(expected),
                $"Keyboard selected the wrong target.");
            Expect(selector.TargetDescription is { } position && position.Contains("2 / 2"),
                $"Selected target has no readable position announcement.");
            // Pointer polling must not take the selection back.
            selector.MoveAt(new Native.Win32.POINT { X = -180, Y = 30 });
            Expect(selector.CurrentSelection is { } held && held.Equals(expected),
                $"Pointer polling overwrote the keyboard target.");
            Expect(selector.HandleKey(System.Windows.Input.Key.Enter, System.Windows.Input.ModifierKeys.None, null),
                $"Enter did not accept the keyboard target.");
            var kept = await selector.Result;
            // Only Window mode carries a native handle; in Monitor mode PickedWindow must stay
            // IntPtr.Zero.
            Expect(kept is { } keptRect && keptRect.Equals(expected)
                && selector.PickedWindow == (mode == Capture.CaptureMode.Window ? (IntPtr)22 : IntPtr.Zero),
                $"Capture result lost the selected target or native window identity.");

            // Stepping back from the first target wraps to the last, and Escape still cancels.
            selector = new RegionSelector(desktopFrame, false, false, mode, false);
            selector.MoveAt(new Native.Win32.POINT { X = -180, Y = 30 });
            selector.HandleKey(System.Windows.Input.Key.F2, System.Windows.Input.ModifierKeys.None, null);
            selector.HandleKey(System.Windows.Input.Key.Left, System.Windows.Input.ModifierKeys.None, null);
            // With two targets, stepping Left from the first wraps to the second, so expected
            // still holds.
            Expect(selector.CurrentSelection is { } second && second.Equals(expected),
                $"Target cycling failed to wrap or included an off-desktop window.");
            selector.HandleKey(System.Windows.Input.Key.Escape, System.Windows.Input.ModifierKeys.None, null);
            var cancelled = await selector.Result;
            Expect(cancelled is null, $"Escape did not cancel target selection.");

            // A click still captures after the keyboard was used.
            selector = new RegionSelector(desktopFrame, false, false, mode, false);
            selector.MoveAt(new Native.Win32.POINT { X = -180, Y = 30 });
            // Right is pressed here without F2; the click at the pointer must still pick the first
            // target under it.
            selector.HandleKey(System.Windows.Input.Key.Right, System.Windows.Input.ModifierKeys.None, null);
            selector.BeginAt(new Native.Win32.POINT { X = -180, Y = 30 });
            selector.End();
            expected = mode == Capture.CaptureMode.Window ? windows[0].Bounds : monitors[0].Bounds;
            var result = await selector.Result;
            Expect(result is { } clickRect && clickRect.Equals(expected),
                $"A mouse click did not regain target selection after keyboard use.");

            // Switching to region mode drops the keyboard target.
            selector = new RegionSelector(desktopFrame, false, false, mode, false);
            selector.HandleKey(System.Windows.Input.Key.F2, System.Windows.Input.ModifierKeys.None, null);
            selector.SetMode(Capture.CaptureMode.Region);
            Expect(selector.TargetDescription is null && selector.CurrentSelection is null,
                $"Changing modes retained the keyboard target.");
        }
        report.Add("keyboard chooses another window or monitor, ignores pointer polling, wraps and cancels PASS");
    }

    private static void Expect(bool ok, string message)
    {
        // Every failure goes through this throw, which the catch in RunAsync turns into the
        // report's last line.
        if (!ok) throw new InvalidOperationException(message);
    }

    private static async Task RunAsync(string folder)
    {
        int code = 1;
        var report = new List<string>();
        TrayHost? tray = null;
        try
        {
            // A new folder means the output folder below starts empty, so its file counts are
            // exactly this run's captures.
            if (Directory.Exists(folder))
                throw new InvalidOperationException("Use a new regions test folder.");
            Directory.CreateDirectory(folder);

            // Settings live first: everything below reads and writes only under this scratch folder,
            // and the user's library, settings and output keep their files.
            Settings.UseFolder(Path.Combine(folder, "settings"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            App.InitializeKit();
            LocaleManager.Apply(Locale.EnUS);

            await KeyboardTargets(report);

            // ---- RememberedRegion: offsets hold on the same layout ----
            var monitors = new Capture.MonitorBounds[]
            {
                new(IntPtr.Zero, new Native.Win32.RECT(0, 0, 1920, 1080), true),
                new(IntPtr.Zero, new Native.Win32.RECT(1920, 0, 3840, 1080), false),
            };
            // The region runs from 1800 to 2100 across, crossing the seam at 1920, so it spans
            // both monitors.
            var region = new Native.Win32.RECT(1800, 100, 2100, 300);
            RegionMemory.Remember(region, monitors);
            Expect(RegionMemory.TryLast(monitors, out var repeated) && repeated.Equals(region),
                "The last region did not repeat on the same layout.");
            Expect(!RegionMemory.TryLast(new[] { monitors[0] }, out _),
                "The last region repeated after a monitor was removed.");
            // Recall is also refused when the second monitor grows to 2560×1440, although the
            // first is unchanged.
            Expect(!RegionMemory.TryLast(new[] { monitors[0],
                    new Capture.MonitorBounds(IntPtr.Zero, new Native.Win32.RECT(1920, 0, 4480, 1440), false) },
                    out _),
                "The last region repeated after a monitor changed resolution.");
            report.Add("repeat region only on the layout it was taken on PASS");

            // ---- SavedRegion: named presets ----
            RegionMemory.SavePreset(new RegionPreset("Ticket", region, region.Width, region.Height));
            RegionMemory.SavePreset(new RegionPreset("Square", null, 400, 400));
            // This name differs from Ticket only in case, yet the check requires two presets with
            // the 100-wide entry in place of the first.
            RegionMemory.SavePreset(new RegionPreset("ticket", new Native.Win32.RECT(10, 10, 110, 60), 100, 50));
            Expect(RegionMemory.Presets.Count == 2 && RegionMemory.Presets.Single(p => p.Name == "ticket").Width == 100,
                "Saving by an existing name did not replace it.");

            // A fixed-size selection near the right edge is clamped onto the monitor under a pointer there.
            Expect(RegionMemory.Resolve(RegionMemory.Presets.Single(p => p.Name == "Square"),
                    new Native.Win32.POINT { X = 3830, Y = 5 }, monitors, out var clamped)
                && clamped.Equals(new Native.Win32.RECT(3440, 0, 3840, 400)),
                "A fixed size near the edge was not kept inside its monitor: " + clamped);
            // A saved place with no monitor under it is refused.
            var gone = new RegionPreset("Gone", new Native.Win32.RECT(2000, 0, 2100, 50), 100, 50);
            // Gone lies at x 2000–2100, on the second monitor, but only the first monitor is
            // supplied.
            Expect(!RegionMemory.Resolve(gone, default(Native.Win32.POINT), new[] { monitors[0] }, out _),
                "A saved place off the screen was captured.");
            // Two presets plus fifteen new names make 17, above the limit of 12 the next check
            // expects.
            for (int i = 0; i < 15; i++)
                RegionMemory.SavePreset(new RegionPreset("P" + i, null, 100 + i, 100));
            Expect(RegionMemory.Presets.Count == 12, "Saved regions grew past their limit.");
            RegionMemory.RemovePreset("P14");
            Expect(RegionMemory.Presets.All(p => p.Name != "P14"), "Removing a saved region did not remove it.");
            report.Add("saved regions replace, clamp, refuse offscreen, cap and remove PASS");

            // ---- Scratch library: capture an interval burst and keep the clipboard ----
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("The scratch library did not open.");
            string output = Path.Combine(folder, "output");
            Directory.CreateDirectory(output);
            // Every capture option is pinned so results can be counted; CopyToClipboard is turned
            // on, so an unchanged clipboard later shows interval capture skips it even when
            // enabled.
            CaptureSettings.OutputFolder = output;
            CaptureSettings.SaveToFolder = true;
            CaptureSettings.CopyToClipboard = true;
            CaptureSettings.PlaySound = false;
            CaptureSettings.DelaySeconds = 0;

            // One remembered region is supplied so the interval capture never shows the selector.
            var primary = Capture.FrozenDesktop.EnumerateMonitors().First(m => m.Primary).Bounds;
            // A single pixel at the primary monitor's top-left, recorded against the live monitor
            // layout, which the layout check above requires before the region is reused.
            RegionMemory.Remember(new Native.Win32.RECT(primary.Left, primary.Top,
                primary.Left + 1, primary.Top + 1), Capture.FrozenDesktop.EnumerateMonitors());

            tray = new TrayHost();
            var capture = new CaptureController(tray, null);
            uint clipboard = GetClipboardSequenceNumber();
            Expect(capture.StartInterval(1, 3), "Interval capture did not start.");
            // Polls every 50 ms for at most 80 rounds, about 4 seconds, ending early once the run
            // reports it has stopped.
            for (int i = 0; i < 80 && capture.IntervalRunning; i++) await Task.Delay(50);
            // Give the saved files and the library time to catch up before counting.
            await Task.Delay(1500);
            int files = Directory.GetFiles(output).Length;
            report.Add($"interval: taken={capture.IntervalTaken} files={files} album={CaptureLibrary.Count} clipboard_changed={GetClipboardSequenceNumber() != clipboard}");
            // Frames taken, files saved and library entries must all equal the requested count of
            // 3.
            Expect(!capture.IntervalRunning && capture.IntervalTaken == 3 && files == 3 && CaptureLibrary.Count == 3,
                "Interval capture did not take exactly its count.");
            // Interval captures leave the clipboard alone.
            Expect(GetClipboardSequenceNumber() == clipboard, "Interval capture wrote to the clipboard.");

            // Stop: an unlimited run stops on request and takes nothing more.
            Expect(capture.StartInterval(1, 0), "Unlimited interval capture did not start.");
            await Task.Delay(300);
            capture.StopInterval();
            int stoppedAt = Directory.GetFiles(output).Length;
            await Task.Delay(2500);
            // With three earlier files, stoppedAt must be 4: one capture in the 300 ms before
            // StopInterval, and none in the 2.5 seconds after.
            Expect(Directory.GetFiles(output).Length == stoppedAt && stoppedAt == 4,
                "Captures kept coming after interval capture stopped.");
            report.Add("interval takes exactly its count, stops cleanly, leaves the clipboard alone PASS");
            code = 0;
        }
        catch (Exception error)
        {
            report.Add(error.ToString());
        }
        finally
        {
            // Runs on success and failure alike; code is 0 only when the try block reached its
            // end.
            File.WriteAllLines(Path.Combine(folder, "regions-report.txt"), report);
            tray?.Dispose();
            CaptureLibrary.Close();
            App.Instance.Shutdown(code);
        }
    }
}
