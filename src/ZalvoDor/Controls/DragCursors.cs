using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Controls;

/// Hand cursors for dragging pictures out: an open hand over something that can be dragged, a closed hand
/// while dragging. Drawn once and handed to Windows as .cur files built in memory.
internal static class DragCursors
{
    private const int Size = 32;

    public static Cursor Open { get; } = Build(open: true);
    public static Cursor Closed { get; } = Build(open: false);

    private static Cursor Build(bool open)
    {
        var hand = Hand(open);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawGeometry(Brushes.White, new Pen(Brushes.Black, 1.2) { LineJoin = PenLineJoin.Round }, hand);
        var target = new RenderTargetBitmap(Size, Size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var straight = new FormatConvertedBitmap(target, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[Size * Size * 4];
        straight.CopyPixels(pixels, Size * 4, 0);
        return new Cursor(new MemoryStream(CursorFile(pixels, 16, open ? 14 : 16)));
    }

    /// The hand outline in a 32-pixel box: palm, fingers (up when open, curled to knuckles when closed), thumb.
    private static Geometry Hand(bool open)
    {
        Geometry shape = new RectangleGeometry(new Rect(9.5, open ? 14 : 12, 14, open ? 13 : 14), 4, 4);
        double[] tops = open ? [6, 4, 5, 8] : [9.5, 9, 9.5, 10.5];
        for (int i = 0; i < tops.Length; i++)
        {
            var finger = new RectangleGeometry(new Rect(9.5 + i * 3.5, tops[i], 3.5, 18 - tops[i]), 1.75, 1.75);
            shape = Geometry.Combine(shape, finger, GeometryCombineMode.Union, null);
        }
        var thumb = new RectangleGeometry(new Rect(0, 0, 3.5, 9), 1.75, 1.75,
            new TransformGroup { Children = { new RotateTransform(open ? -40 : -60), new TranslateTransform(open ? 6.5 : 7.5, open ? 15 : 15.5) } });
        return Geometry.Combine(shape, thumb, GeometryCombineMode.Union, null);
    }

    /// A one-image .cur file: the 32-bpp straight-alpha image bottom-up, then an all-clear AND mask.
    private static byte[] CursorFile(byte[] bgra, int hotX, int hotY)
    {
        const int header = 40, maskStride = Size / 8;
        int image = header + bgra.Length + maskStride * Size;
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write((ushort)0); w.Write((ushort)2); w.Write((ushort)1);                 // ICONDIR: cursor, one image
        w.Write((byte)Size); w.Write((byte)Size); w.Write((byte)0); w.Write((byte)0);
        w.Write((ushort)hotX); w.Write((ushort)hotY); w.Write(image); w.Write(22);  // ICONDIRENTRY
        w.Write(header); w.Write(Size); w.Write(Size * 2); w.Write((ushort)1); w.Write((ushort)32);
        w.Write(0); w.Write(bgra.Length + maskStride * Size); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        for (int y = Size - 1; y >= 0; y--) w.Write(bgra, y * Size * 4, Size * 4);
        w.Write(new byte[maskStride * Size]);
        w.Flush();
        return stream.ToArray();
    }
}
