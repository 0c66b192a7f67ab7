/*
 * Turns stored captures into frozen WPF bitmaps: originals, flattened outputs, thumbnails and
 * size-limited previews. Negative ids go to FolderCaptures and the rest to the open store, where
 * Checked refuses items from an album session that is no longer open. Thumbnails pass through
 * ThumbnailCache, keyed by session and id. Non-blocking requests wait in ThumbQueue and are served
 * by a single background worker. Decode, Frozen and Scaled are shared helpers that turn bytes or
 * live bitmaps into frozen images.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

internal static partial class CaptureLibrary
{
    /// <summary>
    /// The longest thumbnail edge in pixels, passed to Scaled when a capture is inserted.
    /// </summary>
    private const int ThumbEdge = 320;
    private const int PreviewEdge = 2048;
    /// <summary>
    /// When more requests than this are waiting, the oldest one is pushed out and completes with
    /// null.
    /// </summary>
    private const int ThumbQueueLimit = 256;
    private static readonly object ThumbGate = new();
    private static readonly LinkedList<(CaptureItem Item, TaskCompletionSource<BitmapSource?> Done)> ThumbQueue = new();
    /// <summary>
    /// Guarded by ThumbGate. It is true while a ThumbWork loop is running, so at most one worker
    /// drains the queue.
    /// </summary>
    private static bool _thumbWorker;

    /// <summary>The original image, frozen and pixel-exact.</summary>
    public static BitmapSource LoadImage(long id) => id < 0 ? FolderCaptures.LoadImage(id)
        : Decode(Current(null).ImagePng(id) ?? throw new KeyNotFoundException($"Capture {id} is not in the library."));

    public static BitmapSource LoadImage(CaptureItem item) => item.Id < 0 ? FolderCaptures.LoadImage(item.Id) : LoadImage(Checked(item));

    /// <summary>The flattened output (marks drawn in), or the original when it has none.</summary>
    public static BitmapSource LoadOutput(long id) => id < 0 ? FolderCaptures.LoadImage(id) : Decode(LoadOutputPng(id));

    public static BitmapSource LoadOutput(CaptureItem item) => item.Id < 0 ? FolderCaptures.LoadImage(item.Id) : LoadOutput(Checked(item));

    public static byte[] LoadOutputPng(long id) =>
        Current(null).OutputPng(id) ?? throw new KeyNotFoundException($"Capture {id} is not in the library.");

    public static byte[] LoadOutputPng(CaptureItem item) => LoadOutputPng(Checked(item));

    /// <summary>The stored thumbnail; blocks on the album.</summary>
    public static BitmapSource? LoadThumb(long id)
    {
        if (id < 0) return FolderCaptures.LoadThumb(id);
        if (Store(out var session) is not { } store) return null;
        // The cache key includes the session, so an id cached under an earlier open album never
        // matches here.
        if (ThumbnailCache.Get(session, id) is { } cached) return cached;
        var png = store.ThumbPng(id);
        if (png == null) return null;
        var thumb = Decode(png);
        ThumbnailCache.Put(session, id, thumb);
        return thumb;
    }

    /// <summary>
    /// A stale item yields null here, unlike LoadImage and LoadOutput, which throw through Checked.
    /// </summary>
    public static BitmapSource? LoadThumb(CaptureItem item) => item.Id < 0 || IsCurrent(item) ? LoadThumb(item.Id) : null;

    /// <summary>The cached thumbnail, or null with a load queued; never blocks.</summary>
    public static BitmapSource? RequestThumb(CaptureItem item)
    {
        if (ThumbnailCache.Get(item.Session, item.Id) is { } cached) return cached;
        _ = LoadThumbAsync(item);
        return null;
    }

    /// <summary>Loads a thumbnail on the worker; when the queue overflows, the oldest request completes with null.</summary>
    public static Task<BitmapSource?> LoadThumbAsync(CaptureItem item)
    {
        if (ThumbnailCache.Get(item.Session, item.Id) is { } cached) return Task.FromResult<BitmapSource?>(cached);
        // RunContinuationsAsynchronously keeps awaiting code from running inside TrySetResult on
        // the worker thread, where it would hold up the next load.
        var done = new TaskCompletionSource<BitmapSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (ThumbGate)
        {
            ThumbQueue.AddLast((item, done));
            // With 256 already waiting, the 257th request completes the first queued one with null
            // and removes it.
            if (ThumbQueue.Count > ThumbQueueLimit)
            {
                ThumbQueue.First!.Value.Done.TrySetResult(null);
                ThumbQueue.RemoveFirst();
            }
            if (!_thumbWorker)
            {
                _thumbWorker = true;
                Task.Run(ThumbWork);
            }
        }
        return done.Task;
    }

    private static void ThumbWork()
    {
        while (true)
        {
            (CaptureItem Item, TaskCompletionSource<BitmapSource?> Done) next;
            lock (ThumbGate)
            {
                if (ThumbQueue.Count == 0) { _thumbWorker = false; return; }
                // Requests are taken from the tail, so the newest request loads first and older
                // ones may be dropped by overflow.
                next = ThumbQueue.Last!.Value;
                ThumbQueue.RemoveLast();
            }
            // LoadThumb checks IsCurrent again, so requests for a closed album resolve to null
            // instead of failing.
            try { next.Done.TrySetResult(LoadThumb(next.Item)); }
            catch (Exception error) { next.Done.TrySetException(error); }
        }
    }

    /// <summary>The output decoded at size: longest edge at most 2048 pixels, frozen.</summary>
    public static BitmapSource LoadPreview(CaptureItem item)
    {
        if (item.Id < 0) return FolderCaptures.LoadPreview(item.Id);
        var png = LoadOutputPng(Checked(item));
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, which is what allows the image to be
        // frozen afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        // The check uses the stored item size, not a decoded one. A 4000×3000 item gets
        // DecodePixelWidth 2048, with the height following the aspect ratio to 1536. A 1000×3000
        // item gets height 2048 instead.
        if (Math.Max(item.Width, item.Height) > PreviewEdge)
        {
            if (item.Width >= item.Height) image.DecodePixelWidth = PreviewEdge;
            else image.DecodePixelHeight = PreviewEdge;
        }
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>The id of an item of the album now open; a stale item throws, so a modal never reaches another album's capture.</summary>
    private static long Checked(CaptureItem item) => IsCurrent(item) ? item.Id
        : throw new InvalidOperationException("The capture belongs to an album that is no longer open.");

    /// <summary>Decodes a stored picture, frozen; bytes that are no picture throw <see cref="InvalidDataException"/>.</summary>
    private static BitmapSource Decode(byte[] png)
    {
        try
        {
            using var stream = new MemoryStream(png);
            // Only the first frame is kept. PreservePixelFormat keeps the stored format, and
            // OnLoad finishes reading before the using block disposes the stream.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (Exception error) when (error is NotSupportedException or FormatException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("The stored picture cannot be read.", error);
        }
    }

    private static BitmapSource Frozen(BitmapSource image)
    {
        if (image.IsFrozen) return image;
        // Freezable images are frozen as a clone, so the caller's image is left unchanged; others
        // become a Bgra32 conversion, which is frozen.
        if (image.CanFreeze) { var copy = image.Clone(); copy.Freeze(); return copy; }
        var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        return converted;
    }

    /// <summary>The image with its longest edge at most <paramref name="edge"/>, never enlarged.</summary>
    private static BitmapSource Scaled(BitmapSource image, int edge)
    {
        var longest = Math.Max(image.PixelWidth, image.PixelHeight);
        if (longest <= edge) return image;
        // A 1280×720 image with edge 320 gives scale 0.25 and comes out at 320×180.
        var scale = (double)edge / longest;
        var scaled = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }
}
