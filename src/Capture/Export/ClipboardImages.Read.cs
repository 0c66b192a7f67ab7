using System.Windows;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

internal static partial class ClipboardImages
{
    /// Takes the picture out of a clipboard or drop data object: the "PNG" stream (keeps alpha), then the
    /// bitmap, then the first image file dropped. Null when there is none.
    public static BitmapSource? Read(IDataObject data)
    {
        if (data.GetDataPresent("PNG") && data.GetData("PNG") is Stream png)
        {
            try
            {
                if (png.CanSeek) png.Position = 0;
                using var copy = Copy(png);
                return Decode(copy);
            }
            catch (ImageTooLargeException) { throw; }
            catch (Exception)
            {
                // A damaged PNG variant: the bitmap behind it still serves.
            }
        }

        if (data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is BitmapSource bitmap)
            return Normalize(bitmap);

        if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files
            && files.FirstOrDefault(f => ImageExtensions.Contains(Path.GetExtension(f)) && File.Exists(f)) is { } file)
            return ImageOutput.Load(file);

        return null;
    }
}
