/*
 * Runs a scripted check of the editor's Save and Save As paths against the real modal file dialog
 * when started with the save-safety switch and a folder. It writes one PASS line per stage to
 * save-safety-report.txt and exits with code 0 only if every stage held. RunAsync prepares scratch
 * settings, library and Screenshots folders, loads an animated original and drives SaveBtn.
 * CheckReplacement then drives SaveAsBtn through replacement, external open, cancel, unsupported
 * output and success. WithSaveDialog is the shared driver: a dispatcher timer finds the visible
 * FileDialog while the button's click is still inside the dialog and applies each stage's
 * response. Every Check throws, so the first failure ends the run and its exception text goes into
 * the report.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Controls;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>Saving an edit of an animated original must not turn it into a still: a failed or
/// cancelled save leaves the document as it was, and a picture replaced while Save As is open
/// is never written to the chosen file. Drives the real modal dialog the Save and Save As
/// buttons open; never reaches the clipboard.</summary>
internal static class SelfTestSaveSafety
{
    /// <summary>
    /// Returns false, doing nothing, unless args are exactly the switch and one path. Otherwise it
    /// starts the run without awaiting it and returns true at once, while the test continues
    /// asynchronously and ends by shutting the app down.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-save-safety") return false;
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        // The exit code stays 1 unless every stage reaches the assignment after CheckReplacement,
        // so any exception yields a failing exit.
        int code = 1;
        List<string> report = [];
        try
        {
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.UseFolder(Path.Combine(folder, "Screenshots"));
            FolderCaptures.Enabled = false;
            App.InitializeKit();
            App.CloseToTray = true;
            // A library that fails to open stops the run, with LoadError as the message so the
            // report says why.
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);

            // A two-frame animated PNG: ZalvoDor cannot write that animation, so Save must
            // leave the original intact.
            string original = Path.Combine(folder, "animated.png");
            byte[] animation = Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAACGFjVEwAAAACAAAAAPONk3AAAAAaZmNU" +
                "TAAAAAAAAAABAAAAAQAAAAAAAAAAAAEACgAAWn8w0AAAAA1JREFUeJxj+M/A8B8ABQAB/4mZPR0AAAAa" +
                "ZmNUTAAAAAEAAAABAAAAAQAAAAAAAAAAAAEACgAAwQzaBAAAABFmZEFUAAAAAnicY2Bg+P8fAAMCAf/1" +
                "e6XXAAAAAElFTkSuQmCC");
            File.WriteAllBytes(original, animation);
            // The document carries the original's path, so a plain Save would target the animated
            // file unless the editor redirects it.
            var document = new EditorDocument(ImageOutput.Load(original), original);
            App.Instance.SetDocument(document);
            App.Instance.ShowEditor();
            // The fixed pause gives the editor time to appear before EditorWindow is read with the
            // null-forgiving operator.
            await Task.Delay(150);
            MainWindow window = App.Instance.EditorWindow!;

            // The normal button and its ordinary filename request choose a distinct PNG,
            // rather than bypassing the dialog or reusing the only animated file's path.
            string? suggested = null;
            string exported = Path.Combine(folder, "animated-static.png");
            // The suggested name is captured before the dialog's FileName is overwritten with the
            // export path.
            bool exportShown = WithSaveDialog(window, "SaveBtn", dialog =>
            {
                suggested = dialog.FileName;
                dialog.FileName = exported;
                SelfTestDialogs.Accept(dialog);
            });
            Check(File.ReadAllBytes(original).SequenceEqual(animation),
                "Ordinary Save replaced the animated original.");
            // The offered name is derived from the original's: animated.png must be offered as
            // animated-static.png.
            Check(exportShown && suggested == "animated-static.png",
                "Ordinary Save must offer a distinct static PNG filename.");
            Check(File.Exists(exported) && ImageOutput.CanSaveInPlace(exported),
                "The separate static export was not written.");
            // After a successful export, the document now points at the exported file and is no
            // longer dirty.
            Check(document.FilePath == exported && !document.Dirty,
                "Successful export did not update saved state.");
            report.Add("Actual Save dialog preserves the two-frame original and writes a distinct static PNG: PASS");

            // Cancel keeps the original and the document's path.
            document = new EditorDocument(ImageOutput.Load(original), original);
            App.Instance.SetDocument(document);
            // Setting DialogResult to false closes the dialog as a cancel.
            WithSaveDialog(window, "SaveBtn", dialog => dialog.DialogResult = false);
            Check(File.ReadAllBytes(original).SequenceEqual(animation) && document.FilePath == original,
                "Canceling export changed the original or its document path.");

            // Choosing the original itself as the destination must be refused too.
            WithSaveDialog(window, "SaveBtn", dialog =>
            {
                dialog.FileName = original;
                SelfTestDialogs.Accept(dialog);
            });
            Check(File.ReadAllBytes(original).SequenceEqual(animation) && document.FilePath == original,
                "Choosing the original APNG as the export destination destroyed its animation.");
            // The refusal is reported through StatusText, and it must tell the user to pick a
            // different filename.
            Check(((System.Windows.Controls.TextBlock)window.FindName("StatusText")).Text.Contains("different filename"),
                "Rejected animation conversion did not explain how to preserve the original.");
            report.Add("Cancel and attempted same-path static conversion preserve the animated original: PASS");

            await CheckReplacement(window, folder, report);
            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            File.WriteAllLines(Path.Combine(folder, "save-safety-report.txt"), report);
            // Clears the current document's dirty flag before Shutdown, whichever document the run
            // ended on.
            App.Instance.Document?.MarkSaved();
            CaptureLibrary.Close();
            App.Instance.Shutdown(code);
        }
    }

    /// <summary>
    /// A.png holds a white 2x2 picture and B is a transparent 4x4 one. Every stage compares A.png
    /// with oldBytes, so any write of the wrong picture to A is caught. The work is synchronous
    /// because WithSaveDialog pumps each dialog itself, so a completed task is returned.
    /// </summary>
    private static Task CheckReplacement(MainWindow window, string folder, List<string> report)
    {
        // Marks the previous stage's document as saved so it does not stand in the way of the
        // SetDocument calls below.
        App.Instance.Document?.MarkSaved();
        string destination = Path.Combine(folder, "A.png");
        // Sixteen 255 bytes make two rows of two opaque white Bgra32 pixels, with a stride of 2 ×
        // 4 = 8 bytes.
        var oldPixels = Enumerable.Repeat((byte)255, 16).ToArray();
        var oldSource = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgra32, null, oldPixels, 8);
        // 4 × 4 pixels × 4 bytes = 64 zero bytes with a stride of 16, a picture of a different
        // size from A.
        var newSource = BitmapSource.Create(4, 4, 96, 96, PixelFormats.Bgra32, null, new byte[64], 16);
        ImageOutput.Save(oldSource, destination, quality: 95, overwrite: true);
        byte[] oldBytes = File.ReadAllBytes(destination);
        var document = new EditorDocument(oldSource, destination);
        // B has no file path, so a correct run must leave its FilePath null.
        var replacement = new EditorDocument(newSource);

        App.Instance.SetDocument(document);
        // The picture is replaced and edited while the real Save As dialog is open; the pending
        // choice must not write the replacement over A's file.
        Check(WithSaveDialog(window, "SaveAsBtn", dialog =>
        {
            // Inside the open dialog, the current document is swapped to B and B is cropped to
            // 3x3, making it dirty before the pending choice is accepted.
            Check(App.Instance.SetDocument(replacement),
                "The replacement entry did not accept clean A.");
            replacement.Crop(new Int32Rect(0, 0, 3, 3));
            dialog.FileName = destination;
            SelfTestDialogs.Accept(dialog);
        }), "Save As never displayed its real modal dialog.");
        Check(File.ReadAllBytes(destination).SequenceEqual(oldBytes),
            "Replacement B overwrote A's destination.");
        // B must stay current, dirty and without a path: the abandoned Save As neither wrote it
        // nor marked it saved.
        Check(App.Instance.Document == replacement && replacement.Dirty
                  && replacement.FilePath is null,
            "Canceled save transaction changed replacement B's saved state.");
        report.Add("Document replacement inside the real Save As modal preserves A and B's dirty state: PASS");

        // Opening another file while the dialog is open must not let the pending choice land either.
        replacement.MarkSaved();
        // B was just marked saved, so switching back to A is not blocked by unsaved work.
        App.Instance.SetDocument(document);
        string bPath = Path.Combine(folder, "B.png");
        // B.png is written from the 4x4 source, so the width check below can tell B from A.
        ImageOutput.Save(newSource, bPath, quality: 95, overwrite: true);
        WithSaveDialog(window, "SaveAsBtn", dialog =>
        {
            // A file is opened from disk while the Save As dialog still waits for A's destination.
            App.Instance.OpenImage(bPath);
            dialog.FileName = destination;
            SelfTestDialogs.Accept(dialog);
        });
        // Afterwards A.png must be unchanged, and the current document must be B.png at its
        // 4-pixel width.
        Check(File.ReadAllBytes(destination).SequenceEqual(oldBytes)
                  && App.Instance.Document?.FilePath == bPath && App.Instance.Document.PixelWidth == 4,
            "External open during Save As changed A or saved B to the old destination.");

        App.Instance.SetDocument(document);
        // Cropping A to a single pixel makes it dirty for the cancel, failure and success stages
        // below.
        document.Crop(new Int32Rect(0, 0, 1, 1));
        WithSaveDialog(window, "SaveAsBtn", dialog => dialog.DialogResult = false);
        Check(document.Dirty && File.ReadAllBytes(destination).SequenceEqual(oldBytes),
            "Canceled Save As cleared dirty state.");

        WithSaveDialog(window, "SaveAsBtn", dialog =>
        {
            // The check below expects writing to a .gif destination to fail and leave no file
            // behind.
            dialog.FileName = Path.Combine(folder, "unsupported.gif");
            SelfTestDialogs.Accept(dialog);
        });
        Check(document.Dirty && document.FilePath == destination
                  && !File.Exists(Path.Combine(folder, "unsupported.gif")),
            "Failed output cleared dirty state or changed the document path.");

        WithSaveDialog(window, "SaveAsBtn", dialog =>
        {
            dialog.FileName = Path.Combine(folder, "saved-A.png");
            SelfTestDialogs.Accept(dialog);
        });
        // Success must clear the dirty flag and point the document at saved-A.png, whose one-pixel
        // width proves the crop was written.
        Check(!document.Dirty
                  && ImageOutput.Load(document.FilePath!).PixelWidth == 1,
            "Successful Save As failed to save intended edits.");
        report.Add("External open, cancel, output failure and successful dirty-document Save As: PASS");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clicks the named button and applies respond to the first visible FileDialog that appears
    /// while the click is in progress. It returns whether a dialog was seen. If none shows within
    /// five seconds, the timer stops and the result is false. A failure inside respond cancels the
    /// dialog so the click can return, and it is rethrown once the click has finished.
    /// </summary>
    private static bool WithSaveDialog(MainWindow window, string button, Action<FileDialog> respond)
    {
        bool seen = false;
        Exception? failure = null;
        // The timer polls every 30 ms, and the deadline bounds the wait for the dialog to five
        // seconds.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);

        timer.Tick += (_, _) =>
        {
            var dialog = Application.Current.Windows.OfType<FileDialog>().FirstOrDefault(w => w.IsVisible);
            // Keeps polling until a visible dialog exists or the deadline passes.
            if (dialog is null && DateTime.UtcNow < deadline) return;
            timer.Stop();
            if (dialog is null) return;
            seen = true;
            // An exception from respond is stored rather than raised inside the timer tick.
            // Closing the dialog as cancelled lets the blocked click return, and the stored
            // exception is then thrown from the caller's context.
            try { respond(dialog); }
            catch (Exception ex) { failure = ex; dialog.DialogResult = false; }
        };
        timer.Start();
        try
        {
            Button source = ((Button)window.FindName(button)!);
            source.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // SaveBtn opens a context menu instead of the dialog. Single requires exactly one open
            // menu, and its first item is clicked to reach the dialog.
            if (button == "SaveBtn")
            {
                ContextMenu menu = PresentationSource.CurrentSources
                    .Cast<PresentationSource>()
                    .Where(s => s.RootVisual is not null)
                    .SelectMany(s => Visuals(s.RootVisual!))
                    .OfType<ContextMenu>()
                    .Single(m => m.IsOpen);
                ((MenuItem)menu.Items[0]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                // The menu is closed explicitly so a later click does not find two open menus.
                menu.IsOpen = false;
            }
        }
        finally { timer.Stop(); }
        if (failure is not null) throw failure;
        return seen;
    }

    private static void Check(bool condition, string message)
    { if (!condition) throw new InvalidOperationException(message); }

    /// <summary>
    /// Walks the visual tree depth-first, yielding each node before its children, so the context
    /// menu can be found under any presentation source.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> Visuals(System.Windows.DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); ++i)
            foreach (var child in Visuals(System.Windows.Media.VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }
}
