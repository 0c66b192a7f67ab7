/*
 * Registers an installed program with Windows and, if registration fails, puts back the registry
 * values, PATH entry, shortcut files and Start menu folder it had captured beforehand. Register
 * reads every snapshot before it calls the supplied register action, then rolls back in reverse
 * order, collecting rollback failures instead of stopping at the first. IRegistry lets the
 * rollback run against a fake store, and WindowsRegistry maps it onto a real hive.
 * InstalledFileCleanup turns a list of relative install paths into owned absolute paths, then
 * deletes them directly or emits an equivalent cmd script, leaving anything under a reparse point
 * alone.
 */
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TorriTor.Deployment;

internal static class InstallationIntegration
{
    /// <summary>
    /// Both environment paths are subkeys of whichever hive is passed in; machine selects the
    /// second one.
    /// </summary>
    const string UserEnvironment = "Environment";
    const string MachineEnvironment = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    /// <summary>
    /// Only these named values are captured and restored; any other value the register action
    /// writes is left in place by rollback.
    /// </summary>
    static readonly string[] ProductValues = ["Installed", "InstallPath", "Version"];
    static readonly string[] UninstallValues = ["DisplayName", "DisplayVersion", "Publisher", "InstallLocation", "DisplayIcon", "UninstallString", "QuietUninstallString", "NoModify", "NoRepair"];

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
    static extern nint SendMessageTimeout(nint window, uint message, nint wParam, string text,
        uint flags, uint timeout, out nint result);

    /// <summary>
    /// Production entry point: wraps the real hive and broadcasts an environment change when
    /// rollback edits PATH.
    /// </summary>
    internal static void Register(RegistryKey hive, string productKey, string uninstallKey, bool machine,
        string installDirectory, string startMenuDirectory, string[] shortcutPaths, Action register) =>
        Register(new WindowsRegistry(hive), productKey, uninstallKey, machine, installDirectory,
            startMenuDirectory, shortcutPaths, register, BroadcastEnvironmentChange);

    /// <summary>
    /// Snapshots are taken before the try block, so a snapshot failure (for example a shortcut that
    /// is a directory) propagates before register runs and nothing needs undoing.
    /// </summary>
    internal static void Register(IRegistry registry, string productKey, string uninstallKey, bool machine,
        string installDirectory, string startMenuDirectory, string[] shortcutPaths, Action register,
        Action? environmentChanged = null)
    {
        var product = SnapshotKey(registry, productKey, ProductValues);
        var uninstall = SnapshotKey(registry, uninstallKey, UninstallValues);
        var environmentKey = machine ? MachineEnvironment : UserEnvironment;
        var path = SnapshotKey(registry, environmentKey, ["Path"]);
        var directory = Path.GetFullPath(startMenuDirectory);
        var directoryExisted = Directory.Exists(directory);
        // Paths are normalised and de-duplicated case-insensitively so the same shortcut is not
        // snapshotted and restored twice.
        var shortcuts = shortcutPaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(SnapshotFile).ToArray();
        var entry = Path.GetFullPath(installDirectory);
        try
        {
            register();
        }
        catch (Exception ex)
        {
            var errors = new List<Exception>();
            // Each rollback step runs in isolation, so one failed step still lets the rest run.
            void Restore(Action action)
            {
                try
                {
                    action();
                }
                catch (Exception restoreFailure)
                {
                    errors.Add(restoreFailure);
                }
            }

            Restore(() =>
            {
                // PATH is handled first, and listeners are notified only when RestorePath actually
                // wrote something.
                if (RestorePath(registry, path, entry))
                    environmentChanged?.Invoke();
            });
            if (!path.Existed)
                Restore(() => registry.DeleteKeyIfEmpty(path.Path));
            // Uninstall values are restored before product values, and each key is removed only if
            // it did not exist before and is now empty.
            foreach (var key in new[] { uninstall, product })
            {
                foreach (var value in key.Values)
                    Restore(() => RestoreValue(registry, key.Path, value.Key, value.Value));
                if (!key.Existed)
                    Restore(() => registry.DeleteKeyIfEmpty(key.Path));
            }
            // Shortcuts are restored in the reverse of snapshot order.
            foreach (var shortcut in shortcuts.Reverse())
                Restore(() => RestoreFile(shortcut));
            if (!directoryExisted)
                Restore(() =>
                {
                    // Only a folder that registration created and left empty is removed; a
                    // non-empty one is kept.
                    if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                        Directory.Delete(directory);
                });
            // With clean rollback the original exception is rethrown unchanged; otherwise it is
            // wrapped with the rollback failures.
            if (errors.Count > 0)
                throw new IOException("Installation registration failed and integration rollback was incomplete.",
                    new AggregateException(new[] { ex }.Concat(errors)));
            throw;
        }
    }

