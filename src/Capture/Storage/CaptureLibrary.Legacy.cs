using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZalvoDor.Services;

internal static partial class CaptureLibrary
{
    private const string LegacyKept = "LegacyRecent.";
    private static readonly string[] LegacyNames = ["yyyyMMdd-HHmmss-fff", "'ZalvoDor' yyyy-MM-dd HHmmss"];
    private static readonly object LegacyGate = new();

    /// <summary>
    /// Moves the old history (<c>Recent\*.png</c> beside the album) into the album: each file is stored, then deleted,
    /// and the folder goes once empty. A file that can't be deleted is remembered, never imported again, and deleted later.
    /// </summary>
    private static void ImportLegacy()
    {
        if (!BackgroundWork) return;
        lock (LegacyGate)
        {
            if (Store(out _) is not { } store) return;
            var folder = Path.Combine(Path.GetDirectoryName(store.Path)!, "Recent");
            if (!Directory.Exists(folder)) return;
            try
            {
                foreach (var file in Directory.GetFiles(folder, "*.png")) ImportLegacy(store, file);
                if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void ImportLegacy(CaptureStore store, string file)
    {
        var kept = LegacyKept + Path.GetFileName(file);
        try
        {
            if (store.GetSetting(kept) == null)
            {
                var png = File.ReadAllBytes(file);
                var image = Decode(png);
                store.Insert(LegacyTaken(file), image.PixelWidth, image.PixelHeight, "region", "", null, png,
                    ImageOutput.EncodePng(Scaled(image, ThumbEdge)));
                store.SetSetting(kept, "1");
                Committed(store);
            }
            File.Delete(file);
            store.SetSetting(kept, "");
        }
        // Left for the next open: a file that can't be read yet, or one stored but not deletable (remembered above).
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or SqliteException or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>When an old history file was taken: from its name, else its last write.</summary>
    private static DateTime LegacyTaken(string file) =>
        DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), LegacyNames, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var taken) ? taken : File.GetLastWriteTime(file);
}
