namespace ZalvoDor.Video;

/// <summary>Mixes the sound sources of a recording onto the recording clock: every ~10 ms it
/// emits 48 kHz stereo s16le PCM up to the clock's current time, summing the sources and filling
/// with silence where they have nothing.</summary>
internal sealed class AudioCapture : IDisposable
{
    public const int SampleRate = 48000;
    /// <summary>A frame count that takes everything buffered, yet stays clear of overflow at 2 floats a frame.</summary>
    private const int DrainAll = int.MaxValue / 2;

    private readonly List<IAudioCaptureSource> _sources;
    private readonly List<IAudioCaptureSource> _owned = [];
    private readonly Func<TimeSpan> _clock;
    private readonly Func<bool> _paused;
    private readonly Action<byte[], TimeSpan> _output;
    private readonly object Gate = new();
    private Thread? _pump;
    private volatile bool _ending;
    private bool _disposed;
    private long _written;
    private Exception? _error;

    /// <summary>Records the default devices: system sound by loopback of the default render
    /// device, the microphone from the default capture device, or both.</summary>
    public AudioCapture(SoundSource sound, Func<TimeSpan> clock, Func<bool> paused, Action<byte[], TimeSpan> output)
        : this(CreateSources(sound), clock, paused, output)
    {
        _owned.AddRange(_sources);
    }

    public AudioCapture(IEnumerable<IAudioCaptureSource> sources, Func<TimeSpan> clock, Func<bool> paused, Action<byte[], TimeSpan> output)
    {
        _sources = [.. sources];
        _clock = clock;
        _paused = paused;
        _output = output;
    }

    /// <summary>The first pump or output failure, else the first failure of a source.</summary>
    public Exception? Error => Volatile.Read(ref _error) ?? _sources.Select(source => source.Error).FirstOrDefault(error => error is not null);

    static IEnumerable<IAudioCaptureSource> CreateSources(SoundSource sound)
    {
        if (sound is SoundSource.System or SoundSource.Both) yield return new WasapiAudioSource(loopback: true);
        if (sound is SoundSource.Microphone or SoundSource.Both) yield return new WasapiAudioSource(loopback: false);
    }

    /// <summary>Starts the sources, then the pump; sources already started are stopped when a later one fails.</summary>
    public void Start()
    {
        List<IAudioCaptureSource> started = [];
        try
        {
            foreach (var source in _sources)
            {
                source.Start();
                started.Add(source);
            }
        }
        catch
        {
            foreach (var source in started)
                try { source.Stop(); } catch { }
            throw;
        }
        _pump = new Thread(Pump) { IsBackground = true, Name = "ZalvoDor audio" };
        _pump.Start();
    }

    /// <summary>Throws away everything the sources have buffered so far.</summary>
    public void DiscardBuffered()
    {
        lock (Gate)
            foreach (var source in _sources)
                source.Drain(DrainAll, null);
    }

    /// <summary>Stops the devices first, then emits what is due up to the (frozen) clock and ends the pump.</summary>
    public void Stop()
    {
        Exception? failure = null;
        foreach (var source in _sources)
        {
            try { source.Stop(); }
            catch (Exception ex) { failure ??= ex; }
        }
        try { Tick(); }
        catch (Exception ex) { failure ??= ex; }
        EndPump();
        if (failure is not null) Interlocked.CompareExchange(ref _error, failure, null);
    }

    private void Pump()
    {
        while (!_ending)
        {
            Thread.Sleep(10);
            if (_ending) break;
            try { Tick(); }
            catch (Exception ex)
            {
                Interlocked.CompareExchange(ref _error, ex, null);
                return;
            }
        }
    }

    /// <summary>Emits the frames due up to the clock; while paused (the clock is frozen) the
    /// sources are drained into nothing. After an output failure nothing more is emitted.</summary>
    private void Tick()
    {
        lock (Gate)
        {
            if (Volatile.Read(ref _error) is null)
            {
                long due = _clock().Ticks * SampleRate / TimeSpan.TicksPerSecond;
                int frames = (int)Math.Min(due - _written, int.MaxValue / 2);
                if (frames > 0)
                {
                    var mix = new float[frames * 2];
                    foreach (var source in _sources) source.Drain(frames, mix);
                    var pcm = new byte[frames * 4];
                    for (int i = 0; i < mix.Length; i++)
                    {
                        short sample = (short)(Math.Clamp(mix[i], -1f, 1f) * 32767);
                        pcm[i * 2] = (byte)sample;
                        pcm[i * 2 + 1] = (byte)(sample >> 8);
                    }
                    var at = TimeSpan.FromTicks(_written * TimeSpan.TicksPerSecond / SampleRate);
                    _written += frames;
                    try { _output(pcm, at); }
                    catch (Exception ex) { Interlocked.CompareExchange(ref _error, ex, null); }
                }
            }
            if (_paused() || Volatile.Read(ref _error) is not null)
                foreach (var source in _sources) source.Drain(DrainAll, null);
        }
    }

    private void EndPump()
    {
        _ending = true;
        if (_pump is { } pump && pump != Thread.CurrentThread) pump.Join();
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        EndPump();
        foreach (var source in _owned) source.Dispose();
    }
}
