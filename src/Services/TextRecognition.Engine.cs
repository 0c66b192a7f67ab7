/*
 * Drives the Windows OCR engine through raw vtable calls on WinRT and WIC interface pointers held
 * as nint values. CreateRecognizer gets the OCR statics and builds an engine for the chosen
 * language tag, or else for the profile languages. It wraps the engine, with its maximum image
 * size, in a delegate that recognises PNG bytes. Languages lists the recognizer languages through
 * the same vector and string helpers that Lines uses. Each helper either returns a new reference
 * that the caller must release, or releases what it took in a finally block. Ownership moves by
 * zeroing the local. COM, type-load and DLL failures turn into null or an empty list.
 */
using System.Runtime.InteropServices;
using ZalvoDor.Native;

namespace ZalvoDor.Services;

internal static partial class TextRecognition
{
    // IInspectable takes slots 0-5 of every WinRT vtable.
    private const int Slot_MaxImageDimension = 6;          // IOcrEngineStatics
    /// <summary>
    /// Each slot is a method's position in that interface's vtable. A wrong number calls a
    /// different method through the cast signature, so these must match the interface layouts.
    /// </summary>
    private const int Slot_AvailableRecognizerLanguages = 7;
    private const int Slot_TryCreateFromLanguage = 9;
    private const int Slot_TryCreateFromUserProfileLanguages = 10;
    private const int Slot_CreateLanguage = 6;              // ILanguageFactory
    private const int Slot_LanguageTag = 6;                 // ILanguage
    private const int Slot_DisplayName = 7;
    private const int Slot_RecognizeAsync = 6;              // IOcrEngine
    private const int Slot_Lines = 6;                       // IOcrResult
    private const int Slot_LineText = 7;                    // IOcrLine
    private const int Slot_VectorGetAt = 6;                 // IVectorView<T>
    private const int Slot_VectorSize = 7;
    private const int Slot_CreateFromWICBitmap = 6;         // ISoftwareBitmapNativeFactory
    private const int Slot_CreateBitmapFromMemory = 20;     // IWICImagingFactory (IUnknown takes 0-2)
    private const uint ClsctxInprocServer = 1;

    /// <summary>
    /// The raw buffer belongs to the HSTRING and lives only as long as it does, so ReadString
    /// copies it out before deleting the string.
    /// </summary>
    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern unsafe char* WindowsGetStringRawBuffer(nint hstring, out uint length);

    /// The OCR engine for the chosen language (setting `OcrLanguage`), else for the user's profile languages;
    /// null when Windows has no recognizer for them.
    public static Func<byte[], Task<string?>>? CreateRecognizer()
    {
        nint statics = 0, engine = 0;
        try
        {
            statics = OcrStatics();
            // When the chosen tag gives no engine, or none is set, the next line falls back to the
            // user's profile languages.
            engine = LanguageTag is { } tag ? FromLanguage(statics, tag) : 0;
            if (engine == 0) engine = FromUserProfile(statics);
            if (engine == 0) return null;
            // Engine takes over the engine reference; zeroing the local stops finally releasing
            // it. The statics are still released, because only their maximum dimension is kept.
            var held = new Engine(engine, MaxImageDimension(statics));
            engine = 0;
            // Every call of the returned delegate runs on this same held engine.
            return async png => await RecognizeAsync(held, png);
        }
        catch (Exception error) when (error is COMException or TypeLoadException or EntryPointNotFoundException or DllNotFoundException)
        {
            // Only these exception types mean OCR is unavailable; any other exception propagates
            // to the caller.
            return null;
        }
        finally
        {
            WinRt.Release(ref engine);
            WinRt.Release(ref statics);
        }
    }

    /// The languages Windows can read, as tag and display name; empty when OCR is unavailable.
    public static IReadOnlyList<(string Tag, string Name)> Languages
    {
        get
        {
            nint statics = 0, list = 0;
            try
            {
                statics = OcrStatics();
                // The vector is a new reference, released in finally after each element has been
                // read.
                list = Call(statics, Slot_AvailableRecognizerLanguages);
                var languages = new List<(string, string)>();
                foreach (var language in Items(list))
                {
                    // The foreach variable can't be passed by ref, so it is copied. Each language
                    // is released right after its two strings are read, even if reading one
                    // throws.
                    var held = language;
                    try { languages.Add((ReadString(held, Slot_LanguageTag), ReadString(held, Slot_DisplayName))); }
                    finally { WinRt.Release(ref held); }
                }
                return languages;
            }
            catch (Exception error) when (error is COMException or TypeLoadException or EntryPointNotFoundException or DllNotFoundException)
            {
                return [];
            }
            finally
            {
                WinRt.Release(ref list);
                WinRt.Release(ref statics);
            }
        }
    }

