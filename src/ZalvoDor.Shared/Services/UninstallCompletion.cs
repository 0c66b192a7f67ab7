/*
 * Builds the uninstall command line and carries out removal from a verified copy of the installed
 * image. StartInfo produces a hidden Windows PowerShell script with these steps: wait for a given
 * earlier process, check the installed image and its path, and for machine scope check the
 * directory ACL and Authenticode signature. It then asks for confirmation, copies the image into a
 * GUID-named staging folder, checks the copy by SHA-256, and runs the copy with
 * /complete-uninstall. Complete runs inside that copy. It checks scope and location, takes the
 * operation owner and a directory pin, compares hashes again, and calls RemoveOwned. RemoveOwned
 * removes registration under RemovalTransaction, which can roll back through Registration.Restore.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TorriTor.Deployment;
using Microsoft.Win32;

namespace ZalvoDor.Services;

/// <summary>
/// Completes deferred uninstall from a pinned process-owned helper. Registration is restored on failure.
/// </summary>
internal static class UninstallCompletion
{
    /// <summary>
    /// Product key path, relative to HKLM for machine scope or HKCU for user scope, as Registration
    /// chooses the hive.
    /// </summary>
    const string ProductKey = @"Software\ZalvoDor";
    const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalvoDor";

    /// <summary>
    /// Machine scope resolves under Program Files and user scope under
    /// LocalApplicationData\Programs. The image path, the staging location check in Complete and
    /// Registration's directory all derive from this value.
    /// </summary>
    internal static string InstallDirectory(bool machine) =>
        machine ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZalvoDor")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "ZalvoDor");

    /// <summary>
    /// PowerShell fragment spliced into the machine script after $acl and $creatorOwner are set. It
    /// throws when the directory owner or the current token's owner is outside the listed SIDs, or
    /// when an allow rule grants write-type rights to an unlisted identity.
    /// </summary>
    internal static string MachineDirectoryPolicy =>
        "$trusted=@('S-1-5-18','S-1-5-32-544','S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464');" +
        "if($acl.GetOwner([Security.Principal.SecurityIdentifier]).Value -notin $trusted)" +
        "{throw 'The machine installation has an untrusted owner.'};" +
        "if($creatorOwner -notin $trusted){throw 'The machine staging creator has an untrusted owner.'};" +
        // Write-enabling rules of untrusted identities are rejected; only inherit-only CREATOR OWNER
        // rules are exempt, because they do not grant writes on the installation directory itself.
        "$writes=[Security.AccessControl.FileSystemRights]'Write,Delete,DeleteSubdirectoriesAndFiles,ChangePermissions,TakeOwnership';" +
        "$genericWrites=0x50000000;foreach($rule in $acl.GetAccessRules($true,$true,[Security.Principal.SecurityIdentifier])){" +
        "if($rule.AccessControlType -eq 'Allow' -and (($rule.FileSystemRights -band $writes) -or ([long]$rule.FileSystemRights -band $genericWrites)) " +
        "-and $rule.IdentityReference.Value -notin $trusted -and -not ($rule.IdentityReference.Value -eq 'S-1-3-0' " +
        "-and ($rule.PropagationFlags -band [Security.AccessControl.PropagationFlags]::InheritOnly))){throw 'The machine installation permits untrusted writes.'}};";

    /// <summary>
    /// parentId and parentTicks select one earlier process. The script waits only when both the id
    /// and the UTC start ticks match, so a reused id with another start time is not waited on.
    /// </summary>
    internal static ProcessStartInfo StartInfo(bool machine, bool silent, int parentId = 0, long parentTicks = 0)
    {
        // The whole script sits in one try, so the trailing catch turns every thrown failure into
        // an exit code.
        string script = "$ErrorActionPreference='Stop';try{\n";
        // Data embeds the path as base64 UTF-16 decoded at run time, so quotes or other special
        // characters in the path cannot break the script's quoting.
        script += $"$root={Data(InstallDirectory(machine))};$image=[IO.Path]::Combine($root,'ZalvoDor.exe');\n";
        // If the matched process is still running after 60000 ms, the script exits 1618 before
        // touching anything. A missing process (ArgumentException) or a different start time lets
        // the script continue.
        if (parentId != 0)
            script += $"$owner=$null;try{{$owner=[Diagnostics.Process]::GetProcessById({parentId})}}" +
                      "catch [ArgumentException]{};if($null -ne $owner -and $owner.StartTime.ToUniversalTime().Ticks -eq " +
                      parentTicks +
                      " -and -not $owner.WaitForExit(60000)){exit 1618};\n";
        // The loop walks from $root up through GetDirectoryName, which returns null past the drive
        // root, and rejects any existing ancestor that is a reparse point.
        script += "if(-not [IO.File]::Exists($image)){throw 'The installed image is missing. Retain the uninstall registration for repair.'};\n" +
                  "for($item=$root;$null -ne $item;$item=[IO.Path]::GetDirectoryName($item))" +
                  "{if([IO.Directory]::Exists($item) -and ([IO.File]::GetAttributes($item) -band " +
                  "[IO.FileAttributes]::ReparsePoint)){throw 'Uninstall cannot traverse a linked installation path.'}};\n";
        // Machine checks run before the staging copy exists. The image must pass the ACL policy,
        // have an Authenticode status of Valid, and have a signer simple name containing the
        // expected publisher name.
        if (machine)
            script += "$acl=[IO.Directory]::GetAccessControl($root);$creator=[Security.Principal.WindowsIdentity]::GetCurrent();" +
                      "try{$creatorOwner=$creator.Owner.Value}finally{$creator.Dispose()};" + MachineDirectoryPolicy +
                      "$signature=Get-AuthenticodeSignature -LiteralPath $image;" +
                      $"if($signature.Status -ne 'Valid' -or $signature.SignerCertificate.GetNameInfo([Security.Cryptography.X509Certificates.X509NameType]::SimpleName,$false) -notlike ('*'+{Data("Jordan Avery")}+'*'))" +
                      "{throw 'The installed uninstall helper does not match its trusted publisher.'};\n";
        if (!silent && !machine)
            // The user-context prompt completes before the helper copy is prepared.
            script += "$confirm=[Diagnostics.Process]::Start($image,'/confirm-uninstall');" +
                      "if($null -eq $confirm){throw 'The uninstall confirmation did not start.'};" +
                      "$confirm.WaitForExit();$answer=$confirm.ExitCode;$confirm.Dispose();" +
                      "if($answer -ne 0){exit $answer};\n";
        // The source stays open with FileShare.Read while it is hashed, rewound to Position 0,
        // copied with CreateNew and re-hashed, so writers are blocked throughout. A failed helper
        // keeps its staging copy. On success the root is deleted only when empty. In the catch,
        // HResult 0x80070020 gives 0x0020 = 32, which exits 1618; UnauthorizedAccessException
        // exits 5; anything else exits 1.
        script += "$stage=[IO.Path]::Combine($root,'.uninstall-'+[Guid]::NewGuid().ToString('N'));" +
                  "[IO.Directory]::CreateDirectory($stage)|Out-Null;$helper=[IO.Path]::Combine($stage,'ZalvoDor.exe');\n" +
                  "$input=[IO.File]::Open($image,[IO.FileMode]::Open,[IO.FileAccess]::Read,[IO.FileShare]::Read);try{$hash=[Security.Cryptography.SHA256]::Create();try{$expected=[BitConverter]::ToString($hash.ComputeHash($input));$input.Position=0}finally{$hash.Dispose()};" +
                  "$output=[IO.File]::Open($helper,[IO.FileMode]::CreateNew,[IO.FileAccess]::Write,[IO.FileShare]::None);try{$input.CopyTo($output);$output.Flush($true)}finally{$output.Dispose()};" +
                  "$copy=[IO.File]::OpenRead($helper);$hash=[Security.Cryptography.SHA256]::Create();try{if([BitConverter]::ToString($hash.ComputeHash($copy)) -ne $expected){throw 'The uninstall helper copy failed verification.'}}finally{$hash.Dispose();$copy.Dispose()}}finally{$input.Dispose()};\n" +
                  $"$start=New-Object Diagnostics.ProcessStartInfo;$start.FileName=$helper;$start.Arguments='/complete-uninstall {(machine ? "machine" : "user")}';" +
                  "$start.UseShellExecute=$false;$start.CreateNoWindow=$true;$start.WorkingDirectory=$stage;$child=[Diagnostics.Process]::Start($start);if($null -eq $child){throw 'The uninstall helper did not start.'};$child.WaitForExit();$code=$child.ExitCode;$child.Dispose();" +
                  "if($code -ne 0){[Console]::Error.WriteLine('Uninstall failed. Recovery helper retained at: '+$helper);exit $code};\n" +
                  "[IO.File]::Delete($helper);[IO.Directory]::Delete($stage,$false);if([IO.File]::Exists($image)){throw 'The installed image remains.'};" +
                  "if([IO.Directory]::Exists($root)){if([IO.Directory]::GetFileSystemEntries($root).Length -eq 0){[IO.Directory]::Delete($root,$false)}else{[Console]::Error.WriteLine('Unrelated contents were preserved in: '+$root)}};exit 0\n" +
                  "}catch{$failure=$_.Exception.GetBaseException();[Console]::Error.WriteLine($failure.Message);" +
                  "if($failure -is [UnauthorizedAccessException]){exit 5};$code=$failure.HResult -band 65535;" +
                  "if($code -in @(32,33)){exit 1618};exit 1}";
        // PowerShell is addressed by full path under the System folder rather than found by name
        // lookup.
        string executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe");
        // For user scope these arguments are final; for machine scope they become the inner
        // arguments nested in the outer script below.
        string arguments = ImmutablePowerShell.Arguments(script);
        // The inner arguments are placed inside single quotes as the elevated process's Arguments,
        // and the outer process returns the elevated exit code unchanged. A Win32Exception from
        // Start keeps its native code 1223 or 5 as the exit code; other failures exit 1.
        if (machine)
        {
            // Hand the confirmation and the elevated relaunch to one PowerShell that also waits for
            // its modal listing. /complete-uninstall still validates the scope and refuses non-administrators.
            arguments = ImmutablePowerShell.Arguments(
                @"$ErrorActionPreference='Stop';try{" +
                (silent ? ""
                    : "$image=[IO.Path]::Combine(" + Data(InstallDirectory(machine)) +
                      ",'ZalvoDor.exe');$confirm=[Diagnostics.Process]::Start($image,'/confirm-uninstall');if($null -eq $confirm){throw 'The uninstall confirmation did not start.'};$confirm.WaitForExit();$answer=$confirm.ExitCode;$confirm.Dispose();if($answer -ne 0){exit $answer};") +
                $"$s=New-Object Diagnostics.ProcessStartInfo;$s.FileName={Data(executable)};$s.Arguments='" +
                arguments + "';$s.UseShellExecute=$true;$s.Verb='runas';$s.WindowStyle=[Diagnostics.ProcessWindowStyle]::Hidden;" +
                "$p=[Diagnostics.Process]::Start($s);if($null -eq $p){exit 1};$p.WaitForExit();$code=$p.ExitCode;$p.Dispose();exit $code}" +
                "catch{$e=$_.Exception.GetBaseException();[Console]::Error.WriteLine($e.Message);if($e -is [ComponentModel.Win32Exception]){if($e.NativeErrorCode -eq 1223)" +
                "{exit 1223};if($e.NativeErrorCode -eq 5){exit 5}};exit 1}");
        }
        // Both scopes launch a hidden window without shell execute, from the System folder rather
        // than the caller's working directory.
        ProcessStartInfo helper = new(executable, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System)
        };
        // Reject an overlong command explicitly instead of letting Windows truncate or reject
        // the uninstall command.
        if (helper.Arguments.Length > 30000)
        {
            // Thrown while building the command, so Command fails instead of returning a string
            // Windows would cut short or refuse.
            throw new IOException("The uninstall helper command exceeds the Windows command limit.");
        }
        return helper;
    }

    /// <summary>The immutable UninstallString and either native completion or the silent bridge.</summary>
    internal static string Command(bool machine, bool silent)
    {
        // Default parentId 0 leaves the wait-for-owner block out of the registered command.
        ProcessStartInfo helper = StartInfo(machine, silent);
        // The executable path is quoted because the System folder path may contain spaces.
        return "\"" + helper.FileName + "\" " + helper.Arguments;
    }

    /// <summary>
    /// Entry point for /complete-uninstall. It returns 0 on success, and otherwise the
    /// InstallerExitCodes mapping of whatever exception occurred; it does not throw.
    /// </summary>
    internal static int Complete(string scope)
    {
        try
        {
            // The scope test is ordinal and case-sensitive, so "Machine" fails with
            // ArgumentException.
            bool machine = scope == "machine";
            if (!machine && scope != "user") throw new ArgumentException("Invalid uninstall scope.");
            if (machine && !InstallerExitCodes.IsElevated())
                throw new UnauthorizedAccessException("Machine uninstall requires administrator access.");
            string expected = InstallDirectory(machine);
            string self = Process.GetCurrentProcess().MainModule!.FileName;
            string? directory = Path.GetDirectoryName(self);
            // Example: self is <root>\.uninstall-<guid>\ZalvoDor.exe. helperName[11..] drops the
            // 11 characters of ".uninstall-", and the remainder must parse as a 32-hex-digit "N"
            // GUID.
            string helperName = Path.GetFileName(directory)!;
            // Only the generated sibling helper may retain its image open during deletion.
            if (!string.Equals(Path.GetDirectoryName(directory), expected,
                    StringComparison.OrdinalIgnoreCase) ||
                !helperName.StartsWith(".uninstall-", StringComparison.Ordinal) ||
                !Guid.TryParseExact(helperName[11..], "N", out _) ||
                !string.Equals(Path.GetFileName(self), "ZalvoDor.exe",
                    StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException(
                    "The completion helper must run from its owned installation staging directory.");
            // One directory operation owner is held until the registration and early cleanup complete.
            using IDisposable owner = InstallerExitCodes.Acquire("ZalvoDor");
            using IDisposable pin = InstallationFiles.PinDirectory(directory!, false);
            // The hashes are compared only after the owner and pin are held, so a change to the
            // installed image between staging and removal stops the run before anything is
            // deleted.
            using (FileStream installed = new(Path.Combine(expected, "ZalvoDor.exe"),
                       FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream copied = new(self, FileMode.Open,
                       FileAccess.Read, FileShare.Read))
            using (SHA256 hash = SHA256.Create())
            {
                if (!hash.ComputeHash(installed).SequenceEqual(hash.ComputeHash(copied)))
                    throw new InvalidDataException(
                        "The installed image changed after preparation. Nothing was removed.");
            }
            // owner and pin are using declarations, so they stay held through RemoveOwned and are
            // released when the try block exits.
            RemoveOwned(machine);
            return 0;
        }
        catch (Exception exception)
        {
            // The full exception text goes to stderr; the PowerShell wrapper sees only the
            // returned code.
            Console.Error.WriteLine(exception);
            return InstallerExitCodes.FromException(exception);
        }
    }

    /// <summary>
    /// Called with the helper's scope; throws on the first obstacle, and registration is rolled
    /// back inside the transaction.
    /// </summary>
    internal static void RemoveOwned(bool machine)
    {
        string directory = InstallDirectory(machine);
        string image = Path.Combine(directory, "ZalvoDor.exe");
        // Only a live process running the installed image vetoes removal.
        foreach (Process process in Process.GetProcessesByName("ZalvoDor"))
            using (process)
                if (RunsImage(() => process.MainModule?.FileName, image))
                    throw new System.ComponentModel.Win32Exception(InstallerExitCodes.Busy);
        // Registration captures values and shortcut bytes in its constructor, before
        // RemovalTransaction invokes Remove, so Restore has the state from before removal.
        using var metadata = new Registration(machine);
        // A failed removal restores the captured registration and shortcuts.
        RemovalTransaction.Run(directory, metadata.Remove, () => metadata.Restore(), CommandLinePath.BroadcastEnvironmentChange);
        // The product's Start menu folder is handled only after the transaction returns without
        // throwing.
        InstallationFiles.RemoveEmpty(Path.Combine(Environment.GetFolderPath(machine
            ? Environment.SpecialFolder.CommonPrograms
            : Environment.SpecialFolder.Programs), "ZalvoDor"));
    }

    /// <summary>An inaccessible native main module is inconclusive; same-name other-path processes are not owned.</summary>
    internal static bool RunsImage(Func<string?> mainModule, string image)
    {
        // Matching ignores case. A null module name never matches, and unreadable modules return
        // false, so such processes do not block removal.
        try { return string.Equals(mainModule(), image, StringComparison.OrdinalIgnoreCase); }
        catch (InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>
    /// Text is encoded as UTF-16LE base64, and the embedded expression decodes it back with
    /// Unicode.GetString.
    /// </summary>
    private static string Data(string value) =>
        "[Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" +
        Convert.ToBase64String(Encoding.Unicode.GetBytes(value)) + "'))";

    /// <summary>
    /// Only these named values are captured and removed; other values under the product key are
    /// left in place.
    /// </summary>
    static readonly string[] ProductValues = ["Installed", "InstallPath", "Version"];
    /// <summary>
    /// Values under the uninstall key that are captured, deleted by Remove and written back by
    /// Restore.
    /// </summary>
    static readonly string[] UninstallValues =
    [
        "DisplayName", "DisplayVersion", "Publisher", "InstallLocation", "DisplayIcon",
        "UninstallString", "QuietUninstallString", "NoModify", "NoRepair"
    ];

    /// <summary>
    /// Holds writable registry keys and shortcut directory pins from construction until Dispose;
    /// Remove and Restore depend on the snapshot taken in the constructor.
    /// </summary>
    sealed class Registration : IDisposable
    {
        /// <summary>
        /// Null when the key does not exist; its Values then captures nothing.
        /// </summary>
        readonly RegistryKey? _product;
        readonly RegistryKey? _uninstall;
        /// <summary>
        /// The environment key is required; the constructor throws IOException when it cannot be
        /// opened.
        /// </summary>
        readonly RegistryKey _environment;
        readonly Values _productValues;
        readonly Values _uninstallValues;
        readonly Values _path;
        readonly string _directory;
        /// <summary>
        /// Holds only shortcuts that existed at construction; Restore recreates from these bytes.
        /// </summary>
        readonly List<(string Path, byte[] Bytes)> _shortcuts = [];
        readonly List<IDisposable> _pins = [];

        internal Registration(bool machine)
        {
            _directory = InstallDirectory(machine);
            RegistryKey hive = machine ? Registry.LocalMachine : Registry.CurrentUser;
            // Opened writable, since Remove and Restore both delete and set values through these
            // handles.
            _product = hive.OpenSubKey(ProductKey, true);
            _uninstall = hive.OpenSubKey(UninstallKey, true);
            _environment = hive.OpenSubKey(machine
                ? @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment" : "Environment", true)
                ?? throw new IOException("The environment registration is unavailable.");
            _productValues = new Values(_product, ProductValues);
            _uninstallValues = new Values(_uninstall, UninstallValues);
            _path = new Values(_environment, ["Path"]);
            string start = Environment.GetFolderPath(machine
                ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs);
            // The Start menu shortcut is captured for both scopes; the desktop shortcut only for
            // user scope.
            CaptureShortcut(Path.Combine(start, "ZalvoDor", "ZalvoDor.lnk"));
            if (!machine)
                CaptureShortcut(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory), "ZalvoDor.lnk"));
        }

        /// <summary>Pins the shortcut's directory and captures the shortcut's exact bytes.</summary>
        void CaptureShortcut(string path)
        {
            // The directory is pinned even when the shortcut is absent, and the pin lives until
            // Dispose.
            _pins.Add(InstallationFiles.PinDirectory(Path.GetDirectoryName(path)!, false));
            if (!File.Exists(path)) return;
            // A reparse-point shortcut throws rather than having its target's bytes read and
            // captured.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Uninstall cannot read a linked shortcut: " + path);
            _shortcuts.Add((path, File.ReadAllBytes(path)));
        }

        /// <summary>Removes the environment value before shortcuts and metadata.</summary>
        internal void Remove()
        {
            // Only the Path value is edited here; its earlier contents were captured in _path so
            // Restore can write them back.
            CommandLinePath.RemoveFrom(_environment, _directory);
            foreach (var shortcut in _shortcuts) InstallationFiles.RemoveShortcut(shortcut.Path);
            // DeleteValue is called with throwOnMissingValue false, so values already absent are
            // not errors.
            _productValues.Remove();
            _uninstallValues.Remove();
        }

        /// <summary>
        /// Restores the captured registry values and removed shortcuts, reporting every failure together.
        /// </summary>
        internal void Restore()
        {
            // Every restore step is attempted even after a failure, and the failures are
            // collected.
            var failures = new List<Exception>();
            // _path is restored with the others because RemoveFrom changed it, even though Remove
            // never calls _path.Remove.
            foreach (Values value in new[] { _productValues, _uninstallValues, _path })
                try { value.Restore(); }
                catch (Exception exception) { failures.Add(exception); }
            // A shortcut present again is not overwritten; differing content is reported as a failure.
            foreach (var shortcut in _shortcuts)
                try
                {
                    if (File.Exists(shortcut.Path))
                    {
                        // A shortcut with identical bytes counts as restored; differing bytes are
                        // kept and reported.
                        if (!File.ReadAllBytes(shortcut.Path).SequenceEqual(shortcut.Bytes))
                            throw new IOException("A replacement shortcut was preserved: " + shortcut.Path);
                    }
                    else
                    {
                        using FileStream stream = new(shortcut.Path, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None);
                        // CreateNew makes the write fail instead of overwriting when the file
                        // reappears between the existence check and the open.
                        stream.Write(shortcut.Bytes, 0, shortcut.Bytes.Length);
                        // Flush(true) pushes the bytes to disk before the restore is counted as
                        // done.
                        stream.Flush(true);
                    }
                }
                catch (Exception exception) { failures.Add(exception); }
            // All collected failures are thrown at once as one AggregateException.
            if (failures.Count > 0) throw new AggregateException(failures);
        }

        public void Dispose()
        {
            // Pins are released first, then the registry keys; the nullable keys are skipped when
            // they were absent.
            foreach (IDisposable pin in _pins) pin.Dispose();
            _environment.Dispose(); _uninstall?.Dispose(); _product?.Dispose();
        }
    }

    /// <summary>
    /// Snapshot of selected registry values with their kinds, used to delete them and later put
    /// back exactly what was there.
    /// </summary>
    sealed class Values
    {
        readonly RegistryKey _key;
        readonly Dictionary<string, (object? Value, RegistryValueKind Kind)> _values = [];

        internal Values(RegistryKey? key, string[] names)
        {
            // With a null key, _values stays empty, so Remove and Restore never touch _key.
            _key = key!;
            if (key == null) return;
            foreach (string name in names)
            {
                // DoNotExpandEnvironmentNames keeps ExpandString data such as %SystemRoot% raw, so
                // it is restored unexpanded with its original kind.
                object? value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A value absent at capture is stored as null with kind None; GetValueKind is
                // called only for values that exist.
                _values.Add(name, (value, value == null ? RegistryValueKind.None : key.GetValueKind(name)));
            }
        }

        /// <summary>
        /// Deletes every captured name, whether or not it had a value at capture time.
        /// </summary>
        internal void Remove() { foreach (string name in _values.Keys) _key.DeleteValue(name, false); }

        internal void Restore()
        {
            foreach (var entry in _values)
            {
                // A name absent at capture is deleted again, so a value created after capture does
                // not survive a restore.
                if (entry.Value.Value == null) _key.DeleteValue(entry.Key, false);
                else _key.SetValue(entry.Key, entry.Value.Value, entry.Value.Kind);
            }
        }
    }
}
