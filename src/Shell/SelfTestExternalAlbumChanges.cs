/*
 * Tests an album change made from outside the running app, using two processes. The parent opens a
 * fresh album with QR reading and background work on, then starts this same program as a child
 * that commits one capture into the shared library folder and exits. The parent then polls for
 * about five seconds, requiring the capture to appear in its item query and its Changed event to
 * have fired. With the after-export-failure option, a failed SetPassword is forced first, so the
 * parent must still pick up the external write after that recovery.
 */
using ZalvoDor.Services;
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalvoDor.Shell;

/// <summary>
/// Commits a valid CLI album change while the real app bridge is otherwise idle. It must not
/// wait for a second local folder change, or for the timer-started file worker to publish first.
/// </summary>
internal static class SelfTestExternalAlbumChanges
{
    internal static bool TryRun(string[] args)
    {
        // Fewer than three arguments, or any other first argument, returns false.
        if (args.Length < 3 || args[0] is not ("--selftest-external-album" or "--selftest-external-album-child")) return false;
        // RunAsync is started without being awaited, and it shuts the application down itself when
        // it ends.
        _ = RunAsync(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]),
            args[0].EndsWith("-child", StringComparison.Ordinal), args.Contains("--after-export-failure"));
        return true;
    }

    private static async Task RunAsync(string folder, string imagePath, bool child, bool afterExportFailure)
    {
        var report = new List<string>();
        int code = 1;
        try
        {
            // The parent needs a new folder, while the child reuses the parent's.
            if (!child && Directory.Exists(folder))
                throw new InvalidOperationException("Use a new external album test folder.");
            Directory.CreateDirectory(folder);
            // Each process gets its own settings folder but the same library and native cache
            // folders, so the child writes into the album the parent has open.
            Settings.UseFolder(Path.Combine(folder, child ? "child-settings" : "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            // The child runs no background work and only commits its one capture.
            CaptureLibrary.BackgroundWork = !child;
            if (child)
            {
                if (!CaptureLibrary.TryAddNowFromCli(ImageOutput.Load(imagePath), DateTime.Now, "region", "External capture", null, out _))
                    throw new InvalidOperationException(CaptureLibrary.LoadError ?? "Child album write failed.");
                code = 0;
                // Returning here still runs finally, so the child writes child-report.txt and
                // exits with 0.
                return;
            }
            CaptureLibrary.QrReadingEnabled = true;
            if (!await CaptureLibrary.BeginOpen()) throw new InvalidOperationException("Album did not open.");
            await CaptureLibrary.ScanQrAsync();
            await Task.Delay(200);
            if (afterExportFailure)
            {
                // Reads the album key from Library.key, unprotected for the current user with the
                // same entropy bytes, to open a second connection to the same database.
                string canonicalKey = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(Path.Combine(folder, "library", "Library.key")),
                    "ZalvoDor.Library.v1"u8.ToArray(), DataProtectionScope.CurrentUser));
                // Pooling is off and the using scope ends with this block, so the raw connection
                // is fully closed before the child starts.
                using var raw = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = CaptureLibrary.FilePath,
                    Password = canonicalKey,
                    Pooling = false,
                }.ToString());
                raw.Open();
                // The collation exists only on this connection, while a table using it is in the
                // file. SetPassword must then throw SqliteException and leave the album open.
                raw.CreateCollation("synthetic_external_fault", (left, right) => string.CompareOrdinal(left, right));
                using var command = raw.CreateCommand();
                command.CommandText = "CREATE TABLE export_fault(value TEXT COLLATE synthetic_external_fault)";
                command.ExecuteNonQuery();
                bool rejected = false;
                try { CaptureLibrary.SetPassword("synthetic password"); }
                catch (SqliteException) { rejected = true; }
                if (!rejected || !CaptureLibrary.IsOpen) throw new InvalidOperationException("Password export fixture did not recover its original album.");
                // Dropping the table restores the original schema for the rest of the test.
                command.CommandText = "DROP TABLE export_fault";
                command.ExecuteNonQuery();
            }
            int changes = 0;
            // Interlocked and Volatile keep the count correct if Changed fires on another thread.
            CaptureLibrary.Changed += () => Interlocked.Increment(ref changes);
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            start.ArgumentList.Add("--selftest-external-album-child");
            start.ArgumentList.Add(folder);
            start.ArgumentList.Add(imagePath);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start synthetic CLI writer.");
            // WaitAsync throws after 15 seconds, and the catch records that as a failure.
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
            if (process.ExitCode != 0) throw new InvalidOperationException("Synthetic CLI writer failed.");
            // Polls up to 250 times, 20 ms apart, which gives about five seconds for both
            // conditions to hold.
            for (int attempt = 0; attempt < 250; attempt++)
            {
                if (CaptureLibrary.Items("zalvodor.net").Count == 1 && Volatile.Read(ref changes) > 0) break;
                await Task.Delay(20);
            }
            if (CaptureLibrary.Items("zalvodor.net").Count != 1 || Volatile.Read(ref changes) == 0)
                throw new InvalidOperationException("An external capture did not wake recognition and album refresh after the workers became idle.");
            report.Add("external_commit_refreshes_album_and_recognizes_qr=True");
            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            File.WriteAllLines(Path.Combine(folder, child ? "child-report.txt" : "external-album-report.txt"), report);
            CaptureLibrary.Close();
            System.Windows.Application.Current.Shutdown(code);
        }
    }
}
