using ZalvoDor.Native;

namespace ZalvoDor.Capture;

/// A top-level window and its frame in physical desktop pixels; Handle 0 stands for a monitor or the desktop.
internal sealed record WindowBounds(nint Handle, Win32.RECT Bounds);
