using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Services;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace ZalvoDor.Shell;

/// <summary>A self-test for the Print Screen key option. It covers the saved switch, the routing of each
/// press to its own shortcut and the keyboard hook. It also covers the one-time restore of the first
/// version's registry change. Everything runs against scratch settings and a throwaway registry key.</summary>
internal static class SelfTestPrintScreenKey
{
    /// <summary>A throwaway key, never the real one: creating throwaway artifacts is how these self-tests
    /// work, and editing the user's keyboard setting is not.</summary>
    const string ScratchKey = @"Software\ZalvoDor\SelfTest\Keyboard";

    /// <summary>
    /// Returns false unless the arguments are exactly the flag and a folder. Otherwise it runs
    /// every check, writes the report, shuts the application down with the result as exit code, and
    /// returns true.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        string? folder;
        if (args != null && args.Length == 2 && args[0] == "--selftest-print-screen-key")
            folder = args[1];
        else return false;

        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        // Settings go to a scratch folder under the given one, so the saved switch and legacy
        // record below never touch the user's real settings.
        Settings.UseFolder(Path.Combine(folder, "settings"));

        var report = new List<string>();
        // Starts as failure, so any exception thrown by a check leaves exit code 1.
        int exitCode = 1;
        try
        {
            Run(report);
            exitCode = 0;
        }
        catch (Exception ex)
        {
            report.Add(ex.ToString());
        }
        finally
        {
            // Removes the parent of ScratchKey, so the whole throwaway tree goes even after a
            // failure; false means a missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZalvoDor\SelfTest", false);
        }
        // Written after cleanup and on both outcomes; on failure the report holds the passes
        // reached so far, then the exception text.
        File.WriteAllLines(Path.Combine(folder, "print-screen-key-report.txt"), report);
        Application.Current.Shutdown(exitCode);
        return true;
    }

    static void Run(List<string> report)
    {
        // Win32 hotkey modifiers and the Print Screen virtual key.
        const uint Alt = 0x1, Control = 0x2, Shift = 0x4, Win = 0x8, NoRepeat = 0x4000, PrintScreen = 0x2C;

        // The switch and its saved choice.
        Check(!PrintScreenKey.Enabled, "The switch must start off.");
        // The first check needs a settings folder with no saved switch. The legacy checks below
        // leave it on, so rerunning on the same folder fails here.
        PrintScreenKey.Enabled = true;
        Check(PrintScreenKey.Enabled && Settings.Get("PrintScreenKeyHook") == "1",
            "Turning it on must be saved.");
        PrintScreenKey.Enabled = false;
        Check(!PrintScreenKey.Enabled, "Turning it off must be saved.");
        report.Add("the switch is a plain saved setting: PASS");

        // Routing: Print Screen must run exactly the capture each shortcut names, modifiers and all;
        // every other combination must pass through to Windows.
        var shortcuts = new Dictionary<ShortcutAction, Shortcut>
        {
            [ShortcutAction.LastMode] = new(NoRepeat, PrintScreen, "Print Screen"),
            [ShortcutAction.Window] = new(Alt, PrintScreen, "Alt+Print Screen"),
            [ShortcutAction.Video] = new(Control | Shift, PrintScreen, "Ctrl+Shift+Print Screen"),
            [ShortcutAction.Monitor] = new(Control, 0x4D, "Ctrl+M"),
        };
        // The LastMode shortcut carries NoRepeat, yet a plain press with modifiers 0 must match
        // it, so matching ignores the NoRepeat flag.
        Check(PrintScreenHook.Matches(shortcuts, 0, out var matched) && matched == ShortcutAction.LastMode,
            "Plain Print Screen must run its capture.");
        Check(PrintScreenHook.Matches(shortcuts, Alt, out matched) && matched == ShortcutAction.Window,
            "Alt+Print Screen must run Window.");
        Check(PrintScreenHook.Matches(shortcuts, Control | Shift, out matched) && matched == ShortcutAction.Video,
            "Ctrl+Shift+Print Screen must run Video.");
        Check(!PrintScreenHook.Matches(shortcuts, Win, out _),
            "Win+Print Screen has no ZalvoDor shortcut and must pass to Windows.");
        // Ctrl matches the modifiers of the Monitor shortcut, but its key is 0x4D, so the key must
        // be compared as well.
        Check(!PrintScreenHook.Matches(shortcuts, Control, out _),
            "A shortcut on another key must never match Print Screen.");
        report.Add("each Print Screen press runs its own shortcut, and the rest pass to Windows: PASS");

        // The keyboard hook end to end: a taken press, its repeat and its release are all swallowed,
        // and a mask key is sent only after Alt or Windows. A press with no shortcut passes through
        // untouched, and a lone key-up is still served.
        const int KeyDown = 0x0100, KeyUp = 0x0101, SysKeyDown = 0x0104, SysKeyUp = 0x0105;
        (uint modifiers, int keyDown, int keyUp, int masks)[] cases =
        {
            (Alt, SysKeyDown, SysKeyUp, 1),
            (Win, KeyDown, KeyUp, 1),
            (Control | Shift, KeyDown, KeyUp, 0),
            (0, KeyDown, KeyUp, 0),
        };
        // With Alt held, Windows reports the key as WM_SYSKEYDOWN/WM_SYSKEYUP, hence the Sys
        // messages in the Alt case.
        foreach (var (modifiers, keyDown, keyUp, masks) in cases)
        {
            int sent = 0;
            var hook = new PrintScreenHook(_ => true, () => sent++, false);
            // The second key-down stands for auto-repeat. All three messages must return true,
            // meaning swallowed.
            Check(hook.Handle(keyDown, PrintScreen, modifiers) &&
                  hook.Handle(keyDown, PrintScreen, modifiers) &&
                  hook.Handle(keyUp, PrintScreen, modifiers),
                "A taken press, its repeat and its release must all be swallowed.");
            // Exactly one mask key per press sequence, not one per repeat or per message.
            Check(sent == masks, $"Modifiers 0x{modifiers:X} sent {sent} mask keys, expected {masks}.");
        }
        int passedMasks = 0;
        // A predicate returning false means no shortcut; every message must return false and no
        // mask may be sent.
        var passed = new PrintScreenHook(_ => false, () => passedMasks++, false);
        Check(!passed.Handle(SysKeyDown, PrintScreen, Alt) &&
              !passed.Handle(SysKeyUp, PrintScreen, Alt) &&
              passedMasks == 0,
            "A press with no ZalvoDor shortcut must pass to Windows untouched.");
        int keyUpMasks = 0;
        var keyUpOnly = new PrintScreenHook(_ => true, () => keyUpMasks++, false);
        // A key-up with no key-down before it must still count as a taken press and send its one
        // mask.
        Check(keyUpOnly.Handle(SysKeyUp, PrintScreen, Alt) && keyUpMasks == 1,
            "A keyboard that sends only the key-up must still be served and masked.");
        report.Add("Alt and Windows are masked after a taken press, and nothing else is: PASS");

        // The thread: the hook must install on its own thread and come off when disposed.
        using (var hook = new PrintScreenHook(_ => false))
        {
            Check(hook.Installed, "The keyboard hook must install.");
            var thread = hook.HookThread;
            Check(thread != null && thread.IsAlive && thread != Thread.CurrentThread,
                "The keyboard hook must run on its own thread, not the UI thread.");
            // Disposed here and again by the using block, so Dispose must tolerate a second call.
            // HookThread must stay readable afterwards.
            hook.Dispose();
            Check(!hook.HookThread!.IsAlive && !hook.Installed, "Disposing the hook must take it off and end its thread.");
        }
        report.Add("the keyboard hook installs on its own thread and comes off: PASS");

        // Backward compatibility with the first version of this feature, which wrote the key itself.
        // PrintScreenKey.RestoreLegacy runs against a throwaway key standing in for the real one. The
        // record must be consumed, so this cannot run again and clobber what happens after it.
        SetValue(0);
        // With no record saved, the value and the switch must be left exactly as they are.
        PrintScreenKey.RestoreLegacy(ScratchKey);
        Check(Value() == 0 && !PrintScreenKey.Enabled,
            "With nothing recorded, the key must stay as it is.");
        Settings.SetRequired("PrintScreenKeyPrevious", "1");
        PrintScreenKey.RestoreLegacy(ScratchKey);
        Check(Value() == 1 && Settings.Get("PrintScreenKeyPrevious") is null
            && PrintScreenKey.Enabled,
            "The recorded value must go back, the record must go, and the switch must stay on.");
        SetValue(0);
        // Any record that does not parse as an integer deletes the value instead of writing it
        // back.
        Settings.SetRequired("PrintScreenKeyPrevious", "");
        PrintScreenKey.RestoreLegacy(ScratchKey);
        Check(Value() is null, "A value that did not exist must be removed again.");
        // A choice made since (in Settings) must never be overwritten.
        SetValue(5);
        Settings.SetRequired("PrintScreenKeyPrevious", "1");
        PrintScreenKey.RestoreLegacy(ScratchKey);
        Check(Value() == 5 && Settings.Get("PrintScreenKeyPrevious") is null,
            "A choice made since in Settings must stay.");
        report.Add("the first version's registry change is put back once, never over a newer choice: PASS");

        static void SetValue(int value)
        {
            using var key = Registry.CurrentUser.CreateSubKey(ScratchKey, true)!;
            key.SetValue("PrintScreenKeyForSnippingEnabled", value, RegistryValueKind.DWord);
        }
        static int? Value()
        {
            using var key = Registry.CurrentUser.OpenSubKey(ScratchKey);
            // Only a DWord reads back as int; a missing key, a missing value or another kind gives
            // null.
            return key?.GetValue("PrintScreenKeyForSnippingEnabled") is int v ? v : null;
        }
    }

    static void Check(bool condition, string message)
    {
        // Throws, so the first failed check ends Run and no later PASS line is written.
        if (!condition) throw new InvalidOperationException(message);
    }
}

