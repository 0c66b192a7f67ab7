/*
 * Builds a faded, scaled-down copy of a WPF bitmap and hands it to the shell's drag helper, which
 * then shows it under the pointer while the given data object is dragged. Attach drives the
 * pipeline: Thumbnail makes premultiplied BGRA pixels, BottomUpBitmap copies them into a GDI DIB
 * section, and InitializeFromBitmap gives that bitmap to the helper. The bitmap passes to the
 * shell only when that call succeeds; on every other path the finally block deletes it. The COM
 * helper is released there too, unless it was moved into the returned DragSourceHelper, which
 * holds it until disposed.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Native;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace ZalvoDor.Services;

/// The picture that follows the pointer while a picture is dragged out, set through the shell's drag helper.
internal static class DragImage
{
    private static readonly Guid CLSID_DragDropHelper = new("4657278A-411B-11D2-839A-00C04FD918D0");
    private const int CLR_NONE = unchecked((int)0xFFFFFFFF);

    /// <summary>
    /// The fields must keep this order and these sizes, because the native call reads the struct by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SHDRAGIMAGE
    {
        public int cx, cy;
        public int ptOffsetX, ptOffsetY;
        public nint hbmpDragImage;
        public int crColorKey;
    }

    /// <summary>
    /// COM interop calls these methods by their position in the vtable, so they must stay in this
    /// order.
    /// </summary>
    [ComImport, Guid("DE5BF786-477A-11D2-839D-00C04FD918D0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDragSourceHelper
    {
        [PreserveSig] int InitializeFromBitmap(ref SHDRAGIMAGE image, ComTypes.IDataObject data);
        [PreserveSig] int InitializeFromWindow(nint hwnd, ref Win32.POINT point, ComTypes.IDataObject data);
    }

    /// Puts a thumbnail of image, at most maxSide pixels and faded to opacity, on the data object. Null when
    /// the shell cannot show one; never throws.
    public static DragSourceHelper? Attach(ComTypes.IDataObject data, BitmapSource image, int maxSide, double opacity)
    {
        object? helper = null;
        nint bitmap = 0;
        try
        {
            if (Type.GetTypeFromCLSID(CLSID_DragDropHelper) is not { } type) return null;
            helper = Activator.CreateInstance(type);
            if (helper is not IDragSourceHelper source) return null;
            var (pixels, w, h) = Thumbnail(image, maxSide, opacity);
            bitmap = BottomUpBitmap(pixels, w, h);
            if (bitmap == 0) return null;
            // The offset puts the pointer at the thumbnail's centre; for example, a 200×150
            // thumbnail gets (100, 75).
            var drag = new SHDRAGIMAGE { cx = w, cy = h, ptOffsetX = w / 2, ptOffsetY = h / 2, hbmpDragImage = bitmap, crColorKey = CLR_NONE };
            // A negative HRESULT is a failure; the bitmap is still ours at this point, so finally
            // deletes it.
            if (source.InitializeFromBitmap(ref drag, data) < 0) return null;
            bitmap = 0;   // the helper owns it now
            var attached = new DragSourceHelper(helper);
            // Clearing the local stops finally from releasing the COM object that DragSourceHelper
            // now owns.
            helper = null;
            return attached;
        }
        catch { return null; }
        finally
        {
            if (bitmap != 0) Win32.DeleteObject(bitmap);
            if (helper is not null && Marshal.IsComObject(helper)) Marshal.FinalReleaseComObject(helper);
        }
    }

    /// Premultiplied BGRA of the image scaled to fit maxSide, every channel faded by opacity.
    private static (byte[] Pixels, int W, int H) Thumbnail(BitmapSource image, int maxSide, double opacity)
    {
        // The image is never enlarged. For example, 1600×800 with maxSide 400 gives scale 0.25 and
        // a 400×200 thumbnail, while 300×200 keeps scale 1.
        double scale = Math.Min(1, maxSide / (double)Math.Max(image.PixelWidth, image.PixelHeight));
        BitmapSource sized = scale < 1 ? new TransformedBitmap(image, new ScaleTransform(scale, scale)) : image;
        var pbgra = new FormatConvertedBitmap(sized, PixelFormats.Pbgra32, null, 0);
        // Math.Max keeps both sides at least one pixel, so the buffer and the stride are never
        // zero.
        int w = Math.Max(1, pbgra.PixelWidth), h = Math.Max(1, pbgra.PixelHeight);
        var pixels = new byte[w * h * 4];
        pbgra.CopyPixels(pixels, w * 4, 0);
        double fade = Math.Clamp(opacity, 0, 1);
        // Because the pixels are premultiplied, scaling colour and alpha by one factor fades the
        // whole picture evenly; 0.5 turns (200, 100, 50, 255) into (100, 50, 25, 128).
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)Math.Round(pixels[i] * fade);
        return (pixels, w, h);
    }

    /// <summary>
    /// A positive biHeight makes the DIB bottom-up. Returns 0 when the DIB or its pixel memory
    /// could not be created.
    /// </summary>
    private static nint BottomUpBitmap(byte[] pixels, int w, int h)
    {
        var info = new Win32.BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<Win32.BITMAPINFOHEADER>(),
            biWidth = w,
            biHeight = h,
            biPlanes = 1,
            biBitCount = 32,
        };
        nint bitmap = Win32.CreateDIBSection(0, ref info, Win32.DIB_RGB_COLORS, out nint bits, 0, 0);
        if (bitmap == 0 || bits == 0) { if (bitmap != 0) Win32.DeleteObject(bitmap); return 0; }
        // Source row y goes to DIB row h − 1 − y; with h = 3, the top row lands in the last memory
        // row.
        for (int y = 0; y < h; y++) Marshal.Copy(pixels, y * w * 4, bits + (h - 1 - y) * w * 4, w * 4);
        return bitmap;
    }

    /// Keeps the shell's drag helper alive for the drag and lets it go afterwards.
    internal sealed class DragSourceHelper : IDisposable
    {
        private object? _helper;

        internal DragSourceHelper(object helper) => _helper = helper;

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose see the helper, so it is released
            // once even if Dispose is called again or from two threads.
            if (Interlocked.Exchange(ref _helper, null) is { } helper && Marshal.IsComObject(helper))
                Marshal.FinalReleaseComObject(helper);
        }
    }
}
