/*
 * Captures a single window as a bitmap, preferring the window's own surface from the graphics
 * capture API and falling back to pixels cut from a frozen desktop snapshot. CapturableRoot
 * filters which windows may be captured; windows of this process qualify only after AllowOwnWindow
 * registers them. CaptureAsync gets the window's frame bounds and tries GrabAsync. It then always
 * copies the matching desktop area, which it either returns directly or blends under translucent
 * window pixels.
 */
using static System.Buffer;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using ZalvoDor.Native;
using static ZalvoDor.Native.GraphicsCapture;
using static ZalvoDor.Native.Win32;
using ZalvoDor.Services;

namespace ZalvoDor.Capture;

internal static partial class WindowCapture
{
    /// <summary>
    /// Handles of this process's windows that CapturableRoot may return; every access locks the
    /// set.
    /// </summary>
    private static readonly HashSet<nint> OwnCapturable = [];
    private static Device? _device;
    private static bool _borderlessRequested;

    public static bool IsSupported => GraphicsCapture.IsSupported;

    public static RECT? FrameBounds(nint hwnd)
    {
        return Win32.DwmGetWindowAttribute(hwnd, (int)DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS, out RECT bounds, Marshal.SizeOf<RECT>()) == 0 && !bounds.IsEmpty
            ? bounds
            : null;
    }

    public static void AllowOwnWindow(nint hwnd, bool allow)
    {
        lock (OwnCapturable)
        {
            if (allow)
                OwnCapturable.Add(hwnd);
            else
                OwnCapturable.Remove(hwnd);
        }
    }

