/*
 * Drives Windows.Graphics.Capture through raw vtable calls. Factories and statics are activated
 * per call and released before returning, while items, pools, sessions, frames and textures come
 * back as references the caller owns. CreateSession needs a pool and an item, the pool is sized by
 * ItemSize, and ConfigureSession and StartCapture act on the session; frames are then polled with
 * TryGetNextFrame and read with FrameContentSize and FrameTexture. IsSupported and
 * RequestBorderless keep process-wide state: a cached answer and a once-only flag.
 */
using System.Runtime.InteropServices;

namespace ZalvoDor.Native;

/// Capture items, frame pools, sessions and frames of Windows.Graphics.Capture, called through their vtables.
internal static partial class GraphicsCapture
{
    // Runtime classes whose statics and interop factories are activated here.
    private const string ClassItem = "Windows.Graphics.Capture.GraphicsCaptureItem";
    private const string ClassSession = "Windows.Graphics.Capture.GraphicsCaptureSession";
    private const string ClassFramePool = "Windows.Graphics.Capture.Direct3D11CaptureFramePool";
    private const string ClassAccess = "Windows.Graphics.Capture.GraphicsCaptureAccess";

    // IUnknown takes slots 0-2; IInspectable adds 3-5, so WinRT members start at 6.
    private const int Slot_InteropCreateForWindow = 3, Slot_InteropCreateForMonitor = 4;
    /// <summary>
    /// Slot 3 because the DXGI access interface derives straight from IUnknown, as do the interop
    /// slots above.
    /// </summary>
    private const int Slot_DxgiGetInterface = 3;
    private const int Slot_ItemSize = 7;
    private const int Slot_SessionIsSupported = 6;
    private const int Slot_PoolCreateFreeThreaded = 6;
    private const int Slot_PoolTryGetNextFrame = 7, Slot_PoolCreateCaptureSession = 10;
    private const int Slot_SessionStartCapture = 6;
    /// <summary>
    /// Both are slot 7 but of different interfaces, the session's second and third versions queried
    /// in ConfigureSession.
    /// </summary>
    private const int Slot_PutCursorCaptureEnabled = 7, Slot_PutBorderRequired = 7;
    private const int Slot_FrameSurface = 6, Slot_FrameContentSize = 8;
    private const int Slot_RequestAccessAsync = 6;

    private const int AccessKindBorderless = 0;

    /// <summary>
    /// The query runs once, on the first IsSupported read, and false is cached as well as true.
    /// </summary>
    private static readonly Lazy<bool> Supported = new(QuerySupported);
    /// <summary>
    /// Set to 1 by the first RequestBorderless call even when its request fails, so later calls
    /// return at once.
    /// </summary>
    private static int _borderlessAsked;

    /// Whether this Windows offers graphics capture; false where the Windows Runtime is unavailable.
    internal static bool IsSupported => Supported.Value;

    private static unsafe bool QuerySupported()
    {
        try
        {
            // Any failure to activate, such as no Windows Runtime, is caught below and reported as
            // false.
            nint statics = WinRt.Factory(ClassSession, IID_IGraphicsCaptureSessionStatics);
            try
            {
                byte supported;
                // The WinRT boolean comes back as one byte; support needs a successful HRESULT and
                // a nonzero byte.
                return ((delegate* unmanaged[Stdcall]<nint, byte*, int>)WinRt.Slot(statics, Slot_SessionIsSupported))(statics, &supported) >= 0
                    && supported != 0;
            }
            finally { WinRt.Release(ref statics); }
        }
        catch { return false; }
    }

    /// A GraphicsCaptureItem for a window (window true) or a monitor; throws when Windows refuses the handle.
    internal static unsafe nint CreateItem(bool window, nint handle)
    {
        if (handle == 0) throw new ArgumentException(window ? "No window to capture." : "No monitor to capture.", nameof(handle));
        nint interop = WinRt.Factory(ClassItem, IID_IGraphicsCaptureItemInterop);
        try
        {
            Guid iid = IID_IGraphicsCaptureItem;
            nint item;
            // The slot follows the kind of handle; both take the handle, the wanted interface and
            // an out pointer.
            int hr = ((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)WinRt.Slot(interop,
                window ? Slot_InteropCreateForWindow : Slot_InteropCreateForMonitor))(interop, handle, &iid, &item);
            Marshal.ThrowExceptionForHR(hr);
            // A success code with no item also throws, so callers only ever get a nonzero pointer.
            if (item == 0) throw new InvalidOperationException("Windows gave no capture item.");
            return item;
        }
        finally { WinRt.Release(ref interop); }
    }