    /// <summary>
    /// A missing value is stored as null, which RestoreValue later reads as "delete this value".
    /// </summary>
    static KeySnapshot SnapshotKey(IRegistry registry, string path, string[] names) => new(path,
        registry.KeyExists(path), names.ToDictionary(name => name, name => Clone(registry.ReadValue(path, name)),
            StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Array payloads are copied so the snapshot is independent of the arrays the registry
    /// returned.
    /// </summary>
    static RegistryValue? Clone(RegistryValue? value) => value is null ? null :
        value with { Value = value.Value switch {
            byte[] bytes => bytes.ToArray(),
            string[] strings => strings.ToArray(),
            var other => other } };
    /// <summary>
    /// Equal only when both are null, or kinds match and contents match, with arrays compared
    /// element by element.
    /// </summary>
    static bool Same(RegistryValue? left, RegistryValue? right) =>
        left is null || right is null ? left == right : left.Kind == right.Kind &&
        left.Value switch { byte[] a when right.Value is byte[] b => a.SequenceEqual(b),
            string[] a when right.Value is string[] b => a.SequenceEqual(b),
            _ => Equals(left.Value, right.Value) };

    static void RestoreValue(IRegistry registry, string path, string name, RegistryValue? original)
    {
        // Skipping an unchanged value avoids a needless write.
        if (Same(registry.ReadValue(path, name), original))
            return;
        if (original is null)
            registry.DeleteValue(path, name);
        else
            registry.WriteValue(path, name, original);
    }

    /// <summary>
    /// Returns true only when it changed PATH. If adding the directory to the original PATH changes
    /// nothing, the entry was already there before and is kept.
    /// </summary>
    static bool RestorePath(IRegistry registry, KeySnapshot snapshot, string directory)
    {
        var originalValue = snapshot.Values["Path"];
        var original = originalValue?.Value as string ?? "";
        var installed = ZalvoDor.Services.CommandLinePath.WithEntry(original, directory);
        if (installed == original)
            return false;

        var current = registry.ReadValue(snapshot.Path, "Path");
        // A PATH that is back to its original value, deleted or non-string is left as it is.
        if (Same(current, originalValue) || current?.Value is not string value)
            return false;
        // When PATH is exactly what registration would have produced, the original value is
        // written back whole.
        if (value == installed)
        {
            RestoreValue(registry, snapshot.Path, "Path", originalValue);
            return true;
        }

        // Otherwise PATH was edited further, so only segments matching the directory are removed.
        // For example, if SameDirectory matches only the middle part of "C:\a;C:\app;C:\b", the
        // result is "C:\a;C:\b".
        var parts = value.Split(';');
        var remaining = parts.Where(part => !ZalvoDor.Services.CommandLinePath.SameDirectory(part, directory))
            .ToArray();
        if (remaining.Length == parts.Length)
            return false;
        RestoreValue(registry, snapshot.Path, "Path",
            new RegistryValue(string.Join(";", remaining), current.Kind));
        return true;
    }

    static FileSnapshot SnapshotFile(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            // Directories and reparse points are refused rather than captured as shortcut content.
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("An installed shortcut is not a regular file: " + path);
            return new FileSnapshot(path, File.ReadAllBytes(path), attributes,
                File.GetCreationTimeUtc(path), File.GetLastWriteTimeUtc(path));
        }
        catch (FileNotFoundException) { return new FileSnapshot(path, null, FileAttributes.None, default, default); }
        catch (DirectoryNotFoundException) { return new FileSnapshot(path, null, FileAttributes.None, default, default); }
    }

    static void RestoreFile(FileSnapshot file)
    {
        if (file.Bytes is null)
        {
            if (File.Exists(file.Path))
                File.Delete(file.Path);
            return;
        }
        // Content is written to a unique sibling file first, then moved over the target, so the
        // target is replaced by a single move.
        var staged = file.Path + ".rollback-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
            using (var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(file.Bytes);
                // Flush(true) pushes the bytes to disk before the move.
                stream.Flush(true);
            }
            if (File.Exists(file.Path))
                File.SetAttributes(file.Path, FileAttributes.Normal);
            File.Move(staged, file.Path, true);
            File.SetCreationTimeUtc(file.Path, file.Created);
            File.SetLastWriteTimeUtc(file.Path, file.Written);
            // Original attributes are applied last, after the timestamps are set.
            File.SetAttributes(file.Path, file.Attributes);
        }
        finally
        {
            // Removes the staged copy whenever the move did not happen.
            if (File.Exists(staged))
                File.Delete(staged);
        }
    }

    static void BroadcastEnvironmentChange()
    {
        const uint abortIfHung = 0x0002;
        // The abort-if-hung flag and 2000 ms timeout keep an unresponsive window from stalling
        // rollback.
        SendMessageTimeout(new nint(0xFFFF), ZalvoDor.Native.Win32.WM_SETTINGCHANGE, 0, UserEnvironment, abortIfHung, 2000, out _);
    }

