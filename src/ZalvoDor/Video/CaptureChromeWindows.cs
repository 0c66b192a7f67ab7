/*
 * Creates the borderless, transparent helper windows shown around a capture area. Chrome builds
 * each window off-screen, without activation and excluded from capture. Frame and Bar then move it
 * in physical pixels through SetWindowPos. Frame does this once its handle exists, and Bar once it
 * has been laid out and its size is known. Both re-place themselves after a DPI change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ZalvoDor.Capture;
using ZalvoDor.Native;

namespace ZalvoDor.Video;

/// The windows around a live capture area (recording, scrolling capture): an outline just outside the area
/// and a bar of controls beside it. Both are topmost, never take activation and are left out of captures.
internal static class CaptureChromeWindows
{
    private const double FrameThickness = 2;
    private const int BarGap = 8;

    /// A click-through outline drawn just outside rect (physical pixels), so it never lies in the captured area.
    public static Window Frame(Win32.RECT rect)
    {
        var outline = new Border { BorderThickness = new Thickness(FrameThickness) };
        outline.SetResourceReference(Border.BorderBrushProperty, "SelectionAccent");
        var frame = Chrome(outline, "ZalvoDor capture frame");
        frame.IsHitTestVisible = false;
        void Place()
        {
            var dpi = VisualTreeHelper.GetDpi(frame);
            // The 2-DIP border in physical pixels, at least 1. At 150 % scaling edge is 3, so a
            // rect at (10, 10) sized 100×100 gives a window at (7, 7) sized 106×106, with the
            // outline just outside the rect.
            int edge = Math.Max(1, (int)Math.Round(FrameThickness * dpi.DpiScaleX));
            Win32.SetWindowPos(new WindowInteropHelper(frame).Handle, Win32.HWND_TOPMOST,
                rect.Left - edge, rect.Top - edge, rect.Width + 2 * edge, rect.Height + 2 * edge, Win32.SWP_NOACTIVATE);
        }
        frame.SourceInitialized += (_, _) =>
        {
            // WS_EX_TRANSPARENT lets mouse input fall through to whatever lies under the outline;
            // IsHitTestVisible covers only WPF's own hit testing.
            AddExStyle(frame, Win32.WS_EX_TRANSPARENT);
            Place();
        };
        // BeginInvoke defers the placement until the DPI change event has been handled.
        frame.DpiChanged += (_, _) => frame.Dispatcher.BeginInvoke(new Action(Place));
        return frame;
    }

    /// A themed card holding content, placed below rect (else above, else inside its bottom edge) on the
    /// monitor that shows rect, centred on it.
    public static Window Bar(UIElement content, Win32.RECT rect)
    {
        var card = new Border { Child = content };
        card.SetResourceReference(FrameworkElement.StyleProperty, "FlyoutCard");
        var bar = Chrome(card, "ZalvoDor capture controls");
        bar.SizeToContent = SizeToContent.WidthAndHeight;
        bar.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        void Place()
        {
            var dpi = VisualTreeHelper.GetDpi(bar);
            // ActualWidth and ActualHeight are in DIPs, which is why placement waits for Loaded
            // and scales by the DPI.
            int width = (int)Math.Ceiling(bar.ActualWidth * dpi.DpiScaleX);
            int height = (int)Math.Ceiling(bar.ActualHeight * dpi.DpiScaleY);
            var centre = new Win32.POINT { X = rect.Left + rect.Width / 2, Y = rect.Top + rect.Height / 2 };
            // The monitor holding the rect's centre is chosen first, else the one that overlaps
            // the rect most. With no monitors listed, the rect itself bounds the bar.
            var screen = FrozenDesktop.EnumerateMonitors() is { Count: > 0 } monitors
                ? (monitors.FirstOrDefault(m => m.Bounds.Contains(centre))
                    ?? monitors.MaxBy(m => Win32.RECT.Intersect(m.Bounds, rect) is var o && !o.IsEmpty ? (long)o.Width * o.Height : 0)!).Bounds
                : rect;
            // Example: screen 0–1080, rect rows 100–1050, bar 40 high. Below would need 1098 >
            // 1080, so the bar goes above at 52. If neither fits, it sits inside the rect's bottom
            // edge, never above the screen top.
            int y = rect.Bottom + BarGap + height <= screen.Bottom ? rect.Bottom + BarGap
                : rect.Top - BarGap - height >= screen.Top ? rect.Top - BarGap - height
                : Math.Max(screen.Top, Math.Min(rect.Bottom, screen.Bottom) - BarGap - height);
            // Math.Max keeps the upper bound at least screen.Left, because Math.Clamp throws when
            // min exceeds max, as it would for a bar wider than the screen.
            int x = Math.Clamp(centre.X - width / 2, screen.Left, Math.Max(screen.Left, screen.Right - width));
            Win32.SetWindowPos(new WindowInteropHelper(bar).Handle, Win32.HWND_TOPMOST, x, y, width, height, Win32.SWP_NOACTIVATE);
        }
        bar.Loaded += (_, _) => Place();
        bar.DpiChanged += (_, _) => bar.Dispatcher.BeginInvoke(new Action(Place));
        return bar;
    }

    /// A bar button that runs click.
    public static Button Button(string text, Action click)
    {
        var button = new Button { Content = text, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
        button.SetResourceReference(FrameworkElement.StyleProperty, "SurfaceButton");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Starting at -20000 keeps the window off-screen until SetWindowPos places it.
    /// </summary>
    private static Window Chrome(UIElement content, string title)
    {
        var window = new Window
        {
            Title = title,
            Content = content,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Focusable = false,
            UseLayoutRounding = true,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000,
            Top = -20000,
        };
        window.SourceInitialized += (_, _) =>
        {
            // WS_EX_TOOLWINDOW keeps the window out of the task switcher, and WS_EX_NOACTIVATE
            // stops clicks from taking activation away from the active window.
            AddExStyle(window, Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE);
            // Best effort: Windows before 10 2004 keeps the window in captures.
            Win32.SetWindowDisplayAffinity(new WindowInteropHelper(window).Handle, Win32.WDA_EXCLUDEFROMCAPTURE);
        };
        return window;
    }

    private static void AddExStyle(Window window, long style)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        // ORs the bits into the current extended style so that existing flags are kept.
        Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, (nint)((long)Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE) | style));
    }
}
