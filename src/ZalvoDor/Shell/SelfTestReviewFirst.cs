using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Capture;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>The review gate end to end: hold, discard to send nothing, accept to save exactly
/// the picture that was edited, the off switch, and the Open with list. Nothing here reaches
/// the clipboard but GetClipboardSequenceNumber.</summary>
internal static class SelfTestReviewFirst
{
    /// <summary>
    /// The clipboard sequence number changes with every clipboard write, so an unchanged value at
    /// the end proves this run copied nothing.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Takes over startup only for exactly "--selftest-review-first &lt;folder&gt;". Any other
    /// argument shape returns false and leaves startup to the caller. The run then goes on by
    /// itself and ends the app with its own exit code.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-review-first") return false;
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static void Expect(bool ok, string message)
    { if (!ok) throw new InvalidOperationException(message); }

    /// <summary>
    /// Polls at most 100 times, 50 ms apart (about 5 s), and returns quietly on timeout. The Expect
    /// that follows each wait is what reports the failure.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
    }

    private static async Task RunAsync(string folder)
    {
        // Stays 1 unless every step completes, so any thrown check exits nonzero.
        int code = 1;
        List<string> report = [];
        TrayHost? tray = null;
        try
        {
            // Leftover settings, library entries or output files would throw off SavedCount and
            // CaptureLibrary.Count.
            if (Directory.Exists(folder))
                throw new InvalidOperationException("Use a new review-first test folder.");
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            App.InitializeKit();
            LocaleManager.Apply(Locale.EnUS);
            if (!CaptureLibrary.OpenAuto())
                throw new InvalidOperationException("The scratch library did not open.");

            var output = Path.Combine(folder, "output");
            Directory.CreateDirectory(output);
            // Counts every file in output, so the checks rely on captures being the only thing
            // written there.
            int SavedCount() => Directory.GetFiles(output).Length;
            CaptureSettings.OutputFolder = output;
            CaptureSettings.SaveToFolder = true;
            CaptureSettings.CopyToClipboard = false;
            CaptureSettings.PlaySound = false;
            CaptureSettings.DelaySeconds = 0;
            CaptureSettings.ReviewFirst = true;

            // The remembered region is one pixel at the primary monitor's corner.
            var monitors = FrozenDesktop.EnumerateMonitors();
            // First throws if no monitor is flagged primary.
            var primary = monitors.First(m => m.Primary).Bounds;
            // A 1x1 region makes the redaction from (0,0) to (1,1) cover the whole picture, so one
            // pixel is enough to check.
            RegionMemory.Remember(
                new Native.Win32.RECT(primary.Left, primary.Top, primary.Left + 1, primary.Top + 1), monitors);
            tray = new TrayHost();
            var capture = App.Instance.TestUseCapture(new CaptureController(tray));
            // Taken before any capture so step 5 can compare the whole run against it.
            uint clipboard = GetClipboardSequenceNumber();

            // 1 -- Repeat region holds the capture for review.
            await capture.RepeatRegion(false);
            await WaitFor(() => App.Instance.EditorWindow?.InReview ?? false);
            MainWindow editor = App.Instance.EditorWindow
                ?? throw new InvalidOperationException("The editor did not open for review.");
            Expect(editor.InReview && SavedCount() == 0,
                "A capture held for review was saved before it was accepted.");
            Expect(capture.Last is null,
                "The tray's Save last and Print last could reach a capture held for review.");

            // The album keeps the held capture's original; the wait covers its unfinished write.
            await WaitFor(() => CaptureLibrary.Count == 1);
            Expect(CaptureLibrary.Count == 1, "The album did not keep the reviewed capture's original.");
            report.Add("held for review: editor and album only, nothing saved PASS");

            // 2 -- Edit it, accept. The saved file is the edited picture.
            var document = App.Instance.Document!;
            // Single throws unless the album holds exactly one item. The id is kept to read this
            // capture's marks after accepting.
            long reviewedId = CaptureLibrary.Items().Single().Id;
            document.Add(new ShapeAnnotation(ShapeKind.Redact, new Point(0, 0), new Point(1, 1),
                System.Windows.Media.Colors.Black, 1, false));
            Expect(editor.AcceptReview() && !editor.InReview, "Copy and save did not accept the review.");
            Expect(SavedCount() == 1, "Accepting did not save exactly one file.");

            // The saved file holds the redacted pixel.
            var frame = BitmapFrame.Create(new Uri(Directory.GetFiles(output)[0]), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // One Bgra32 pixel is 4 bytes, and the stride is 4 for a one-pixel row. Alpha
            // (pixel[3]) is not checked.
            var pixel = new byte[4];
            new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0).CopyPixels(pixel, 4, 0);
            Expect(pixel[0] == 0 && pixel[1] == 0 && pixel[2] == 0, "The saved file is not the edited, redacted picture.");

            // The tray's last capture is the edited picture too, so Print last does not take
            // a picture the editor's Save does not have.
            var last = new byte[4];
            // The 1x1 rect limits the copy to the top-left pixel, so the 4-byte buffer fits
            // whatever size Last has.
            new FormatConvertedBitmap(capture.Last ?? throw new InvalidOperationException("Accepting left no last capture."),
                    PixelFormats.Bgra32, null, 0)
                .CopyPixels(new Int32Rect(0, 0, 1, 1), last, 4, 0);
            Expect(last[0] == 0 && last[1] == 0 && last[2] == 0,
                "The tray's last capture is not the accepted, redacted picture.");
            report.Add("accept saves the edited picture PASS");

            // Accepting is a success, not unfinished work, so exiting afterward is allowed.
            Expect(await App.Instance.CanExitAsync(), "A successfully accepted review should permit exit.");
            // Exiting right after acceptance keeps the album's editable redaction.
            Expect(CaptureLibrary.LoadMarks(reviewedId)?.Items.Count == 1,
                "Exit immediately after review acceptance lost its editable album redaction.");
            report.Add("exit immediately after acceptance keeps editable album redaction PASS");

            // 3 -- Discarding a review sends nothing.
            await capture.RepeatRegion(false);
            await WaitFor(() => editor.InReview);
            editor.TestDiscardReview();
            Expect(!editor.InReview && App.Instance.Document is null && SavedCount() == 1,
                "Discarding a review sent something.");

            // 4 -- Replacing the document under review sends nothing.
            await capture.RepeatRegion(false);
            await WaitFor(() => editor.InReview);
            // 2x2 Bgra32: stride 8 is 2 pixels times 4 bytes, over 16 zero bytes.
            var manual = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgra32, null,
                new byte[16], 8);
            App.Instance.SetDocument(new EditorDocument(manual));
            // A fixed delay, because the expected result is that nothing happens, and there is no
            // condition to wait for.
            await Task.Delay(100);
            Expect(!editor.InReview && SavedCount() == 1, "Replacing a picture under review sent it.");
            report.Add("discard and replacement send nothing PASS");

            // 5 -- With review off the capture is saved at once.
            CaptureSettings.ReviewFirst = false;
            await capture.RepeatRegion(false);
            // The count goes from 1 to 2: accepting saved one file, and discard and replacement
            // saved none.
            await WaitFor(() => SavedCount() == 2);
            Expect(SavedCount() == 2 && !editor.InReview,
                "With review off the capture was not saved at once.");
            Expect(GetClipboardSequenceNumber() == clipboard, "The clipboard changed during the test.");
            report.Add("review off publishes at once; clipboard untouched PASS");

            // 6 -- Open with: only existing, absolute .exe programs are kept, and a missing
            //      program is reported instead of pretending to have started.
            Handoff.Apps = ["C:\\does\\not\\exist.exe", Path.Combine(folder, "notes.txt"), "relative.exe"];
            // Assigning the list filters it. Each of the three entries fails one rule, so none may
            // remain.
            Expect(Handoff.Apps.Count == 0, "Open with kept a program that is missing, relative or not an .exe.");
            // A non-null result is the reported error, not a started program.
            Expect(Handoff.OpenWith("C:\\does\\not\\exist.exe", Directory.GetFiles(output)[0]) is not null,
                "A missing program was reported as started.");
            report.Add("open with accepts only existing programs PASS");

            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            // Written on failure too, when the last line holds the exception text.
            File.WriteAllLines(Path.Combine(folder, "review-first-report.txt"), report);
            App.Instance.EditorWindow?.Close();
            tray?.Dispose();
            CaptureLibrary.Close();
            App.Instance.Shutdown(code);
        }
    }
}
