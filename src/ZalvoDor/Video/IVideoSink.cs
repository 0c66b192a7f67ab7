namespace ZalvoDor.Video;

/// <summary>An encoder the Recorder feeds: top-down BGRA frames and 48 kHz stereo s16le PCM,
/// stamped on the recording clock with pauses removed.</summary>
internal interface IVideoSink : IDisposable
{
    /// <summary>Called once with the region size before any frame.</summary>
    Task StartAsync(int width, int height, int fps);

    /// <summary>The caller reuses <paramref name="bgra"/> once this returns, so the sink copies it.</summary>
    void AddFrame(byte[] bgra, TimeSpan timestamp);

    /// <summary>Each call hands over a fresh array, which the sink may keep.</summary>
    void AddAudio(byte[] pcm, TimeSpan timestamp) { }

    /// <summary>Called once after the producers have ended; the last frame is held until <paramref name="duration"/>.</summary>
    Task FinishAsync(TimeSpan duration);

    /// <summary>A failure of the sink's own background work, polled by the Recorder.</summary>
    Exception? Error => null;
}
