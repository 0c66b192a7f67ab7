using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using TorriTor.Shell;
using ZalvoDor.Capture;
using ZalvoDor.Controls;
using ZalvoDor.Native;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

// Hidden window that owns the notification-area icon and the global hotkeys
// the application uses.
internal sealed class TrayHost : IDisposable
{
    /// <summary>
    /// In the WM_APP range, so it cannot collide with a system message.
    /// </summary>
    internal const int CallbackMessage = 0x8001;
    private const uint IconId = 1;
    private const int NIN_BALLOONUSERCLICK = 1029;
    private const int WM_LBUTTONUP = 0x0202;
    private const uint VK_SNAPSHOT = 0x2C;

    private readonly HwndSource _source;
    private readonly Dictionary<int, ShortcutAction> _hotkeyIds = [];
    private readonly Dictionary<ShortcutAction, Shortcut> _active = [];
    private readonly List<string> _failed = [];
    private readonly HashSet<ShortcutAction> _failedActions = [];
    private readonly uint _taskbarCreated;
    private readonly Dictionary<ShortcutAction, Shortcut> _printScreen = [];
    private readonly nint _icon;
    private readonly bool _ownsIcon;
    private volatile IReadOnlyDictionary<ShortcutAction, Shortcut> _hookShortcuts =
        new Dictionary<ShortcutAction, Shortcut>();
    private PrintScreenHook? _printScreenHook;
    private bool _iconAdded;
    private bool _suspended;
    private readonly uint _helperMessage;
    private EventWaitHandle? _helperStop;
    private int _helperRuns;
    private bool _helperListening;
    private string _helperModifiers = "";
    private bool _recording;
    private Action? _balloonAction;

    // Shortcuts carry their action; tray-menu captures carry a forced mode.
    public event Action<ShortcutAction?, CaptureMode?, nint>? CaptureRequested;
    public event Action? SaveLastRequested;
    public event Action? OpenEditorRequested;
    public event Action? PrintLastRequested;
    public event Action? RecordRequested;
    public event Action? PauseRecordingRequested;
    public event Action? DiscardRecordingRequested;
    public Func<bool>? RecordingPaused { get; set; }
    public event Action? BalloonClicked;
    public Func<bool>? HasLastCapture { get; set; }

    // Menu entries for region recipes, supplied by the caller so Shell need not
    // know the recipe format. The argument looks up an action's gesture text.
    public Func<Func<ShortcutAction, string>, IEnumerable<object>>? RegionItems { get; set; }

    // Combos ZalvoDor could not take.
    public IReadOnlyList<string> FailedShortcuts => _failed;
    public bool IsFailed(ShortcutAction action) => _failedActions.Contains(action);

    private static string Loc(string key) => LocaleManager.Loc(key);

    public nint Handle => _source.Handle;

    internal bool HelperListening => _helperListening;

