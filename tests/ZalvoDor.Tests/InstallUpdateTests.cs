using System.ComponentModel;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TorriTor.Deployment;
using ZalvoDor.Services;
using static TorriTor.Deployment.InstallationIntegration;

namespace ZalvoDor.Tests;

public sealed class InstallUpdateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zd-install-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, string text)
    {
        string path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Accepts any exception type, for places where only the failure itself matters.
    /// </summary>
    private static Exception Failure(Action action) => Assert.ThrowsAny<Exception>(action);

    // ---- ExecutableDeployment ----

    [Fact]
    public void DeploymentReplacesTheExecutableAndLeavesNoStagingOrBackup()
    {
        string source = Write("new.exe", "new"), target = Write("app/ZalvoDor.exe", "old");
        // Both the staged copy and the backup are gone once the replace succeeds.
        ExecutableDeployment.Install(source, target);
        Assert.Equal("new", File.ReadAllText(target));
        Assert.Equal(["ZalvoDor.exe"], Directory.GetFiles(Path.GetDirectoryName(target)!).Select(Path.GetFileName));
    }

    [Fact]
    public void TruncatedCopyIsRefusedAndTheTargetKept()
    {
        string source = Write("new.exe", "new image"), target = Write("app/ZalvoDor.exe", "old");
        // Copy writes a single byte. The length check must refuse it before the target is touched
        // and must remove the staged file.
        var files = new ExecutableDeployment.FileOperations { Copy = (input, output) => output.WriteByte((byte)input.ReadByte()) };
        Assert.Throws<InvalidDataException>(() => ExecutableDeployment.Install(source, target, files));
        Assert.Equal("old", File.ReadAllText(target));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }

    [Fact]
    public void FailedReplaceFallsBackToMoves()
    {
        string source = Write("new.exe", "new"), target = Write("app/ZalvoDor.exe", "old");
        // With Replace failing, the install must still finish by moving the files.
        var files = new ExecutableDeployment.FileOperations { Replace = (_, _, _) => throw new IOException("no replace") };
        ExecutableDeployment.Install(source, target, files);
        Assert.Equal("new", File.ReadAllText(target));
    }

    [Fact]
    public void FailedPublishRestoresTheTargetAndKeepsRecoveryFiles()
    {
        string source = Write("new.exe", "new"), target = Write("app/ZalvoDor.exe", "old");
        var files = new ExecutableDeployment.FileOperations
        {
            Move = (from, to) => { if (from.EndsWith(".new")) throw new IOException("disk full"); File.Move(from, to); },
            Replace = (_, _, _) => throw new IOException("no replace"),
        };
        // Moving the staged ".new" file fails, so the old target must be restored. The message
        // must name the staged and backup files, and the backup stays with a .keep marker so it is
        // not retired later.
        var error = Assert.Throws<IOException>(() => ExecutableDeployment.Install(source, target, files));
        Assert.Equal("old", File.ReadAllText(target));
        var backup = Regex.Match(error.Message, @"Backup: (\S+)$").Groups[1].Value;
        Assert.Contains("Staged: ", error.Message);
        Assert.True(File.Exists(backup) && File.Exists(backup + ".keep"));
    }

    [Fact]
    public void OnlyUnmarkedGuidBackupsAreRetired()
    {
        string target = Write("app/ZalvoDor.exe", "x");
        // Backups named "<exe>.<32-hex guid>.bak" are retired unless a ".keep" file sits beside
        // them. Other names are never touched.
        string retired = Write($"app/ZalvoDor.exe.{Guid.NewGuid():N}.bak", "");
        string kept = Write($"app/ZalvoDor.exe.{Guid.NewGuid():N}.bak", "");
        Write(Path.GetRelativePath(_dir, kept) + ".keep", "");
        string other = Write("app/ZalvoDor.exe.manual.bak", "");
        ExecutableDeployment.RemoveRetiredBackups(target);
        Assert.False(File.Exists(retired));
        Assert.True(File.Exists(kept) && File.Exists(other));
    }

    // ---- UpdateImagePublication ----

    private const string Hash = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
    /// <summary>
    /// These are well-formed values of 64 and 40 upper-case hex digits.
    /// </summary>
    private const string Thumb = "0123456789ABCDEF0123456789ABCDEF01234567";

    [Fact]
    public void VerificationRecordRejectsMalformedHashesAndSigners()
    {
        // One digit short, a non-hex digit, and a download with no remembered verification are all
        // refused.
        Assert.Throws<InvalidDataException>(() => UpdateImagePublication.RememberVerified("a.exe", Hash[1..], Thumb));
        Assert.Throws<InvalidDataException>(() => UpdateImagePublication.RememberVerified("a.exe", Hash, Thumb[..39] + "G"));
        Assert.Throws<InvalidDataException>(() => UpdateImagePublication.Script(Write("unknown.exe", ""), "t.exe", false, "u", "ZalvoDor"));
    }

    [Fact]
    public void PublicationScriptCarriesThePlanAsBase64AndWritesTheRecoveryReport()
    {
        string download = Write("ZalvoDor_update.exe", "image");
        // The quote and the $( ) in the target check that the target enters the script only in
        // base64.
        string target = Path.Combine(_dir, "it's $(x).exe");
        UpdateImagePublication.RememberVerified(download, Hash, Thumb);
        string script = UpdateImagePublication.Script(download, target, false, "https://x/releases", "ZalvoDor", "1.2.0", "HKCU", relaunch: false);
        string Plan(string name) => Encoding.UTF8.GetString(Convert.FromBase64String(
            Regex.Match(script, name + @" = \[Text\.Encoding\]::UTF8\.GetString\(\[Convert\]::FromBase64String\('([^']*)'\)\)").Groups[1].Value));
        Assert.Equal(target, Plan("Target"));
        Assert.Equal(Hash, Plan("Hash"));
        Assert.Equal(Thumb, Plan("Thumb"));
        Assert.Contains("Relaunch = $false", script);
        // The raw target text must not appear anywhere in the script.
        Assert.DoesNotContain(target, script);
        // A recovery report naming the target is written next to the download.
        Assert.Contains("Target: " + target, File.ReadAllText(download + ".recovery.txt"));
        Assert.Equal(Hash, UpdateImagePublication.VerifiedHash(download));
    }

    // ---- UninstallWorkflow and InstallerExitCodes ----

    [Fact]
    public void DeferredStartWritesItsReceiptAndRecordsALaunchFailure()
    {
        string receipt = Path.Combine(_dir, "receipt.json");
        // A launcher that reports success gives 997 and leaves a Pending receipt with the
        // operation id.
        Assert.Equal(997, UninstallWorkflow.StartDeferred(receipt, () => true, new() { OperationId = "a" }));
        Assert.Equal(("Pending", "a"), (UninstallWorkflow.ReadReceipt(receipt).State, UninstallWorkflow.ReadReceipt(receipt).OperationId));

        // A throwing launcher records Failed with its code and message. A launcher that returns
        // false gives 1.
        Assert.Equal(5, UninstallWorkflow.StartDeferred(receipt, () => throw new UnauthorizedAccessException("denied")));
        var failed = UninstallWorkflow.ReadReceipt(receipt);
        Assert.Equal(("Failed", 5, "denied"), (failed.State, failed.ExitCode, failed.Error));
        Assert.Equal(1, UninstallWorkflow.StartDeferred(receipt, () => false));
    }

    [Fact]
    public void CompletionRemovesIntegrationThenFilesThenMetadataAndRetriesWhenBusy()
    {
        string image = Write("app/ZalvoDor.exe", "x"), unrelated = Write("app/notes.txt", "keep");
        var order = new List<string>();
        // Integration is removed while the image still exists, then the files, then the metadata.
        // The first metadata call fails as busy, and the second attempt, made with no wait,
        // succeeds.
        int code = UninstallWorkflow.CompleteDeferred(Path.Combine(_dir, "app"), ["ZalvoDor.exe"], () =>
        {
            order.Add("metadata:" + File.Exists(image));
            if (order.Count == 2) throw new IOException("in use") { HResult = unchecked((int)0x80070020) };
        }, attempts: 2, retryMilliseconds: 0, removeIntegration: () => order.Add("integration:" + File.Exists(image)));
        Assert.Equal(0, code);
        Assert.Equal(["integration:True", "metadata:False", "metadata:False"], order);
        Assert.True(File.Exists(unrelated));
    }

    [Fact]
    public void CompletionRefusesOwnedFilesUnderALinkedFolder()
    {
        string real = Write("elsewhere/ZalvoDor.exe", "x");
        Directory.CreateDirectory(Path.Combine(_dir, "app"));
        Directory.CreateSymbolicLink(Path.Combine(_dir, "app", "bin"), Path.GetDirectoryName(real)!);
        bool touched = false;
        // An owned file reached through a symbolic link refuses the whole completion with 1625,
        // before any callback or deletion.
        Assert.Equal(1625, UninstallWorkflow.CompleteDeferred(Path.Combine(_dir, "app"), ["bin/ZalvoDor.exe"], () => touched = true,
            removeIntegration: () => touched = true));
        Assert.True(File.Exists(real) && !touched);
    }

    [Fact]
    public void ExitCodesFollowTheFailureKind()
    {
        // Win32 codes pass through and access denied is 5. This locked-file HResult gives 1618,
        // and any other IO error gives 1.
        Assert.Equal(1223, InstallerExitCodes.FromException(new Win32Exception(1223)));
        Assert.Equal(5, InstallerExitCodes.FromException(new UnauthorizedAccessException()));
        Assert.Equal(1618, InstallerExitCodes.FromException(new IOException("locked") { HResult = unchecked((int)0x80070021) }));
        Assert.Equal(1, InstallerExitCodes.FromException(new IOException("disk")));
    }

    [Fact]
    public void DirectoryLeaseIsSharedBySpellingsAndRefusedToOtherThreads()
    {
        string first = Path.Combine(_dir, "one"), second = Path.Combine(_dir, "two");
        int Elsewhere(Func<int> work)
        {
            int result = 0;
            var thread = new Thread(() => result = work());
            thread.Start();
            thread.Join();
            return result;
        }
        // The lease is held on this thread while another thread tries the same folder under
        // another spelling, and also an unrelated folder.
        using (InstallerExitCodes.Acquire("ZalvoDorTest", first))
        {
            Assert.Equal(1618, Elsewhere(() =>
            {
                // one\. names the same folder as one, so the lease is refused, and the refusal
                // maps to 1618.
                var error = Failure(() => InstallerExitCodes.Acquire("ZalvoDorTest", first + Path.DirectorySeparatorChar + ".").Dispose());
                using var independent = InstallerExitCodes.Acquire("ZalvoDorTest", second);
                return InstallerExitCodes.FromException(error);
            }));
        }
        // Once the lease is released, another thread can take it.
        Assert.Equal(0, Elsewhere(() => { InstallerExitCodes.Acquire("ZalvoDorTest", first).Dispose(); return 0; }));
    }

    // ---- InstalledImagePublication + InstallationIntegration.Register ----

    private sealed class FakeRegistry : IRegistry
    {
        /// <summary>
        /// Key paths and value names compare case-insensitively, like the Windows registry.
        /// </summary>
        internal readonly Dictionary<string, Dictionary<string, RegistryValue>> Keys = new(StringComparer.OrdinalIgnoreCase);
        public bool KeyExists(string path) => Keys.ContainsKey(path);
        public RegistryValue? ReadValue(string path, string name) => Keys.TryGetValue(path, out var v) && v.TryGetValue(name, out var value) ? value : null;
        public void WriteValue(string path, string name, RegistryValue value)
        {
            if (!Keys.ContainsKey(path)) Keys[path] = new(StringComparer.OrdinalIgnoreCase);
            Keys[path][name] = value;
        }
        public void DeleteValue(string path, string name) { if (Keys.TryGetValue(path, out var v)) v.Remove(name); }
        public void DeleteKeyIfEmpty(string path) { if (Keys.TryGetValue(path, out var v) && v.Count == 0) Keys.Remove(path); }
    }

    [Fact]
    public void NewInstallRollbackRemovesImageShortcutAndStartMenuFolder()
    {
        var registry = new FakeRegistry();
        string installed = Path.Combine(_dir, "installed"), target = Path.Combine(installed, "ZalvoDor.exe"), menu = Path.Combine(_dir, "menu");
        // The callback creates the shortcut and a PATH entry, then fails. Everything created must
        // be rolled back, including registry keys left empty.
        Failure(() => InstalledImagePublication.Publish(Write("source.exe", "new"), target, () =>
            Register(registry, "Product", "Uninstall", false, installed, menu, [Path.Combine(menu, "ZalvoDor.lnk")], () =>
            {
                Directory.CreateDirectory(menu);
                File.WriteAllText(Path.Combine(menu, "ZalvoDor.lnk"), "link");
                registry.WriteValue("Environment", "Path", new RegistryValue(CommandLinePath.WithEntry("", installed), RegistryValueKind.ExpandString));
                throw new IOException("late failure");
            })));
        Assert.False(File.Exists(target) || Directory.Exists(menu) || Directory.Exists(installed));
        Assert.Empty(registry.Keys);
    }

    // ---- CommandLinePath, ImmutablePowerShell, UninstallCompletion ----

    [Fact]
    public void PathEntryIsAppendedOnceWithEmptyEntriesDropped()
    {
        // When appending, empty entries are dropped and the others are kept as written, spaces
        // included.
        Assert.Equal("%SystemRoot%\\system32; C:\\Other ;C:\\Apps\\ZalvoDor", CommandLinePath.WithEntry("%SystemRoot%\\system32;; C:\\Other ", "C:\\Apps\\ZalvoDor"));
        Assert.Equal("C:\\Apps\\ZalvoDor", CommandLinePath.WithEntry("", "C:\\Apps\\ZalvoDor"));
        const string present = "C:\\Other;;\" C:\\APPS\\ZALVODOR\\\" ";
        // An existing entry that matches ignoring case, quotes or a trailing backslash leaves the
        // whole value unchanged, empty entries included.
        Assert.Equal(present, CommandLinePath.WithEntry(present, "C:\\Apps\\ZalvoDor"));
        Assert.False(CommandLinePath.SameDirectory(" ", "C:\\Apps\\ZalvoDor"));
        // A directory that only starts with the same name is a different directory.
        Assert.False(CommandLinePath.SameDirectory("C:\\Apps\\ZalvoDor2", "C:\\Apps\\ZalvoDor"));
    }

    [Fact]
    public void PowerShellArgumentsCarryTheScriptPackedWithoutQuotes()
    {
        string script = "Write-Output 'it''s'; exit 3" + new string(' ', 5000);
        string arguments = ImmutablePowerShell.Arguments(script);
        // No quote of either kind reaches the command line.
        Assert.DoesNotContain("'", arguments);
        Assert.DoesNotContain("\"", arguments);
        // Deflate makes the padded script shorter than its source.
        Assert.True(arguments.Length < script.Length);
        // The last argument is base64 of UTF-16LE text. Inside it, the script is base64 of
        // deflated UTF-8 and is run by Invoke-Expression.
        string run = Encoding.Unicode.GetString(Convert.FromBase64String(arguments.Split(' ')[^1]));
        string packed = Regex.Match(run, @"FromBase64String\('([^']+)'\)").Groups[1].Value;
        using var inflate = new System.IO.Compression.DeflateStream(new MemoryStream(Convert.FromBase64String(packed)),
            System.IO.Compression.CompressionMode.Decompress);
        Assert.Equal(script, new StreamReader(inflate, Encoding.UTF8).ReadToEnd());
        Assert.EndsWith("Invoke-Expression $s", run);
    }

    /// <summary>
    /// Failing to read a process's image path counts as not running the installed image.
    /// </summary>
    [Fact]
    public void AnUnreadableProcessImageIsNotTheInstalledOne() =>
        Assert.False(UninstallCompletion.RunsImage(() => throw new Win32Exception(5), "C:\\x.exe"));

    // ---- UpdateService, ReleaseIdentity, TrustedUpdate ----

    [Fact]
    public void ReleaseTagIsOfferedOnlyWhenNewerAndPublished()
    {
        // A "v" prefix and spaces in the JSON are accepted, and 1.3.0 is newer than 1.2.9.
        Assert.Equal("v1.3.0", UpdateService.NewerReleaseTag("{\"tag_name\": \"v1.3\",\"x\":1}".Replace("v1.3", "v1.3.0"), new Version(1, 2, 9)));
        // A tag that is not newer, a prerelease and a tag that is not a version all give null.
        Assert.Null(UpdateService.NewerReleaseTag("{\"tag_name\":\"1.2.0\"}", new Version(1, 2, 0, 7)));
        Assert.Null(UpdateService.NewerReleaseTag("{\"tag_name\":\"v2.0.0\",\"prerelease\": true}", new Version(1, 0, 0)));
        Assert.Null(UpdateService.NewerReleaseTag("{\"tag_name\":\"nightly\"}", new Version(1, 0, 0)));
    }

    [Fact]
    public void ChecksumIsReadForTheNamedAssetOnly()
    {
        // Names match ignoring case, with tab or space separators and CRLF or LF line ends. Lines
        // of any other shape are skipped.
        const string sums = "zalvodor.EXE\tABC\r\nZalvoDor-Setup.exe DEF\nbroken line with words\n";
        Assert.Equal("ABC", UpdateService.ChecksumFor(sums, "ZalvoDor.exe"));
        Assert.Equal("DEF", UpdateService.ChecksumFor(sums, "ZalvoDor-Setup.exe"));
        Assert.Null(UpdateService.ChecksumFor(sums, "Other.exe"));
    }

    [Fact]
    public void SweepRemovesOnlyThisProgramsHourOldDownloads()
    {
        string guid = Guid.NewGuid().ToString("N");
        string stale = Write($"ZalvoDor_update_{guid}.exe", ""), report = Write($"ZalvoDor_update_{guid}.exe.recovery.txt", "");
        string fresh = Write($"ZalvoDor_update_{Guid.NewGuid():N}.exe", ""), foreign = Write("ZalvoDor_update_mine.exe", "");
        // Only guid-named downloads and their reports older than an hour are removed. A fresh
        // download and an old non-guid name both stay.
        foreach (string old in new[] { stale, report, foreign }) File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-2));
        UpdateService.SweepStaleDownloads(_dir, DateTime.UtcNow);
        Assert.False(File.Exists(stale) || File.Exists(report));
        Assert.True(File.Exists(fresh) && File.Exists(foreign));
    }

    [Fact]
    public void ReleaseVersionsAndLocalFilesAreChecked()
    {
        // The "v" and leading zeros are stripped, and two-part versions are refused.
        Assert.Equal("1.2.3", ReleaseIdentity.NormalizeVersion("v01.2.3"));
        Assert.Throws<FormatException>(() => ReleaseIdentity.NormalizeVersion("1.2"));
        string file = Write("download.exe", "x");
        Assert.Equal(file, ReleaseIdentity.RequireLocalFile(file));
        string link = Path.Combine(_dir, "link.exe");
        File.CreateSymbolicLink(link, file);
        // Symbolic links and relative paths are both refused.
        Assert.Throws<SecurityException>(() => ReleaseIdentity.RequireLocalFile(link));
        Assert.Throws<SecurityException>(() => ReleaseIdentity.RequireLocalFile("download.exe"));
    }

    /// <summary>
    /// The arguments are the helper flag, base64 of the UTF-16 path, the hash and the tag, followed
    /// by the remaining fields.
    /// </summary>
    private static string[] Request(string path = "/tmp/ZalvoDor_update.exe") =>
        [TrustedUpdate.HelperArgument, Convert.ToBase64String(Encoding.Unicode.GetBytes(path)), Hash, "v1.2.0", "42", "638000000000000000", Guid.NewGuid().ToString("N")];

    [Fact]
    public void TrustedUpdateRequestIsRefusedAtEachCheck()
    {
        string[] With(int index, string value) { var request = Request(); request[index] = value; return request; }
        TrustedUpdate.ValidateRequest(Request());
        // Too few arguments are refused with no inner exception. Bad base64 wraps a
        // FormatException, and a relative path is refused by message.
        Assert.Null(Assert.Throws<SecurityException>(() => TrustedUpdate.ValidateRequest(Request()[..6])).InnerException);
        Assert.IsType<FormatException>(Assert.Throws<SecurityException>(() => TrustedUpdate.ValidateRequest(With(1, "%%%"))).InnerException);
        Assert.EndsWith("must be absolute.", Assert.Throws<SecurityException>(() => TrustedUpdate.ValidateRequest(Request("relative.exe"))).Message);
        // A malformed version throws FormatException directly, without wrapping.
        Assert.Throws<FormatException>(() => TrustedUpdate.ValidateRequest(With(3, "1.2")));
    }
}
