using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using ZalvoDor.Editor;

namespace ZalvoDor.Services;

internal static partial class CaptureLibrary
{
    /// <summary>How often each capture's output changed (marks saved, deleted); a recognition result read before a
    /// change is dropped, so text under a redaction never lands in the album.</summary>
    private static readonly ConcurrentDictionary<long, int> Edits = new();

    /// <summary>
    /// The capture's editable marks over the picture they were drawn on, or null when it has none. A row this version
    /// cannot read throws <see cref="InvalidDataException"/>; it is never rewritten here.
    /// </summary>
    public static EditorState? LoadMarks(long id)
    {
        if (id < 0) return null;
        if (Current(null).Marks(id) is not { } row) return null;
        var items = row.Version == 1 ? MarksFormat.Read(row.Marks) : null;
        if (items == null) throw new InvalidDataException($"The marks of capture {id} are in a form this version cannot read.");
        var image = row.BaseImage is { } baseImage ? Decode(baseImage) : LoadImage(id);
        return new EditorState(image, items.ToImmutableList());
    }

    /// <summary>
    /// Keeps a capture's marks and flattened output; no marks over the unchanged original removes them. False when the
    /// capture is gone, the album changed since <paramref name="expectedSession"/>, or the write was refused.
    /// </summary>
    public static bool SaveMarks(long id, EditorState state, BitmapSource original, BitmapSource output, long? expectedSession = null)
    {
        if (id < 0 || Store(out var session) is not { } store || expectedSession is { } expected && expected != session) return false;
        var plain = state.Items.IsEmpty && SamePixels(state.Image, original);
        var outputFrozen = Frozen(output);
        bool saved;
        try
        {
            // Written and counted under the readers' gate, so a reading of the old output is never stored after this write.
            lock (RecognitionGate)
            {
                saved = plain
                    ? store.SaveMarks(id, null, null, null, ImageOutput.EncodePng(Scaled(Frozen(original), ThumbEdge)))
                    : store.SaveMarks(id, MarksFormat.Write(state.Items), SamePixels(state.Image, original) ? null : ImageOutput.EncodePng(Frozen(state.Image)),
                        ImageOutput.EncodePng(outputFrozen), ImageOutput.EncodePng(Scaled(outputFrozen, ThumbEdge)));
                if (saved) Edited(id);
            }
        }
        catch (Exception error) when (error is SqliteException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        if (!saved) return false;
        ThumbnailCache.Remove(session, id);
        Committed(store);
        KickOcr();
        if (QrReadingEnabled) _ = ScanQrAsync();
        return true;
    }

    private static void Edited(long id)
    {
        Edits.AddOrUpdate(id, 1, (_, count) => count + 1);
        lock (RecognitionGate) OcrTried.Remove(id);
    }

    private static int EditsOf(long id) => Edits.GetValueOrDefault(id);

    private static bool SamePixels(BitmapSource a, BitmapSource b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a.PixelWidth != b.PixelWidth || a.PixelHeight != b.PixelHeight) return false;
        return Pixels(a).AsSpan().SequenceEqual(Pixels(b));
    }

    private static byte[] Pixels(BitmapSource image)
    {
        var stride = image.PixelWidth * 4;
        var pixels = new byte[stride * image.PixelHeight];
        new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, stride, 0);
        return pixels;
    }
}
