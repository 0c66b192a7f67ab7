using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ZalvoDor.Video;

namespace ZalvoDor.Tests;

public sealed class AudioCaptureTests
{
    /// <summary>
    /// Fake source holding interleaved stereo samples, two per frame. Start queues 960 frames of
    /// .7, which stands for audio buffered before capture begins.
    /// </summary>
    private sealed class FakeSource(List<string>? log = null) : IAudioCaptureSource
    {
        private readonly Queue<float> _samples = [];
        public Exception? Error { get; set; }
        public Action? OnStop { get; init; }
        public void Start() => Append(.7f, 960);
        public void Stop() { lock (_samples) log?.Add("stop"); OnStop?.Invoke(); }
        public void Dispose() { }
        public void Append(float value, int frames) { lock (_samples) for (int i = 0; i < frames * 2; i++) _samples.Enqueue(value); }
        /// <summary>
        /// Takes whole frames only, at most the number asked for. A null mix drops them instead of
        /// adding them.
        /// </summary>
        public void Drain(int frames, float[]? mix)
        {
            lock (_samples)
                for (int i = 0, n = Math.Min(_samples.Count / 2, frames) * 2; i < n; i++)
                {
                    float sample = _samples.Dequeue();
                    if (mix is not null) mix[i] += sample;
                }
        }
    }

