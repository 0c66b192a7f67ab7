using System;
using System.Runtime.InteropServices;

namespace ZalvoDor.Native;

/// <summary>
/// Windows.Graphics.Capture plumbing over raw COM interfaces, with the Direct3D 11 device it needs.
/// </summary>
internal static partial class GraphicsCapture {
    // Windows.Graphics.DirectX.DirectXPixelFormat
    internal const int PixelFormatBgra8 = 87;

    internal static readonly Guid IID_IGraphicsCaptureItem = Guid.Parse("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    static readonly Guid IID_IGraphicsCaptureItemInterop = Guid.Parse("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    static readonly Guid IID_IGraphicsCaptureSessionStatics = Guid.Parse("2224A540-5974-49AA-B232-0882536F4CB5");
    static readonly Guid IID_IGraphicsCaptureSession  = Guid.Parse("814E42A9-F70F-4AD7-939B-FDDCC6EB880D");

    static readonly Guid IID_IGraphicsCaptureSession2 = Guid.Parse("2C39AE40-7D2E-5044-804E-8B6799D4CF9E");
    static readonly Guid IID_IGraphicsCaptureSession3 = Guid.Parse("F2CDD966-22AE-5EA1-9596-3A289344C3BE");
    static readonly Guid IID_IGraphicsCaptureAccessStatics = Guid.Parse("743ED370-06EC-5040-A58A-901F0F757095");
    static readonly Guid IID_IFramePoolStatics2 = Guid.Parse("589B103F-6BBC-5DF5-A991-02E28B3B66D5");

    static readonly Guid IID_IDirect3DDxgiInterfaceAccess = Guid.Parse("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    static readonly Guid IID_IDXGIDevice = Guid.Parse("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    internal static readonly Guid IID_ID3D11Texture2D = Guid.Parse("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    // d3d11.dll: a hardware device first, WARP as the fallback.
    [DllImport("d3d11.dll", ExactSpelling = true)]
    static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags,
        IntPtr featureLevels, uint featureLevelCount, uint sdkVersion,
        out IntPtr device, out int featureLevel, out IntPtr context);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    /// <summary>Closes a WinRT reference and clears it.</summary>
    internal static void Close(ref IntPtr com) => WinRt.Close(ref com);

    /// <summary>Creates a capture item for a window.</summary>
    public static IntPtr CreateItemForWindow(IntPtr hwnd) => CreateItem(true, hwnd);

    /// <summary>Creates a capture item for a monitor.</summary>
    public static IntPtr CreateItemForMonitor(IntPtr monitor) => CreateItem(false, monitor);

    /// <summary>Mirrors the Windows.Graphics.SizeInt32 value type.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SizeInt32 {
        /// <summary>
        /// Sequential layout with this field order matches the native struct: two 32-bit integers,
        /// width first.
        /// </summary>
        public int Width;
        public int Height;
    }

    /// <summary>The Direct3D 11 device, its immediate context and the WinRT device wrapping it.</summary>
    internal sealed class Device: IDisposable {
        /// <summary>
        /// D3D and Context are released and WinRT is closed in Dispose. Each stays zero until it is
        /// created.
        /// </summary>
        public IntPtr D3D, Context, WinRT;

        /// <summary>Creates the native device unless createNative supplies one.</summary>
        public Device(Func<(IntPtr D3D, IntPtr Context)>? createNative = null) {
            // On any failure, Dispose releases whatever was already obtained before the exception
            // is rethrown.
            try {
                // A supplied device is still wrapped below, so WinRT always comes from the DXGI
                // interface of D3D.
                if (createNative is not null) { (D3D, Context) = createNative(); }
                else {
                    // With no feature-level list, the runtime's default levels apply. If the
                    // hardware device fails, WARP is tried, and only the second result is thrown.
                    var hr = D3D11CreateDevice(IntPtr.Zero, 1 /*HARDWARE*/, IntPtr.Zero,
                        0x20 /*BGRA_SUPPORT*/, IntPtr.Zero, 0, 7, out D3D, out _, out Context);
                    if (hr < 0) {
                        hr = D3D11CreateDevice(IntPtr.Zero, 5 /*WARP*/, IntPtr.Zero,
                            0x20, IntPtr.Zero, 0, 7, out D3D, out _, out Context);
                    }
                    Marshal.ThrowExceptionForHR(hr);
                }

                var guid = IID_IDXGIDevice;
                // The finally drops only the QueryInterface reference, whether or not wrapping
                // succeeded.
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(D3D, in guid, out var dxgi));
                try { Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out WinRT)); }
                finally { Marshal.Release(dxgi); }
            } catch { Dispose(); throw; } // constructor-owned cleanup, before the exception escapes
        }

        /// <summary>
        /// Runs in reverse order of creation: the WinRT wrapper first, then the context, then the
        /// device.
        /// </summary>
        public void Dispose() {
            WinRt.Close(ref WinRT);
            WinRt.Release(ref Context);
            WinRt.Release(ref D3D);
        }
    }
}
