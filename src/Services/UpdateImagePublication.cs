/*
 * Builds PowerShell helper scripts that check a downloaded update again and then either publish it
 * over an executable path or run it as an installer. RememberVerified records a SHA-256 value and
 * a signer thumbprint for each full path. Script and Installer refuse any download that has no
 * such record. Each emitted script holds, in order: a driver function, a $plan object whose
 * strings are embedded through Value, the Add-Type native helper, a table of operation script
 * blocks, optional override text, and the final call. Script also writes a recovery text file
 * before it returns, so the paths it chose survive even if the helper never starts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalvoDor.Services;

/// <summary>
/// Publishes a verified ZalvoDor executable at its own path. Success is proven only after the
/// already-running helper has opened the published bytes again and compared their SHA-256 value.
/// </summary>
internal static class UpdateImagePublication
{
    /// <summary>
    /// Keyed by full path with a case-insensitive comparer, so "C:\Dl\a.exe" and "c:\dl\A.EXE"
    /// share one entry. Every lookup first passes its path through Path.GetFullPath.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Hash, string Signer)> VerifiedHashes =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Validates the shape of both values before storing them, so a malformed hash or thumbprint
    /// can never reach a generated script. Null arguments throw at the Length check. A second call
    /// for the same path replaces the earlier pair.
    /// </summary>
    internal static void RememberVerified(string path, string sha256, string signer)
    {
        // 64 hex characters are exactly the 32 bytes of a SHA-256 value. Uri.IsHexDigit accepts
        // either case, and the case is stored as given. The helper's Hash output is uppercase, but
        // PowerShell's -ne compares strings case-insensitively, so a lowercase value still
        // matches.
        if (sha256.Length != 64 || Array.Exists(sha256.ToCharArray(), c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("The verified update hash is invalid.");
        // 40 hex characters is the length of the certificate Thumbprint string that Publisher
        // compares against, and that comparison ignores case.
        if (signer.Length != 40 || Array.Exists(signer.ToCharArray(), c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("The verified update signer is invalid.");
        VerifiedHashes[Path.GetFullPath(path)] = (sha256, signer);
    }

    /// <summary>
    /// Returns only the hash half of the stored pair. It throws rather than returning null when the
    /// path was never remembered.
    /// </summary>
    internal static string VerifiedHash(string download)
    {
        if (!VerifiedHashes.TryGetValue(Path.GetFullPath(download), out var verified))
            throw new InvalidDataException("The update has no retained verification hash.");
        return verified.Hash;
    }

    // Each value is passed as base64 so no publish string can be interpreted as PowerShell source.
    internal static string Script(string download, string target, bool elevated, string releasesUrl,
        string displayName, string? version = null, string? hive = null, string? reopen = null,
        bool showReport = false, string? overrides = null, bool relaunch = true)
    {
        // Normalises both paths first, because the map keys and every path embedded in the script
        // must be absolute. The verified-hash check comes before any file is written, so an
        // unverified download leaves no recovery report behind.
        download = Path.GetFullPath(download); target = Path.GetFullPath(target);
        if (!VerifiedHashes.TryGetValue(download, out var verified))
            throw new InvalidDataException("This update has no retained verification hash. Download retained at: " + download);
        string hash = verified.Hash;
        // All three names sit in the target's own folder and carry a fresh 32-digit GUID, for
        // example "C:\App\ZalvoDor.exe.new-" followed by 32 hex digits. Sharing the target's
        // folder keeps them on the target's volume for File.Replace and File.Move. The fresh GUID
        // means the CreateNew in Stage does not meet an existing file.
        string staged = target + ".new-" + Guid.NewGuid().ToString("N");
        string backup = target + ".old-" + Guid.NewGuid().ToString("N");
        string restore = target + ".restore-" + Guid.NewGuid().ToString("N");
        string report = download + ".recovery.txt";
        // Written before the script exists, so the expected hash, the chosen paths and the manual
        // download link are on disk even if the helper process never runs. An existing report at
        // this path is overwritten.
        File.WriteAllText(report,
            "Update publication has not been confirmed. If the helper cannot run, retain these files." +
            Environment.NewLine + "Target: " + target + Environment.NewLine + "Download: " + download +
            Environment.NewLine + "Staging path (not yet verified): " + staged + Environment.NewLine +
            "Backup path: " + backup + Environment.NewLine + "Restoration path: " + restore +
            Environment.NewLine + "Expected SHA-256: " + hash + Environment.NewLine + "Manual download: " + releasesUrl);

        // The order is fixed. The function is defined first. $plan comes next. Guard loads the
        // native type, then $ops is created, and only after that come the overrides and the call.
        // Overrides must follow $ops so that their assignments replace table entries before
        // Invoke-UpdateImagePublication reads them.
        var script = new StringBuilder(Function);
        script.AppendLine("$plan = [pscustomobject]@{");
        Value(script, "Download", download);
        Value(script, "Target", target);
        Value(script, "Staged", staged);
        Value(script, "Backup", backup);
        Value(script, "Restore", restore);
        Value(script, "Report", report);
        Value(script, "Hash", hash);
        Value(script, "Releases", releasesUrl);
        Value(script, "DisplayName", displayName);
        // An absent version or hive becomes an empty string. Metadata returns at once when either
        // one is empty, so no registry key is written.
        Value(script, "Version", version ?? "");
        // When Version is also set, Hive must be exactly "HKLM" or "HKCU". Any other value makes
        // Metadata throw after the image is already published. The catch then finds Target present
        // and skips restoration, writes the report, and the function returns $false.
        Value(script, "Hive", hive ?? "");
        // Launch passes Reopen as a single quoted argument. Quote rejects any value that contains
        // a double quote, CR or LF, and it doubles trailing backslashes so the closing quote is
        // not escaped: C:\Dir\ becomes "C:\Dir\\". An empty Reopen means no arguments at all.
        Value(script, "Reopen", reopen ?? "");
        // The signer name is fixed rather than taken from the verified pair. Publisher only
        // requires it to appear somewhere in the certificate subject, while Thumb must equal the
        // certificate thumbprint exactly, ignoring case. Signature reads the embedded certificate
        // first, then calls WinVerifyTrust, and returns false on any exception or an empty
        // thumbprint.
        Value(script, "Signer", "Sample Publisher");
        Value(script, "Thumb", verified.Signer);
        Value(script, "Explorer", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
        // Booleans are emitted as PowerShell literals, not strings. Elevated also chooses how
        // Launch starts the target. When it is false, the target is started directly without a
        // window. When it is true, Launch takes the shell window's process. It requires the same
        // session and the same user SID as the helper, and the token query of kind 20 must return
        // one int equal to 0. Launch then builds that token's environment block and calls
        // CreateProcessWithToken on the default desktop.
        script.AppendLine("Elevated = " + (elevated ? "$true" : "$false"));
        script.AppendLine("ShowReport = " + (showReport ? "$true" : "$false"));
        script.AppendLine("Relaunch = " + (relaunch ? "$true" : "$false"));
        script.AppendLine("}");
        // Guard compiles KillerUpdateGuard only when the type is not already loaded. PinParents
        // pushes each ancestor onto a stack, so folders are opened from the root down. For
        // example, C:\App\Bin\Z.exe opens C:\, then C:\App, then C:\App\Bin. Every handle stays in
        // the Parents lease until Dispose closes them in reverse order. A path that starts with
        // two backslashes is refused. OpenImage hands its handle to the returned FileStream, or
        // disposes it before rethrowing.
        script.AppendLine(Guard);
        // Replace hashes both files before its first attempt, then calls File.Replace at most ten
        // times, for attempts 0 through 9. It retries only when the low 16 bits of the base
        // exception's HResult are one of the two listed codes. It also needs source and target to
        // still exist, backup to be absent, and both hashes to be unchanged. These checks run both
        // before and after each one-second sleep. Any other case, or the final attempt, rethrows.
        script.AppendLine(Operations);
        // Override text is raw PowerShell, appended without encoding. Because it runs after $ops
        // exists, it can reassign single entries, for example $ops.Relaunch.
        if (overrides is not null) script.AppendLine(overrides);
        // The exit code is 0 on success and 1 on failure. A failure can open the report in
        // Notepad. When Elevated and Relaunch are both true, a failure also starts whatever now
        // sits at Target, which is the prior executable if it was left in place or restored.
        // Errors from either step are swallowed so that exit 1 is still reached.
        script.AppendLine("if (Invoke-UpdateImagePublication $plan $ops) { exit 0 } else { if ($plan.ShowReport) { try { & $ops.ShowReport $plan.Report } catch { } }; if ($plan.Elevated -and $plan.Relaunch) { try { & $ops.Relaunch $plan } catch { } }; exit 1 }");
        return script.ToString();
    }

    /// <summary>
    /// Hashes the download's bytes while it is held open. Those same bytes are written to Staged,
    /// so the staged copy is exactly what was checked. The target's parents are pinned, and Staged
    /// is reopened and checked again before File.Replace with a backup, or a plain Move when no
    /// target exists. The published file is opened and checked a third time. $image and $parents
    /// stay held until finally. Temporary files, the backup included, are deleted only on success;
    /// a failure returns $false and leaves them for recovery.
    /// </summary>
    private const string Function =
"$ErrorActionPreference = 'Stop'\r\n" +
"function Invoke-UpdateImagePublication {\r\n" +
"    param($plan, $ops)\r\n" +
"    $stageVerified = $false\r\n" +
"    $parents = $null\r\n" +
"    $image = $null\r\n" +
"    try {\r\n" +
"        # The download and the staged copy are each held open against writers, renames and\r\n" +
"        # deletion while their hash and publisher signature are checked.\r\n" +
"        $hold = & $ops.OpenImage $plan.Download\r\n" +
"        try {\r\n" +
"            $bytes = & $ops.Read $plan.Download\r\n" +
"            if ((& $ops.Hash $bytes) -ne $plan.Hash) { throw 'The download no longer matches its verified SHA-256.' }\r\n" +
"            if (-not (& $ops.Publisher $plan.Download $plan)) { throw 'The downloaded update is not signed by the publisher.' }\r\n" +
"        }\r\n" +
"        finally { $hold.Dispose() }\r\n" +
"        $parents = & $ops.PinParents $plan.Target\r\n" +
"        & $ops.Stage $plan.Staged $bytes\r\n" +
"        $hold = & $ops.OpenImage $plan.Staged\r\n" +
"        try {\r\n" +
"            if ((& $ops.HashStream $hold) -ne $plan.Hash) { throw 'The staged image failed SHA-256 verification.' }\r\n" +
"            if (-not (& $ops.Publisher $plan.Staged $plan)) { throw 'The staged update is not signed by the publisher.' }\r\n" +
"        }\r\n" +
"        finally { $hold.Dispose() }\r\n" +
"        $stageVerified = $true\r\n" +
"        if (& $ops.Exists $plan.Target) {\r\n" +
"            & $ops.PrepareTarget $plan.Target\r\n" +
"            & $ops.Replace $plan.Staged $plan.Target $plan.Backup\r\n" +
"        }\r\n" +
"        else { & $ops.Move $plan.Staged $plan.Target }\r\n" +
"        $image = & $ops.OpenImage $plan.Target\r\n" +
"        if ((& $ops.HashStream $image) -ne $plan.Hash) { throw 'The published image failed SHA-256 verification.' }\r\n" +
"        if (-not (& $ops.Publisher $plan.Target $plan)) { throw 'The published image is not signed by the publisher.' }\r\n" +
"        & $ops.Metadata $plan\r\n" +
"        if ($plan.Relaunch) { & $ops.Relaunch $plan }\r\n" +
"    }\r\n" +
"    catch {\r\n" +
"        $failure = $_.Exception.ToString()\r\n" +
"        $restoration = ''\r\n" +
"        try {\r\n" +
"            if (!(& $ops.Exists $plan.Target) -and (& $ops.Exists $plan.Backup)) {\r\n" +
"                & $ops.Restore $plan.Backup $plan.Target $plan.Restore\r\n" +
"            }\r\n" +
"        }\r\n" +
"        catch { $restoration = [Environment]::NewLine + 'Restoration failed: ' + $_.Exception.ToString() }\r\n" +
"        $message = 'Update publication failed: ' + $failure + $restoration + [Environment]::NewLine +\r\n" +
"            'Target: ' + $plan.Target + [Environment]::NewLine + 'Download: ' + $plan.Download +\r\n" +
"            [Environment]::NewLine + 'Staging path (verified: ' + $stageVerified + '): ' + $plan.Staged +\r\n" +
"            [Environment]::NewLine + 'Backup: ' + $plan.Backup + [Environment]::NewLine + 'Restoration path: ' + $plan.Restore +\r\n" +
"            [Environment]::NewLine + 'Report: ' + $plan.Report + [Environment]::NewLine + 'Manual download: ' + $plan.Releases\r\n" +
"        try { & $ops.Report $plan.Report $message } catch { [Console]::Error.WriteLine($message) }\r\n" +
"        return $false\r\n" +
"    }\r\n" +
"    finally {\r\n" +
"        if ($null -ne $image) { $image.Dispose() }\r\n" +
"        if ($null -ne $parents) { $parents.Dispose() }\r\n" +
"    }\r\n" +
"    foreach ($path in @($plan.Download, $plan.Staged, $plan.Backup, $plan.Restore, $plan.Report)) {\r\n" +
"        try { & $ops.Delete $path } catch { }\r\n" +
"    }\r\n" +
"    return $true\r\n" +
"}\r\n";

    /// <summary>
    /// Every entry is a script block invoked with &amp;, so one entry can be swapped without
    /// touching the others. The leading comma in Read stops PowerShell from unrolling the byte
    /// array into the pipeline. Stage uses CreateNew with WriteThrough and Flush($true), so an
    /// existing file fails instead of being overwritten. HashStream rewinds to 0 first.
    /// PrepareTarget clears only the ReadOnly bit. Restore copies Backup to the restore path,
    /// verifies it by hash, then moves it onto Target; that Move needs Target to be absent, which
    /// the driver's catch checks first.
    /// </summary>
    private const string Operations =
"$ops = @{\r\n" +
"    Read = { param($path) ,([IO.File]::ReadAllBytes($path)) }\r\n" +
"    Hash = { param($bytes)\r\n" +
"        $hash = [Security.Cryptography.SHA256]::Create()\r\n" +
"        try { [BitConverter]::ToString($hash.ComputeHash([byte[]]$bytes)).Replace('-', '') }\r\n" +
"        finally { $hash.Dispose() }\r\n" +
"    }\r\n" +
"    HashStream = { param($stream)\r\n" +
"        $hash = [Security.Cryptography.SHA256]::Create()\r\n" +
"        try { $stream.Position = 0; [BitConverter]::ToString($hash.ComputeHash($stream)).Replace('-', '') }\r\n" +
"        finally { $hash.Dispose() }\r\n" +
"    }\r\n" +
"    PinParents = { param($target) [KillerUpdateGuard]::PinParents($target) }\r\n" +
"    OpenImage = { param($path) [KillerUpdateGuard]::OpenImage($path) }\r\n" +
"    Publisher = { param($path, $plan) [KillerUpdateGuard]::Publisher($path, $plan.Thumb, $plan.Signer) }\r\n" +
"    Stage = { param($path, $bytes)\r\n" +
"        $stream = New-Object IO.FileStream($path, [IO.FileMode]::CreateNew, [IO.FileAccess]::Write,\r\n" +
"            [IO.FileShare]::None, 65536, [IO.FileOptions]::WriteThrough)\r\n" +
"        try { $stream.Write($bytes, 0, $bytes.Length); $stream.Flush($true) }\r\n" +
"        finally { $stream.Dispose() }\r\n" +
"    }\r\n" +
"    Exists = { param($path) [IO.File]::Exists($path) }\r\n" +
"    PrepareTarget = { param($path)\r\n" +
"        $attributes = [IO.File]::GetAttributes($path)\r\n" +
"        if (($attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'The publication target is redirected.' }\r\n" +
"        if (($attributes -band [IO.FileAttributes]::ReadOnly) -ne 0) {\r\n" +
"            [IO.File]::SetAttributes($path, ($attributes -band (-bnot [IO.FileAttributes]::ReadOnly)))\r\n" +
"        }\r\n" +
"    }\r\n" +
"    Replace = { param($source, $target, $backup)\r\n" +
"        $originalHash = & $ops.Hash (& $ops.Read $target)\r\n" +
"        $replacementHash = & $ops.Hash (& $ops.Read $source)\r\n" +
"        for ($attempt = 0; $attempt -lt 10; $attempt++) {\r\n" +
"            try { [IO.File]::Replace($source, $target, $backup); return }\r\n" +
"            catch {\r\n" +
"                $code = $_.Exception.GetBaseException().HResult -band 65535\r\n" +
"                if ($attempt -ge 9 -or $code -notin @(32, 33)) { throw }\r\n" +
"                if (!(& $ops.Exists $source) -or !(& $ops.Exists $target) -or (& $ops.Exists $backup)) { throw }\r\n" +
"                if ((& $ops.Hash (& $ops.Read $source)) -ne $replacementHash -or\r\n" +
"                    (& $ops.Hash (& $ops.Read $target)) -ne $originalHash) { throw }\r\n" +
"                Start-Sleep -Seconds 1\r\n" +
"                if (!(& $ops.Exists $source) -or !(& $ops.Exists $target) -or (& $ops.Exists $backup)) { throw }\r\n" +
"                if ((& $ops.Hash (& $ops.Read $source)) -ne $replacementHash -or\r\n" +
"                    (& $ops.Hash (& $ops.Read $target)) -ne $originalHash) { throw }\r\n" +
"            }\r\n" +
"        }\r\n" +
"    }\r\n" +
"    Move = { param($source, $target) [IO.File]::Move($source, $target) }\r\n" +
"    Restore = { param($backup, $target, $restore)\r\n" +
"        $bytes = & $ops.Read $backup\r\n" +
"        $expected = & $ops.Hash $bytes\r\n" +
"        & $ops.Stage $restore $bytes\r\n" +
"        if ((& $ops.Hash (& $ops.Read $restore)) -ne $expected) { throw 'The restoration image failed SHA-256 verification.' }\r\n" +
"        & $ops.Move $restore $target\r\n" +
"    }\r\n" +
"    Report = { param($path, $message) [IO.File]::WriteAllText($path, $message) }\r\n" +
"    ShowReport = { param($path)\r\n" +
"        $start = New-Object Diagnostics.ProcessStartInfo\r\n" +
"        $start.UseShellExecute = $true\r\n" +
"        $start.FileName = Join-Path ([Environment]::SystemDirectory) 'notepad.exe'\r\n" +
"        $start.Arguments = '\"' + $path + '\"'\r\n" +
"        $process = [Diagnostics.Process]::Start($start)\r\n" +
"        if ($null -eq $process) { throw 'The update recovery report did not open.' }\r\n" +
"        $process.Dispose()\r\n" +
"    }\r\n" +
"    Delete = { param($path) [IO.File]::Delete($path) }\r\n" +
"    Metadata = { param($plan)\r\n" +
"        if ($plan.Version.Length -eq 0 -or $plan.Hive.Length -eq 0) { return }\r\n" +
"        if ($plan.Hive -eq 'HKLM') { $root = [Microsoft.Win32.Registry]::LocalMachine }\r\n" +
"        elseif ($plan.Hive -eq 'HKCU') { $root = [Microsoft.Win32.Registry]::CurrentUser }\r\n" +
"        else { throw 'The update registry scope is invalid.' }\r\n" +
"        foreach ($keyPath in @(('Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\' + $plan.DisplayName),\r\n" +
"            ('Software\\' + $plan.DisplayName))) {\r\n" +
"            $key = $root.CreateSubKey($keyPath)\r\n" +
"            try {\r\n" +
"                if ($keyPath.Contains('Uninstall')) {\r\n" +
"                    $key.SetValue('DisplayVersion', $plan.Version)\r\n" +
"                    $key.SetValue('Publisher', 'Sample Publisher')\r\n" +
"                }\r\n" +
"                else { $key.SetValue('Version', $plan.Version) }\r\n" +
"            }\r\n" +
"            finally { if ($null -ne $key) { $key.Dispose() } }\r\n" +
"        }\r\n" +
"    }\r\n" +
"    Relaunch = { param($plan)\r\n" +
"        [KillerUpdateGuard]::Launch($plan.Target, $plan.Reopen, $plan.Elevated)\r\n" +
"    }\r\n" +
"}";

    internal static string Installer(string download, string arguments, bool elevated, string relaunch,
        string stageRoot, string releasesUrl, string? overrides = null)
    {
        // Builds an installer script, not a file replacement. The same verified-hash precondition
        // applies, and nothing is written here before that check.
        download = Path.GetFullPath(download);
        if (!VerifiedHashes.TryGetValue(download, out var verified))
            throw new InvalidDataException("This update has no retained verification hash. Download retained at: " + download);
        var script = new StringBuilder(InstallerFunction);
        script.AppendLine("$plan = [pscustomobject]@{");
        Value(script, "Download", download);
        // Uppercased to match the BitConverter hex that Hash produces. The PowerShell comparison
        // is case-insensitive anyway.
        Value(script, "Hash", verified.Hash.ToUpperInvariant());
        Value(script, "Signer", "Sample Publisher");
        Value(script, "Thumb", verified.Signer);
        Value(script, "Arguments", arguments);
        // A fixed file name is enough because StageFolder creates a new GUID-named folder for each
        // run.
        Value(script, "Setup", "ZalvoDor-Setup.exe");
        // Target here is the application that Relaunch starts after a successful install.
        Value(script, "Target", Path.GetFullPath(relaunch));
        Value(script, "Reopen", "");
        Value(script, "StageRoot", Path.GetFullPath(stageRoot));
        Value(script, "Releases", releasesUrl);
        // The failure report sits beside the download, for example
        // "D:\Tmp\s.exe.update-failure.txt". It is only written when the install fails.
        Value(script, "Report", download + ".update-failure.txt");
        script.AppendLine("Elevated = " + (elevated ? "$true" : "$false"));
        script.AppendLine("}");
        // Same Guard text as the publish script.
        script.AppendLine(Guard);
        script.AppendLine(Operations);
        // Added after Operations because its lines assign new keys on the existing $ops table.
        // Before that table exists, those assignments would fail.
        script.AppendLine(InstallerOperations);
        if (overrides is not null) script.AppendLine(overrides);
        // This call has no fallback for reporting or relaunching. Invoke-UpdateInstaller writes
        // its own report and opens the releases page itself.
        script.AppendLine("if (Invoke-UpdateInstaller $plan $ops) { exit 0 } else { exit 1 }");
        return script.ToString();
    }

    /// <summary>
    /// Verifies the download under a hold, copies its bytes into a new stage folder, and reopens
    /// the staged installer. The hold stays on it while the installer is re-verified and while it
    /// runs. Any exit code other than 0 is a failure. The catch writes the report, attempts to open
    /// the releases page, and returns $false. The finally releases the hold and deletes the stage
    /// folder in both cases. Relaunch runs only after success, and its errors are swallowed, so a
    /// failed relaunch still returns $true.
    /// </summary>
    private const string InstallerFunction =
"$ErrorActionPreference = 'Stop'\r\n" +
"function Invoke-UpdateInstaller {\r\n" +
"    param($plan, $ops)\r\n" +
"    $stage = $null\r\n" +
"    $hold = $null\r\n" +
"    $installed = $false\r\n" +
"    try {\r\n" +
"        $source = & $ops.OpenImage $plan.Download\r\n" +
"        try {\r\n" +
"            $bytes = & $ops.Read $plan.Download\r\n" +
"            if ((& $ops.Hash $bytes) -ne $plan.Hash) { throw 'The download no longer matches its verified SHA-256.' }\r\n" +
"            if (-not (& $ops.Publisher $plan.Download $plan)) { throw 'The downloaded installer is not signed by the publisher.' }\r\n" +
"        }\r\n" +
"        finally { $source.Dispose() }\r\n" +
"        $stage = & $ops.StageFolder $plan\r\n" +
"        $staged = Join-Path $stage $plan.Setup\r\n" +
"        & $ops.Stage $staged $bytes\r\n" +
"        # From here until the installer exits, nothing can write, rename or delete the staged image.\r\n" +
"        $hold = & $ops.OpenImage $staged\r\n" +
"        if ((& $ops.HashStream $hold) -ne $plan.Hash) { throw 'The staged installer failed SHA-256 verification.' }\r\n" +
"        if (-not (& $ops.Publisher $staged $plan)) { throw 'The staged installer is not signed by the publisher.' }\r\n" +
"        $code = & $ops.Run $staged $plan.Arguments\r\n" +
"        if ($code -ne 0) { throw ('The installer exited with code ' + $code + '.') }\r\n" +
"        $installed = $true\r\n" +
"    }\r\n" +
"    catch {\r\n" +
"        $message = 'Update installation failed: ' + $_.Exception.Message + [Environment]::NewLine + 'Download: ' + $plan.Download +\r\n" +
"            [Environment]::NewLine + 'Manual download: ' + $plan.Releases\r\n" +
"        try { & $ops.Report $plan.Report $message } catch { [Console]::Error.WriteLine($message) }\r\n" +
"        try { & $ops.Releases $plan.Releases } catch { }\r\n" +
"        return $false\r\n" +
"    }\r\n" +
"    finally {\r\n" +
"        if ($null -ne $hold) { $hold.Dispose() }\r\n" +
"        if ($null -ne $stage) { try { [IO.Directory]::Delete($stage, $true) } catch { } }\r\n" +
"        # A failed install keeps the download its report names for recovery.\r\n" +
"        if ($installed) { try { [IO.File]::Delete($plan.Download) } catch { } }\r\n" +
"    }\r\n" +
"    try { & $ops.Relaunch $plan } catch { }\r\n" +
"    return $true\r\n" +
"}\r\n";

    /// <summary>
    /// StageFolder builds a GUID-named child of StageRoot. When elevated, it applies a protected
    /// ACL that grants full control to the first two SIDs and read/execute to the third. PinParents
    /// on a dummy child "x" checks every folder down to the new one, then releases the handles at
    /// once. Run starts the installer without the shell, working in the staging folder, waits, and
    /// returns the exit code. Releases reads $plan from script scope and does nothing when
    /// elevated.
    /// </summary>
    private const string InstallerOperations =
"$ops.StageFolder = { param($plan)\r\n" +
"    $path = Join-Path $plan.StageRoot ([Guid]::NewGuid().ToString('N'))\r\n" +
"    if ([IO.Directory]::Exists($path)) { throw 'The staging folder already exists.' }\r\n" +
"    [void][IO.Directory]::CreateDirectory($plan.StageRoot)\r\n" +
"    if ($plan.Elevated) {\r\n" +
"        # Only SYSTEM and Administrators may change what an elevated helper is about to run.\r\n" +
"        $security = New-Object Security.AccessControl.DirectorySecurity\r\n" +
"        $security.SetAccessRuleProtection($true, $false)\r\n" +
"        foreach ($rule in @(@('S-1-5-18', 'FullControl'), @('S-1-5-32-544', 'FullControl'), @('S-1-5-32-545', 'ReadAndExecute'))) {\r\n" +
"            $security.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule(\r\n" +
"                (New-Object Security.Principal.SecurityIdentifier($rule[0])), $rule[1], 'ContainerInherit, ObjectInherit', 'None', 'Allow')))\r\n" +
"        }\r\n" +
"        [void][IO.Directory]::CreateDirectory($path, $security)\r\n" +
"    }\r\n" +
"    else { [void][IO.Directory]::CreateDirectory($path) }\r\n" +
"    $guard = [KillerUpdateGuard]::PinParents((Join-Path $path 'x'))\r\n" +
"    $guard.Dispose()\r\n" +
"    $path\r\n" +
"}\r\n" +
"$ops.Run = { param($path, $arguments)\r\n" +
"    $start = New-Object Diagnostics.ProcessStartInfo\r\n" +
"    $start.FileName = $path\r\n" +
"    $start.Arguments = $arguments\r\n" +
"    $start.UseShellExecute = $false\r\n" +
"    $start.WorkingDirectory = [IO.Path]::GetDirectoryName($path)\r\n" +
"    $process = [Diagnostics.Process]::Start($start)\r\n" +
"    if ($null -eq $process) { throw 'The installer did not start.' }\r\n" +
"    try { $process.WaitForExit(); $process.ExitCode } finally { $process.Dispose() }\r\n" +
"}\r\n" +
"$ops.Releases = { param($url)\r\n" +
"    if ($plan.Elevated) { return }\r\n" +
"    Start-Process $url\r\n" +
"}";

    // The native boundary is deliberately small: canonical handles, a verified certificate, and
    // an explicit normal-integrity token for the interactive desktop.
    private const string Guard =
"if (-not ('KillerUpdateGuard' -as [type])) {\r\n" +
"Add-Type -TypeDefinition @'\r\n" +
"using System;\r\n" +
"using System.Collections.Generic;\r\n" +
"using System.ComponentModel;\r\n" +
"using System.Diagnostics;\r\n" +
"using System.IO;\r\n" +
"using System.Runtime.InteropServices;\r\n" +
"using System.Security.Cryptography.X509Certificates;\r\n" +
"using System.Security.Principal;\r\n" +
"using System.Text;\r\n" +
"using Microsoft.Win32.SafeHandles;\r\n" +
"public static class KillerUpdateGuard {\r\n" +
"    private sealed class Parents : IDisposable {\r\n" +
"        internal readonly List<SafeFileHandle> Handles = new List<SafeFileHandle>();\r\n" +
"        public void Dispose() { for (int i = Handles.Count - 1; i >= 0; i--) Handles[i].Dispose(); Handles.Clear(); }\r\n" +
"    }\r\n" +
"    // Opens every parent folder without following links and without delete sharing, so none can\r\n" +
"    // be renamed or swapped for a link until the lease is disposed. UNC paths are refused.\r\n" +
"    public static IDisposable PinParents(string target) {\r\n" +
"        target = Path.GetFullPath(target);\r\n" +
"        if (target.StartsWith(@\"\\\\\", StringComparison.Ordinal)) throw new IOException(\"Update publication requires a local, unredirected path.\");\r\n" +
"        var paths = new Stack<string>();\r\n" +
"        for (var dir = Directory.GetParent(target); dir != null; dir = dir.Parent) paths.Push(dir.FullName);\r\n" +
"        var lease = new Parents();\r\n" +
"        try {\r\n" +
"            while (paths.Count > 0) {\r\n" +
"                string path = paths.Pop();\r\n" +
"                var handle = CreateFile(path, 0x80, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);\r\n" +
"                if (handle.IsInvalid) { int code = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(code); }\r\n" +
"                lease.Handles.Add(handle);\r\n" +
"                FileInformation info;\r\n" +
"                if (!GetFileInformationByHandle(handle, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());\r\n" +
"                if ((info.Attributes & 0x400) != 0 || (info.Attributes & 0x10) == 0) throw new IOException(\"A publication directory is redirected: \" + path);\r\n" +
"            }\r\n" +
"            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException(\"The publication target is redirected.\");\r\n" +
"            return lease;\r\n" +
"        } catch { lease.Dispose(); throw; }\r\n" +
"    }\r\n" +
"    // Opens the image itself rather than anything a link points to, refuses a link or folder, and\r\n" +
"    // denies writers, renames and deletion while the caller holds the stream.\r\n" +
"    public static FileStream OpenImage(string path) {\r\n" +
"        var handle = CreateFile(Path.GetFullPath(path), 0x80000000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);\r\n" +
"        if (handle.IsInvalid) { int code = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(code); }\r\n" +
"        try {\r\n" +
"            FileInformation info;\r\n" +
"            if (!GetFileInformationByHandle(handle, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());\r\n" +
"            if ((info.Attributes & 0x410) != 0) throw new IOException(\"The published image is redirected.\");\r\n" +
"            return new FileStream(handle, FileAccess.Read);\r\n" +
"        } catch { handle.Dispose(); throw; }\r\n" +
"    }\r\n" +
"    // True when the file's embedded Authenticode signature validates (cache-only retrieval, no\r\n" +
"    // network), its certificate has the expected thumbprint, and its subject names the publisher.\r\n" +
"    public static bool Publisher(string path, string thumbprint, string signer) {\r\n" +
"        string thumb, subject;\r\n" +
"        if (!Signature(path, out thumb, out subject)) return false;\r\n" +
"        return string.Equals(thumb, thumbprint, StringComparison.OrdinalIgnoreCase)\r\n" +
"            && subject.IndexOf(signer, StringComparison.OrdinalIgnoreCase) >= 0;\r\n" +
"    }\r\n" +
"    public static bool Signature(string path, out string thumbprint, out string subject) {\r\n" +
"        thumbprint = \"\"; subject = \"\";\r\n" +
"        IntPtr name = IntPtr.Zero, file = IntPtr.Zero, data = IntPtr.Zero;\r\n" +
"        try {\r\n" +
"            using (var source = X509Certificate.CreateFromSignedFile(path))\r\n" +
"            using (var certificate = new X509Certificate2(source)) {\r\n" +
"                thumbprint = certificate.Thumbprint ?? \"\";\r\n" +
"                subject = certificate.Subject ?? \"\";\r\n" +
"            }\r\n" +
"            name = Marshal.StringToHGlobalUni(path);\r\n" +
"            file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));\r\n" +
"            data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustData)));\r\n" +
"            var fileInfo = new TrustFile(); fileInfo.Size = (uint)Marshal.SizeOf(typeof(TrustFile)); fileInfo.Path = name;\r\n" +
"            Marshal.StructureToPtr(fileInfo, file, false);\r\n" +
"            var trust = new TrustData(); trust.Size = (uint)Marshal.SizeOf(typeof(TrustData));\r\n" +
"            trust.UiChoice = 2; trust.UnionChoice = 1; trust.File = file; trust.ProviderFlags = 0x1000;\r\n" +
"            Marshal.StructureToPtr(trust, data, false);\r\n" +
"            var action = new Guid(\"00AAC56B-CD44-11d0-8CC2-00C04FC295EE\");\r\n" +
"            return thumbprint.Length > 0 && WinVerifyTrust(IntPtr.Zero, ref action, data) == 0;\r\n" +
"        }\r\n" +
"        catch { return false; }\r\n" +
"        finally {\r\n" +
"            if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);\r\n" +
"            if (file != IntPtr.Zero) Marshal.FreeHGlobal(file);\r\n" +
"            if (name != IntPtr.Zero) Marshal.FreeHGlobal(name);\r\n" +
"        }\r\n" +
"    }\r\n" +
"    // Starts the published image and fails unless a process was actually created. An elevated\r\n" +
"    // helper starts it with the desktop shell's own token, at normal integrity, and only when that\r\n" +
"    // shell belongs to this account and session.\r\n" +
"    public static void Launch(string target, string reopen, bool elevated) {\r\n" +
"        string arguments = string.IsNullOrEmpty(reopen) ? \"\" : Quote(reopen);\r\n" +
"        if (!elevated) {\r\n" +
"            var start = new ProcessStartInfo(target, arguments);\r\n" +
"            start.UseShellExecute = false; start.CreateNoWindow = true; start.WorkingDirectory = Path.GetDirectoryName(target);\r\n" +
"            using (var process = Process.Start(start))\r\n" +
"                if (process == null) throw new IOException(\"The updated application did not start.\");\r\n" +
"            return;\r\n" +
"        }\r\n" +
"        uint shellPid;\r\n" +
"        IntPtr shell = GetShellWindow();\r\n" +
"        if (shell == IntPtr.Zero || GetWindowThreadProcessId(shell, out shellPid) == 0) throw new IOException(\"The normal desktop shell is unavailable.\");\r\n" +
"        using (var shellProcess = Process.GetProcessById((int)shellPid))\r\n" +
"            if (shellProcess.SessionId != Process.GetCurrentProcess().SessionId) throw new IOException(\"The shell is in another session.\");\r\n" +
"        IntPtr processHandle = OpenProcess(0x1000, false, shellPid), token = IntPtr.Zero, environment = IntPtr.Zero;\r\n" +
"        if (processHandle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());\r\n" +
"        try {\r\n" +
"            if (!OpenProcessToken(processHandle, 0xB, out token)) throw new Win32Exception(Marshal.GetLastWin32Error());\r\n" +
"            using (var shellIdentity = new WindowsIdentity(token))\r\n" +
"            using (var current = WindowsIdentity.GetCurrent())\r\n" +
"                if (shellIdentity.User == null || !shellIdentity.User.Equals(current.User)) throw new IOException(\"The shell belongs to another account.\");\r\n" +
"            int elevation, returned;\r\n" +
"            if (!GetTokenInformation(token, 20, out elevation, sizeof(int), out returned) || returned != sizeof(int) || elevation != 0)\r\n" +
"                throw new IOException(\"A normal-integrity shell token could not be established.\");\r\n" +
"            if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception(Marshal.GetLastWin32Error());\r\n" +
"            var startup = new StartupInfo(); startup.Size = Marshal.SizeOf(typeof(StartupInfo)); startup.Desktop = @\"winsta0\\default\";\r\n" +
"            ProcessInfo info;\r\n" +
"            if (!CreateProcessWithToken(token, 0, target, new StringBuilder(Quote(target) + \" \" + arguments), 0x400, environment, Path.GetDirectoryName(target), ref startup, out info))\r\n" +
"                throw new Win32Exception(Marshal.GetLastWin32Error());\r\n" +
"            CloseHandle(info.Thread); CloseHandle(info.Process);\r\n" +
"        } finally {\r\n" +
"            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);\r\n" +
"            if (token != IntPtr.Zero) CloseHandle(token);\r\n" +
"            CloseHandle(processHandle);\r\n" +
"        }\r\n" +
"    }\r\n" +
"    private static string Quote(string value) {\r\n" +
"        if (value.IndexOf('\"') >= 0 || value.IndexOf('\\r') >= 0 || value.IndexOf('\\n') >= 0) throw new IOException(\"The launch path is invalid.\");\r\n" +
"        int trailingSlashes = 0;\r\n" +
"        for (int i = value.Length - 1; i >= 0 && value[i] == '\\\\'; i--) trailingSlashes++;\r\n" +
"        return \"\\\"\" + value + new string('\\\\', trailingSlashes) + \"\\\"\";\r\n" +
"    }\r\n" +
"    [StructLayout(LayoutKind.Sequential)] private struct FileInformation {\r\n" +
"        public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;\r\n" +
"        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;\r\n" +
"    }\r\n" +
"    [StructLayout(LayoutKind.Sequential)] private struct TrustFile { public uint Size; public IntPtr Path, File, Subject; }\r\n" +
"    [StructLayout(LayoutKind.Sequential)] private struct TrustData {\r\n" +
"        public uint Size; public IntPtr Policy, Sip; public uint UiChoice, RevocationChecks, UnionChoice;\r\n" +
"        public IntPtr File; public uint StateAction; public IntPtr StateData, Url; public uint ProviderFlags, UiContext; public IntPtr SignatureSettings;\r\n" +
"    }\r\n" +
"    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct StartupInfo {\r\n" +
"        public int Size; public string Reserved; public string Desktop; public string Title;\r\n" +
"        public int X, Y, Width, Height, XChars, YChars, Fill, Flags; public short Show, ReservedSize;\r\n" +
"        public IntPtr ReservedBytes, Input, Output, Error;\r\n" +
"    }\r\n" +
"    [StructLayout(LayoutKind.Sequential)] private struct ProcessInfo { public IntPtr Process, Thread; public uint ProcessId, ThreadId; }\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"kernel32.dll\", EntryPoint = \"CreateFileW\", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"kernel32.dll\", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"wintrust.dll\", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint WinVerifyTrust(IntPtr window, ref Guid action, IntPtr data);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"user32.dll\")] private static extern IntPtr GetShellWindow();\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"user32.dll\", SetLastError = true)] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"kernel32.dll\", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"kernel32.dll\")] private static extern bool CloseHandle(IntPtr handle);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"advapi32.dll\", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"advapi32.dll\", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int kind, out int value, int length, out int returned);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"userenv.dll\", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"userenv.dll\")] private static extern bool DestroyEnvironmentBlock(IntPtr environment);\r\n" +
"    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(\"advapi32.dll\", EntryPoint = \"CreateProcessWithTokenW\", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateProcessWithToken(IntPtr token, uint flags, string application, StringBuilder command, uint creation, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInfo process);\r\n" +
"}\r\n" +
"'@\r\n" +
"}";

    /// <summary>
    /// Emits one line of the $plan literal that decodes a base64 string back through UTF-8. For
    /// example, "ab" becomes bytes 0x61 0x62, and those become 'YWI='. The base64 alphabet contains
    /// no single quote or line break, so the literal cannot end early or span lines.
    /// </summary>
    private static void Value(StringBuilder script, string name, string value) =>
        script.AppendLine(name + " = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" +
            Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "'))");
}
