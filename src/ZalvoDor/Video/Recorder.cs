using System.Collections.Concurrent;
using System.Diagnostics;
using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Services;

namespace ZalvoDor.Video;

internal sealed class Recorder
{
    private readonly Win32.RECT _rect;
    private readonly IVideoSink _sink;
    private readonly int _fps;
    private readonly bool _cursor;
    private readonly SoundSource _sound;
    private readonly IEnumerable<IAudioCaptureSource>? _audioSources;
    private readonly Func<IFrameGrabber>? _grabberFactory;
    private readonly BlockingCollection<(byte[] Pixels, TimeSpan Time)> _queue = new(boundedCapacity: 6);
    private readonly ConcurrentBag<byte[]> _pool = [];
    private readonly Stopwatch _clock = new();
    private TimeSpan _pausedTotal, _pausedAt;
    private volatile bool _stop, _paused;
    private Thread? _captureThread, _encodeThread;
    private Exception? _error;
    private AudioCapture? _audio;
    private IFrameGrabber? _grabber;

    public int Frames { get; private set; }
    public int Dropped { get; private set; }
    public bool IsPaused => _paused;
    public bool HasFailed => Volatile.Read(ref _error) is not null
        || _audio?.Error is not null || _sink.Error is not null;
    public bool UsesGraphicsCapture { get; private set; }

    public Recorder(Win32.RECT rect, IVideoSink sink, int fps, bool includeCursor,
        SoundSource sound = SoundSource.None,
        IEnumerable<IAudioCaptureSource>? audioSources = null,
        Func<IFrameGrabber>? grabberFactory = null)
    {
        _sound = sound;
        _audioSources = audioSources;
        _grabberFactory = grabberFactory;
        _rect = rect;
        _sink = sink;
        _fps = Math.Clamp(fps, 1, 60);
        _cursor = includeCursor;
    }

    public TimeSpan Elapsed
    {
        get { lock (_clock) return (_paused ? _pausedAt : _clock.Elapsed) - _pausedTotal; }
    }

