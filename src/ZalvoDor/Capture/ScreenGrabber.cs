using System.Runtime.InteropServices;
using ZalvoDor.Native;

namespace ZalvoDor.Capture;

/// GDI capture of a desktop rectangle into a 32-bpp DIB section that is set up once and reused per grab.
internal sealed class ScreenGrabber : IFrameGrabber
{
    private const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;
    private static readonly nint GdiError = -1;

    private readonly Win32.RECT _rect;
    private readonly bool _includeCursor;
    private readonly GdiResources _gdi;
    private nint _screen, _memory, _bitmap, _bits, _previous;

    public int Width => _rect.Width;
    public int Height => _rect.Height;

    /// Takes the screen DC, a memory DC and a top-down DIB section selected into it. A failing stage gives
    /// back what was taken, in reverse order, and throws InvalidOperationException.
    public ScreenGrabber(Win32.RECT rect, bool includeCursor, GdiResources? gdi = null)
    {
        _rect = rect;
        _includeCursor = includeCursor;
        _gdi = gdi ?? new NativeGdi();
        try
        {
            _screen = _gdi.GetScreen();
            if (_screen == 0) throw new InvalidOperationException("The screen device context is unavailable.");
            _memory = _gdi.CreateMemory(_screen);
            if (_memory == 0) throw new InvalidOperationException("No memory device context could be created.");
            var info = new Win32.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<Win32.BITMAPINFOHEADER>(),
                biWidth = Math.Max(1, rect.Width),
                biHeight = -Math.Max(1, rect.Height),   // negative: top-down rows
                biPlanes = 1,
                biBitCount = 32,
            };
            _bitmap = _gdi.CreateBitmap(_screen, ref info, out _bits);
            if (_bitmap == 0) throw new InvalidOperationException("No capture bitmap could be created.");
            if (_bits == 0) throw new InvalidOperationException("The capture bitmap has no pixels.");
            nint previous = _gdi.Select(_memory, _bitmap);
            if (previous == 0 || previous == GdiError) throw new InvalidOperationException("The capture bitmap could not be selected.");
            _previous = previous;
        }
        catch
        {
            Release();
            throw;
        }
    }

    /// Copies the rectangle off the screen (layered windows included), with the pointer when asked.
    public bool Grab(byte[] bgra)
    {
        if (_memory == 0) throw new ObjectDisposedException(nameof(ScreenGrabber));
        int w = Width, h = Height;
        if (!Win32.BitBlt(_memory, 0, 0, w, h, _screen, _rect.Left, _rect.Top, SRCCOPY | CAPTUREBLT))
            throw new InvalidOperationException("The screen could not be copied.");
        if (_includeCursor) DrawCursor(_memory, _rect.Left, _rect.Top);
        Win32.GdiFlush();
        Marshal.Copy(_bits, bgra, 0, Math.Min(bgra.Length, w * h * 4));
        return true;
    }

    public void Dispose() => Release();

    private void Release()
    {
        if (_previous != 0) { _gdi.Select(_memory, _previous); _previous = 0; }
        if (_bitmap != 0) { _gdi.DeleteBitmap(_bitmap); _bitmap = 0; _bits = 0; }
        if (_memory != 0) { _gdi.DeleteMemory(_memory); _memory = 0; }
        if (_screen != 0) { _gdi.ReleaseScreen(_screen); _screen = 0; }
    }

    /// Draws the visible pointer into a DC whose top-left is the desktop point (originX, originY).
    internal static void DrawCursor(nint dc, int originX, int originY)
    {
        var info = new Win32.CURSORINFO { cbSize = Marshal.SizeOf<Win32.CURSORINFO>() };
        if (!Win32.GetCursorInfo(ref info) || (info.flags & Win32.CURSOR_SHOWING) == 0 || info.hCursor == 0) return;
        int hotX = 0, hotY = 0;
        if (Win32.GetIconInfo(info.hCursor, out var icon))
        {
            hotX = icon.xHotspot;
            hotY = icon.yHotspot;
            if (icon.hbmMask != 0) Win32.DeleteObject(icon.hbmMask);
            if (icon.hbmColor != 0) Win32.DeleteObject(icon.hbmColor);
        }
        Win32.DrawIconEx(dc, info.ptScreenPos.X - hotX - originX, info.ptScreenPos.Y - hotY - originY,
            info.hCursor, 0, 0, 0, 0, Win32.DI_NORMAL);
    }

    /// The GDI calls the grabber takes and gives back its handles through; tests model failures with it.
    internal abstract class GdiResources
    {
        internal abstract nint GetScreen();
        internal abstract nint CreateMemory(nint screen);
        internal abstract nint CreateBitmap(nint screen, ref Win32.BITMAPINFOHEADER info, out nint bits);
        /// Selects obj into the memory DC and returns the object it replaced.
        internal abstract nint Select(nint memory, nint obj);
        internal abstract void DeleteBitmap(nint bitmap);
        internal abstract void DeleteMemory(nint memory);
        internal abstract void ReleaseScreen(nint screen);
    }

    private sealed class NativeGdi : GdiResources
    {
        internal override nint GetScreen() => Win32.GetDC(0);
        internal override nint CreateMemory(nint screen) => Win32.CreateCompatibleDC(screen);
        internal override nint CreateBitmap(nint screen, ref Win32.BITMAPINFOHEADER info, out nint bits) =>
            Win32.CreateDIBSection(screen, ref info, Win32.DIB_RGB_COLORS, out bits, 0, 0);
        internal override nint Select(nint memory, nint obj) => Win32.SelectObject(memory, obj);
        internal override void DeleteBitmap(nint bitmap) => Win32.DeleteObject(bitmap);
        internal override void DeleteMemory(nint memory) => Win32.DeleteDC(memory);
        internal override void ReleaseScreen(nint screen) => Win32.ReleaseDC(0, screen);
    }
}
