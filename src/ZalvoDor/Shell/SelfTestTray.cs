/*
 * Runs two tray checks from a fresh folder, writes what it saw to tray-report.txt, and exits with
 * 0 only if both pass. The first check sends the tray's callback message with WM_LBUTTONUP and
 * counts the open and capture events it raises. The second check registers Alt+Print Screen to a
 * hidden window so the tray cannot take it in the usual way. It then turns on the Print Screen
 * switch and expects the Window shortcut to show "Alt+PrtScn" and not be marked failed.
 * PrintScreenKey.Enabled is shared static state and is switched back off afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Interop;
using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// The tray icon: a left click opens the window, and a shortcut the Print
/// Screen hook serves is not reported as lost.
/// </summary>
internal static class SelfTestTray
{
    /// <summary>
    /// Used to deliver the tray callback message straight to the tray's window, the way the shell
    /// would after a click.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-tray") return false;
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var code = 1;
        var report = new List<string>();
        try
        {
            // A new folder means the settings folder starts empty.
            if (Directory.Exists(folder))
                throw new InvalidOperationException("Use a new tray test folder.");
            Directory.CreateDirectory(folder);

            Settings.UseFolder(Path.Combine(folder, "settings"));
            App.InitializeKit();
            using (var tray = new TrayHost())
            {
                // A left click is WM_LBUTTONUP: wait for the dispatcher rather
                // than reading the result at once.
                var opened = 0;
                // If the click also counted as a capture, this counter would catch it.
                var captures = 0;
                tray.OpenEditorRequested += () => opened++;
                tray.CaptureRequested += (_, _, _) => captures++;
                SendMessage(tray.Handle, TrayHost.CallbackMessage,
                    IntPtr.Zero, new(Win32.WM_LBUTTONUP));
                // The 600 ms pause lets the work the message queues on the dispatcher run before
                // the counters are read.
                await Task.Delay(600);
                report.Add($"Left click: opened={opened} captures={captures}");
                if (opened != 1 || captures != 0)
                    throw new InvalidOperationException(
                        "A left click on the tray icon must open the window and start no capture.");
            }

            // Now take Alt+Print Screen away and turn the Print Screen switch on.
            var blocker = new HwndSource(new HwndSourceParameters("ZalvoDorTrayTestBlocker")
            {
                WindowStyle = unchecked((int)Win32.WS_POPUP), Width = 0, Height = 0
            });
            try
            {
                // The call returns false when another process already holds the combination; the
                // test goes on either way, since in both cases the tray cannot register it itself.
                var held = Win32.RegisterHotKey(
                    blocker.Handle, 1, Win32.MOD_ALT | Win32.MOD_NOREPEAT, Win32.VK_SNAPSHOT);
                report.Add(held
                    ? "Alt+Print Screen held by the test"
                    : "Alt+Print Screen already held elsewhere");

                // The switch is set before this TrayHost is created and registers its shortcuts,
                // so registration sees it on.
                PrintScreenKey.Enabled = true;
                using (var tray = new TrayHost())
                {
                    tray.RegisterShortcuts();
                    var hint = tray.TestGesture(ShortcutAction.Window);
                    report.Add($"Window hint with the switch on: \"{hint}\" failed={tray.IsFailed(ShortcutAction.Window)}");
                    // The hook really serves the gesture, so there is nothing lost.
                    if (tray.IsFailed(ShortcutAction.Window))
                        throw new InvalidOperationException(
                            "The hook serves Alt+Print Screen, so it is not a lost shortcut.");
                    // The exact hint text is compared, not just a non-empty string.
                    if (hint != "Alt+PrtScn")
                        throw new InvalidOperationException(
                            "The tray menu lost the Print Screen hint for a shortcut the hook serves.");
                }
            }
            finally
            {
                // Runs even when a check throws, so the hotkey and the hidden window are released
                // and the static switch is off for anything that follows.
                Win32.UnregisterHotKey(blocker.Handle, 1);
                blocker.Dispose();
                PrintScreenKey.Enabled = false;
            }
            code = 0;
        }
        catch (Exception ex)
        {
            report.Add(ex.ToString());
        }
        finally
        {
            // A no-op if the folder already exists; it makes sure the report can always be
            // written.
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "tray-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }
}
