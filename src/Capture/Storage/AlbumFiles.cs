using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ZalvoDor.Services;

/// <summary>
/// The files beside an album: its protected key, the staged key, the re-keyed copy, the backup, owned restoration
/// copies and the open lock. Opens an album with the right key and changes its password without losing it.
/// </summary>
internal static class AlbumFiles
{
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int ReplacedRenamed = unchecked((int)0x80070499);
    private static readonly byte[] Entropy = "ZalvoDor.Library.v1"u8.ToArray();

    /// <summary>Wraps a key for the current user (DPAPI by default).</summary>
    public static Func<byte[], byte[]> Protect { get; set; } =
        data => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    public static Func<byte[], byte[]> Unprotect { get; set; } =
        data => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);

    public static string KeyPath(string album) => Path.ChangeExtension(album, ".key");
    public static string StagedKeyPath(string album) => KeyPath(album) + ".next";
    public static string RekeyPath(string album) => album + ".rekey";
    public static string BackupPath(string album) => album + ".bak";
    public static string LockPath(string album) => Path.ChangeExtension(album, ".open.lock");

    /// <summary>Holds the album's open lock; waits while another process holds it.</summary>
    public static FileStream Lock(string album)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(album)!);
        for (var attempt = 0; ; attempt++)
        {
            try { return new FileStream(LockPath(album), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 6000) { Thread.Sleep(10); }
        }
    }

    public static string NewKey() => "x'" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) + "'";

    public static void WriteKey(string path, string key)
    {
        var staging = path + ".tmp";
        File.WriteAllBytes(staging, Protect(Encoding.UTF8.GetBytes(key)));
        File.Move(staging, path, overwrite: true);
    }

    public static string? ReadKey(string path)
    {
        try { return File.Exists(path) ? Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path))) : null; }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Whether the album file exists but no key file will open it.</summary>
    public static bool IsProtected(string album) => !File.Exists(KeyPath(album)) && !File.Exists(StagedKeyPath(album));

    /// <summary>
    /// Opens the album with its stored key (the staged key if the stored one fails, which is then promoted), creating a
    /// new album when none exists. Null when only a password will open it. Call under <see cref="Lock"/>.
    /// </summary>
    public static CaptureStore? OpenWithKeyFile(string album)
    {
        var backup = BackupPath(album);
        if (!File.Exists(album) && File.Exists(backup))
        {
            if (IsProtected(album)) return null;
            RestoreBackup(album, static path => File.Delete(path));
        }
        if (!File.Exists(album))
        {
            if (File.Exists(backup)) return null;
            var key = NewKey();
            WriteKey(KeyPath(album), key);
            DeleteQuietly(StagedKeyPath(album));
            DeleteQuietly(RekeyPath(album));
            return new CaptureStore(album, key);
        }
        foreach (var path in new[] { KeyPath(album), StagedKeyPath(album) })
        {
            if (ReadKey(path) is not { } key) continue;
            try
            {
                var store = new CaptureStore(album, key);
                if (path != KeyPath(album)) File.Move(path, KeyPath(album), overwrite: true);
                Tidy(album);
                return store;
            }
            catch (SqliteException error) when (error.SqliteErrorCode == 26) { }
        }
        return null;
    }

    /// <summary>Opens a protected album with its password; null for a wrong password. Call under <see cref="Lock"/>.</summary>
    public static CaptureStore? OpenWithPassword(string album, string password)
    {
        if (!File.Exists(album) && File.Exists(BackupPath(album))) RestoreBackup(album, static path => File.Delete(path));
        if (!File.Exists(album)) return null;
        try
        {
            var store = new CaptureStore(album, password);
            DeleteQuietly(StagedKeyPath(album));
            Tidy(album);
            return store;
        }
        catch (SqliteException error) when (error.SqliteErrorCode == 26) { return null; }
    }

    /// <summary>Removes a finished swap's side files beside an album that opened.</summary>
    private static void Tidy(string album)
    {
        DeleteQuietly(RekeyPath(album));
        DeleteQuietly(BackupPath(album));
    }

    /// <summary>
    /// Re-keys the album: exports it under the new key, swaps the copy in through <paramref name="replace"/> and keeps
    /// every recovery file when the original cannot be restored. Returns the key the album now opens with; the caller
    /// has closed <paramref name="store"/> unless an export failure leaves it open. Call under <see cref="Lock"/>.
    /// </summary>
    public static string ChangeKey(CaptureStore store, string? password, Action<string, string, string>? replace,
        Action<string>? deleteCopy, Action close)
    {
        var album = store.Path;
        var rekey = RekeyPath(album);
        var backup = BackupPath(album);
        var staged = StagedKeyPath(album);
        var key = password ?? NewKey();
        DeleteQuietly(rekey);
        try
        {
            if (password == null) WriteKey(staged, key);
            store.Export(rekey, key);
        }
        catch (SqliteException)
        {
            DeleteQuietly(rekey);
            DeleteQuietly(staged);
            throw;
        }
        close();
        replace ??= static (source, destination, copy) => File.Replace(source, destination, copy);
        deleteCopy ??= static path => File.Delete(path);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                replace(rekey, album, backup);
                break;
            }
            catch (IOException error) when (error.HResult == SharingViolation)
            {
                if (attempt < 8) { Thread.Sleep(50); continue; }
                if (File.Exists(album)) File.Move(album, backup, overwrite: true);
                File.Move(rekey, album);
                break;
            }
            catch (IOException error) when (error.HResult == ReplacedRenamed && attempt == 1)
            {
                RestoreBackup(album, deleteCopy);
            }
        }
        if (password == null) File.Move(staged, KeyPath(album), overwrite: true);
        else DeleteQuietly(KeyPath(album));
        DeleteQuietly(staged);
        DeleteQuietly(backup);
        return key;
    }

    /// <summary>Puts the backup back at the album's path through owned copies, two attempts; the backup stays. When both fail,
    /// throws an <see cref="IOException"/> naming every file kept.</summary>
    private static void RestoreBackup(string album, Action<string> deleteCopy)
    {
        var failures = new List<Exception>();
        var kept = new List<string>();
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var copy = album + ".restore-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(BackupPath(album), copy);
                File.Move(copy, album);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                failures.Add(error);
                if (!File.Exists(copy)) continue;
                try { deleteCopy(copy); }
                catch (Exception refusal) when (refusal is IOException or UnauthorizedAccessException)
                {
                    failures.Add(refusal);
                    kept.Add(copy);
                }
            }
        }
        kept.AddRange(new[] { BackupPath(album), RekeyPath(album), StagedKeyPath(album) }.Where(File.Exists));
        throw new IOException("The album could not be restored. Its recovery files were kept: " + string.Join(", ", kept),
            new AggregateException(failures));
    }

    private static void DeleteQuietly(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
