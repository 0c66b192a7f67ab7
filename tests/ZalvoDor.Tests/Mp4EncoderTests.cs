using ZalvoDor.Video;

namespace ZalvoDor.Tests;

public sealed class Mp4EncoderTests
{
    /// <summary>
    /// Odd sides round to even, so 321×241 becomes 320×240 while 1×1 grows to 2×2. The large cases
    /// are only checked against the limits.
    /// </summary>
    [Theory]
    [InlineData(321, 241, 320, 240)]
    [InlineData(1, 1, 2, 2)]
    [InlineData(7680, 4320, 0, 0)]
    [InlineData(10000, 300, 0, 0)]
    public void OutputIsEvenAndWithinTheEncoderLimits(int width, int height, int expectedWidth, int expectedHeight)
    {
        var (w, h) = Mp4Encoder.OutputSize(width, height);
        if (expectedWidth > 0) Assert.Equal((expectedWidth, expectedHeight), (w, h));
        Assert.True(w % 2 == 0 && h % 2 == 0 && w <= Mp4Encoder.MaxSide && h <= Mp4Encoder.MaxSide);
        // Macroblocks are 16×16 and rounded up, so 320×240 gives 20 × 15 = 300.
        Assert.True((w + 15) / 16 * ((h + 15) / 16) <= Mp4Encoder.MaxMacroblocks && (long)w * h <= 9 * 1024 * 1024);
        // The aspect ratio may drift by at most 2% from the source.
        Assert.InRange(Math.Abs((double)w / h - (double)width / height) / ((double)width / height), 0, .02);
    }

    [Fact]
    public async Task FullQueueDropsAFrameAndAWriterFaultReleasesTheProducerWithTheOriginalError()
    {
        // Continuations run asynchronously, so SetException does not run the encoder's code on the
        // test thread.
        var transcode = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var encoder = new Mp4Encoder(Path.Combine(Path.GetTempPath(), "unused.mp4"), .1, 0, () => transcode.Task);
        await encoder.StartAsync(16, 16, 30);
        for (int i = 0; i <= 8; i++) encoder.AddFrame(new byte[16 * 16 * 4], TimeSpan.FromMilliseconds(i * 33));
        // Nine frames go to a stalled writer, and exactly one is dropped.
        Assert.Equal(1, encoder.Dropped);

        var blocked = Task.Run(() => encoder.AddFrame(new byte[16 * 16 * 4], TimeSpan.FromSeconds(1)));
        // Lets the producer reach its wait before the fault arrives.
        await Task.Delay(50);
        transcode.SetException(new IOException("Injected writer failure."));
        // The time bound turns a producer that never wakes into a failure rather than a hang.
        var error = await Assert.ThrowsAsync<IOException>(() => blocked.WaitAsync(TimeSpan.FromMilliseconds(750)));
        Assert.Equal("Injected writer failure.", error.Message);
    }
}