    public static nint CapturableRoot(nint hwnd)
    {
        if (hwnd == nint.Zero)
            return nint.Zero;

        // Works on the top-level ancestor and rejects it when hidden, minimized or cloaked; a
        // failed cloak query does not reject.
        hwnd = Win32.GetAncestor(hwnd, 2);
        if (hwnd == nint.Zero || !Win32.IsWindowVisible(hwnd) || Win32.IsIconic(hwnd))
            return nint.Zero;

        if (Win32.DwmGetWindowAttribute(hwnd, (int)DWMWINDOWATTRIBUTE.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0)
            return nint.Zero;

        Win32.GetWindowThreadProcessId(hwnd, out uint processId);
        if ((int)processId == Environment.ProcessId)
        {
            lock (OwnCapturable)
            {
                if (!OwnCapturable.Contains(hwnd))
                    return nint.Zero;
            }
        }

        string className = Win32.ClassName(hwnd);
        // Desktop background and taskbar windows are never returned.
        if (className is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
            return nint.Zero;

        return hwnd;
    }

    public static async Task<(BitmapSource? Image, bool UsedWindowSurface)> CaptureAsync(
        nint hwnd,
        FrozenDesktop frozenDesktop,
        int timeoutMs = 1500,
        bool? includeCursor = null)
    {
        RECT? bounds = FrameBounds(hwnd);
        if (bounds == null)
            return (null, false);

        (byte[] px, int width, int height)? windowOnly = null;
        if (IsSupported)
        {
            try
            {
                windowOnly = await GrabAsync(
                    hwnd,
                    timeoutMs,
                    includeCursor ?? CaptureSettings.IncludeCursor);
            }
            catch
            {
                // Any failure of the surface capture falls back to the desktop crop below.
                windowOnly = null;
            }
        }

        // The desktop copy serves both paths: as the whole result when no surface was grabbed, and
        // as the backdrop for blending.
        var (desk, deskRect) = frozenDesktop.CopyPixels(bounds.Value);

        // UsedWindowSurface is false on this path, and an empty crop yields no image.
        if (windowOnly is not (var px, var width, var height))
            return (deskRect.IsEmpty ? null : FrozenDesktop.ToBitmap(desk, deskRect.Width, deskRect.Height), false);

        CompositeOverDesktop(px, width, height, bounds.Value, desk, deskRect);
        return (FrozenDesktop.ToBitmap(px, width, height), true);
    }

    /// <summary>
    /// Fills translucent window pixels with the desktop beneath by adding the desktop color scaled
    /// by 255 - alpha with rounding, which is source-over for premultiplied colors. Example: alpha
    /// 128 over desktop channel 200 adds (200 * 127 + 127) / 255 = 100. Window pixel (x, y) is
    /// taken to lie at bounds.Left + x, bounds.Top + y, and black is used outside the desktop crop.
    /// </summary>
    private static void CompositeOverDesktop(byte[] px, int w, int h, RECT bounds, byte[] desk, RECT deskRect)
    {
        for (var y = 0; y < h; y++)
        {
            var deskY = bounds.Top + y;
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                var alpha = px[i + 3];
                if (alpha == 255)
                    continue;

                var deskX = bounds.Left + x;
                byte dr = 0, dg = 0, db = 0;
                if (deskX >= deskRect.Left && deskX < deskRect.Right &&
                    deskY >= deskRect.Top && deskY < deskRect.Bottom)
                {
                    var d = ((deskY - deskRect.Top) * deskRect.Width + (deskX - deskRect.Left)) * 4;
                    dr = desk[d];
                    dg = desk[d + 1];
                    db = desk[d + 2];
                }

                var remaining = 255 - alpha;
                px[i] = (byte)Math.Min(255, px[i] + (dr * remaining + 127) / 255);
                px[i + 1] = (byte)Math.Min(255, px[i + 1] + (dg * remaining + 127) / 255);
                px[i + 2] = (byte)Math.Min(255, px[i + 2] + (db * remaining + 127) / 255);
                px[i + 3] = 255;
            }
        }
    }

    private static void EnsureDevice()
    {
        _device ??= new Device(null);
    }

    private static async Task<(byte[] px, int w, int h)?> GrabAsync(nint hwnd, int timeoutMs, bool includeCursor)
    {
        EnsureDevice();
        // Borderless mode is requested once per process, before the first capture.
        if (!_borderlessRequested)
        {
            _borderlessRequested = true;
            GraphicsCapture.RequestBorderless(1000);
        }

        nint item = 0, pool = 0, session = 0, frame = 0;
        try
        {
            item = GraphicsCapture.CreateItemForWindow(hwnd);
            pool = GraphicsCapture.CreateFreeThreadedPool(_device!.WinRT, 1, GraphicsCapture.ItemSize(item));
            session = GraphicsCapture.CreateSession(pool, item);
            // A failed configuration is ignored, so the capture proceeds with the session's
            // defaults.
            try { GraphicsCapture.ConfigureSession(session, includeCursor); } catch { }
            GraphicsCapture.StartCapture(session);

            var clock = Stopwatch.StartNew();
            // Polls every 5 ms for the first frame; past timeoutMs it returns null, and the
            // finally block still releases every handle.
            while ((frame = GraphicsCapture.TryGetNextFrame(pool)) == 0)
            {
                if (clock.ElapsedMilliseconds >= timeoutMs)
                    return null;
                await Task.Delay(5);
            }

            GraphicsCapture.SizeInt32 size = GraphicsCapture.FrameContentSize(frame);
            return ReadSurface(frame, size.Width, size.Height);
        }
        finally
        {
            // Releases handles in reverse order of creation.
            GraphicsCapture.Close(ref frame);
            GraphicsCapture.Close(ref session);
            GraphicsCapture.Close(ref pool);
            GraphicsCapture.Close(ref item);
        }
    }

    /// <summary>
    /// Indexes into a COM object's method table, read through Slot.
    /// </summary>
    internal const int Slot_CreateTexture2D = 5;
    internal const int Slot_GetDesc = 10;
    internal const int Slot_Map = 14;
    internal const int Slot_Unmap = 15;
    internal const int Slot_CopyResource = 47;

    /// <summary>
    /// Fields keep the native order, since C# structs default to sequential layout.
    /// </summary>
    internal struct D3D11_MAPPED_SUBRESOURCE
    {
        public nint pData;
        public uint RowPitch;
        public uint DepthPitch;
    }

    internal struct D3D11_TEXTURE2D_DESC
    {
        public uint Width, Height, MipLevels, ArraySize;
        public int Format;
        public uint SampleCount, SampleQuality;
        public int Usage;
        public uint BindFlags, CPUAccessFlags, MiscFlags;
    }

    /// <summary>
    /// Reads the table pointer stored at the start of the COM object, then the function pointer at
    /// the given index.
    /// </summary>
    private static unsafe void* Slot(nint com, int index) => *(void**)(*(nint*)com + index * nint.Size);
}
