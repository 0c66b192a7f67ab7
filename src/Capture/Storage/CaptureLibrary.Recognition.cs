using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using EvriFen.Qr;
using Microsoft.Data.Sqlite;

namespace ZalvoDor.Services;

internal static partial class CaptureLibrary
{
    private static readonly object RecognitionGate = new();
    private static readonly object QrScanner = new();
    private static readonly HashSet<long> OcrTried = [];
    private static bool _ocrRunning;
    private static bool _ocrAgain;
    private static long _ocrSession = -1;
    private static Func<byte[], Task<string?>>? _ocrEngine;

    /// <summary>
    /// Makes the text reader for an open album, asked once per session; null reads no text. The reader gets the output
    /// PNG; a failure is not stored (the capture is tried again in a later session), "" is stored as read.
    /// </summary>
    public static Func<Func<byte[], Task<string?>>?> OcrEngineFactory { get; set; } = TextRecognition.CreateRecognizer;

    /// <summary>Background QR reading of every capture; off until turned on.</summary>
    public static bool QrReadingEnabled
    {
        get => Settings.GetBool("QrReadingEnabled", false);
        set
        {
            Settings.SetBool("QrReadingEnabled", value);
            if (value) _ = ScanQrAsync();
        }
    }

    /// <summary>Reads the codes in a picture; swapped by self-tests to hold a reading.</summary>
    public static Func<BitmapSource, IReadOnlyList<QrResult>> QrRecognizer { get; set; } = QrImages.Read;

    /// <summary>Stores a capture's recognised text ("" = read, nothing found) and makes it searchable.</summary>
    public static void StoreOcr(long id, string text)
    {
        var store = Current(null);
        store.StoreOcr(id, text);
        Committed(store);
    }

    /// <summary>The http(s) links in a capture's recognised text, in order, without trailing punctuation.</summary>
    public static IReadOnlyList<string> OcrLinks(long id) =>
        Store(out _)?.Ocr(id) is { } text
            ? Regex.Matches(text, @"https?://\S+", RegexOptions.IgnoreCase).Select(match => match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '"', '\'')).ToArray()
            : [];

    /// <summary>Stores the codes read from a capture (none = scanned, nothing found) and makes their text searchable.</summary>
    public static void StoreQr(long id, IReadOnlyList<QrResult> results)
    {
        var store = Current(null);
        store.StoreQr(id, results);
        Committed(store);
    }

    public static IReadOnlyList<QrResult> QrCodes(long id) => id >= 0 && Store(out _) is { } store ? store.Qr(id) : [];

    /// <summary>Reads the text of every capture not read yet in the background (with <see cref="BackgroundWork"/>).</summary>
    public static void ReindexOcr() => KickOcr();

    /// <summary>With background work and QR reading on, reads every capture never scanned; completes when done.</summary>
    public static Task ScanQrAsync() => BackgroundWork && QrReadingEnabled ? Task.Run(ScanQr) : Task.CompletedTask;

    private static void ScanQr()
    {
        lock (QrScanner)
        {
            var tried = new HashSet<long>();
            while (BackgroundWork && QrReadingEnabled && Store(out var session) is { } store)
            {
                IReadOnlyList<long> backlog;
                try { backlog = store.WithoutQrScan(); }
                catch (Exception error) when (error is SqliteException or ObjectDisposedException or InvalidOperationException) { return; }
                var next = backlog.Where(tried.Add).ToArray();
                if (next.Length == 0) return;
                foreach (var id in next)
                {
                    if (!BackgroundWork || !QrReadingEnabled) return;
                    ReadQr(store, session, id);
                }
            }
        }
    }

    /// <summary>Reads a capture's codes from its output and stores them, unless the album, session or output changed meanwhile.</summary>
    private static void ReadQr(CaptureStore store, long session, long id)
    {
        var edits = EditsOf(id);
        try
        {
            if (store.OutputPng(id) is not { } png) return;
            var results = QrRecognizer(Decode(png));
            lock (RecognitionGate)
            {
                if (Store(out var now) != store || now != session || EditsOf(id) != edits) return;
                store.StoreQr(id, results);
            }
            Committed(store);
        }
        // A capture whose codes can't be read stays unscanned; the reader is outside code and may fail any way.
        catch (Exception) { }
    }

    private static void KickOcr()
    {
        if (!BackgroundWork) return;
        lock (RecognitionGate)
        {
            if (_ocrRunning) { _ocrAgain = true; return; }
            _ocrRunning = true;
        }
        _ = Task.Run(ReadTextAsync);
    }

    /// <summary>The text worker: one capture at a time, each tried once per session.</summary>
    private static async Task ReadTextAsync()
    {
        while (true)
        {
            var store = Store(out var session);
            var next = store != null && BackgroundWork ? NextForOcr(store, session) : null;
            if (next is not { } id)
            {
                lock (RecognitionGate)
                {
                    if (!_ocrAgain) { _ocrRunning = false; return; }
                    _ocrAgain = false;
                }
                continue;
            }
            var edits = EditsOf(id);
            try
            {
                if (store!.OutputPng(id) is not { } png) continue;
                var text = await _ocrEngine!(png);
                lock (RecognitionGate)
                {
                    if (text == null || Store(out var now) != store || now != session || EditsOf(id) != edits) continue;
                    store.StoreOcr(id, text);
                }
                Committed(store);
            }
            // Not stored: the capture is read again in a later session. The engine is outside code and may fail any way.
            catch (Exception) { }
        }
    }

    private static long? NextForOcr(CaptureStore store, long session)
    {
        if (session != _ocrSession)
        {
            _ocrSession = session;
            lock (RecognitionGate) OcrTried.Clear();
            _ocrEngine = OcrEngineFactory();
        }
        if (_ocrEngine == null) return null;
        try
        {
            lock (RecognitionGate)
                foreach (var id in store.WithoutOcr())
                    if (OcrTried.Add(id)) return id;
        }
        catch (Exception error) when (error is SqliteException or ObjectDisposedException or InvalidOperationException) { }
        return null;
    }
}
