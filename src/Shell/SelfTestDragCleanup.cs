/*
 * Runs a drag-session cleanup self-test against a throwaway root folder. It builds session
 * directories that are stale, recent, lock-held, in use by a reader, or outside the session
 * naming, and then checks what ImageDrag.Initialize and ImageDrag.ReclaimAbandoned keep or remove.
 * After releasing the handles, it checks that the periodic sweep reclaims those sessions. A real
 * transfer made by ImageDrag.CreateTransfer must then keep its PNG through a sweep and be gone
 * only after ImageDrag.Cleanup. Results go to a report file, and the app shuts down with 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestDragCleanup
{
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-drag-cleanup")
        {
            return false;
        }

        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        var report = new List<string>();
        int result = 1;
        try
        {
            string root = Path.Combine(folder, "ZalvoDor-Drag");
            Directory.CreateDirectory(root);
            // Directories already in the root before the test are recorded so the test can check
            // that no sweep deletes them.
            string[] preservedReparseFixtures = Directory.GetDirectories(root);
            // Makes a session directory containing one 3-byte PNG; when old is true, both the file
            // and the directory are back-dated two days, past the 24-hour limit the failure
            // messages state.
            string directory(bool old, string? name = null)
            {
                string path = Path.Combine(root, name ?? Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(path);
                string file = Path.Combine(path, "ZalvoDor " + Guid.NewGuid().ToString("N") + ".png");
                File.WriteAllBytes(file, [1, 2, 3]);
                if (old)
                {
                    File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-2));
                    Directory.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-2));
                }
                return path;
            }

            string stale = directory(true);
            string recent = directory(false);
            string liveParent = directory(true);
            string locked = directory(true);
            string unrelated = directory(true, "unrelated");
            // FileShare.Read keeps the lock file held while others may read it. Creating the file
            // refreshes its timestamps and the directory's write time, so both are back-dated
            // again below.
            using var stream = new FileStream(Path.Combine(liveParent, ".session.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            File.SetLastWriteTimeUtc(stream.Name, DateTime.UtcNow.AddDays(-2));
            Directory.SetLastWriteTimeUtc(liveParent, DateTime.UtcNow.AddDays(-2));
            // An open read handle on the only PNG stands in for a consumer still reading the
            // dropped file.
            using var consumer = File.Open(Directory.GetFiles(locked).Single(), FileMode.Open, FileAccess.Read, FileShare.Read);
            ImageDrag.Initialize(root);
            // Only the stale directory is expected to be removed at startup; every other fixture
            // must still hold exactly one PNG.
            if (Directory.Exists(stale)) throw new InvalidOperationException("Startup retained an abandoned plaintext drag session older than 24 hours.");
            foreach (string preserved in new[] { recent, liveParent, locked, unrelated })
            {
                if (!Directory.Exists(preserved) || Directory.GetFiles(preserved, "*.png").Length != 1) throw new InvalidOperationException("Cleanup removed an active, recent, locked or unrelated session.");
            }
            report.Add("abandoned removed; recent, live, locked and unrelated sessions preserved PASS");
            // Both handles are released here, before the using scope ends, so the next sweep sees
            // the sessions as released; the later implicit Dispose does nothing more.
            stream.Dispose();
            consumer.Dispose();
            ImageDrag.ReclaimAbandoned();
            if (Directory.Exists(liveParent) || Directory.Exists(locked)) throw new InvalidOperationException("Released sessions were not reclaimed on the periodic sweep.");
            foreach (string preserved in preservedReparseFixtures)
            {
                if (!Directory.Exists(preserved)) throw new InvalidOperationException("Cleanup traversed a supplied reparse fixture.");
            }
            report.Add("periodic sweep retries released owners and consumers PASS");
            using (var ownedTransfer = ImageDrag.CreateTransfer(BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 }, 4)))
            {
                ownedTransfer.Completed = true;
            }
            // The new transfer's directory is found as the only one not already known. Single
            // throws if the transfer made no directory or more than one.
            string successful = Directory.GetDirectories(root).Except(new[] { recent, liveParent, locked, unrelated }.Concat(preservedReparseFixtures)).Single();
            if (Directory.GetFiles(successful, "*.png").Length != 1) throw new InvalidOperationException("Successful Drop did not retain its PNG for the consumer.");
            foreach (string file in Directory.GetFiles(successful))
            {
                // A Drop can still be running after the release deadline; the
                // periodic owner sweep must retain a non-expired transfer.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-2));
            }
            // The directory is back-dated as well, so age alone would mark it as abandoned.
            Directory.SetLastWriteTimeUtc(successful, DateTime.UtcNow.AddDays(-2));
            ImageDrag.ReclaimAbandoned();
            if (!Directory.Exists(successful)) throw new InvalidOperationException("The periodic sweep removed the current session.");
            ImageDrag.Cleanup();
            if (Directory.Exists(successful)) throw new InvalidOperationException("Normal exit retained its drag session.");
            report.Add("successful Drop keeps PNG until normal exit PASS");
            result = 0;
        }
        catch (Exception ex)
        {
            report.Add(ex.ToString());
        }
        File.WriteAllLines(Path.Combine(folder, "drag-cleanup-report.txt"), report);
        App.Instance.Shutdown(result);
        // Returns true even after a failure, because the switch was recognised and the outcome is
        // carried by the exit code and report.
        return true;
    }
}
