namespace ZalvoDor.Services;

/// <summary>
/// Reads image files of folders through an <see cref="IFolderDirectoryReader"/>: one directory at a time, so a denied
/// directory keeps its siblings; ids are negative, stable per normalized path and kept across failed reads.
/// </summary>
internal sealed class FolderScanner(IFolderDirectoryReader reader)
{
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];
    private readonly object Gate = new();
    private readonly Dictionary<string, long> _ids = new(StringComparer.OrdinalIgnoreCase);
    private long _lastId;

    public IFolderDirectoryReader Reader { get; } = reader;

    /// <summary>A file found by a scan.</summary>
    internal sealed record Entry(long Id, string Path, DateTime Taken, long Length);

    /// <summary>The result of a scan: its files, whether every directory could be read, and whether the root is missing.</summary>
    internal sealed record Result(IReadOnlyList<Entry> Files, bool Available, bool Missing = false);

    public static string Normalize(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        var root = System.IO.Path.GetPathRoot(full) ?? "";
        return full.Length > root.Length ? full.TrimEnd('\\', '/') : full;
    }

    public static bool IsImage(string path) => Extensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The id of a path; the same path keeps its id until <see cref="Forget"/>.</summary>
    public long IdOf(string path)
    {
        var key = Normalize(path);
        lock (Gate)
        {
            if (!_ids.TryGetValue(key, out var id)) _ids[key] = id = --_lastId;
            return id;
        }
    }

    public string? PathOf(long id) { lock (Gate) return _ids.FirstOrDefault(pair => pair.Value == id).Key; }

    /// <summary>Drops the ids of paths no longer referenced by any folder.</summary>
    public void Forget(IEnumerable<string> paths) { lock (Gate) foreach (var path in paths) _ids.Remove(Normalize(path)); }

    /// <summary>Scans a folder (nested folders too with <paramref name="recursive"/>). A missing root is empty and available;
    /// a directory that fails is left out and makes the result unavailable.</summary>
    public Result Scan(string folder, bool recursive)
    {
        var root = Normalize(folder);
        var files = new List<Entry>();
        var available = true;
        if (!Directory.Exists(root)) return new Result(files, true, Missing: true);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System,
        };
        var pending = new Stack<string>([root]);
        while (pending.Count > 0)
        {
            var directory = new DirectoryInfo(pending.Pop());
            try
            {
                foreach (var file in Reader.EnumerateFiles(directory, options))
                    if (IsImage(file.Name)) files.Add(new Entry(IdOf(file.FullName), Normalize(file.FullName), file.LastWriteTime, file.Length));
                if (recursive)
                    foreach (var child in Reader.EnumerateDirectories(directory, options)) pending.Push(Normalize(child.FullName));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                available = false;
            }
        }
        return new Result(files, available);
    }
}
