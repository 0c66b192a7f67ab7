/*
 * Runs storage self-tests against the real capture library and writes the outcome to a report
 * file. TryRun first gives two other self-test entry points the arguments. For the storage flag it
 * points the native cache, settings and library at subfolders of the given folder and starts
 * RunAsync. RunAsync opens the library, runs one named scenario, closes the library, writes
 * report.txt and shuts the application down with exit code 0 or 1. Scenarios inject faults through
 * a second connection to the same encrypted database, adding triggers or tables that make the
 * library's own writes fail. Static library settings changed by a scenario are put back in finally
 * blocks, and the password scenarios run in a fixed chain where each relies on the password the
 * previous one left.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Editor;
using ZalvoDor.Services;
using EvriFen.Qr;
using Microsoft.Data.Sqlite;

namespace ZalvoDor.Shell;

/// <summary>
/// Drives the real capture library with its storage redirected to a test folder, runs one named
/// storage scenario and writes the outcome to a report before shutting the application down.
/// </summary>
internal static class SelfTestStorageSafety
{
    /// <summary>
    /// Entropy given to ProtectedData.Unprotect with the current-user scope whenever a key file is
    /// read here. Unprotect only succeeds when it matches the entropy the key file was protected
    /// with, so every fixture connection depends on it.
    /// </summary>
    static readonly byte[] KeyEntropy = "ZalvoDor.Library.v1"u8.ToArray();

    /// <returns>whether the arguments named a self-test that was started.</returns>
    public static bool TryRun(string[] args)
    {
        // Other self-tests get the arguments first, so the storage check below is reached only
        // when neither of them started.
        if (SelfTestAlbums.TryRun(args))
            return true;

        if (SelfTestCaptureLifetime.TryRun(args))
            return true;

        // Exactly three arguments are accepted: the flag, the test folder and the scenario name.
        // Anything else returns false, which reports that no self-test was started.
        if (args.Length != 3 || args[0] != "--selftest-storage-safety")
            return false;

        var folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);

        // All redirection happens before RunAsync opens anything, so the library, its settings and
        // its native cache all live under the test folder and no scenario touches other data.
        SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
        Settings.UseFolder(Path.Combine(folder, "settings"));
        CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
        // Background work starts off so each scenario decides for itself when background import,
        // retention or text reading may run.
        CaptureLibrary.BackgroundWork = false;

        // RunAsync is started but not awaited, so TryRun returns true at once. The run ends when
        // RunAsync shuts the application down itself.
        RunAsync(folder, args[2]);
        return true;
    }

    static async Task RunAsync(string folder, string scenario)
    {
        var log = new StringBuilder();
        var exit = 0;
        try
        {
            // A library that does not open turns into an exception whose message is LoadError, and
            // that exception ends up in the report as result=error.
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);

            // Each case runs one scenario against the freshly opened library. An unknown name
            // throws, which is reported as an error with exit code 1 like any failed check.
            switch (scenario)
            {
                case "pending": await PendingAfterWriteFailure(log); break;
                case "pending-budget": await PendingBudget(log); break;
                case "legacy-migration": await LegacyMigration(folder, log); break;
                case "ocr-retry": await OcrRetry(log); break;
                case "ocr-album": await OcrAlbumIdentity(log); break;
                case "identity": CaptureIdentity(log); break;
                case "password": PasswordExportRecovery(log); break;
                case "mutations": MutationRollback(log); break;
                case "retention": await RetentionRollback(log); break;
                case "collection-color": CollectionColorReuse(log); break;
                case "redacted-text": await RedactedText(log); break;
                default: throw new ArgumentException("Unknown storage scenario.");
            }

            // Reached only when the scenario returned without throwing; every failed check throws
            // InvalidOperationException instead.
            log.AppendLine("result=ok");
        }
        catch (Exception error)
        {
            // The whole exception text, including its stack trace, goes into the report and the
            // exit code becomes 1.
            log.AppendLine($"result=error {error}");
            exit = 1;
        }
        finally { CaptureLibrary.Close(); }

        // The report is written after the library was closed in the finally block, so it is
        // produced for both success and failure.
        File.WriteAllText(Path.Combine(folder, "report.txt"), log.ToString());
        Application.Current.Shutdown(exit);
    }

    static void CollectionColorReuse(StringBuilder log)
    {
        // Gives a new collection a color, then makes deleting it fail through a trigger, and
        // checks that the failed delete keeps the color.
        var id = CaptureLibrary.CreateCollection("Colored collection");
        CardColors.SetCollection(id, Color.FromRgb(18, 52, 86));

        using (var fault = OpenFixtureDatabase())
        {
            Execute(fault, "CREATE TRIGGER fail_collection_delete BEFORE DELETE ON collections BEGIN SELECT RAISE(ABORT, 'delete failure'); END");
            // The aborted delete is expected to throw; the exception is swallowed because only its
            // effect on the color is checked.
            try { CaptureLibrary.DeleteCollection(id); }
            catch (SqliteException) { }
            if (CardColors.Collection(id) != Color.FromRgb(18, 52, 86))
                throw new InvalidOperationException("Failed collection deletion removed its color.");
            Execute(fault, "DROP TRIGGER fail_collection_delete");
        }

        // With the trigger gone the delete succeeds. The next collection must get the same
        // identity, otherwise the check also fails, and must start without a color.
        CaptureLibrary.DeleteCollection(id);
        var reused = CaptureLibrary.CreateCollection("New collection");
        if (reused != id || CardColors.Collection(reused) != null)
            throw new InvalidOperationException("A new collection inherited the deleted collection's color.");

        log.AppendLine("collection_color_delete_rollback_and_reuse=True");
    }

    static async Task RetentionRollback(StringBuilder log)
    {
        // Two captures two days apart whose window titles both contain "searchable", so a later
        // search for that word counts both.
        CaptureLibrary.AddNow(Pixel(), DateTime.Now.AddDays(-2), "region", "Older searchable");
        CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "Newer searchable");

        using (var fault = OpenFixtureDatabase())
        {
            // Every delete from captures aborts, so the retention pass started by setting Keep
            // cannot remove anything.
            Execute(fault, "CREATE TRIGGER fail_retention BEFORE DELETE ON captures BEGIN SELECT RAISE(ABORT, 'retention failure'); END");
            // Keep "count:1" asks retention to leave one capture. The fixed 600 ms delay gives the
            // library time to attempt it while the trigger is in place.
            CaptureLibrary.Keep = "count:1";
            await Task.Delay(600);
            // After the failed attempt both captures must remain and the older one must still be
            // found by search.
            if (CaptureLibrary.Count != 2 || CaptureLibrary.Items("Older").Count != 1)
                throw new InvalidOperationException("Failed retention removed surviving capture search results.");

            Execute(fault, "DROP TRIGGER fail_retention");
            // Emptying the search table simulates lost search rows; reopening the library below
            // must rebuild them from the surviving captures.
            Execute(fault, "DELETE FROM capture_search");
        }

        CaptureLibrary.Keep = "all";
        CaptureLibrary.Close();
        // After reopening, "searchable" must match both captures again, which can only come from
        // repaired search rows.
        if (!CaptureLibrary.OpenAuto() || CaptureLibrary.Items("searchable").Count != 2)
            throw new InvalidOperationException("Reopening did not repair missing search rows from surviving captures.");

        CaptureLibrary.Keep = "count:1";
        // Polls up to 100 times at 20 ms, about two seconds, for retention to bring the count down
        // to one.
        for (var attempt = 0; attempt < 100 && CaptureLibrary.Count != 1; attempt++) await Task.Delay(20);
        // Retention must remove the older capture from both storage and search and keep the newer
        // one searchable.
        if (CaptureLibrary.Count != 1 || CaptureLibrary.Items("Older").Count != 0 || CaptureLibrary.Items("Newer").Count != 1)
            throw new InvalidOperationException("Retention retry did not remove the same capture from storage and search.");

        log.AppendLine("retention_rollback_search_repair_and_retry=True");
    }

    /// <returns>one frozen image for tests.</returns>
    static BitmapSource Pixel()
    {
        // A 1 by 1 image in Bgra32 order with a stride of 4 bytes. Its third byte, the red one, is
        // 255; RedactedText reads that byte back.
        var s = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 }, 4);
        // Frozen so the bitmap can be used from the library's background threads as well as the UI
        // thread.
        s.Freeze();
        return s;
    }

    /// <returns>a direct connection to this run's database for fault injection and repair.</returns>
    static SqliteConnection OpenFixtureDatabase()
    {
        // The library key file sits next to the database. Its bytes are decrypted for the current
        // user with KeyEntropy and the UTF-8 result is used as the SQLite password.
        var key = Encoding.UTF8.GetString(ProtectedData.Unprotect(
            File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(CaptureLibrary.FilePath)!, "Library.key")),
            KeyEntropy, DataProtectionScope.CurrentUser));
        // Pooling is off so disposing the connection really closes the database file and no pooled
        // handle survives into later closes, renames or password swaps.
        var builder = new SqliteConnectionStringBuilder { DataSource = CaptureLibrary.FilePath, Password = key, Pooling = false };
        var db = new SqliteConnection(builder.ConnectionString);
        db.Open();
        return db;
    }

    /// <summary>
    /// Runs SQL on a fixture connection without reading results. Callers pass several statements
    /// separated by semicolons in one string.
    /// </summary>
    static void Execute(SqliteConnection db, string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times with 20 ms delays, about two seconds. It returns quietly on
        // timeout, so callers always check their condition again themselves.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++) await Task.Delay(20);
    }

    static async Task PendingAfterWriteFailure(StringBuilder log)
    {
        using var db = OpenFixtureDatabase();
        // Every insert into captures aborts with a known message, which lets the test recognize
        // the library's own failure report.
        Execute(db, "CREATE TRIGGER fail_capture BEFORE INSERT ON captures BEGIN SELECT RAISE(ABORT, 'synthetic write failure'); END");

        // Continuations run asynchronously so that completing this from the WriteFailed handler
        // does not resume the test inline on the thread that raised the event.
        var failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void report(string? message)
        {
            // Only failures caused by this trigger complete the wait; any other message is
            // ignored.
            if (message != null && message.Contains("synthetic write failure", StringComparison.Ordinal))
                failed.TrySetResult();
        }

        CaptureLibrary.WriteFailed += report;
        try
        {
            // Add hands the capture to the library, and the failure arrives later through
            // WriteFailed. WaitAsync throws a TimeoutException if no matching failure arrives
            // within five seconds.
            CaptureLibrary.Add(Pixel(), DateTime.Now, "region", "Retained capture");
            await failed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { CaptureLibrary.WriteFailed -= report; }

        // The failed capture must be held once in the pending queue and none may be stored.
        if (CaptureLibrary.PendingCount != 1 || CaptureLibrary.Count != 0)
            throw new InvalidOperationException("A failed capture was not retained exactly once.");

        Execute(db, "DROP TRIGGER fail_capture");
        // With inserts allowed again, a later successful write is expected to also store the held
        // capture without reopening the library.
        CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "Later capture");

        // Waits up to about two seconds for both captures to be stored and the pending queue to
        // empty.
        await WaitUntil(() => CaptureLibrary.Count == 2 && CaptureLibrary.PendingCount == 0);

        var items = CaptureLibrary.Items();
        var recovered = CaptureLibrary.IsOpen && CaptureLibrary.PendingCount == 0
            && items.Count == 2
            && items.Count(item => item.Window == "Retained capture") == 1
            && items.Count(item => item.Window == "Later capture") == 1;

        log.AppendLine($"pending_recovered_without_reopen={recovered} stored={items.Count} pending={CaptureLibrary.PendingCount}");
        if (!recovered) throw new InvalidOperationException("A failed capture stayed pending after a later successful write.");

        // Second phase: inserts fail again so one more capture becomes pending, this time to be
        // written by explicit retries.
        Execute(db, "CREATE TRIGGER fail_capture BEFORE INSERT ON captures BEGIN SELECT RAISE(ABORT, 'synthetic write failure'); END");

        // A fresh completion source is needed because the first one was already completed and
        // would make the next wait return at once.
        failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        CaptureLibrary.WriteFailed += report;

        try
        {
            CaptureLibrary.Add(Pixel(), DateTime.Now, "region", "Explicit retry");
            await failed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { CaptureLibrary.WriteFailed -= report; }

        Execute(db, "DROP TRIGGER fail_capture");
        // Eight retries started together must store the single pending capture exactly once,
        // giving three stored captures in total.
        await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => CaptureLibrary.RetryPendingAsync()));

        var concurrentOnce = CaptureLibrary.PendingCount == 0 && CaptureLibrary.Count == 3
            && CaptureLibrary.Items().Count(item => item.Window == "Explicit retry") == 1;

        log.AppendLine($"concurrent_explicit_retry_once={concurrentOnce}");
        if (!concurrentOnce) throw new InvalidOperationException("Concurrent retries lost or duplicated a pending capture.");
    }

    static async Task PendingBudget(StringBuilder log)
    {
        using var db = OpenFixtureDatabase();
        Execute(db, "CREATE TRIGGER fail_capture BEFORE INSERT ON captures BEGIN SELECT RAISE(ABORT, 'synthetic write failure'); END");

        var savedBudget = CaptureLibrary.PendingBudgetBytes;
        // A 10-byte budget; the test expects it to accept two failed captures and refuse the
        // third. The old value is restored in finally.
        CaptureLibrary.PendingBudgetBytes = 10;
        try
        {
            var first = CaptureLibrary.Add(Pixel(), DateTime.Now, "region", "Held 1");
            var second = CaptureLibrary.Add(Pixel(), DateTime.Now, "region", "Held 2");
            // The condition is never true, so this waits the full two seconds for both writes to
            // fail and move into pending.
            await WaitUntil(() => false);

            // A refused capture is reported by Add returning false.
            var third = CaptureLibrary.Add(Pixel(), DateTime.Now, "region", "Refused");
            log.AppendLine($"accepted={first},{second} refused={!third} pending={CaptureLibrary.PendingCount} bytes={CaptureLibrary.PendingBytes}");
            if (!first || !second || third || CaptureLibrary.PendingCount != 2)
                throw new InvalidOperationException("The pending budget did not hold exactly the accepted captures.");

            Execute(db, "DROP TRIGGER fail_capture");
            // Once inserts work again, one retry must store both held captures and release all
            // pending bytes.
            await CaptureLibrary.RetryPendingAsync();
            var left = CaptureLibrary.Items();
            if (CaptureLibrary.PendingCount != 0 || CaptureLibrary.PendingBytes != 0 || left.Count != 2
                || left.Count(i => i.Window == "Held 1") != 1 || left.Count(i => i.Window == "Held 2") != 1)
                throw new InvalidOperationException("Retry did not store each accepted capture exactly once.");

            // With the pending bytes released, a new Add must be accepted again.
            if (!CaptureLibrary.Add(Pixel(), DateTime.Now, "region", "After"))
                throw new InvalidOperationException("The budget did not free after the retry.");
            log.AppendLine("pending_budget_recovered=True");
        }
        finally { CaptureLibrary.PendingBudgetBytes = savedBudget; }
    }

    static async Task LegacyMigration(string folder, StringBuilder log)
    {
        // The library is closed so a loose image can be placed in its Recent folder before the
        // next open.
        CaptureLibrary.Close();

        var directory = Path.Combine(folder, "library", "Recent");
        Directory.CreateDirectory(directory);
        var legacy = Path.Combine(directory, "ZalvoDor 2026-01-02 030405.png");
        ImageOutput.SavePng(Pixel(), legacy);

        // Read-only so the library cannot remove the file after importing it, which is the case
        // where a repeated open could import it again.
        File.SetAttributes(legacy, FileAttributes.ReadOnly);
        // Background work is on so the open runs its import and cleanup of loose files.
        CaptureLibrary.BackgroundWork = true;

        try
        {
            // Four opens in a row. Each waits for the first capture, then 500 ms more for a late
            // duplicate, and must still count exactly one.
            for (var open = 1; open <= 4; open++)
            {
                if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);

                await WaitUntil(() => CaptureLibrary.Count >= 1);
                await Task.Delay(500);
                var after = CaptureLibrary.Count;
                log.AppendLine($"open={open} captures={after} legacy_present={File.Exists(legacy)}");
                if (after != 1) throw new InvalidOperationException($"Reopen {open} imported the undeletable legacy capture again.");

                CaptureLibrary.Close();
            }

            // Once the file is writable again, the next open is expected to delete it without
            // adding a second capture.
            File.SetAttributes(legacy, FileAttributes.Normal);
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);

            // Polls up to about two seconds for the file to disappear, then waits 300 ms more so a
            // late duplicate import would show in the count.
            for (var attempt = 0; attempt < 100 && File.Exists(legacy); attempt++)
                await Task.Delay(20);

            await Task.Delay(300);
            log.AppendLine($"after_unlock captures={CaptureLibrary.Count} legacy_present={File.Exists(legacy)}");
            if (File.Exists(legacy) || CaptureLibrary.Count != 1)
                throw new InvalidOperationException("Cleanup did not remove the legacy file exactly once.");
        }
        finally
        {
            CaptureLibrary.BackgroundWork = false;
            // The file is made writable again if it is still there, whatever the outcome.
            if (File.Exists(legacy)) File.SetAttributes(legacy, FileAttributes.Normal);
        }
    }

    static async Task OcrAlbumIdentity(StringBuilder log)
    {
        // The engine factory and background work are shared library state; both are restored in
        // the finally block.
        var saved = CaptureLibrary.OcrEngineFactory;
        var firstCaptureStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var oldCaptureRead = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var currentFailure = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var calls = 0;
        var sourceId = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "A");
        var destination = CaptureLibrary.CreateAlbum("OCR destination");

        // Scripted engine. The first read signals and then hangs on oldCaptureRead, the second
        // returns known text, and every later read signals and throws. Interlocked keeps the count
        // exact if reads run on several threads.
        CaptureLibrary.OcrEngineFactory = () => _ =>
        {
            var number = Interlocked.Increment(ref calls);
            if (number == 1)
            {
                firstCaptureStarted.SetResult();
                return oldCaptureRead.Task;
            }
            if (number == 2) return Task.FromResult("invoice-b-7129");

            currentFailure.TrySetResult();
            throw new InvalidOperationException("Current album OCR failure");
        };

        try
        {
            CaptureLibrary.BackgroundWork = true;
            // Starts reading capture A, which blocks in the first engine call until the test
            // releases it.
            CaptureLibrary.ReindexOcr();
            await firstCaptureStarted.Task.WaitAsync(TimeSpan.FromSeconds(3));

            // Switches albums while A's read is still in flight.
            if (!CaptureLibrary.TrySwitchAlbum(destination, null, out _))
                throw new InvalidOperationException("Could not switch OCR fixture album.");

            // B is the first capture in the new album and is expected to get the same local
            // identity as A. The check only means something when the identities collide.
            var destinationId = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "B");
            if (sourceId != destinationId)
                throw new InvalidOperationException("OCR fixture requires equal local IDs.");

            // The old album's read now fails. It must not mark the equal identity in the current
            // album as failed.
            oldCaptureRead.SetException(new InvalidOperationException("Old album OCR failure"));

            for (var attempt = 0; attempt < 100 && CaptureLibrary.Items("invoice-b-7129").Count == 0; attempt++)
                await Task.Delay(20);

            // B's read, the second engine call, must make its text searchable under B's identity.
            if (CaptureLibrary.Items("invoice-b-7129").SingleOrDefault()?.Id != destinationId)
                throw new InvalidOperationException("An old album OCR failure suppressed recognition of the current album's equal ID.");

            // Adds a third capture, whose read throws. The extra 150 ms would let a retry loop
            // make a fourth call, and the count must stay at three.
            CaptureLibrary.AddNow(Pixel(), DateTime.Now.AddSeconds(1), "region", "Current failure");
            await currentFailure.Task.WaitAsync(TimeSpan.FromSeconds(3));
            await Task.Delay(150);

            if (calls != 3)
                throw new InvalidOperationException("Current album OCR failure was retried in a loop.");

            log.AppendLine("old album failure does not suppress current text search; current failure attempted once PASS");
        }
        finally
        {
            // Completes the blocked first read if the test left it hanging. TrySetException does
            // nothing when it was already failed above.
            oldCaptureRead.TrySetException(new InvalidOperationException("Fixture cleanup"));
            CaptureLibrary.BackgroundWork = false;
            CaptureLibrary.OcrEngineFactory = saved;
        }
    }

    static async Task OcrRetry(StringBuilder log)
    {
        var saved = CaptureLibrary.OcrEngineFactory;
        var calls = 0;
        // Two captures with different times, the newer one titled "Unread". The library is then
        // closed so each RunOcrPass opens it freshly.
        var id = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "Unread");
        var blank = CaptureLibrary.AddNow(Pixel(), DateTime.Now.AddMinutes(-1), "region", "Blank");
        CaptureLibrary.Close();
        CaptureLibrary.BackgroundWork = true;
        try
        {
            // A factory returning null stands for no engine being available; nothing is read and
            // nothing is counted.
            await RunOcrPass(() => null);
            // The engine throws on every read. Two calls are expected, one per capture, meaning no
            // retry within the same session.
            await RunOcrPass(() => (_ => { calls++; throw new InvalidOperationException("synthetic OCR failure"); }));
            var failedCalls = calls;

            calls = 0;
            // The first read returns text and the second returns an empty string. The checks below
            // expect the text to land on "Unread", so that capture must be read first.
            await RunOcrPass(() => (_ => { calls++; return Task.FromResult(calls == 1 ? "invoice 4417 overdue" : ""); }));
            var readCalls = calls;

            // Both results are already stored, so neither capture may be read again.
            calls = 0;
            await RunOcrPass(() => (_ => { calls++; return Task.FromResult("should not run"); }));

            // Reopened with background work turned off right after, so no further reading runs
            // while results are checked.
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
            CaptureLibrary.BackgroundWork = false;

            var found = CaptureLibrary.Items("4417");
            log.AppendLine($"failed_attempts={failedCalls} read_calls={readCalls} calls_after_done={calls} found={found.Count} items={CaptureLibrary.Count}");
            // Each capture is tried once in the failing pass, giving exactly two calls.
            if (failedCalls != 2) throw new InvalidOperationException("A failing OCR engine was retried within one session or not at all.");
            if (found.Count != 1 || found[0].Id != id || CaptureLibrary.Count != 2)
                throw new InvalidOperationException("Recovered OCR did not make the stored capture searchable once.");
            // Counts only the calls from the pass after both results were stored, including the
            // empty one.
            if (calls != 0) throw new InvalidOperationException("Recognized captures, including the empty one, were read again.");
        }
        finally { CaptureLibrary.OcrEngineFactory = saved; CaptureLibrary.BackgroundWork = false; }
    }

    static async Task RedactedText(StringBuilder log)
    {
        var saved = CaptureLibrary.OcrEngineFactory;
        var reads = new List<string>();
        // Fake engine that decodes the PNG it is given, converts it to Bgra32 and reads the single
        // pixel. A red byte above 200 yields text and anything else yields an empty string. Every
        // result is recorded under a lock because reads may run on background threads.
        CaptureLibrary.OcrEngineFactory = () => png =>
        {
            var frame = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var pixel = new byte[4];
            new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0).CopyPixels(pixel, 4, 0);
            var text = pixel[2] > 200 ? "secret 4417" : "";
            lock (reads) reads.Add(text);
            return Task.FromResult(text);
        };

        try
        {
            // The original red pixel makes the engine return the searchable text.
            var original = Pixel();
            var id = CaptureLibrary.AddNow(original, DateTime.Now, "region", "Ticket");
            CaptureLibrary.BackgroundWork = true;
            // Background work and a reindex make the unedited capture searchable; the wait polls
            // up to about two seconds.
            CaptureLibrary.ReindexOcr();
            await WaitUntil(() => CaptureLibrary.Items("4417").Count == 1);
            if (CaptureLibrary.Items("4417").Count != 1)
                throw new InvalidOperationException("The unedited capture was not searchable by its text.");

            // A redaction covering the whole 1 by 1 image, and a black rendered image standing for
            // the edited result.
            var redaction = new ShapeAnnotation(ShapeKind.Redact, new Point(0, 0), new Point(1, 1), Colors.Black, 1, false);
            var state = new EditorState(original, ImmutableList.Create<Annotation>(redaction));
            var rendered = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0, 0, 0, 255 }, 4);
            rendered.Freeze();
            CaptureLibrary.SaveMarks(id, state, original, rendered);
            // Counted right after SaveMarks, before any new read could finish, so the old text
            // must already be gone from search by then.
            var rightAfter = CaptureLibrary.Items("4417").Count;

            // Waits for a second read, then 300 ms more, so the last recorded read is the one made
            // after saving the marks.
            await WaitUntil(() => { lock (reads) return reads.Count >= 2; });
            await Task.Delay(300);
            var afterReread = CaptureLibrary.Items("4417").Count;
            string lastRead;
            lock (reads) lastRead = reads[reads.Count - 1];

            log.AppendLine($"right_after_save={rightAfter} after_reread={afterReread} reads={reads.Count} last_read='{lastRead}'");
            if (rightAfter != 0)
                throw new InvalidOperationException("Redacted text stayed searchable after the marks were saved.");
            // An empty last read shows the engine was given the black rendered image and not the
            // original underneath.
            if (afterReread != 0 || lastRead.Length != 0)
                throw new InvalidOperationException("The reader read the original under the redaction.");
        }
        finally
        {
            CaptureLibrary.BackgroundWork = false;
            CaptureLibrary.OcrEngineFactory = saved;
        }
    }

    /// <summary>
    /// One pass of the library's engine under a freshly opened library, so a test can stand in for the
    /// engine failing and the factory being replaced between passes.
    /// </summary>
    internal static async Task RunOcrPass(Func<Func<byte[], Task<string?>>?> factory)
    {
        // The factory is set before opening so the new session uses it. The fixed 1.5 second wait
        // leaves time for background reads before the library closes.
        CaptureLibrary.OcrEngineFactory = factory;
        if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
        await Task.Delay(1500);
        CaptureLibrary.Close();
    }

    /// <summary>
    /// A deleted capture's identity is never issued again, so late recognition results cannot land on a
    /// replacement, and the highest identity survives reopening an empty album and migrating an older one.
    /// </summary>
    static void CaptureIdentity(StringBuilder log)
    {
        // Deletes a capture, adds another, then stores late text and QR results under the deleted
        // identity.
        var original = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "Original");
        CaptureLibrary.Delete([original]);

        var replacement = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "Replacement");
        CaptureLibrary.StoreOcr(original, "https://stale-capture.example");
        CaptureLibrary.StoreQr(original, new[] { new QrResult("https://stale-qr.example", 1, QrErrorCorrection.L, Array.Empty<QrPoint>()) });

        // The replacement must have a new identity and none of the late results may show up on it
        // or in search.
        var isolated = replacement != original
            && CaptureLibrary.OcrLinks(replacement).Count == 0
            && CaptureLibrary.QrCodes(replacement).Count == 0
            && CaptureLibrary.Items("stale").Count == 0;

        log.AppendLine($"deleted_identity_not_reused={isolated} original={original} replacement={replacement}");
        if (!isolated) throw new InvalidOperationException("A late recognition result was stored on a replacement capture.");

        // Deleting the only capture leaves the album empty; after reopening, the next identity
        // must still be above every earlier one.
        CaptureLibrary.Delete([replacement]);
        CaptureLibrary.Close();
        if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("The empty album did not reopen.");

        var reopened = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "After reopening");
        var persisted = reopened > replacement;
        log.AppendLine($"empty_album_identity_persisted={persisted}");
        if (!persisted) throw new InvalidOperationException("An empty album forgot its previous capture identities.");

        // Simulate an album created before the stored highest identity existed.
        CaptureLibrary.Close();
        // Removing the stored highest identity and setting the schema row to '2' makes the next
        // open run the migration for older albums.
        using (var db = OpenFixtureDatabase())
            Execute(db, "DELETE FROM meta WHERE key = 'capture_id'; UPDATE meta SET value = '2' WHERE key = 'schema'");

        if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("The older album did not migrate.");
        // After migration a new identity must exceed the surviving capture's identity, and that
        // capture must still be listed with a loadable image.
        var migrated = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "After migration") > reopened
            && CaptureLibrary.Items(null).Any(item => item.Id == reopened)
            && CaptureLibrary.LoadImage(reopened).PixelWidth == 1;

        log.AppendLine($"legacy_identity_migration_preserved_captures={migrated}");
        if (!migrated) throw new InvalidOperationException("Identity migration lost a capture or reused its ID.");
    }

    /// <summary>
    /// A password change whose export fails leaves the original album open and usable, and the same
    /// change succeeds when retried after the fault is removed.
    /// </summary>
    static void PasswordExportRecovery(StringBuilder log)
    {
        var id = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "Password recovery");
        using (var fault = OpenFixtureDatabase())
        {
            // The collation is registered on this connection only so it can create a table that
            // uses it; SetPassword is then expected to fail during export.
            fault.CreateCollation("synthetic_export_fault", string.CompareOrdinal);
            Execute(fault, "CREATE TABLE export_fault(value TEXT COLLATE synthetic_export_fault)");
        }

        var exportFailed = false;
        try { CaptureLibrary.SetPassword("after recovery"); }
        catch (SqliteException error)
        {
            // Only SQLite result code 1, SQLITE_ERROR, counts as the expected export failure; any
            // other exception type is not caught here.
            exportFailed = error.SqliteErrorCode == 1;
            log.AppendLine($"export_failure={error}");
        }

        if (!exportFailed) throw new InvalidOperationException("The fixture did not fail during export.");

        // The failed change must leave the original album open with its single capture and a
        // loadable image.
        var originalAlbumUsable = CaptureLibrary.IsOpen && CaptureLibrary.Count == 1
            && CaptureLibrary.LoadImage(id).PixelWidth == 1;
        log.AppendLine($"original_album_usable_after_export_failure={originalAlbumUsable}");
        if (!originalAlbumUsable) throw new InvalidOperationException("Export failure made the original capture unavailable.");

        using (var fault = OpenFixtureDatabase())
        {
            // A new connection needs the collation registered again before it can drop the table.
            fault.CreateCollation("synthetic_export_fault", string.CompareOrdinal);
            Execute(fault, "DROP TABLE export_fault");
        }

        if (CaptureLibrary.Count != 1) throw new InvalidOperationException("Fixture repair lost the capture.");
        // The same change is retried on the repaired album and must now succeed.
        CaptureLibrary.SetPassword("after recovery");

        CaptureLibrary.Close();
        // After closing, the album must need a password and unlock with the new one, still holding
        // the same capture.
        var retrySucceeded = !CaptureLibrary.OpenAuto() && CaptureLibrary.NeedsPassword
            && CaptureLibrary.Unlock("after recovery") && CaptureLibrary.Count == 1 && CaptureLibrary.Items().Single().Id == id;
        log.AppendLine($"password_retry_after_export_failure={retrySucceeded}");
        if (!retrySucceeded) throw new InvalidOperationException("A password change could not retry after export failure.");

        // Passes the capture identity on; the password chain continues with "after recovery" still
        // set.
        PasswordSwapRecovery(log, id);
    }

    /// <summary>
    /// A destination backup is retained until the new database commits. A replacement that fails after
    /// the original was renamed must recover through every key transition and clean up its side files.
    /// </summary>
    static void PasswordSwapRecovery(StringBuilder log, long id)
    {
        // Three transitions in order: a new password, no password, then another password, each
        // applied with a scripted file replacement.
        foreach (var password in new string?[] { "new swap password", null, "final swap password" })
        {
            var replacements = 0;
            // The first replacement renames the database to the backup path and then throws; the
            // second does the real replace. Exactly two calls mean the library recovered and
            // retried once.
            CaptureLibrary.SetPassword(password, (source, destination, backup) =>
            {
                if (++replacements == 1)
                {
                    File.Move(destination, backup);
                    throw new IOException("Replacement failed after renaming the original.", unchecked((int)0x80070499));
                }
                File.Replace(source, destination, backup);
            });

            CaptureLibrary.Close();
            // With no password the album must open by itself; otherwise it must need and accept
            // the new password.
            var recovered = password == null
                ? CaptureLibrary.OpenAuto()
                : !CaptureLibrary.OpenAuto() && CaptureLibrary.NeedsPassword && CaptureLibrary.Unlock(password);

            // After recovery no .bak or .rekey side file may remain next to the database.
            if (!recovered || replacements != 2 || CaptureLibrary.Items().Single().Id != id
                || CaptureLibrary.LoadImage(id).PixelWidth != 1
                || File.Exists(CaptureLibrary.FilePath + ".bak") || File.Exists(CaptureLibrary.FilePath + ".rekey"))
                throw new InvalidOperationException("A partial password replacement lost the capture, key, or recovery cleanup.");
        }
        log.AppendLine("post_rename_replacement_recovered_all_key_transitions=True");
        // Runs the restoration-copy checks next. They end on "final swap password", which the
        // steps below rely on.
        PasswordRestorationCopyLifecycle(log, id);

        // When restoring the original also fails, the album stays closed and the backup, the new
        // database and the staged key are all kept.
        var databasePath = CaptureLibrary.FilePath;
        // Staged key path: for a database at folder/album.db this is folder/album.key.next.
        var stagedKeyPath = Path.ChangeExtension(databasePath, ".key") + ".next";
        FileStream? heldBackup = null;
        var unrestorable = false;
        try
        {
            try
            {
                CaptureLibrary.SetPassword(null, (source, destination, backup) =>
                {
                    File.Move(destination, backup);
                    // Holding the renamed backup open without sharing keeps the library from
                    // moving it back, so restoring the original also fails.
                    heldBackup = new FileStream(backup, FileMode.Open, FileAccess.Read, FileShare.None);
                    throw new IOException("Replacement failed after renaming the original.", unchecked((int)0x80070499));
                });
            }
            catch (IOException) { unrestorable = true; }

            // The album must be closed, with nothing at the database path, while the backup, the
            // new database and the staged key all remain.
            if (!unrestorable || CaptureLibrary.IsOpen || File.Exists(databasePath)
                || !File.Exists(databasePath + ".bak") || !File.Exists(databasePath + ".rekey") || !File.Exists(stagedKeyPath))
                throw new InvalidOperationException("An unrestorable password swap discarded recovery files or created an empty album.");
        }
        finally { heldBackup?.Dispose(); }

        // Each retained file opens with its own key: the backup with the old password, the new
        // database with the staged key.
        var backupKey = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(stagedKeyPath),
            KeyEntropy, DataProtectionScope.CurrentUser));
        foreach (var (file, filePassword) in new[]
        {
            (databasePath + ".bak", "final swap password"), (databasePath + ".rekey", backupKey)
        })
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = file,
                Password = filePassword,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            using var db = new SqliteConnection(builder.ConnectionString);
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "SELECT id FROM captures";
            // Each retained file opens read-only and holds the one capture, so ExecuteScalar
            // returns that capture's identity.
            if (Convert.ToInt64(command.ExecuteScalar()) != id)
                throw new InvalidOperationException("A retained password recovery file lost its capture.");
        }

        // Copying the backup back into place reopens the original album.
        File.Copy(databasePath + ".bak", databasePath);
        // After the backup is copied back, the old password opens the album again.
        if (!CaptureLibrary.Unlock("final swap password") || CaptureLibrary.Items().Single().Id != id)
            throw new InvalidOperationException("The retained original album could not reopen.");
        log.AppendLine("failed_restoration_keeps_complete_databases_and_staged_key=True");

        var attempts = 0;
        // Every replacement attempt throws a sharing failure. The test expects eight attempts and
        // the new password still taking effect.
        CaptureLibrary.SetPassword("fallback password", (_, _, _) =>
        {
            attempts++;
            throw new IOException("Synthetic sharing failure.", unchecked((int)0x80070020));
        });

        CaptureLibrary.Close();
        // After closing, the old password must be refused and "fallback password" must unlock the
        // same capture.
        var spentKeyStays = attempts == 8 && !CaptureLibrary.OpenAuto() && CaptureLibrary.NeedsPassword
            && !CaptureLibrary.Unlock("final swap password")
            && CaptureLibrary.Unlock("fallback password") && CaptureLibrary.Items().Single().Id == id;
        if (!spentKeyStays) throw new InvalidOperationException("Password swap retries or move fallback lost the capture or key.");

        log.AppendLine("sharing_retries_and_move_fallback_preserved=True");

        PasswordRecoveryDiagnostic(log, id);
    }

    static void PasswordRecoveryDiagnostic(StringBuilder log, long id)
    {
        var databasePath = CaptureLibrary.FilePath;
        var retained = new List<string>();
        IOException? error = null;
        try
        {
            // The replacement renames the database and leaves a directory at its path, so
            // restoring by rename fails. The cleanup callback records each copy path and refuses
            // to delete it.
            CaptureLibrary.SetPassword(null, (source, destination, backup) =>
            {
                File.Move(destination, backup);
                Directory.CreateDirectory(destination);
                throw new IOException("Replacement failed after renaming the original.", unchecked((int)0x80070499));
            }, copy => { retained.Add(copy); throw new UnauthorizedAccessException("Owned-copy cleanup was refused."); });
        }
        catch (IOException failure) { error = failure; }

        // Exactly two distinct copies must have been handed to cleanup, and the album must stay
        // closed.
        if (error == null || CaptureLibrary.IsOpen || retained.Distinct().Count() != 2)
            throw new InvalidOperationException("The owned-copy cleanup refusal did not preserve both failed restoration attempts.");

        var stagedKeyPath = Path.ChangeExtension(databasePath, ".key") + ".next";
        var backupKey = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(stagedKeyPath),
            KeyEntropy, DataProtectionScope.CurrentUser));
        // Every retained copy and the .bak file open with "fallback password", and the .rekey file
        // with the staged key. Each must still hold the one capture.
        foreach (var (file, filePassword) in retained.Select(file => (file, "fallback password"))
            .Concat(new[] { (databasePath + ".bak", "fallback password"), (databasePath + ".rekey", backupKey) }))
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = file,
                Password = filePassword,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            using var db = new SqliteConnection(builder.ConnectionString);
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "SELECT id FROM captures";
            if (Convert.ToInt64(command.ExecuteScalar()) != id)
                throw new InvalidOperationException("Cleanup refusal changed a retained album recovery image.");
        }

        log.AppendLine("cleanup_refusal_top_level_message=" + error!.Message);
        // The top-level IOException must wrap an AggregateException and name every retained path
        // in its message.
        if (error.InnerException is not AggregateException
            || retained.Concat(new[] { databasePath + ".bak", databasePath + ".rekey" })
                .Any(file => !error.Message.Contains(file, StringComparison.Ordinal)))
            throw new InvalidOperationException("The top-level password error omitted a retained recovery path.");

        log.AppendLine("cleanup_refusal_reports_all_retained_paths_with_complete_databases=True");
    }

    static void PasswordRestorationCopyLifecycle(StringBuilder log, long id)
    {
        var databasePath = CaptureLibrary.FilePath;
        var directory = Path.GetDirectoryName(databasePath)!;
        // A file matching the .restore-* pattern that the library did not make. It is left out of
        // the counts and its text must stay unchanged.
        var unrelated = databasePath + ".restore-unrelated";
        File.WriteAllText(unrelated, "Independent retained file");
        var enforcedEveryFailureAndSuccess = true;

        // Each pair sets a password, then interrupts the next change after the original was renamed
        // and a folder took its place: password to password, password to none, and none to password.
        foreach (var (initialPassword, nextPassword) in new[]
        {
            ((string?)"final swap password", (string?)"interrupted password"),
            ("final swap password", null),
            (null, "interrupted password")
        })
        {
            CaptureLibrary.SetPassword(initialPassword);
            // With no password the album key comes from the protected key file beside the
            // database.
            var oldKey = initialPassword ?? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.ChangeExtension(databasePath, ".key")),
                KeyEntropy, DataProtectionScope.CurrentUser));

            var interrupted = false;
            try
            {
                CaptureLibrary.SetPassword(nextPassword, (source, destination, backup) =>
                {
                    File.Move(destination, backup);
                    Directory.CreateDirectory(destination);
                    throw new IOException("Replacement failed after renaming the original.", unchecked((int)0x80070499));
                });
            }
            catch (IOException) { interrupted = true; }

            // The interrupted change must leave the album closed with a directory blocking the
            // database path.
            if (!interrupted || CaptureLibrary.IsOpen || !Directory.Exists(databasePath))
                throw new InvalidOperationException("The restoration rename fixture did not leave the album closed.");

            // The .rekey file uses the next password, or the staged key when the next setting is
            // no password; the .bak file keeps the old key.
            var interruptedPassword = nextPassword ?? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.ChangeExtension(databasePath, ".key") + ".next"),
                KeyEntropy, DataProtectionScope.CurrentUser));
            foreach (var (file, filePassword) in new[] { (databasePath + ".bak", oldKey), (databasePath + ".rekey", interruptedPassword) })
            {
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = file, Password = filePassword, Mode = SqliteOpenMode.ReadOnly, Pooling = false
                };
                using var db = new SqliteConnection(builder.ConnectionString);
                db.Open();
                using var command = db.CreateCommand();
                command.CommandText = "SELECT id FROM captures";
                if (Convert.ToInt64(command.ExecuteScalar()) != id)
                    throw new InvalidOperationException("Restoration rename failure lost a complete album recovery image.");
            }

            // Counts restoration copies other than the unrelated file. Zero is expected both after
            // the failure and after the later successful change.
            var copiesAfterFailure = Directory.GetFiles(directory, Path.GetFileName(databasePath) + ".restore-*")
                .Count(file => file != unrelated);

            // Removes the blocking directory and moves the backup back so the original album can
            // reopen with its old credential.
            Directory.Delete(databasePath);
            File.Move(databasePath + ".bak", databasePath);
            if (!(initialPassword == null ? CaptureLibrary.OpenAuto() : CaptureLibrary.Unlock(initialPassword))
                || CaptureLibrary.Items().Single().Id != id)
                throw new InvalidOperationException("The retained original album did not reopen after the fixture blocker was removed.");

            // A later password change must succeed and lock out the earlier password.
            CaptureLibrary.SetPassword("retired recovery key");
            CaptureLibrary.Close();
            // After "retired recovery key" is set, opening without a password and the earlier
            // password must both fail, while the new one unlocks the capture.
            if (CaptureLibrary.OpenAuto() || initialPassword != null && CaptureLibrary.Unlock(initialPassword)
                || !CaptureLibrary.Unlock("retired recovery key") || CaptureLibrary.Items().Single().Id != id
                || CaptureLibrary.LoadImage(id).PixelWidth != 1)
                throw new InvalidOperationException("The later password change did not preserve the capture and new key.");

            var copiesAfterLaterSuccess = Directory.GetFiles(directory, Path.GetFileName(databasePath) + ".restore-*")
                .Count(file => file != unrelated);

            log.AppendLine($"restoration_copy_lifecycle old_account={initialPassword == null} new_account={nextPassword == null} after_failure={copiesAfterFailure} after_later_success={copiesAfterLaterSuccess}");
            // Collected over all three pairs and checked after the loop, so every pair's log line
            // is written first.
            enforcedEveryFailureAndSuccess &= copiesAfterFailure == 0 && copiesAfterLaterSuccess == 0;
            if (File.ReadAllText(unrelated) != "Independent retained file"
                || File.Exists(databasePath + ".bak") || File.Exists(databasePath + ".rekey"))
                throw new InvalidOperationException("Restoration cleanup changed unrelated files or left completed transition files.");
        }

        // Leaves "final swap password" set because PasswordSwapRecovery unlocks with it after this
        // method returns.
        CaptureLibrary.SetPassword("final swap password");

        if (!enforcedEveryFailureAndSuccess)
            throw new InvalidOperationException("Owned restoration copies survived a failed rename and later password change.");
        log.AppendLine("failed_restoration_rename_retires_only_owned_copy_all_key_transitions=True");
    }

    /// <summary>
    /// Swaps the search table for one that rejects every insert while the action runs, then puts the
    /// real one back whether the action succeeded or not, and requires the action to have failed.
    /// </summary>
    static void FailingIndex(Action action)
    {
        using (var db = OpenFixtureDatabase())
        {
            // Renames the real search table aside and puts a plain table with the same name in its
            // place. Its trigger rejects every insert, so any mutation that reindexes fails.
            Execute(db, """
                ALTER TABLE capture_search RENAME TO saved_search;
                CREATE TABLE capture_search(title TEXT, process TEXT, note TEXT, ocr TEXT, collection TEXT);
                CREATE TRIGGER fail_index BEFORE INSERT ON capture_search
                BEGIN SELECT RAISE(ABORT, 'synthetic index failure'); END;
                """);

            var sawFailure = false;
            // Only a SqliteException carrying the trigger's message counts as the expected
            // failure.
            try { action(); }
            catch (SqliteException error) { sawFailure = error.Message.Contains("synthetic index failure", StringComparison.Ordinal); }
            finally { Execute(db, "DROP TABLE capture_search; ALTER TABLE saved_search RENAME TO capture_search"); }

            if (!sawFailure) throw new InvalidOperationException("The mutation fixture did not fail while indexing.");
        }
    }

    static void MutationRollback(StringBuilder log)
    {
        // Each mutation below is tried once while indexing fails and must leave the album
        // unchanged.
        var id = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "Mutation recovery");

        CaptureLibrary.SetNote(id, "Original note");
        FailingIndex(() => CaptureLibrary.SetNote(id, "Changed note"));
        var noteKept = CaptureLibrary.Items().Single().Note == "Original note";
        log.AppendLine($"failed_note_rolled_back={noteKept}");
        if (!noteKept) throw new InvalidOperationException("A failed note edit left the note changed.");

        var collection = CaptureLibrary.CreateCollection("Original collection");
        // The capture is moved into the collection first, so a failed delete can be checked for
        // leaving the capture's collection in place.
        CaptureLibrary.Move([id], collection);
        FailingIndex(() => CaptureLibrary.RenameCollection(collection, "Changed collection"));
        var renameKept = CaptureLibrary.Collections().Single().Name == "Original collection";
        log.AppendLine($"failed_collection_rename_rolled_back={renameKept}");
        if (!renameKept) throw new InvalidOperationException("A failed rename left the collection changed.");

        FailingIndex(() => CaptureLibrary.DeleteCollection(collection));
        var survivingCollection = CaptureLibrary.Collections().SingleOrDefault();
        var removalKept = survivingCollection?.Id == collection
            && CaptureLibrary.Items().Single().CollectionId == collection;
        log.AppendLine($"failed_collection_delete_rolled_back={removalKept}");
        if (!removalKept) throw new InvalidOperationException("A failed collection removal left captures moved or the collection deleted.");

        // A create that also moves the capture must not leave a new collection behind, and the
        // capture must stay where it was.
        FailingIndex(() => CaptureLibrary.CreateCollection("Incomplete collection", [id]));
        var createKept = CaptureLibrary.Collections().Count == 1
            && CaptureLibrary.Items().Single().CollectionId == collection;
        log.AppendLine($"failed_create_and_move_rolled_back={createKept}");
        if (!createKept) throw new InvalidOperationException("A failed create-and-move left an empty collection behind.");

        // On the repaired album every edit is retried; the capture is then found by the new word
        // in its note.
        CaptureLibrary.SetNote(id, "Retried note");
        CaptureLibrary.RenameCollection(collection, "Retried collection");
        CaptureLibrary.DeleteCollection(collection);
        var retry = CaptureLibrary.CreateCollection("Completed collection", [id]);
        var retryApplied = CaptureLibrary.Collections().Single().Id == retry
            && CaptureLibrary.Items().Single().CollectionId == retry
            && CaptureLibrary.Items("Retried").Single().Id == id;
        log.AppendLine($"mutations_retry_after_index_failure={retryApplied}");
        if (!retryApplied) throw new InvalidOperationException("A repaired album could not retry its edits.");
    }
}
