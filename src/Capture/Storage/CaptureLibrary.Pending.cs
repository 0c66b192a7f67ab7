using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

internal static partial class CaptureLibrary
{
    /// <summary>A queued capture: <paramref name="Image"/> frozen for the writer, <paramref name="Given"/> the caller's own
    /// instance, which <see cref="CaptureStored"/> reports.</summary>
    private sealed record PendingCapture(BitmapSource Image, BitmapSource Given, DateTime Taken, string Mode, string? Window,
        string? Process, long Bytes);

    /// <summary>Held while the writer stores pending captures (a self-test locks it by reflection: keep a plain object).</summary>
    private static readonly object PendingWriter = new();
    private static readonly object PendingGate = new();
    private static readonly List<PendingCapture> Pending = [];
    private static long _pendingBytes;

    /// <summary>Raised with the failure's message when a queued capture could not be stored.</summary>
    public static event Action<string?>? WriteFailed;

    public static int PendingCount { get { lock (PendingGate) return Pending.Count; } }
    public static long PendingBytes { get { lock (PendingGate) return _pendingBytes; } }
    public static long PendingBudgetBytes { get; set; } = 1L << 30;

    /// <summary>Queues a capture for the background writer; false when it would pass the pending budget.</summary>
    public static bool Add(BitmapSource image, DateTime taken, string mode, string? window, string? process = null)
    {
        var frozen = Frozen(image);
        var bytes = (long)frozen.PixelWidth * frozen.PixelHeight * 4;
        lock (PendingGate)
        {
            if (_pendingBytes + bytes > PendingBudgetBytes) return false;
            Pending.Add(new PendingCapture(frozen, image, taken, mode, window, process, bytes));
            _pendingBytes += bytes;
        }
        _ = RetryPendingAsync();
        return true;
    }

    /// <summary>Stores every pending capture once (codes read for mode "qr", retention applied); one that still fails stays pending.</summary>
    public static Task RetryPendingAsync() => Task.Run(StorePending);

    private static void StorePending()
    {
        lock (PendingWriter)
        {
            while (true)
            {
                PendingCapture next;
                lock (PendingGate)
                {
                    if (Pending.Count == 0) return;
                    next = Pending[0];
                }
                if (!IsOpen) return;
                try
                {
                    var store = Store(out var session) ?? throw new InvalidOperationException("The library is not open.");
                    var id = store.Insert(next.Taken, next.Image.PixelWidth, next.Image.PixelHeight, next.Mode, next.Window,
                        next.Process, ImageOutput.EncodePng(next.Image), ImageOutput.EncodePng(Scaled(next.Image, ThumbEdge)));
                    lock (PendingGate)
                    {
                        Pending.Remove(next);
                        _pendingBytes -= next.Bytes;
                    }
                    Committed(store);
                    CaptureStored?.Invoke(next.Given, id);
                    if (next.Mode == "qr") ReadQr(store, session, id);
                    ApplyKeep();
                    Recognize();
                }
                catch (Exception error) when (error is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or IOException)
                {
                    WriteFailed?.Invoke(error.Message);
                    return;
                }
            }
        }
    }
}
