namespace ZalvoDor.Services;

/// <summary>An image whose pixel count is over the limit, refused before its pixels are decoded or allocated.</summary>
public sealed class ImageTooLargeException(int width, int height, long limit)
    : Exception($"The image is {width} × {height} pixels, more than the limit of {limit:N0} pixels.");
