using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using ZalvoDor.Capture;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Checks the Print Screen helper from the app itself: the carried copy has the UI Access manifest, one Print Screen
/// press reaches the app once through the helper as the Print Screen shortcut, the helper quits when the app stops
/// it or dies, and a helper handed a window that is not its own program's refuses.
/// </summary>
internal static class SelfTestPrintScreenHelper
{
    /// <summary>
    /// Win32 virtual-key code for the Print Screen key.
    /// </summary>
    private const ushort VkSnapshot = 0x2C;

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    /// <summary>
    /// When the switch is on, runs the check and quits, and reports that the switch is on.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        // The child form is started by the check below with a data folder and the helper path. It
        // only registers shortcuts and returns true, so this copy keeps running until the parent
        // kills it.
        if (args is ["--selftest-print-screen-helper-child", var data, var helper])
        {
            Settings.UseFolder(Path.Combine(Path.GetFullPath(data), "settings"));
            App.InitializeKit();
            PrintScreenHelper.PathOverride = Path.GetFullPath(helper);
            PrintScreenKey.Enabled = true;
            new TrayHost().RegisterShortcuts();
            return true;
        }

        // Exactly three arguments are required. Anything else falls through to the other startup
        // paths.
        if (args is not ["--selftest-print-screen-helper", var folder, var path])
        {
            return false;
        }

