using ZalvoDor.Capture;
using ZalvoDor.Services;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;

/// <summary>
/// Self test of the page stitcher. Builds a picture, scrolls a window across it
/// by hand and checks that the stitched page is exactly it.
/// </summary>
internal static class SelfTestScrollStitch
{
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-scroll-stitch")
        {
            return false;
        }
        var folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        var report = new List<string>();
        var code = 1;
        try
        {
            // The first failing check stops the rest, and the exit code is 0 only when all of them
            // pass.
            UnusedHighByte(report, folder);
            Vertical(report, folder);
            Sideways(report);
            Limits(report);
            Repeating(report);
            code = 0;
        }
        catch (Exception error)
        {
            report.Add(error.ToString());
        }
        // The report is written whether or not a check failed.
        File.WriteAllLines(Path.Combine(folder, "scroll-stitch-report.txt"), report);
        App.Instance.Shutdown(code);
        return true;
    }

    private static void Expect(bool ok, string message)
    {
        if (!ok) throw new InvalidOperationException(message);
    }

    // The fourth byte of a screen capture's pixels is undefined, because screen
    // pixels have no alpha channel. It must not decide whether two frames match
    // or appear in the output page as transparent pixels.
    private static void UnusedHighByte(List<string> report, string folder)
    {
        var screen = Page(40, 140, 21);
        var frame = Rows(screen, 40, 0, 60);
        for (var i = 3; i < frame.Length; i += 4) frame[i] = 0;
        // The cap is far above these pages, so it plays no part.
        var stitcher = new ScrollStitcher(40, 60, 100000000L);
        stitcher.Add(frame);
        var path = Path.Combine(folder, "opaque-screen.png");
        ImageOutput.SavePng(stitcher.Result(), path);
        // The picture is read back from the saved file so the check sees what the PNG really
        // holds. The expected rows carry 255 in every fourth byte.
        var saved = Pixels(BitmapFrame.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
        Expect(saved.AsSpan().SequenceEqual(Rows(screen, 40, 0, 60)),
            "Unused zero screen bytes became transparent PNG pixels.");
        Expect(frame[3] == 0, "The stitcher modified the caller's frame.");

        // Fill the same four unused bytes with varying values. They must not stop
        // overlaps matching or show in the output.
        var varied = new ScrollStitcher(40, 60, 100000000L);
        // This scrolls 0 to 80 in steps of 20 with a 60 row window. Each frame overlaps the last
        // by 40 rows, and together they cover all 140.
        for (var scroll = 0; scroll <= 80; scroll += 20)
        {
            var part = Rows(screen, 40, scroll, 60);
            // The fourth bytes differ both between frames and along each frame.
            for (var i = 3; i < part.Length; i += 4) part[i] = (byte)(scroll + i % 127);
            varied.Add(part);
        }
        Expect(varied.Result().PixelHeight == 140 && Pixels(varied.Result()).AsSpan().SequenceEqual(screen),
            "Changing unused screen bytes broke overlap matching or output opacity.");
        report.Add("zero and varying unused screen bytes preserve RGB, opaque PNG output and overlap matching PASS");
    }

    // Rows that repeat another place (table rows, list rows) must not swallow a
    // scroll of exactly their own length. A step wrong by a whole cycle is
    // invisible against the page, so a capture passed regardless. When the steps
    // add up to a steady scroll, the short steps are the mistake.
    private static void Repeating(List<string> report)
    {
        var page = Page(40, 600, 7);
        // 160 bytes is one 40 pixel row, so row 215 takes row 205.
        for (var row = 210; row < 600; row++)
        {
            // Rows 200 - 209 come again as rows 210 up to row 599.
            Buffer.BlockCopy(page, (200 + ((row - 200) % 10)) * 40 * 4, page, row * 40 * 4, 160);
        }
        // From scroll 225 on, both frames of a step lie inside the cycle of 10 rows. There, shifts
        // of 5, 15, 25 and 35 rows all match exactly, and only the steady 25 of the earlier steps
        // is right. Offsets 0, 25, up to 500 give 21 frames.
        var stitcher = new ScrollStitcher(40, 100, 100000000L);
        // 100 rows of window, 25 rows of scroll a step, to the end.
        for (var scroll = 0; scroll + 100 <= 600; scroll += 25)
        {
            stitcher.Add(Rows(page, 40, scroll, 100));
        }
        var result = stitcher.Result();
        report.Add($"repeating rows: stitched {result.PixelHeight} of {600} rows");
        Expect(result.PixelHeight == 600 && Pixels(result).AsSpan().SequenceEqual(page),
            "Rows that repeat were stitched at the wrong step.");
        report.Add("repeating rows keep the steady scroll step PASS");
    }

    /// <summary>A picture of <paramref name="h"/> rows, each told from every other
    /// by its bytes.</summary>
    private static byte[] Page(int w, int h, int seed)
    {
        var random = new Random(seed);
        var page = new byte[w * h * 4];
        random.NextBytes(page);

        // Opaque pixels, exactly what a screen grab gives.
        for (var i = 3; i < page.Length; i += 4) page[i] = 255;
        return page;
    }

    /// <summary>Rows <paramref name="from"/> up to <paramref name="from"/> +
    /// <paramref name="count"/> of a page.</summary>
    private static byte[] Rows(byte[] page, int w, int from, int count)
    {
        var part = new byte[w * count * 4];
        Buffer.BlockCopy(page, from * w * 4, part, 0, part.Length);
        return part;
    }

    private static byte[] Pixels(BitmapSource bmp)
    {
        var px = new byte[bmp.PixelWidth * bmp.PixelHeight * 4];
        // Converting to Bgra32 puts the bytes in the same order as the frames they are compared
        // with.
        new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0).CopyPixels(px, bmp.PixelWidth * 4, 0);
        return px;
    }

    // Rows scrolling up a window that also has a sheet above and below it, both
    // fixed. Puts on a blinking block, which must not upset the matching. Scrolls
    // unevenly: shorter than a window's worth, and a step that stands still.
    private static void Vertical(List<string> report, string folder)
    {
        var header = Page(200, 40, 1);
        var footer = Page(200, 25, 2);
        var page = Page(200, 2400, 3);
        var stitcher = new ScrollStitcher(200, 300, 100000000L);
        // Zeros stand still, 1 and 7 are tiny moves, and 225 leaves only 10 of the 235 scrolling
        // rows in common.
        var steps = new[] { 0, 0, 7, 7, 40, 222, 1, 1, 90, 150, 220, 3, 200, 180, 225, 160 };
        var scroll = 0;
        byte[] Frame(int s, bool blink = false)
        {
            var frame = new byte[200 * 300 * 4];
            Buffer.BlockCopy(header, 0, frame, 0, header.Length);
            // Frame rows: the header is 0 to 39, page rows s to s + 234 sit at 40 to 274, and the
            // footer is 275 to 299, so 40 + 235 + 25 = 300.
            Buffer.BlockCopy(page, s * 200 * 4, frame, 200 * 40 * 4, 200 * 235 * 4);
            Buffer.BlockCopy(footer, 0, frame, frame.Length - footer.Length, footer.Length);
            // The block lies in rows 60 to 65, inside the scrolling band, and only the frame after
            // the 90 step has it.
            if (blink)
            {
                // A block drawn in only some frames, the way a caret would be.
                for (var y = 60; y < 66; y++)
                    for (var x = 10; x < 40; x++)
                        // BGRA: invert the blue
                        frame[(y * 200 + x) * 4] ^= 255;
            }
            return frame;
        }
        foreach (var step in steps)
        {
            // 2400 - 235 = 2165 is the last offset whose 235 rows stay inside the page.
            scroll = Math.Min(2400 - 235, scroll + step);
            stitcher.Add(Frame(scroll, blink: step == 90));
        }
        // Then straight to the bottom of the page.
        while (scroll < 2400 - 235)
        {
            // Steps of 211 keep 24 rows of overlap.
            scroll = Math.Min(2400 - 235, scroll + 211);
            stitcher.Add(Frame(scroll));
        }
        var result = stitcher.Result();
        ImageOutput.SavePng(result, Path.Combine(folder, "stitched-vertical.png"));
        // 40 + 2400 + 25 = 2465 rows, with the header and footer once and the whole page between
        // them.
        var expected = new byte[200 * (40 + 2400 + 25) * 4];
        Buffer.BlockCopy(header, 0, expected, 0, header.Length);
        Buffer.BlockCopy(page, 0, expected, 200 * 40 * 4, page.Length);
        Buffer.BlockCopy(footer, 0, expected, expected.Length - footer.Length, footer.Length);
        Expect(result.PixelWidth == 200 && result.PixelHeight == 2465,
            $"The stitched page is {result.PixelWidth} x {result.PixelHeight}, expected {200} x {2465}.");
        // LostTrack must stay false, because every frame had to be placed.
        Expect(Pixels(result).AsSpan().SequenceEqual(expected) && !stitcher.LostTrack,
            "The stitched page has missing, repeated or altered rows.");
        report.Add($"vertical: uneven steps, pauses, blink, sticky header and footer, exact {200} x {result.PixelHeight} PASS");
    }

    // The same for a page that scrolls left and right.
    private static void Sideways(List<string> report)
    {
        var page = Page(1500, 120, 4);
        var stitcher = new ScrollStitcher(240, 120, 100000000L);
        var scroll = 0;
        byte[] Frame(int s)
        {
            var frame = new byte[240 * 120 * 4];
            for (var y = 0; y < 120; y++)
            {
                // Row y of the frame is 240 pixels of page row y, starting at column s.
                Buffer.BlockCopy(page, (y * 1500 + s) * 4, frame, y * 240 * 4, 240 * 4);
            }
            return frame;
        }
        // The first frame is at 0. The loop then adds each step before grabbing.
        stitcher.Add(Frame(0));
        foreach (var step in new[] { 13, 170, 60, 160, 5, 140 })
        {
            stitcher.Add(Frame(scroll += step));
        }
        // 1500 - 240 = 1260 is the last left edge. Steps are at most 170, under the 240 width.
        while (scroll < 1260)
        {
            stitcher.Add(Frame(scroll = Math.Min(1260, scroll + 150)));
        }
        var result = stitcher.Result();
        Expect(result.PixelWidth == 1500 && result.PixelHeight == 120
            && Pixels(result).AsSpan().SequenceEqual(page),
            $"Sideways stitching is {result.PixelWidth} x {result.PixelHeight} or wrong.");
        report.Add($"sideways: exact {result.PixelWidth} x {120} PASS");
    }

    // A tall page stops being kept wherever the size cap says, and the piece
    // kept is the top of it. A jump past anything seen before has nothing to
    // follow.
    private static void Limits(List<string> report)
    {
        var page = Page(100, 5000, 5);
        // A cap of 60000 against rows 100 pixels wide allows 600 rows, and the check accepts 590
        // to 600.
        var stitcher = new ScrollStitcher(100, 100, 60000L);
        // Steps of 60 with a 100 row window overlap by 40. Uncapped, the page would reach 4960
        // rows.
        for (var scroll = 0; scroll <= 4900; scroll += 60)
        {
            stitcher.Add(Rows(page, 100, scroll, 100));
        }
        var result = stitcher.Result();
        Expect(stitcher.Full && result.PixelHeight <= 600 && result.PixelHeight >= 590,
            "The size limit did not stop the picture: " + result.PixelHeight);
        Expect(Pixels(result).AsSpan().SequenceEqual(Rows(page, 100, 0, result.PixelHeight)),
            "The capped picture is not the top of the page.");

        // A jump that the two close frames do not overlap for: nothing follows
        // through, so the picture ends there rather than being guessed.
        var jumping = new ScrollStitcher(100, 100, 100000000L);
        jumping.Add(Rows(page, 100, 0, 100));
        jumping.Add(Rows(page, 100, 40, 100));
        // Frames at 0 and 40 give rows 0 to 139. The frame at 900 shares none of them, so
        // LostTrack is set and the height stays 140.
        jumping.Add(Rows(page, 100, 900, 100));
        Expect(jumping.LostTrack && jumping.Result().PixelHeight == 140,
            "A jump with no overlap was not reported, or it changed the picture.");
        report.Add("size limit stops cleanly; a jump with no overlap is reported and keeps what matched PASS");
    }
}
