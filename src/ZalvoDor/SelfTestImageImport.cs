/*
 * Builds test images on disk and checks three loading properties in order. An oversized PNG header
 * must be refused by ImageOutput.Load and QrImages.Load without a large allocation. EXIF
 * orientations 1 to 8 in JPEG and TIFF must be applied on load and gone after saving. An embedded
 * colour profile must be converted on load. Runs synchronously: each check appends a PASS line or
 * throws, the first throw stops the rest, and the report is written and the app shut down with 0
 * or 1 either way.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Proves the decode, orientation and colour-profile contract headlessly,
/// writing the outcome to a report in the given folder.
/// </summary>
internal static class SelfTestImageImport
{
    /// <summary>
    /// StoredAt hard-codes W - 1 = 47 and H - 1 = 31, so changing these sizes means changing those
    /// constants too.
    /// </summary>
    const int W = 48;
    const int H = 32;

    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-image-import")
        {
            return false;
        }

        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        List<string> report = [];
        int code = 1;
        try
        {
            Oversized(folder, report);
            foreach (string extension in new[] { "jpg", "tif" })
            {
                for (ushort orientation = 1; orientation <= 8; orientation++)
                {
                    Orientation(folder, extension, orientation, report);
                }
            }
            Profile(folder, report);
            code = 0;
        }
        catch (Exception exception)
        {
            report.Add(exception.ToString());
        }

        File.WriteAllLines(Path.Combine(folder, "image-import-report.txt"), report);
        App.Instance.Shutdown(code);
        // Returns true after Shutdown has been requested, so the switch counts as handled even
        // when a check failed.
        return true;
    }

    internal static byte[] OversizedPng()
    {
        using MemoryStream stream = new();
        // The eight-byte PNG signature.
        stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

        byte[] header = new byte[13];
        // 30,000 by 30,000 is 900 megapixels; at four bytes a pixel that is 3.6 billion bytes,
        // about 3,433 MiB.
        BinaryPrimitives.WriteUInt32BigEndian(header, 30_000);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), 30_000);
        // Bit depth 8 and colour type 6 (RGBA); the last three bytes stay zero for the default
        // compression, filter and interlace methods.
        header[8] = 8;
        header[9] = 6;
        Chunk(stream, "IHDR", header);

        MemoryStream image = new();
        // The compressed data is only 16 zero bytes, far short of the image, so passing requires
        // refusal from the IHDR size. leaveOpen keeps the MemoryStream readable after the zlib
        // stream is disposed.
        using (ZLibStream zlib = new(image, CompressionLevel.Fastest, true))
        {
            zlib.Write(new byte[16]);
        }
        Chunk(stream, "IDAT", image.ToArray());
        Chunk(stream, "IEND", []);
        return stream.ToArray();
    }

    static void Oversized(string folder, List<string> report)
    {
        string path = Path.Combine(folder, "oversized.png");
        File.WriteAllBytes(path, OversizedPng());

        // Collecting first gives a settled baseline; the later reading skips collection, so
        // anything allocated during the attempt is still counted.
        long before = GC.GetTotalMemory(true);
        try
        {
            ImageOutput.Load(path);
            // This exception is not an ImageTooLargeException, so it escapes the catch below and
            // fails the run.
            throw new InvalidOperationException("A 900 megapixel header was decoded.");
        }
        catch (ImageTooLargeException)
        {
        }

        long growth = GC.GetTotalMemory(false) - before;
        // The 64 MiB allowance is far below the roughly 3.4 GiB a decoded image would need.
        if (growth > 64 * 1024 * 1024)
        {
            throw new InvalidOperationException(
                $"Refusing the oversized image still took {growth / 1048576} MiB.");
        }

        byte[] data = File.ReadAllBytes(path);
        try
        {
            // The QR path gets the same bytes from memory and must refuse the same way.
            QrImages.Load(data);
            throw new InvalidOperationException("QR input decoded a 900 megapixel header.");
        }
        catch (ImageTooLargeException)
        {
        }

        report.Add($"oversized: refused from header, managed growth {growth / 1024} KiB PASS");
    }

    static void Chunk(Stream stream, string type, byte[] data)
    {
        Span<byte> lengthBytes = stackalloc byte[4];
        // The length counts only the data, not the four type bytes. The CRC that follows covers
        // type and data, as PNG requires.
        BinaryPrimitives.WriteUInt32BigEndian(lengthBytes, (uint)data.Length);
        stream.Write(lengthBytes);
        byte[] typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        stream.Write(typeAndData);
        // Reuses the same four-byte span for the CRC.
        BinaryPrimitives.WriteUInt32BigEndian(lengthBytes, Crc32(typeAndData));
        stream.Write(lengthBytes);
    }

    static uint Crc32(byte[] data)
    {
        // Reflected CRC-32 computed bit by bit, starting from all ones and inverted at the end.
        uint crc = uint.MaxValue;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) == 0 ? crc >> 1 : (crc >> 1) ^ 0xedb88320;
            }
        }
        return ~crc;
    }

    // A small source image: top red and green, bottom blue and white,
    // so every orientation lands on a distinct pixel.
    static BitmapSource Source()
    {
        const int width = W, height = H;
        byte[] pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // The quadrant index is row * 2 + column, with rows split at y 16 and columns at x
                // 24; pixel (30, 20) takes Quadrants[3].
                var (r, g, b) = Quadrants[(y < 16 ? 0 : 2) + (x >= 24 ? 1 : 0)];
                int i = (y * width + x) * 4;
                // Bgra32 byte order is blue, green, red, alpha.
                pixels[i] = b; pixels[i + 1] = g; pixels[i + 2] = r; pixels[i + 3] = 255;
            }
        }
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32,
            null, pixels, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    // Where canonical pixel (x, y) is stored under an EXIF orientation.
    static (int X, int Y) StoredAt(ushort o, int dx, int dy) => o switch
    {
        2 => (47 - dx, dy), 3 => (47 - dx, 31 - dy), 4 => (dx, 31 - dy),
        5 => (dy, dx), 6 => (dy, 31 - dx), 7 => (47 - dy, 31 - dx), 8 => (47 - dy, dx),
        _ => (dx, dy)
    };

    static void Orientation(string folder, string format, ushort orientation, List<string> report)
    {
        string path = Path.Combine(folder, $"orientation-{orientation}.{format}");
        // Quality 100 keeps JPEG loss low, but it is still lossy, hence the tolerance in the pixel
        // check below.
        BitmapEncoder encoder = format == "jpg"
            ? new JpegBitmapEncoder { QualityLevel = 100 } : new TiffBitmapEncoder();
        var metadata = new BitmapMetadata(format == "jpg" ? "jpg" : "tiff");
        // Tag 274 is the EXIF orientation; JPEG keeps it under the APP1 IFD, TIFF in its own IFD.
        // The pixels are written unrotated, so only this tag tells Load how to present them.
        metadata.SetQuery(format == "jpg" ? "/app1/ifd/{ushort=274}" : "/ifd/{ushort=274}", orientation);
        encoder.Frames.Add(BitmapFrame.Create(Source(), null, metadata, null));
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }

        BitmapSource loaded = ImageOutput.Load(path);
        // Orientations 5 to 8 swap the axes, so the 48x32 source must load as 32x48.
        bool transposed = orientation >= 5;
        int width = transposed ? H : W;
        int height = transposed ? W : H;
        if (loaded.PixelWidth != width || loaded.PixelHeight != height)
        {
            throw new InvalidOperationException(
                $"{format} orientation {orientation}: loaded {loaded.PixelWidth}x{loaded.PixelHeight}, expected {width}x{height}.");
        }

        // Every canonical corner must present its colour wherever it was stored.
        byte[] pixels = new byte[width * height * 4];
        loaded.CopyPixels(pixels, width * 4, 0);
        // Samples sit two pixels in from each displayed corner, well inside one quadrant.
        foreach ((int x, int y) in new[] { (2, 2), (width - 3, 2), (2, height - 3), (width - 3, height - 3) })
        {
            // Maps the displayed position back to its place in Source. For orientation 6, (2, 2)
            // maps to (2, 29), the bottom-left blue quadrant.
            var (sx, sy) = StoredAt(orientation, x, y);
            var (r, g, b) = Quadrants[(sy < 16 ? 0 : 2) + (sx >= 24 ? 1 : 0)];
            int i = (y * width + x) * 4;
            // A tolerance of 12 per channel absorbs JPEG error; bytes 2, 1 and 0 are red, green
            // and blue.
            if (Math.Abs(pixels[i + 2] - r) > 12 || Math.Abs(pixels[i + 1] - g) > 12 || Math.Abs(pixels[i] - b) > 12)
            {
                throw new InvalidOperationException(
                    $"{format} orientation {orientation}: pixel {x},{y} is {pixels[i + 2]},{pixels[i + 1]},{pixels[i]}, expected {(r, g, b)}.");
            }
        }

        // Saving normalises the orientation away, so the converted copy is upright too.
        string saved = Path.Combine(folder, $"saved-{orientation}.{format}");
        // The save target is always a .jpg, for both source formats.
        ImageOutput.Save(loaded, Path.ChangeExtension(saved, "jpg"), 95, true);
        using (var stream = File.OpenRead(Path.ChangeExtension(saved, "jpg")))
        {
            BitmapFrame decoded = BitmapDecoder.Create(stream,
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            object? tag = (decoded.Metadata as BitmapMetadata)?.GetQuery("/app1/ifd/{ushort=274}");
            // A missing tag counts as upright. Comparing the width alone catches a result whose
            // axes were swapped back.
            if (decoded.PixelWidth != width || (tag != null && Convert.ToInt32(tag) != 1))
            {
                throw new InvalidOperationException($"{format} orientation {orientation}: the saved file would display turned.");
            }
        }
        report.Add($"{format} orientation {orientation}: {width}x{height} PASS");
    }

    // A wide-gamut image must reach untagged consumers in sRGB, not as raw
    // numbers a monitor then reads through the wrong curve.
    static void Profile(string folder, List<string> report)
    {
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "spool", "drivers", "color", "Acer XF270H B.icm");
        // A missing profile is reported as SKIPPED and does not fail the run.
        if (!File.Exists(profile))
        {
            report.Add("profile: SKIPPED, the wide-gamut test profile is not installed on this machine");
            return;
        }
        byte[] pixels = new byte[8 * 8 * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // In Bgra32 these bytes give red 40, green 100 and blue 200 for all 64 pixels.
            pixels[i] = 200; pixels[i + 1] = 100; pixels[i + 2] = 40; pixels[i + 3] = 255;
        }
        var image = BitmapSource.Create(8, 8, 96, 96, PixelFormats.Bgra32,
            null, pixels, 8 * 4);
        PngBitmapEncoder encoder = new();
        // Embeds the profile as the PNG frame's colour context.
        encoder.Frames.Add(BitmapFrame.Create(image, null, null,
            new ReadOnlyCollection<ColorContext>([new(new Uri(profile))])));
        string path = Path.Combine(folder, "profiled.png");
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }

        byte[] raw = new byte[4];
        using (var stream = File.OpenRead(path))
        {
            // The reference decodes with the embedded profile ignored, then converts explicitly
            // from the profile to the default Bgra32 context, which the report treats as sRGB.
            BitmapFrame frame = BitmapDecoder.Create(stream,
                BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            new ColorConvertedBitmap(frame, new ColorContext(new Uri(profile)),
                new ColorContext(PixelFormats.Bgra32), PixelFormats.Bgra32).CopyPixels(
                    new Int32Rect(0, 0, 1, 1), raw, 4, 0);
        }
        byte[] loaded = new byte[4];
        ImageOutput.Load(path).CopyPixels(new Int32Rect(0, 0, 1, 1), loaded, 4, 0);
        // Every byte of the first pixel, alpha included, must lie within 2 of the reference.
        if (raw.Zip(loaded).Any(p => Math.Abs(p.First - p.Second) > 2))
        {
            throw new InvalidOperationException(
                $"profile: loaded {Convert.ToHexString(loaded)}, sRGB is {Convert.ToHexString(raw)}.");
        }
        report.Add($"profile: converted to sRGB {Convert.ToHexString(loaded)} PASS");
    }

    /// <summary>
    /// Ordered top-left, top-right, bottom-left, bottom-right to match the row * 2 + column index.
    /// </summary>
    static readonly (byte R, byte G, byte B)[] Quadrants =
    [
        (230, 30, 30), (30, 200, 40), (30, 40, 220), (250, 250, 250)
    ];
}
