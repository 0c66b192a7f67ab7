/*
 * Opens an MP4 with Media Foundation's source reader and reports its duration, its audio stream
 * count and one decoded video frame. Read creates a reader with video processing on and reads the
 * duration. It counts audio streams until a stream number is rejected, then restricts reading to
 * the first video stream as RGB32. Next it seeks and reads samples until one covers the position,
 * and in the end it releases its objects and calls MFShutdown. Pixels copies a sample's buffer out
 * top-down, while GetGuid and SetGuid read and write one attribute.
 */
using System.Runtime.InteropServices;

namespace ZalvoDor.Shell;

// Reading an MP4 back through Media Foundation's source reader (IMFSourceReader vtable).
internal static partial class SelfTestMp4Probe
{
    private const int MF_VERSION = 0x20070;
    private const uint AllStreams = unchecked((uint)-2);
    private const int MF_E_INVALIDSTREAMNUMBER = unchecked((int)0xC00D36B3);
    private const ushort VT_I8 = 20;

    /// <summary>The file's duration, its number of audio streams, and the video frame shown at
    /// <paramref name="position"/> as top-down BGRX.</summary>
    public static unsafe (TimeSpan Duration, int AudioTracks, byte[] Rgb, int Width, int Height) Read(string path, TimeSpan position)
    {
        // MFStartup is checked before the try, so MFShutdown in the finally runs only after a
        // successful start.
        Check(MFStartup(MF_VERSION, 0));
        nint attributes = 0, reader = 0, type = 0;
        try
        {
            Check(MFCreateAttributes(out attributes, 1));
            Guid key = MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING;
            Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Slot(attributes, 21))(attributes, &key, 1));
            Check(MFCreateSourceReaderFromURL(path, attributes, out reader));

            PropVariant value = default;
            key = MF_PD_DURATION;
            Check(((delegate* unmanaged[Stdcall]<nint, uint, Guid*, PropVariant*, int>)Slot(reader, 12))(reader, MediaSource, &key, &value));
            var duration = TimeSpan.FromTicks(value.Value);
            PropVariantClear(&value);

            int audioTracks = 0;
            for (uint stream = 0; ; stream++)
            {
                nint native;
                int hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)Slot(reader, 5))(reader, stream, 0, &native);
                // Stream indexes are probed from 0 upward, and the first rejected index ends the
                // count. For example, one video and two audio streams stop at index 3 with
                // audioTracks at 2.
                if (hr == MF_E_INVALIDSTREAMNUMBER) break;
                Check(hr);
                if (GetGuid(native, MF_MT_MAJOR_TYPE) == MFMediaType_Audio) audioTracks++;
                Marshal.Release(native);
            }

            Check(((delegate* unmanaged[Stdcall]<nint, uint, int, int>)Slot(reader, 4))(reader, AllStreams, 0));
            Check(((delegate* unmanaged[Stdcall]<nint, uint, int, int>)Slot(reader, 4))(reader, FirstVideoStream, 1));
            Check(MFCreateMediaType(out type));
            SetGuid(type, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            SetGuid(type, MF_MT_SUBTYPE, MFVideoFormat_RGB32);
            // Asks for RGB32 output on the first video stream; the video processing enabled above
            // lets the reader convert to it.
            Check(((delegate* unmanaged[Stdcall]<nint, uint, uint*, nint, int>)Slot(reader, 7))(reader, FirstVideoStream, null, type));

            nint current;
            Check(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(reader, 6))(reader, FirstVideoStream, &current));
            int width, height, stride;
            try
            {
                ulong size;
                key = MF_MT_FRAME_SIZE;
                Check(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)Slot(current, 8))(current, &key, &size));
                (width, height) = ((int)(size >> 32), (int)(uint)size);
                uint defaultStride;
                key = MF_MT_DEFAULT_STRIDE;
                // If the type has no default stride, the call fails and each row is taken as
                // width*4 bytes.
                stride = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Slot(current, 7))(current, &key, &defaultStride) >= 0
                    ? (int)defaultStride : width * 4;
            }
            finally { Marshal.Release(current); }

            // TimeSpan ticks and the seek position both count 100-nanosecond units, so the ticks
            // pass through unchanged.
            PropVariant start = new() { Type = VT_I8, Value = position.Ticks };
            Guid format = Guid.Empty;
            Check(((delegate* unmanaged[Stdcall]<nint, Guid*, PropVariant*, int>)Slot(reader, 8))(reader, &format, &start));

            byte[]? pixels = null;
            while (true)
            {
                uint actual, flags;
                long time;
                nint sample;
                Check(((delegate* unmanaged[Stdcall]<nint, uint, uint, uint*, uint*, long*, nint*, int>)Slot(reader, 9))(
                    reader, FirstVideoStream, 0, &actual, &flags, &time, &sample));
                if (sample != 0)
                {
                    try
                    {
                        long length;
                        // A sample covers the position when it ends after that position. At 30
                        // fps, a frame at 9,666,667 ticks with length 333,333 ends at exactly
                        // 10,000,000, so it does not cover 1 s and reading goes on.
                        bool covers = ((delegate* unmanaged[Stdcall]<nint, long*, int>)Slot(sample, 37))(sample, &length) >= 0
                            && time + length > position.Ticks;
                        // Each sample's pixels replace the previous ones, so at the end of the
                        // stream the last frame read is returned.
                        pixels = Pixels(sample, width, height, stride);
                        if (covers) break;
                    }
                    finally { Marshal.Release(sample); }
                }
                if ((flags & EndOfStream) != 0) break;
            }
            return (duration, audioTracks, pixels ?? throw new InvalidDataException("The MP4 has no video frame."), width, height);
        }
        finally
        {
            if (type != 0) Marshal.Release(type);
            if (reader != 0) Marshal.Release(reader);
            if (attributes != 0) Marshal.Release(attributes);
            MFShutdown();
        }
    }

    /// <summary>Copies a sample's frame out top-down; a negative stride means the rows are stored bottom-up.</summary>
    private static unsafe byte[] Pixels(nint sample, int width, int height, int stride)
    {
        nint buffer;
        Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(sample, 41))(sample, &buffer));
        try
        {
            byte* data;
            Check(((delegate* unmanaged[Stdcall]<nint, byte**, int*, int*, int>)Slot(buffer, 3))(buffer, &data, null, null));
            try
            {
                var pixels = new byte[width * height * 4];
                int pitch = Math.Abs(stride);
                for (int y = 0; y < height; y++)
                {
                    // With a negative stride, output row 0 comes from stored row height-1; for
                    // example, with a height of 3 the stored rows 2, 1 and 0 are read in that
                    // order.
                    int row = stride < 0 ? height - 1 - y : y;
                    Marshal.Copy((nint)(data + (long)row * pitch), pixels, y * width * 4, width * 4);
                }
                return pixels;
            }
            finally { ((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer, 4))(buffer); }
        }
        finally { Marshal.Release(buffer); }
    }

    private static unsafe Guid GetGuid(nint attributes, Guid key)
    {
        Guid value;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(attributes, 10))(attributes, &key, &value));
        return value;
    }

    private static unsafe void SetGuid(nint attributes, Guid key, Guid value) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(attributes, 24))(attributes, &key, &value));
}
