using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ZalvoDor.Native;

namespace ZalvoDor.Services;

/// Colours the window frame Windows draws (Windows 11 and later) to match the theme.
internal static class DwmChrome
{
    /// Sets the DWM border to the theme's pane border colour; high contrast keeps the system colour.
    public static void SetThemeBorder(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        if (handle == 0)
        {
            window.SourceInitialized += Initialized;
            return;
        }
        uint color = !SystemParameters.HighContrast && window.TryFindResource("PaneBorderBrush") is SolidColorBrush brush
            ? brush.Color.R | (uint)brush.Color.G << 8 | (uint)brush.Color.B << 16
            : Win32.DWMWA_COLOR_DEFAULT;
        // Earlier Windows versions refuse the attribute; their frame keeps the system colour.
        _ = Win32.DwmSetWindowAttribute(handle, Win32.DWMWA_BORDER_COLOR, ref color, sizeof(uint));
    }

    private static void Initialized(object? sender, EventArgs e)
    {
        var window = (Window)sender!;
        window.SourceInitialized -= Initialized;
        SetThemeBorder(window);
    }
}
