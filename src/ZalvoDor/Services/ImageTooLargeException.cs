namespace ZalvoDor.Services;

/// Thrown before a picture whose pixel count passes the limit is decoded or allocated.
internal sealed class ImageTooLargeException(int width, int height, long maxPixels)
    : Exception($"The image is {width} x {height} pixels, more than the limit of {maxPixels:N0} pixels.")
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public long MaxPixels { get; } = maxPixels;
}
