using ZalvoDor.Native;

namespace ZalvoDor.Services;

/// A saved region: a fixed place on the desktop, or with no Place a size taken around the pointer.
internal sealed record RegionPreset(string Name, Win32.RECT? Place, int Width, int Height)
{
    public bool IsFixedSize => Place is null;
}