    internal int HelperPresses { get; private set; }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Hotkey ids not found in _hotkeyIds are left to the default window procedure.
        if (msg == Win32.WM_HOTKEY && _hotkeyIds.TryGetValue(wParam.ToInt32(), out var action))
        {
            // RegisterHotKey does not pass over which application was active.
            var target = Win32.GetForegroundWindow();
            CaptureRequested?.Invoke(action, null, target);
            handled = true;
        }
        else if (msg == CallbackMessage)
        {
            // The notification event sits in the low word of lParam; the mask drops anything in
            // the high word.
            var kind = lParam.ToInt32() & 0xffff;
            if (kind == WM_LBUTTONUP)
                // A left click stops a recording in progress; otherwise it
                // opens the editor.
                if (_recording) RecordRequested?.Invoke();
                else OpenEditorRequested?.Invoke();
            else if (kind == Win32.WM_RBUTTONUP || kind == Win32.WM_CONTEXTMENU)
                // Right-click normally arrives as WM_CONTEXTMENU; the mouse-button
                // message is kept as a fallback.
                ShowMenu();
            else if (kind == NIN_BALLOONUSERCLICK)
            {
                if (_balloonAction != null) _balloonAction();
                else BalloonClicked?.Invoke();
            }

            handled = true;
        }
        else if (_helperMessage != 0 && msg == (int)_helperMessage)
        {
            var v = wParam.ToInt64();
            // -1 is the helper's handshake. It only counts while a stop event exists, so a helper
            // that was just told to stop cannot mark itself listening.
            if (v == -1) _helperListening = _helperStop != null;
            else if (_helperStop != null && v is >= 0 and <= 15
                     && PrintScreenHook.Matches(_hookShortcuts, (uint)v, out var helperAction))
            {
                HelperPresses++;
                // The helper sends the foreground window in lParam, so it becomes the capture
                // target.
                CaptureRequested?.Invoke(helperAction, null, lParam);
            }
            handled = true;
        }
        else if (_taskbarCreated != 0 && msg == (int)_taskbarCreated)
        {
            // Explorer restarted and discarded every notification icon it had.
            _iconAdded = false;
            // Not marked handled, so the default window procedure still sees the broadcast.
            AddIcon();
        }
        return nint.Zero;
    }

    public TrayHost()
    {
        var parameters = new HwndSourceParameters("ZalvoDorTrayHost")
        {
            WindowStyle = unchecked((int)Win32.WS_POPUP),
            Width = 0,
            Height = 0
        };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);

        // RegisterWindowMessage returns 0 on failure; WndProc checks for 0 before comparing, so
        // msg 0 is never mistaken for these.
        _taskbarCreated = Win32.RegisterWindowMessage("TaskbarCreated");
        _helperMessage = Win32.RegisterWindowMessage("ZalvoDor.PrintScreenPressed");

        // Load at the tray's own size rather than handing the shell a larger
        // image to scale.
        var small = Win32.GetSystemMetrics(49); // SM_CXSMICON
        _icon = Win32.LoadImage(Win32.GetModuleHandle(null), Win32.IDI_APPLICATION,
            Win32.IMAGE_ICON, small, small, 0);
        // Only the LoadImage result is ours to destroy. The fallback from LoadIcon is a shared
        // system icon and must never reach DestroyIcon.
        _ownsIcon = _icon != nint.Zero;
        if (!_ownsIcon) _icon = Win32.LoadIcon(nint.Zero, Win32.IDI_APPLICATION);
    }

    // Register the icon before the hotkeys, so the startup warning has a
    // balloon to show in.
    public void Start()
    {
        AddIcon();
        RegisterShortcuts();
        WarnIfFailed();
    }

    // Shown when a configured combo could not be taken.
    private void WarnIfFailed()
    {
        if (_failed.Count > 0)
            ShowWarning(Loc("Str_Tray_ShortcutTakenTitle"), string.Format(Loc("Str_Tray_ShortcutTaken"), string.Join(", ", _failed)));
    }

    // Release every combo ZalvoDor holds, so Options can capture a new one or
    // restore a default. Re-registration goes through RegisterShortcuts.
    public void Suspend()
    {
        // Repeated calls are harmless; only the first one releases anything.
        if (_suspended) return;
        _suspended = true;
        // _active is kept, so menu gestures and the tooltip still show the combos while suspended.
        foreach (var id in _hotkeyIds.Keys) Win32.UnregisterHotKey(Handle, id);
        _hotkeyIds.Clear();
        UpdatePrintScreenHook();
    }

    public void Resume()
    {
        if (!_suspended) return;
        _suspended = false;
        RegisterShortcuts();
    }

    // Reissue the tray tooltip, so a language switch updates it.
    public void Relocalize() => UpdateTip();

    // Also used by Options to apply a remap without restarting.
    public void RegisterShortcuts()
    {
        // Every previous id is released first, so a remap never leaves the old combo held
        // alongside the new one.
        foreach (var id in _hotkeyIds.Keys) Win32.UnregisterHotKey(Handle, id);
        _hotkeyIds.Clear();
        _active.Clear();
        _failed.Clear();
        _failedActions.Clear();
        _printScreen.Clear();

        // Leaving every combo registered while capturing blocks the very keystroke
        // that wants to replace it: RegisterHotKey owns the combo system-wide, so
        // no application sees it, the capture box included.
        if (_suspended) { UpdatePrintScreenHook(); UpdateTip(); return; }

        var nextId = 1;
        foreach (ShortcutAction action in Enum.GetValues<ShortcutAction>())
        {
            var text = CaptureSettings.ShortcutText(action);
            if (string.IsNullOrWhiteSpace(text)) continue;
            // Parse failures have no short form, so the raw setting text is listed instead.
            if (!Shortcut.TryParse(text, out var shortcut)) { _failed.Add(text); _failedActions.Add(action); continue; }

            // Recorded regardless of which registration route it ends up on, so
            // deciding whether the hook can host them stays one query at the end.
            if (shortcut.Key == VK_SNAPSHOT) _printScreen[action] = shortcut;
            // An id is used up even when registration fails, so ids need not be contiguous. They
            // restart at 1 on every pass because every earlier id was unregistered above.
            int hotkeyId = nextId++;

            // MOD_NOREPEAT keeps a held key from firing the capture repeatedly.
            if (Win32.RegisterHotKey(Handle, hotkeyId, shortcut.Modifiers | Win32.MOD_NOREPEAT, shortcut.Key))
            {
                _hotkeyIds[hotkeyId] = action;
                _active[action] = shortcut;
            }
            else { _failed.Add(shortcut.Short); _failedActions.Add(action); }
        }

        UpdatePrintScreenHook();
        // Once the hook is installed it serves every PrintScreen combo, so those
        // no longer count as failed even where RegisterHotKey refused them.
        if (_printScreenHook?.Installed == true)
        {
            foreach (var (action, shortcut) in _printScreen)
            {
                // _failed holds short forms, so the matching text is removed along with the
                // action.
                if (_failedActions.Remove(action)) _failed.Remove(shortcut.Short);
                _active[action] = shortcut; // the hook route replaces any failed RegisterHotKey
            }
        }
        UpdateTip();
    }

    // Installs the low-level hook while PrintScreen combos are configured and the
    // key is enabled, removes it otherwise, and keeps the helper in step.
    private void UpdatePrintScreenHook()
    {
        bool want = !_suspended && PrintScreenKey.Enabled && _printScreen.Count > 0;
        // The hook thread reads this snapshot instead of _printScreen, so it never
        // sees the dictionary mid-mutation. The reference is swapped whole.
        _hookShortcuts = new Dictionary<ShortcutAction, Shortcut>(_printScreen);
        var hook = _printScreenHook;
        // A hook that failed to install is dropped, so the next call with want set tries a fresh
        // one.
        if (hook != null && !hook.Installed)
        {
            _printScreenHook.Dispose();
            _printScreenHook = null;
        }
        if (want && _printScreenHook == null)
        {
            var dispatcher = Application.Current.Dispatcher;
            _printScreenHook = new PrintScreenHook(mods =>
            {
                if (!PrintScreenHook.Matches(_hookShortcuts, mods, out var action)) return false;

                // Captured here, on the hook thread, before the dispatcher could focus
                // ZalvoDor.
                var target = Win32.GetForegroundWindow();
                // The hook runs off the UI thread, so the event is marshalled to the dispatcher
                // and subscribers always run on the UI thread.
                dispatcher.BeginInvoke(() => CaptureRequested?.Invoke(action, null, target));
                return true;
            });
        }
        else if (!want && _printScreenHook != null)
        {
            _printScreenHook.Dispose();
            _printScreenHook = null;
        }
        SyncHelper(want);
    }

    // Runs the helper process for the modifier sets bound to PrintScreen,
    // restarting it only when that set changes. If the helper cannot be started,
    // its stop event is released again.
    private void SyncHelper(bool want)
    {
        // Same set in any order gives the same string. For example, Ctrl+PrtSc, Ctrl+Shift+PrtSc
        // and a second Ctrl+PrtSc (MOD_CONTROL 2, MOD_SHIFT 4) give "2,6". MOD_NOREPEAT is
        // stripped so it never changes the string.
        string wanted = want
            ? string.Join(',', _hookShortcuts.Values.Select(s => s.Modifiers & ~Win32.MOD_NOREPEAT).Distinct().OrderBy(m => m))
            : "";
        // Nothing to do when the set is unchanged and either a helper is already running or none
        // is wanted.
        if (wanted == _helperModifiers && (_helperStop != null || wanted.Length == 0)) return;

        StopHelper();
        if (wanted.Length == 0 || !PrintScreenHelper.IsInstalled) return;

        // The name is unique per process and per run, so a newly started helper never opens an
        // earlier run's event, which may already be signalled. Manual reset keeps it signalled
        // once set.
        string name = $@"Local\ZalvoDor.PrintScreen.{Environment.ProcessId}.{++_helperRuns}";
        var stop = new EventWaitHandle(false, EventResetMode.ManualReset, name);
        var helper = PrintScreenHelper.Start(Handle, wanted, name);
        try
        {
            if (helper == null) { stop.Dispose(); return; }
            _helperStop = stop;
            _helperModifiers = wanted;
        }
        finally { helper?.Dispose(); }
        // _helperListening is reported by the helper's handshake message, never
        // assumed here.
    }

    private void StopHelper()
    {
        _helperListening = false;
        _helperModifiers = "";
        if (_helperStop == null) return;
        // Set before Dispose, so the helper sees the signal even after our handle closes.
        _helperStop.Set();
        _helperStop.Dispose();
        _helperStop = null;
    }

    // Lets the tray menu close before the capture starts.
    private void DeferCapture(ShortcutAction? action, CaptureMode? mode)
    {
        // 250 ms gives the tray menu time to close before the capture. Zero means no target window
        // was captured.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            CaptureRequested?.Invoke(action, mode, nint.Zero);
        };
        timer.Start();
    }

    private string Gesture(ShortcutAction action) =>
        _active.TryGetValue(action, out var shortcut) ? shortcut.Short : "";

    internal string TestGesture(ShortcutAction action) => Gesture(action);

    // Builds and opens the tray context menu.
    private void ShowMenu()
    {
        // Anchored at the cursor like any context menu.
        var menu = new ContextMenu();
        CloseToTray.AnchorToPointer(menu);
        var header = Add(Loc("Str_Tray_Open"), "", () => OpenEditorRequested?.Invoke());
        header.FontWeight = FontWeights.SemiBold;

        var printScreen = Add(Loc("Str_Tray_PrintScreenKey"), "", TogglePrintScreenKey);
        printScreen.ToolTip = Loc("Str_CS_PrintScreenKey");
        printScreen.IsCheckable = true;
        printScreen.IsChecked = PrintScreenKey.Enabled;
        menu.Items.Add(new Separator());

        Add(Loc("Str_Mode_Region"), "", () => DeferCapture(null, CaptureMode.Region));
        Add(Loc("Str_Mode_Window"), Gesture(ShortcutAction.Window), () => DeferCapture(null, CaptureMode.Window));
        Add(Loc("Str_Mode_Monitor"), Gesture(ShortcutAction.Monitor), () => DeferCapture(null, CaptureMode.Monitor));
        Add(Loc("Str_Mode_AllMonitors"), Gesture(ShortcutAction.AllMonitors), () => DeferCapture(null, CaptureMode.AllMonitors));
        Add(Loc("Str_Mode_Qr"), "", () => DeferCapture(null, CaptureMode.Qr));

        if (RegionItems != null)
        {
            menu.Items.Add(new Separator());
            // Gesture is passed in, so recipe entries show only combos that are currently active.
            foreach (var item in RegionItems(Gesture))
                menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        Add(_recording ? Loc("Str_Tray_StopRecording") : Loc("Str_Tray_Record"), Gesture(ShortcutAction.Video),
            () =>
            {
                if (_recording) { RecordRequested?.Invoke(); return; }
                // Starting a recording uses the same delay; stopping one does not need it.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    RecordRequested?.Invoke();
                };
                timer.Start();
            });
        if (_recording)
        {
            Add(Loc(RecordingPaused?.Invoke() == true ? "Str_Rec_Resume" : "Str_Rec_Pause"),
                "Ctrl+Shift+R", () => PauseRecordingRequested?.Invoke());
            Add(Loc("Str_Rec_Cancel"), "Ctrl+Shift+D",
                () => DiscardRecordingRequested?.Invoke());
        }

        menu.Items.Add(new Separator());
        // Without a last capture, Save and Print stay visible but disabled.
        var haveLast = HasLastCapture?.Invoke() == true;
        Add(Loc("Str_Tray_SaveLast"), "", () => SaveLastRequested?.Invoke(), haveLast);
        Add(Loc("Str_Tray_PrintLast"), "", () => PrintLastRequested?.Invoke(), haveLast);
        Add(Loc("Str_Tray_OpenFolder"), "", () =>
        {
            try
            {
                var folder = CaptureSettings.OutputFolder;
                Directory.CreateDirectory(folder);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch { }
        });

        menu.Items.Add(new Separator());
        // Only while a combo is actually unavailable, so the tray stays quieter
        // once everything registers again.
        if (_failed.Count > 0)
        {
            Add(Loc("Str_CS_OpenWindowsSetting"), "", OpenPrintScreenSetting);
            Add(Loc("Str_Tray_Retry"), "", () =>
            {
                // A combo Windows only just released may register now.
                RegisterShortcuts();
                if (_failed.Count == 0)
                    ShowInfo(Loc("Str_Tray_ShortcutsReadyTitle"), Loc("Str_Tray_ShortcutsReady"));
                else WarnIfFailed();
            });
            menu.Items.Add(new Separator());
        }
        Add(Loc("Str_Tray_Exit"), "", () => App.Instance.RequestExit());

        MenuTidy.HideInactive(menu);

        // The tray window is not foreground, so without this the first click
        // elsewhere is swallowed closing the menu.
        Win32.SetForegroundWindow(Handle);
        menu.IsOpen = true;

        MenuItem Add(string header, string gesture, Action click, bool enabled = true)
        {
            var mi = new MenuItem { Header = header, InputGestureText = gesture, IsEnabled = enabled };
            mi.Click += (_, _) => click();
            menu.Items.Add(mi);
            return mi;
        }
    }

    public event Action? PrintScreenKeyChanged;

    private void TogglePrintScreenKey()
    {
        // A failed toggle still falls through to re-register, so hooks and the menu follow
        // whatever state the setting actually has.
        try { PrintScreenKey.Enabled = !PrintScreenKey.Enabled; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { ShowInfo(Loc("Str_CS_PrintScreenKey"), ex.Message); }
        RegisterShortcuts();
        PrintScreenKeyChanged?.Invoke();
        if (PrintScreenKey.Enabled)
            Application.Current.Dispatcher.BeginInvoke(new Action(App.OfferPrintScreenHelper));
    }

    // Opens the Windows keyboard setting that can claim PrintScreen.
    public static void OpenPrintScreenSetting()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:easeofaccess-keyboard") { UseShellExecute = true }); }
        catch { }
    }

    private Win32.NOTIFYICONDATA NewData(uint flags) => new()
    {
        cbSize = Marshal.SizeOf<Win32.NOTIFYICONDATA>(),
        hWnd = Handle,
        uID = IconId,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = TipText(),
        szInfo = "",
        szInfoTitle = ""
    };

    // State feed for the menu, the click handling and the tooltip.
    public void SetRecording(bool recording) { _recording = recording; UpdateTip(); }

    // Reflects recording in the hover text; otherwise the name plus the
    // assigned gesture.
    private string TipText()
    {
        if (_recording) return "ZalvoDor: " + Loc("Str_Tray_Recording");
        var gesture = Gesture(ShortcutAction.LastMode);
        var tip = gesture.Length > 0 ? $"ZalvoDor ({gesture})" : "ZalvoDor";
        // szTip holds 128 characters including the terminator, so 127 is the usable maximum.
        return tip.Length <= 127 ? tip : tip[..127];
    }

    private void AddIcon()
    {
        // TaskbarCreated clears this flag first, so a re-add after Explorer restarts is not
        // skipped.
        if (_iconAdded) return;
        var data = NewData(Win32.NIF_MESSAGE | Win32.NIF_ICON | Win32.NIF_TIP);
        _iconAdded = Win32.Shell_NotifyIcon(Win32.NIM_ADD, ref data);
    }

    // Called wherever a shortcut changes, so the tip never keeps a combo that
    // has just been replaced.
    private void UpdateTip()
    {
        // NIM_MODIFY needs an icon that is already added. AddIcon sends the current tip itself
        // when the icon arrives.
        if (!_iconAdded) return;
        var data = NewData(Win32.NIF_TIP);
        Win32.Shell_NotifyIcon(Win32.NIM_MODIFY, ref data);
    }

    public void ShowInfo(string title, string text) => ShowInfo(title, text, null);

    public void ShowInfo(string title, string text, Action? onClick)
    {
        // Each balloon replaces the previous click action. A null action falls back to
        // BalloonClicked.
        _balloonAction = onClick;
        Balloon(title, text, Win32.NIIF_INFO);
    }

    public void ShowWarning(string title, string text)
    {
        // Warnings have no action of their own, so a click raises BalloonClicked.
        _balloonAction = null;
        Balloon(title, text, Win32.NIIF_WARNING);
    }

    private void Balloon(string title, string text, uint kind)
    {
        // Without an icon there is nothing to attach a balloon to, so the message is dropped.
        if (!_iconAdded) return;
        var data = NewData(Win32.NIF_INFO);
        // The caller's arguments can exceed these fixed-size fields.
        data.szInfoTitle = title.Length > 63 ? title[..63] : title;
        data.szInfo = text.Length > 255 ? text[..255] : text;
        data.dwInfoFlags = kind;
        Win32.Shell_NotifyIcon(Win32.NIM_MODIFY, ref data);
    }

    public void Dispose()
    {
        // Hotkeys are released while the window handle is still valid, before _source is disposed.
        foreach (var id in _hotkeyIds.Keys) Win32.UnregisterHotKey(Handle, id);
        _hotkeyIds.Clear();

        _printScreenHook?.Dispose();
        _printScreenHook = null;
        StopHelper();

        if (_iconAdded)
        {
            var data = NewData(0);
            Win32.Shell_NotifyIcon(Win32.NIM_DELETE, ref data);
            _iconAdded = false;
        }
        // _icon is destroyed only when it came from LoadImage.
        if (_ownsIcon) Win32.DestroyIcon(_icon);
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
