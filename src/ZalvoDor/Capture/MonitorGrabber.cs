/*
 * Keeps a picture of a desktop rectangle current through graphics capture. TryCreate opens one
 * Direct3D device and then, for each monitor that overlaps the rectangle, a capture item, a
 * two-buffer frame pool and a session, and starts them all before returning. Grab, under a lock,
 * pulls the newest frame from each monitor. It copies that monitor's overlap into a shared
 * source-sized buffer and then hands the buffer to the caller. The buffer outlives each grab, so a
 * monitor with no new frame keeps the pixels it last delivered. Dispose takes the same lock and
 * closes every session, then the device.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZalvoDor.Native;
using static ZalvoDor.Capture.WindowCapture;

namespace ZalvoDor.Capture;

/// Graphics capture of a desktop rectangle: one capture session per monitor under it, all on one Direct3D
/// device. Each grab takes every monitor's newest frame; on a still screen the last picture is delivered again.
internal sealed class MonitorGrabber : IFrameGrabber
{
    /// <summary>
    /// Limits how long the first Grab polls for frames; later grabs never wait.
    /// </summary>
    private const int FirstFrameWaitMs = 500;

    /// One monitor's capture: the part of the source it shows and its WinRT objects.
    private sealed class Part(MonitorBounds monitor, Win32.RECT overlap)
    {
        public readonly MonitorBounds Monitor = monitor;
        /// <summary>
        /// This is in desktop coordinates and lies inside both the source and the monitor. It
        /// decides which texture pixels land where in the shared picture.
        /// </summary>
        public readonly Win32.RECT Overlap = overlap;
        public nint Item, Pool, Session, Staging;
        public uint StagingWidth, StagingHeight;
        /// <summary>
        /// Set once this monitor has delivered a frame; only the first Grab's wait reads it.
        /// </summary>
        public bool HasFrame;

        /// <summary>
        /// Closes the session before its pool and item, the reverse of the order TryCreate opens
        /// them.
        /// </summary>
        public void Dispose()
        {
            GraphicsCapture.Close(ref Session);
            GraphicsCapture.Close(ref Pool);
            GraphicsCapture.Close(ref Item);
            WinRt.Release(ref Staging);
        }
    }

    /// <summary>
    /// Grab and Dispose both lock this, so a part cannot be closed while its frame is being copied.
    /// </summary>
    private readonly object Gate = new();
    private readonly Win32.RECT _source;
    private readonly GraphicsCapture.Device _device;
    private readonly List<Part> _parts;
    /// <summary>
    /// BGRA rows of the source width. Pixels that no monitor covers stay zero from allocation.
    /// </summary>
    private readonly byte[] _last;
    /// <summary>
    /// _hasFrame turns true at the first frame from any monitor. _warmedUp turns true when the
    /// first Grab ends, even one that timed out.
    /// </summary>
    private bool _hasFrame, _warmedUp, _disposed;

    public int Width => _source.Width;
    public int Height => _source.Height;

    private MonitorGrabber(Win32.RECT source, GraphicsCapture.Device device, List<Part> parts)
    {
        _source = source;
        _device = device;
        _parts = parts;
        _last = new byte[source.Width * source.Height * 4];
    }

    /// Sets up one device, then a session for every monitor the source overlaps; null when there is none or
    /// any step fails, with everything taken so far given back.
    public static MonitorGrabber? TryCreate(Win32.RECT source, bool includeCursor,
        Func<(nint D3D, nint Context)>? createNative = null, Func<IEnumerable<MonitorBounds>>? monitors = null)
    {
        if (source.IsEmpty || !GraphicsCapture.IsSupported) return null;
        GraphicsCapture.Device? device = null;
        // Each part goes into the list before its objects are created, so the catch also closes a
        // part that failed halfway.
        var parts = new List<Part>();
        try
        {
            device = new GraphicsCapture.Device(createNative);
            GraphicsCapture.RequestBorderless(1000);
            foreach (var monitor in (monitors ?? FrozenDesktop.EnumerateMonitors)())
            {
                // Example: for source (0,0,3000,1000) and monitors (0,0,1920,1080) and
                // (1920,0,3840,1080), the overlaps are (0,0,1920,1000) and (1920,0,3000,1000).
                var overlap = Win32.RECT.Intersect(source, monitor.Bounds);
                if (overlap.IsEmpty) continue;
                var part = new Part(monitor, overlap);
                parts.Add(part);
                part.Item = GraphicsCapture.CreateItemForMonitor(monitor.Handle);
                part.Pool = GraphicsCapture.CreateFreeThreadedPool(device.WinRT, 2, GraphicsCapture.ItemSize(part.Item));
                part.Session = GraphicsCapture.CreateSession(part.Pool, part.Item);
                GraphicsCapture.ConfigureSession(part.Session, includeCursor);
                GraphicsCapture.StartCapture(part.Session);
            }
            // Throwing sends this case through the same cleanup, so the device is disposed and
            // null comes back.
            if (parts.Count == 0) throw new InvalidOperationException("No monitor shows the capture area.");
            return new MonitorGrabber(source, device, parts);
        }
        catch
        {
            foreach (var part in parts) part.Dispose();
            device?.Dispose();
            return null;
        }
    }

    /// Fills bgra with the newest picture of the source. The first call waits briefly for every monitor's
    /// first frame; false only while no frame has come at all.
    public bool Grab(byte[] bgra)
    {
        lock (Gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(MonitorGrabber));
            var clock = Stopwatch.StartNew();
            while (true)
            {
                foreach (var part in _parts) TakeNewest(part);
                // The first call polls every 5 ms until every monitor has a frame or 500 ms pass.
                // After warm-up it makes a single pass.
                if (_warmedUp || _parts.TrueForAll(p => p.HasFrame) || clock.ElapsedMilliseconds >= FirstFrameWaitMs) break;
                Thread.Sleep(5);
            }
            _warmedUp = true;
            if (!_hasFrame) return false;
            // A shorter bgra receives only a prefix, and a longer one keeps its trailing bytes.
            Buffer.BlockCopy(_last, 0, bgra, 0, Math.Min(_last.Length, bgra.Length));
            return true;
        }
    }

    /// Drains the pool to its newest frame and copies that frame's share of the source into the last picture.
    private void TakeNewest(Part part)
    {
        nint frame = GraphicsCapture.TryGetNextFrame(part.Pool);
        // No new frame: this monitor's area of _last keeps its previous pixels.
        if (frame == 0) return;
        try
        {
            // Takes every queued frame and closes all but the last, so only the newest is copied.
            for (nint next; (next = GraphicsCapture.TryGetNextFrame(part.Pool)) != 0;)
            {
                GraphicsCapture.Close(ref frame);
                frame = next;
            }
            Copy(part, frame);
            part.HasFrame = _hasFrame = true;
        }
        finally { GraphicsCapture.Close(ref frame); }
    }

    private unsafe void Copy(Part part, nint frame)
    {
        nint texture = GraphicsCapture.FrameTexture(frame);
        try
        {
            D3D11_TEXTURE2D_DESC desc;
            ((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, void>)WinRt.Slot(texture, Slot_GetDesc))(texture, &desc);
            // A staging texture is rebuilt when none exists yet or when the frame size differs
            // from the one it was built for.
            if (part.Staging == 0 || part.StagingWidth != desc.Width || part.StagingHeight != desc.Height)
            {
                WinRt.Release(ref part.Staging);
                part.Staging = CreateStaging(_device.D3D, desc);
                part.StagingWidth = desc.Width;
                part.StagingHeight = desc.Height;
            }
            nint context = _device.Context;
            ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)WinRt.Slot(context, Slot_CopyResource))(context, part.Staging, texture);
            D3D11_MAPPED_SUBRESOURCE mapped;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, uint, int, uint, D3D11_MAPPED_SUBRESOURCE*, int>)WinRt.Slot(context, Slot_Map))(
                context, part.Staging, 0, D3D11_MAP_READ, 0, &mapped));
            try
            {
                // The monitor's top-left corner is texel (0,0) of its frame.
                var origin = part.Monitor.Bounds;
                // Clamps to the texture in case the frame is smaller than the monitor rectangle.
                // Example: a monitor at x 1920 sending a 1600-wide frame gives right = min(3840,
                // 3520) = 3520.
                int right = Math.Min(part.Overlap.Right, origin.Left + (int)desc.Width);
                int bottom = Math.Min(part.Overlap.Bottom, origin.Top + (int)desc.Height);
                int row = (right - part.Overlap.Left) * 4;
                // Returning here still unmaps and releases through the finally blocks.
                if (row <= 0) return;
                for (int y = part.Overlap.Top; y < bottom; y++)
                {
                    // Steps by RowPitch, because the mapped rows can be wider than width × 4.
                    nint from = mapped.pData + (y - origin.Top) * (nint)mapped.RowPitch + (part.Overlap.Left - origin.Left) * 4;
                    // Example: with the source at (0,0) and 3000 wide, overlap left 1920 and y 10,
                    // the row goes to byte (10·3000 + 1920)·4 = 127680.
                    Marshal.Copy(from, _last, ((y - _source.Top) * _source.Width + part.Overlap.Left - _source.Left) * 4, row);
                }
            }
            finally { ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)WinRt.Slot(context, Slot_Unmap))(context, part.Staging, 0); }
        }
        finally { WinRt.Release(ref texture); }
    }

    public void Dispose()
    {
        lock (Gate)
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;
            foreach (var part in _parts) part.Dispose();
            _device.Dispose();
        }
    }
}
