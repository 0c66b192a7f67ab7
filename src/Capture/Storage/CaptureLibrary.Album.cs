using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZalvoDor.Services;

internal static partial class CaptureLibrary
{
    private const string DefaultAlbum = "Library.kshot";
    private static readonly object Gate = new();
    private static string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoDor", "Library");
    private static CaptureStore? _store;
    private static string? _password;
    private static long _sessions;
    private static long _dataVersion;
    private static Timer? _watch;
    private static bool _nativeReady;
    private static Task<bool> _opening = Task.FromResult(false);

    /// <summary>Every committed change, own or another process's; open and close.</summary>
    public static event Action? Changed;

    public static string FilePath
    {
        get
        {
            var name = Settings.Get("ActiveAlbum");
            return Path.Combine(_folder, string.IsNullOrWhiteSpace(name) ? DefaultAlbum : Path.GetFileName(name));
        }
    }

    /// <summary>Recognition, background QR reading, the legacy import and the watch for other processes' changes.</summary>
    public static bool BackgroundWork { get; set; } = true;
    public static bool IsOpen { get { lock (Gate) return _store != null; } }
    public static bool NeedsPassword { get; private set; }
    public static string? LoadError { get; private set; }
    public static int Count => Store(out _)?.Count ?? 0;
    public static long Session { get; private set; }
    public static Task<bool> Opening => _opening;

    /// <summary>Whether an item belongs to the album as it is open now (folder items always do).</summary>
    public static bool IsCurrent(CaptureItem item) => item.Id < 0 || item.Session == Session && IsOpen;

    /// <summary>Points the library at another folder without touching the disk; an open album closes.</summary>
    public static void UseFolder(string folder)
    {
        Close();
        lock (Gate) _folder = Path.GetFullPath(folder);
    }

    /// <summary>Opens the album with its stored key, creating, recovering or migrating it. False while it needs a
    /// password (<see cref="NeedsPassword"/>) or when it failed (<see cref="LoadError"/>).</summary>
    public static bool OpenAuto()
    {
        lock (Gate)
        {
            if (_store != null) return true;
            try
            {
                EnsureNative();
                var path = FilePath;
                using (AlbumFiles.Lock(path))
                {
                    var store = AlbumFiles.OpenWithKeyFile(path);
                    NeedsPassword = store == null;
                    LoadError = null;
                    if (store == null) return false;
                    Opened(store, null);
                }
            }
            catch (Exception error) when (error is SqliteException or IOException or InvalidDataException
                or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                LoadError = error.Message;
                return false;
            }
        }
        AfterOpen();
        return true;
    }

    /// <summary>Opens on a worker, then runs <paramref name="afterOpen"/>.</summary>
    public static Task<bool> BeginOpen(Action? afterOpen = null)
    {
        var opening = Task.Run(() =>
        {
            var opened = OpenAuto();
            afterOpen?.Invoke();
            return opened;
        });
        _opening = opening;
        return opening;
    }

    /// <summary>Opens a protected album; false for a wrong password. Other failures throw.</summary>
    public static bool Unlock(string password)
    {
        lock (Gate)
        {
            if (_store != null) return _password == password;
            EnsureNative();
            var path = FilePath;
            using (AlbumFiles.Lock(path))
            {
                var store = AlbumFiles.OpenWithPassword(path, password);
                if (store == null) return false;
                NeedsPassword = false;
                LoadError = null;
                Opened(store, password);
            }
        }
        AfterOpen();
        return true;
    }

    /// <summary>Whether <paramref name="password"/> is exactly the open album's password.</summary>
    public static bool CheckPassword(string password) { lock (Gate) return _store != null && _password != null && _password == password; }

    /// <summary>
    /// Sets, changes (or with null removes) the album's password: re-keyed copy, swap through <paramref name="replace"/>
    /// (source, destination, backup), reopen under the new key. Recovery files are kept and named when the swap fails.
    /// </summary>
    public static void SetPassword(string? password, Action<string, string, string>? replace = null, Action<string>? deleteCopy = null)
    {
        lock (Gate)
        {
            var path = FilePath;
            using (AlbumFiles.Lock(path))
            {
                var store = _store ?? throw new InvalidOperationException("The library is not open.");
                var key = AlbumFiles.ChangeKey(store, password, replace, deleteCopy, CloseStore);
                Opened(new CaptureStore(path, key), password);
            }
        }
        AfterOpen();
    }

    public static void Close()
    {
        lock (Gate)
        {
            if (_store == null) return;
            CloseStore();
        }
        Changed?.Invoke();
    }

    /// <summary>Creates a new album in the library folder and returns its path; the current album stays.</summary>
    public static string CreateAlbum(string name)
    {
        EnsureNative();
        var invalid = Path.GetInvalidFileNameChars();
        var stem = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        if (stem.Length == 0) stem = "Album";
        var path = Path.Combine(_folder, stem + ".kshot");
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(_folder, $"{stem} {n}.kshot");
        using (AlbumFiles.Lock(path))
            AlbumFiles.OpenWithKeyFile(path)?.Dispose();
        return path;
    }

