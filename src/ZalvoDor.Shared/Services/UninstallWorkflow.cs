using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using TorriTor.Deployment;

namespace ZalvoDor.Services;


/// <summary>Transactional elevation and completion helpers shared by every TorriTor application.</summary>
internal static class UninstallWorkflow
{
    /// <summary>Exit code 997, ERROR_IO_PENDING, was reported after launching the pinned completion process.</summary>
    public const int Pending = 997;

    /// <summary>Writes the request and launches one completion helper.</summary>
    public static int StartDeferred(string receiptPath, Func<bool> launch,
        Receipt? receipt = null)
    {
        receipt ??= new Receipt();
        // The receipt is written before launch so the launched helper can read it. A launch that
        // returns false throws into the catch, which records the failure the same way as a launch
        // exception.
        WriteReceipt(receiptPath, receipt);
        try
        {
            return launch() ? Pending : throw new InvalidOperationException(
                "The deferred uninstall process did not start.");
        }
        catch (Exception exception)
        {
            receipt.State = "Failed";
            receipt.ExitCode = InstallerExitCodes.FromException(exception);
            receipt.Error = exception.Message;
            WriteReceipt(receiptPath, receipt);
            return receipt.ExitCode;
        }
    }

    /// <summary>Reads the request written by <see cref="StartDeferred"/>.</summary>
    public static Receipt ReadReceipt(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream);
        // The share flags let a writer replace the receipt during the read. A JSON literal null
        // deserializes to null and is rejected.
        return System.Text.Json.JsonSerializer.Deserialize<Receipt>(reader.ReadToEnd()) ??
            throw new InvalidDataException("The uninstall receipt is empty.");
    }

    /// <summary>Replaces a receipt after staging a uniquely named sibling file.</summary>
    public static void WriteReceipt(string path, Receipt receipt)
    {
        receipt.UpdatedUtc = DateTime.UtcNow;
        // The staging name is path + "." + 32 hex digits. CreateNew guarantees that no other
        // writer's staging file is reused.
        string staging = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream stream = new(staging, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(receipt));
                stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            }
            // The content is complete and flushed before it takes the receipt's name, so path
            // never holds a partial write. The finally block removes the staging file only when
            // Replace or Move did not consume it.
            if (File.Exists(path)) File.Replace(staging, path, null);
            else File.Move(staging, path);
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    /// <summary>Launches machine elevation only outside an administrator token and returns the helper exit.</summary>
    public static int? RequestElevation(bool machine, Func<bool> elevated, Func<Process?> launch,
        Action<Exception> report, int waitMilliseconds = Timeout.Infinite)
    {
        // Null means elevation is not needed here: either the scope is user or the token is
        // already elevated.
        if (!machine) return null;
        try
        {
            if (elevated()) return null;
            using Process process = launch() ?? throw new InvalidOperationException(
                "The administrator uninstall process did not start.");
            // A timeout is reported as Busy. A cancelled elevation (1223) is returned without
            // calling report.
            if (!process.WaitForExit(waitMilliseconds))
                throw new Win32Exception(InstallerExitCodes.Busy, "The administrator uninstall process has not finished.");
            return process.ExitCode;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) { return 1223; }
        catch (Exception exception)
        {
            // A throwing report callback is ignored so the mapped exit code is still returned.
            try { report(exception); } catch { }
            return InstallerExitCodes.FromException(exception);
        }
    }

    /// <summary>Deletes only exact canonical literal-owned files, then optional metadata.</summary>
    public static int CompleteDeferred(string directory, string[] ownedFiles, Action removeMetadata,
        int attempts = 30, int retryMilliseconds = 1000, Action<Exception>? report = null,
        Action? removeIntegration = null)
    {
        try
        {
            if (attempts < 1 || retryMilliseconds < 0) throw new ArgumentOutOfRangeException();
            // Canonical one-to-one names prove owned literal names before auxiliary integration or metadata changes.
            string[] initial = InstalledFileCleanup.OwnedPaths(directory, ownedFiles);
            // A count that differs from the request returns 1625 before any integration, file or
            // metadata change.
            if (initial.Length != ownedFiles.Length) return 1625;
            if (removeIntegration != null) removeIntegration();
            // Only a Busy IOException that is not on the final attempt is retried; the last
            // failure falls through to the outer catch. For example, 30 attempts at 1000 ms allow
            // at most 29 sleeps, about 29 seconds.
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    string[] paths = InstalledFileCleanup.OwnedPaths(directory, ownedFiles);
                    // The owned set is recomputed on every attempt, and a changed count aborts
                    // with 1625.
                    if (paths.Length != initial.Length) return 1625;
                    foreach (string path in paths) DeleteLiteral(path);
                    // Metadata is removed only after every owned path is confirmed absent. Any
                    // file that remains returns 1 with the metadata kept.
                    foreach (string path in paths) if (!Absent(path)) return 1;
                    removeMetadata();
                    return 0;
                }
                catch (IOException exception) when (attempt + 1 < attempts &&
                    InstallerExitCodes.FromException(exception) == InstallerExitCodes.Busy)
                { Thread.Sleep(retryMilliseconds); }
            }
        }
        catch (Exception exception)
        {
            report?.Invoke(exception);
            return InstallerExitCodes.FromException(exception);
        }
        return 1;
    }

    /// <summary>True only when the path is genuinely absent; other I/O failures are not clean absence.</summary>
    public static bool Absent(string path)
    {
        // Other exceptions, such as access denied, propagate instead of counting as absent.
        try { File.GetAttributes(path); return false; }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
    }

    /// <summary>Deletes one owned file and verifies its literal path is absent afterward.</summary>
    public static void DeleteLiteral(string path)
    {
        if (Absent(path)) return;
        try { File.Delete(path); }
        // The absence check and delete are not atomic. A peer removing the same
        // literal name after Absent(path) is success, not a false cleanup conflict.
        catch (FileNotFoundException) { if (!Absent(path)) throw; }
        catch (DirectoryNotFoundException) { if (!Absent(path)) throw; }
        // This final check catches a delete that reported success while the name still exists.
        if (!Absent(path)) throw new IOException("An owned file remains after removal: " + path);
    }

    /// <summary>
    /// This JSON request is shared with the completion process. It defaults to State "Pending" with
    /// ExitCode 997.
    /// </summary>
    public sealed class Receipt
    {
        public bool Machine { get; set; }
        public int ParentId { get; set; }
        public long ParentCreationFileTime { get; set; }
        public bool MetadataRemoved { get; set; }
        public string State { get; set; } = "Pending";
        public int ExitCode { get; set; } = Pending;
        public string Error { get; set; } = "";
        public string[] RemainingFiles { get; set; } = [];
        public string OperationId { get; set; } = "";
        public string TargetDirectory { get; set; } = "";
        public string ImageHash { get; set; } = "";
        public string[] TargetFiles { get; set; } = [];
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    }
}
