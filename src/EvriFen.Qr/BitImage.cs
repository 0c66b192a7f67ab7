namespace EvriFen.Qr;

/// <summary>A binarised image: true is a dark pixel. Pixel i spans [i, i + 1) on each axis.</summary>
internal sealed class BitImage
{
    private readonly bool[] _dark;

    public BitImage(int width, int height, bool[] dark)
    {
        Width = width;
        Height = height;
        _dark = dark;
    }

    public int Width { get; }

    public int Height { get; }

    public bool this[int x, int y] => _dark[y * Width + x];

    /// <summary>The pixel under a sub-pixel position; everything outside the image (or not a number) is light.</summary>
    public bool At(double x, double y) =>
        x >= 0 && x < Width && y >= 0 && y < Height && _dark[(int)y * Width + (int)x];

    public BitImage Inverted()
    {
        var flipped = new bool[_dark.Length];
        for (int i = 0; i < flipped.Length; i++) flipped[i] = !_dark[i];
        return new BitImage(Width, Height, flipped);
    }
}
