using System.Text;
using ZalvoDor.Video;

namespace ZalvoDor.Tests;

public sealed class GifEncoderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zd-gif-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static byte[] Fill(int pixels, byte b, byte g, byte r) =>
        [.. Enumerable.Repeat(new[] { b, g, r, (byte)255 }, pixels).SelectMany(p => p)];

    /// <summary>
    /// Encodes frames stamped in seconds, finishes at the given total length, then parses the file
    /// back.
    /// </summary>
    private async Task<Gif> EncodeAsync(int w, int h, int fps, IEnumerable<(byte[] Bgra, double Seconds)> frames,
        double seconds, int colors = 16, double scale = 1, bool loop = false)
    {
        string path = Path.Combine(_dir, Guid.NewGuid() + ".gif");
        using (GifEncoder encoder = new(path, colors, scale, loop))
        {
            await encoder.StartAsync(w, h, fps);
            foreach (var (bgra, at) in frames) encoder.AddFrame(bgra, TimeSpan.FromSeconds(at));
            await encoder.FinishAsync(TimeSpan.FromSeconds(seconds));
        }
        return Gif.Read(path);
    }

    /// <summary>
    /// Delays are 16-bit centiseconds, at most 65535. 655.36 s is 65536 cs, and 65535 + 1 would
    /// leave a 1 cs frame under the 2 cs minimum, so it becomes 65534 + 2. 1310.71 s is 131071 cs,
    /// which becomes 65535 + 65534 + 2.
    /// </summary>
    [Theory]
    [InlineData(655.35, new[] { 65535 })]
    [InlineData(655.36, new[] { 65534, 2 })]
    [InlineData(1310.71, new[] { 65535, 65534, 2 })]
    public async Task LongHoldIsSplitIntoOpaqueRepeatsWithTheExactTotal(double seconds, int[] delays)
    {
        var gif = await EncodeAsync(2, 2, 30, [(Fill(4, 0, 0, 255), 0)], seconds);
        Assert.Equal(delays, gif.Frames.Select(f => f.Delay));
        // Every repeat carries the whole picture.
        Assert.All(gif.Frames, f => Assert.Equal(Fill(4, 0, 0, 255), f.Bgra));
    }

    [Fact]
    public async Task DelaysRoundCumulativelyAndMergeFramesUnderTwoCentiseconds()
    {
        byte[] Frame(int i) => Fill(4, (byte)(i * 40 % 256), 0, 0);
        var at15 = await EncodeAsync(2, 2, 15, Enumerable.Range(0, 15).Select(i => (Frame(i), i / 15.0)), 1);
        // At 15 fps a frame lasts 6.67 cs. Rounding the running totals 6.67, 13.33 and 20 gives 7,
        // 13 and 20, so the delays are 7, 6 and 7 and the sum stays exactly 100.
        Assert.Equal([7, 6, 7], at15.Frames.Take(3).Select(f => f.Delay));
        Assert.Equal(100, at15.Frames.Sum(f => f.Delay));

        var at60 = await EncodeAsync(2, 2, 60, Enumerable.Range(0, 60).Select(i => (Frame(i), i / 60.0)), 1);
        // At 60 fps a frame lasts 1.67 cs, under 2, so frames merge into delays of 2 or 3.
        Assert.All(at60.Frames, f => Assert.InRange(f.Delay, 2, 3));
        Assert.Equal(100, at60.Frames.Sum(f => f.Delay));
    }

    [Fact]
    public async Task LastFrameUnderTwoCentisecondsReplacesThePictureBeforeIt()
    {
        // The second picture would get only 1 cs, so it replaces the first and keeps all 100 cs.
        var gif = await EncodeAsync(2, 2, 10, [(Fill(4, 0, 0, 255), 0), (Fill(4, 255, 0, 0), .99)], 1);
        var frame = Assert.Single(gif.Frames);
        Assert.Equal(100, frame.Delay);
        Assert.Equal(Fill(4, 255, 0, 0), frame.Bgra);
    }

    [Fact]
    public async Task PaletteStaysWithinTheLimitAndIsExactForFewColours()
    {
        // 256 shades over 12 000 pixels: quantised, and long enough to fill the LZW table.
        var shades = Enumerable.Range(0, 12000).Select(i => (byte)(i * 7 + i / 300 * 13))
            .SelectMany(v => new[] { v, (byte)(v / 2), (byte)(255 - v), (byte)255 }).ToArray();
        var gif = await EncodeAsync(300, 40, 10, [(shades, 0)], 1, colors: 16);
        // Local tables are powers of two in size, and 16 colours fill one exactly.
        Assert.Equal(16, gif.Frames[0].PaletteSize);
        Assert.InRange(gif.Frames[0].Bgra.Zip(shades).Average(p => Math.Abs(p.First - p.Second)), 0, 8);

        var three = Fill(2, 10, 20, 30).Concat(Fill(1, 200, 100, 0)).Concat(Fill(1, 1, 2, 3)).ToArray();
        // Three colours under a 255 limit come out exact.
        gif = await EncodeAsync(2, 2, 10, [(three, 0)], 1, colors: 255);
        Assert.Equal(three, gif.Frames[0].Bgra);
    }

    [Fact]
    public async Task ScaleAndLoopShapeTheFile()
    {
        var looped = await EncodeAsync(10, 6, 10, [(Fill(60, 0, 255, 0), 0)], 1, scale: .5, loop: true);
        Assert.True(looped.Loops);
        // A scale of .5 halves 10×6 to 5×3, which is 15 pixels.
        Assert.Equal((5, 3), (looped.Width, looped.Height));
        Assert.Equal(Fill(15, 0, 255, 0), looped.Frames[0].Bgra);
        Assert.False((await EncodeAsync(2, 2, 10, [(Fill(4, 0, 0, 0), 0)], 1)).Loops);
    }

    /// <summary>A minimal GIF reader: logical size, loop block, and per frame its delay, local palette size and BGRA.</summary>
    private sealed record Gif(int Width, int Height, bool Loops, List<(int Delay, int PaletteSize, byte[] Bgra)> Frames)
    {
        public static Gif Read(string path)
        {
            var d = File.ReadAllBytes(path);
            Assert.Equal("GIF89a", Encoding.ASCII.GetString(d, 0, 6));
            // Blocks start at byte 13, after the 6-byte signature and the 7-byte screen
            // descriptor. No global colour table is expected.
            int width = d[6] | d[7] << 8, height = d[8] | d[9] << 8, p = 13, delay = 0;
            bool loops = false;
            List<(int, int, byte[])> frames = [];
            while (d[p] != 0x3B)
            {
                if (d[p] == 0x21)
                {
                    // The delay is the little-endian pair after the block size and packed byte. It
                    // applies to the image that follows.
                    if (d[p + 1] == 0xF9) delay = d[p + 4] | d[p + 5] << 8;
                    // The NETSCAPE2.0 application block marks the file as looping.
                    if (d[p + 1] == 0xFF && Encoding.ASCII.GetString(d, p + 3, 11) == "NETSCAPE2.0") loops = true;
                    p += 2;
                    SubBlocks(d, ref p);
                    continue;
                }
                Assert.Equal(0x2C, d[p]);
                // Table size is 2 << (low three bits), so 3 gives 16 entries.
                int w = d[p + 5] | d[p + 6] << 8, h = d[p + 7] | d[p + 8] << 8, size = 2 << (d[p + 9] & 7);
                int palette = p + 10;
                p = palette + size * 3;
                int min = d[p++];
                var indices = Lzw(SubBlocks(d, ref p), min);
                Assert.Equal(w * h, indices.Count);
                // The palette is stored as RGB and is reordered here to BGRA with opaque alpha.
                frames.Add((delay, size, [.. indices.SelectMany(i => new[] { d[palette + i * 3 + 2], d[palette + i * 3 + 1], d[palette + i * 3], (byte)255 })]));
            }
            return new(width, height, loops, frames);
        }

        /// <summary>
        /// Joins length-prefixed sub-blocks up to the zero terminator and leaves p just after it.
        /// </summary>
        private static byte[] SubBlocks(byte[] d, ref int p)
        {
            List<byte> data = [];
            for (int n; (n = d[p++]) != 0; p += n) data.AddRange(d.AsSpan(p, n).ToArray());
            return [.. data];
        }

        private static List<byte> Lzw(byte[] data, int min)
        {
            List<byte> output = [];
            List<byte[]> dict = [];
            int clear = 1 << min, size = min + 1, bit = 0, previous = -1;
            while (true)
            {
                int code = 0;
                // Codes are packed least significant bit first across bytes.
                for (int i = 0; i < size; i++, bit++) code |= (data[bit >> 3] >> (bit & 7) & 1) << i;
                if (code == clear)
                {
                    // The dictionary restarts with one entry per root value, plus the clear and
                    // end codes.
                    dict = [.. Enumerable.Range(0, clear + 2).Select(i => new[] { (byte)i })];
                    (size, previous) = (min + 1, -1);
                    continue;
                }
                if (code == clear + 1) return output;
                // A code not yet in the dictionary is the previous string plus that string's first
                // byte.
                byte[] entry = code < dict.Count ? dict[code] : [.. dict[previous], dict[previous][0]];
                output.AddRange(entry);
                if (previous >= 0 && dict.Count < 4096) dict.Add([.. dict[previous], entry[0]]);
                // The code width grows once the table fills the current range, up to 12 bits.
                if (dict.Count == 1 << size && size < 12) size++;
                previous = code;
            }
        }
    }
}