    /// <summary>Makes <paramref name="path"/> the active album and opens it (with <paramref name="password"/> when protected).</summary>
    public static bool TrySwitchAlbum(string path, string? password, out string? error, Action? afterSwitch = null)
    {
        error = null;
        EnsureNative();
        var full = Path.GetFullPath(path);
        CaptureStore? store;
        try
        {
            using (AlbumFiles.Lock(full))
                store = password == null ? AlbumFiles.OpenWithKeyFile(full) : AlbumFiles.OpenWithPassword(full, password);
        }
        catch (Exception failure) when (failure is SqliteException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            error = failure.Message;
            return false;
        }
        if (store == null)
        {
            error = LocaleManager.Loc("Str_Lib_WrongPassword");
            return false;
        }
        lock (Gate)
        {
            if (_store != null) CloseStore();
            _folder = Path.GetDirectoryName(full)!;
            Settings.Set("ActiveAlbum", Path.GetFileName(full));
            NeedsPassword = false;
            LoadError = null;
            Opened(store, password);
        }
        AfterOpen();
        afterSwitch?.Invoke();
        return true;
    }

    /// <summary>Retention: "all" or "count:N" (newest N kept).</summary>
    public static string Keep
    {
        get => Settings.Get("LibraryKeep") is { Length: > 0 } keep ? keep : "all";
        set
        {
            Settings.Set("LibraryKeep", value);
            ApplyKeep();
        }
    }

    public static string? GetAlbumSetting(string key)
    {
        var store = Store(out _);
        return store?.GetSetting(key);
    }

    public static void SetAlbumSetting(string key, string value, long? expectedSession = null)
    {
        var store = Current(expectedSession);
        store.SetSetting(key, value);
        Committed(store);
    }

    private static void ApplyKeep()
    {
        if (Store(out _) is not { } store) return;
        if (!Keep.StartsWith("count:", StringComparison.Ordinal)
            || !int.TryParse(Keep.AsSpan(6), NumberStyles.None, CultureInfo.InvariantCulture, out var count)) return;
        try
        {
            foreach (var id in store.KeepNewest(count)) ThumbnailCache.Remove(Session, id);
        }
        catch (SqliteException error) { WriteFailed?.Invoke(error.Message); return; }
        Committed(store);
    }

    /// <summary>Loads the SQLCipher-capable native library and points the SQLite provider at it.</summary>
    private static void EnsureNative()
    {
        lock (Gate)
        {
            if (_nativeReady) return;
            SqlCipherBootstrap.EnsureLoaded();
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(SQLitePCL.SQLite3Provider_sqlite3mc).Assembly,
                static (name, _, _) => name == "sqlite3mc" ? System.Runtime.InteropServices.NativeLibrary.Load("e_sqlcipher.dll") : 0);
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3mc());
            _nativeReady = true;
        }
    }

    private static void Opened(CaptureStore store, string? password)
    {
        _store = store;
        _password = password;
        Session = Interlocked.Increment(ref _sessions);
        _dataVersion = store.DataVersion;
        _watch ??= new Timer(_ => Watch(), null, 500, 500);
    }

    private static void AfterOpen()
    {
        Changed?.Invoke();
        Task.Run(() =>
        {
            ApplyKeep();
            _ = RetryPendingAsync();
            ImportLegacy();
            Recognize();
        });
    }

    private static void CloseStore()
    {
        _store?.Dispose();
        _store = null;
        _password = null;
        SqliteConnection.ClearAllPools();
    }

    /// <summary>Finds commits made by other processes.</summary>
    private static void Watch()
    {
        if (!BackgroundWork || Store(out _) is not { } store) return;
        try
        {
            var version = store.DataVersion;
            if (Interlocked.Exchange(ref _dataVersion, version) == version) return;
        }
        catch (Exception error) when (error is SqliteException or ObjectDisposedException or InvalidOperationException) { return; }
        Changed?.Invoke();
        Recognize();
    }

    private static CaptureStore? Store(out long session)
    {
        lock (Gate)
        {
            session = Session;
            return _store;
        }
    }

    /// <summary>The open store; throws when closed or when <paramref name="expectedSession"/> is stale.</summary>
    private static CaptureStore Current(long? expectedSession)
    {
        var store = Store(out var session) ?? throw new InvalidOperationException("The library is not open.");
        if (expectedSession is { } expected && expected != session)
            throw new InvalidOperationException("The library changed since this item was shown.");
        return store;
    }

    private static void Committed(CaptureStore store)
    {
        try { Interlocked.Exchange(ref _dataVersion, store.DataVersion); }
        catch (Exception error) when (error is SqliteException or ObjectDisposedException or InvalidOperationException) { }
        Changed?.Invoke();
    }
}