    private sealed class Clock
    {
        private long _ms;
        /// <summary>
        /// Read and set from different threads. Interlocked keeps the 64-bit value from tearing.
        /// </summary>
        public TimeSpan Now() => TimeSpan.FromMilliseconds(Interlocked.Read(ref _ms));
        public void Set(long ms) => Interlocked.Exchange(ref _ms, ms);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls for about 3 s (300 × 10 ms), then asserts, so a timeout fails instead of hanging.
        for (int i = 0; i < 300 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    /// <summary>
    /// The index counts samples, not bytes: each sample is two bytes.
    /// </summary>
    private static short Sample(byte[] pcm, int index) => BitConverter.ToInt16(pcm, index * 2);

    [Fact]
    public async Task SourcesBufferedBeforeTheClockAreDiscardedAndTheRestIsSummed()
    {
        FakeSource a = new(), b = new();
        Clock clock = new();
        ConcurrentQueue<(byte[] Pcm, TimeSpan At)> chunks = [];
        using AudioCapture audio = new([a, b], clock.Now, () => false, (pcm, at) => chunks.Enqueue((pcm, at)));
        audio.Start();
        // Drops the .7 frames queued by Start, so none of them may reach the output.
        audio.DiscardBuffered();
        a.Append(.1f, 960);
        b.Append(.1f, 960);
        // 20 ms at 48 kHz is 960 frames, and each frame is 4 bytes as 16-bit stereo.
        clock.Set(20);
        await WaitUntil(() => chunks.Sum(c => c.Pcm.Length) == 960 * 4);
        audio.Stop();
        Assert.Equal(TimeSpan.Zero, chunks.First().At);
        // .1 + .1 = .2, and .2 × 32767 ≈ 6553.4 comes out as 6553.
        Assert.All(chunks, c => Assert.Equal(6553, Sample(c.Pcm, 0)));
    }

    [Fact]
    public async Task EmptySourcesGiveContiguousSilenceUpToTheClockAndLoudSumsClamp()
    {
        FakeSource a = new(), b = new();
        Clock clock = new();
        ConcurrentQueue<(byte[] Pcm, TimeSpan At)> chunks = [];
        using AudioCapture audio = new([a, b], clock.Now, () => false, (pcm, at) => chunks.Enqueue((pcm, at)));
        audio.Start();
        audio.DiscardBuffered();
        // Both sources are empty, yet 10 ms still yields 480 frames of silence.
        clock.Set(10);
        await WaitUntil(() => chunks.Sum(c => c.Pcm.Length) == 480 * 4);
        a.Append(.8f, 480);
        b.Append(.8f, 480);
        // .8 + .8 = 1.6 is above full scale and must clamp rather than wrap.
        clock.Set(20);
        await WaitUntil(() => chunks.Sum(c => c.Pcm.Length) == 960 * 4);
        // The extra wait shows that no more than the clock's 960 frames are ever emitted.
        await Task.Delay(30);
        audio.Stop();
        var all = chunks.ToArray();
        Assert.Equal(960 * 4, all.Sum(c => c.Pcm.Length));
        for (int i = 1; i < all.Length; i++)
            Assert.Equal(all[i - 1].At + TimeSpan.FromTicks(all[i - 1].Pcm.Length / 4 * TimeSpan.TicksPerSecond / 48000), all[i].At);
        var pcm = all.SelectMany(c => c.Pcm).ToArray();
        Assert.Equal(0, Sample(pcm, 0));
        // 960 × 2 − 1 is the last sample of the last frame, which lies in the loud half.
        Assert.Equal(short.MaxValue, Sample(pcm, 960 * 2 - 1));
    }

    [Fact]
    public async Task WhilePausedTheSourcesAreDrainedIntoNothing()
    {
        FakeSource source = new();
        Clock clock = new();
        bool paused = true;
        ConcurrentQueue<byte[]> chunks = [];
        using AudioCapture audio = new([source], clock.Now, () => Volatile.Read(ref paused), (pcm, _) => chunks.Enqueue(pcm));
        audio.Start();
        // While paused, the Start frames and these 480 are drained and dropped, so only zeros
        // appear after resuming.
        source.Append(.5f, 480);
        await Task.Delay(60);
        Volatile.Write(ref paused, false);
        clock.Set(10);
        await WaitUntil(() => !chunks.IsEmpty);
        audio.Stop();
        Assert.All(chunks.SelectMany(c => c), b => Assert.Equal(0, b));
    }

    [Fact]
    public void StopStopsTheSourcesBeforeEmittingUpToTheClock()
    {
        List<string> log = [];
        Clock clock = new();
        // Stopping the source moves the clock to 30 ms. The 1440 frames (30 × 48) and "stop"
        // logged first show that Stop reads the clock only after the sources stop.
        FakeSource source = new(log) { OnStop = () => clock.Set(30) };
        int frames = 0;
        using AudioCapture audio = new([source], clock.Now, () => false, (pcm, _) => { lock (log) log.Add("pcm"); frames += pcm.Length / 4; });
        audio.Start();
        audio.DiscardBuffered();
        audio.Stop();
        Assert.Equal("stop", log[0]);
        Assert.Equal(1440, frames);
    }

    [Fact]
    public async Task SourceAndOutputErrorsArePassedOn()
    {
        FakeSource source = new();
        Clock clock = new();
        int calls = 0;
        using AudioCapture audio = new([source], clock.Now, () => false, (_, _) => { Interlocked.Increment(ref calls); throw new IOException("sink full"); });
        audio.Start();
        Assert.Null(audio.Error);
        source.Error = new IOException("unplugged");
        // A source error shows at once, without waiting for a pass.
        Assert.Equal("unplugged", audio.Error?.Message);

        clock.Set(10);
        await WaitUntil(() => Volatile.Read(ref calls) == 1);
        // Later ticks must not call an output that has already failed.
        clock.Set(50);
        await Task.Delay(60);
        audio.Stop();
        Assert.Equal(1, calls);
        // The output's error is reported even though the source still holds its own.
        Assert.Equal("sink full", audio.Error?.Message);
    }

    /// <summary>
    /// With mask 0x3F, channel 2 goes to both sides at 1/√2, channel 3 to both at half, and 4 and 5
    /// each to one side only. Mask 0 with one channel copies it to both sides. All ones clamps to
    /// 1.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0f, 0, 1, 0, 0, 0 }, 0x3Fu, .70710677f, .70710677f)]
    [InlineData(new[] { 0f, 0, 0, 0, 1, 0 }, 0x3Fu, .70710677f, 0f)]
    [InlineData(new[] { 0f, 0, 0, 0, 0, 1 }, 0x3Fu, 0f, .70710677f)]
    [InlineData(new[] { .5f }, 0u, .5f, .5f)]
    [InlineData(new[] { .25f, -.5f }, 0b11u, .25f, -.5f)]
    [InlineData(new[] { 0f, 0, 0, 1, 0, 0 }, 0x3Fu, .5f, .5f)]
    [InlineData(new[] { 1f, 1, 1, 1, 1, 1 }, 0x3Fu, 1f, 1f)]
    public void DownmixFoldsSpeakersIntoStereo(float[] samples, uint mask, float left, float right)
    {
        var pin = GCHandle.Alloc(samples, GCHandleType.Pinned);
        try
        {
            // The second argument is the frame index and the third the channel count. 32 with true
            // reads 32-bit floats.
            var frame = AudioDownmix.Frame(pin.AddrOfPinnedObject(), 0, samples.Length, 32, true, mask);
            Assert.Equal(left, frame.left, 5);
            Assert.Equal(right, frame.right, 5);
        }
        finally { pin.Free(); }
    }

    [Fact]
    public void DownmixReadsIntegerSamplesAtTheFrameIndex()
    {
        byte[] pcm16 = [0, 0, 0, 0, 0, 0x40, 0, 0xC0];                       // frame 1: +0.5, −0.5
        byte[] pcm24 = [0, 0, 0x40, 0, 0, 0xC0];                              // +0.5, −0.5
        var a = GCHandle.Alloc(pcm16, GCHandleType.Pinned);
        var b = GCHandle.Alloc(pcm24, GCHandleType.Pinned);
        try
        {
            // Frame 1 of 16-bit stereo starts at byte 4. 0x4000 is 16384, half of 32768, and
            // 0xC000 is −16384.
            Assert.Equal((.5f, -.5f), AudioDownmix.Frame(a.AddrOfPinnedObject(), 1, 2, 16, false, 0));
            // In 24-bit, 0x400000 is half of 2^23.
            Assert.Equal((.5f, -.5f), AudioDownmix.Frame(b.AddrOfPinnedObject(), 0, 2, 24, false, 0b11));
        }
        finally { a.Free(); b.Free(); }
    }
}