/// <summary>The Print Screen key switch: a low-level keyboard hook (plus the helper program) takes the key
/// for ZalvoDor's shortcuts. The first version wrote Windows' own keyboard value instead; that is undone once.</summary>
internal static class PrintScreenKey
{
    private const string Setting = "PrintScreenKeyHook";
    private const string PreviousSetting = "PrintScreenKeyPrevious";
    private const string SnippingValue = "PrintScreenKeyForSnippingEnabled";

    /// <summary>The saved switch, off by default. Saving may throw an access or IO error.</summary>
    public static bool Enabled
    {
        // A missing value or anything other than "1" reads as off.
        get => Settings.Get(Setting) == "1";
        set => Settings.SetRequired(Setting, value ? "1" : "0");
    }

    /// <summary>Puts back the keyboard value the first version changed, unless the user changed it since,
    /// and turns the switch on in its place. The record is consumed either way.</summary>
    public static void RestoreLegacy(string subKey = @"Control Panel\Keyboard")
    {
        string? previous = Settings.Get(PreviousSetting);
        // No record means the first version never changed the key; neither the key nor the switch
        // is touched.
        if (previous is null) return;
        // Opened writable. If the key is missing, nothing is restored, but the record is still
        // cleared and the switch turned on.
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(subKey, true))
        {
            // Only a DWord of exactly 0 is replaced. Any other value counts as a choice made since
            // and is kept.
            if (key?.GetValue(SnippingValue) is int current && current == 0)
            {
                if (int.TryParse(previous, out int value)) key.SetValue(SnippingValue, value, RegistryValueKind.DWord);
                else key.DeleteValue(SnippingValue, false);
            }
        }
        // Cleared before Enabled is saved. If this save throws, the record survives and the whole
        // restore runs again next time.
        Settings.SetRequired(PreviousSetting, null);
        Enabled = true;
    }
}
