/*
 * Encodes GIFs with GifEncoder, decodes them back with WPF's GifBitmapDecoder, and checks that the
 * summed frame delays match the requested duration. Each case adds one line to the report. The
 * first failing case throws and skips all later cases. TryRun starts RunAsync without awaiting it,
 * so it returns true at once. RunAsync later writes gif-duration-report.txt and calls Shutdown
 * with 0 only if every case passed.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Services;
using ZalvoDor.Video;

namespace ZalvoDor.Shell;

/// <summary>
/// Headless proof that retained screenshot GIFs keep their promised duration
/// without browser-clamped short frame delays.
/// </summary>
internal static class SelfTestGifDuration
{
    internal static bool TryRun(string[] args)
    {
        // Exactly two arguments with this switch first are required; any other shape returns false
        // without touching the disk.
        if (args.Length != 2 || args[0] != "--selftest-gif-duration")
        {
            return false;
        }

        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        RunAsync(folder);
        return true;
    }

    static async Task RunAsync(string folder)
    {
        List<string> report = [];
        int code = 1;
        try
        {
            // GIF delays are 16-bit centisecond counts, so one frame holds at most 655.35 s. These
            // durations sit just below, at and just above that limit, plus twice it and one
            // centisecond. For example, 655.36 s (65536 cs) can only pass if its time is spread
            // over several frames.
            foreach (double seconds in new[] { 1.0, 655.34, 655.35, 655.36, 1310.71, 3600.0 })
            {
                string path = Path.Combine(folder, "static-"
                    + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".gif");
                using (GifEncoder encoder = new(path, 16, 1.0, false))
                {
                    await encoder.StartAsync(2, 2, 30);
                    // Only one frame is added, so the whole duration has to come from the end time
                    // given to FinishAsync.
                    encoder.AddFrame([.. Enumerable.Repeat(new byte[] { 0, 0, 255, 255 }, 4)
                        .SelectMany(pixel => pixel)], TimeSpan.Zero);
                    await encoder.FinishAsync(TimeSpan.FromSeconds(seconds));
                }

                using var stream = File.OpenRead(path);
                GifBitmapDecoder decoder = new(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                int centiseconds = 0;
                foreach (BitmapFrame frame in decoder.Frames)
                {
                    // Reads the Graphic Control Extension delay, counted in centiseconds.
                    int delay = Convert.ToInt32(((BitmapMetadata)frame.Metadata!)
                        .GetQuery("/grctlext/Delay"));
                    // Delays of 0 or 1 centisecond are rejected, so a split must not leave a tiny
                    // remainder frame; 655.36 s may not decode as 65535 + 1.
                    if (delay < 2)
                    {
                        throw new InvalidOperationException("GIF contains a browser-clamped short delay.");
                    }

                    centiseconds += delay;
                    byte[] pixels = new byte[16];
                    // Converting to Bgra32 gives a fixed byte order. Stride 8 is two pixels of
                    // four bytes, and only the first pixel's red (byte 2) and alpha (byte 3) are
                    // checked.
                    new FormatConvertedBitmap(
                        frame,
                        PixelFormats.Bgra32,
                        null,
                        0).CopyPixels(pixels, 8, 0);
                    if (pixels[2] != 255 || pixels[3] != 255)
                    {
                        throw new InvalidOperationException("Static GIF frame changed its pixels.");
                    }
                }

                report.Add($"duration_seconds={seconds} decoded_centiseconds={centiseconds} frames={decoder.Frames.Count}");
                // A tolerance of 0.001 s is below one centisecond, so the decoded total must match
                // exactly; 3600 s must read back as 360000.
                if (Math.Abs(centiseconds / 100.0 - seconds) > 0.001)
                {
                    throw new InvalidOperationException("Static GIF duration was truncated.");
                }
            }

            foreach (int fps in ZalvoDor.Services.VideoSettings.GifFpsChoices)
            {
                foreach (double seconds in new[] { 10.0, 180.0 })
                {
                    string path = Path.Combine(folder, $"changing-{fps}-{seconds}.gif");
                    // For example, 12 fps for 10 s would give 120 frames.
                    int frames = (int)(seconds * fps);
                    using (GifEncoder encoder = new(path, 16, 1.0, false))
                    {
                        await encoder.StartAsync(2, 2, fps);
                        for (int i = 0; i < frames; i++)
                        {
                            // Alternating black and white means consecutive frames are never
                            // identical.
                            byte v = (byte)(i % 2 == 0 ? 0 : 255);
                            // Timestamps are computed in integer ticks as i/fps of a second, so
                            // rounding is not accumulated in the input; frame 1 at 15 fps is
                            // 666,666 ticks.
                            encoder.AddFrame([.. Enumerable.Repeat(
                                new byte[] { v, v, v, 255 }, 4).SelectMany(p => p)],
                                TimeSpan.FromTicks(TimeSpan.TicksPerSecond * i / fps));
                        }

                        await encoder.FinishAsync(TimeSpan.FromSeconds(seconds));
                    }

                    using var stream = File.OpenRead(path);
                    GifBitmapDecoder decoder = new(stream,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    int centiseconds = decoder.Frames.Sum(frame =>
                        Convert.ToInt32(((BitmapMetadata)frame.Metadata!)
                            .GetQuery("/grctlext/Delay")));
                    report.Add($"changing fps={fps} seconds={seconds} decoded_centiseconds={centiseconds} frames={decoder.Frames.Count}");
                    // Allows one centisecond of total drift, so 10 s must decode to between 999
                    // and 1001 cs.
                    if (Math.Abs(centiseconds - seconds * 100) > 1)
                    {
                        throw new InvalidOperationException(
                            $"Changing GIF at {fps} fps drifted to {centiseconds / 100.0} s.");
                    }
                }
            }
            // Reached only when no case threw.
            code = 0;
        }
        catch (Exception exception)
        {
            report.Add(exception.ToString());
        }

        // The report is written on success and on failure alike, with the exception text as its
        // last line on failure.
        File.WriteAllLines(Path.Combine(folder, "gif-duration-report.txt"), report);
        App.Instance.Shutdown(code);
    }
}