    /// Asks once for capture without the yellow border, waiting at most timeoutMs; never throws.
    internal static unsafe void RequestBorderless(int timeoutMs)
    {
        // Exchange returns the previous value, so only the first caller on any thread gets past
        // here.
        if (Interlocked.Exchange(ref _borderlessAsked, 1) != 0) return;
        nint statics = 0, operation = 0;
        try
        {
            statics = WinRt.Factory(ClassAccess, IID_IGraphicsCaptureAccessStatics);
            nint op;
            if (((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)WinRt.Slot(statics, Slot_RequestAccessAsync))(statics, AccessKindBorderless, &op) < 0)
                return;
            operation = op;
            // Milliseconds are rounded up to whole seconds, at least one, for WaitAsync's own
            // deadline; e.g. 2500 ms gives 3 s and 0 ms gives 1 s.
            var wait = WinRt.WaitAsync(operation, Math.Max(1, (timeoutMs + 999) / 1000));
            // Wait returns after at most timeoutMs; a failed, cancelled or timed-out request
            // surfaces as an exception, which is swallowed.
            try { wait.Wait(timeoutMs); } catch { }
            // Reading t.Exception marks a later fault as observed, so a wait still running past
            // timeoutMs leaves no unobserved task exception.
            _ = wait.ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
        }
        catch { }
        finally
        {
            WinRt.Release(ref operation);
            WinRt.Release(ref statics);
        }
    }

    /// The current size of a capture item in physical pixels.
    internal static unsafe SizeInt32 ItemSize(nint item)
    {
        SizeInt32 size;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, SizeInt32*, int>)WinRt.Slot(item, Slot_ItemSize))(item, &size));
        return size;
    }

    /// A free-threaded BGRA frame pool on the WinRT device, so frames can be taken from any thread.
    internal static unsafe nint CreateFreeThreadedPool(nint winrtDevice, int buffers, SizeInt32 size)
    {
        nint statics = WinRt.Factory(ClassFramePool, IID_IFramePoolStatics2);
        try
        {
            nint pool;
            // The pool uses BGRA pixels, with buffers frames, each of the given size.
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, int, int, SizeInt32, nint*, int>)WinRt.Slot(statics,
                Slot_PoolCreateFreeThreaded))(statics, winrtDevice, PixelFormatBgra8, buffers, size, &pool));
            return pool;
        }
        finally { WinRt.Release(ref statics); }
    }

    internal static unsafe nint CreateSession(nint pool, nint item)
    {
        nint session;
        // The pool creates the session for the given item; the caller owns the returned reference.
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)WinRt.Slot(pool, Slot_PoolCreateCaptureSession))(pool, item, &session));
        return session;
    }

    /// Turns the cursor on or off (throws where that fails) and, where Windows has the switch, the border off.
    internal static unsafe void ConfigureSession(nint session, bool includeCursor)
    {
        Guid iid2 = IID_IGraphicsCaptureSession2;
        // The cursor switch needs the second session interface; its absence or a failing set
        // throws.
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(session, in iid2, out nint session2));
        try
        {
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, byte, int>)WinRt.Slot(session2, Slot_PutCursorCaptureEnabled))(
                session2, includeCursor ? (byte)1 : (byte)0));
        }
        finally { Marshal.Release(session2); }

        Guid iid3 = IID_IGraphicsCaptureSession3;
        // The border switch is optional: without the third interface the method returns with the
        // cursor already set, and the setter's HRESULT is ignored.
        if (Marshal.QueryInterface(session, in iid3, out nint session3) < 0) return;
        try { ((delegate* unmanaged[Stdcall]<nint, byte, int>)WinRt.Slot(session3, Slot_PutBorderRequired))(session3, 0); }
        finally { Marshal.Release(session3); }
    }

    internal static unsafe void StartCapture(nint session) =>
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, int>)WinRt.Slot(session, Slot_SessionStartCapture))(session));

    /// The next frame of the pool, or 0 when none has arrived.
    internal static unsafe nint TryGetNextFrame(nint pool)
    {
        // Starts at zero so an empty pool, which succeeds with no frame, returns 0; callers check
        // before use.
        nint frame = 0;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRt.Slot(pool, Slot_PoolTryGetNextFrame))(pool, &frame));
        return frame;
    }

    internal static unsafe SizeInt32 FrameContentSize(nint frame)
    {
        SizeInt32 size;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, SizeInt32*, int>)WinRt.Slot(frame, Slot_FrameContentSize))(frame, &size));
        return size;
    }

    /// The ID3D11Texture2D behind a capture frame's surface: a new reference the caller releases.
    internal static unsafe nint FrameTexture(nint frame)
    {
        nint surface = 0, access = 0;
        try
        {
            // The surface and the access interface are intermediate references released in the
            // finally; only the texture is handed out.
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRt.Slot(frame, Slot_FrameSurface))(frame, &surface));
            Guid accessIid = IID_IDirect3DDxgiInterfaceAccess;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(surface, in accessIid, out access));
            Guid textureIid = IID_ID3D11Texture2D;
            nint texture;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)WinRt.Slot(access, Slot_DxgiGetInterface))(access, &textureIid, &texture));
            return texture;
        }
        finally
        {
            WinRt.Release(ref access);
            WinRt.Release(ref surface);
        }
    }
}
