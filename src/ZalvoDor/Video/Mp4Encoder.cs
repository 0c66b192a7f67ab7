/*
 * Encodes captured BGRA frames and 48 kHz stereo 16-bit PCM into an MP4 through Media Foundation's
 * sink writer, or hands the whole job to a caller-supplied task instead. StartAsync fixes the
 * input size and an even, size-capped output size, then starts either that task or RunAsync, which
 * drains the bounded video and audio queues at the same time and then finalizes the writer.
 * AddFrame and AddAudio enqueue with a two-second wait and rethrow any background failure on the
 * caller's thread. FinishAsync or Dispose completes both queues, which ends the drain loops, and
 * Close releases the writer under a lock. StartAsync must run before AddFrame, because frame
 * copies use its width and height.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoDor.Video;

// MP4 output through Media Foundation's sink writer. Captured frames and audio are queued and
// written on a background task so the capture callbacks never wait on the sink writer.
internal sealed partial class Mp4Encoder : IVideoSink, IDisposable
{
    const int MF_VERSION = 0x20070;

    static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00AA00389B71");
    static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    static readonly Guid MFAudioFormat_AAC = new("00001610-0000-0010-8000-00AA00389B71");
    static readonly Guid MFAudioFormat_PCM = new("00000001-0000-0010-8000-00AA00389B71");
    static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    static readonly Guid MF_MT_ALL_SAMPLES_INDEPENDENT = new("c9173739-5e56-461c-b713-46fb995cb95f");
    static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
    static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
    static readonly Guid MF_TRANSCODE_CONTAINERTYPE = new("150ff23f-4abc-478b-ac4f-e1916fba1cca");
    static readonly Guid MFTranscodeContainerType_MPEG4 = new("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");

    /// <summary>
    /// These return HRESULTs instead of throwing; VideoType and AudioType turn a failing one into
    /// an exception with Marshal.ThrowExceptionForHR.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFShutdown();
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateAttributes(out IntPtr attributes, int initialSize);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(out IntPtr mediaType);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateSample(out IntPtr sample);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMemoryBuffer(int maxLength, out IntPtr buffer);
    [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IntPtr attributes, out IntPtr sinkWriter);
    /// <summary>
    /// This is a process-wide switch: when set, AddFrame stores each frame with its rows in reverse
    /// order.
    /// </summary>
    internal static bool FlipRows = false;

    readonly string _path;
    readonly double _bitsPerPixel;
    readonly int _audioBitrate;
    readonly Func<Task>? _transcodeFactory;
    bool _hasAudio;
    Task? _transcode;
    /// <summary>
    /// Video holds at most 8 frames and audio at most 400 chunks, so a stalled writer makes adds
    /// wait instead of memory growing.
    /// </summary>
    readonly BlockingCollection<(byte[] Data, TimeSpan At)?> _queue = new(8);
    readonly BlockingCollection<(byte[] Data, TimeSpan At)?> _audio = new(400);
    readonly object _writerLock = new();
    IntPtr _writer;
    bool _started;
    int _videoStream, _audioStream, _w, _h, _fps;
    bool _scaleOnCpu;
    TimeSpan _last = TimeSpan.Zero;
    TimeSpan _finishedAt;
    /// <summary>
    /// Fits enforces both limits, and OutputSize keeps shrinking until they hold.
    /// </summary>
    public const int MaxSide = 4096, MaxMacroblocks = 36864;
    public int OutputWidth { get; private set; }
    public int OutputHeight { get; private set; }
    public int Dropped { get; private set; }
    /// <summary>
    /// A faulted task reports its first inner exception, a cancelled one reports a new
    /// TaskCanceledException, and a task that is still running or has succeeded reports null.
    /// </summary>
    public Exception? Error => _transcode is { IsFaulted: true } task ? task.Exception!.InnerException : _transcode is { IsCanceled: true } cancelled ? new TaskCanceledException(cancelled) : null;

    public Mp4Encoder(string path, double bitsPerPixel, int audioBitrate = 0, Func<Task>? transcodeFactory = null)
    {
        _path = path; _bitsPerPixel = bitsPerPixel; _audioBitrate = audioBitrate; _transcodeFactory = transcodeFactory;
    }

    public Task StartAsync(int width, int height, int fps)
    {
        _w = width; _h = height; _fps = fps;
        var (outW, outH) = OutputSize(width, height);
        OutputWidth = outW; OutputHeight = outH;
        // Audio is written only when a positive bitrate was given; otherwise AddAudio discards its
        // input.
        _hasAudio = _audioBitrate > 0;
        // With a factory, no writer is opened here and RunAsync never runs, so the factory's task
        // alone decides the outcome seen through Error.
        if (_transcodeFactory is not null)
        {
            ObserveTranscode(_transcodeFactory());
            return Task.CompletedTask;
        }

        Open(outW, outH);
        ObserveTranscode(Task.Run(RunAsync));
        return Task.CompletedTask;
    }

    IntPtr VideoType(Guid subtype, int w, int h, uint bitrate, int stride)
    {
        Marshal.ThrowExceptionForHR(MFCreateMediaType(out var mt));
        try
        {
            SetGuid(mt, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            SetGuid(mt, MF_MT_SUBTYPE, subtype);
            SetUInt32(mt, MF_MT_INTERLACE_MODE, 2);
            // Two 32-bit values are packed with the first in the high half; 1920x1080 becomes
            // (1920 << 32) | 1080, and the frame rate becomes fps over 1.
            SetUInt64(mt, MF_MT_FRAME_SIZE, ((ulong)(uint)w << 32) | (uint)h);
            SetUInt64(mt, MF_MT_FRAME_RATE, ((ulong)(uint)_fps << 32) | 1);
            SetUInt64(mt, MF_MT_PIXEL_ASPECT_RATIO, (1ul << 32) | 1);
            // Zero bitrate or stride leaves that attribute unset, so one builder serves both the
            // encoded type and the raw type.
            if (bitrate > 0) SetUInt32(mt, MF_MT_AVG_BITRATE, bitrate);
            if (stride > 0)
            {
                SetUInt32(mt, MF_MT_DEFAULT_STRIDE, (uint)stride);
                SetUInt32(mt, MF_MT_ALL_SAMPLES_INDEPENDENT, 1);
            }
            return mt;
        }
        catch
        {
            // The caller owns the returned pointer only on success; on failure it is released here
            // before the rethrow.
            Release(ref mt);
            throw;
        }
    }

    static IntPtr AudioType(Guid subtype, uint bytesPerSecond)
    {
        Marshal.ThrowExceptionForHR(MFCreateMediaType(out var mt));
        try
        {
            SetGuid(mt, MF_MT_MAJOR_TYPE, MFMediaType_Audio);
            SetGuid(mt, MF_MT_SUBTYPE, subtype);
            SetUInt32(mt, MF_MT_AUDIO_SAMPLES_PER_SECOND, 48000);
            SetUInt32(mt, MF_MT_AUDIO_NUM_CHANNELS, 2);
            SetUInt32(mt, MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
            SetUInt32(mt, MF_MT_AUDIO_AVG_BYTES_PER_SECOND, bytesPerSecond);
            // Block alignment 4 is one stereo frame of two 16-bit samples.
            if (subtype == MFAudioFormat_PCM) SetUInt32(mt, MF_MT_AUDIO_BLOCK_ALIGNMENT, 4);
            return mt;
        }
        catch
        {
            Release(ref mt);
            throw;
        }
    }

    void ObserveTranscode(Task transcode)
    {
        _transcode = transcode;
        _ = transcode.ContinueWith(completed =>
        {
            if (completed.IsFaulted || completed.IsCanceled)
            {
                // Reading Exception marks the fault as observed; completing the queues makes
                // waiting or later adds fail, so Add can rethrow the real error.
                _ = completed.Exception; // Service the task before unblocking the capture hooks.
                CompleteQueues();
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    async Task RunAsync()
    {
        try
        {
            // Audio drains on its own task while video drains on this one, and the writer is
            // finalized only after both have stopped.
            var audio = _hasAudio ? Task.Run(WriteAudio) : Task.CompletedTask;
            WriteVideo();
            await audio;
            FinalizeWriter();
        }
        catch
        {
            // Completing the queues on failure stops producers from waiting two seconds per item
            // on a consumer that has gone.
            CompleteQueues();
            throw;
        }
    }

    void WriteVideo()
    {
        (byte[] Data, TimeSpan At)? previous = null;
        // Each frame is held back until the next one arrives, so its duration is the gap to that
        // frame; frames at 0 and 40 ms give the first one 40 ms.
        foreach (var item in _queue.GetConsumingEnumerable())
        {
            if (item is null) break;
            // A gap that is not positive falls back to one frame period, 33.3 ms at 30 fps.
            if (previous is { } frame) WriteFrame(frame.Data, frame.At, item.Value.At > frame.At ? item.Value.At - frame.At : TimeSpan.FromSeconds(1.0 / _fps));
            previous = item;
        }
        // The last frame lasts until the time FinishAsync passed in, or one frame period if that
        // time is not later.
        if (previous is { } final) WriteFrame(final.Data, final.At, _finishedAt > final.At ? _finishedAt - final.At : TimeSpan.FromSeconds(1.0 / _fps));
    }

    void WriteAudio()
    {
        foreach (var item in _audio.GetConsumingEnumerable())
        {
            if (item is null) break;
            // Four bytes make one stereo 16-bit frame, so a 19200-byte chunk lasts 4800 / 48000 =
            // 0.1 s.
            WriteSample(_audioStream, item.Value.Data, item.Value.At, TimeSpan.FromSeconds(item.Value.Data.Length / 4.0 / 48000.0));
        }
    }

    void WriteFrame(byte[] bgra, TimeSpan at, TimeSpan duration)
    {
        WriteSample(_videoStream, _scaleOnCpu ? Scale(bgra, _w, _h, OutputWidth, OutputHeight) : bgra, at, duration);
    }

    // Box average: each destination pixel is the mean of the source pixels in its range.
    internal static byte[] Scale(byte[] src, int sw, int sh, int dw, int dh)
    {
        // The four channels are averaged separately, so the byte order of the input is kept; the
        // long casts keep y * sh from overflowing.
        var output = new byte[dw * dh * 4];
        for (int y = 0; y < dh; y++)
        {
            // Math.Max gives every range at least one source row, so count is never zero;
            // upscaling 2 to 4 maps destination 0 and 1 both to source 0.
            int sy0 = (int)((long)y * sh / dh), sy1 = Math.Max(sy0 + 1, (int)((long)(y + 1) * sh / dh));
            for (int x = 0; x < dw; x++)
            {
                int sx0 = (int)((long)x * sw / dw), sx1 = Math.Max(sx0 + 1, (int)((long)(x + 1) * sw / dw));
                int r = 0, g = 0, b = 0, a = 0, count = 0;
                for (int sy = sy0; sy < sy1; sy++)
                    for (int sx = sx0; sx < sx1; sx++)
                    {
                        int p = (sy * sw + sx) * 4;
                        r += src[p]; g += src[p + 1]; b += src[p + 2]; a += src[p + 3]; count++;
                    }
                int i = (y * dw + x) * 4;
                output[i] = (byte)(r / count); output[i + 1] = (byte)(g / count);
                output[i + 2] = (byte)(b / count); output[i + 3] = (byte)(a / count);
            }
        }
        return output;
    }

    public void AddFrame(byte[] bgra, TimeSpan timestamp)
    {
        ThrowIfFailed();
        // The frame is copied so the caller can reuse its buffer once this returns.
        var copy = new byte[bgra.Length];
        int rowBytes = _w * 4;
        if (FlipRows)
            for (int y = 0; y < _h; y++)
                Buffer.BlockCopy(bgra, y * rowBytes, copy, (_h - 1 - y) * rowBytes, rowBytes);
        else
            Buffer.BlockCopy(bgra, 0, copy, 0, copy.Length);
        // Timestamps are forced to rise: 100 ms after 100 ms becomes 101 ms; while the last time
        // is still zero, no adjustment is made.
        if (timestamp <= _last && _last != TimeSpan.Zero) timestamp = _last + TimeSpan.FromMilliseconds(1);
        _last = timestamp;
        // A timed-out add drops the frame and counts it, so the capture callback is blocked for at
        // most two seconds.
        if (!Add(_queue, (copy, timestamp))) Dropped++; // drop rather than stall WGC
    }

    public void AddAudio(byte[] pcm, TimeSpan timestamp)
    {
        // The PCM array is queued as it is, so the caller must not reuse it; the result of a
        // timed-out add is ignored.
        if (_hasAudio) Add(_audio, (pcm, timestamp));
    }

    bool Add<T>(BlockingCollection<T> queue, T item)
    {
        ThrowIfFailed();
        // Errors are checked again after the wait, so a failure during the wait is reported
        // instead of a silent drop; adding after completion gets the background error first if
        // there is one.
        try { var added = queue.TryAdd(item, 2000); ThrowIfFailed(); return added; }
        catch (InvalidOperationException) { ThrowIfFailed(); throw; }
    }

    void ThrowIfFailed()
    {
        if (Error is { } error) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public async Task FinishAsync(TimeSpan duration)
    {
        // This must be set before the queues complete, because WriteVideo reads it only for the
        // final frame.
        _finishedAt = duration;
        CompleteQueues();
        // Close runs even when the background task failed, and that failure then propagates to the
        // caller.
        try { if (_transcode is not null) await _transcode; }
        finally { Close(); }
    }

    public void Dispose()
    {
        CompleteQueues();
        // While its own background task is still writing, Close is put off until that task ends so
        // the writer is not released under it.
        if (_transcode is { IsCompleted: false } && _transcodeFactory is null) _ = _transcode.ContinueWith(_ => Close(), TaskScheduler.Default);
        else Close();
    }

    void CompleteQueues()
    {
        if (!_queue.IsAddingCompleted) _queue.CompleteAdding();
        if (!_audio.IsAddingCompleted) _audio.CompleteAdding();
    }

    void Close()
    {
        lock (_writerLock)
        {
            Release(ref _writer);
            // Both steps are idempotent, because Release clears the pointer and _started is
            // cleared, so Close may run from both FinishAsync and Dispose.
            if (_started) { _started = false; MFShutdown(); }
        }
    }

    /// <summary>
    /// A COM pointer points to its vtable, so this reads the function pointer at the given index.
    /// </summary>
    static unsafe void* Slot(IntPtr com, int index) => ((void**)(*(IntPtr*)com))[index];
    static void Release(ref IntPtr com)
    {
        if (com == IntPtr.Zero) return;
        Marshal.Release(com); com = IntPtr.Zero;
    }

    public static (int Width, int Height) OutputSize(int width, int height)
    {
        var size = EvenSize(width, height);
        // The factor keeps both sides within MaxSide and the area within 9 × 1024 × 1024 pixels;
        // 5120x2880 gives 0.8 from both and becomes 4096x2304, which is exactly 256 × 144 = 36864
        // macroblocks.
        double factor = Math.Min(1, Math.Min((double)MaxSide / size.Width, (double)MaxSide / size.Height));
        factor = Math.Min(factor, Math.Sqrt(9.0 * 1024 * 1024 / ((double)size.Width * size.Height)));
        while (true)
        {
            (int Width, int Height) scaled = factor < 1 ? EvenSize((int)(size.Width * factor), (int)(size.Height * factor)) : size;
            if (Fits(scaled.Width, scaled.Height)) return scaled;
            // Odd/even rounding can miss exactly on the macroblock axis: shrink a little deeper.
            factor = Math.Min(factor, 1) * 0.995;
        }
    }

    /// <summary>
    /// Macroblocks are 16x16 and partial ones round up, so 1366 wide counts as 86.
    /// </summary>
    static bool Fits(int w, int h) => w <= MaxSide && h <= MaxSide && ((w + 15) / 16 * ((h + 15) / 16)) <= MaxMacroblocks;
    /// <summary>
    /// Clearing the low bit rounds down to even, with a floor of 2; 1367x1 becomes 1366x2.
    /// </summary>
    public static (int Width, int Height) EvenSize(int w, int h) => (Math.Max(2, w & ~1), Math.Max(2, h & ~1));
}