    internal sealed record RegistryValue(object Value, RegistryValueKind Kind);
    internal interface IRegistry
    {
        bool KeyExists(string path);
        RegistryValue? ReadValue(string path, string name);
        void WriteValue(string path, string name, RegistryValue value);
        void DeleteValue(string path, string name);
        void DeleteKeyIfEmpty(string path);
    }
    sealed record KeySnapshot(string Path, bool Existed, Dictionary<string, RegistryValue?> Values);
    sealed record FileSnapshot(string Path, byte[]? Bytes, FileAttributes Attributes,
        DateTime Created, DateTime Written);
    /// <summary>
    /// All paths are relative to the hive given at construction.
    /// </summary>
    sealed class WindowsRegistry(RegistryKey hive) : IRegistry
    {
        public bool KeyExists(string path)
        {
            using var key = hive.OpenSubKey(path);
            return key is not null;
        }
        public RegistryValue? ReadValue(string path, string name)
        {
            using var key = hive.OpenSubKey(path);
            // Environment references such as %SystemRoot% are kept unexpanded, so restored values
            // keep their literal form.
            var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return value is null ? null : new(value, key!.GetValueKind(name));
        }
        public void WriteValue(string path, string name, RegistryValue value)
        {
            // Writing creates the key if it is missing.
            using var key = hive.CreateSubKey(path, true)!;
            key.SetValue(name, value.Value, value.Kind);
        }
        public void DeleteValue(string path, string name)
        {
            using var key = hive.OpenSubKey(path, true);
            key?.DeleteValue(name, false);
        }
        public void DeleteKeyIfEmpty(string path)
        {
            // The handle is closed before the delete, and a key holding values or subkeys is kept.
            using (var key = hive.OpenSubKey(path))
            {
                if (key is null || key.ValueCount != 0 || key.SubKeyCount != 0)
                    return;
            }
            hive.DeleteSubKey(path, false);
        }
    }
}

internal static class InstalledFileCleanup
{
    /// <summary>
    /// Best effort: failures on individual files or folders are swallowed. Folders are removed
    /// deepest first and only when already empty, because Directory.Delete here is not recursive.
    /// </summary>
    public static void Remove(string directory, params string[] files)
    {
        var paths = OwnedPaths(directory, files);
        foreach (var path in paths)
        {
            try { File.Delete(path); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        foreach (var folder in Folders(directory, paths))
        {
            try
            {
                if (!Linked(folder))
                    Directory.Delete(folder);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Builds the same plan as Remove as cmd lines, whose output and errors are discarded.
    /// </summary>
    public static string RemovalBatch(string directory, params string[] files)
    {
        var paths = OwnedPaths(directory, files);
        // Disabling delayed expansion keeps "!" literal, and doubling "%" stops variable expansion
        // inside the quoted paths.
        var script = new StringBuilder("setlocal DisableDelayedExpansion\r\n");
        foreach (var path in paths)
            script.Append("del /q \"").Append(path.Replace("%", "%%")).Append("\" >nul 2>&1\r\n");
        foreach (var folder in Folders(directory, paths))
            if (!Linked(folder))
                script.Append("rmdir \"").Append(folder.Replace("%", "%%")).Append("\" >nul 2>&1\r\n");
        return script.ToString();
    }

    /// <summary>
    /// Throws on any invalid entry rather than skipping it, but silently drops files that sit under
    /// a linked folder.
    /// </summary>
    public static string[] OwnedPaths(string directory, params string[] files)
    {
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A volume root is refused. For example "C:\" trims to "C:", whose path root is also "C:".
        if (root.Length == 0 || root == Path.GetPathRoot(root)?.TrimEnd(Path.DirectorySeparatorChar))
            throw new ArgumentException("An installation directory cannot be a volume root.");
        var rootPrefix = root + Path.DirectorySeparatorChar;
        var owned = new List<string>();
        foreach (var file in files)
        {
            // Rejects rooted paths, drive or stream colons, wildcards, quotes and line breaks,
            // which would also break the generated batch lines.
            if (string.IsNullOrWhiteSpace(file) || Path.IsPathRooted(file) ||
                file.IndexOfAny(":*?\"\r\n".ToCharArray()) >= 0)
                throw new ArgumentException("Installed files must be relative literal paths.");
            var path = Path.GetFullPath(Path.Combine(rootPrefix, file));
            // Catches ".." escapes. With root "C:\Apps\Tool", "..\Other\a.dll" resolves to
            // "C:\Apps\Other\a.dll" and is rejected.
            if (!path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Installed file is outside the installation directory.");
            var underLink = false;
            // Checks every ancestor up to and including the root, so a linked root excludes every
            // file.
            for (var candidate = Path.GetDirectoryName(path); candidate is not null && candidate.Length >= root.Length;
                candidate = Path.GetDirectoryName(candidate))
            {
                if (Linked(candidate)) { underLink = true; break; }
            }
            if (!underLink)
                owned.Add(path);
        }
        return owned.ToArray();
    }

    /// <summary>
    /// A missing directory counts as unlinked.
    /// </summary>
    static bool Linked(string directory) => Directory.Exists(directory) &&
        (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0;
    static IEnumerable<string> Folders(string directory, string[] paths)
    {
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // Only each file's immediate parent plus the root are candidates, sorted longest first so
        // children are handled before their parents.
        return paths.Select(Path.GetDirectoryName).Where(path => path is not null).Cast<string>()
            .Append(root).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(path => path.Length);
    }
}
