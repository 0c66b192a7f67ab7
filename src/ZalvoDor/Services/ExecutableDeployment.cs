/*
 * Installs an executable by copying the source into a uniquely named staged file beside the
 * destination and checking its length and SHA-256 hash against the source. Publish then swaps the
 * staged file in, trying File.Replace first and otherwise moving the old file aside before moving
 * the new one in. Older GUID-named .bak files are cleared before each publish unless a .keep
 * marker sits beside them. If publishing leaves no destination, a copy of the backup or staged
 * file is moved into place. When recovery files must stay, the backup gets a .keep marker and the
 * thrown error names both paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ZalvoDor.Services;

/// <summary>Replaces the executable without exposing missing or partial files.</summary>
internal static class ExecutableDeployment {
    private const string KeepMarker = ".keep";

    internal static void Install(string source, string destination) {
        Install(source, destination, new FileOperations());
    }

    internal static void Install(string source, string destination, FileOperations files) {
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        // Both paths are made absolute first, so differently written paths to the same file still
        // match and nothing is copied.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The "N" GUID format gives 32 hex digits, so each attempt has its own staged name, and
        // CreateNew fails rather than overwrite an existing file.
        string staged = destination + "." + Guid.NewGuid().ToString("N") + ".new";
        // Tells the finally block whether the staged file must survive as a recovery copy.
        bool retainStaged = false;
        try {
            using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                byte[] sourceHash;
                using (SHA256 hash = SHA256.Create())
                    sourceHash = hash.ComputeHash(input);
                // Hashing read the stream to its end, so it is rewound before the copy starts.
                input.Position = 0;
                using (FileStream output = new(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    files.Copy(input, output);
                    // Flushing to disk before the staged file is reopened makes the check below
                    // read what was actually written.
                    output.Flush(true);
                }
                using (FileStream stagedInput = new(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 hash = SHA256.Create()) {
                    byte[] stagedHash = hash.ComputeHash(stagedInput);
                    // On a mismatch the exception leaves retainStaged false, so the finally block
                    // deletes the bad staged file.
                    if (stagedInput.Length != input.Length || !sourceHash.SequenceEqual(stagedHash))
                        throw new InvalidDataException("The staged executable does not match the complete source.");
                }
            }
            Publish(staged, destination, files, ref retainStaged);
        }
        finally {
            if (!retainStaged) TryDelete(staged, files);
        }
    }

    internal static void RemoveRetiredBackups(string destination) {
        RemoveRetiredBackups(destination, new FileOperations());
    }

    private static void RemoveRetiredBackups(string destination, FileOperations files) {
        string? directory = Path.GetDirectoryName(destination);
        if (directory is null || !Directory.Exists(directory)) return;
        string prefix = Path.GetFileName(destination) + ".";
        string[] candidates;
        try {
            candidates = Directory.GetFiles(directory, prefix + "*.bak");
        }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        foreach (string candidate in candidates) {
            string name = Path.GetFileName(candidate);
            // For destination "app.exe" the prefix is "app.exe." (8 characters), so a match is 8 +
            // 32 + 4 = 44 characters long, and the text between the prefix and ".bak" must parse
            // as an "N" GUID.
            if (name.Length == prefix.Length + 32 + 4
                && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && Guid.TryParseExact(name[prefix.Length..^4], "N", out _)) {
                try {
                    var attributes = File.GetAttributes(candidate);
                    // Directories, reparse points and backups marked with .keep are skipped, and
                    // so is any candidate whose attributes cannot be read.
                    if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) is not 0
                        || File.Exists(candidate + KeepMarker)) continue;
                }
                catch { continue; }
                TryDelete(candidate, files);
            }
        }
    }

    private static void Publish(string staged, string destination, FileOperations files, ref bool retainStaged) {
        RemoveRetiredBackups(destination, files);
        // This name fits the pattern that RemoveRetiredBackups accepts, so a leftover backup is
        // removed on a later publish.
        string backup = destination + "." + Guid.NewGuid().ToString("N") + ".bak";
        try {
            if (File.Exists(destination)) {
                try {
                    files.Replace(staged, destination, backup);
                    TryDelete(backup, files);
                    return;
                }
                catch (IOException) {
                    // If the backup exists or the destination is gone, the staged file may be the
                    // only complete new copy, so it is kept.
                    retainStaged = File.Exists(backup) || !File.Exists(destination);
                }
                catch (PlatformNotSupportedException) { }
            }
            if (File.Exists(destination)) {
                // Both files existing means a half-finished Replace, so moving the destination
                // over the backup is refused.
                if (File.Exists(backup)) {
                    retainStaged = true;
                    throw new IOException("The replacement left both destination and backup files.");
                }
                files.Move(destination, backup);
                // Until the next move succeeds, the staged file is the only copy of the new
                // executable.
                retainStaged = true;
            }
            files.Move(staged, destination);
            retainStaged = false;
            TryDelete(backup, files);
        }
        catch (Exception publishFailure) {
            // The restore goes through a .restore copy, so the backup or staged file stays on disk
            // until a destination exists again.
            if (!File.Exists(destination)) {
                retainStaged = true;
                string restoreSource = File.Exists(backup) ? backup : staged;
                try {
                    string restore = destination + "." + Guid.NewGuid().ToString("N") + ".restore";
                    File.Copy(restoreSource, restore);
                    files.Move(restore, destination);
                    // Restoring from the staged file installs the new version, so this returns
                    // normally and the finally block deletes the staged file.
                    if (restoreSource == staged) {
                        retainStaged = false;
                        return;
                    }
                }
                catch (Exception restoreFailure) {
                    throw RecoveryError(staged, backup, new AggregateException(publishFailure, restoreFailure));
                }
            }
            // When nothing was kept, the original exception is rethrown unchanged.
            if (retainStaged) throw RecoveryError(staged, backup, publishFailure);
            throw;
        }
    }

    private static IOException RecoveryError(string staged, string backup, Exception error) {
        if (File.Exists(backup)) {
            // The marker keeps RemoveRetiredBackups from deleting this backup on a later run.
            try { File.WriteAllText(backup + KeepMarker, string.Empty); }
            catch { }
        }
        return new IOException(
            "The executable could not be published. Recovery files were kept. Staged: "
            + staged + ". Backup: " + backup, error);
    }

    private static void TryDelete(string path, FileOperations files) {
        try { files.Delete(path); }
        catch { }
    }

    internal sealed class FileOperations {
        /// <summary>
        /// Each field starts as the matching stream or File call and can be swapped out.
        /// </summary>
        internal Action<Stream, Stream> Copy = (input, output) => input.CopyTo(output);
        internal Action<string, string, string> Replace = File.Replace;
        internal Action<string, string> Move = File.Move;
        internal Action<string> Delete = File.Delete;
    }
}
