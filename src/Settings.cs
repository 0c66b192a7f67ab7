using System.IO;
using System.Text.Json;

namespace ZalvoDor;

/// <summary>Two-way settings store backed by %AppData%\KillerShot\settings.json, or by another folder once one is chosen.</summary>
internal static class Settings
{
    private static readonly object Gate = new();
    private static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalvoDor");
    private static Dictionary<string, string>? _cache;
    private static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>Switches the settings to another folder and drops the cached values.</summary>
    internal static void UseFolder(string dir)
    {
        lock (Gate) { Dir = dir; _cache = null; }
    }

    /// <summary>Drops the cached values, so the next read sees what another process wrote.</summary>
    internal static void Reload() { lock (Gate) _cache = null; }

    private static Dictionary<string, string> Load()
    {
        if (_cache is not null) return _cache;
        // Any other read error caches an empty set until Reload or UseFolder is called.
        try { _cache = ReadCurrent(); }
        catch { _cache = new(); }
        return _cache;
    }

    private static Dictionary<string, string> ReadCurrent()
    {
        try
        {
            // ReadWrite and Delete sharing let a writer in another process replace the file while
            // this reader still has it open.
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
        }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>Cross-process writer lock. The lock file is never deleted; holding it open exclusively
    /// is the lock. Retries for up to five seconds.</summary>
    private static FileStream AcquireWriteLock()
    {
        string path = Path.Combine(Dir, "settings.json.lock");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // After five seconds the IOException is no longer caught and reaches the caller.
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (sw.Elapsed < TimeSpan.FromSeconds(5)) { Thread.Sleep(25); }
        }
    }
    internal static string? Get(string key) { lock (Gate) { return Load().TryGetValue(key, out var v) ? v : null; } }
    /// <summary>Best-effort write: if saving fails, the value is kept in memory only.</summary>
    internal static void Set(string key, string? value)
    {
        try { SetRequired(key, value); }
        catch { lock (Gate) { Load()[key] = value!; } }
    }

    /// <summary>Read-modify-write of settings.json under the cross-process lock. Unchanged values are
    /// not rewritten; otherwise the file is written to a same-folder temp file and moved over the
    /// original. Errors reach the caller.</summary>
    internal static void SetRequired(string key, string? value)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            using var _ = AcquireWriteLock();
            // Re-read from disk under the lock instead of using the cache, so keys written by
            // other processes since the last read are kept.
            var next = ReadCurrent();
            bool unchanged = value is null ? !next.ContainsKey(key) : next.TryGetValue(key, out string? current) && current == value;
            // Even with nothing to write, the cache is refreshed from disk.
            if (unchanged) { _cache = next; return; }
            if (value is null) next.Remove(key); else next[key] = value;
            // A same-folder temp file keeps the move a rename on one volume; the Guid name keeps
            // concurrent writers from colliding.
            string tmp = Path.Combine(Dir, $"settings.json.{Guid.NewGuid():N}.tmp");
            try
            {
                using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, next, new JsonSerializerOptions { WriteIndented = true });
                    // Forces the data to disk before the move, so a crash cannot leave a renamed
                    // but empty settings file.
                    stream.Flush(true);
                }
                File.Move(tmp, FilePath, overwrite: true);
                _cache = next;
            }
            finally { try { File.Delete(tmp); } catch { } }
        }
    }
    internal static bool GetBool(string key, bool fallback) => Get(key) switch { "1" => true, "0" => false, _ => fallback };
    internal static void SetBool(string key, bool value) => Set(key, value ? "1" : "0");
}
