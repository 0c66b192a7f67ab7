using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

internal static partial class CaptureLibrary
{
    /// <summary>Raised once a capture is stored, with the stored image itself, before its codes are read.</summary>
    public static event Action<BitmapSource, long>? CaptureStored;

    /// <summary>Captures newest first; every word of <paramref name="search"/> must start a word of the title, program,
    /// note, recognised text or collection name.</summary>
    public static IReadOnlyList<CaptureItem> Items(string? search = null) =>
        Store(out var session) is { } store
            ? store.Items(search, session).Select(item => Edits.TryGetValue(item.Id, out var edits) ? item with { Version = edits } : item).ToList()
            : [];

    public static IReadOnlyList<CaptureCollection> Collections() =>
        Store(out var session) is { } store ? store.Collections(session) : [];

    /// <summary>Stores a capture now and returns its id; mode "qr" reads its codes at once, then the retention applies.
    /// Then stores whatever is still pending.</summary>
    public static long AddNow(BitmapSource image, DateTime taken, string mode, string? window, string? process = null)
    {
        var store = Store(out var session) ?? throw new InvalidOperationException("The library is not open.");
        var frozen = Frozen(image);
        var id = store.Insert(taken, frozen.PixelWidth, frozen.PixelHeight, mode, window, process, ImageOutput.EncodePng(frozen), ImageOutput.EncodePng(Scaled(frozen, ThumbEdge)));
        Committed(store);
        CaptureStored?.Invoke(image, id);
        if (mode == "qr") ReadQr(store, session, id);
        ApplyKeep();
        Recognize();
        _ = RetryPendingAsync();
        return id;
    }

    /// <summary>Reads new captures in the background: their text, and their codes while QR reading is on.</summary>
    private static void Recognize()
    {
        KickOcr();
        _ = ScanQrAsync();
    }

    public static long CreateCollection(string name, IEnumerable<long>? ids = null, long? expectedSession = null)
    {
        var store = Current(expectedSession);
        var id = store.CreateCollection(name, ids?.ToArray());
        Committed(store);
        return id;
    }

    public static void RenameCollection(long id, string name, long? expectedSession = null)
    {
        var store = Current(expectedSession);
        store.RenameCollection(id, name);
        Committed(store);
    }

    /// <summary>Deletes a collection; its captures become unfiled and its colour goes with it.</summary>
    public static void DeleteCollection(long id, long? expectedSession = null)
    {
        var store = Current(expectedSession);
        store.DeleteCollection(id);
        Committed(store);
    }

    public static void Move(IEnumerable<long> ids, long? collectionId, long? expectedSession = null)
    {
        var store = Current(expectedSession);
        store.Move(ids.ToArray(), collectionId);
        Committed(store);
    }

    public static void Move(long id, long? collectionId) => Move([id], collectionId);

    public static void SetNote(long id, string? note, long? expectedSession = null)
    {
        var store = Current(expectedSession);
        store.SetNote(id, string.IsNullOrEmpty(note) ? null : note);
        Committed(store);
    }

    /// <summary>Deletes captures with their marks, recognised text, search rows and thumbnails.</summary>
    public static void Delete(IEnumerable<long> ids, long? expectedSession = null)
    {
        var list = ids.ToArray();
        var store = Current(expectedSession);
        store.Delete(list);
        foreach (var id in list)
        {
            Edited(id);
            ThumbnailCache.Remove(Session, id);
        }
        Committed(store);
    }

    public static void Delete(long id) => Delete([id]);
}