        // RunAsync reports every outcome itself and shuts the app down, so its task is not
        // awaited.
        _ = RunAsync(Path.GetFullPath(folder), Path.GetFullPath(path));
        return true;
    }

    /// <summary>
    /// The entire check, shut down afterwards with the report in sight.
    /// </summary>
    private static async Task RunAsync(string folder, string helper)
    {
        // The exit code stays 1 unless every check passes and the end of the try block is reached.
        var code = 1;
        var report = new List<string>();
        try
        {
            // A fresh folder means the report and the extracted copy can only come from this run.
            if (Directory.Exists(folder))
            {
                throw new InvalidOperationException("Use a new helper test folder.");
            }

            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            App.InitializeKit();

            // The extracted copy carries the UI Access manifest.
            var carried = Path.Combine(folder, "extracted", "ZalvoDor.PrintScreen.exe");
            PrintScreenHelper.Install(carried, false);
            // This reads the binary as text and looks for the manifest attribute with an ordinal
            // substring match.
            var manifested = File.ReadAllText(carried).Contains("uiAccess=\"true\"", StringComparison.Ordinal);
            report.Add($"Carried helper: {new FileInfo(carried).Length} bytes, UI Access manifest={manifested}");
            Check(manifested, "ZalvoDor.exe must carry the UI Access build of the helper.");

            // From here on, the helper given on the command line runs, not the extracted copy.
            PrintScreenHelper.PathOverride = helper;
            PrintScreenKey.Enabled = true;
            var captures = new List<ShortcutAction?>();
            var tray = new TrayHost();
            var released = false;
            try
            {
                tray.CaptureRequested += (action, _, _) => captures.Add(action);
                tray.RegisterShortcuts();
                // The helper gets up to 50 × 100 ms = 5 s to report in.
                for (var i = 0; i < 50 && !tray.HelperListening; i++)
                {
                    await Task.Delay(100);
                }

                report.Add($"Helper listening: {tray.HelperListening}");
                Check(tray.HelperListening, "The helper must start and report in while the switch is on.");
                var running = Running(helper);
                // Running matches by full path, so same-named processes from elsewhere are not
                // counted.
                Check(running.Count == 1, $"Exactly one helper must run, found {running.Count}.");

                Press(VkSnapshot);
                // The first capture gets up to 30 × 100 ms = 3 s to arrive.
                for (var i = 0; i < 30 && captures.Count == 0; i++)
                {
                    await Task.Delay(100);
                }

                // A short wait lets a second delivery arrive and fail the count below.
                await Task.Delay(300);
                report.Add($"Print Screen press: captures={captures.Count} through helper={tray.HelperPresses} action={captures.FirstOrDefault()}");
                // All three conditions must hold: one capture only, counted as a helper press, and
                // delivered as the LastMode shortcut.
                Check(captures.Count == 1 && tray.HelperPresses == 1 && captures[0] == ShortcutAction.LastMode,
                    "One Print Screen press must reach ZalvoDor once, through the helper, as the Print Screen shortcut.");

                // Disposing the tray is what stops the helper. The released flag keeps the finally
                // block from disposing it twice.
                tray.Dispose();
                released = true;
                // Indexing is sound because the count was checked to be exactly 1 above.
                var helperQuit = running[0].WaitForExit(3000);
                report.Add($"Helper quit when the tray let it go: {helperQuit}");
                Check(helperQuit, "The helper must quit when ZalvoDor stops it.");
            }
            finally
            {
                // The tray is only still held here if a check threw before it was released.
                if (!released)
                {
                    tray.Dispose();
                }

                // Once Dispose has stopped it, this finds nothing, unless this check is what is leaking one.
                foreach (var strayed in Running(helper))
                {
                    try
                    {
                        // A helper can exit between the lookup and Kill. The exception that
                        // follows is ignored.
                        strayed.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // A second copy of the app, from the same binary, starting its own helper.
            var exe = Process.GetCurrentProcess().MainModule!.FileName;
            // The child gets its own data folder, so its settings stay apart from this run's.
            var start = new ProcessStartInfo(exe,
                $"--selftest-print-screen-helper-child \"{Path.Combine(folder, "child")}\" \"{helper}\"")
            {
                UseShellExecute = false,
            };
            using (var child = Process.Start(start)!)
            {
                var owner = new List<Process>();
                // The earlier helper is gone by now, so any helper found here belongs to the
                // child. The wait is up to 80 × 100 ms = 8 s.
                for (var i = 0; i < 80 && owner.Count == 0; i++)
                {
                    await Task.Delay(100);
                    owner = Running(helper);
                }

                Check(owner.Count == 1, "The second ZalvoDor must start its own helper.");
                // Killing the child gives it no chance to stop its helper. The helper has to
                // notice on its own that its owner is gone.
                child.Kill();
                var ownerQuit = owner[0].WaitForExit(3000);
                report.Add($"Helper quit after ZalvoDor was killed: {ownerQuit}");
                Check(ownerQuit, "The helper must quit when ZalvoDor exits without stopping it.");
            }

            // A helper handed a window that is not its own program's must refuse. A real window that is someone
            // else's is the case.
            var someoneElse = Process.GetProcessesByName("explorer").FirstOrDefault();
            // Without an explorer process this check is skipped, and the run can still pass.
            if (someoneElse is not null)
            {
                // The event stays open for the whole check, so the name passed as the last
                // argument exists while the helper runs.
                using var hold = new EventWaitHandle(false, EventResetMode.ManualReset, $@"Local\ZalvoDor.PrintScreen.SelfTest.{Environment.ProcessId}");
                using var host = new TrayHost();
                // The arguments name explorer's process id but pass this process's own tray
                // window, so the window does not belong to the named process.
                var refused = Process.Start(new ProcessStartInfo(helper,
                    $@"{someoneElse.Id} {host.Handle.ToInt64()} 0 Local\ZalvoDor.PrintScreen.SelfTest.{Environment.ProcessId}")
                {
                    UseShellExecute = false,
                })!;
                try
                {
                    var quit = refused.WaitForExit(3000);
                    // ExitCode throws for a process that has not exited, so it is only read once
                    // the process has quit.
                    report.Add($"Window of another process: exited={quit} code={(quit ? refused.ExitCode : -1)}");
                    Check(quit && refused.ExitCode == (int)PrintScreenHelper.Exit.WindowNotOurs,
                        "The helper must refuse a window that is not the named process's.");
                }
                finally
                {
                    refused?.Dispose();
                }
            }

            code = 0;
        }
        catch (Exception exception)
        {
            report.Add(exception.ToString());
        }
        finally
        {
            // The static switches are reset whether the run passed or failed.
            PrintScreenHelper.PathOverride = null;
            PrintScreenKey.Enabled = false;
            // This makes sure the report can be written wherever the run stopped. If the folder
            // already existed, the report goes into it.
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "print-screen-helper-report.txt"), report);
            Application.Current.Shutdown(code);
        }
    }

    /// <summary>
    /// Every copy of the helper running under the path, by name, then by path, since the name is all a copy of
    /// some other program could share.
    /// </summary>
    private static List<Process> Running(string helper) =>
        Process.GetProcessesByName(Path.GetFileNameWithoutExtension(helper))
            .Where(process =>
            {
                // MainModule throws for a process that has exited or cannot be opened. Such a
                // process counts as no match.
                try
                {
                    return string.Equals(process.MainModule?.FileName, helper, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            })
            .ToList();

    /// <summary>
    /// Presses a key with synthesized input.
    /// </summary>
    private static void Press(ushort key)
    {
        // One key-down and one key-up go out in a single SendInput call.
        INPUT[] inputs =
        [
            new INPUT { type = Native.Win32.INPUT_KEYBOARD, ki = new KEYBDINPUT { wVk = key } },
            new INPUT { type = Native.Win32.INPUT_KEYBOARD, ki = new KEYBDINPUT { wVk = key, dwFlags = Native.Win32.KEYEVENTF_KEYUP } },
        ];
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>
    /// Fails the check with the reason.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        // Throwing stops the run at the first failure, and the message lands in the report.
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// The offsets and size follow the 64-bit INPUT layout: the union sits at offset 8 and the
    /// whole struct is 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct INPUT
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public KEYBDINPUT ki;
    }

    /// <summary>
    /// wScan, time and dwExtraInfo are left at zero. A zero time lets the system stamp the event.
    /// </summary>
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }
}
