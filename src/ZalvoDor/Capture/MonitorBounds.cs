using ZalvoDor.Native;

namespace ZalvoDor.Capture;

/// A monitor (HMONITOR) and its rectangle in physical desktop pixels.
internal sealed record MonitorBounds(nint Handle, Win32.RECT Bounds, bool Primary);