    private static unsafe uint MaxImageDimension(nint statics)
    {
        uint max;
        // The getter writes into the stack local; a failed HRESULT throws before the value is
        // used.
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint*, int>)WinRt.Slot(statics, Slot_MaxImageDimension))(statics, &max));
        return max;
    }

    private static unsafe nint FromLanguage(nint statics, string tag)
    {
        nint factory = 0, language = 0, name = 0;
        try
        {
            factory = WinRt.Factory("Windows.Globalization.Language", IID_ILanguageFactory);
            // The HSTRING made from the tag is deleted in finally on every path.
            Marshal.ThrowExceptionForHR(WinRt.WindowsCreateString(tag, tag.Length, out name));
            nint created;
            // A failed CreateLanguage returns 0 instead of throwing, so the caller moves on to the
            // profile languages.
            if (((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)WinRt.Slot(factory, Slot_CreateLanguage))(factory, name, &created) < 0)
                return 0;
            language = created;
            nint engine;
            // A successful call can still produce a null engine when Windows has no recognizer for
            // the language; callers treat 0 as "no engine".
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)WinRt.Slot(statics, Slot_TryCreateFromLanguage))(statics, language, &engine));
            return engine;
        }
        finally
        {
            if (name != 0) WinRt.WindowsDeleteString(name);
            WinRt.Release(ref language);
            WinRt.Release(ref factory);
        }
    }

    private static unsafe nint FromUserProfile(nint statics)
    {
        nint engine;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRt.Slot(statics, Slot_TryCreateFromUserProfileLanguages))(statics, &engine));
        return engine;
    }

    /// A SoftwareBitmap over a WIC bitmap holding a copy of the premultiplied BGRA pixels.
    private static unsafe nint CreateSoftwareBitmap(byte[] pbgra, int width, int height)
    {
        nint wic = 0, bitmap = 0, factory = 0;
        try
        {
            Marshal.ThrowExceptionForHR(CoCreateInstance(in CLSID_WICImagingFactory, 0, ClsctxInprocServer, in IID_IWICImagingFactory, out wic));
            var format = GUID_WICPixelFormat32bppPBGRA;
            // The managed array is pinned only for the one call that builds the WIC bitmap from
            // it.
            fixed (byte* pixels = pbgra)
            {
                nint created;
                // The stride is width × 4 bytes, and the size passed is the whole array; 100×50
                // pixels gives a stride of 400 and 20 000 bytes.
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint, uint, Guid*, uint, uint, byte*, nint*, int>)
                    WinRt.Slot(wic, Slot_CreateBitmapFromMemory))(wic, (uint)width, (uint)height, &format, (uint)width * 4, (uint)pbgra.Length, pixels, &created));
                bitmap = created;
            }
            factory = WinRt.Factory("Windows.Graphics.Imaging.SoftwareBitmap", IID_ISoftwareBitmapNativeFactory);
            var iid = IID_ISoftwareBitmap;
            nint software;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, int, Guid*, nint*, int>)
                WinRt.Slot(factory, Slot_CreateFromWICBitmap))(factory, bitmap, 1, &iid, &software));
            // Only the SoftwareBitmap reference goes to the caller. The WIC factory, the WIC
            // bitmap and the SoftwareBitmap factory are released in finally.
            return software;
        }
        finally
        {
            WinRt.Release(ref factory);
            WinRt.Release(ref bitmap);
            WinRt.Release(ref wic);
        }
    }

    /// Starts IOcrEngine.RecognizeAsync; the caller waits on and releases the operation.
    private static unsafe nint StartRecognize(nint engine, nint bitmap)
    {
        nint operation;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)WinRt.Slot(engine, Slot_RecognizeAsync))(engine, bitmap, &operation));
        return operation;
    }

    /// The text of each OcrLine of a result, in reading order.
    private static IEnumerable<string> Lines(nint result)
    {
        var lines = Call(result, Slot_Lines);
        try
        {
            var texts = new List<string>();
            foreach (var line in Items(lines))
            {
                var held = line;
                try { texts.Add(ReadString(held, Slot_LineText)); }
                finally { WinRt.Release(ref held); }
            }
            // The method doesn't use yield, so the list is complete before finally releases the
            // vector.
            return texts;
        }
        finally { WinRt.Release(ref lines); }
    }

    /// The elements of an IVectorView, each a new reference the caller releases.
    private static unsafe List<nint> Items(nint vector)
    {
        uint size;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint*, int>)WinRt.Slot(vector, Slot_VectorSize))(vector, &size));
        // The vector's size sets the list's capacity, and the loop reads indices 0 to size − 1.
        var items = new List<nint>((int)size);
        for (uint i = 0; i < size; i++)
        {
            nint item;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)WinRt.Slot(vector, Slot_VectorGetAt))(vector, i, &item));
            items.Add(item);
        }
        return items;
    }

    /// A getter returning an object: a new reference the caller releases.
    private static unsafe nint Call(nint com, int slot)
    {
        nint value;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRt.Slot(com, slot))(com, &value));
        return value;
    }

    /// A getter returning an HSTRING, read and freed.
    private static unsafe string ReadString(nint com, int slot)
    {
        nint hstring;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRt.Slot(com, slot))(com, &hstring));
        try
        {
            var buffer = WindowsGetStringRawBuffer(hstring, out var length);
            // A null raw buffer yields an empty string; any other buffer is copied for exactly its
            // reported length.
            return buffer == null ? "" : new string(buffer, 0, (int)length);
        }
        finally { if (hstring != 0) WinRt.WindowsDeleteString(hstring); }
    }
}
