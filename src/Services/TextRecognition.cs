/*
 * Turns a WPF bitmap into text with the Windows OCR engine. ReadAsync gets a recognizer from
 * CreateRecognizer and gives null when none is available; otherwise it passes the image along as
 * PNG bytes. RecognizeAsync decodes the PNG into premultiplied BGRA pixels, no larger than the
 * engine's maximum dimension, and wraps them in a software bitmap. It then starts recognition,
 * awaits it and joins the result lines with "\n". Every native object it creates is released in a
 * finally block. LanguageTag keeps the chosen OCR language in the settings store.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Native;

namespace ZalvoDor.Services;

/// <summary>Reads the text out of an image with the Windows OCR engine, called in-process through the Windows Runtime.</summary>
internal static partial class TextRecognition
{
    /// <summary>
    /// Owns the native engine pointer and releases it in its finalizer. The wrapper must therefore
    /// stay reachable for as long as Pointer is in use.
    /// </summary>
    private sealed class Engine(nint engine, uint maxDimension)
    {
        private nint _engine = engine;
        public readonly uint MaxDimension = maxDimension;
        public nint Pointer => _engine;
        ~Engine() => WinRt.Release(ref _engine);
    }

    private static readonly Guid IID_IOcrEngineStatics = new("5BFFA85A-3384-3540-9940-699120D428A8");
    private static readonly Guid IID_ILanguageFactory = new("9B0252AC-0C27-44F8-B792-9793FB66C63E");
    private static readonly Guid IID_ISoftwareBitmapNativeFactory = new("C3C181EC-2914-4791-AF02-02D224A10B43");
    private static readonly Guid IID_ISoftwareBitmap = new("689E0708-7EEF-483F-963F-DA938818E073");
    private static readonly Guid CLSID_WICImagingFactory = new("317d06e8-5f24-433d-bdf7-79ce68d8abc2");
    private static readonly Guid IID_IWICImagingFactory = new("ec5ec8a9-c395-4314-9c77-54d7a935ff70");
    private static readonly Guid GUID_WICPixelFormat32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoCreateInstance(
        in Guid clsid,
        nint outer,
        uint context,
        in Guid iid,
        out nint instance);

    private static (byte[] Pixels, int Width, int Height) Decode(
        byte[] png,
        uint max)
    {
        BitmapSource source;
        using (var stream = new MemoryStream(png))
            source = new PngBitmapDecoder(
                stream,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad)
                .Frames[0];

        var width = source.PixelWidth;
        var height = source.PixelHeight;
        // A max of 0 means no limit. Example: a 4000x1000 image with max 2000 gives scale min(0.5,
        // 2) = 0.5, so it becomes 2000x500.
        if (max > 0 && (width > max || height > max))
        {
            var scale = Math.Min(
                max / (double)width,
                max / (double)height);
            // Math.Max(1, ...) keeps a thin image from shrinking to zero pixels. Example: 10000x1
            // with max 2000 gives a height of (int)0.2 = 0, which is raised to 1.
            source = new TransformedBitmap(
                source,
                new ScaleTransform(
                    Math.Max(1, (int)(width * scale)) / (double)width,
                    Math.Max(1, (int)(height * scale)) / (double)height));
        }

        // Converting to Pbgra32 guarantees four bytes per pixel, which the buffer size and stride
        // below depend on.
        if (source.Format != PixelFormats.Pbgra32)
            source = new FormatConvertedBitmap(
                source,
                PixelFormats.Pbgra32,
                null,
                0);

        // Read again because scaling changed the pixel size.
        width = source.PixelWidth;
        height = source.PixelHeight;
        var pixels = new byte[width * height * 4];
        source.CopyPixels(
            new Int32Rect(0, 0, width, height),
            pixels,
            width * 4,
            0);
        return (pixels, width, height);
    }

    private static nint OcrStatics() => WinRt.Factory(
        "Windows.Media.Ocr.OcrEngine",
        IID_IOcrEngineStatics);

    public static async Task<string?> ReadAsync(BitmapSource image)
    {
        var recognizer = CreateRecognizer();
        return recognizer == null ? null : await recognizer(ImageOutput.EncodePng(image));
    }

    private static async Task<string> RecognizeAsync(
        Engine engine,
        byte[] png)
    {
        var (pixels, width, height) = Decode(png, engine.MaxDimension);
        var bitmap = CreateSoftwareBitmap(pixels, width, height);
        // Both start at zero so the finally block can run even if StartRecognize or the wait
        // throws before they are assigned.
        var operation = IntPtr.Zero;
        var result = IntPtr.Zero;
        try
        {
            operation = StartRecognize(engine.Pointer, bitmap);
            await WinRt.WaitAsync(operation, 5);
            result = WinRt.GetResults(operation);
            // Placed after GetResults so the finalizer cannot release the engine while recognition
            // is still using its pointer.
            GC.KeepAlive(engine);
            return string.Join("\n", Lines(result));
        }
        finally
        {
            WinRt.Release(ref result);
            WinRt.Release(ref operation);
            WinRt.Close(ref bitmap);
        }
    }

    public static string? LanguageTag
    {
        // A missing or empty setting reads as null, and the setter stores null as an empty string,
        // so null round-trips.
        get => Settings.Get("OcrLanguage") is { Length: > 0 } tag ? tag : null;
        set => Settings.Set("OcrLanguage", value ?? "");
    }
}
