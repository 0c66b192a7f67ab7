using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvriFen.Qr;

namespace ZalvoDor.Services;

/// <summary>Pictures in and out of the QR decoder: loading a file for reading, and reading a bitmap.</summary>
internal static class QrImages
{
    private const long MaxPixels = 100_000_000L;

    /// <summary>Decodes the first frame, frozen; a header over the pixel limit is refused before any pixel is read.</summary>
    public static BitmapSource Load(byte[] data)
    {
        using var stream = new MemoryStream(data, false);
        BitmapFrame probe = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
        ImageOutput.CheckSize(probe.PixelWidth, probe.PixelHeight, MaxPixels);

        stream.Position = 0;
        BitmapSource frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        if (frame.CanFreeze) frame.Freeze();
        return frame;
    }

    /// <summary>
    /// Every QR Code in the picture, corners in its pixels. Transparent parts count as white paper. Safe off the UI
    /// thread for a frozen bitmap.
    /// </summary>
    public static IReadOnlyList<QrResult> Read(BitmapSource image)
    {
        BitmapSource bgra = image.Format == PixelFormats.Bgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight;
        var pixels = new byte[(long)width * height * 4];
        bgra.CopyPixels(pixels, width * 4, 0);

        var gray = new byte[(long)width * height];
        for (int i = 0, p = 0; i < gray.Length; i++, p += 4)
        {
            int luma = (114 * pixels[p] + 587 * pixels[p + 1] + 299 * pixels[p + 2]) / 1000;
            int alpha = pixels[p + 3];
            gray[i] = (byte)((luma * alpha + 255 * (255 - alpha)) / 255);
        }

        return QrReader.Read(gray, width, height);
    }
}
