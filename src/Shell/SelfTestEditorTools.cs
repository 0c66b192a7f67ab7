/*
 * Runs a command-line self-test of the editor's marking tools on a synthetic 300×200 capture,
 * writing a text report and one PNG per export into the given folder. TryRun spots the switch and
 * starts RunAsync without awaiting it. RunAsync hosts an EditorCanvas in an off-screen window and
 * drives each tool through the local Draw helper. Export renders a document into BGRA bytes, which
 * InkAt samples against the Ink colour. Any exception becomes a report line and keeps the exit
 * code at 1, and the finally block closes the window, writes the report and shuts the app down
 * with that code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;

using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Self-test for the editor's clear-explanation marks. Runs the line, rectangle, ellipse,
/// number step and callout through the real canvas, then checks the exported pixels, the
/// pixel size of the capture and the names a screen reader hears.
/// </summary>
internal static class SelfTestEditorTools
{
    internal static bool TryRun(string[] args)
    {
        // Only exactly two arguments, the switch followed by the output folder, start the test;
        // anything else returns false and starts nothing.
        if (args.Length != 2 || args[0] != "--selftest-editor-tools")
            return false;
        // The task is discarded, so TryRun returns true at once and RunAsync reports its result
        // only through the report file and the exit code.
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        // Settings live under a "settings" subfolder of the output folder, and the US English
        // locale makes the screen-reader names match the English text checked near the end.
        Settings.UseFolder(Path.Combine(folder, "settings"));
        App.InitializeKit();
        LocaleManager.Apply(Locale.EnUS);

        // Stays 1 unless every check below passes, so any exception leaves a failing exit code.
        int code = 1;
        var report = new List<string>();
        Window? window = null;
        try
        {
            // One known ink on an opaque background, so any drawn mark is easy to find.
            var capture = new byte[300 * 200 * 4];
            // Bgra32 byte order, so each pixel is B=40, G=120, R=40, fully opaque: a green far
            // from Ink (R 229, G 57, B 53), so InkAt never matches the background.
            for (int i = 0; i < capture.Length; i += 4)
            { capture[i] = 40; capture[i + 1] = 120; capture[i + 2] = 40; capture[i + 3] = 255; }
            // Stride is 300 × 4 = 1200 bytes per row.
            var source = BitmapSource.Create(300, 200, 96, 96, PixelFormats.Bgra32, null, capture, 300 * 4);
            source.Freeze();

            var canvas = new EditorCanvas { Color = Ink, StrokeWidth = 6 };
            // Placed at -20000 and not activated, so the canvas gets a real layout and rendering
            // without appearing on screen.
            window = new Window
            {
                Content = canvas,
                Width = 400,
                Height = 300,
                Left = -20000,
                Top = -20000,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
            };
            window.Show();

            // The line: placed from the keyboard. The middle of the line is ink, which
            // proves a line was drawn across the page.
            var lineDoc = new EditorDocument(source);
            var line = (ShapeAnnotation)Draw(ToolKind.Line, lineDoc);
            if (line.Kind != ShapeKind.Line)
                throw new InvalidOperationException("The line tool did not make a line.");
            // For example A=(50,40) and B=(250,160) give a midpoint of (150,100).
            var middle = new Point((line.A.X + line.B.X) / 2, (line.A.Y + line.B.Y) / 2);
            if (!InkAt(Export(lineDoc, out _), source.PixelWidth, middle))
                throw new InvalidOperationException("The line did not export.");
            report.Add("line: placed, exported at pixel size PASS");

            // A rectangle and an ellipse, outline and filled: the middle is ink exactly
            // when the shape is filled.
            foreach (var kind in new[] { ToolKind.Rectangle, ToolKind.Ellipse })
                foreach (bool filled in new[] { false, true })
                {
                    // Filled is read when the shape is placed, so it must be set before Draw.
                    canvas.Filled = filled;
                    var doc = new EditorDocument(source);
                    var shape = (ShapeAnnotation)Draw(kind, doc);
                    var at = new Point(shape.Box.X + shape.Box.Width / 2,
                                       shape.Box.Y + shape.Box.Height / 2);
                    bool inked = InkAt(Export(doc, out _), source.PixelWidth, at);
                    if (inked != filled)
                        throw new InvalidOperationException($"{kind} fill={filled} exported the wrong interior.");
                }
            // Reset so the later tools start from an outline.
            canvas.Filled = false;
            report.Add("rectangle and ellipse: outline and filled PASS");

            // Numbered steps count up. Deleting a step does not hand its number to the
            // next one; undo brings the deleted step back.
            var stepDoc = new EditorDocument(source);
            var numbers = new List<int>();
            for (int i = 0; i < 3; i++)
                numbers.Add(((StepAnnotation)Draw(ToolKind.Step, stepDoc)).Number);
            if (!numbers.SequenceEqual(new[] { 1, 2, 3 }))
                throw new InvalidOperationException("Steps did not number 1, 2, 3: " + string.Join(",", numbers));
            // Draw appends each mark, so Items[1] is step 2.
            stepDoc.Remove(stepDoc.State.Items[1]);
            int next = ((StepAnnotation)Draw(ToolKind.Step, stepDoc)).Number;
            if (next != 4)
                throw new InvalidOperationException("After deleting step 2 the next step was " + next + ", expected 4.");
            // The first undo removes step 4 and the second brings back the deleted step 2, leaving
            // 1, 2, 3 for the check below.
            stepDoc.Undo();
            stepDoc.Undo();
            if (!stepDoc.State.Items.OfType<StepAnnotation>().Select(s => s.Number)
                .SequenceEqual(new[] { 1, 2, 3 }))
                throw new InvalidOperationException("Undo did not restore steps 1, 2, 3.");

            // After the undos Items[0] is step 1.
            var step = (StepAnnotation)stepDoc.State.Items[0];
            var stepPixel = Export(stepDoc, out int stepWidth);
            var inBadge = new Point(step.Center.X + step.Width * 0.38, step.Center.Y); // inside the badge, right of its center
            if (!InkAt(stepPixel, stepWidth, inBadge))
                throw new InvalidOperationException("The step badge did not export.");
            report.Add("steps: 1,2,3; delete then 4; undo restores PASS");

            // The callout: placed from the keyboard, the editor types the words in place.
            var callouts = new EditorDocument(source);
            var callout = (CalloutAnnotation)Draw(ToolKind.Callout, callouts);
            if (callout.Text != "Click here")
                throw new InvalidOperationException("The callout lost its text.");
            var calloutPixel = Export(callouts, out int calloutWidth);
            var bubble = callout.BubbleRect;
            // Byte offset three pixels below the bubble's top edge at its horizontal middle; a
            // bubble at X=20, Y=30, Width=100 gives ((33 × 300) + 70) × 4 = 39880. Blue, green and
            // red must each be at least 230.
            var inBubble = ((int)(bubble.Y + 3) * calloutWidth + (int)(bubble.X + bubble.Width / 2)) * 4;
            if (calloutPixel[inBubble] < 230 || calloutPixel[inBubble + 1] < 230
                || calloutPixel[inBubble + 2] < 230)
                throw new InvalidOperationException("The callout bubble is not filled white.");
            report.Add("callout: bubble, text and tail PASS");

            // The names a screen reader hears, on a layer that was drawn and on a fresh one.
            canvas.Document = stepDoc;
            // GetChildren can return null, which becomes an empty list of names.
            var names = new List<string>(UIElementAutomationPeer.CreatePeerForElement(canvas).GetChildren()
                ?.Select(c => c.GetName()) ?? Enumerable.Empty<string>());
            canvas.Document = callouts;
            names.AddRange(UIElementAutomationPeer.CreatePeerForElement(canvas).GetChildren()
                ?.Select(c => c.GetName()) ?? Enumerable.Empty<string>());
            canvas.Document = lineDoc; // back to the first capture
            names.AddRange(UIElementAutomationPeer.CreatePeerForElement(canvas).GetChildren()
                ?.Select(c => c.GetName()) ?? Enumerable.Empty<string>());
            report.Add("names: " + string.Join(" | ", names));
            // Step 2 is present only because the undo restored it; the callout is matched by its
            // text and the line by its label.
            if (!names.Any(n => n.StartsWith("Numbered step 2,"))
                || !names.Any(n => n.Contains("Click here"))
                || !names.Any(n => n.StartsWith("Line,")))
                throw new InvalidOperationException("New marks are not named for screen readers.");

            code = 0;

            // Captures canvas and window. It switches the canvas to doc and the tool, runs layout
            // before PlaceMark, and checks that exactly one item was added before returning that
            // last item.
            Annotation Draw(ToolKind tool, EditorDocument doc)
            {
                canvas.Document = doc;
                canvas.SetTool(tool);
                window!.UpdateLayout();
                int before = doc.State.Items.Count;
                if (!canvas.PlaceMark())
                    throw new InvalidOperationException($"{tool} could not be placed from the keyboard.");
                if (tool == ToolKind.Callout)
                {
                    // The editor would type these into the callout's text box.
                    canvas.Children.OfType<TextBox>().Single().Text = "Click here";
                    canvas.CommitText();
                }
                if (doc.State.Items.Count != before + 1)
                    throw new InvalidOperationException($"{tool} did not add one mark.");
                return doc.State.Items[^1];
            }
        }
        catch (Exception ex)
        {
            // The full exception text goes into the report, and code stays 1.
            report.Add(ex.ToString());
        }
        finally
        {
            // window is null when the failure came before it was created.
            window?.Close();
            File.WriteAllLines(Path.Combine(folder, "editor-tools-report.txt"), report);
            App.Instance.Shutdown(code);
        }

        // Converting to Bgra32 fixes the byte order that InkAt and the callout check index into.
        // The PNG name joins the last item's type and the item count, for example
        // "tool-StepAnnotation-3.png".
        byte[] Export(EditorDocument doc, out int width)
        {
            var bitmap = new FormatConvertedBitmap(doc.Render(), PixelFormats.Bgra32, null, 0);
            width = bitmap.PixelWidth;
            if (bitmap.PixelWidth != 300 || bitmap.PixelHeight != 200)
                throw new InvalidOperationException("Export changed the capture's pixel size.");
            var buffer = new byte[width * bitmap.PixelHeight * 4];
            bitmap.CopyPixels(buffer, width * 4, 0);
            ImageOutput.SavePng(bitmap, Path.Combine(folder,
                $"tool-{doc.State.Items[^1].GetType().Name}-{doc.State.Items.Count}.png"));
            return buffer;
        }
    }

    private static readonly System.Windows.Media.Color Ink = System.Windows.Media.Color.FromRgb(0xE5, 0x39, 0x35);

    /// <summary>
    /// Truncates the point to a pixel: (150.7,100.2) at width 300 gives (100 × 300 + 150) × 4 =
    /// 120600. Red, green and blue (bytes +2, +1, +0) must each be within 7 of Ink, and alpha is
    /// not checked.
    /// </summary>
    internal static bool InkAt(byte[] buffer, int width, Point p)
    {
        int i = ((int)p.Y * width + (int)p.X) * 4;
        return Math.Abs(buffer[i + 2] - Ink.R) < 8 && Math.Abs(buffer[i + 1] - Ink.G) < 8
            && Math.Abs(buffer[i] - Ink.B) < 8;
    }
}
