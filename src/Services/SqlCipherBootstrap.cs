/*
 * Makes sure the SQLCipher native library that is embedded in the assembly is loaded into the
 * process. EnsureLoaded hashes the embedded bytes with SHA-256 and keeps a copy on disk in a
 * folder named after the assembly version. If the cached copy is missing or its hash differs, a
 * fresh copy is written to a uniquely named staging file and moved into place. The folder is then
 * set as the DLL directory and the library is loaded. A double-checked lock on Gate, together with
 * the volatile _ready flag, means this work runs to completion once per process.
 * UseCacheFolderForTests has to be called before the first successful load.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZalvoDor.Services;

/// <summary>
/// Unpacks the embedded SQLCipher native library into a version-tagged cache, checks the cached copy against the
/// embedded one's hash, and loads it from there before Microsoft.Data.Sqlite needs it.
/// </summary>
internal static class SqlCipherBootstrap
{
    private static readonly object Gate = new();
    private const string ResourceName = "ZalvoDor.SqlCipherNative.e_sqlcipher.dll";
    /// <summary>
    /// Read without the lock as a fast path. It is set only after LoadLibrary succeeds, so any
    /// failed attempt is retried on the next call.
    /// </summary>
    private static volatile bool _ready;
    private static string? _cacheRootForTests;

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string lpPathName);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint LoadLibrary(string lpFileName);

    internal static void UseCacheFolderForTests(string folder)
    {
        lock (Gate)
        {
            // Once the library is loaded, a new cache root could no longer change which copy is in
            // use, so a late call is refused.
            if (_ready) throw new InvalidOperationException("The native provider is already loaded.");
            _cacheRootForTests = Path.GetFullPath(folder);
        }
    }

    public static void EnsureLoaded()
    {
        if (_ready) return;
        lock (Gate)
        {
            if (_ready) return;

            var assembly = typeof(SqlCipherBootstrap).Assembly;
            // The version tag keeps caches from different builds apart. An assembly with no
            // version falls back to the folder "0".
            var app = assembly.GetName().Version?.ToString() ?? "0";
            var root = _cacheRootForTests ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoDor", "native");
            var folder = Path.Combine(root, app);
            var target = Path.Combine(folder, "e_sqlcipher.dll");

            using var resource = assembly.GetManifestResourceStream(ResourceName) ??
                throw new InvalidOperationException("The embedded SQLCipher native library is missing.");
            using var memory = new MemoryStream();
            resource.CopyTo(memory);
            // This hash of the embedded bytes is the reference against which every cached copy is
            // judged.
            var expectedHash = SHA256.HashData(memory.ToArray());

            Directory.CreateDirectory(folder);
            if (!CachedMatches(target, expectedHash))
            {
                // A fresh name on each call means concurrent processes never write to the same
                // staging file. FileMode.CreateNew fails instead of reusing a file that already
                // exists.
                var staging = Path.Combine(folder, $"e_sqlcipher.{Guid.NewGuid():N}.tmp");
                try
                {
                    using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        output.Write(memory.ToArray());
                        output.Flush(flushToDisk: true);
                    }
                    // Checked again because another process may have put a matching copy in place
                    // while this one was writing.
                    if (!CachedMatches(target, expectedHash))
                    {
                        // If the move fails with an IO or access error but the target already
                        // matches, another process won the race and the error is ignored. Any
                        // other failure propagates.
                        try { File.Move(staging, target, overwrite: true); }
                        catch (Exception exception)
                            when ((exception is IOException or UnauthorizedAccessException) && CachedMatches(target, expectedHash))
                        { }
                    }
                }
                finally
                {
                    // Removes the staging file on every path, including when the write or the move
                    // throws.
                    try { File.Delete(staging); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                }
            }
            // This final check covers both cases: the cache already matched, or a copy was just
            // written.
            if (!CachedMatches(target, expectedHash))
                throw new IOException("The cached SQLCipher native library differs from the embedded copy.");
            if (!SetDllDirectory(folder))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not configure the SQLCipher native library path.");
            if (LoadLibrary(target) == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not load the SQLCipher native library.");

            _ready = true;
        }
    }

    private static bool CachedMatches(string target, byte[] expectedHash)
    {
        try
        {
            // The wide sharing flags let the file be read while another process holds it. Any IO
            // or access failure counts as a mismatch, which sends the caller down the rewrite
            // path.
            using var cached = new FileStream(target, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return SHA256.HashData(cached).SequenceEqual(expectedHash);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
