/*
 * Removes an installation in two processes so that the requesting program can exit before its own
 * files are deleted. Start validates the operation id, takes the install lease, copies a worker
 * executable into a per-operation staging folder, records a receipt and launches that copy with
 * matching arguments. RunWorker, running as the copy, checks that its path and arguments agree
 * with the receipt and waits for the requesting process to exit. It then retakes the lease and
 * compares the owned files' identity with the receipt's. Only when they match does it remove PATH
 * entries, shortcuts, registry metadata and owned files, and it writes the outcome back into the
 * receipt.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;
using TorriTor.Deployment;
using ZalvoDor.Native;

namespace ZalvoDor.Services;

/// <summary>
/// Uninstall that finishes after the requesting process exits: <see cref="Start"/> leaves a receipt and starts a
/// worker copy; the worker removes the installation only if it is still the one the request saw.
/// </summary>
internal sealed class DeferredUninstall(IInstallRelaunchProcesses processes)
{
    /// <summary>
    /// First worker argument; the rest follow in the order Start builds them and RunWorker receives
    /// them.
    /// </summary>
    internal const string WorkerArgument = "/deferred-uninstall";
    private const string Product = "ZalvoDor";
    private const string WorkerName = "ZalvoDor.Uninstall.exe";
    private const string ReceiptName = "receipt.json";
    private const string ProductKey = @"Software\ZalvoDor";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalvoDor";
    /// <summary>
    /// Only these named values are deleted; any other value keeps its key alive in RemoveMetadata.
    /// </summary>
    private static readonly string[] ProductValues = ["Installed", "InstallPath", "Version"];
    private static readonly string[] UninstallValues =
        ["DisplayName", "DisplayVersion", "Publisher", "InstallLocation", "DisplayIcon", "UninstallString", "QuietUninstallString", "NoModify", "NoRepair"];

    /// <summary>
    /// Only the 32-hex-digit "N" form is accepted, so the id cannot hold separators or "..". A
    /// hyphenated GUID or any other text throws instead of naming a folder.
    /// </summary>
    internal static string OperationDirectory(string staging, string operationId) =>
        Guid.TryParseExact(operationId, "N", out _) ? Path.Combine(Path.GetFullPath(staging), operationId)
            : throw new ArgumentException("The uninstall operation id is invalid.", nameof(operationId));

    /// <summary>Copies the worker, writes the receipt and starts the worker: 997, or 1618 at once while the installation is busy.</summary>
    internal int Start(string source, string staging, string targetDirectory, string[] ownedFiles, bool machine, string operationId)
    {
        // Every failure, including a refused lease, becomes an exit code through FromException
        // rather than an exception.
        try
        {
            string directory = OperationDirectory(staging, operationId);
            // Held until Start returns, so the identity hash, receipt write and worker launch see
            // a stable installation.
            using var lease = InstallerExitCodes.Acquire(Product, targetDirectory);
            Directory.CreateDirectory(directory);
            string worker = Path.Combine(directory, WorkerName);
            ExecutableDeployment.Install(source, worker);
            // Id and creation time together let the worker tell the requester from a later process
            // reusing its id.
            using var current = processes.Current();
            var receipt = new UninstallWorkflow.Receipt
            {
                Machine = machine, ParentId = current.Id, ParentCreationFileTime = current.CreationFileTime,
                OperationId = operationId, TargetDirectory = Path.GetFullPath(targetDirectory),
                ImageHash = Identity(targetDirectory, ownedFiles), TargetFiles = ownedFiles,
            };
            var start = new ProcessStartInfo(worker) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory };
            // The worker receives the full staging and target paths, so relative inputs mean the
            // same folder to both processes.
            foreach (string argument in new[] { WorkerArgument, Path.GetFullPath(staging), receipt.TargetDirectory, machine ? "machine" : "user", operationId }.Concat(ownedFiles))
                start.ArgumentList.Add(argument);
            return UninstallWorkflow.StartDeferred(Path.Combine(directory, ReceiptName), () => processes.Start(start), receipt);
        }
        catch (Exception error) { return InstallerExitCodes.FromException(error); }
    }

    /// <summary>
    /// The worker: waits for the requesting process without the lease, then under the lease removes the
    /// integration, the owned files and the metadata of <paramref name="targetDirectory"/>, unless the image was
    /// replaced since <see cref="Start"/> (1618, nothing touched).
    /// </summary>
    internal int RunWorker(string executable, string staging, string targetDirectory, string[] ownedFiles, bool machine,
        string operationId, Action? beforeMetadataRemoval = null, int timeoutMilliseconds = 60000, int integrationAttempts = 30,
        int integrationRetryMilliseconds = 1000, Action? afterIntegrationRemoval = null)
    {
        // Set before the read so that the catch block knows where to write a failure once a
        // receipt exists.
        string receiptPath = "";
        UninstallWorkflow.Receipt? receipt = null;
        try
        {
            string directory = OperationDirectory(staging, operationId);
            receiptPath = Path.Combine(directory, ReceiptName);
            receipt = UninstallWorkflow.ReadReceipt(receiptPath);
            // Refuses to run from anywhere but its own operation folder's copy.
            if (!string.Equals(Path.GetFullPath(executable), Path.Combine(directory, WorkerName), StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("The uninstall worker must run from its operation folder.");
            // The command line must repeat the receipt exactly, with owned files in the same
            // order, so arguments cannot retarget the removal.
            if (receipt.OperationId != operationId || receipt.Machine != machine || !receipt.TargetFiles.SequenceEqual(ownedFiles)
                || !string.Equals(receipt.TargetDirectory, Path.GetFullPath(targetDirectory), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The uninstall worker does not match its receipt.");
            // A missing parent, or a process whose creation time differs because its id was
            // reused, is not waited for. Only the real requester still running after the timeout
            // yields Busy.
            using (var parent = processes.Find(receipt.ParentId))
                if (parent is not null && parent.CreationFileTime == receipt.ParentCreationFileTime && !parent.WaitForExit(timeoutMilliseconds))
                    return Finish(receipt, receiptPath, InstallerExitCodes.Busy, "The uninstalling program is still running.");
            // Taken only after the wait, so the lease is not held while waiting for the requester.
            using var lease = InstallerExitCodes.Acquire(Product, targetDirectory);
            // Any content or file-id change in an owned file since Start stops the worker before
            // anything is removed.
            if (Identity(targetDirectory, ownedFiles) != receipt.ImageHash)
                return Finish(receipt, receiptPath, InstallerExitCodes.Busy, "The installation was replaced after the uninstall request.");
            string error = "";
            int code = UninstallWorkflow.CompleteDeferred(targetDirectory, ownedFiles,
                () =>
                {
                    beforeMetadataRemoval?.Invoke();
                    RemoveMetadata(machine, targetDirectory);
                    // Recorded only after RemoveMetadata returns without throwing.
                    receipt.MetadataRemoved = true;
                },
                integrationAttempts, integrationRetryMilliseconds, failure => error = failure.Message,
                () =>
                {
                    RemoveIntegration(machine, targetDirectory);
                    afterIntegrationRemoval?.Invoke();
                });
            // Lists owned files still present, so the receipt shows leftovers even on partial
            // success.
            receipt.RemainingFiles = InstalledFileCleanup.OwnedPaths(targetDirectory, ownedFiles).Where(path => !UninstallWorkflow.Absent(path)).ToArray();
            return Finish(receipt, receiptPath, code, error);
        }
        catch (Exception error)
        {
            int code = InstallerExitCodes.FromException(error);
            if (receipt is not null)
                try { Finish(receipt, receiptPath, code, error.Message); } catch { }
            return code;
        }
    }

    private static int Finish(UninstallWorkflow.Receipt receipt, string path, int code, string error)
    {
        // Any nonzero code, including Busy, is recorded as Failed.
        receipt.State = code == 0 ? "Completed" : "Failed";
        receipt.ExitCode = code;
        receipt.Error = error;
        UninstallWorkflow.WriteReceipt(path, receipt);
        return code;
    }

    /// <summary>The owned files' content hashes and file ids: a replacement differs even when its bytes are the same.</summary>
    private static string Identity(string targetDirectory, string[] ownedFiles) =>
        string.Join(";", InstalledFileCleanup.OwnedPaths(targetDirectory, ownedFiles).Select(path =>
        {
            // A missing file still contributes a token, so one appearing later changes the
            // identity.
            if (!File.Exists(path)) return "absent";
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!Win32.GetFileInformationByHandle(file.SafeFileHandle, out var info))
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            // Each entry is 64 hex digits of SHA-256, a colon, then 24 hex digits of volume serial
            // and file index. An identical copy on a new file index therefore compares unequal.
            return Convert.ToHexString(SHA256.HashData(file)) + ":" + info.VolumeSerialNumber.ToString("X8")
                + info.FileIndexHigh.ToString("X8") + info.FileIndexLow.ToString("X8");
        }));

    private static RegistryKey Hive(bool machine) => machine ? Registry.LocalMachine : Registry.CurrentUser;

    /// <summary>True when the product's uninstall entry names this folder; another installation's entry is left alone.</summary>
    private static bool Registered(bool machine, string targetDirectory)
    {
        // A missing key or a non-string InstallLocation counts as not registered.
        using var key = Hive(machine).OpenSubKey(UninstallKey);
        return key?.GetValue("InstallLocation") is string location && CommandLinePath.SameDirectory(location, targetDirectory);
    }

    /// <summary>The folder's PATH entries, and the shortcuts when the registration is this folder's.</summary>
    private static void RemoveIntegration(bool machine, string targetDirectory)
    {
        // Opened writable; the machine PATH lives under the system hive, the user PATH under the
        // user's Environment key.
        using (var environment = Hive(machine).OpenSubKey(machine
            ? @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment" : "Environment", true))
        {
            var before = environment?.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (environment is not null) CommandLinePath.RemoveFrom(environment, targetDirectory);
            // object.Equals treats two nulls as equal, so the broadcast happens only when the Path
            // value actually changed.
            if (!Equals(before, environment?.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames)))
                CommandLinePath.BroadcastEnvironmentChange();
        }
        // PATH entries for this folder go regardless; shortcuts go only when the uninstall entry
        // names this folder.
        if (!Registered(machine, targetDirectory)) return;
        string menu = Path.Combine(Environment.GetFolderPath(machine
            ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), "ZalvoDor");
        InstallationFiles.RemoveShortcut(Path.Combine(menu, "ZalvoDor.lnk"));
        // Only a per-user install removes a desktop shortcut.
        if (!machine)
            InstallationFiles.RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZalvoDor.lnk"));
        InstallationFiles.RemoveEmpty(menu);
    }

    /// <summary>The product and uninstall values, then their keys when nothing else is left in them.</summary>
    private static void RemoveMetadata(bool machine, string targetDirectory)
    {
        // Another installation's registration is left untouched.
        if (!Registered(machine, targetDirectory)) return;
        var hive = Hive(machine);
        foreach (var (path, names) in new[] { (ProductKey, ProductValues), (UninstallKey, UninstallValues) })
        {
            using (var key = hive.OpenSubKey(path, true))
            {
                if (key is null) continue;
                foreach (string name in names) key.DeleteValue(name, false);
                // Leaving the using block closes the key before DeleteSubKey, and a key with other
                // values or subkeys is kept.
                if (key.ValueCount != 0 || key.SubKeyCount != 0) continue;
            }
            hive.DeleteSubKey(path, false);
        }
    }
}
