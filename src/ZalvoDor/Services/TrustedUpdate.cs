/*
 * Replaces the machine-wide ZalvoDor.exe with a downloaded update by running the installed program
 * a second time with elevation. Start runs in the current application: it writes a recovery note
 * and relaunches its own executable with runas and seven arguments. Apply runs in that elevated
 * process. It re-validates the arguments, rehashes the download, stages a checked copy under a
 * GUID name in the installation directory, then launches the script built by Publication and
 * returns without waiting. The script waits for both earlier processes to exit, takes a global
 * mutex and confirms the installed image still has the hash Apply read before running the
 * publication body.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using TorriTor.Deployment;

namespace ZalvoDor.Services;

/// <summary>
/// Admin helper that immutably installs one update's exact verified bytes.
/// </summary>
internal static class TrustedUpdate
{
    internal const string HelperArgument = "/apply-verified-update";
    internal static string MachineDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZalvoDor");

    internal static void Start(string download, string version, UpdateService.Platform platform)
    {
        // Automatic updates run only from the ProgramFiles ZalvoDor.exe, compared
        // case-insensitively. Any other copy gets an exception that names the kept download.
        string current = Process.GetCurrentProcess().MainModule!.FileName;
        string directory = MachineDirectory;
        string target = Path.Combine(directory, "ZalvoDor.exe");
        if (!string.Equals(current, target, StringComparison.OrdinalIgnoreCase))
            throw new SecurityException("Automatic elevated updates require the protected machine installation. Download retained at: " + download + ". Manual download: " + UpdateService.ReleasesUrl);
        using var pin = InstallationFiles.PinDirectory(directory, writable: true);
        ValidateMachineOwner(directory);
        if (!CodeSignature.GetSignerInfo().Succeeded)
            throw new SecurityException("The installed update helper has no valid signature.");
        string expected = UpdateImagePublication.VerifiedHash(download);
        string normalizedVersion = NormalizeVersion(version);
        // Format "N" gives 32 hex digits without hyphens. The same text goes to the helper as its
        // last argument, so both sides derive one staging path.
        string staging = Guid.NewGuid().ToString("N");
        string stagingPath = Path.Combine(directory, ".update-" + staging + ".exe");
        // Written before elevation, so an interrupted run leaves the download and staging
        // locations on record. It is deleted only after the helper exits with 0.
        File.WriteAllText(download + ".recovery.txt",
            "Automatic update completion has not been confirmed." + Environment.NewLine +
            "Download: " + download + Environment.NewLine +
            "Protected staging (not yet verified): " + stagingPath + Environment.NewLine +
            "Protected report: " + stagingPath + ".recovery.txt" + Environment.NewLine +
            "Manual download: " + UpdateService.ReleasesUrl);
        using var parent = Process.GetCurrentProcess();
        // Holding the running executable open with FileShare.Read keeps any other handle from
        // opening it for writing until Start returns.
        using var currentFile = new FileStream(
            current, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Arguments are split on spaces, so the path travels as Base64 of its UTF-16 bytes, which
        // has no spaces. The id plus UTC start ticks let later checks tell this process from one
        // that reuses the id.
        var initial = new ProcessStartInfo(current,
            HelperArgument + " " + Convert.ToBase64String(Encoding.Unicode.GetBytes(Path.GetFullPath(download))) + " "
            + expected + " " + normalizedVersion + " " + parent.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " " + parent.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " " + staging) {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System)
        };
        using var child = platform.Start(initial) ?? throw new IOException("The trusted update helper did not start.");
        child.WaitForExit();
        if (child.ExitCode != 0)
            throw new System.ComponentModel.Win32Exception(child.ExitCode);
        // Exit code 0 means staging succeeded and the publication script was started, not that the
        // new image is already in place.
        UpdateService.DiscardDownload(download);
        UpdateService.DiscardDownload(download + ".recovery.txt");
    }

    internal static int Apply(string[] args)
    {
        try
        {
            ValidateRequest(args);
            if (!InstallerExitCodes.IsElevated())
                throw new SecurityException("The machine update operation requires a complete elevated request.");
            string directory = MachineDirectory;
            string target = Path.Combine(directory, "ZalvoDor.exe");
            using var current = Process.GetCurrentProcess();
            if (!string.Equals(current.MainModule!.FileName, target, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("The update helper is not the protected installed application.");
            using var lease = InstallerExitCodes.Acquire("ZalvoDor");
            using var directoryPin = InstallationFiles.PinDirectory(directory, writable: true);
            using var identity = WindowsIdentity.GetCurrent();
            // The owner SID of the elevated token must also be on the accepted list, along with
            // the directory's owner and ACL.
            ValidateMachineOwner(directory, identity.Owner
                ?? throw new SecurityException("The machine staging creator owner is unavailable."));
            string download = ReleaseIdentity.RequireLocalFile(
                Encoding.Unicode.GetString(Convert.FromBase64String(args[1])));
            string expected = args[2];
            string version = NormalizeVersion(args[3]);
            string signer = string.Empty;
            if (!Guid.TryParseExact(args[6], "N", out _))
                throw new SecurityException("The update staging identity is invalid.");
            int parentId = int.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture);
            long parentTicks = long.Parse(args[5], System.Globalization.CultureInfo.InvariantCulture);
            // The parent must still exist with the same UTC start ticks and the installed path, so
            // a reused id fails. An exited parent makes GetProcessById throw.
            using var parent = Process.GetProcessById(parentId);
            if (parent.StartTime.ToUniversalTime().Ticks != parentTicks
                || !string.Equals(parent.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("The update owner does not match the installed application.");
            using var downloadPin = InstallationFiles.PinDirectory(Path.GetDirectoryName(download), writable: true);
            // The download stays open with only read sharing from this hash check through staging,
            // so its bytes cannot be rewritten in between.
            using var input = new FileStream(download, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sha = SHA256.Create();
            if (!Hex(sha.ComputeHash(input)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("The update changed after download verification.");
            string staged = Path.Combine(directory, ".update-" + args[6] + ".exe");
            // The callback runs on the download and then on the staged copy. The first call
            // records the signer and registers the download; the second must report the same
            // signer, compared case-insensitively.
            Stage(download, staged, expected, image => {
                string actualSigner = ReleaseIdentity.Verify(image, version, requireTrustedSignature: true);
                if (signer.Length != 0 && !string.Equals(signer, actualSigner, StringComparison.OrdinalIgnoreCase))
                    throw new SecurityException("The staged update is not the verified download.");
                signer = actualSigner;
                if (image == download) UpdateImagePublication.RememberVerified(download, expected, signer);
            });
            string originalHash;
            // This hash of the currently installed image goes into the script, which stops if the
            // target has changed by the time it runs.
            using (var original = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                originalHash = Hex(sha.ComputeHash(original));
            UpdateImagePublication.RememberVerified(staged, expected, signer);
            // Passing this process's own id and start ticks makes the script wait for Apply's
            // process as well. Apply returns 0 right after the start.
            using var child = Process.Start(Publication(staged, target, version, originalHash,
                    parentId, parentTicks, current.Id, current.StartTime.ToUniversalTime().Ticks))
                ?? throw new IOException("The immutable publication helper did not start.");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return InstallerExitCodes.FromException(error);
        }
    }

    internal static void Stage(string download, string staged, string expected,
        Action<string> verifyIdentity)
    {
        verifyIdentity(download);
        // This check sits outside the try, so an item already at the staging path is never deleted
        // by the cleanup below.
        if (File.Exists(staged) || Directory.Exists(staged))
            throw new IOException("The update staging path is already occupied.");
        try
        {
            ExecutableDeployment.Install(download, staged);
            // The copy is rehashed after installation. A mismatch throws, and the catch deletes
            // the staged file.
            using (var input = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
                if (!Hex(sha.ComputeHash(input)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new SecurityException("The protected update staging failed SHA-256 verification.");
            verifyIdentity(staged);
        }
        catch
        {
            // Deletion is best effort, so its own failure never hides the original exception,
            // which is rethrown.
            try { File.Delete(staged); } catch { }
            throw;
        }
    }

    internal static ProcessStartInfo Publication(
        string staged, string target, string version, string originalHash,
        int parentId, long parentTicks, int helperId, long helperTicks)
    {
        string body = UpdateImagePublication.Script(staged, target, elevated: true,
            UpdateService.ReleasesUrl, "ZalvoDor", version, hive: "HKLM");
        string report = staged + ".recovery.txt";
        // After both waits, the mutex is tried without blocking. An abandoned mutex counts as
        // owned, and one held elsewhere exits with 1618. The target's hash is rendered as
        // uppercase hex without dashes, and PowerShell's -ne ignores case, so it matches Hex
        // output. Errors go to standard error and the report beside the staged file, then exit 1.
        // The finally block releases the mutex only if it was owned.
        string script = "$ErrorActionPreference='Stop';$lease=$null;$owned=$false;try{"
            + Wait(parentId, parentTicks) + Wait(helperId, helperTicks)
            + "$lease=New-Object Threading.Mutex($false,'Global\\EvriFen-Install-ZalvoDor');"
            + "try{$owned=$lease.WaitOne(0)}catch [Threading.AbandonedMutexException]{$owned=$true};"
            + "if(-not $owned){exit 1618};"
            + "$original=[IO.File]::OpenRead(" + Data(target) + ");$hash=[Security.Cryptography.SHA256]::Create();"
            + "try{if([BitConverter]::ToString($hash.ComputeHash($original)).Replace('-','') -ne " + Data(originalHash)
            + "){throw 'The installed image changed before update publication.'}}finally{$hash.Dispose();$original.Dispose()};\n"
            + body + "\n}catch{$message=$_.Exception.ToString();[Console]::Error.WriteLine($message);try{[IO.File]::AppendAllText("
            + Data(report) + ",[Environment]::NewLine+$message)}catch{};exit 1}finally{if($null -ne $lease){"
            + "if($owned){$lease.ReleaseMutex()};$lease.Dispose()}}";
        // PowerShell is started by its absolute System32 path without the shell, so it inherits
        // this elevated process's rights and shows no window.
        return new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell\\v1.0\\powershell.exe"), ImmutablePowerShell.Arguments(script)) {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System)
        };
    }

    /// <summary>
    /// Emits a fragment that waits up to 60 seconds, but only for a process whose id and start
    /// ticks both match. A missing process (ArgumentException) or a reused id skips the wait, and a
    /// timeout exits with 1618.
    /// </summary>
    internal static string Wait(int id, long ticks) =>
        "$p=$null;try{$p=[Diagnostics.Process]::GetProcessById(" + id.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + ")}catch [ArgumentException]{};if($null -ne $p -and $p.StartTime.ToUniversalTime().Ticks -eq "
        + ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + " -and -not $p.WaitForExit(60000)){exit 1618};";

    internal static void ValidateRequest(string[] args)
    {
        // Requires exactly seven arguments: the flag, a Base64 path, a 64-hex-digit hash, a
        // version, a positive id, ticks no larger than DateTime.MaxValue.Ticks, and a 32-digit
        // GUID. NumberStyles.None rejects "+12" and " 12".
        if (args.Length != 7 || args[0] != HelperArgument || args[2].Length != 64
            || args[2].Any(c => !Uri.IsHexDigit(c))
            || !int.TryParse(args[4], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0
            || !long.TryParse(args[5], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var ticks) || ticks <= 0
            || ticks > DateTime.MaxValue.Ticks
            || !Guid.TryParseExact(args[6], "N", out _))
            throw new SecurityException("The update request is invalid.");
        string download;
        try { download = Encoding.Unicode.GetString(Convert.FromBase64String(args[1])); }
        catch (FormatException error) { throw new SecurityException("The update request is invalid.", error); }
        if (download.Length == 0 || !Path.IsPathRooted(download)) throw new SecurityException("The update download path must be absolute.");
        // GetFullPath and NormalizeVersion are called here only for any exception they raise, and
        // their results are discarded.
        Path.GetFullPath(download);
        NormalizeVersion(args[3]);
    }

    private static string NormalizeVersion(string text) => ReleaseIdentity.NormalizeVersion(text);

    /// <summary>
    /// Embeds a string in the script as Base64 of its UTF-16 bytes, decoded at run time, so quotes
    /// or $ in a path never become script syntax.
    /// </summary>
    private static string Data(string text) => "[Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('"
        + Convert.ToBase64String(Encoding.Unicode.GetBytes(text)) + "'))";
    /// <summary>
    /// Produces uppercase hex with no separators; for example, bytes 0xAB, 0x01 give "AB01".
    /// Callers compare these strings ignoring case.
    /// </summary>
    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

    internal static void ValidateMachineOwner(string directory, SecurityIdentifier? stagingOwner = null) =>
        ValidateMachineOwner(new DirectoryInfo(directory).GetAccessControl(), stagingOwner);

    // Only LocalSystem, Administrators and TrustedInstaller may own or write the installation;
    // write-capable access for anyone else (bar inherit-only CREATOR OWNER entries) is rejected.
    internal static void ValidateMachineOwner(DirectorySecurity security, SecurityIdentifier? stagingOwner = null)
    {
        string[] trusted = {"S-1-5-18","S-1-5-32-544","S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"};
        var owner = security.GetOwner(typeof(SecurityIdentifier));
        if (owner is null || !trusted.Contains(owner.Value))
            throw new SecurityException("The machine installation has an untrusted owner.");
        // Inherit-only CREATOR OWNER grants pass the rule check below and apply to whoever creates
        // a child, so the staging creator is held to the same owner list.
        if (stagingOwner is not null && !trusted.Contains(stagingOwner.Value))
            throw new SecurityException("The machine staging creator has an untrusted owner.");
        var writable = FileSystemRights.CreateFiles | FileSystemRights.AppendData
            | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
            | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions
            | FileSystemRights.TakeOwnership;
        // Both explicit and inherited rules are read, and only Allow rules are examined. Deny
        // entries neither fail the check nor offset a grant.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            bool inheritOnly = (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0;
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & (writable | (FileSystemRights)0x50000000)) != 0
                && !trusted.Contains(rule.IdentityReference.Value)
                && (rule.IdentityReference.Value != "S-1-3-0" || !inheritOnly))
                throw new SecurityException("The machine installation permits untrusted writes.");
        }
    }
}
