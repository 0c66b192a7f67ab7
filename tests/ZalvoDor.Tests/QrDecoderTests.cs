using EvriFen.Qr;
using QRCoder;

namespace ZalvoDor.Tests;

public sealed class QrDecoderTests
{
    // The 29 rows of SelfTestRecognitionPrivacy.Fixture(): a version 2 symbol inside a 2-module quiet zone.
    private static readonly string[] FixtureRows =
    [
        "00000000000000000000000000000", "00000000000000000000000000000",
        "00111111100001100010111111100", "00100000101010000000100000100",
        "00101110100101110110101110100", "00101110100010001010101110100",
        "00101110101001001110101110100", "00100000100110001010100000100",
        "00111111101010101010111111100", "00000000000101111100000000000",
        "00101010100111011000001001000", "00101111001101010101000100000",
        "00000111110010011111011011100", "00010101010110000010011011000",
        "00010110100011000100100010000", "00000111010111011000011101100",
        "00101011111100000001011001000", "00011001001111010101011011000",
        "00101100110000110111111000100", "00000000001001111110001110000",
        "00111111100111101110101111000", "00100000100000110010001000100",
        "00101110101111001011111111000", "00101110100001000101100111000",
        "00101110101110010001000000100", "00100000100001000110000001100",
        "00111111101000100010111010100", "00000000000000000000000000000",
        "00000000000000000000000000000",
    ];

