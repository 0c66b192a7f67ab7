/*
 * Runs a command-line self-test of the coordination between installing an image and a deferred
 * uninstall, using synthetic installations built under a folder given on the command line. The
 * scenarios run in sequence and share one report list. Each scenario appends a line and throws on
 * an unexpected outcome, and the first throw skips the rest. The report is always written to
 * installation-report.txt, and the application shuts down with exit code 0 on success or 1
 * otherwise. FakeProcesses lets each scenario choose which process id Current reports and what
 * waiting for the parent does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestInstallation
{
    /// <summary>
    /// Returns false with no side effects unless there are exactly two arguments and the switch
    /// comes first. Otherwise the self-test runs, the application is shut down, and the method
    /// returns true.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-installation") return false;
        var directory = Path.GetFullPath(args[1]);
        var report = new List<string>();
        // Starts at the failure code, so any exception leaves 1. Only reaching the end of the
        // scenarios sets it to 0.
        var result = 1;
        try
        {
            // The scenarios reuse fixed subfolder names, so a folder that already exists could
            // carry leftovers into the checks.
            if (Directory.Exists(directory)) throw new InvalidOperationException("Use a new installation test folder.");
            Directory.CreateDirectory(directory);
            ReplacementSurvivesUninstall(Path.Combine(directory, "replacement"), report, false);
            ReplacementSurvivesUninstall(Path.Combine(directory, "same-image"), report, true);
            PublicationBlocksUninstall(Path.Combine(directory, "publication-lock"), report);
            WorkerBlocksPublication(Path.Combine(directory, "worker-lock"), report);
            LeaseScopesAreIndependent(directory, report);
            result = 0;
        }
        catch (Exception error) { report.Add(error.ToString()); }
        finally
        {
            // Runs even after a failure, so the report ends with the exception text.
            File.WriteAllLines(Path.Combine(directory, "installation-report.txt"), report);
            App.Instance.Shutdown(result);
        }
        return true;
    }

    /// <summary>
    /// Starts a deferred uninstall, then republishes the target before the worker runs. The worker
    /// must return Busy, leave the republished contents in place, and call neither removal
    /// callback. With sameImage true, the republished bytes equal the original, so the check also
    /// covers an unchanged image.
    /// </summary>
    private static void ReplacementSurvivesUninstall(string folder, List<string> report, bool sameImage)
    {
        var targetDirectory = Path.Combine(folder, "installed");
        Directory.CreateDirectory(targetDirectory);
        var target = Path.Combine(targetDirectory, "ZalvoDor.exe");
        var source = Path.Combine(folder, "source.exe");
        File.WriteAllText(source, "original image");
        File.Copy(source, target);
        var processes = new FakeProcesses();
        var deferred = new DeferredUninstall(processes);
        var operation = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(folder, "staging");
        // Worker is still false here, so Current reports id 1 while staging starts.
        if (deferred.Start(source, staging, targetDirectory, ["ZalvoDor.exe"], false, operation) != UninstallWorkflow.Pending)
            throw new InvalidOperationException("The synthetic uninstall did not start.");
        var replacement = sameImage ? "original image" : "new installation";
        File.WriteAllText(source, replacement);
        TorriTor.Deployment.InstalledImagePublication.Publish(source, target, beforeCommit: () => { });
        // From this point Current reports id 2 for the RunWorker phase.
        processes.Worker = true;
        var metadataRemoved = false;
        var integrationRemoved = false;
        var executable = Path.Combine(DeferredUninstall.OperationDirectory(staging, operation), "ZalvoDor.Uninstall.exe");
        // A single integration attempt with no retry delay keeps the run short. The callbacks only
        // set flags, which record whether those phases were reached.
        var result = deferred.RunWorker(executable, staging, targetDirectory, ["ZalvoDor.exe"], false, operation,
            beforeMetadataRemoval: () => metadataRemoved = true, timeoutMilliseconds: 30000, integrationAttempts: 1,
            integrationRetryMilliseconds: 0, afterIntegrationRemoval: () => integrationRemoved = true);
        report.Add($"replacement result={result}, image remains={File.Exists(target)}, metadata removed={metadataRemoved}, integration removed={integrationRemoved}");
        var expected = sameImage ? "original image" : "new installation";
        // Passes only if the result is Busy, the target still exists with the expected text, and
        // neither callback ran.
        if (result != TorriTor.Deployment.InstallerExitCodes.Busy || !File.Exists(target) || File.ReadAllText(target) != expected || metadataRemoved || integrationRemoved)
            throw new InvalidOperationException("Deferred uninstall removed or changed a replacement installation.");
        report.Add((sameImage ? "same-byte" : "changed-image") + " replacement survives deferred uninstall PASS");
    }

    /// <summary>
    /// Starts an uninstall on another thread from inside Publish's beforeCommit callback. It must
    /// return Busy within 5 seconds, and afterwards the target must still read "image".
    /// </summary>
    private static void PublicationBlocksUninstall(string folder, List<string> report)
    {
        var targetDirectory = Path.Combine(folder, "installed");
        Directory.CreateDirectory(targetDirectory);
        var source = Path.Combine(folder, "source.exe");
        var target = Path.Combine(targetDirectory, "ZalvoDor.exe");
        File.WriteAllText(source, "image");
        var uninstallResult = -1;
        TorriTor.Deployment.InstalledImagePublication.Publish(source, target, beforeCommit: () =>
        {
            // Running the call under Task.Run and Wait(5000) turns a blocking wait into a
            // TimeoutException instead of a hang.
            var start = Task.Run(() =>
                new DeferredUninstall(new FakeProcesses()).Start(source, Path.Combine(folder, "staging"), targetDirectory, ["ZalvoDor.exe"], false, Guid.NewGuid().ToString("N")));
            if (!start.Wait(5000)) throw new TimeoutException("Uninstall waited while installation held its lease.");
            uninstallResult = start.Result;
        });
        // uninstallResult stays -1 if beforeCommit never ran, which also fails this check.
        if (uninstallResult != TorriTor.Deployment.InstallerExitCodes.Busy || File.ReadAllText(target) != "image") throw new InvalidOperationException($"Uninstall staging raced installation registration: {uninstallResult}.");
        report.Add("uninstall staging reports Busy during image publication and registration PASS");
    }

    /// <summary>
    /// Runs the worker and attempts a publication from two of its callbacks, both of which must
    /// report Busy. The worker must return 0 and remove the target. Waiting for the parent must be
    /// able to take the lease on another thread.
    /// </summary>
    private static void WorkerBlocksPublication(string folder, List<string> report)
    {
        var targetDirectory = Path.Combine(folder, "installed");
        Directory.CreateDirectory(targetDirectory);
        var source = Path.Combine(folder, "source.exe");
        var target = Path.Combine(targetDirectory, "ZalvoDor.exe");
        File.WriteAllText(source, "image");
        File.Copy(source, target);
        var processes = new FakeProcesses();
        var deferred = new DeferredUninstall(processes);
        var operation = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(folder, "staging");
        if (deferred.Start(source, staging, targetDirectory, ["ZalvoDor.exe"], false, operation) != UninstallWorkflow.Pending)
            throw new InvalidOperationException("The synthetic worker did not start.");
        processes.Worker = true;
        var duringIntegration = -1;
        var beforeMetadata = -1;
        var waitedWithoutLease = false;
        // Once this is set, Find returns a process whose WaitForExit runs the lambda instead of
        // returning true directly.
        processes.WaitForParent = () =>
        {
            var task = Task.Run(() =>
            {
                // The lease is taken and released at once. Succeeding within 5 seconds shows that
                // no lease on this target is held during the parent wait.
                using var lease = TorriTor.Deployment.InstallerExitCodes.Acquire("ZalvoDor", targetDirectory);
                return true;
            });
            if (!task.Wait(5000)) throw new TimeoutException("Worker took its lease before waiting for its parent.");
            waitedWithoutLease = task.Result;
            return true;
        };
        // Publishes on another thread and returns 0 on success or the exit code that FromException
        // maps from the exception. The 5-second wait throws rather than deadlocking if the
        // publication blocks.
        int InstallAttempt()
        {
            var task = Task.Run(() =>
            {
                try { TorriTor.Deployment.InstalledImagePublication.Publish(source, target, beforeCommit: () => { }); return 0; }
                catch (Exception error) { return TorriTor.Deployment.InstallerExitCodes.FromException(error); }
            });
            if (!task.Wait(5000)) throw new TimeoutException("Installation waited while uninstall held its lease.");
            return task.Result;
        }

        var executable = Path.Combine(DeferredUninstall.OperationDirectory(staging, operation), "ZalvoDor.Uninstall.exe");
        var result = deferred.RunWorker(executable, staging, targetDirectory, ["ZalvoDor.exe"], false, operation,
            beforeMetadataRemoval: () => beforeMetadata = InstallAttempt(),
            timeoutMilliseconds: 30000, integrationAttempts: 1, integrationRetryMilliseconds: 0,
            afterIntegrationRemoval: () => duringIntegration = InstallAttempt());
        report.Add($"worker result={result}, installer during integration={duringIntegration}, installer before metadata={beforeMetadata}");
        // waitedWithoutLease stays false if Find was never asked for the parent, which also fails
        // the test.
        if (result != 0 || duringIntegration != TorriTor.Deployment.InstallerExitCodes.Busy || beforeMetadata != TorriTor.Deployment.InstallerExitCodes.Busy || File.Exists(target) || !waitedWithoutLease)
            throw new InvalidOperationException("Installation raced the deferred worker's cleanup transaction.");
        report.Add("worker holds the lifecycle lease through integration, image and metadata removal PASS");
        report.Add("worker waits for its parent before acquiring the lifecycle lease PASS");
    }

    /// <summary>
    /// Holds a lease on scope-one, then on another thread acquires an alternate spelling of that
    /// path. For example, C:\t\scope-one becomes C:\T\SCOPE-ONE\. and must fail with Busy. A lease
    /// on scope-two must then succeed, and blocking on it fails the 5-second wait.
    /// </summary>
    private static void LeaseScopesAreIndependent(string folder, List<string> report)
    {
        var first = Path.Combine(folder, "scope-one");
        var second = Path.Combine(folder, "scope-two");
        using (TorriTor.Deployment.InstallerExitCodes.Acquire("ZalvoDor", first))
        {
            var task = Task.Run(() =>
            {
                int attempt;
                try
                {
                    using (TorriTor.Deployment.InstallerExitCodes.Acquire(
                        "ZalvoDor", first.ToUpperInvariant() + Path.DirectorySeparatorChar + ".")) attempt = 0;
                }
                catch (Exception error) { attempt = TorriTor.Deployment.InstallerExitCodes.FromException(error); }
                using var independent = TorriTor.Deployment.InstallerExitCodes.Acquire("ZalvoDor", second);
                return attempt;
            });
            if (!task.Wait(5000) || task.Result != TorriTor.Deployment.InstallerExitCodes.Busy)
                throw new InvalidOperationException("Lifecycle leases did not normalize or separate target scopes.");
            report.Add("same target spellings share a lease; independent target directories do not block PASS");
        }
    }

    /// <summary>
    /// Start always reports success without launching anything. Find returns null while
    /// WaitForParent is unset.
    /// </summary>
    private sealed class FakeProcesses : IInstallRelaunchProcesses
    {
        public bool Worker { get; set; }
        public Func<bool>? WaitForParent { get; set; }
        /// <summary>
        /// The reported id depends on Worker: 2 when it is true, 1 otherwise.
        /// </summary>
        public IInstallRelaunchProcess Current() => new FakeProcess(Worker ? 2 : 1);
        public IInstallRelaunchProcess? Find(int id) => WaitForParent is null ? null : new FakeProcess(id, WaitForParent);
        public bool Start(System.Diagnostics.ProcessStartInfo start) => true;
    }

    private sealed class FakeProcess(int id, Func<bool>? wait = null) : IInstallRelaunchProcess
    {
        public int Id => id;
        public long CreationFileTime => 123456;
        /// <summary>
        /// Ignores the timeout. Without a wait callback it reports an immediate exit.
        /// </summary>
        public bool WaitForExit(int milliseconds) => wait?.Invoke() ?? true;
        public void Dispose() { }
    }
}
