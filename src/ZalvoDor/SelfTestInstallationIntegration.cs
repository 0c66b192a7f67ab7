/*
 * Runs a self-test of installation integration when the program starts with a specific flag and a
 * path to a new folder. Each scenario builds a Fixture under that folder, made of files on disk
 * and an in-memory FakeRegistry. It then drives InstalledImagePublication.Publish and
 * InstallationIntegration.Register with a registration action that runs some of the fixture's
 * registration stages and usually throws. Afterwards the scenario compares files, shortcut
 * metadata, a JSON dump of the registry and the number of PATH broadcasts against what the fixture
 * recorded. Any failed check stops the remaining scenarios and is recorded in the report, and the
 * app then shuts down with exit code 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using static TorriTor.Deployment.InstallationIntegration;
using TorriTor.Deployment;
using ZalvoDor.Services;
using System.Text.Json;

namespace ZalvoDor.Shell;

internal static class SelfTestInstallationIntegration
{
    /// <summary>
    /// Returns false with no side effects unless args are exactly the flag and one folder.
    /// Otherwise it runs every scenario in order, requests shutdown and returns true, so true means
    /// the arguments were handled here.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-installation-integration") return false;
        var root = Path.GetFullPath(args[1]);
        var report = new List<string>();
        int code = 1;
        bool exclusive = false;
        try
        {
            // Requiring a folder that does not yet exist keeps the report and fixture subfolders
            // such as "new-3" from colliding with files left by earlier runs.
            if (Directory.Exists(root)) throw new InvalidOperationException("Use a new integration test folder.");
            Directory.CreateDirectory(root);
            // Set only once this run has created the folder. The report file is written there only
            // in that case, and otherwise the report goes to standard error.
            exclusive = true;
            FailureMatrix(root, report);
            UnrelatedChangesSurvive(root, report);
            PathCases(root, report);
            RegistryRollbackFailure(root, report);
            ShortcutRollbackFailure(root, report);
            SnapshotFailure(root, report);
            SuccessfulRegistration(root, report);
            EmptyEnvironmentRollback(root, report);
            // Reached only if no scenario threw, so exit code 0 means every check passed.
            code = 0;
        }
        catch (Exception error)
        {
            report.Add(error.ToString());
        }
        finally
        {
            // The report holds one PASS line per completed check, followed by the exception text
            // if one stopped the run.
            if (exclusive) File.WriteAllLines(Path.Combine(root, "installation-integration-report.txt"), report);
            else Console.Error.WriteLine(string.Join(Environment.NewLine, report));
            App.Instance.Shutdown(code);
        }
        return true;
    }

    static void FailureMatrix(string folder, List<string> report)
    {
        // The sixteen stages match the count from RegistrationStages: six menu, shortcut and
        // Product actions, nine Uninstall values and AddPath.
        foreach (bool upgrade in new[] { false, true })
        {
            for (int stage = 0; stage < 16; stage++)
            {
                var fixture = new Fixture(folder, (upgrade ? "upgrade-" : "new-") + stage, upgrade);
                var failure = new IOException("Injected registration stage " + stage);
                var error = CaptureFailure(() => fixture.Publish(() =>
                {
                    var stages = fixture.RegistrationStages();
                    // Stage k runs stages 0 through k inclusive, so every prefix of the
                    // registration is followed by a failure. For example, stage 5 creates the menu
                    // folder, writes both shortcuts and three Product values, then throws.
                    for (int i = 0; i <= stage; i++) stages[i]();
                    throw failure;
                }));
                // Reference equality requires Publish to rethrow the very exception from
                // registration, not a wrapper or a replacement, when rollback succeeds.
                Require(ReferenceEquals(error, failure), "Original registration failure was not preserved: " + error);
                fixture.CheckRollback();
                // Only stage 15, AddPath, changes PATH, so exactly one restoration broadcast is
                // expected there and none for earlier stages.
                Require(fixture.Broadcasts == (stage == 15 ? 1 : 0), "PATH restoration broadcast count was incorrect.");
                report.Add((upgrade ? "upgrade" : "new install") + " rollback after stage " + stage + " PASS");
            }
        }
    }

    static void UnrelatedChangesSurvive(string folder, List<string> report)
    {
        // A new-install fixture, so nothing under Product, Uninstall or PATH existed beforehand.
        var fixture = new Fixture(folder, "unrelated", false);
        CaptureFailure(() => fixture.Publish(() =>
        {
            foreach (var action in fixture.RegistrationStages()) action();
            // These writes run inside the failing action after registration and represent changes
            // made by something other than registration. Rollback has to leave them alone.
            fixture.Registry.WriteValue("Product", "Theme", new RegistryValue("Custom", RegistryValueKind.String));
            fixture.Registry.WriteValue("Product\\Settings", "Count", new RegistryValue(42, RegistryValueKind.DWord));
            fixture.Registry.WriteValue("Uninstall", "OtherOwner", new RegistryValue("Keep", RegistryValueKind.String));
            fixture.Registry.WriteValue(fixture.EnvironmentKey, "OtherVariable", new RegistryValue("Keep", RegistryValueKind.String));
            File.WriteAllText(Path.Combine(fixture.Menu, "unrelated.txt"), "Keep");
            throw new IOException("Fail after unrelated additions.");
        }));
        fixture.CheckImageAndShortcuts();
        // The Start Menu folder must survive because it now holds unrelated.txt, even though it
        // did not exist before this new install.
        Require(Directory.Exists(fixture.Menu) && File.ReadAllText(Path.Combine(fixture.Menu, "unrelated.txt")) == "Keep", "An unrelated Start Menu file was removed.");
        // Installed, DisplayName and the created Path must be gone, while Theme, Settings\Count,
        // OtherOwner and OtherVariable stay. Rollback therefore has to remove single values rather
        // than whole keys.
        Require(fixture.Registry.ReadValue("Product", "Installed") == null && fixture.Registry.ReadValue("Product", "Theme")?.Value as string == "Custom" && Equals(fixture.Registry.ReadValue("Product\\Settings", "Count")?.Value, 42) && fixture.Registry.ReadValue("Uninstall", "DisplayName") == null && fixture.Registry.ReadValue("Uninstall", "OtherOwner")?.Value as string == "Keep" && fixture.Registry.ReadValue(fixture.EnvironmentKey, "Path") == null && fixture.Registry.ReadValue(fixture.EnvironmentKey, "OtherVariable")?.Value as string == "Keep", "Rollback changed unrelated registry values or subkeys.");
        report.Add("unrelated registry values, subkeys and Start Menu files survive PASS");
    }

    static void PathCases(string folder, List<string> report)
    {
        foreach (bool machine in new[] { false, true })
        {
            var fixture = new Fixture(folder, machine ? "machine-path" : "user-path", false, machine);
            // The starting PATH has an empty entry, padded spaces and ExpandString kind.
            fixture.Registry.WriteValue(fixture.EnvironmentKey, "Path", new RegistryValue("%SystemRoot%\\system32;; C:\\Other ", RegistryValueKind.ExpandString));
            CaptureFailure(() => fixture.Publish(() =>
            {
                fixture.AddPath();
                var current = (string)fixture.Registry.ReadValue(fixture.EnvironmentKey, "Path")!.Value;
                // After AddPath, this rewrite appends an empty entry and C:\Concurrent and
                // switches the kind to String. Rollback therefore faces a value it did not write
                // last.
                fixture.Registry.WriteValue(fixture.EnvironmentKey, "Path", new RegistryValue(current + ";;C:\\Concurrent;", RegistryValueKind.String));
                throw new IOException("Fail after concurrent PATH change.");
            }));
            var restored = fixture.Registry.ReadValue(fixture.EnvironmentKey, "Path");
            // The expected result keeps the concurrent suffix and the String kind. So the added
            // entry must be taken out of the current value rather than the old value being written
            // back.
            Require(restored?.Kind == RegistryValueKind.String && (string)restored.Value == "%SystemRoot%\\system32; C:\\Other ;;C:\\Concurrent;", "Rollback overwrote concurrent PATH entries, whitespace or value kind.");
            // One broadcast is expected for both the user and the machine scope because rollback
            // changed PATH.
            Require(fixture.Broadcasts == 1, "A changed PATH was not broadcast after rollback.");
            report.Add((machine ? "machine" : "user") + " PATH preserves concurrent text and type PASS");
        }
        var present = new Fixture(folder, "path-already-present", false);
        // The installed folder appears quoted, upper-cased and with a trailing backslash. The
        // checks expect this to count as already present, so rollback keeps it and sends no
        // broadcast.
        var prior = "C:\\Other;\"" + present.Installed.ToUpperInvariant() + "\\\"";
        present.Registry.WriteValue(present.EnvironmentKey, "Path", new RegistryValue(prior, RegistryValueKind.String));
        CaptureFailure(() => present.Publish(() =>
        {
            present.AddPath();
            present.Registry.WriteValue(present.EnvironmentKey, "Path", new RegistryValue(prior + ";C:\\Concurrent", RegistryValueKind.String));
            throw new IOException("Fail with existing PATH entry.");
        }));
        Require((string)present.Registry.ReadValue(present.EnvironmentKey, "Path")!.Value == prior + ";C:\\Concurrent" && present.Broadcasts == 0, "Rollback removed a preexisting PATH entry.");
        report.Add("preexisting PATH entry and concurrent changes survive PASS");

        // Three unusual prior PATH values: empty text, text ending in an empty and a blank entry,
        // and binary data. For the binary case AddPath treats the data as empty text and writes an
        // ExpandString value, so rollback must bring back the bytes and the Binary kind.
        foreach (var raw in new[]
        {
            new RegistryValue(string.Empty, RegistryValueKind.String),
            new RegistryValue("%SystemRoot%\\system32;; ", RegistryValueKind.ExpandString),
            new RegistryValue(new byte[] { 1, 7, 9 }, RegistryValueKind.Binary)
        })
        {
            var fixture = new Fixture(folder, "path-exact-" + raw.Kind, false);
            fixture.Registry.WriteValue(fixture.EnvironmentKey, "Path", raw);
            // Dump covers every key, value name, kind and data item, so equality after rollback
            // means the raw value came back with its kind.
            var before = fixture.Registry.Dump();
            CaptureFailure(() => fixture.Publish(() =>
            {
                fixture.AddPath();
                throw new IOException("Fail after PATH.");
            }));
            Require(fixture.Registry.Dump() == before, "PATH did not recover exact prior raw data and kind.");
            report.Add("PATH restores original " + raw.Kind + " data PASS");
        }
    }

    static void RegistryRollbackFailure(string folder, List<string> report)
    {
        var fixture = new Fixture(folder, "registry-rollback-failure", true);
        var original = new IOException("Original registration error.");
        var rollback = new UnauthorizedAccessException("Injected restore failure.");
        var error = CaptureFailure(() => fixture.Publish(() =>
        {
            foreach (var action in fixture.RegistrationStages()) action();
            // The hook is installed only after all stages have run, so only later writes hit it.
            // Restoring Version, which upgrade fixtures hold as a QWord, is then refused during
            // rollback.
            fixture.Registry.BeforeWrite = (path, name) =>
            {
                if (path == "Product" && name == "Version") throw rollback;
            };
            throw original;
        }));
        // Cleared so that no later write in this fixture triggers the injected failure.
        fixture.Registry.BeforeWrite = null;
        // Contains searches aggregate and inner exceptions, so either failure may be nested
        // anywhere inside what Publish throws.
        Require(Contains(error, original) && Contains(error, rollback), "Rollback failure obscured either failure.");
        fixture.CheckImageAndShortcuts();
        // Installed, NoModify and PATH are back to their upgrade values despite the refused
        // Version write, so one failed restore must not stop the others.
        Require(Equals(fixture.Registry.ReadValue("Product", "Installed")?.Value, 31) && Equals(fixture.Registry.ReadValue("Uninstall", "NoModify")?.Value, 7) && (string)fixture.Registry.ReadValue(fixture.EnvironmentKey, "Path")!.Value == Fixture.OriginalPath, "One registry restoration failure prevented the remaining rollback.");
        report.Add("registry rollback failures are observable and remaining recovery continues PASS");
    }

    static void ShortcutRollbackFailure(string folder, List<string> report)
    {
        var fixture = new Fixture(folder, "shortcut-rollback-failure", true);
        var original = new IOException("Original shortcut-stage error.");
        FileStream? locked = null;
        try
        {
            var error = CaptureFailure(() => fixture.Publish(() =>
            {
                foreach (var action in fixture.RegistrationStages()) action();
                // Opening the desktop shortcut with FileShare.None after registration blocks
                // rollback from rewriting it while this stream stays open.
                locked = new FileStream(fixture.DesktopShortcut, FileMode.Open, FileAccess.Read, FileShare.None);
                throw original;
            }));
            // The checks require the original error plus an AggregateException as its
            // InnerException holding at least two cleanup errors.
            Require(Contains(error, original) && error.InnerException is AggregateException cleanup && cleanup.InnerExceptions.Count >= 2, "Shortcut rollback failure was swallowed.");
            // The image, the menu shortcut and the whole registry must still recover even though
            // the desktop shortcut could not.
            Require(File.ReadAllText(fixture.Target) == "old executable" && File.ReadAllText(fixture.MenuShortcut) == "old menu shortcut" && fixture.Registry.Dump() == fixture.RegistryBefore, "A locked shortcut prevented independent recovery.");
        }
        finally { locked?.Dispose(); }
        report.Add("locked shortcut reports incomplete rollback and other resources recover PASS");
    }

    static void SnapshotFailure(string folder, List<string> report)
    {
        var fixture = new Fixture(folder, "snapshot-failure", true);
        bool invoked = false;
        // Holding the menu shortcut open exclusively before Publish makes reading it for the
        // pre-registration snapshot fail.
        using (new FileStream(fixture.MenuShortcut, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            CaptureFailure(() => fixture.Publish(() => { invoked = true; }));
            // The registration action must not run when taking the snapshot failed.
            Require(!invoked, "Registration ran after a snapshot failure.");
        }
        // Checked after the stream is closed: the old executable must be back, and the shortcuts
        // and registry must be unchanged.
        fixture.CheckRollback();
        report.Add("snapshot failure prevents registration and restores the published image PASS");
    }

    static void SuccessfulRegistration(string folder, List<string> report)
    {
        foreach (bool upgrade in new[] { false, true })
        {
            var fixture = new Fixture(folder, upgrade ? "upgrade-success" : "new-success", upgrade);
            // Called directly rather than through CaptureFailure, so any exception during a
            // successful run fails the scenario.
            fixture.Publish(() => { foreach (var action in fixture.RegistrationStages()) action(); });
            // Every new file and value must remain, and the broadcast count must stay zero even
            // though PATH changed.
            Require(File.ReadAllText(fixture.Target) == "new executable" && File.ReadAllText(fixture.MenuShortcut) == "new menu shortcut" && File.ReadAllText(fixture.DesktopShortcut) == "new desktop shortcut" && Equals(fixture.Registry.ReadValue("Product", "Installed")?.Value, 1) && fixture.Registry.ReadValue("Uninstall", "DisplayVersion")?.Value as string == "new DisplayVersion" && ((string)fixture.Registry.ReadValue(fixture.EnvironmentKey, "Path")!.Value).Contains(fixture.Installed) && fixture.Broadcasts == 0, "Successful registration was rolled back or omitted an integration.");
            // File names containing ".previous-" or ".install-" in the installed folder would be
            // staging copies left behind by publication.
            Require(!Directory.EnumerateFiles(fixture.Installed).Any(path => path.Contains(".previous-") || path.Contains(".install-")), "Successful publication retained staging files.");
            report.Add((upgrade ? "upgrade" : "new install") + " success retains all integration PASS");
        }
    }

    static void EmptyEnvironmentRollback(string folder, List<string> report)
    {
        var fixture = new Fixture(folder, "empty-environment", false);
        CaptureFailure(() => fixture.Publish(() =>
        {
            // Creates the environment key with no values and then fails. Dump lists empty keys, so
            // CheckRollback requires the key itself to be removed again.
            fixture.Registry.CreateKey(fixture.EnvironmentKey);
            throw new IOException("PATH value creation failed after opening a new environment key.");
        }));
        fixture.CheckRollback();
        report.Add("failed PATH creation restores missing environment key PASS");
    }

    /// <summary>
    /// Returns the exception thrown by action. If nothing was thrown it throws instead, since every
    /// caller expects a failure.
    /// </summary>
    static Exception CaptureFailure(Action action)
    {
        try { action(); }
        catch (Exception error) { return error; }
        throw new InvalidOperationException("Expected failure did not propagate.");
    }

    static bool Contains(Exception outer, Exception expected)
    {
        // Matches by reference at this level, then recursively through each inner exception of an
        // AggregateException and through the InnerException chain.
        return ReferenceEquals(outer, expected) || (outer is AggregateException aggregate && aggregate.InnerExceptions.Any(error => Contains(error, expected))) || (outer.InnerException is not null && Contains(outer.InnerException, expected));
    }

    /// <summary>
    /// A failed check throws, which ends the run in TryRun's catch with this message in the report.
    /// </summary>
    static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

    /// <summary>
    /// One isolated install scenario in its own subfolder. It holds the file paths, a fresh
    /// FakeRegistry, the state captured at construction and a broadcast counter.
    /// </summary>
    sealed class Fixture
    {
        /// <summary>
        /// Nine Uninstall value names. Upgrade fixtures pre-set only the first eight, so
        /// registration creates NoRepair and rollback must delete it.
        /// </summary>
        static readonly string[] UninstallNames = { "DisplayName", "DisplayVersion", "Publisher", "InstallLocation", "DisplayIcon", "UninstallString", "QuietUninstallString", "NoModify", "NoRepair" };
        /// <summary>
        /// Upgrade fixtures start with this ExpandString PATH, and rollback checks compare against
        /// it.
        /// </summary>
        internal const string OriginalPath = "%SystemRoot%\\system32;; C:\\Existing ";
        internal readonly FakeRegistry Registry = new();

        internal readonly string Installed;
        internal readonly string Source;
        internal readonly string Target;
        internal readonly string Menu;
        internal readonly string MenuShortcut;
        internal readonly string DesktopShortcut;
        internal readonly string EnvironmentKey;
        /// <summary>
        /// JSON dump of the registry taken at the end of the constructor, used as the baseline in
        /// CheckRollback.
        /// </summary>
        internal readonly string RegistryBefore;
        /// <summary>
        /// Incremented by the broadcast callback handed to InstallationIntegration.Register.
        /// </summary>
        internal int Broadcasts;
        readonly bool _upgrade;
        readonly bool _machine;
        /// <summary>
        /// Bytes, attributes and UTC times of both shortcuts, captured for upgrade fixtures and
        /// empty for new installs.
        /// </summary>
        readonly (byte[] Bytes, FileAttributes Attributes, DateTime Created, DateTime Modified)[] _shortcuts;

        internal Fixture(string parent, string name, bool upgrade, bool machine = false)
        {
            var root = Path.Combine(parent, name);
            Installed = Path.Combine(root, "installed");
            Source = Path.Combine(root, "source.exe");
            Target = Path.Combine(Installed, "ZalvoDor.exe");
            Menu = Path.Combine(root, "StartMenu");
            MenuShortcut = Path.Combine(Menu, "ZalvoDor.lnk");
            DesktopShortcut = Path.Combine(root, "Desktop", "ZalvoDor.lnk");
            // Machine fixtures use the machine environment key path and user fixtures the
            // "Environment" key, both in the same fake registry.
            EnvironmentKey = machine ? "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment" : "Environment";
            _upgrade = upgrade;
            _machine = machine;
            Directory.CreateDirectory(Installed);
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopShortcut)!);
            File.WriteAllText(Source, "new executable");
            // A new install starts with no target file, Start Menu folder, shortcuts or registry
            // values, while an upgrade starts with all of them.
            if (upgrade)
            {
                File.WriteAllText(Target, "old executable");
                Directory.CreateDirectory(Menu);
                File.WriteAllText(MenuShortcut, "old menu shortcut");
                File.WriteAllText(DesktopShortcut, "old desktop shortcut");
                foreach (var shortcut in new[] { MenuShortcut, DesktopShortcut })
                {
                    File.SetCreationTimeUtc(shortcut, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc));
                    File.SetLastWriteTimeUtc(shortcut, new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc));
                    // Fixed times and the Hidden attribute give rollback metadata that it must
                    // restore along with the content.
                    File.SetAttributes(shortcut, FileAttributes.Hidden | FileAttributes.Archive);
                }
                Registry.WriteValue("Product", "Installed", new RegistryValue(31, RegistryValueKind.DWord));
                Registry.WriteValue("Product", "InstallPath", new RegistryValue("%LOCALAPPDATA%\\Old", RegistryValueKind.ExpandString));
                Registry.WriteValue("Product", "Version", new RegistryValue(123456789012L, RegistryValueKind.QWord));
                // Take(8) writes every name except NoRepair as a string. The next three lines
                // overwrite Publisher, DisplayIcon and NoModify with Binary, MultiString and DWord
                // values, so restoration must keep each type.
                foreach (var value in UninstallNames.Take(8)) Registry.WriteValue("Uninstall", value, new RegistryValue("old " + value, RegistryValueKind.String));
                Registry.WriteValue("Uninstall", "Publisher", new RegistryValue(new byte[] { 0, 42, 255 }, RegistryValueKind.Binary));
                Registry.WriteValue("Uninstall", "DisplayIcon", new RegistryValue(new[] { "old", "icon" }, RegistryValueKind.MultiString));
                Registry.WriteValue("Uninstall", "NoModify", new RegistryValue(7, RegistryValueKind.DWord));
                // Theme, Settings\Zoom, OtherOwner and OtherVariable are values that the
                // registration stages never write.
                Registry.WriteValue("Product", "Theme", new RegistryValue("Custom", RegistryValueKind.String));
                Registry.WriteValue("Product\\Settings", "Zoom", new RegistryValue(125, RegistryValueKind.DWord));
                Registry.WriteValue("Uninstall", "OtherOwner", new RegistryValue("Keep", RegistryValueKind.String));
                Registry.WriteValue(EnvironmentKey, "Path", new RegistryValue(OriginalPath, RegistryValueKind.ExpandString));
                Registry.WriteValue(EnvironmentKey, "OtherVariable", new RegistryValue("Keep", RegistryValueKind.String));
            }
            RegistryBefore = Registry.Dump();
            // Captured after all setup, so the times and attributes match what
            // CheckImageAndShortcuts later compares.
            _shortcuts = upgrade ? new[] { MenuShortcut, DesktopShortcut }.Select(path => (File.ReadAllBytes(path), File.GetAttributes(path), File.GetCreationTimeUtc(path), File.GetLastWriteTimeUtc(path))).ToArray() : Array.Empty<(byte[], FileAttributes, DateTime, DateTime)>();
        }

        internal List<Action> RegistrationStages()
        {
            // FailureMatrix relies on this order: index 0 creates the menu folder, 1 and 2 write
            // shortcuts, 3 to 5 write Product values, 6 to 14 Uninstall values and 15 AddPath.
            // Some kinds change, for example Version goes from QWord to String.
            var stages = new List<Action> { () => Directory.CreateDirectory(Menu), () => WriteShortcut(MenuShortcut, "new menu shortcut"), () => WriteShortcut(DesktopShortcut, "new desktop shortcut"), () => Registry.WriteValue("Product", "Installed", new RegistryValue(1, RegistryValueKind.DWord)), () => Registry.WriteValue("Product", "InstallPath", new RegistryValue(Target, RegistryValueKind.String)), () => Registry.WriteValue("Product", "Version", new RegistryValue("new version", RegistryValueKind.String)) };
            foreach (var name in UninstallNames) stages.Add(() => Registry.WriteValue("Uninstall", name, new RegistryValue("new " + name, RegistryValueKind.String)));
            stages.Add(AddPath);
            return stages;
        }

        static void WriteShortcut(string path, string content)
        {
            // Upgrade shortcuts are Hidden, and File.WriteAllText cannot overwrite a hidden file
            // on Windows, so the attributes are reset first.
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
            File.WriteAllText(path, content);
        }

        internal void AddPath()
        {
            var current = Registry.ReadValue(EnvironmentKey, "Path");
            var raw = current?.Value as string ?? string.Empty;
            // String and ExpandString kinds are kept. A missing value or one of another kind, such
            // as Binary, is replaced with ExpandString text, and its data counts as empty.
            var kind = current?.Kind is RegistryValueKind.String or RegistryValueKind.ExpandString ? current.Kind : RegistryValueKind.ExpandString;
            var changed = CommandLinePath.WithEntry(raw, Installed);
            // Writing only on change leaves PATH untouched when the entry is already present,
            // which the path-already-present case relies on.
            if (changed != raw) Registry.WriteValue(EnvironmentKey, "Path", new RegistryValue(changed, kind));
        }

        internal void Publish(Action registration)
        {
            // Runs registration inside publication of Source over Target. Register receives the
            // registry, the key names, the machine flag, the install and menu folders, both
            // shortcut paths, the test's action and the broadcast counter.
            InstalledImagePublication.Publish(
                Source,
                Target,
                () => InstallationIntegration.Register(Registry, "Product", "Uninstall", _machine, Installed, Menu, new[] { MenuShortcut, DesktopShortcut }, registration, () => Broadcasts++));
        }

        internal void CheckImageAndShortcuts()
        {
            // An upgrade target must hold the old executable text, and a new install must leave no
            // target file.
            Require(_upgrade ? File.ReadAllText(Target) == "old executable" : !File.Exists(Target), "Installed image did not recover.");
            foreach (var (path, index) in new[] { (MenuShortcut, 0), (DesktopShortcut, 1) })
            {
                if (!_upgrade) Require(!File.Exists(path), "New shortcut survived failed registration.");
                else
                {
                    var expected = _shortcuts[index];
                    // Compares the raw bytes, the attributes and both UTC timestamps against the
                    // snapshot taken at construction.
                    Require(File.ReadAllBytes(path).SequenceEqual(expected.Bytes) && File.GetAttributes(path) == expected.Attributes && File.GetCreationTimeUtc(path) == expected.Created && File.GetLastWriteTimeUtc(path) == expected.Modified, "Shortcut content, attributes or timestamps did not recover: " + path);
                }
            }
        }

        internal void CheckRollback()
        {
            CheckImageAndShortcuts();
            // The menu folder existed only for upgrades, so after rollback it must exist in
            // exactly those cases.
            Require(Directory.Exists(Menu) == _upgrade, "Start Menu directory existence did not recover.");
            Require(Registry.Dump() == RegistryBefore, "Registry values, types or key existence did not recover.");
        }
    }

    sealed class FakeRegistry : IRegistry
    {
        /// <summary>
        /// Called with the key path and value name before every write, so a test can throw from
        /// chosen writes.
        /// </summary>
        internal Action<string, string>? BeforeWrite;
        /// <summary>
        /// Key paths and value names compare case-insensitively. A key exists once it has an entry,
        /// even with no values.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, RegistryValue>> _keys = new(StringComparer.OrdinalIgnoreCase);
        internal void CreateKey(string path)
        {
            if (!_keys.ContainsKey(path)) _keys[path] = new Dictionary<string, RegistryValue>(StringComparer.OrdinalIgnoreCase);
        }
        public bool KeyExists(string path) => _keys.ContainsKey(path);
        public RegistryValue? ReadValue(string path, string name) => _keys.TryGetValue(path, out var values) && values.TryGetValue(name, out var value) ? value : null;
        public void WriteValue(string path, string name, RegistryValue value)
        {
            BeforeWrite?.Invoke(path, name);
            CreateKey(path);
            _keys[path][name] = value;
        }
        public void DeleteValue(string path, string name)
        {
            if (_keys.TryGetValue(path, out var values)) values.Remove(name);
        }
        public void DeleteKeyIfEmpty(string path)
        {
            // Removes the key only when it has no values and no other key path starts with it plus
            // a backslash, so a parent with subkeys stays.
            if (_keys.TryGetValue(path, out var values) && values.Count == 0 && !_keys.Keys.Any(key => key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))) _keys.Remove(path);
        }
        /// <summary>
        /// Sorting keys and value names gives a stable string, so equal dumps mean the keys, value
        /// names, kinds and data all match. Empty keys appear in the dump as well.
        /// </summary>
        internal string Dump() => JsonSerializer.Serialize(_keys.OrderBy(key => key.Key).Select(key => new { key.Key, Values = key.Value.OrderBy(value => value.Key).Select(value => new { value.Key, value.Value.Kind, value.Value.Value }) }));
    }
}
