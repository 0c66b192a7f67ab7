/*
 * Keeps per-source lists of image captures found on disk, for the Screenshots folder and for
 * folders the user linked, and serves their thumbnails, previews and deletions by id. Each source
 * has a State keyed by its source name. Cached, RefreshFolderAsync and the watcher's debounce
 * timer start Read, which asks the shared FolderScanner for files and reuses stored pixel sizes
 * for unchanged files. Read then publishes a new State under Gate and raises Changed. Scan numbers
 * from one counter let an older, slower read drop its result instead of overwriting a newer one.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

/// <summary>
/// Captures that live as files: the Windows Screenshots folder (watched) and folders the user linked. Items have
/// negative ids, stable per path; scans run in the background and publish through <see cref="Changed"/>.
/// </summary>
internal static class FolderCaptures
{
    /// <summary>
    /// Source name of the Screenshots folder; linked folders get "linked:" plus a hash, so the two
    /// never collide.
    /// </summary>
    public const string FolderSource = "folder";
    /// <summary>
    /// Settings key holding the linked paths joined by newlines; Linked() reads it once, and
    /// AddFolder and RemoveFolder rewrite it whole.
    /// </summary>
    private const string LinkedKey = "LinkedFolders";
    /// <summary>
    /// Longest edge in pixels for cached thumbnails; Decode only scales down, so smaller images
    /// keep their size.
    /// </summary>
    private const int ThumbEdge = 512;
    private const int PreviewEdge = 2048;
    /// <summary>
    /// Guards _folder, _scanner, States and _linked. Read holds it only to copy state before
    /// scanning and to publish afterwards, so disk work runs outside the lock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// UseFolder replaces this whole; Read compares the scanner it started with against this field
    /// and discards results from a replaced one.
    /// </summary>
    private static FolderScanner _scanner = new(new SystemFolderDirectoryReader());
    private static string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
    private static readonly Dictionary<string, State> States = new(StringComparer.Ordinal);
    private static FileSystemWatcher? _watcher;
    private static Timer? _debounce;
    private static Dictionary<string, string>? _linked;
    /// <summary>
    /// Shared counter for scan numbers; each Read and AddFolder takes the next value through
    /// Interlocked.Increment, so a later scan carries a larger number.
    /// </summary>
    private static long _scans;

    /// <summary>What a source showed after its scan numbered <paramref name="Scan"/>; an older scan never replaces it.</summary>
    private sealed record State(string Path, IReadOnlyList<CaptureItem> Items, bool Available, bool Loading,
        Dictionary<string, (DateTime Taken, long Length, int Width, int Height)> Sizes, long Scan = 0);

    /// <summary>
    /// Raised outside Gate after state changes, and from a thread-pool thread when a background
    /// Read finishes.
    /// </summary>
    public static event Action? Changed;

    public static string Folder { get { lock (Gate) return _folder; } }
    public static string Name => LocaleManager.Loc("Str_FolderCaptures_Name");

    public static bool Enabled
    {
        // Defaults to on when the setting was never stored.
        get => Settings.GetBool("FolderCapturesEnabled", true);
        set
        {
            Settings.SetBool("FolderCapturesEnabled", value);
            // Watch rebuilds or drops the watcher to match the new value.
            Watch();
            Changed?.Invoke();
        }
    }

    /// <summary>The Screenshots folder and the reader of every scan; forgets every id.</summary>
    public static void UseFolder(string folder, IFolderDirectoryReader? reader = null)
    {
        lock (Gate)
        {
            _folder = FolderScanner.Normalize(folder);
            _scanner = new FolderScanner(reader ?? new SystemFolderDirectoryReader());
            // With States and _linked cleared, the next Cached call starts a fresh read and
            // Linked() reloads from Settings; the new scanner starts with no ids.
            States.Clear();
            _linked = null;
        }
        // Thumbnails are cached by id, and the new scanner hands out ids from -1 again, so old
        // entries could otherwise match other files.
        ThumbnailCache.Clear(true);
        Watch();
    }

    /// <summary>
    /// Scanner ids start at -1 and count down, so any negative id belongs here.
    /// </summary>
    public static bool IsFolderId(long id) => id < 0;
    public static bool IsSource(string source) => source == FolderSource || Linked().ContainsKey(source);
    public static string NameForSource(string source) => source == FolderSource ? Name : StatusForSource(source)?.Name ?? source;
    public static string PathForSource(string source) => source == FolderSource ? Folder : Linked().GetValueOrDefault(source) ?? "";

    /// <summary>The linked folder holding an item, else the Screenshots folder.</summary>
    public static string SourceForItem(CaptureItem item)
    {
        // Only linked states are searched; an id found in no linked folder, including one found
        // nowhere, reports the Screenshots source.
        lock (Gate)
            return States.Where(pair => pair.Key != FolderSource && pair.Value.Items.Any(i => i.Id == item.Id))
                .Select(pair => pair.Key).FirstOrDefault() ?? FolderSource;
    }

    /// <summary>Reads the Screenshots folder now; empty when disabled.</summary>
    public static IReadOnlyList<CaptureItem> Items(string? search = null)
    {
        if (!Enabled) return [];
        // Unlike Snapshot, this reads synchronously on the caller's thread, and the State it
        // publishes is what Cached returns next.
        Read(FolderSource, Folder, recursive: false);
        return Filter(Cached(FolderSource), search);
    }

    /// <summary>The Screenshots items as last read; the first call starts a read. Never blocks.</summary>
    public static IReadOnlyList<CaptureItem> Snapshot(string? search) => ItemsForSource(FolderSource, search);

    public static IReadOnlyList<CaptureItem> ItemsForSource(string source, string? search)
    {
        // Linked sources are still served when Enabled is off; only the Screenshots source is
        // hidden.
        if (source == FolderSource && !Enabled) return [];
        return Filter(Cached(source), search);
    }

    public static FolderCollection? StatusForSource(string source)
    {
        var path = source == FolderSource ? Folder : Linked().GetValueOrDefault(source);
        if (path == null) return null;
        // A source with no state yet is reported as available and not loading.
        lock (Gate)
            return States.TryGetValue(source, out var state)
                ? new FolderCollection(source, path, state.Available, state.Loading)
                : new FolderCollection(source, path, true, false);
    }

    /// <summary>Links a folder; no disk or network access here. Returns its source (the same one for a duplicate).</summary>
    public static string AddFolder(string path)
    {
        // Normalizing trims a trailing separator, and SourceOf upper-cases before hashing, so
        // paths differing only in those ways map to one source.
        var normalized = FolderScanner.Normalize(path);
        var source = SourceOf(normalized);
        var linked = Linked();
        // A duplicate skips the save and the state reset, but still raises Changed and starts a
        // refresh.
        if (!linked.ContainsKey(source))
        {
            linked[source] = normalized;
            Settings.SetRequired(LinkedKey, string.Join("\n", linked.Values));
            lock (Gate)
            {
                _linked = linked;
                // The empty loading placeholder takes a scan number now. The refresh started below
                // takes a larger one, so its result replaces the placeholder, while any read
                // numbered earlier is discarded.
                States[source] = new State(normalized, [], true, true, new(StringComparer.OrdinalIgnoreCase), Interlocked.Increment(ref _scans));
            }
        }
        Changed?.Invoke();
        _ = RefreshFolderAsync(source);
        return source;
    }

    /// <summary>Unlinks a folder (files stay) and forgets ids no other folder uses.</summary>
    public static void RemoveFolder(string source)
    {
        var linked = Linked();
        // An unknown source returns quietly without raising Changed.
        if (!linked.Remove(source)) return;
        Settings.SetRequired(LinkedKey, string.Join("\n", linked.Values));
        lock (Gate)
        {
            _linked = linked;
            if (States.Remove(source, out var removed))
            {
                // Paths still listed by another state keep their ids, so a file shared with an
                // overlapping folder stays resolvable; only the others are forgotten.
                var used = States.Values.SelectMany(state => state.Sizes.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);
                _scanner.Forget(removed.Sizes.Keys.Where(path => !used.Contains(path)));
                foreach (var item in removed.Items) ThumbnailCache.Remove(0, item.Id);
            }
        }
        Changed?.Invoke();
    }

    public static IReadOnlyList<FolderCollection> LinkedCollections()
    {
        var linked = Linked();
        lock (Gate)
            return linked.Select(pair => States.TryGetValue(pair.Key, out var state)
                ? new FolderCollection(pair.Key, pair.Value, state.Available, state.Loading)
                : new FolderCollection(pair.Key, pair.Value, true, false)).ToArray();
    }

    public static IReadOnlyList<CaptureItem> LinkedItems(string source, string? search = null) =>
        Linked().ContainsKey(source) ? Filter(Cached(source), search) : [];

    /// <summary>Reads a folder again, nested folders included; completes once the result is published or discarded.</summary>
    public static Task RefreshFolderAsync(string source)
    {
        var path = PathForSource(source);
        // An unknown linked source gives an empty path, so this returns a completed task without
        // touching state.
        if (path.Length == 0) return Task.CompletedTask;
        // Only an existing state is flagged as loading; a missing one is created when Read
        // publishes.
        lock (Gate)
            if (States.TryGetValue(source, out var state)) States[source] = state with { Loading = true };
        Changed?.Invoke();
        // The Screenshots folder is read flat, like its non-recursive watcher, while linked
        // folders include their subfolders.
        return Task.Run(() => Read(source, path, recursive: source != FolderSource));
    }

    /// <summary>
    /// The scanner finds a path by searching its map for the value, so the cost grows with the
    /// number of known paths.
    /// </summary>
    public static string? PathOf(long id) => _scanner.PathOf(id);

    public static BitmapSource? LoadThumb(long id)
    {
        // A cached thumbnail is returned even if the file has since gone; otherwise a forgotten id
        // or a deleted file gives null.
        if (ThumbnailCache.Get(0, id) is { } cached) return cached;
        if (PathOf(id) is not { } path || !File.Exists(path)) return null;
        try
        {
            var image = Decode(path, ThumbEdge);
            ThumbnailCache.Put(0, id, image);
            return image;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException)
        {
            // Read, access and decode errors give null; other exceptions propagate to the caller.
            return null;
        }
    }

    /// <summary>
    /// An edge of 0 skips scaling in Decode, which gives full resolution.
    /// </summary>
    public static BitmapSource LoadImage(long id) =>
        Decode(PathOf(id) ?? throw new FileNotFoundException("The folder capture is gone."), 0);

    /// <summary>The picture decoded at size: longest edge at most 2048 pixels, frozen.</summary>
    public static BitmapSource LoadPreview(long id) =>
        Decode(PathOf(id) ?? throw new FileNotFoundException("The folder capture is gone."), PreviewEdge);

    /// <summary>Whether the Recycle Bin takes files from this path (local drives only).</summary>
    public static bool CanRecycle(string path) =>
        !path.StartsWith(@"\\", StringComparison.Ordinal) && Path.GetPathRoot(Path.GetFullPath(path)) is { Length: > 0 } root
        && new DriveInfo(root).DriveType == DriveType.Fixed;

    /// <summary>Sends the file to the Recycle Bin; only the shell's error dialogs show, owned by <paramref name="owner"/>.</summary>
    public static void Recycle(long id, nint owner = 0)
    {
        var path = PathOf(id) ?? throw new FileNotFoundException("The folder capture is gone.");
        // FO_DELETE with FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOCONFIRMMKDIR | FOF_NO_CONNECTED_ELEMENTS.
        var operation = new ShellFileOperation { Owner = owner, Function = 3, From = path + "\0", Flags = 0x2254 };
        // A nonzero return becomes an IOException carrying the Win32 message for that code; the
        // item leaves the lists only on success.
        if (SHFileOperationW(ref operation) is var error and not 0) throw new IOException(new System.ComponentModel.Win32Exception(error).Message);
        Removed(id);
    }

    /// <summary>
    /// Sequential Unicode layout in the field order of the shell's SHFILEOPSTRUCTW; reordering
    /// fields would misalign the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellFileOperation
    {
        public nint Owner;
        public uint Function;
        /// <summary>
        /// The shell reads a list of null-terminated paths ended by an empty one, hence the extra
        /// "\0" appended to the path.
        /// </summary>
        public string From;
        public string? To;
        public ushort Flags;
        public bool Aborted;
        public nint NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShellFileOperation operation);

    /// <summary>
    /// Runs on the thread pool; a File.Delete exception faults the returned task and leaves the
    /// lists untouched.
    /// </summary>
    public static Task DeleteForGoodAsync(long id) => Task.Run(() =>
    {
        File.Delete(PathOf(id) ?? throw new FileNotFoundException("The folder capture is gone."));
        Removed(id);
    });

    private static void Removed(long id)
    {
        // The id is dropped from every state because overlapping linked folders share one scanner
        // and so list the same file under the same id. Its Sizes entry stays, so the next Read
        // sees the path gone and forgets the id then.
        ThumbnailCache.Remove(0, id);
        lock (Gate)
            foreach (var key in States.Keys.ToArray())
                States[key] = States[key] with { Items = States[key].Items.Where(item => item.Id != id).ToArray() };
        Changed?.Invoke();
    }

    private static IReadOnlyList<CaptureItem> Cached(string source)
    {
        // Returns the current items without waiting. On first use for a source it stores an empty
        // loading State and starts a background Read, so callers get an empty list until Changed
        // fires.
        lock (Gate)
        {
            if (States.TryGetValue(source, out var state)) return state.Items;
        }
        var path = source == FolderSource ? Folder : Linked().GetValueOrDefault(source);
        if (path == null) return [];
        // The placeholder keeps scan number 0, so the read started next, numbered at least 1, can
        // replace it.
        lock (Gate) States[source] = new State(path, [], true, true, new(StringComparer.OrdinalIgnoreCase));
        _ = Task.Run(() => Read(source, path, recursive: source != FolderSource));
        return [];
    }

    /// <summary>Scans and publishes one source; sizes are read again only for new or changed files. A linked folder
    /// that is missing is unavailable; a missing Screenshots folder is just empty.</summary>
    private static void Read(string source, string path, bool recursive)
    {
        // The number is taken before scanning, so of two overlapping reads the later-started one
        // wins even if it finishes first.
        var scan = Interlocked.Increment(ref _scans);
        FolderScanner scanner;
        Dictionary<string, (DateTime, long, int, int)> known;
        lock (Gate)
        {
            scanner = _scanner;
            // Sizes from the last published state let unchanged files skip decoding.
            known = States.TryGetValue(source, out var state) ? state.Sizes : new(StringComparer.OrdinalIgnoreCase);
        }
        var result = scanner.Scan(path, recursive);
        // A linked folder whose root was deleted is Missing and therefore unavailable, while a
        // missing Screenshots folder stays available and is just empty.
        var available = result.Available && !(result.Missing && source != FolderSource);
        var sizes = new Dictionary<string, (DateTime Taken, long Length, int Width, int Height)>(StringComparer.OrdinalIgnoreCase);
        var items = new List<CaptureItem>();
        foreach (var file in result.Files)
        {
            // A file counts as changed when its last write time or its length differs; a file
            // rewritten with the same length but a new time is sized again and its thumbnail
            // dropped.
            if (!known.TryGetValue(file.Path, out var size) || size.Item1 != file.Taken || size.Item2 != file.Length)
            {
                // Files that can't be decoded are left out of both items and sizes, so they are
                // tried again on the next scan.
                if (!TrySize(file.Path, out var width, out var height)) continue;
                size = (file.Taken, file.Length, width, height);
                ThumbnailCache.Remove(0, file.Id);
            }
            sizes[file.Path] = size;
            items.Add(new CaptureItem(file.Id, file.Taken, size.Item3, size.Item4, "", Path.GetFileNameWithoutExtension(file.Path),
                "", -1, ""));
        }
        // When a directory failed, sizes of files not seen this time are kept. Their ids then
        // survive, and the files return unchanged once the directory reads again.
        if (!available)
            foreach (var (old, size) in known) sizes.TryAdd(old, size);
        lock (Gate)
        {
            // Results are dropped when UseFolder swapped the scanner meanwhile or the linked
            // source was removed, so a removed folder isn't brought back.
            if (scanner != _scanner || source != FolderSource && !Linked().ContainsKey(source)) return;
            // A state published by a later-started scan wins, and this result is dropped.
            if (States.TryGetValue(source, out var current) && current.Scan > scan) return;
            if (available)
            {
                // A path leaves the id map only when neither another source nor this scan lists
                // it. For example, a file in a linked folder nested inside another linked folder
                // keeps its id when only one of them stops seeing it.
                var used = States.Where(pair => pair.Key != source).SelectMany(pair => pair.Value.Sizes.Keys)
                    .Concat(sizes.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var gone in known.Keys.Where(old => !used.Contains(old)))
                {
                    ThumbnailCache.Remove(0, scanner.IdOf(gone));
                    scanner.Forget([gone]);
                }
            }
            // Items are published newest first by last write time.
            States[source] = new State(path, items.OrderByDescending(item => item.Taken).ToArray(), available, false, sizes, scan);
        }
        Changed?.Invoke();
    }

    private static bool TrySize(string path, out int width, out int height)
    {
        try
        {
            // Read, write and delete sharing lets sizing proceed while another program still holds
            // the file open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Delayed creation with no caching is enough to read the first frame's pixel size.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            (width, height) = (frame.PixelWidth, frame.PixelHeight);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException
            or ArgumentException or InvalidOperationException)
        {
            (width, height) = (0, 0);
            return false;
        }
    }

    private static BitmapSource Decode(string path, int edge)
    {
        // The bytes are read into memory first, so the file isn't held open and two independent
        // streams can be built over them.
        var bytes = File.ReadAllBytes(path);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes during EndInit, so the image no longer needs its stream afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        if (edge > 0)
        {
            var frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            // Only the longer edge is set, and the other scales with it. With edge 512, a
            // 4000×3000 image decodes at 512×384, while a 400×300 image stays full size.
            if (Math.Max(frame.PixelWidth, frame.PixelHeight) > edge)
            {
                if (frame.PixelWidth >= frame.PixelHeight) image.DecodePixelWidth = edge;
                else image.DecodePixelHeight = edge;
            }
        }
        image.EndInit();
        // Frozen so a picture decoded on a background thread can be used on another, such as the
        // UI thread.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A blank search returns the same list; otherwise Window must contain the trimmed search,
    /// ignoring case under the current culture.
    /// </summary>
    private static IReadOnlyList<CaptureItem> Filter(IReadOnlyList<CaptureItem> items, string? search) =>
        string.IsNullOrWhiteSpace(search) ? items
            : items.Where(item => item.Window.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToArray();

    /// <summary>A copy of the linked folders by source, read from Settings once so readers never wait on Settings.</summary>
    private static Dictionary<string, string> Linked()
    {
        lock (Gate)
        {
            if (_linked == null)
            {
                _linked = new Dictionary<string, string>(StringComparer.Ordinal);
                // TryAdd keeps the first of several stored paths that hash to the same source.
                foreach (var path in (Settings.Get(LinkedKey) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    _linked.TryAdd(SourceOf(path), path);
            }
            // Returns a copy, so AddFolder and RemoveFolder can edit it outside Gate and then swap
            // it in as _linked.
            return new Dictionary<string, string>(_linked, StringComparer.Ordinal);
        }
    }

    /// <summary>A source name stable across restarts for a normalized path.</summary>
    private static string SourceOf(string normalized) =>
        "linked:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized.ToUpperInvariant())))[..16].ToLowerInvariant();

    /// <summary>Watches the Screenshots folder while enabled; changes are read again after a short pause.</summary>
    public static void Watch()
    {
        lock (Gate)
        {
            // The old watcher is disposed first, so repeated calls leave at most one watcher.
            _watcher?.Dispose();
            _watcher = null;
            // A missing folder gets no watcher, and it stays unwatched until Watch runs again.
            if (!Enabled || !Directory.Exists(_folder)) return;
            // One timer serves every watcher; built with no due time, it fires only after an event
            // schedules it.
            _debounce ??= new Timer(_ => _ = RefreshFolderAsync(FolderSource));
            _watcher = new FileSystemWatcher(_folder) { IncludeSubdirectories = false, EnableRaisingEvents = true };
            // Each event pushes the timer one second out with no repeat, so a burst of events
            // yields one refresh a second after the last event.
            FileSystemEventHandler changed = (_, _) => _debounce.Change(1000, Timeout.Infinite);
            _watcher.Created += changed;
            _watcher.Changed += changed;
            _watcher.Deleted += changed;
            // Renamed uses its own delegate type, so it needs a separate handler.
            _watcher.Renamed += (_, _) => _debounce.Change(1000, Timeout.Infinite);
        }
    }
}
