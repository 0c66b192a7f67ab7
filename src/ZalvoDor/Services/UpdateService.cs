/*
 * Checks the latest GitHub release for a newer version, downloads its asset and verifies it
 * against the release's SHA256SUMS.txt and signer, then stages it in the temp folder. StartSwap
 * then takes one of four routes. A direct installer is started itself. A package target gets a
 * helper script. An unwritable folder or an elevated machine-wide install is handed to
 * TrustedUpdate. Any other copy gets a hidden PowerShell helper that waits for this process to
 * exit and replaces the executable. DownloadAsync must come first, because StartInstaller compares
 * the file's hash with the value recorded by RememberVerified. Platform holds the write probe, the
 * elevation check and the process start as replaceable delegates.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Versioning;
using System.Globalization;
using System.Text.RegularExpressions;
using TorriTor.Deployment;

namespace ZalvoDor.Services;

/// <summary>
/// Discovers, downloads, verifies and applies ZalvoDor updates. The update is always offered,
/// never forced: the caller decides what to do with the result.
/// </summary>
internal static class UpdateService {
    /// <summary>
    /// Describes where and how an update lands. IsPackage is true once InstallerArguments or
    /// Replace is set, and that sends StartSwap down the package routes instead of the plain
    /// executable swap.
    /// </summary>
    internal sealed class UpdateTarget {
        internal string? Replace { get; set; }
        internal int WaitForProcess { get; set; }
        internal string? InstallerArguments { get; set; }
        internal string Asset { get; set; } = "ZalvoDor.exe";
        internal bool Machine { get; set; }
        internal bool Unsupported { get; set; }
        internal bool DirectInstaller { get; set; }
        internal bool IsPackage => InstallerArguments is not null || Replace is not null;
    }

    /// <summary>
    /// Each call builds a fresh instance with the defaults above, so DownloadAsync and StartSwap
    /// each read their own copy.
    /// </summary>
    internal static UpdateTarget Target() => new();

    internal static string ReleasesUrl => "https://github.com/BriroNor/ZalvoDor/releases/latest";

    internal static string ReleaseUrl(string version) => "https://github.com/BriroNor/ZalvoDor/releases/tag/v" + version;

    private static HttpClient NewClient(int timeoutSeconds) {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalvoDor-UpdateCheck");
        return http;
    }

    /// <summary>
    /// Best effort: an unknown current version, a failed request past the 4-second timeout, or any
    /// parse error all yield null. Nothing is thrown to the caller.
    /// </summary>
    internal static async Task<string?> CheckAsync(Version? current) {
        if (current is null) return null;
        try {
            using var http = NewClient(4);
            var json = await http.GetStringAsync("https://api.github.com/repos/BriroNor/ZalvoDor/releases/latest").ConfigureAwait(false);
            return NewerReleaseTag(json, current);
        } catch { return null; }
    }

    internal static string? NewerReleaseTag(string json, Version current) {
        if (Regex.IsMatch(json, @"""(draft|prerelease)""\s*:\s*true")) return null;
        var tag = Regex.Match(json, @"""tag_name""\s*:\s*""(v?[0-9]+\.[0-9]+\.[0-9]+)""");
        if (!tag.Success) return null;
        // The regex admits only digits, so TryParse fails only on a component too large for an
        // int, which also gives null.
        if (!Version.TryParse(tag.Groups[1].Value.TrimStart('v'), out var release)) return null;
        // A Revision-stamped AssemblyVersion (x.y.z.N) must compare as its published z-part.
        var build = current.Build < 0 ? 0 : current.Build;
        var running = new Version(current.Major, current.Minor, build);
        var latest = new Version(release.Major, release.Minor, release.Build < 0 ? 0 : release.Build);
        return latest > running ? "v" + latest.ToString(3) : null; // e.g. "v1.2.0"
    }

    /// <summary>
    /// Unlike CheckAsync, failures here throw to the caller. The 90-second timeout applies to both
    /// the asset and the sums request.
    /// </summary>
    internal static async Task<string> DownloadAsync(string tag) {
        var target = Target();
        if (target.Unsupported)
            throw new InvalidOperationException("This copy is neither installed nor portable.");
        using var http = NewClient(90);
        var asset = target.Asset;
        var url = $"https://github.com/{"BriroNor/ZalvoDor"}/releases/download/{tag}/{asset}";
        var exeBytes = await http.GetByteArrayAsync(url).ConfigureAwait(false);

        // Integrity: the buffered download must match its entry in the release's SHA256SUMS.txt.
        var sumsUrl = $"https://github.com/{"BriroNor/ZalvoDor"}/releases/download/{tag}/SHA256SUMS.txt";
        var sums = await http.GetStringAsync(sumsUrl).ConfigureAwait(false);
        var expected = ChecksumFor(sums, asset);
        if (string.IsNullOrEmpty(expected))
            throw new Exception("checksum entry not found");
        string actual;
        // BitConverter gives uppercase hex with dashes; removing them leaves 64 characters, and
        // the case-insensitive comparison lets lowercase entries in the sums file match.
        using (var sha = SHA256.Create())
            actual = BitConverter.ToString(sha.ComputeHash(exeBytes)).Replace("-", "");
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new Exception("checksum mismatch");

        // Clear stale downloads before staging this one.
        var tmp = Path.GetTempPath();
        // Runs before staging; the new file is only seconds old, so the one-hour rule leaves it
        // alone.
        SweepStaleDownloads(tmp, DateTime.UtcNow);
        // This name shape, the prefix plus a 32-digit GUID and ".exe", is exactly what
        // SweepStaleDownloads recognises.
        var image = Path.Combine(tmp, $"{"ZalvoDor"}_update_{Guid.NewGuid():N}.exe");
        File.WriteAllBytes(image, exeBytes);

        // The staged image must also carry the release's signer identity.
        string signer;
        try {
            // Package targets are checked with VerifyPackage, and a plain executable with Verify.
            signer = target.IsPackage
                ? ReleaseIdentity.VerifyPackage(image, tag)
                : ReleaseIdentity.Verify(image, tag, false);
        } catch {
            // Nothing installs this file: remove it at once rather than waiting for a sweep.
            DiscardDownload(image);
            throw;
        }
        // Records the image's hash and signer; StartInstaller later reads the hash back through
        // VerifiedHash.
        UpdateImagePublication.RememberVerified(image, actual, signer);
        return image;
    }

    /// <summary>
    /// Each line, with carriage returns stripped, is split on spaces and tabs. Only a line of
    /// exactly two fields whose first field equals the asset name, ignoring case, counts, and the
    /// first such line wins. "ZalvoDor.exe &lt;hash&gt;" yields the hash. An asset name containing
    /// a space never matches, and no match returns null.
    /// </summary>
    internal static string? ChecksumFor(string sums, string asset) {
        foreach (var line in sums.Replace("\r", "").Split('\n')) {
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && string.Equals(parts[0], asset, StringComparison.OrdinalIgnoreCase))
                return parts[1];
        }
        return null;
    }

    /// <summary>
    /// Starts the helper that waits for this process to exit, then installs the verified download
    /// over the running copy and starts it again.
    /// </summary>
    internal static void StartSwap(string newExe, string? newVersion = null, Platform? platform = null) {
        platform ??= new Platform();
        using var self = Process.GetCurrentProcess();
        // The path of the running executable; it is the default replacement destination and is
        // compared against the install paths.
        var curExe = self.MainModule!.FileName!;
        var target = Target();
        if (target.Unsupported)
            throw new InvalidOperationException("This copy is neither installed nor portable.");
        if (target.IsPackage) {
            if (target.InstallerArguments is not null && target.DirectInstaller) {
                StartInstaller(newExe, newVersion, curExe, target, platform);
                return;
            }
            StartPackage(newExe, curExe, self, target, platform);
            return;
        }
        var dir = Path.GetDirectoryName(curExe)!;
        // "HKCU" or "HKLM" only for the exact per-user or machine-wide install path; a copy
        // anywhere else gets "".
        var hive = RegistryHiveFor(curExe);

        // A directory this process can't write to, or an elevated machine-wide install, goes through TrustedUpdate.
        if (!platform.CanWrite(dir) || (hive == "HKLM" && platform.IsElevated())) {
            TrustedUpdate.Start(newExe, newVersion, platform);
            return;
        }
        // The script stops on the first error. It waits for this process, identified by its id and
        // start time, then publishes the download over the current executable and relaunches it.
        var script = "$ErrorActionPreference = 'Stop'\n"
            + TrustedUpdate.Wait(self.Id, self.StartTime.ToUniversalTime().Ticks) + "\n"
            + UpdateImagePublication.Script(newExe, curExe, false, ReleasesUrl, "ZalvoDor",
                newVersion, hive, null, relaunch: true);
        var psi = HelperStart(script);
        // A null result means nothing started; the download is kept and its path is put in the
        // message.
        if (platform.Start(psi) is null)
            throw new IOException("The update helper did not start. Download retained at: " + newExe);
    }

    /// <summary>
    /// The destination is Replace, or else the running executable. The helper runs elevated via
    /// "runas" when the target is flagged machine-wide or that folder can't be written. It may also
    /// wait for another process before publishing an image, which relaunches only for a per-user
    /// target, or before running an installer staged under Program Files or local app data.
    /// </summary>
    private static void StartPackage(string download, string curExe, Process self, UpdateTarget target, Platform platform) {
        var destination = target.Replace ?? curExe;
        var machine = target.Machine || !platform.CanWrite(Path.GetDirectoryName(destination)!);
        var script = "$ErrorActionPreference = 'Stop'\n"
            + TrustedUpdate.Wait(self.Id, self.StartTime.ToUniversalTime().Ticks) + "\n";
        if (target.WaitForProcess > 0)
            script += LauncherWait(target.WaitForProcess);
        if (target.InstallerArguments is null) {
            script += UpdateImagePublication.Script(download, destination, machine,
                ReleasesUrl, "ZalvoDor", relaunch: !machine);
        } else {
            var stage = machine
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZalvoDor Update")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoDor", "UpdateStage");
            script += UpdateImagePublication.Installer(download, target.InstallerArguments, machine,
                destination, stage, ReleasesUrl);
        }
        var psi = HelperStart(script);
        if (machine) psi.Verb = "runas";
        if (platform.Start(psi) is null)
            throw new IOException("The update helper did not start. Download retained at: " + download);
    }

    /// <summary>
    /// Starts a signed direct installer itself, once the file still matches the hash recorded when
    /// it was verified and its signer checks out for the offered version.
    /// </summary>
    private static void StartInstaller(string download, string? version, string curExe,
        UpdateTarget target, Platform platform) {
        if (string.IsNullOrEmpty(version))
            throw new InvalidOperationException("The installer needs the offered release version.");
        var file = ReleaseIdentity.RequireLocalFile(download);
        var machine = target.Machine || !platform.CanWrite(Path.GetDirectoryName(target.Replace ?? curExe)!);
        // Other openers can read but not write while this stream is open, and it stays open
        // through VerifyPackage and the start below.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        string actual;
        using (var sha = SHA256.Create())
            actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        if (!actual.Equals(UpdateImagePublication.VerifiedHash(file), StringComparison.OrdinalIgnoreCase))
            throw new System.Security.SecurityException("The update installer changed after it was verified.");
        ReleaseIdentity.VerifyPackage(file, version);
        var psi = new ProcessStartInfo(file, target.InstallerArguments!) {
            UseShellExecute = true,
            WorkingDirectory = Path.GetTempPath()
        };
        if (machine) psi.Verb = "runas";
        if (platform.Start(psi) is null)
            throw new IOException("The update installer did not start. Download retained at: " + download);
    }

    /// <summary>
    /// Polls every 500 ms until the process is gone or five minutes pass. The id is formatted with
    /// the invariant culture so it is plain digits in the script.
    /// </summary>
    internal static string LauncherWait(int processId) =>
        "$deadline = [DateTime]::UtcNow.AddMinutes(5)\n" +
        "while ((Get-Process -Id " + processId.ToString(CultureInfo.InvariantCulture) + " -ErrorAction SilentlyContinue) -and [DateTime]::UtcNow -lt $deadline) { Start-Sleep -Milliseconds 500 }\n";

    /// <summary>The system's Windows PowerShell, hidden, with the script passed as its arguments.</summary>
    internal static ProcessStartInfo HelperStart(string script) {
        // Runs powershell.exe by its full path under the System folder rather than by name. The
        // System folder is also the working directory.
        var sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        return new ProcessStartInfo(Path.Combine(sys32, "WindowsPowerShell\\v1.0\\powershell.exe"),
            ImmutablePowerShell.Arguments(script)) {
            WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = sys32, UseShellExecute = true
        };
    }

    private static string RegistryHiveFor(string exePath) {
        // Compares against the per-user and machine-wide install paths, ignoring case.
        try {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var userExe  = Path.Combine(localAppData, "Programs", "ZalvoDor", "ZalvoDor.exe");
            var machineExe  = Path.Combine(programFiles,  "ZalvoDor", "ZalvoDor.exe");
            if (string.Equals(exePath, userExe,  StringComparison.OrdinalIgnoreCase)) return "HKCU";
            if (string.Equals(exePath, machineExe,  StringComparison.OrdinalIgnoreCase)) return "HKLM";
        } catch { /* fall through to empty */ }
        return "";
    }

    /// <summary>Removes this program's leftover update downloads that are older than an hour.</summary>
    internal static void SweepStaleDownloads(string directory, DateTime utcNow) {
        // Scoped by prefix: only this program's update downloads are enumerated.
        string prefix = "ZalvoDor_update_";
        string[] files;
        // The "*.exe*" pattern also catches ".exe.recovery.txt" companions. If the folder can't be
        // enumerated, the sweep ends quietly.
        try { files = Directory.GetFiles(directory, prefix + "*.exe*"); } catch { return; }
        foreach (var f in files) {
            var name = Path.GetFileName(f);
            var rest = name.Substring(prefix.Length);
            var exact = rest.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || rest.EndsWith(".exe.recovery.txt", StringComparison.OrdinalIgnoreCase);
            // Skips any name whose remainder is not a 32-digit "N" GUID, then a dot, then ".exe"
            // or ".exe.recovery.txt". For "<32 digits>.exe" the remainder is 36 characters with
            // the dot at index 32.
            if (!exact || rest.Length < 36 || rest[32] != '.' || !Guid.TryParseExact(rest.Substring(0, 32), "N", out _)) continue;
            try {
                // Age is measured from the last write time; a locked or vanished file is left for
                // a later sweep.
                if (utcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromHours(1)) File.Delete(f);
            } catch { /* still in use or gone */ }
        }
    }

    /// <summary>
    /// A null or missing path does nothing, and deletion errors are swallowed.
    /// </summary>
    internal static void DiscardDownload(string? path) {
        try { if (path is not null && File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>A create-delete probe for write access to a directory.</summary>
    private static bool CanWriteTo(string dir) {
        try {
            // CreateNew with a random name avoids reusing an existing file, and DeleteOnClose
            // removes the probe when the stream closes. Any exception counts as no write access.
            using (new FileStream(Path.Combine(dir, $".upd_write_{Guid.NewGuid():N}.tmp"),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Each member is a delegate field, so tests can swap in replacements. The defaults probe the
    /// disk, check real elevation and start real processes.
    /// </summary>
    internal sealed class Platform {
        internal Func<string, bool> CanWrite = CanWriteTo;
        internal Func<bool> IsElevated = InstallerExitCodes.IsElevated;
        internal Func<ProcessStartInfo, Process?> Start = Process.Start;
    }
}
