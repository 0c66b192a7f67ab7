namespace ZalvoDor.Video;

/// <summary>A sound device whose captured audio, converted to 48 kHz interleaved stereo float,
/// is drained by <see cref="AudioCapture"/>.</summary>
internal interface IAudioCaptureSource : IDisposable
{
    /// <summary>The device failure, if any.</summary>
    Exception? Error { get; }

    /// <summary>Opens the device and starts buffering; may block for seconds.</summary>
    void Start();

    void Stop();

    /// <summary>Adds up to <paramref name="frames"/> buffered stereo frames into <paramref name="mix"/>
    /// with +=, or throws them away when it is null; gives fewer when fewer are buffered.</summary>
    void Drain(int frames, float[]? mix);
}
