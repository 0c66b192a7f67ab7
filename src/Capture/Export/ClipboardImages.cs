/*
 * Reads an image from the clipboard and turns decoded images into one uniform form: a frozen
 * Bgra32 bitmap at 96 dpi. FromClipboard retries while another program holds the clipboard and
 * passes the data object to Read. Decode checks the first frame's size cheaply, then fully loads
 * it and hands it to Normalize, which checks the size again, converts the pixel format if needed
 * and copies the pixels into a new bitmap.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

internal static partial class ClipboardImages
{
    private static readonly HashSet<string> ImageExtensions = new HashSet<string>(new[]
    { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>อ่านภาพจาก Clipboard คืน null ถ้าไม่มีภาพ</summary>
    public static BitmapSource? FromClipboard()
    {
        // Up to five tries with a 40 ms sleep after each COMException, so about 200 ms of waiting
        // at most before giving up with null.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                var data = Clipboard.GetDataObject();
                return data != null ? Read(data) : null;
            }
            catch (COMException)
            {
                // Clipboard ถูกโปรแกรมอื่นล็อกอยู่ ลองใหม่
                Thread.Sleep(40);
            }
        }
        return null;
    }

    /// <summary>คัดลอกสตรีมลงหน่วยความจำ แล้วกลับไปต้นสตรีม</summary>
    private static MemoryStream Copy(Stream s)
    {
        var copy = new MemoryStream();
        s.CopyTo(copy);
        copy.Position = 0;
        return copy;
    }

    /// <summary>เช็กขนาดจากเฟรมแรกก่อน แล้วค่อยถอดรหัสจริง</summary>
    private static BitmapSource Decode(Stream stream)
    {
        // BitmapCacheOption.None reads only enough to learn the dimensions, so an oversized image
        // is rejected before its pixels are decoded.
        var probe = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
        ImageOutput.CheckSize(probe.PixelWidth, probe.PixelHeight, 100_000_000L);
        // The probe decoder has already read from the stream, so it is rewound for the full
        // decode; this needs a seekable stream, such as the MemoryStream that Copy returns at
        // position 0.
        stream.Position = 0;
        return Normalize(BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]);
    }

    /// <summary>แปลงเป็น Bgra32 ที่ 96 dpi แล้ว Freeze</summary>
    private static BitmapSource Normalize(BitmapSource source)
    {
        ImageOutput.CheckSize(source.PixelWidth, source.PixelHeight, 100_000_000L);
        BitmapSource bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = bgra.PixelWidth;
        var height = bgra.PixelHeight;
        // The long product avoids int overflow in the buffer size, e.g. 10000 × 10000 × 4 =
        // 400,000,000 bytes.
        var pixels = new byte[(long)width * height * 4];
        bgra.CopyPixels(pixels, width * 4, 0);
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        result.Freeze();
        return result;
    }
}
