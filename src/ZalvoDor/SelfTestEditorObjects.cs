/*
 * Runs the editor-objects self-test when the process is started with "--selftest-editor-objects"
 * and a report folder. It places four marks (rectangle, step, text, callout) on a blank 400×300
 * image, then drives the canvas through group selection and nudging, duplication, layer
 * reordering, in-place text editing and UI Automation multi-select with delete. Each check throws
 * on failure, so the first failure ends the run. Every completed check appends a PASS line to a
 * list, which is written to "editor-objects-report.txt". The app then shuts down with exit code 0
 * only if every check ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows; using System.Windows.Automation.Peers; using System.Windows.Automation.Provider; using System.Windows.Media.Imaging;

using ZalvoDor.Controls;
using ZalvoDor.Editor;
using ZalvoDor.Services; using ZalvoDor.Shell;

namespace ZalvoDor.Shell;

/// <summary>
/// Proves, in a real WPF event loop, that a real object can be chosen
/// from several and handled, duplicated and re-edited with ordinary
/// Windows actions.
/// </summary>
internal static class SelfTestEditorObjects
{
    internal static bool TryRun(string[] args)
    {
        // Any other argument shape returns false so the caller can try other start-up modes. The
        // test task is started without being awaited, so the WPF event loop keeps running while it
        // works.
        if (args.Length != 2 || args[0] != "--selftest-editor-objects") return false;
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        // Settings are redirected into the report folder, so the run does not read or change the
        // user's own settings.
        Settings.UseFolder(Path.Combine(folder, "settings"));
        App.InitializeKit();
        LocaleManager.Apply(Locale.EnUS);

        // Stays 1 unless the last check is reached, so any thrown exception yields a failing exit
        // code.
        int code = 1;
        var report = new List<string>();
        Window? host = null;
        try
        {
            // The zeroed buffer gives a fully transparent Bgra32 image. Its stride is 400 pixels ×
            // 4 bytes = 1600.
            var image = BitmapSource.Create(400, 300, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                new byte[400 * 300 * 4], 400 * 4);
            image.Freeze();
            var canvas = new EditorCanvas();
            // The window sits far off-screen, is borderless and does not take focus, so the test
            // can run a real layout pass without disturbing the desktop.
            host = new Window
            {
                Content = canvas, Width = 500, Height = 400, Left = -20000, Top = -20000,
                ShowActivated = false, WindowStyle = WindowStyle.None,
            };
            host.Show();

            var document = new EditorDocument(image, null);
            canvas.Document = document;
            // Forces a layout pass, so the canvas has real sizes before marks are placed.
            host.UpdateLayout();

            // Places one mark with the given tool. Text tools open exactly one TextBox child;
            // setting its text and committing turns it into the mark.
            void Place(ToolKind tool, string? text = null)
            {
                canvas.SetTool(tool);
                canvas.PlaceMark();
                if (text is not null)
                {
                    System.Windows.Controls.TextBox? box = canvas.Children.OfType<System.Windows.Controls.TextBox>()
                        .Single();
                    box.Text = text;
                    canvas.CommitText();
                }
            }

            Place(ToolKind.Rectangle);
            Place(ToolKind.Step);
            Place(ToolKind.Text, "Before");
            Place(ToolKind.Callout, "Look");
            if (document.State.Items.Count != 4)
                throw new InvalidOperationException("Setup did not place four marks.");

            canvas.SetTool(ToolKind.Select);
            // Records each mark's bounds in document order. Later checks compare against this list
            // element by element.
            var baseline = document.State.Items.Select(a => a.Bounds).ToList();

            // ----- Select all, then move every object with the keyboard -----
            if (!canvas.SelectAll() || canvas.SelectedMarks.Count != 4)
                throw new InvalidOperationException("Ctrl+A did not select every mark.");
            // Moves all four selected marks 5 units right. The check below allows 0.01 of error on
            // each X, e.g. a mark at X=10 must end between 14.99 and 15.01.
            canvas.Nudge(new Vector(5, 0));
            if (!document.State.Items.Select(a => a.Bounds)
                    .Zip(baseline, (b, b0) => (b, b0))
                    .All(p => Math.Abs(p.b.X - p.b0.X - 5) < 0.01))
                throw new InvalidOperationException("Nudging the selection did not move every mark.");
            if (canvas.SelectedMarks.Count != 4)
                throw new InvalidOperationException("Nudging lost the multiple selection.");
            // A single undo must restore every mark, which proves the group nudge was recorded as
            // one undo step.
            document.Undo();
            if (!document.State.Items.Select(a => a.Bounds).SequenceEqual(baseline))
                throw new InvalidOperationException("One undo did not restore the whole group.");
            report.Add("select all, group nudge, single undo PASS");

            // ----- Duplicate copies, renumbers and is one undo step -----
            canvas.SelectAll();
            // Copies the four selected marks. The copies become the new selection, giving 8 items
            // with 4 selected.
            canvas.DuplicateSelected();
            if (document.State.Items.Count != 8 || canvas.SelectedMarks.Count != 4)
                throw new InvalidOperationException("Duplicate did not copy and select four marks.");
            var numbers = document.State.Items.OfType<StepAnnotation>().Select(s => s.Number).ToList();
            // The two step marks, original and copy, must be numbered 1 and 2, not 1 and 1.
            if (!numbers.SequenceEqual(new[] { 1, 2 }))
                throw new InvalidOperationException($"The duplicated step repeated a number: {string.Join(",", numbers)}");
            document.Undo();
            if (document.State.Items.Count != 4)
                throw new InvalidOperationException("One undo did not remove every duplicate.");
            report.Add("duplicate with renumbered step, single undo PASS");

            // ----- Z-order, with each other mark intact -----
            Annotation first = document.State.Items[0];
            canvas.Select(first);
            // +1 with toBoundary moves the mark to the end of the list, which is the top layer.
            canvas.Reorder(+1, toBoundary: true);
            if (!ReferenceEquals(document.State.Items[^1], canvas.Selected) ||
                !(canvas.Selected is ShapeAnnotation))
                throw new InvalidOperationException("Bring to front did not move the rectangle last.");
            // -1 without toBoundary moves it one position down, from last to second-to-last.
            canvas.Reorder(-1, toBoundary: false);
            if (!(document.State.Items[^2] is ShapeAnnotation))
                throw new InvalidOperationException("Send backward did not move it down one layer.");
            canvas.Reorder(-1, toBoundary: true);
            if (!(document.State.Items[0] is ShapeAnnotation))
                throw new InvalidOperationException("Send to back did not move it first.");
            report.Add("bring to front, send backward, send to back PASS");

            // ----- Re-edit plain text and a callout in place, then undo -----
            TextAnnotation text = document.State.Items.OfType<TextAnnotation>().Single();
            // The position is kept so the checks can confirm the edit replaces the mark at the
            // same index rather than appending a new one.
            int index = document.State.Items.IndexOf(text);
            canvas.Select(text);
            if (!canvas.EditSelectedText())
                throw new InvalidOperationException("Placed text could not be edited.");
            var editBox = canvas.Children.OfType<System.Windows.Controls.TextBox>().Single();
            if (editBox.Text != "Before") throw new InvalidOperationException("The edit box did not start with the mark's text.");
            editBox.Text = "After";
            canvas.CommitText();
            var edited = document.State.Items[index] as TextAnnotation;
            if (edited is null || edited.Text != "After")
                throw new InvalidOperationException("The edited text did not replace the mark in place.");
            document.Undo();
            edited = document.State.Items[index] as TextAnnotation;
            if (edited is null || edited.Text != "Before")
                throw new InvalidOperationException("Undo did not restore the old text.");
            CalloutAnnotation callout = document.State.Items.OfType<CalloutAnnotation>().Single();
            canvas.Select(callout);
            canvas.EditSelectedText();
            canvas.Children.OfType<System.Windows.Controls.TextBox>().Single().Text = "Look here";
            canvas.CommitText();
            // The edited callout must keep the original Tip, so only its text may change.
            if (!document.State.Items.OfType<CalloutAnnotation>().Any(c => c.Text == "Look here" && c.Tip == callout.Tip))
                throw new InvalidOperationException("The callout edit lost its text or point.");
            report.Add("text and callout re-edit in place with undo PASS");

            // ----- Automation sees every mark as one selection -----
            canvas.Select(null);
            var canvasPeer = UIElementAutomationPeer.CreatePeerForElement(canvas);
            // Only child peers that expose SelectionItem are kept, i.e. the marks. AddToSelection
            // on two of them must extend the canvas selection rather than replace it.
            var children = canvasPeer.GetChildren().Where(c => c.GetPattern(PatternInterface.SelectionItem) is not null)
                .ToList();
            ((ISelectionItemProvider)children[0].GetPattern(PatternInterface.SelectionItem))!.AddToSelection();
            ((ISelectionItemProvider)children[1].GetPattern(PatternInterface.SelectionItem))!.AddToSelection();
            var providerPeer = (ISelectionProvider)canvasPeer.GetPattern(PatternInterface.Selection)!;
            if (providerPeer.GetSelection().Length != 2)
                throw new InvalidOperationException("Automation could not build a two-mark selection.");
            // Deletes both selected marks at once, leaving 2 of the 4.
            canvas.DeleteSelected();
            if (document.State.Items.Count != 2)
                throw new InvalidOperationException("Deleting the selection did not remove both marks.");
            document.Undo();
            if (document.State.Items.Count != 4)
                throw new InvalidOperationException("One undo did not bring both marks back.");
            report.Add("automation multi-select and group delete with single undo PASS");

            // Reached only when every check above passed.
            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            // Runs on both success and failure, so the window is closed and the report is written
            // before shutdown.
            host?.Close();
            File.WriteAllLines(Path.Combine(folder, "editor-objects-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }
}
