/*
 * Reads the pixels of a capture frame back to the CPU. ReadSurface takes the frame's texture and
 * trims the requested size to that texture. It copies the texture on the shared device's context
 * into a staging texture made by CreateStaging, maps it and copies the rows out. It then unmaps
 * and releases both textures, even on failure.
 */
using System.Runtime.InteropServices;
using ZalvoDor.Native;

namespace ZalvoDor.Capture;

internal static partial class WindowCapture
{
    private const int D3D11_USAGE_STAGING = 3;
    private const uint D3D11_CPU_ACCESS_READ = 0x20000;
    internal const int D3D11_MAP_READ = 1;

    /// Copies a capture frame's texture into packed premultiplied BGRA, cut to the smaller of the content
    /// size and the texture: the frame texture is copied to a CPU-readable staging texture and mapped.
    private static unsafe (byte[] px, int w, int h)? ReadSurface(nint frame, int w, int h)
    {
        if (_device is null || w <= 0 || h <= 0) return null;
        nint texture = 0, staging = 0;
        try
        {
            texture = GraphicsCapture.FrameTexture(frame);
            D3D11_TEXTURE2D_DESC desc;
            ((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, void>)Slot(texture, Slot_GetDesc))(texture, &desc);
            // For example, content of 1000 by 700 in a 1024 by 768 texture reads 1000 by 700,
            // while content larger than the texture is cut to the texture's size.
            w = Math.Min(w, (int)desc.Width);
            h = Math.Min(h, (int)desc.Height);
            if (w <= 0 || h <= 0) return null;

            nint context = _device.Context;
            staging = CreateStaging(_device.D3D, desc);
            ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)Slot(context, Slot_CopyResource))(context, staging, texture);

            D3D11_MAPPED_SUBRESOURCE mapped;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, uint, int, uint, D3D11_MAPPED_SUBRESOURCE*, int>)Slot(context, Slot_Map))(
                context, staging, 0, D3D11_MAP_READ, 0, &mapped));
            try
            {
                // Rows are packed to w*4 bytes, but the mapped rows sit RowPitch bytes apart,
                // which can be wider, so each row is copied on its own.
                var px = new byte[w * h * 4];
                for (int y = 0; y < h; y++)
                    Marshal.Copy(mapped.pData + y * (nint)mapped.RowPitch, px, y * w * 4, w * 4);
                return (px, w, h);
            }
            finally { ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)Slot(context, Slot_Unmap))(context, staging, 0); }
        }
        finally
        {
            WinRt.Release(ref staging);
            WinRt.Release(ref texture);
        }
    }

    /// Creates on <paramref name="device"/> a CPU-readable staging texture of <paramref name="desc"/>'s size and format.
    internal static unsafe nint CreateStaging(nint device, D3D11_TEXTURE2D_DESC desc)
    {
        // Only the size and format are kept from the frame's description, so CopyResource has a
        // matching target; the other fields are set to what a CPU-readable staging texture needs.
        // desc is a copy, so the caller's value is unchanged.
        desc.MipLevels = 1;
        desc.ArraySize = 1;
        desc.SampleCount = 1;
        desc.SampleQuality = 0;
        desc.Usage = D3D11_USAGE_STAGING;
        desc.BindFlags = 0;
        desc.CPUAccessFlags = D3D11_CPU_ACCESS_READ;
        desc.MiscFlags = 0;
        nint staging;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, nint, nint*, int>)Slot(device, Slot_CreateTexture2D))(
            device, &desc, 0, &staging));
        return staging;
    }
}
