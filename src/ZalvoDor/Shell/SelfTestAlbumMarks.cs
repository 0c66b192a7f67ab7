/*
 * Runs a command-line self-test of how editor marks on album captures are saved, kept, exported
 * and restored, and then ends the application with an exit code. TryRun recognises the switch and
 * starts RunAsync. RunAsync points settings and the library at a new scratch folder, runs five
 * scenario methods in a fixed order, and then runs an inline round trip of crop, redaction, text
 * and step marks. All of them share the single App instance, its editor window and the static
 * CaptureLibrary, so most scenarios end by detaching their document and returning to the album
 * they started on. Every check throws on failure. The collected report lines, and any error, are
 * written to a file before shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Immutable;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestAlbumMarks
{
    /// <summary>
    /// Returns false, and leaves start-up alone, unless there are exactly two arguments and the
    /// first is the switch. For example, { "--selftest-album-marks", "out" } starts a run, while a
    /// third argument makes it return false. The task from RunAsync is not awaited, so TryRun
    /// returns true once the run reaches its first await. The run later ends the application itself
    /// through Shutdown.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-album-marks")
        {
            return false;
        }

        // The folder is made absolute here, so every later Path.Combine in the run refers to the
        // same location.
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    /// <summary>
    /// Builds a solid 200×120 opaque picture in which only the blue byte varies. Green is fixed at
    /// 180 and red at 90, so green reading 0 later means a black redaction covered that spot. Each
    /// caller passes a different shade so its captures differ in content. Freezing lets the bitmap
    /// be read from other threads, which the Task.Run write in StaleSaveCannotCrossAlbums relies
    /// on.
    /// </summary>
    private static BitmapSource Picture(byte shade)
    {
        // 200 × 120 pixels × 4 bytes (B, G, R, A) = 96,000 bytes.
        var pixels = new byte[200 * 120 * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = shade;
            pixels[i + 1] = 180;
            pixels[i + 2] = 90;
            pixels[i + 3] = 255;
        }
        // The stride is 200 × 4 = 800 bytes per row, at 96 dpi in both directions.
        var bitmap = BitmapSource.Create(200, 120, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, 200 * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Reads the single pixel at (x, y) as four bytes in B, G, R, A order. Converting to Bgra32
    /// first keeps that order whatever format the source has, such as a PNG loaded from disk. Index
    /// 1 is therefore green: 180 on an untouched Picture and 0 under a black redaction.
    /// </summary>
    private static byte[] Pixel(BitmapSource bitmap, int x, int y)
    {
        var pixel = new byte[4];
        new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0)
            .CopyPixels(new System.Windows.Int32Rect(x, y, 1, 1), pixel, 4, 0);
        return pixel;
    }

    /// <summary>
    /// Polls the condition up to 100 times, 50 ms apart, which is roughly five seconds. It checks
    /// once more after the loop and throws with the given message if the condition still fails.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition, string failure)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }
        if (!condition())
        {
            throw new InvalidOperationException(failure);
        }
    }

    /// <summary>
    /// Runs three phases over one extra database connection: a rejected marks write followed by a
    /// retry once the rejection is dropped, a rejected write recovered by Save As to a file, and a
    /// healthy Save As. The trigger is created before and dropped after each rejecting phase, so
    /// the healthy phase writes normally.
    /// </summary>
    private static async Task FailedSaveKeepsEdits(string folder, List<string> report)
    {
        // Prove that a rejected marks write keeps the edited document open and
        // dirty, and that exit is refused until the marks are stored.
        var id = CaptureLibrary.AddNow(Picture(40), DateTime.Now, "region", "Failed marks");
        var capture = CaptureLibrary.Items().Single(i => i.Id == id);
        // The album password comes from the key file in the scratch library folder. That file is
        // protected with DPAPI for the current user, using fixed entropy bytes, and decoded as
        // UTF-8. With it, a second connection can open the same encrypted album file the library
        // is using.
        var keyFile = Path.Combine(folder, "library", "Library.key");
        var key = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
            File.ReadAllBytes(keyFile), "ZalvoDor.Library.v1"u8.ToArray(),
            System.Security.Cryptography.DataProtectionScope.CurrentUser));
        // Pooling is off so that disposing this connection really closes the file instead of
        // parking it in a pool that could keep the album open.
        using var fault = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = CaptureLibrary.FilePath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite,
            Password = key,
            Pooling = false
        }.ToString());
        fault.Open();
        using var command = fault.CreateCommand();
        // The trigger aborts every INSERT into capture_marks. Storing marks therefore fails, while
        // the capture rows and their other tables stay writable.
        command.CommandText = "CREATE TRIGGER reject_marks BEFORE INSERT ON capture_marks " +
                              "BEGIN SELECT RAISE(ABORT, 'Synthetic marks write failure'); END;";
        command.ExecuteNonQuery();
        try
        {
            App.Instance.OpenLibraryCapture(capture);
            var document = App.Instance.Document!;
            document.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(20, 20),
                new System.Windows.Point(60, 50), System.Windows.Media.Colors.Black, 1, false));
            // Detaching an edited album capture first tries to store its marks. Here that store
            // fails, so the document must stay attached and dirty and the call must return false.
            var replaced = App.Instance.SetDocument(null);
            report.Add($"failed marks write: replacement={replaced}, retained={ReferenceEquals(App.Instance.Document, document)}, dirty={document.Dirty}");
            if (replaced || !ReferenceEquals(App.Instance.Document, document) || !document.Dirty)
            {
                throw new InvalidOperationException("A failed marks write discarded the edited album document.");
            }
            // Exit must also be refused while marks are unsaved, not only document replacement.
            if (await App.Instance.CanExitAsync())
            {
                throw new InvalidOperationException("Exit accepted an album document whose marks were not saved.");
            }
            // Nothing was stored; once the synthetic failure is removed a retry must save it.
            if (CaptureLibrary.LoadMarks(id) is not null)
            {
                throw new InvalidOperationException("The rejecting fixture unexpectedly stored marks.");
            }
        }
        finally
        {
            // The trigger is dropped in finally so that a failed check here does not leave every
            // later marks write in the run rejected.
            command.CommandText = "DROP TRIGGER reject_marks;";
            command.ExecuteNonQuery();
        }
        // The same edited document is still attached. With the trigger gone, this detach retries
        // the store and must now succeed.
        if (!App.Instance.SetDocument(null))
        {
            throw new InvalidOperationException("Retry after recovery did not permit replacement.");
        }
        App.Instance.OpenLibraryCapture(CaptureLibrary.Items().Single(i => i.Id == id));
        // Reopening must show exactly one mark, the redaction, and the stored output must be
        // green-free at (30, 30), inside the redaction from (20, 20) to (60, 50).
        if (App.Instance.Document?.State.Items.Count != 1 ||
            Pixel(CaptureLibrary.LoadOutput(capture), 30, 30)[1] != 0)
        {
            throw new InvalidOperationException("Retry lost the pending redaction.");
        }
        App.Instance.SetDocument(null);
        CaptureLibrary.Delete(id);
        report.Add("failed marks stay open, prevent exit, and persist on retry PASS");

        // The second phase recovers by exporting to a file instead of retrying the album write,
        // while the trigger is back in place.
        var recoveryId = CaptureLibrary.AddNow(Picture(80), DateTime.Now, "region", "Export recovery");
        command.CommandText = "CREATE TRIGGER reject_marks BEFORE INSERT ON capture_marks " +
                              "BEGIN SELECT RAISE(ABORT, 'Synthetic marks write failure'); END;";
        command.ExecuteNonQuery();
        try
        {
            App.Instance.OpenLibraryCapture(CaptureLibrary.Items().Single(i => i.Id == recoveryId));
            var recovered = App.Instance.Document!;
            recovered.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(20, 20),
                new System.Windows.Point(60, 50), System.Windows.Media.Colors.Black, 1, false));
            // This first detach must fail, which proves the rejection is active before the Save As
            // path is exercised.
            if (App.Instance.SetDocument(null))
            {
                throw new InvalidOperationException("The recovery fixture did not reject its album write.");
            }
            // The editor window must be shown so that its SaveAsBtn can raise a file dialog.
            App.Instance.ShowEditor();
            var export = Path.Combine(folder, "recovered.png");
            // The Save As click runs inside RaiseEvent, so the file dialog is answered from this
            // dispatcher timer. Every 30 ms it looks for the first visible FileDialog, fills in
            // the export path and accepts it. Stopping the timer before answering keeps a later
            // tick from handling a second dialog.
            var picker = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(30)
            };
            picker.Tick += (_, _) =>
            {
                var window = System.Windows.Application.Current.Windows.OfType<ZalvoDor.Controls.FileDialog>()
                    .FirstOrDefault(w => w.IsVisible);
                if (window == null)
                {
                    return;
                }
                picker.Stop();
                window.FileName = export;
                SelfTestDialogs.Accept(window);
            };
            picker.Start();
            // The timer is stopped in finally so that it cannot answer a dialog from a later phase
            // if the click throws or no dialog appears.
            try
            {
                ((System.Windows.Controls.Button)App.Instance.EditorWindow.FindName("SaveAsBtn"))
                    .RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
            }
            finally
            {
                picker.Stop();
            }
            // A successful export must leave the document clean, now bound to the exported file,
            // and redacted at (30, 30) in the written PNG.
            if (recovered.Dirty || recovered.FilePath != export ||
                Pixel(ImageOutput.Load(export), 30, 30)[1] != 0)
            {
                throw new InvalidOperationException(
                    $"Recovery Save As did not preserve the redacted picture: dirty={recovered.Dirty}, path={recovered.FilePath}, exists={File.Exists(export)}.");
            }
            // After the file export, detaching must be allowed even though the album marks were
            // never stored. The next check confirms they are still absent rather than falsely
            // recorded.
            if (!App.Instance.SetDocument(null))
            {
                throw new InvalidOperationException("A successful file export remained trapped by the failed album write.");
            }
            if (CaptureLibrary.LoadMarks(recoveryId) is not null)
            {
                throw new InvalidOperationException("Recovery falsely reported the album marks as stored.");
            }
            report.Add("actual Save As recovers failed album edits and permits replacement PASS");
        }
        finally
        {
            command.CommandText = "DROP TRIGGER reject_marks;";
            command.ExecuteNonQuery();
        }
        CaptureLibrary.Delete(recoveryId);

        // The third phase, with no trigger: Save As must leave the document clean, detaching must
        // succeed, and the album must hold exactly the one redaction mark.
        var healthyId = CaptureLibrary.AddNow(Picture(110), DateTime.Now, "region", "Healthy export");
        App.Instance.OpenLibraryCapture(CaptureLibrary.Items().Single(i => i.Id == healthyId));
        var healthy = App.Instance.Document!;
        healthy.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(20, 20),
            new System.Windows.Point(60, 50), System.Windows.Media.Colors.Black, 1, false));
        // This dialog timer does the same job as the recovery phase's timer, polling every 10 ms.
        var exportTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(10)
        };
        exportTimer.Tick += (_, _) =>
        {
            var window = System.Windows.Application.Current.Windows.OfType<ZalvoDor.Controls.FileDialog>()
                .FirstOrDefault(w => w.IsVisible);
            if (window == null)
            {
                return;
            }
            exportTimer.Stop();
            window.FileName = Path.Combine(folder, "healthy-export.png");
            SelfTestDialogs.Accept(window);
        };
        exportTimer.Start();
        try
        {
            ((System.Windows.Controls.Button)App.Instance.EditorWindow.FindName("SaveAsBtn"))
                .RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
        }
        finally
        {
            exportTimer.Stop();
        }
        if (healthy.Dirty || !App.Instance.SetDocument(null) ||
            CaptureLibrary.LoadMarks(healthyId)?.Items.Count != 1)
        {
            throw new InvalidOperationException("Successful Save As lost editable redaction in a healthy album.");
        }
        report.Add("healthy Save As preserves the editable album redaction before detaching PASS");
    }

    /// <summary>
    /// Creates two new albums and relies on the first capture in each getting the same local ID,
    /// which is checked below. A write prepared with album A's Session must then be refused after
    /// the library has switched to album B, so that B's capture keeps its output and gains no
    /// marks.
    /// </summary>
    private static async Task StaleSaveCannotCrossAlbums(List<string> report)
    {
        // A marks write queued for one album must not land in another album
        // whose capture happens to have the same local ID.
        var originalAlbum = CaptureLibrary.FilePath;
        var albumA = CaptureLibrary.CreateAlbum("Queued marks A");
        var albumB = CaptureLibrary.CreateAlbum("Queued marks B");
        if (!CaptureLibrary.TrySwitchAlbum(albumA, null, out _))
        {
            throw new InvalidOperationException("Album A did not open.");
        }
        var imageA = Picture(25);
        var idA = CaptureLibrary.AddNow(imageA, DateTime.Now, "region", "A");
        // This records album A's Session at the time of the edit. SaveMarks receives it, so the
        // queued write carries which album it was prepared for.
        var sessionA = CaptureLibrary.Session;
        var document = new EditorDocument(imageA, null, null);
        document.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(10, 10),
            new System.Windows.Point(70, 70), System.Windows.Media.Colors.Black, 1, false));
        var first = document.State;
        // The flattened render is stored as the output image alongside the marks state.
        var firstOutput = document.Render();
        // Queue the write before the switch; it must be rejected once it runs.
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var staleSave = Task.Run(async () =>
        {
            await release.Task;
            return CaptureLibrary.SaveMarks(idA, first, imageA, firstOutput, sessionA);
        });
        if (!CaptureLibrary.TrySwitchAlbum(albumB, null, out _))
        {
            throw new InvalidOperationException("Album B did not open.");
        }
        var idB = CaptureLibrary.AddNow(Picture(230), DateTime.Now, "region", "B");
        // Two fresh albums should number their first capture alike. If they do not, the
        // cross-album case cannot arise and the scenario stops.
        if (idA != idB)
        {
            throw new InvalidOperationException("The album identity fixture needs equal local IDs.");
        }
        // The exported PNG bytes of B's capture are kept so that any overwrite by the stale write
        // can be found by a byte-for-byte comparison.
        var before = CaptureLibrary.LoadOutputPng(idB);
        release.SetResult();
        // WaitAsync makes a hung save throw a TimeoutException after 10 seconds instead of
        // stalling the run.
        var staleSaved = await staleSave.WaitAsync(TimeSpan.FromSeconds(10));
        var unchanged = before.SequenceEqual(CaptureLibrary.LoadOutputPng(idB));
        report.Add($"stale marks: accepted={staleSaved}, destination unchanged={unchanged}");
        if (staleSaved || !unchanged || CaptureLibrary.LoadMarks(idB) is not null)
        {
            throw new InvalidOperationException("A queued marks write crossed into another album with the same capture ID.");
        }
        // A write in the current session still succeeds; once the row is
        // deleted, a write for the same ID is refused.
        if (!CaptureLibrary.SaveMarks(idB, first, imageA, firstOutput, CaptureLibrary.Session))
        {
            throw new InvalidOperationException("A current-session marks write was incorrectly refused.");
        }
        // After the row is deleted, even a write with the current Session and an empty state must
        // return false.
        CaptureLibrary.Delete(idB);
        if (CaptureLibrary.SaveMarks(idB, new EditorDocument(imageA, null, null).State,
            imageA, imageA, CaptureLibrary.Session))
        {
            throw new InvalidOperationException("A deleted capture was reported as saved.");
        }
        // Album A's own capture must also have no marks, so the refused write went nowhere.
        if (!CaptureLibrary.TrySwitchAlbum(albumA, null, out _) || CaptureLibrary.LoadMarks(idA) is not null)
        {
            throw new InvalidOperationException("The rejected write changed the source album.");
        }
        // This reopens the scratch album from RunAsync so that later scenarios work where they
        // started.
        if (!CaptureLibrary.TrySwitchAlbum(originalAlbum, null, out _))
        {
            throw new InvalidOperationException("The original album did not reopen.");
        }
        report.Add("queued marks stay bound to their album; current writes succeed and deleted rows fail PASS");
    }

    /// <summary>
    /// Checks both orders in which a capture can reach the library relative to its editor review,
    /// and expects accepted marks to be linked either way. The settings save reviews to a scratch
    /// folder and turn off clipboard, prompts, app launch, email and notifications. TestUseCapture
    /// installs a controller on a tray host that is disposed when the method ends.
    /// </summary>
    private static async Task CaptureLinkTiming(string folder, List<string> report)
    {
        CaptureSettings.SaveToFolder = true;
        CaptureSettings.OutputFolder = Path.Combine(folder, "capture-link-output");
        CaptureSettings.CopyToClipboard = false;
        CaptureSettings.AskToSave = false;
        CaptureSettings.OpenWithApps = false;
        CaptureSettings.EmailCapture = false;
        CaptureSettings.Notify = false;
        using var tray = new TrayHost();
        App.Instance.TestUseCapture(new CaptureController(tray));
        // The capture may be stored either before the editor takes the document
        // or only after its review has been accepted; both orders must keep the marks.
        foreach (var committedBeforeAttach in new[] { true, false })
        {
            // Shades 141 and 142 give the two passes different images.
            var image = Picture((byte)(committedBeforeAttach ? 141 : 142));
            // In the late pass, 0 only holds the variable until the capture is queued after
            // BeginReview.
            var storedId = committedBeforeAttach
                ? CaptureLibrary.AddNow(image, DateTime.Now, "region", "Early link")
                : 0L;
            var document = new EditorDocument(image, null, null);
            if (!App.Instance.SetDocument(document))
            {
                throw new InvalidOperationException("The capture link fixture did not open.");
            }
            App.Instance.ShowEditor();
            document.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(20, 20),
                new System.Windows.Point(60, 50), System.Windows.Media.Colors.Black, 1, false));
            // BeginReview followed by AcceptReview saves the reviewed picture to the output
            // folder. The check below requires the document to be clean and to have a FilePath.
            App.Instance.EditorWindow.BeginReview(document, DateTime.Now, Capture.CaptureMode.Region);
            if (!committedBeforeAttach)
            {
                storedId = CaptureLibrary.AddNow(image, DateTime.Now, "region", "Queued link");
            }
            if (!App.Instance.EditorWindow.AcceptReview() || document.Dirty || document.FilePath is null)
            {
                throw new InvalidOperationException("The capture link fixture was not accepted and saved.");
            }
            if (!committedBeforeAttach)
            {
                // The stored callback arrives after the review has already been
                // accepted and marked saved; it must still link the marks.
                await WaitFor(() => CaptureLibrary.LoadMarks(storedId)?.Items.Count == 1,
                    "The queued stored callback ignored an accepted review after MarkSaved.");
            }
            // Detaching must succeed, and the stored capture must hold the single redaction and a
            // redacted output.
            if (!App.Instance.SetDocument(null) ||
                CaptureLibrary.LoadMarks(storedId)?.Items.Count != 1 ||
                Pixel(CaptureLibrary.LoadOutput(storedId), 30, 30)[1] != 0)
            {
                throw new InvalidOperationException("Capture association timing lost the accepted review's editable redaction.");
            }
            report.Add(committedBeforeAttach
                ? "capture committed before first editor attachment retains accepted marks PASS"
                : "queued stored callback after review MarkSaved retains accepted marks PASS");
        }
    }

    private static async Task PendingReviewKeepsEdits(string folder, List<string> report)
    {
        // Put a blocking album writer first, then queue an original capture. While
        // that original remains merely pending, an accepted review has not yet got
        // an album ID. An unrelated document must remain replaceable, but saving
        // this exact image is preserved until the album stores it.
        CaptureSettings.SaveToFolder = true;
        // The capture settings match those in CaptureLinkTiming: output goes to this scenario's
        // own folder and every other action after capture is off.
        CaptureSettings.OutputFolder = Path.Combine(folder, "pending-review-output");
        CaptureSettings.CopyToClipboard = false;
        CaptureSettings.AskToSave = false;
        CaptureSettings.OpenWithApps = false;
        CaptureSettings.EmailCapture = false;
        CaptureSettings.Notify = false;
        using var tray = new TrayHost();
        App.Instance.TestUseCapture(new CaptureController(tray));
        App.Instance.ShowEditor();
        var editor = App.Instance.EditorWindow;
        var image = Picture(135);
        var document = new EditorDocument(image, null, null);
        // Reflection fetches the library's non-public static PendingWriter object. Holding its
        // monitor keeps queued captures from being stored, which fails with an exception if the
        // field is renamed.
        var pendingField = typeof(CaptureLibrary).GetField("PendingWriter",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var writer = pendingField.GetValue(null)!;

        using var release = new ManualResetEventSlim();
        // The entry signal is set only once the lock is held, so the Add below is certain to queue
        // behind the blocked writer.
        var entry = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var blocker = Task.Run(() =>
        {
            // Holding the writer's lock keeps the queued original from being
            // stored until the test releases it.
            lock (writer)
            {
                entry.SetResult();
                // The lock is held for at most 30 seconds, so a scenario that never releases it
                // cannot hang the run forever.
                if (!release.Wait(TimeSpan.FromSeconds(30)))
                {
                    throw new TimeoutException("Pending review test did not release the album writer.");
                }
            }
        });
        await entry.Task;
        try
        {
            // Add reports whether the capture was queued, not whether it was stored, and it is
            // expected to stay pending.
            if (!CaptureLibrary.Add(image, DateTime.Now, "region", "Pending review"))
            {
                throw new InvalidOperationException("The pending review fixture was not queued.");
            }
            // An unrelated edited document that has been marked saved must detach freely even
            // though another capture is pending.
            var unrelated = new EditorDocument(Picture(136), null, null);
            App.Instance.SetDocument(unrelated);
            unrelated.Add(new StepAnnotation(new System.Windows.Point(50, 50), 1,
                System.Windows.Media.Colors.Red, 30));
            unrelated.MarkSaved();
            if (!App.Instance.SetDocument(null))
            {
                throw new InvalidOperationException("A different pending capture blocked an unrelated document.");
            }
            // The pending image, still unedited, must attach, detach and re-attach without
            // hindrance.
            if (!App.Instance.SetDocument(document) || !App.Instance.SetDocument(null) ||
                !App.Instance.SetDocument(document))
            {
                throw new InvalidOperationException("An unchanged pending capture could not be replaced.");
            }
            // Edit and accept a review while the original is still pending.
            document.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(20, 20),
                new System.Windows.Point(60, 50), System.Windows.Media.Colors.Black, 1, false));
            editor.BeginReview(document, DateTime.Now, Capture.CaptureMode.Region);
            // PendingCount of 1 confirms the original is still queued when the review is accepted,
            // so the review has no album ID yet.
            if (!editor.AcceptReview() || document.Dirty || document.FilePath is null ||
                Pixel(ImageOutput.Load(document.FilePath), 30, 30)[1] != 0 || CaptureLibrary.PendingCount != 1)
            {
                throw new InvalidOperationException("The accepted review fixture did not save a redacted file while the original was pending.");
            }
            // With the original still pending, detaching the accepted review must be refused so
            // its editable marks are not lost.
            var blockedReplacement = App.Instance.SetDocument(null);
            report.Add($"accepted pending review: replacement={blockedReplacement}, retained={ReferenceEquals(App.Instance.Document, document)}, dirty={document.Dirty}");
            if (blockedReplacement || !ReferenceEquals(App.Instance.Document, document))
            {
                throw new InvalidOperationException("Replacing an accepted review before its original was stored lost its editable album redaction.");
            }
        }
        finally
        {
            // Release and await the blocker in finally. Otherwise the lock stays held and the
            // blocker throws after 30 seconds.
            release.Set();
            await blocker;
        }
        // This flushes the queued capture explicitly, and the capture is then found by its window
        // title because its ID was never returned.
        await CaptureLibrary.RetryPendingAsync();
        var imported = CaptureLibrary.Items().Single(i => i.Window == "Pending review");
        // Now that the original is stored, detaching must succeed and link the one redaction to
        // it.
        if (!App.Instance.SetDocument(null) ||
            CaptureLibrary.LoadMarks(imported.Id)?.Items.Count != 1 ||
            Pixel(CaptureLibrary.LoadOutput(imported.Id), 30, 30)[1] != 0)
        {
            throw new InvalidOperationException("Replacement after the pending capture committed did not preserve the editable redaction.");
        }
        report.Add("pending accepted review retained until album commit; unrelated and unchanged documents remain replaceable PASS");
    }

    /// <summary>
    /// Checks that switching albums right after an accepted review first stores that review's marks
    /// in the album being left. The first pass blocks that store with a trigger, so the switch must
    /// be refused and the document kept; the switch is then retried. The second pass has no trigger
    /// and must switch at once. Both passes then return to the original album and expect the
    /// redaction there.
    /// </summary>
    private static async Task AcceptedReviewAlbumSwitch(string folder, List<string> report)
    {
        CaptureSettings.SaveToFolder = true;
        CaptureSettings.OutputFolder = Path.Combine(folder, "accepted-switch-output");
        CaptureSettings.CopyToClipboard = false;
        CaptureSettings.AskToSave = false;
        CaptureSettings.OpenWithApps = false;
        CaptureSettings.EmailCapture = false;
        CaptureSettings.Notify = false;
        using var tray = new TrayHost();
        App.Instance.TestUseCapture(new CaptureController(tray));
        App.Instance.ShowEditor();
        var editor = App.Instance.EditorWindow;
        // This calls the same album-switch guard as the library dialog. A switch
        // must initially refuse the unsaveable review; only then is the
        // synthetic marks failure removed and the ordinary switch retried.
        var originalAlbum = CaptureLibrary.FilePath;
        var destination = CaptureLibrary.CreateAlbum("Accepted switch destination");
        // The key is recovered from the key file as in FailedSaveKeepsEdits.
        var keyFile = Path.Combine(folder, "library", "Library.key");
        var key = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
            File.ReadAllBytes(keyFile), "ZalvoDor.Library.v1"u8.ToArray(),
            System.Security.Cryptography.DataProtectionScope.CurrentUser));
        // The connection targets the album being left, because that is where the review's marks
        // must be written before a switch.
        using var fault = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = originalAlbum,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite,
            Password = key,
            Pooling = false
        }.ToString());
        fault.Open();
        using var command = fault.CreateCommand();
        // The second iteration is the healthy path: an accepted review whose
        // marks succeed permits ordinary album switching at once.
        foreach (var reject in new[] { true, false })
        {
            var image = Picture((byte)(reject ? 151 : 152));
            // The capture is added to the current album before the switch, so its marks belong to
            // originalAlbum.
            var id = CaptureLibrary.AddNow(image, DateTime.Now, "region", "Accepted switch");
            var document = new EditorDocument(image, null, null);
            if (!App.Instance.SetDocument(document))
            {
                throw new InvalidOperationException("The accepted switch fixture did not open.");
            }
            if (reject)
            {
                command.CommandText = "CREATE TRIGGER reject_switch_marks BEFORE INSERT ON capture_marks " +
                    "BEGIN SELECT RAISE(ABORT, 'Synthetic switch marks write failure'); END;";
                command.ExecuteNonQuery();
            }
            try
            {
                document.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(20, 20),
                    new System.Windows.Point(60, 50), System.Windows.Media.Colors.Black, 1, false));
                editor.BeginReview(document, DateTime.Now, Capture.CaptureMode.Region);
                if (!editor.AcceptReview() || document.Dirty || document.FilePath is null ||
                    Pixel(ImageOutput.Load(document.FilePath), 30, 30)[1] != 0)
                {
                    throw new InvalidOperationException("The accepted switch fixture did not save its redacted file.");
                }
                // TestOpenAlbumAsync goes through the editor's album-open path. Whether the switch
                // happened is read back from CaptureLibrary.FilePath.
                await editor.TestOpenAlbumAsync(destination);
                var switched = CaptureLibrary.FilePath == destination;
                report.Add($"accepted review album switch: reject={reject}, switched={switched}, retained={ReferenceEquals(App.Instance.Document, document)}");
                if (reject)
                {
                    if (switched || !ReferenceEquals(App.Instance.Document, document) ||
                        CaptureLibrary.LoadMarks(id) is not null)
                    {
                        throw new InvalidOperationException("Album switching detached an accepted review whose editable marks could not be saved.");
                    }
                }
                else if (!switched || App.Instance.Document is not null)
                {
                    throw new InvalidOperationException("A healthy accepted review did not permit album switching.");
                }
            }
            finally
            {
                // The trigger exists only in the reject pass, so only that pass drops it.
                if (reject)
                {
                    command.CommandText = "DROP TRIGGER reject_switch_marks;";
                    command.ExecuteNonQuery();
                }
            }
            if (reject)
            {
                // With the failure removed, the retried switch must store the marks.
                await editor.TestOpenAlbumAsync(destination);
            }
            // By now both passes must be in the destination album with no document attached.
            if (CaptureLibrary.FilePath != destination || App.Instance.Document is not null)
            {
                throw new InvalidOperationException("Retry after marks recovery did not switch albums.");
            }
            // Going back to the original album shows whether the marks stored during the switch
            // survived there.
            await editor.TestOpenAlbumAsync(originalAlbum);
            if (CaptureLibrary.FilePath != originalAlbum ||
                CaptureLibrary.LoadMarks(id)?.Items.Count != 1 ||
                Pixel(CaptureLibrary.LoadOutput(id), 30, 30)[1] != 0)
            {
                throw new InvalidOperationException("Switching immediately after review acceptance lost the original album's editable redaction.");
            }
            report.Add(reject
                ? "accepted review album switch refuses failed marks and preserves them on retry PASS"
                : "healthy immediate album switch preserves accepted editable marks PASS");
        }
        // Close the library popup for the remainder of this run.
        ((System.Windows.Controls.Primitives.Popup)editor.FindName("LibrarySettingsPopup")).IsOpen = false;
    }

    /// <summary>
    /// Drives the whole run. It needs a folder that does not yet exist, redirects settings and the
    /// library into it, runs the scenarios in order and then runs the inline round trip. The exit
    /// code stays 1 unless the last check is reached. Whatever happens, the report is written, the
    /// library is closed and the application shuts down.
    /// </summary>
    private static async Task RunAsync(string folder)
    {
        var report = new List<string>();
        var exitCode = 1;
        try
        {
            // A fresh folder guarantees an empty library, which the equal-ID case in
            // StaleSaveCannotCrossAlbums depends on.
            if (Directory.Exists(folder))
            {
                throw new InvalidOperationException("Use a new album-marks test folder.");
            }
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            // Background work in the library is turned off for this run.
            CaptureLibrary.BackgroundWork = false;
            App.InitializeKit();
            ZalvoDor.Services.LocaleManager.Apply(Locale.EnUS);
            // The scratch library must open before any scenario touches CaptureLibrary.
            if (!CaptureLibrary.OpenAuto())
            {
                throw new InvalidOperationException("The scratch library did not open.");
            }
            // The scenarios share App state and the library, so they run one after another in this
            // order.
            await CaptureLinkTiming(folder, report);
            await FailedSaveKeepsEdits(folder, report);
            await StaleSaveCannotCrossAlbums(report);
            await PendingReviewKeepsEdits(folder, report);
            await AcceptedReviewAlbumSwitch(folder, report);

            var id = CaptureLibrary.AddNow(Picture(30), DateTime.Now, "region", "Ticket");
            var capture = CaptureLibrary.Items().Single(i => i.Id == id);
            App.Instance.OpenLibraryCapture(capture);
            var document = App.Instance.Document ?? throw new InvalidOperationException("The capture did not open.");

            // The crop keeps a 160×100 region from (10, 10). The redaction and text are then added
            // to the cropped document.
            document.Crop(new System.Windows.Int32Rect(10, 10, 160, 100));
            document.Add(new ShapeAnnotation(ShapeKind.Redact, new System.Windows.Point(20, 20),
                new System.Windows.Point(60, 50), System.Windows.Media.Colors.Black, 1, false));
            document.Add(new TextAnnotation(new System.Windows.Point(80, 30), "Fixed",
                System.Windows.Media.Colors.Red, 18));

            // Closing the editor must SAVE the edits silently — there is no ask-to-save page.
            if (!App.Instance.SetDocument(null))
            {
                throw new InvalidOperationException("Closing an edited album capture asked to discard it.");
            }
            // The stored marks must hold both items, and their image must be the 160×100 crop.
            var saved = CaptureLibrary.LoadMarks(id)
                ?? throw new InvalidOperationException("The marks were not kept in the album.");
            if (saved.Items.Count != 2 || saved.Image.PixelWidth != 160 || saved.Image.PixelHeight != 100)
            {
                throw new InvalidOperationException("The album did not keep the crop and both marks.");
            }
            report.Add("edits kept on close without a discard prompt PASS");

            // The export is the flattened picture, crop and redaction baked in,
            // while the stored original stays as it was.
            var output = CaptureLibrary.LoadOutput(capture);
            // Output pixel (30, 30) lies inside the redaction, so both blue (originally shade 30)
            // and green (originally 180) must be 0, and the width must be the cropped 160.
            if (output.PixelWidth != 160 || Pixel(output, 30, 30)[0] != 0 || Pixel(output, 30, 30)[1] != 0)
            {
                throw new InvalidOperationException("Exporting from the album did not give the flattened, redacted picture.");
            }
            // The original must keep its 200-pixel width, and (40, 40) must still have green 180,
            // so the marks were stored apart from it.
            var original = CaptureLibrary.LoadImage(capture);
            if (original.PixelWidth != 200 ||
                Pixel(original, 40, 40)[1] != 180)
            {
                throw new InvalidOperationException("The stored original changed.");
            }
            // The raw PNG bytes are decoded on their own to confirm the stored export file itself
            // is the cropped picture.
            using (var png = new MemoryStream(CaptureLibrary.LoadOutputPng(id)))
            {
                if (BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).PixelWidth != 160)
                {
                    throw new InvalidOperationException("The raw PNG export is not the edited picture.");
                }
            }
            report.Add("album exports flattened, original unchanged PASS");

            // Reopen: the marks come back editable. Change one and close again.
            App.Instance.OpenLibraryCapture(CaptureLibrary.Items().Single(i => i.Id == id));
            document = App.Instance.Document!;
            // A reopened capture must be clean and show both marks, the crop and the original
            // text.
            if (document.Dirty || document.State.Items.Count != 2 || document.PixelWidth != 160 ||
                document.State.Items.OfType<TextAnnotation>().Single().Text != "Fixed")
            {
                throw new InvalidOperationException("Reopening did not restore the editable marks.");
            }
            var text = document.State.Items.OfType<TextAnnotation>().Single();
            // A record copy with new text replaces the old mark, and closing must store that
            // change.
            var editedText = text with { Text = "Fixed again" };
            document.Replace(text, editedText);
            App.Instance.SetDocument(null);
            if (CaptureLibrary.LoadMarks(id)!.Items.OfType<TextAnnotation>().Single().Text != "Fixed again")
            {
                throw new InvalidOperationException("A second edit was not kept.");
            }
            report.Add("reopen restores editable marks; later edits kept PASS");

            // Removing every mark clears the stored copy and makes the export the picture again.
            App.Instance.OpenLibraryCapture(CaptureLibrary.Items().Single(i => i.Id == id));
            document = App.Instance.Document!;
            // Applying the original image with an empty mark list removes both the crop and the
            // marks. Afterwards no marks should be stored and the output should be back to 200
            // pixels wide.
            document.Apply(new EditorState(document.Original, System.Collections.Immutable.ImmutableList<Annotation>.Empty));
            App.Instance.SetDocument(null);
            if (CaptureLibrary.LoadMarks(id) is not null || CaptureLibrary.LoadOutput(capture).PixelWidth != 200)
            {
                throw new InvalidOperationException("Removing every mark and the crop did not return to the original.");
            }
            report.Add("plain again forgets marks PASS");

            // This takes the other route to plain: a capture with one step mark is reopened and
            // its marks are removed one by one.
            var plainId = CaptureLibrary.AddNow(Picture(90), DateTime.Now, "region", "Plain again");
            App.Instance.OpenLibraryCapture(CaptureLibrary.Items().Single(i => i.Id == plainId));
            App.Instance.Document!.Add(new StepAnnotation(new System.Windows.Point(40, 40), 1,
                System.Windows.Media.Colors.Red, 30));
            App.Instance.SetDocument(null);
            App.Instance.OpenLibraryCapture(CaptureLibrary.Items().Single(i => i.Id == plainId));
            document = App.Instance.Document!;
            // ToList copies the items first, because Remove changes the document's state while the
            // loop runs.
            foreach (var mark in document.State.Items.ToList())
            {
                document.Remove(mark);
            }
            App.Instance.SetDocument(null);
            if (CaptureLibrary.LoadMarks(plainId) is not null)
            {
                throw new InvalidOperationException("Deleting every reopened mark kept the capture's marks and a copy of its original.");
            }
            report.Add("reopened marks deleted one by one return to plain PASS");

            // A capture stored after its open document was edited gets those
            // marks linked to it once it is stored.
            var freshImage = Picture(200);
            var fresh = new EditorDocument(freshImage, null, null);
            App.Instance.SetDocument(fresh);
            App.Instance.Document!.Add(new StepAnnotation(new System.Windows.Point(50, 50), 1,
                System.Windows.Media.Colors.Red, 30));
            CaptureLibrary.Add(freshImage, DateTime.Now, "region", "Fresh");
            // Queued storage is asynchronous, so both the stored row and its linked marks are
            // waited for by polling.
            await WaitFor(() => CaptureLibrary.Items().Any(i => i.Window == "Fresh"), "The new capture was not stored.");
            var freshId = CaptureLibrary.Items().Single(i => i.Window == "Fresh").Id;
            await WaitFor(() => CaptureLibrary.LoadMarks(freshId) is not null, "The new capture's marks were not linked to it.");
            App.Instance.SetDocument(null);
            report.Add("new capture linked once stored PASS");

            // MarksFormat.Read must return null both for a version it does not read and for text
            // that is not JSON.
            if (MarksFormat.Read("{\"v\":2,\"marks\":[]}") is not null ||
                MarksFormat.Read("not json") is not null)
            {
                throw new InvalidOperationException("An unsupported marks format was accepted.");
            }
            // Deleting a capture must also remove its marks.
            CaptureLibrary.Delete(freshId);
            if (CaptureLibrary.LoadMarks(freshId) is not null)
            {
                throw new InvalidOperationException("Deleting a capture left its marks behind.");
            }
            report.Add("unsupported versions refused; delete removes marks PASS");
            // This is the only place exitCode becomes 0, reached after every check has passed.
            exitCode = 0;
        }
        catch (Exception error)
        {
            // The full exception text, including its stack trace, goes into the report in place of
            // further PASS lines.
            report.Add(error.ToString());
        }
        finally
        {
            // The report is written in finally, so it exists on success and on failure alike.
            File.WriteAllLines(Path.Combine(folder, "album-marks-report.txt"), report);
            CaptureLibrary.Close();
            App.Instance.Shutdown(exitCode);
        }
    }
}
