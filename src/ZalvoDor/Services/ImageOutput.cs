using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

/// Encodes, saves, loads and copies pictures: PNG and JPEG out, any WIC format in.
internal static class ImageOutput
{
    private const long MaxPixels = 100_000_000L;

    /// Writes a PNG of any pixel format, replacing the file.
    public static void SavePng(BitmapSource image, string path) =>
        OutputFiles.WriteAtomic(path, true, stream => WritePng(image, stream));

    public static byte[] EncodePng(BitmapSource image)
    {
        using var stream = new MemoryStream();
        WritePng(image, stream);
        return stream.ToArray();
    }

    /// Saves as PNG or JPEG by the extension; anything else is refused before the file is touched.
    public static void Save(BitmapSource image, string path, int quality, bool overwrite = false)
    {
        var jpeg = IsJpeg(path);
        OutputFiles.WriteAtomic(path, overwrite, stream => Write(image, stream, jpeg, quality));
    }

    /// Creates the folder and saves under "name", or "name (2)" and on when that is taken. Returns the path.
    public static string SaveUnique(BitmapSource image, string folder, string name, int quality)
    {
        var jpeg = IsJpeg(name);
        return OutputFiles.WriteUnique(folder, name, stream => Write(image, stream, jpeg, quality));
    }

    /// Reads the first frame upright and in sRGB as frozen Bgra32, without keeping the file open.
    public static BitmapSource Load(string path)
    {
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        var probeDecoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
        var probe = probeDecoder.Frames[0];
        CheckSize(probe.PixelWidth, probe.PixelHeight, MaxPixels);
        var orientation = Orientation(probeDecoder, probe);
        ColorContext? profile = null;
        try { profile = probe.ColorContexts is { Count: > 0 } contexts ? contexts[0] : null; }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or COMException) { }

        stream.Position = 0;
        BitmapSource frame = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.OnLoad).Frames[0];
        if (profile is not null)
        {
            try { frame = new ColorConvertedBitmap(frame, profile, new ColorContext(PixelFormats.Bgra32), PixelFormats.Bgra32); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or InvalidOperationException or COMException) { }
        }
        if (Upright(orientation) is { } transform) frame = new TransformedBitmap(frame, transform);
        return Frozen(frame);
    }

    /// True only for a single-frame PNG or JPEG whose container matches its extension.
    public static bool CanSaveInPlace(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg")) return false;
        try
        {
            var bytes = File.ReadAllBytes(path);
            using var stream = new MemoryStream(bytes);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
            var matches = extension == ".png" ? decoder is PngBitmapDecoder && !IsAnimatedPng(bytes) : decoder is JpegBitmapDecoder;
            return matches && decoder.Frames.Count == 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException
            or FileFormatException or ArgumentException or COMException or InvalidOperationException)
        {
            return false;
        }
    }

    /// An APNG carries an animation control chunk (acTL) before its first image data; Windows decodes only its first frame.
    private static bool IsAnimatedPng(byte[] png)
    {
        for (int at = 8; at + 8 <= png.Length;)
        {
            int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            var type = png.AsSpan(at + 4, 4);
            if (type.SequenceEqual("acTL"u8)) return true;
            if (type.SequenceEqual("IDAT"u8) || length < 0) return false;
            at += 12 + length;
        }
        return false;
    }

    public static bool TryCopy(BitmapSource image, out string? error) => TryCopy(image, null, out error);

    /// Puts the picture on the clipboard as a DIB and a "PNG" stream, plus the file when given. STA only.
    public static bool TryCopy(BitmapSource image, string? filePath, out string? error)
    {
        var data = new DataObject();
        data.SetImage(Frozen(image));
        data.SetData("PNG", new MemoryStream(EncodePng(image)), false);
        if (filePath is not null && File.Exists(filePath))
            data.SetFileDropList(new StringCollection { Path.GetFullPath(filePath) });
        error = null;
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(data, true);
                error = null;
                return true;
            }
            catch (ExternalException busy)
            {
                // Another program holds the clipboard open; it is usually free again at once.
                error = busy.Message;
                Thread.Sleep(50);
            }
        }
        return false;
    }

    /// Throws ImageTooLargeException when the picture has more than max pixels.
    public static void CheckSize(int width, int height, long max)
    {
        if ((long)width * height > max) throw new ImageTooLargeException(width, height, max);
    }

    private static bool IsJpeg(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => false,
        ".jpg" or ".jpeg" => true,
        var other => throw new NotSupportedException($"Pictures can be saved as PNG or JPEG, not '{other}'.")
    };

    private static void Write(BitmapSource image, Stream stream, bool jpeg, int quality)
    {
        if (!jpeg)
        {
            WritePng(image, stream);
            return;
        }
        // A new frame carries no metadata, so no orientation tag turns the saved picture.
        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 10, 100) };
        encoder.Frames.Add(BitmapFrame.Create(Converted(image, PixelFormats.Bgr24)));
        encoder.Save(stream);
    }

    private static void WritePng(BitmapSource image, Stream stream)
    {
        var source = image.Format == PixelFormats.Bgra32 || image.Format == PixelFormats.Bgr32
            || image.Format == PixelFormats.Bgr24 ? image : Converted(image, PixelFormats.Bgra32);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(stream);
    }

    private static BitmapSource Converted(BitmapSource image, PixelFormat format) =>
        image.Format == format ? image : new FormatConvertedBitmap(image, format, null, 0);

    /// Copies the pixels into a frozen Bgra32 bitmap at 96 dpi.
    private static BitmapSource Frozen(BitmapSource image)
    {
        var bgra = Converted(image, PixelFormats.Bgra32);
        int width = bgra.PixelWidth, height = bgra.PixelHeight;
        var pixels = new byte[(long)width * height * 4];
        bgra.CopyPixels(pixels, width * 4, 0);
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        result.Freeze();
        return result;
    }

    /// The EXIF orientation (1–8) of a JPEG or TIFF, else 1.
    private static int Orientation(BitmapDecoder decoder, BitmapFrame frame)
    {
        var query = decoder switch
        {
            JpegBitmapDecoder => "/app1/ifd/{ushort=274}",
            TiffBitmapDecoder => "/ifd/{ushort=274}",
            _ => null
        };
        if (query is null) return 1;
        try
        {
            return (frame.Metadata as BitmapMetadata)?.GetQuery(query) is { } tag
                && Convert.ToInt32(tag) is var value and >= 1 and <= 8 ? value : 1;
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or ArgumentException
            or FormatException or InvalidCastException or COMException)
        {
            return 1;
        }
    }

    /// The turn and flip that bring a picture stored under an EXIF orientation upright.
    private static Transform? Upright(int orientation) => orientation switch
    {
        2 => new ScaleTransform(-1, 1),
        3 => new RotateTransform(180),
        4 => new ScaleTransform(1, -1),
        5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
        6 => new RotateTransform(90),
        7 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(1, -1) } },
        8 => new RotateTransform(270),
        _ => null
    };
}
