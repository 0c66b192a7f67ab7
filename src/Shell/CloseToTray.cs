using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WinContextMenu = System.Windows.Controls.ContextMenu;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace TorriTor.Shell;

/// <summary>Keep X/Esc/system-close instances alive in the notification area.</summary>
internal sealed class CloseToTray : IDisposable
{
    internal const string SettingName = "CloseToTray";
    internal sealed record TrayItem(Func<string> Header, Action Run);
    /// <summary>
    /// Instances in attach order. WindowClosed continues an exit with the earliest one still open.
    /// </summary>
    private static readonly List<CloseToTray> s_open = [];
    // Legacy hosts and plugins can exit Application while its window is closing.
    // WPF exposes that framework-level state; absence keeps the ordinary flow.
    private static readonly System.Reflection.PropertyInfo? s_isShuttingDown =
        typeof(Application).GetProperty("IsShuttingDown", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
    /// <summary>
    /// True only when the internal property was found and has type bool.
    /// </summary>
    internal static bool CanSeeShutdown => s_isShuttingDown?.PropertyType == typeof(bool);

    private readonly Window _window;
    private readonly string _appName;
    private readonly Func<string, string> _loc;
    private readonly Func<bool> _isEnabled;
    private readonly Func<bool>? _canExit;
    private readonly IReadOnlyList<TrayItem> _items;
    private readonly Func<bool>? _keepIcon;
    private readonly Func<uint, bool>? _notifyIcon;
    private readonly HwndSource _source;
    private readonly uint _taskbarCreated;
    private readonly nint _icon;
    private bool _iconShown, _exiting, _exitRequested, _disposed;
    private const int
        WM_APP = 0x8000, CallbackMessage = WM_APP + 0x51,          // Arbitrary message owned by this window
        NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2,
        NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_INFO = 16,
        NIIF_INFO = 0x01, NIIF_NOSOUND = 0x10,                     // Text-only balloon
        WM_LBUTTONUP = 0x202, WM_RBUTTONUP = 0x205, WM_CONTEXTMENU = 0x7B,
        NIN_SELECT = 0x0400, NIN_KEYSELECT = 0x0401,               // Notification-area activation
        NIN_BALLOONUSERCLICK = 0x0405,                             // Balloon click; unrelated to the keyboard-select value
        WM_ENDSESSION = 0x0016;                                    // Windows → Application.SessionEnding

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public int uCallbackMessage;
        /// <summary>HICON: user32.LoadImage on x86 and x64 matches this parameter.</summary>
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, nint name, uint type, int cx, int cy, uint load);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string name);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);

    internal static CloseToTray Attach(
        Window window, string appName, Func<string, string> loc,
        Func<bool> isEnabled, Func<bool>? canExit = null,
        IReadOnlyList<TrayItem>? items = null, Func<bool>? keepIcon = null,
        Func<uint, bool>? notifyIcon = null) =>
        new(window, appName, loc, isEnabled, canExit, items, keepIcon, notifyIcon);

    private CloseToTray(
        Window window, string appName, Func<string, string> loc,
        Func<bool> isEnabled, Func<bool>? canExit,
        IReadOnlyList<TrayItem>? items, Func<bool>? keepIcon, Func<uint, bool>? notifyIcon)
    {
        _canExit = canExit;
        _notifyIcon = notifyIcon;
        _items = items ?? [];
        _keepIcon = keepIcon;
        _window = window; _appName = appName; _loc = loc; _isEnabled = isEnabled;
        // A zero-sized hidden window receives the icon callbacks whether or not the main window is
        // visible.
        _source = new HwndSource(new HwndSourceParameters(appName + "TrayIcon")
        { WindowStyle = unchecked((int)0x80000000), Width = 0, Height = 0 });
        _source.AddHook(WndProc);
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        int size = GetSystemMetrics(49);                           // SM_CXSMICON: preserve DPI-appropriate small-icon size
        _icon = LoadImage(GetModuleHandle(null), new nint(32512),  // Application icon resource of this module
            1, size, size, 0);                                    // IMAGE_ICON, LR_DEFAULTCOLOR
        window.Closed += WindowClosed;
        window.PreviewMouseDown += EndExitRequest;
        window.PreviewKeyDown += EndExitRequest;
        Application.Current.SessionEnding += SessionEnding;
        Application.Current.Exit += ApplicationExit;
        s_open.Add(this);
    }

    /// <summary>
    /// Read the flag before Dispose, because Dispose unhooks the input handlers. An exit then walks
    /// every attached window: this instance has already left s_open, so the next one is closed for
    /// exit, and only the last one to close shuts the application down.
    /// </summary>
    private void WindowClosed(object? sender, EventArgs e)
    {
        bool exited = _exitRequested;
        Dispose();
        if (!exited) return;
        if (s_open.Count > 0) s_open[0].CloseForExit();
        else Application.Current?.Shutdown();
    }

    /// <summary>
    /// The window is shown before the flag is set. The flag makes HideInstead return false, so the
    /// following Close really closes instead of going back to the tray.
    /// </summary>
    private void CloseForExit()
    {
        ShowWindow();
        _exitRequested = true;
        _window.Close();
    }

    // Explicit activation starts a new exit decision
    private void EndExitRequest(object? sender, RoutedEventArgs e) => _exitRequested = false;
    private void SessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        if (e.Cancel) return;
        if (_canExit is not null && !_canExit()) { e.Cancel = true; return; }
        // HideInstead and RefreshIcon stand aside while this is set. If the shutdown goes on,
        // AppShuttingDown keeps it set once the queued check runs.
        _exiting = true;                                          // System close owns this closing sequence
                                                                  // Cancelled shutdown returns to Idle and restores ordinary tray behavior
        Application.Current?.Dispatcher.InvokeAsync(() => { if (!_disposed && !AppShuttingDown()) _exiting = false; });
    }
    /// <summary>Reads WPF's internal shutdown state; false when it is unavailable.</summary>
    private static bool AppShuttingDown()
    {
        try
        {
            // Any reflection failure counts as not shutting down, so closing keeps its ordinary
            // flow.
            object? value = s_isShuttingDown?.GetValue(null);
            return value is bool shutting && shutting;
        }
        catch { return false; }
    }
    private void ApplicationExit(object? sender, ExitEventArgs e) => Dispose();

    /// <summary>Explicit exit request; closes the window after the exit check passes.</summary>
    internal void Exit()
    {
        // This ignores repeated requests during a pending exit and does nothing after disposal.
        if (_disposed || _exiting || _exitRequested) return;
        if (_canExit is not null && !_canExit()) return;
        CloseForExit();
    }

    internal void ShowWindow()
    {
        if (_disposed) return;
        if (!_window.IsVisible) _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
        // Restore focus without a permanent topmost state
        _window.Topmost = true;
        _window.Topmost = false;
        // With no keepIcon the icon exists only while the window is hidden.
        if (_keepIcon is null) HideIcon();
        else RefreshIcon();
    }

    /// <summary>Match the tray icon to its ownership and visible window.</summary>
    internal void RefreshIcon()
    {
        if (_disposed || _exiting) return;
        // The icon stays while keepIcon says so. Otherwise it is shown only while the window is
        // hidden, so a hidden window always has its icon.
        if (_keepIcon?.Invoke() == true || !_window.IsVisible) ShowIcon();
        else HideIcon();
    }

    /// <summary>Hides on all user-initiated close paths, not only X.</summary>
    internal bool HideInstead(System.ComponentModel.CancelEventArgs e)
    {
        if (_exiting || _exitRequested || _disposed || e.Cancel || AppShuttingDown() || !_isEnabled()) return false;
        // Cancel is set even when the window stays, so a true result always means the close was
        // stopped.
        e.Cancel = true; ShowIcon();
        if (_iconShown) _window.Hide(); else ShowWindow();                 // No icon, no hiding
        return true;
    }

    /// <summary>Text-only balloon attributed to this tray icon. Returns
    /// false when the icon is unavailable, so callers keep normal
    /// foreground dialogs instead of losing information silently.</summary>
    internal bool Notify(string title, string text)
    {
        if (!_iconShown || _disposed) return false;
        NOTIFYICONDATA data = Data(NIF_INFO);
        data.szInfoTitle = title.Length > 63 ? title[..63] : title;  // szInfoTitle max
        data.szInfo = text.Length > 255 ? text[..255] : text;        // szInfo max incl. NUL
        data.dwInfoFlags = NIIF_INFO | NIIF_NOSOUND;                 // Informational, no sound
        return Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    /// <summary>Currently background-resident: tray icon present, window hidden.
    /// Consumers use this to release foreground-only UI — tray balloon an error
    /// instead of raising a modal dialog nobody can see.</summary>
    internal bool InTray => _iconShown && !_window.IsVisible;

    private void ShowIcon()
    {
        if (_iconShown) return;
        NOTIFYICONDATA data = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        // A supplied notifyIcon replaces the shell call, and its result alone decides whether the
        // icon counts as shown.
        _iconShown = _notifyIcon?.Invoke(NIM_ADD) ?? Shell_NotifyIcon(NIM_ADD, ref data);
    }
    private void HideIcon()
    {
        if (!_iconShown) return;
        NOTIFYICONDATA data = Data(0);
        // The flag is cleared even when the delete fails, so a later ShowIcon always tries NIM_ADD
        // again.
        if (_notifyIcon is null) Shell_NotifyIcon(NIM_DELETE, ref data); else _notifyIcon(NIM_DELETE);
        _iconShown = false;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == CallbackMessage)
        {
            // For example, lParam 0x0000_0205 gives 0x205, a right-button release, which opens the
            // menu.
            int code = (int)(lParam.ToInt64() & 0xffff);          // Low word carries the event code
            if (code is WM_LBUTTONUP or NIN_SELECT or NIN_KEYSELECT or NIN_BALLOONUSERCLICK) ShowWindow();
            else if (code is WM_CONTEXTMENU or WM_RBUTTONUP) ShowMenu();
            // Every callback message is marked handled, including codes this window ignores.
            handled = true;
        }
        else if (msg == (int)_taskbarCreated && _iconShown)      // Explorer restarted
        { _iconShown = false; ShowIcon(); if (!_iconShown && !_window.IsVisible) ShowWindow(); }
        else if (msg == WM_ENDSESSION)
        {
            // A zero wParam means the session is not ending after all, so tray behaviour returns.
            if (wParam == nint.Zero && !_disposed) _exiting = false;
        }
        return nint.Zero;
    }

    private void ShowMenu()
    {
        var menu = new WinContextMenu();
        AnchorToPointer(menu);
        foreach (TrayItem item in _items)
        {
            // Headers are read each time the menu opens, so they follow the current text.
            var entry = new MenuItem { Header = item.Header() };
            entry.Click += (_, _) => item.Run();
            menu.Items.Add(entry);
        }
        // The separator appears only when caller items are present above it.
        if (_items.Count > 0) menu.Items.Add(new Separator());
        // The localized text takes the application name as its first format argument.
        var open = new MenuItem { Header = string.Format(_loc("Str_Tray_Open"), _appName), FontWeight = FontWeights.SemiBold };
        open.Click += (_, _) => ShowWindow();
        var exit = new MenuItem { Header = _loc("Str_Tray_Exit") };
        exit.Click += (_, _) => Exit();
        menu.Items.Add(open); menu.Items.Add(new Separator()); menu.Items.Add(exit);
        SetForegroundWindow(_source.Handle);                   // Required for menu dismissal
        menu.IsOpen = true;
    }

    /// <summary>Anchor the menu to the pointer. A popup is sized to its shadow
    /// border while its content stops at the template Margin, so each candidate
    /// is pulled inward by that margin to keep the visible edge at the pointer.</summary>
    internal static void AnchorToPointer(WinContextMenu menu)
    {
        // The callback computes positions from the popup's real measured size and the live template Margin.
        if (!GetCursorPos(out POINT cursor)) { menu.Placement = PlacementMode.MousePoint; return; }  // Fallback without a pointer position
        menu.Placement = PlacementMode.Custom;
        menu.HorizontalOffset = menu.VerticalOffset = 0;
        // The cursor is read once, when the menu is anchored, and every later placement reuses it.
        menu.CustomPopupPlacementCallback = (popupSize, _, _) =>
        {
            PresentationSource? source = PresentationSource.FromVisual(menu);
            // The halo is in DIPs and is scaled to device pixels. For example, halo.Left 22 at
            // scale 1.5 puts below-left at pointer.X − 30.
            double scale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            var content = menu.Template?.FindName("MenuRoot", menu) as FrameworkElement;
            // Used when the template has no element named MenuRoot.
            Thickness halo = content?.Margin ?? new Thickness(22, 18, 22, 26);
            return Candidates(new Point(cursor.X, cursor.Y), popupSize, halo, scale);
        };
    }

    /// <summary>Offsets for the four corner-to-cursor placements, in order of preference;
    /// WPF takes the first that fits on the screen.</summary>
    internal static System.Windows.Controls.Primitives.CustomPopupPlacement[] Candidates(Point pointer, Size popupSize, Thickness halo, double scale) => [
        // Popup TopLeft for each cursor-relative corner = cursor − (halo <side> − 2): the 2 DIP
        // beyond each halo side stops short of the cursor on that side.
        new(new Point(pointer.X - ((halo.Left - 2) * scale), pointer.Y - popupSize.Height + ((halo.Bottom - 2) * scale)), PopupPrimaryAxis.None),    // Above-left
        new(new Point(pointer.X - popupSize.Width + ((halo.Right - 2) * scale), pointer.Y - popupSize.Height + ((halo.Bottom - 2) * scale)), PopupPrimaryAxis.None),   // Above-right
        new(new Point(pointer.X - ((halo.Left - 2) * scale), pointer.Y - ((halo.Top - 2) * scale)), PopupPrimaryAxis.None),                       // Below-left
        new(new Point(pointer.X - popupSize.Width + ((halo.Right - 2) * scale), pointer.Y - ((halo.Top - 2) * scale)), PopupPrimaryAxis.None)];     // Below-right

    private NOTIFYICONDATA Data(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _source.Handle, uID = 1,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = _appName.Length > 127 ? _appName[..127] : _appName,  // Leave room for a terminating NUL
        szInfo = "", szInfoTitle = ""
    };

    public void Dispose()
    {
        if (_disposed) return; _disposed = true;
        // Removal comes first so WindowClosed continues the exit with another instance.
        s_open.Remove(this);
        // The icon is deleted while _source.Handle still names the window it was added with. Only
        // after that is the icon handle destroyed and the source disposed.
        HideIcon();
        if (_icon != nint.Zero) DestroyIcon(_icon);            // LoadImage without LR_SHARED allocates a distinct HICON
        _source.RemoveHook(WndProc);
        _source.Dispose();
        // Stops retaining the window via our handlers after normal closing.
        _window.Closed -= WindowClosed;
        _window.PreviewMouseDown -= EndExitRequest;
        _window.PreviewKeyDown -= EndExitRequest;
        Application app = Application.Current;               // A host may dispose after exit
        if (app is not null) { app.SessionEnding -= SessionEnding; app.Exit -= ApplicationExit; }
    }
}
