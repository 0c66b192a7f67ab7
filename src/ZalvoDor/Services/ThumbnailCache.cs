/*
 * Caches decoded preview bitmaps in memory under a 64 MiB budget, keyed by (session, id) and
 * evicted least recently used first. The dictionary finds entries and the linked list keeps use
 * order, oldest at the front. Put relies on the shared lock being re-entrant when it calls Remove.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

/// <summary>
/// Bounded memory cache for decoded previews.
/// </summary>
internal static class ThumbnailCache
{
    private const long Budget = 64L * 1024 * 1024;
    private static readonly object Gate = new();
    private sealed record Entry(BitmapSource Image, long Bytes, LinkedListNode<(long Session, long Id)> Node);
    private static readonly Dictionary<(long, long), Entry> Entries = new();
    private static readonly LinkedList<(long Session, long Id)> Order = new();
    private static long _bytes;

    public static BitmapSource? Get(long session, long id) { lock (Gate) { if (!Entries.TryGetValue((session, id), out var c)) return null; Order.Remove(c.Node); Order.AddLast(c.Node); return c.Image; } }
    public static void Put(long session, long id, BitmapSource image)
    {
        // Row bytes are rounded up. For example, 100 px at 32 bpp gives (3200 + 7) / 8 = 400 bytes
        // per row, and 50 rows make 20,000 bytes.
        var size = ((long)image.PixelWidth * image.Format.BitsPerPixel + 7) / 8 * image.PixelHeight;
        lock (Gate)
        {
            Remove(session, id);
            // An image larger than the whole budget is not cached, and its previous entry has
            // already been removed.
            if (size > Budget) return;
            var key = (session, id);
            Entries[key] = new Entry(image, size, Order.AddLast(key));
            _bytes += size;
            while (_bytes > Budget && Order.First is { } oldest) Remove(oldest.Value.Session, oldest.Value.Id);
        }
    }
    public static void Remove(long session, long id) { lock (Gate) if (Entries.Remove((session, id), out var c)) { Order.Remove(c.Node); _bytes -= c.Bytes; } }
    /// <summary>
    /// True clears entries with a negative id and false clears all others. ToArray takes a copy of
    /// the keys before Remove changes the dictionary.
    /// </summary>
    public static void Clear(bool folders) { lock (Gate) foreach (var key in Entries.Keys.Where(key => (key.Item2 < 0) == folders).ToArray()) Remove(key.Item1, key.Item2); }
}