    /// Opens the sink, then takes its video source from <see cref="_grabberFactory"/> when one
    /// is given and otherwise prefers graphics capture (<see cref="MonitorGrabber"/>) over GDI.
    /// A pipeline that fails halfway is unwound before the error is rethrown.
    public async Task StartAsync()
    {
        try
        {
            await _sink.StartAsync(_rect.Width, _rect.Height, _fps);
            _grabber = await Task.Run(() => _grabberFactory?.Invoke()
                ?? MonitorGrabber.TryCreate(_rect, _cursor) ?? (IFrameGrabber)new ScreenGrabber(_rect, _cursor));
            UsesGraphicsCapture = _grabber is MonitorGrabber;
            // WASAPI activation can block for seconds; keep it off the UI thread (reliability)
            if (_sound != SoundSource.None || _audioSources is not null)
            {
                _audio = _audioSources is null
                    ? new AudioCapture(_sound, () => Elapsed, () => _paused,
                        (pcm, at) => _sink.AddAudio(pcm, at))
                    : new AudioCapture(_audioSources, () => Elapsed, () => _paused,
                        (pcm, at) => _sink.AddAudio(pcm, at));
                await Task.Run(_audio.Start);
            }
            _audio?.DiscardBuffered();   // drop what was buffered before the clock starts
            _clock.Start();

            _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "ZalvoDor capture", Priority = ThreadPriority.AboveNormal };
            _encodeThread = new Thread(EncodeLoop) { IsBackground = true, Name = "ZalvoDor encode" };
            _encodeThread.Start();
            _captureThread.Start();
        }
        catch
        {
            _stop = true;
            try { _queue.CompleteAdding(); } catch { }
            try
            {
                if (_encodeThread?.IsAlive == true)
                    await Task.Run(_encodeThread.Join);
            }
            catch { }
            try { _audio?.Dispose(); } catch { }
            try { _grabber?.Dispose(); } catch { }
            try { await _sink.FinishAsync(TimeSpan.Zero); } catch { }
            try { _sink.Dispose(); } catch { }
            throw;
        }
    }

    public void Pause() { lock (_clock) { if (_paused) return; _pausedAt = _clock.Elapsed; _paused = true; } }
    public void Resume() { lock (_clock) { if (!_paused) return; _pausedTotal += _clock.Elapsed - _pausedAt; _paused = false; } }

    /// Drains the pipeline and finalizes the container. Guaranteed to release the audio
    /// device and the sink even when the finalize step fails.
    public async Task StopAsync()
    {
        TimeSpan end;
        lock (_clock) { _clock.Stop(); end = Elapsed; }
        _stop = true;   // capture first — audio keeps draining into the (streaming) muxer
        Exception? failure = null;
        try
        {
            // WASAPI.Stop and the thread joins block; never freeze the UI on them (reliability)
            await Task.Run(() =>
            {
                try { _audio?.Stop(); } catch (Exception ex) { failure = ex; }
                _captureThread?.Join();
                _encodeThread?.Join();
            });
        }
        catch (Exception ex) { failure ??= ex; }
        failure ??= _error ?? _audio?.Error ?? _sink.Error;
        try { await _sink.FinishAsync(end); IsFinalized = true; }
        catch (Exception ex) { failure ??= ex; }
        try { _audio?.Dispose(); } catch (Exception ex) { failure ??= ex; }
        try { _sink.Dispose(); } catch (Exception ex) { failure ??= ex; }
        if (failure is not null) throw new InvalidOperationException(failure.Message, failure);
    }

    public bool IsFinalized { get; private set; }

    private void CaptureLoop()
    {
        Win32.timeBeginPeriod(1);
        try
        {
            using var grabber = _grabber!;   // adopted in StartAsync; the loop owns its release
            int size = checked(grabber.Width * grabber.Height * 4);
            double due = 0;    // next frame time in ms
            int emptyGrabs = 0;
            int limit = Math.Max(3, _fps);   // ≈1 s of failures before giving up

            while (!_stop)
            {
                if (_paused) { Thread.Sleep(15); continue; }
                double now = Elapsed.TotalMilliseconds;
                if (now < due)
                {
                    var wait = (int)(due - now);
                    if (wait > 1) Thread.Sleep(wait - 1);
                    else Thread.SpinWait(200);
                    continue;
                }

                var buf = _pool.TryTake(out var b) ? b : new byte[size];
                bool handed = false;
                try
                {
                    bool ok = grabber.Grab(buf);
                    if (ok)
                    {
                        emptyGrabs = 0;
                        if (_queue.TryAdd((buf, TimeSpan.FromMilliseconds(now))))
                        {
                            handed = true;
                            Frames++;
                        }
                        else Dropped++;      // encoder behind — the frame is dropped
                    }
                    else if (++emptyGrabs >= limit)
                        throw new InvalidOperationException(LocaleManager.Loc("Str_Record_NoFrames"));
                }
                finally { if (!handed) _pool.Add(buf); }

                due += 1000.0 / _fps;
                if (now - due > 1000.0 / _fps) due = now + 1000.0 / _fps;  // resync after stall
            }
        }
        catch (Exception ex) { Fail(ex); }
        finally
        {
            Win32.timeEndPeriod(1);
            _queue.CompleteAdding();   // release the encoder even after an exception
        }
    }

    private void EncodeLoop()
    {
        try
        {
            foreach (var (buf, time) in _queue.GetConsumingEnumerable())
            {
                try { _sink.AddFrame(buf, time); }
                finally { _pool.Add(buf); }     // recycle even when the encoder throws
            }
        }
        catch (Exception ex)
        {
            Fail(ex);
            foreach (var (buf, _) in _queue.GetConsumingEnumerable()) _pool.Add(buf);  // let the capture loop exit
        }
    }

    /// Records the first failure, stops the shared clock and ends the capture loop.
    private void Fail(Exception error)
    {
        lock (_clock) { _clock.Stop(); }
        Interlocked.CompareExchange(ref _error, error, null);
        _stop = true;
    }
}
