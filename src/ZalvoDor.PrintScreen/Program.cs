/*
 * Runs as a helper process that installs a global low-level keyboard hook. It swallows Print
 * Screen when the held modifiers exactly match one of the sets given on the command line, and
 * posts each match to the owner's window. Main checks that the window belongs to the owner
 * process, opens the stop event and the owner process, installs the hook, posts -1, then pumps
 * messages until either handle is signaled. OnKey and Take share the window, the message id, the
 * modifier sets and the per-press decision through static fields.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalvoDor.PrintScreen;

/// <summary>Started by ZalvoDor as "&lt;pid&gt; &lt;window&gt; &lt;modifiers,...&gt; &lt;stop event&gt;". Takes Print Screen
/// with one of the listed modifier sets and posts "ZalvoDor.PrintScreenPressed" to the window (the modifiers, and the
/// front window), after posting -1 once it listens. It quits when the event is set or its owner dies.</summary>
internal static class Program
{
    /// <summary>The same numbers as ZalvoDor's PrintScreenHelper.Exit.</summary>
    private const int Stopped = 0, BadArguments = 1, WindowNotOurs = 2, NoStopEvent = 3, NoHook = 4, OwnerGone = 5;
    private const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    private const uint VK_SNAPSHOT = 0x2C, MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;
    private const uint SYNCHRONIZE = 0x00100000, QS_ALLINPUT = 0x04FF, WAIT_OBJECT_0 = 0, PM_REMOVE = 1;
    private const ushort VK_MASK = 0xE8;

    private static nint _window, _hook;
    private static uint _message;
    private static HashSet<uint> _modifiers = [];
    /// <summary>
    /// Decision for the press in progress: null before its first key-down, then true to swallow, or
    /// false to pass, its repeats and its release.
    /// </summary>
    private static bool? _taken;
    /// <summary>
    /// Kept in a static field so the delegate passed to SetWindowsHookEx is not collected while the
    /// hook can still call it.
    /// </summary>
    private static HookProc? _proc;

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length != 4 || !int.TryParse(args[0], out int owner) || !long.TryParse(args[1], out long window))
            return BadArguments;
        _window = (nint)window;
        GetWindowThreadProcessId(_window, out uint windowProcess);
        // GetWindowThreadProcessId leaves 0 for a window that does not exist, so both a dead
        // window and a foreign window fail here.
        if (windowProcess == 0 || windowProcess != (uint)owner) return WindowNotOurs;
        // Each entry is one exact modifier combination; for example, "0,6" takes both plain Print
        // Screen and Ctrl+Shift+Print Screen. Empty entries are skipped.
        foreach (string part in args[2].Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!uint.TryParse(part, out uint modifiers)) return BadArguments;
            _modifiers.Add(modifiers);
        }

        nint stop = OpenEvent(SYNCHRONIZE, false, args[3]);
        if (stop == 0) return NoStopEvent;
        nint ownerProcess = OpenProcess(SYNCHRONIZE, false, (uint)owner);
        if (ownerProcess == 0) return OwnerGone;

        // A registered message gets the same id in every process that registers the same name, so
        // the owner can recognize the posts.
        _message = RegisterWindowMessage("ZalvoDor.PrintScreenPressed");
        _proc = OnKey;
        // Thread 0 with this module makes the hook global; its callbacks arrive on this thread and
        // need the message pump below.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        if (_hook == 0) return NoHook;
        PostMessage(_window, _message, -1, 0);

        nint[] handles = [stop, ownerProcess];
        try
        {
            while (true)
            {
                // Waits with no timeout for the stop event (index 0), the owner's exit (index 1)
                // or any input to this thread's queue.
                uint wait = MsgWaitForMultipleObjects((uint)handles.Length, handles, false, uint.MaxValue, QS_ALLINPUT);
                if (wait == WAIT_OBJECT_0) return Stopped;
                if (wait == WAIT_OBJECT_0 + 1) return OwnerGone;
                while (PeekMessage(out MSG msg, 0, 0, 0, PM_REMOVE))
                {
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                }
            }
        }
        finally { UnhookWindowsHookEx(_hook); }
    }

    /// <summary>Takes a press with a listed modifier set, its repeats and its release; everything else passes.</summary>
    private static nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && Marshal.ReadInt32(lParam) == VK_SNAPSHOT)
        {
            int message = (int)wParam;
            if (message is WM_KEYDOWN or WM_SYSKEYDOWN)
            {
                // Only the first key-down decides; auto-repeat key-downs reuse that answer, so one
                // press posts once.
                _taken ??= Take();
                if (_taken.Value) return 1;
            }
            else if (message is WM_KEYUP or WM_SYSKEYUP)
            {
                // A release with no decision on record, because its key-down was not seen, decides
                // now and also posts on a match. Clearing the decision lets the next press decide
                // afresh.
                bool taken = _taken ?? Take();
                _taken = null;
                if (taken) return 1;
            }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private static bool Take()
    {
        uint modifiers = 0;
        if (Down(0x12)) modifiers |= MOD_ALT;
        if (Down(0x11)) modifiers |= MOD_CONTROL;
        if (Down(0x10)) modifiers |= MOD_SHIFT;
        if (Down(0x5B) || Down(0x5C)) modifiers |= MOD_WIN;
        // The modifiers must match a listed set exactly. With only 6 listed, Ctrl+Shift gives 2|4
        // = 6 and is taken, while Ctrl alone gives 2 and passes through.
        if (!_modifiers.Contains(modifiers)) return false;
        PostMessage(_window, _message, (nint)modifiers, GetForegroundWindow());
        // With Alt or Win held, a press and a release (dwFlags 2) of VK_MASK are injected, so the
        // modifier's own release follows another key instead of coming alone.
        if ((modifiers & (MOD_ALT | MOD_WIN)) != 0)
        {
            INPUT[] mask =
            [
                new() { type = 1, ki = new() { wVk = VK_MASK } },
                new() { type = 1, ki = new() { wVk = VK_MASK, dwFlags = 2 } },
            ];
            SendInput((uint)mask.Length, mask, Marshal.SizeOf<INPUT>());
        }
        return true;
    }

    private static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    /// <summary>
    /// Fixed offsets put the keyboard data at byte 8, and Marshal.SizeOf gives 40 as the entry size
    /// that SendInput is told.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct INPUT { [FieldOffset(0)] public uint type; [FieldOffset(8)] public KEYBDINPUT ki; }

    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint OpenEvent(uint access, bool inherit, string name);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll")] private static extern uint MsgWaitForMultipleObjects(uint count, nint[] handles, bool all, uint milliseconds, uint mask);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref MSG msg);
}
