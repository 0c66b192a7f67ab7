using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Native;

namespace ZalvoDor.Capture;

/// One still picture of the whole virtual desktop in physical pixels, with the monitors and windows that were
/// on it, so that a selection can be made and cut out after the screen has moved on.
internal sealed class FrozenDesktop
{
    private readonly byte[] _bgra;

    /// Pixels are top-down BGRA rows of bounds.Width, starting at bounds' top-left (which may be negative).
    public FrozenDesktop(Win32.RECT bounds, byte[] bgra, IReadOnlyList<MonitorBounds> monitors, IReadOnlyList<WindowBounds> windows)
    {
        Bounds = bounds;
        _bgra = bgra;
        Monitors = monitors;
        Windows = windows;
    }

    public Win32.RECT Bounds { get; }
    public IReadOnlyList<MonitorBounds> Monitors { get; }
    /// Capturable top-level windows, front first.
    public IReadOnlyList<WindowBounds> Windows { get; }

    /// Grabs the virtual desktop once through GDI, opaque, with the pointer drawn when asked.
    public static FrozenDesktop Capture(bool includeCursor = false)
    {
        var bounds = VirtualScreen();
        var windows = EnumerateWindows();
        var monitors = EnumerateMonitors();
        var bgra = new byte[bounds.Width * bounds.Height * 4];
        using (var grabber = new ScreenGrabber(bounds, includeCursor))
            grabber.Grab(bgra);
        for (int i = 3; i < bgra.Length; i += 4) bgra[i] = 255;
        return new FrozenDesktop(bounds, bgra, monitors, windows);
    }

    /// The part of rect on the desktop as a frozen 96-dpi picture, or null when none of it is.
    public BitmapSource? Crop(Win32.RECT rect)
    {
        var (pixels, clip) = CopyPixels(rect);
        return clip.IsEmpty ? null : ToBitmap(pixels, clip.Width, clip.Height);
    }

    /// The BGRA pixels of rect clipped to the desktop, with the clipped rectangle (empty when nothing overlaps).
    public (byte[] Pixels, Win32.RECT Bounds) CopyPixels(Win32.RECT rect)
    {
        var clip = Win32.RECT.Intersect(rect, Bounds);
        if (clip.IsEmpty) return ([], clip);
        int row = clip.Width * 4, stride = Bounds.Width * 4;
        var pixels = new byte[row * clip.Height];
        for (int y = 0; y < clip.Height; y++)
            Buffer.BlockCopy(_bgra, (clip.Top - Bounds.Top + y) * stride + (clip.Left - Bounds.Left) * 4, pixels, y * row, row);
        return (pixels, clip);
    }

    /// The monitor holding the point, else the nearest one.
    public MonitorBounds MonitorAt(Win32.POINT p)
    {
        if (Monitors.Count == 0) return new MonitorBounds(0, Bounds, true);
        return Monitors.FirstOrDefault(m => m.Bounds.Contains(p)) ?? Monitors.MinBy(m => Distance(m.Bounds, p))!;
    }

    /// The front-most window under the point.
    public WindowBounds? WindowAt(Win32.POINT p) => Windows.FirstOrDefault(w => w.Bounds.Contains(p));

    private static long Distance(Win32.RECT r, Win32.POINT p)
    {
        long dx = p.X < r.Left ? r.Left - p.X : p.X >= r.Right ? p.X - r.Right + 1 : 0;
        long dy = p.Y < r.Top ? r.Top - p.Y : p.Y >= r.Bottom ? p.Y - r.Bottom + 1 : 0;
        return dx * dx + dy * dy;
    }

    private static Win32.RECT VirtualScreen()
    {
        int x = Win32.GetSystemMetrics(Win32.SM_XVIRTUALSCREEN), y = Win32.GetSystemMetrics(Win32.SM_YVIRTUALSCREEN);
        return new Win32.RECT(x, y, x + Win32.GetSystemMetrics(Win32.SM_CXVIRTUALSCREEN), y + Win32.GetSystemMetrics(Win32.SM_CYVIRTUALSCREEN));
    }

    /// Every attached monitor with its full rectangle and whether it is the primary one.
    public static IReadOnlyList<MonitorBounds> EnumerateMonitors()
    {
        var monitors = new List<MonitorBounds>();
        Win32.EnumDisplayMonitors(0, 0, (handle, _, _, _) =>
        {
            var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>() };
            if (Win32.GetMonitorInfo(handle, ref info))
                monitors.Add(new MonitorBounds(handle, info.rcMonitor, (info.dwFlags & Win32.MONITORINFOF_PRIMARY) != 0));
            return true;
        }, 0);
        return monitors;
    }

    /// The capturable top-level windows in z-order, front first, by their visible (DWM) frame.
    public static IReadOnlyList<WindowBounds> EnumerateWindows()
    {
        var windows = new List<WindowBounds>();
        Win32.EnumWindows((hwnd, _) =>
        {
            if (WindowCapture.CapturableRoot(hwnd) == hwnd && WindowCapture.FrameBounds(hwnd) is { } frame)
                windows.Add(new WindowBounds(hwnd, frame));
            return true;
        }, 0);
        return windows;
    }

    /// Frozen Bgra32 at 96 dpi over top-down pixels of width w.
    public static BitmapSource ToBitmap(byte[] bgra, int w, int h)
    {
        var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bgra, w * 4);
        bitmap.Freeze();
        return bitmap;
    }
}
