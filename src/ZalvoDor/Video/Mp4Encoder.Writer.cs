/*
 * Opens a Media Foundation sink writer on an MP4 file and feeds it samples. Open starts Media
 * Foundation, adds an H.264 stream and, with sound, an AAC stream, gives each an uncompressed
 * input type and ends setup. WriteSample wraps each frame or PCM block in a sample and writes it
 * under _writerLock, and FinalizeWriter completes the file under that same lock. Each COM call
 * goes through a raw vtable slot and throws on a failing HRESULT, except the input-type call,
 * whose result Open checks itself.
 */
using System.Runtime.InteropServices;

namespace ZalvoDor.Video;

// The sink writer itself: opening the H.264/AAC streams, writing samples and finalizing,
// through the IMFSinkWriter, IMFSample, IMFMediaBuffer and IMFAttributes vtables.
internal sealed unsafe partial class Mp4Encoder
{
    /// <summary>Starts Media Foundation and opens the sink writer: H.264 at the output size fed with
    /// top-down RGB32 at the capture size (scaled on the CPU when the writer will not resize), plus
    /// AAC fed with 48 kHz stereo PCM when there is sound.</summary>
    void Open(int outW, int outH)
    {
        // _started is set only once startup has succeeded, so a throw here leaves it false.
        Marshal.ThrowExceptionForHR(MFStartup(MF_VERSION, 0));
        _started = true;
        IntPtr attributes = IntPtr.Zero, videoOut = IntPtr.Zero, videoIn = IntPtr.Zero, audioOut = IntPtr.Zero, audioIn = IntPtr.Zero;
        try
        {
            Marshal.ThrowExceptionForHR(MFCreateAttributes(out attributes, 3));
            SetUInt32(attributes, MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
            SetUInt32(attributes, MF_SINK_WRITER_DISABLE_THROTTLING, 1);
            SetGuid(attributes, MF_TRANSCODE_CONTAINERTYPE, MFTranscodeContainerType_MPEG4);
            Marshal.ThrowExceptionForHR(MFCreateSinkWriterFromURL(_path, IntPtr.Zero, attributes, out _writer));

            // Pixels per second times bits per pixel, computed in double and clamped so the cast
            // cannot overflow; e.g. 1920×1080 at 30 fps and 0.1 bits per pixel gives 6,220,800.
            uint bitrate = (uint)Math.Min(uint.MaxValue, (double)outW * outH * _fps * _bitsPerPixel);
            videoOut = VideoType(MFVideoFormat_H264, outW, outH, bitrate, 0);
            _videoStream = AddStream(videoOut);
            // The stride is four bytes per pixel of the capture width, e.g. 5120 for 1280 pixels.
            videoIn = VideoType(MFVideoFormat_RGB32, _w, _h, 0, _w * 4);
            int hr = SetInputMediaType(_videoStream, videoIn);
            // A refused input type gets one retry, and only when capture and output sizes differ:
            // the input is redeclared at the output size and _scaleOnCpu records that frames must
            // be resized first. With equal sizes or a second refusal, the HRESULT is thrown below.
            if (hr < 0 && (_w != outW || _h != outH))
            {
                Release(ref videoIn);
                _scaleOnCpu = true;
                videoIn = VideoType(MFVideoFormat_RGB32, outW, outH, 0, outW * 4);
                hr = SetInputMediaType(_videoStream, videoIn);
            }
            Marshal.ThrowExceptionForHR(hr);

            if (_hasAudio)
            {
                // The type takes a byte rate, so the bit rate is divided by eight, e.g. 128000
                // becomes 16000.
                audioOut = AudioType(MFAudioFormat_AAC, (uint)(_audioBitrate / 8));
                _audioStream = AddStream(audioOut);
                audioIn = AudioType(MFAudioFormat_PCM, 192000);
                Marshal.ThrowExceptionForHR(SetInputMediaType(_audioStream, audioIn));
            }
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(_writer, 5))(_writer));
        }
        catch
        {
            // Any failure after startup goes through Close before rethrowing; the finally still
            // releases the local objects.
            Close();
            throw;
        }
        finally
        {
            Release(ref audioIn);
            Release(ref audioOut);
            Release(ref videoIn);
            Release(ref videoOut);
            Release(ref attributes);
        }
    }

    /// <summary>
    /// The writer assigns the stream index, which SetInputMediaType and WriteSample then take.
    /// </summary>
    int AddStream(IntPtr mediaType)
    {
        int index;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int*, int>)Slot(_writer, 3))(_writer, mediaType, &index));
        return index;
    }

    /// <summary>
    /// Returns the HRESULT instead of throwing, so Open can retry with a differently sized input.
    /// </summary>
    int SetInputMediaType(int stream, IntPtr mediaType) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr, IntPtr, int>)Slot(_writer, 4))(_writer, stream, mediaType, IntPtr.Zero);

    /// <summary>Wraps <paramref name="data"/> in a sample stamped in 100-ns units and hands it to the
    /// writer; the video and audio tasks share the writer under its lock.</summary>
    void WriteSample(int stream, byte[] data, TimeSpan at, TimeSpan duration)
    {
        IntPtr buffer = IntPtr.Zero, sample = IntPtr.Zero;
        try
        {
            Marshal.ThrowExceptionForHR(MFCreateMemoryBuffer(data.Length, out buffer));
            byte* bytes;
            // The pointer is used only until the call in the finally, which runs even if the copy
            // throws; the length is then set so the sample covers exactly the copied bytes.
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, byte**, int*, int*, int>)Slot(buffer, 3))(buffer, &bytes, null, null));
            try { Marshal.Copy(data, 0, (IntPtr)bytes, data.Length); }
            finally { ((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(buffer, 4))(buffer); }
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, int, int>)Slot(buffer, 6))(buffer, data.Length));

            Marshal.ThrowExceptionForHR(MFCreateSample(out sample));
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Slot(sample, 42))(sample, buffer));
            // TimeSpan ticks are already 100 ns each, so a frame at 2 s is stamped 20,000,000 as
            // is.
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)Slot(sample, 36))(sample, at.Ticks));
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)Slot(sample, 38))(sample, duration.Ticks));
            // The sample is built outside the lock, so the video and audio tasks serialize only
            // the write, and the check and the write see the same _writer.
            lock (_writerLock)
            {
                ObjectDisposedException.ThrowIf(_writer == IntPtr.Zero, this);
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr, int>)Slot(_writer, 6))(_writer, stream, sample));
            }
        }
        finally
        {
            Release(ref sample);
            Release(ref buffer);
        }
    }

    /// <summary>Completes the MP4; fails, for instance, when a stream received no sample.</summary>
    void FinalizeWriter()
    {
        lock (_writerLock)
        {
            ObjectDisposedException.ThrowIf(_writer == IntPtr.Zero, this);
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(_writer, 11))(_writer));
        }
    }

    static void SetGuid(IntPtr attributes, Guid key, Guid value) =>
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)Slot(attributes, 24))(attributes, &key, &value));

    static void SetUInt32(IntPtr attributes, Guid key, uint value) =>
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint, int>)Slot(attributes, 21))(attributes, &key, value));

    static void SetUInt64(IntPtr attributes, Guid key, ulong value) =>
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong, int>)Slot(attributes, 22))(attributes, &key, value));
}
