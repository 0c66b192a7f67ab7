/*
 * Runs a scripted self-test, started from the command line, that checks that recognized QR and OCR
 * text cannot outlive a redaction or deletion. It works in a fresh scratch folder with its own
 * settings, native cache and capture library, and uses a generated QR image. The checks run in
 * order against shared static state in CaptureLibrary and App. First come library insertion,
 * search, reopen and migration, then delayed recognition inside the album, then a live MainWindow
 * editor with held OCR and QR tasks. Each passing step adds a line to a report file, and the app
 * shuts down with exit code 0 only if every step passed.
 */
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Editor;
using ZalvoDor.Services;
using EvriFen.Qr;
using Microsoft.Data.Sqlite;

namespace ZalvoDor.Shell;

/// <summary>
/// Deterministic proof of the recognition trust boundary. The harness creates
/// its own scratch library and uses synthetic in-memory media.
/// </summary>
internal static class SelfTestRecognitionPrivacy
{
    internal static bool TryRun(string[] args)
    {
        // The switch is taken only with exactly two arguments; any other command line returns
        // false.
        if (args.Length != 2 || args[0] != "--selftest-recognition-privacy") return false;
        // RunAsync is not awaited here, so TryRun returns true as soon as the run starts; the run
        // itself ends the process through App.Instance.Shutdown.
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    static async Task RunAsync(string folder)
    {
        var report = new List<string>();
        // Starts as failure; only the last statement of the try block sets it to 0.
        var exit = 1;
        try
        {
            // An existing folder is refused so the run never reads or overwrites an earlier
            // library or report.
            if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new scratch folder.");
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            // OpenAuto returning false means the library failed to load, and its LoadError becomes
            // the reported failure.
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);

            var image = Fixture();
            // Single() also throws unless exactly one QR code is found, so the fixture must decode
            // to that one payload.
            if (QrImages.Read(image).Single().Text != "SYNTHETIC-REDACTION-SECRET-4417")
                throw new InvalidOperationException("QR fixture invalid.");
            var edit = new EditorDocument(image);
            edit.Add(new ShapeAnnotation(ShapeKind.Redact, new Point(0, 0), new Point(image.PixelWidth, image.PixelHeight), Colors.Black, 1, false));
            var flattened = edit.Render();
            // Checks that a full-image black redaction leaves no readable QR in the rendered
            // output before that output is used as the expected safe state.
            if (QrImages.Read(flattened).Count != 0) throw new InvalidOperationException("Fixture redaction invalid.");

            var saved = false;
            // Saving the redaction marks from inside CaptureStored lets the redaction land while
            // AddNow is still running, interleaving it with the initial QR indexing.
            Action<BitmapSource, long> saveFlattened = (_, id) => saved = CaptureLibrary.SaveMarks(id, edit.State, image, flattened);
            CaptureLibrary.CaptureStored += saveFlattened;
            long capture;
            try
            {
                capture = CaptureLibrary.AddNow(image, DateTime.Now, "qr", "Synthetic race");
            }
            finally
            {
                // The handler is removed in finally so later AddNow calls, including the control
                // capture, are stored without redaction.
                CaptureLibrary.CaptureStored -= saveFlattened;
            }
            // saved must be true, the redacted capture must have no QR rows, and a search for part
            // of the payload must find nothing.
            if (!saved || CaptureLibrary.QrCodes(capture).Count != 0 || CaptureLibrary.Items("4417").Count != 0)
                throw new InvalidOperationException("Initial QR indexing restored redacted content to the album or search.");
            CaptureLibrary.Close();
            if (!CaptureLibrary.OpenAuto() || CaptureLibrary.QrCodes(capture).Count != 0 || CaptureLibrary.Items("4417").Count != 0)
                throw new InvalidOperationException("Redacted metadata returned after reopen.");
            report.Add("initial QR insertion interleaved with redaction, search and reopen PASS");

            // Uses the same image without marks, so exactly one QR row and one search hit (this
            // capture alone) show that recognition still works for unedited captures.
            var control = CaptureLibrary.AddNow(image, DateTime.Now, "qr", "Unchanged control");
            if (CaptureLibrary.QrCodes(control).Count != 1 || CaptureLibrary.Items("4417").Count != 1)
                throw new InvalidOperationException("Unchanged QR recognition stopped working.");
            report.Add("unchanged QR capture still indexed PASS");

            await DelayedAlbumQr(image, edit, report);

            // Writes QR and OCR data back onto the redacted capture directly, imitating data left
            // by an older library, and adds a user note that must survive.
            CaptureLibrary.StoreQr(capture, QrImages.Read(image));
            CaptureLibrary.StoreOcr(capture, "old-metadata-secret");
            CaptureLibrary.SetNote(capture, "retained-user-note");
            // The library password is read from the DPAPI-protected key file for the current user
            // and decoded as UTF-8, so the test can open the encrypted database directly.
            var key = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(folder, "library", "Library.key")), "ZalvoDor.Library.v1"u8.ToArray(), DataProtectionScope.CurrentUser));
            // Pooling is off so the connection is fully closed when disposed, before
            // CaptureLibrary reopens the file.
            var builder = new SqliteConnectionStringBuilder { DataSource = CaptureLibrary.FilePath, Password = key, Pooling = false };
            using (var connection = new SqliteConnection(builder.ConnectionString)) {
                connection.Open();
                using var command = connection.CreateCommand();
                // Removing this meta row before reopening makes the library's open path handle
                // recognition output as it would in an older library.
                command.CommandText = "DELETE FROM meta WHERE key='recognition_safe_output_v1'";
                command.ExecuteNonQuery();
            }
            CaptureLibrary.Close();
            // After reopen, the edited capture must lose its QR and OCR text, keep the note
            // (exactly one hit), and the control must still keep its one QR row.
            if (!CaptureLibrary.OpenAuto() || CaptureLibrary.QrCodes(capture).Count != 0 ||
                CaptureLibrary.Items("old-metadata-secret").Count != 0 || CaptureLibrary.Items("retained-user-note").Count != 1 ||
                CaptureLibrary.QrCodes(control).Count != 1)
                throw new InvalidOperationException("Recognition migration retained unsafe derived data or changed user data.");
            report.Add("legacy edited recognition invalidated; original, notes and unedited QR preserved PASS");

            // Live editor lifecycle. A held OCR request and a real rendered
            // redaction prove the applied envelope, not merely the document.
            App.InitializeKit();
            LocaleManager.Apply(Locale.EnUS);
            // Creating the window before SetDocument gives the later steps a live editor canvas to
            // inspect.
            var window = new MainWindow();
            var ocrDocument = EditorCopy(image);
            App.Instance.SetDocument(ocrDocument);
            var heldText = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var copiedText = new List<string>();
            // The OCR delegate returns a task the test completes by hand, so the redaction on the
            // next lines happens while recognition is still pending.
            window.RecognizeTextAsync = _ => heldText.Task;
            window.CopyTextToClipboard = copiedText.Add;
            var ocr = window.ReadPictureTextAsync();
            ocrDocument.Add(new ShapeAnnotation(ShapeKind.Redact, new Point(0, 0), new Point(image.PixelWidth, image.PixelHeight), Colors.Black, 1, false));
            // The text is released only after the redaction, so it belongs to an older state and
            // must not be shown or copied.
            heldText.SetResult("obsolete synthetic secret");
            await ocr;
            // Both the clipboard hook and the displayed text must stay empty.
            if (copiedText.Count != 0 || window.TestRecognizedText.Length != 0)
                throw new InvalidOperationException("OCR completion displayed or copied text from before the redaction.");
            report.Add("held OCR after redaction cannot display or copy PASS");
            // The document is marked saved before it is detached from the app.
            ocrDocument.MarkSaved();
            App.Instance.SetDocument(null);

            // Render the redacted document through the actual canvas loop; the
            // hidden control still owns lifecycle, cache and result ordering.
            var canvas = (EditorCanvas)window.FindName("Editor");
            // Counts QR badges as canvas buttons whose automation id starts with "QrBadge-".
            var badgeCount = () => canvas.Children.OfType<System.Windows.Controls.Button>()
                .Count(b => System.Windows.Automation.AutomationProperties.GetAutomationId(b).StartsWith("QrBadge-"));
            var document = EditorCopy(image, readQr: true);
            App.Instance.SetDocument(document);
            // Polls up to 100 times at 10 ms, about one second, for the first scan to show its
            // badge.
            for (var i = 0; i < 100 && badgeCount() == 0; i++) await Task.Delay(10);
            if (badgeCount() != 1) throw new InvalidOperationException("The editor QR control did not produce its badge.");
            document.Add(new ShapeAnnotation(ShapeKind.Redact, new Point(0, 0), new Point(image.PixelWidth, image.PixelHeight), Colors.Black, 1, false));
            // A fixed 50 ms wait gives the canvas time to react to the redaction before the badge
            // count is checked.
            await Task.Delay(50);
            if (badgeCount() != 0) throw new InvalidOperationException("A redacted QR badge and payload remained in the editor.");
            report.Add("editor redaction removes QR badges PASS");

            // The cache follows the visible epoch, not the destructive layer.
            document.Undo();
            // Undo removes the redaction, so the badge must come back; the same one-second poll is
            // used.
            for (var i = 0; i < 100 && badgeCount() == 0; i++) await Task.Delay(10);
            if (badgeCount() != 1) throw new InvalidOperationException("Undo did not restore visible QR recognition.");
            document.Redo();
            // After Redo the poll waits for the count to drop to zero instead.
            for (var i = 0; i < 100 && badgeCount() != 0; i++) await Task.Delay(10);
            if (badgeCount() != 0) throw new InvalidOperationException("Redo restored a hidden QR badge.");
            // Rotate, scale and crop are applied on top of the redaction; none of them may bring
            // back a badge.
            document.Rotate(true);
            document.Scale(116, 116);
            document.Crop(new Int32Rect(0, 0, 100, 100));
            await Task.Delay(40);
            if (badgeCount() != 0) throw new InvalidOperationException("Transformed redaction exposed QR results.");
            report.Add("QR undo, redo, rotate, scale and crop follow visible pixels PASS");
            document.MarkSaved();
            App.Instance.SetDocument(null);

            // Asynchronous completion is rejected once a newer state coalesces,
            // while its valid empty result may still be cached for that state.
            var heldQr = new List<TaskCompletionSource<IReadOnlyList<QrResult>>>();
            // Each QR scan request gets its own held task, stored in order, so the test can count
            // scans and finish them one at a time.
            window.RecognizeQrAsync = _ => {
                var hold = new TaskCompletionSource<IReadOnlyList<QrResult>>(TaskCreationOptions.RunContinuationsAsynchronously);
                heldQr.Add(hold);
                return hold.Task;
            };
            var delayedDoc = EditorCopy(image, readQr: true);
            App.Instance.SetDocument(delayedDoc);
            // The redaction is added before any held scan is completed, so the first scan's result
            // already describes an older state.
            delayedDoc.Add(new ShapeAnnotation(ShapeKind.Redact, new Point(0, 0), new Point(image.PixelWidth, image.PixelHeight), Colors.Black, 1, false));
            // The real scheduler coalesces rapid changes to one latest scan;
            // the old request is then rejected by its immutable epoch.
            for (var i = 0; i < 10; i++) { delayedDoc.Undo(); delayedDoc.Redo(); }
            // Ten Undo/Redo pairs in a row must still leave a single pending scan.
            if (heldQr.Count != 1) throw new InvalidOperationException("Rapid edits launched overlapping QR scans instead of coalescing the latest state.");
            // Completing the first scan with the unredacted image's codes simulates a late raw
            // result that must be discarded.
            heldQr[0].SetResult(QrImages.Read(image));
            // Rejecting the stale result should start a second scan for the current state; the
            // poll waits up to about one second for it.
            for (var i = 0; i < 100 && heldQr.Count < 2; i++) await Task.Delay(10);
            if (heldQr.Count != 2) throw new InvalidOperationException("The latest edited QR state was not scanned after the old request completed.");
            if (badgeCount() != 0) throw new InvalidOperationException("A late raw QR result restored a redacted badge.");
            // The latest state is completed with an empty list, a valid result meaning no QR code
            // is visible.
            heldQr[1].SetResult(Array.Empty<QrResult>());
            await Task.Delay(20);
            // Setting the same document again must reuse the cached empty result: no badge and no
            // third scan.
            App.Instance.SetDocument(delayedDoc);
            if (badgeCount() != 0 || heldQr.Count != 2) throw new InvalidOperationException("Valid empty QR cache was mistaken for a missing result.");
            report.Add("rapid QR edits coalesced; late result rejected; latest empty state cached PASS");
            delayedDoc.MarkSaved();
            App.Instance.SetDocument(null);

            // Completion validity covers unchanged content plus the invalid
            // cases: a different document epoch, a different destination and a closed window.
            await OcrInvalidation(window, image, copiedText, report);
            // The window is closed after the invalidation cases.
            window.Close();

            exit = 0;
        }
        catch (Exception ex)
        {
            // Any failure ends the run, and the full exception text becomes the last report line.
            report.Add(ex.ToString());
        }
        finally
        {
            // Cleanup runs on both paths, so the report is written and the app exits whether or
            // not a check threw.
            CaptureLibrary.Close();
            File.WriteAllLines(Path.Combine(folder, "recognition-privacy-report.txt"), report);
            App.Instance.Shutdown(exit);
        }
    }

    /// <summary>
    /// Runs twice, once redacting and once deleting the capture while its first QR recognition is
    /// blocked inside AddNow.
    /// </summary>
    static async Task DelayedAlbumQr(BitmapSource image, EditorDocument edit, List<string> report)
    {
        foreach (var change in new[] { "redact", "delete" })
        {
            using var entered = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            long capturedId = 0;
            var originalAlbum = CaptureLibrary.FilePath;
            // CaptureStored gives the id of the capture being added; the change below uses that id
            // once the recognizer has been entered.
            Action<BitmapSource, long> remember = (_, id) => capturedId = id;
            CaptureLibrary.CaptureStored += remember;
            // The replacement recognizer signals that it was entered, then blocks for up to 5
            // seconds until released, then reads the real codes.
            CaptureLibrary.QrRecognizer = bitmap => {
                entered.Set();
                if (!release.Wait(TimeSpan.FromSeconds(5))) throw new TimeoutException("Held QR was not released.");
                return QrImages.Read(bitmap);
            };
            // AddNow runs on a pool thread because it blocks inside the recognizer while this
            // method makes the change.
            var insertion = Task.Run(() => CaptureLibrary.AddNow(image, DateTime.Now, "qr", "Held QR"));
            try
            {
                // The wait runs on a pool thread so this method waits asynchronously instead of
                // blocking its own thread.
                if (!await Task.Run(() => entered.Wait(TimeSpan.FromSeconds(5)))) throw new TimeoutException("Initial QR did not reach the recognizer.");
                if (change == "redact") CaptureLibrary.SaveMarks(capturedId, edit.State, image, edit.Render());
                else if (change == "delete") CaptureLibrary.Delete(capturedId);
                release.Set();
                await insertion;
                // Once released, the held result must not be stored for a capture that was
                // redacted or deleted in the meantime.
                if (CaptureLibrary.QrCodes(capturedId).Count != 0)
                    throw new InvalidOperationException("Held initial QR crossed " + change);
                report.Add("held initial QR rejected after " + change + " PASS");
            }
            finally
            {
                // Releasing again in finally lets the insertion finish after a failed check;
                // awaiting it again rethrows any insertion error.
                release.Set();
                await insertion;
                CaptureLibrary.CaptureStored -= remember;
                // Restores the plain recognizer so later steps are not held.
                CaptureLibrary.QrRecognizer = QrImages.Read;
                // Switches back if the album path changed during this pass.
                if (CaptureLibrary.FilePath != originalAlbum) CaptureLibrary.TrySwitchAlbum(originalAlbum, null, out _, null);
            }
        }
    }

    /// <summary>
    /// For each case a new document starts a held OCR read, then the case changes something before
    /// the text is released.
    /// </summary>
    static async Task OcrInvalidation(MainWindow window, BitmapSource image, List<string> copies, List<string> report)
    {
        foreach (var change in new[] { "unchanged", "replace", "switch", "closed" })
        {
            var document = EditorCopy(image);
            App.Instance.SetDocument(document);
            var held = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            window.RecognizeTextAsync = _ => held.Task;
            copies.Clear();
            var reading = window.ReadPictureTextAsync();
            // "replace" puts a different document in place, "switch" moves to a newly created
            // album, and "closed" closes the window.
            if (change == "replace") App.Instance.SetDocument(EditorCopy(image));
            else if (change == "switch")
            {
                CaptureLibrary.TrySwitchAlbum(CaptureLibrary.CreateAlbum("OCR destination"), null, out _, null);
                App.Instance.CompleteAlbumSwitch();
            }
            else if (change == "closed") window.Close();
            held.SetResult("current synthetic text");
            await reading;
            // Only "unchanged" may copy exactly once and show the text; every other case must copy
            // nothing and show nothing.
            if ((change == "unchanged" ? copies.Count != 1 || window.TestRecognizedText != "current synthetic text" : copies.Count != 0 || window.TestRecognizedText.Length != 0))
                throw new InvalidOperationException("OCR validity failed for " + change);
            report.Add("held OCR " + change + " validity and copy boundary PASS");
            // Detaching the document clears the app state before the next case.
            App.Instance.SetDocument(null);
        }
    }

    /// <summary>
    /// Gives each editor test a document of its own over the same fixture; readQr turns on QR
    /// reading for the QR badge tests.
    /// </summary>
    static EditorDocument EditorCopy(BitmapSource image, bool readQr = false)
    {
        // Wrap the synthetic image in a frozen frame for the editor.
        var baseline = BitmapFrame.Create(image);
        // Frozen, the frame cannot be changed and can be used across threads.
        baseline.Freeze();
        return new EditorDocument(baseline) { ReadQr = readQr };
    }

    // A machine-readable 29 × 29 QR model, serialized as a sharp, unscaled
    // synthetic image.
    internal static BitmapSource Fixture()
    {
        // Each character is one module, '1' dark and '0' light.
        string[] rows = [
            "00000000000000000000000000000", "00000000000000000000000000000",
            "00111111100001100010111111100", "00100000101010000000100000100",
            "00101110100101110110101110100", "00101110100010001010101110100",
            "00101110101001001110101110100", "00100000100110001010100000100",
            "00111111101010101010111111100", "00000000000101111100000000000",
            "00101010100111011000001001000", "00101111001101010101000100000",
            "00000111110010011111011011100", "00010101010110000010011011000",
            "00010110100011000100100010000", "00000111010111011000011101100",
            "00101011111100000001011001000", "00011001001111010101011011000",
            "00101100110000110111111000100", "00000000001001111110001110000",
            "00111111100111101110101111000", "00100000100000110010001000100",
            "00101110101111001011111111000", "00101110100001000101100111000",
            "00101110101110010001000000100", "00100000100001000110000001100",
            "00111111101000100010111010100", "00000000000000000000000000000",
            "00000000000000000000000000000"];
        // Each module is drawn as an 8-pixel square, so the image is 29 × 8 = 232 pixels on each
        // side.
        const int module = 8, dimension = 29 * module;
        var pixels = new byte[dimension * dimension * 4];
        for (var y = 0; y < dimension; y++)
        {
            for (var x = 0; x < dimension; x++)
            {
                // Integer division maps a pixel to its module; for example pixel (x 17, y 9) reads
                // rows[1][2].
                var dark = rows[y / module][x / module] == '1';
                var value = dark ? (byte)0 : (byte)255;
                // Four bytes per pixel in BGRA order; pixel (x 1, y 1) starts at (232 + 1) × 4 =
                // 932.
                var offset = (y * dimension + x) * 4;
                // Blue, green and red get the same value, so each pixel is pure black or pure
                // white.
                pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = value;
                pixels[offset + 3] = 255;
            }
        }
        // The stride is 232 × 4 = 928 bytes per row with no padding, at 96 DPI.
        BitmapSource image = BitmapSource.Create(dimension, dimension, 96, 96, PixelFormats.Bgra32, null, pixels, dimension * 4);
        // Frozen so the same image can be shared by the library, the editor and worker threads.
        image.Freeze();
        return image;
    }
}