    /// <summary>
    /// One byte per pixel. Each module becomes scale × scale pixels, dark 0 and light 255, and
    /// inverted swaps the two.
    /// </summary>
    private static byte[] Render(Func<int, int, bool> dark, int modules, int scale, bool inverted = false)
    {
        int size = modules * scale;
        var gray = new byte[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                gray[y * size + x] = dark(x / scale, y / scale) != inverted ? (byte)0 : (byte)255;
        return gray;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReadsTheRecognitionPrivacyFixture(bool inverted)
    {
        // 29 modules at 8 px give 232 × 232.
        byte[] gray = Render((x, y) => FixtureRows[y][x] == '1', 29, 8, inverted);

        QrResult result = Assert.Single(QrReader.Read(gray, 232, 232));

        Assert.Equal("SYNTHETIC-REDACTION-SECRET-4417", result.Text);
        Assert.Equal(2, result.Version);
        // The symbol starts after the 2-module quiet zone, at 2 × 8 = 16 px. A version 2 symbol
        // spans 25 modules, so it ends at 16 + 25 × 8 = 216.
        QrPoint[] expected = [new(16, 16), new(216, 16), new(216, 216), new(16, 216)];
        for (int i = 0; i < 4; i++)
        {
            Assert.InRange(result.Corners[i].X, expected[i].X - 2, expected[i].X + 2);
            Assert.InRange(result.Corners[i].Y, expected[i].Y - 2, expected[i].Y + 2);
        }
    }

    [Fact]
    public void ReadsUnderUnevenLightAndAtAnAngle()
    {
        // Light falls from white on the left to dim grey on the right: dark modules there are brighter than the paper
        // on the left, so only the local threshold separates them.
        const int size = 300;
        var gray = new byte[size * size];
        double turn = 25 * Math.PI / 180;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Rotates by 25° about the image centre at 8 px per module, and 14.5 puts the
                // middle of the 29-module grid there.
                double u = (Math.Cos(turn) * (x - 150) + Math.Sin(turn) * (y - 150)) / 8 + 14.5;
                double v = (-Math.Sin(turn) * (x - 150) + Math.Cos(turn) * (y - 150)) / 8 + 14.5;
                bool dark = u >= 0 && v >= 0 && u < 29 && v < 29 && FixtureRows[(int)v][(int)u] == '1';
                double light = 255 - 170.0 * x / size;
                // Paper fades from 255 at the left to about 86 at the right, while a dark module
                // at the left is about 89.
                gray[y * size + x] = (byte)(dark ? light * 0.35 : light);
            }

        Assert.Equal("SYNTHETIC-REDACTION-SECRET-4417", Assert.Single(QrReader.Read(gray, size, size)).Text);
    }

    [Fact]
    public void BlankAndBlackedOutImagesHoldNoCode()
    {
        Assert.Empty(QrReader.Read(Enumerable.Repeat((byte)255, 232 * 232).ToArray(), 232, 232));
        Assert.Empty(QrReader.Read(new byte[232 * 232], 232, 232));
    }

    [Theory]
    [InlineData(1, QRCodeGenerator.ECCLevel.L, 3, "01234567")]
    [InlineData(2, QRCodeGenerator.ECCLevel.H, 4, "HELLO WORLD")]
    [InlineData(6, QRCodeGenerator.ECCLevel.Q, 3, "https://zalvodor.example/qr")]
    [InlineData(7, QRCodeGenerator.ECCLevel.M, 3, "Grüße aus Köln")]
    [InlineData(40, QRCodeGenerator.ECCLevel.L, 2, "the largest version")]
    public void ReadsGeneratedSymbols(int version, QRCodeGenerator.ECCLevel level, int scale, string text)
    {
        using var generator = new QRCodeGenerator();
        // The true argument forces UTF-8 so non-ASCII text round-trips, and the last argument
        // fixes the version.
        QRCodeData data = generator.CreateQrCode(text, level, true, false, QRCodeGenerator.EciMode.Default, version);
        int modules = data.ModuleMatrix.Count;

        QrResult result = Assert.Single(QrReader.Read(
            Render((x, y) => data.ModuleMatrix[y][x], modules, scale), modules * scale, modules * scale));

        Assert.Equal(text, result.Text);
        Assert.Equal(version, result.Version);
        // Levels are compared by name, so both enums must use L, M, Q and H.
        Assert.Equal(level.ToString(), result.ErrorCorrection.ToString());
    }

    [Fact]
    public void RefusesAMalformedBuffer()
    {
        Assert.Throws<ArgumentNullException>(() => QrReader.Read(null!, 1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => QrReader.Read([], 0, 1));
        // A 2 × 2 image needs exactly 4 bytes, and a length mismatch is reported against gray.
        Assert.Equal("gray", Assert.Throws<ArgumentException>(() => QrReader.Read(new byte[5], 2, 2)).ParamName);
    }

    [Theory]
    [InlineData(5, QrErrorCorrection.Q, 134, 62)]
    public void VersionTablesMatchTheStandard(int version, QrErrorCorrection level, int total, int data)
    {
        QrVersion.Blocks blocks = QrVersion.For(version, level);
        int d = 17 + 4 * version;
        // d is the side in modules. Version 5 gives 37, so 1369 modules before the function
        // patterns are reserved.
        int free = d * d - QrVersion.FunctionModules(version).Cast<bool>().Count(reserved => reserved);

        Assert.Equal(data, blocks.DataCodewords);
        // For version 5-Q, 62 data codewords plus 4 blocks × 18 EC give 134.
        Assert.Equal(total, blocks.DataCodewords + blocks.BlockCount * blocks.EcPerBlock);
        // The division drops remainder bits that hold no codeword.
        Assert.Equal(total, free / 8);
    }

    [Fact]
    public void ReedSolomonCorrectsUpToItsLimitAndNoFurther()
    {
        // 20 data bytes plus 10 EC bytes can correct at most 10 / 2 = 5 byte errors.
        byte[] clean = Encode(Enumerable.Range(1, 20).Select(i => (byte)(i * 37)).ToArray(), 10);
        for (int errors = 0; errors <= 6; errors++)
        {
            byte[] block = (byte[])clean.Clone();
            // Errors land at bytes 2, 7, 12, … with non-zero XOR masks, so each one changes a
            // distinct byte.
            for (int i = 0; i < errors; i++) block[i * 5 + 2] ^= (byte)(0x5A + i);

            bool corrected = ReedSolomon.Correct(block, 10);

            Assert.Equal(errors <= 5, corrected);
            // Past the limit the block must stay corrupt rather than turn back into the clean
            // data.
            Assert.Equal(errors <= 5, clean.SequenceEqual(block));
        }
    }

    [Fact]
    public void SegmentsRejectUnknownModesAndTruncation()
    {
        // A mode nibble of 1111 is not a QR mode, so the result is null.
        Assert.Null(Segments.Decode([0xF0], 1));
        // Mode 0100 is byte mode, but the stream ends before its length field.
        Assert.Throws<InvalidDataException>(() => Segments.Decode([0x40], 1));
    }

    // Systematic encoding over GF(256) with generator roots α^0 … α^(ec−1), as QR symbols carry it.
    private static byte[] Encode(byte[] data, int ec)
    {
        var exp = new int[512];
        var log = new int[256];
        // Doubles α at each step, reducing by the QR field polynomial 0x11D.
        for (int i = 0, x = 1; i < 255; i++, x = (x << 1) ^ ((x & 0x80) != 0 ? 0x11D : 0))
        {
            // The exp table is stored twice over, so exp[log a + log b] needs no mod 255.
            exp[i] = exp[i + 255] = x;
            log[x] = i;
        }

        int Mul(int a, int b) => a == 0 || b == 0 ? 0 : exp[log[a] + log[b]];
        var generator = new int[ec + 1];
        generator[0] = 1;
        for (int root = 0; root < ec; root++)
            for (int j = root + 1; j >= 1; j--) generator[j] ^= Mul(generator[j - 1], exp[root]);

        var remainder = new int[ec];
        foreach (byte b in data)
        {
            // Polynomial long division done as a shift register. The remainder left over is the EC
            // bytes.
            int factor = b ^ remainder[0];
            Array.Copy(remainder, 1, remainder, 0, ec - 1);
            remainder[ec - 1] = 0;
            for (int j = 0; j < ec; j++) remainder[j] ^= Mul(generator[j + 1], factor);
        }

        return [.. data, .. remainder.Select(r => (byte)r)];
    }
}
