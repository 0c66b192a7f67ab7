/*
 * Runs a scripted end-to-end keyboard and UI Automation test of the editor and reports the outcome
 * through a text report and the process exit code. TryRun recognises the command line and starts
 * RunAsync without awaiting it. RunAsync builds a fresh settings and library folder, opens
 * generated pictures in a hidden MainWindow and drives it with synthetic key events from Key,
 * automation peers and direct editor calls. Each stage throws on the first failed check, so later
 * stages assume earlier ones passed and reuse their marks, focus and tool. The report is always
 * written and the app always shut down, with exit code 0 only when every stage passed.
 */
using System.Collections.Immutable;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Capture;
using ZalvoDor.Editor;
using ZalvoDor.Services;
using InputKey = System.Windows.Input.Key;

namespace ZalvoDor.Shell;

internal static class SelfTestEditorKeyboard
{
    /// <summary>
    /// Returns false, leaving normal startup to continue, unless there are exactly two arguments
    /// and the first is the self-test switch. The second argument is the test folder, made absolute
    /// before use.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-editor-keyboard")
        {
            return false;
        }

        // The task is discarded because RunAsync reports through its file and exit code and ends
        // the app itself; returning true tells the caller a test is under way.
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    /// <summary>
    /// A keyboard device whose modifier state comes from the constructor argument instead of the
    /// real keyboard. Only the left Ctrl, Shift and Alt keys report Down, and only for flags in the
    /// given set; every other key reads as up. Handlers that read modifiers from the event's
    /// KeyboardDevice then see the requested combination.
    /// </summary>
    private sealed class TestKeyboard(ModifierKeys modifiers) : KeyboardDevice(InputManager.Current)
    {
        protected override KeyStates GetKeyStatesFromSystem(Key key) => key switch
        {
            InputKey.LeftCtrl when modifiers.HasFlag(ModifierKeys.Control) => KeyStates.Down,
            InputKey.LeftShift when modifiers.HasFlag(ModifierKeys.Shift) => KeyStates.Down,
            InputKey.LeftAlt when modifiers.HasFlag(ModifierKeys.Alt) => KeyStates.Down,
            _ => KeyStates.None,
        };
    }

    /// <summary>
    /// Sends one key press to target the way WPF routes real input: PreviewKeyDown first, then
    /// KeyDown. If a preview handler marks the event handled, KeyDown is not raised, matching real
    /// routing. Each event gets its own args object because a routed event's args cannot be raised
    /// twice under different RoutedEvents.
    /// </summary>
    private static void Key(MainWindow window, IInputElement target, Key key,
        ModifierKeys modifiers = ModifierKeys.None)
    {
        // The window's presentation source is passed as the input source so the event args look as
        // if they came from that window.
        var source = PresentationSource.FromVisual(window);
        var keyboard = new TestKeyboard(modifiers);
        var preview = new KeyEventArgs(keyboard, source, 0, key)
        {
            RoutedEvent = Keyboard.PreviewKeyDownEvent,
        };
        target.RaiseEvent(preview);
        if (preview.Handled)
        {
            return;
        }

        target.RaiseEvent(new KeyEventArgs(keyboard, source, 0, key)
        {
            RoutedEvent = Keyboard.KeyDownEvent,
        });
    }

    /// <summary>
    /// Stages share one window, one editor and its automation peer, and carry state forward: tools,
    /// focus and selected marks left by one stage are the start of the next. Any exception ends the
    /// run and lands in the report.
    /// </summary>
    private static async Task RunAsync(string folder)
    {
        var results = new List<string>();
        MainWindow? window = null;
        // Stays 1 unless the last stage finishes, so any throw or early exit leaves a failing exit
        // code.
        int exitCode = 1;
        try
        {
            // A fresh folder is required so no earlier settings or library contents can leak into
            // the run.
            if (Directory.Exists(folder))
            {
                throw new InvalidOperationException("Use a new editor-keyboard test folder.");
            }
            _ = Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            App.InitializeKit();
            LocaleManager.Apply(Locale.EnUS);
            // OpenAuto must succeed on the new library folder before any document can be opened.
            if (!CaptureLibrary.OpenAuto())
            {
                throw new InvalidOperationException("The scratch library did not open.");
            }
            // A 400 by 300 opaque Bgra32 picture of one solid colour, four bytes per pixel in
            // blue, green, red, alpha order; stride is 400 times 4.
            var pixels = new byte[400 * 300 * 4];
            for (var offset = 0; offset < pixels.Length; offset += 4)
            {
                pixels[offset] = 200;
                pixels[offset + 1] = 180;
                pixels[offset + 2] = 40;
                pixels[offset + 3] = 255;
            }
            var first = BitmapSource.Create(400, 300, 96, 96,
                PixelFormats.Bgra32, null, pixels, 400 * 4);
            first.Freeze();
            var document1 = new EditorDocument(first);
            _ = App.Instance.SetDocument(document1);

            // The window is placed far off screen and not activated so it does not take the
            // desktop's focus; Manual startup keeps the given Left and Top.
            window = new MainWindow { ShowActivated = false, Left = -20000, Top = -20000, Width = 1100, Height = 800, WindowStartupLocation = WindowStartupLocation.Manual };
            window.Show();
            // Gives the window time to load and lay out before focus and key events are sent to
            // the editor.
            await Task.Delay(300);
            var editor = window.Editor;
            _ = editor.Focus();
            _ = Keyboard.Focus(editor);
            // Every later key goes straight to the editor, so the run stops here if it cannot hold
            // keyboard focus.
            if (!editor.IsKeyboardFocused)
            {
                throw new InvalidOperationException("The picture cannot take keyboard focus.");
            }

            // X followed by Enter must place a redaction box without a pointer. SingleOrDefault
            // gives null on an empty list and throws if more than one mark exists, so exactly one
            // mark is required.
            Key(window, editor, InputKey.X);
            Key(window, editor, InputKey.Enter);
            ShapeAnnotation? created = document1.State.Items.SingleOrDefault()
                as ShapeAnnotation;
            if (created is not { Kind: ShapeKind.Redact } || editor.Selected != created)
            {
                throw new InvalidOperationException("Enter did not place and select a redaction box.");
            }
            var placed = created.Box;
            // One Right and one Down must move the box by exactly one image pixel each, so its
            // top-left ends at the placed corner plus (1, 1).
            Key(window, editor, InputKey.Right);
            Key(window, editor, InputKey.Down);
            if (((ShapeAnnotation)editor.Selected!).Box.TopLeft !=
                    placed.TopLeft + new Vector(1, 1))
            {
                throw new InvalidOperationException("Arrow keys did not move the redaction.");
            }
            results.Add($"redaction placed at {placed} and moved by keyboard PASS");

            // T then Enter opens an inline TextBox as a child of the editor; that box must own
            // focus so typing goes into it.
            Key(window, editor, InputKey.T);
            Key(window, editor, InputKey.Enter);
            var box = window.Editor.Children.OfType<TextBox>().SingleOrDefault()
                ?? throw new InvalidOperationException("Enter did not open a text box.");
            if (!box.IsKeyboardFocused)
            {
                throw new InvalidOperationException("The text box did not take focus.");
            }
            box.Text = "Ticket 4417";
            // Enter is sent to the TextBox, not the editor, so it commits the text as a second
            // mark, selects it and must hand focus back to the picture.
            Key(window, box, InputKey.Enter);
            if (!(document1.State.Items.Count == 2
                    && document1.State.Items[1] is TextAnnotation { Text: "Ticket 4417" } text
                    && editor.Selected == text))
            {
                throw new InvalidOperationException("Enter did not commit and select the text mark.");
            }
            if (!editor.IsKeyboardFocused)
            {
                throw new InvalidOperationException("Focus did not return to the picture after text.");
            }
            results.Add("text placed, typed and committed by keyboard PASS");

            // With the text mark, the last one, selected, Tab must clear the selection instead of
            // wrapping.
            Key(window, editor, InputKey.Tab);
            if (editor.Selected is not null)
            {
                throw new InvalidOperationException("Tab past the last mark kept a selection.");
            }
            // Focus is set again so Escape and the next Tab reach the editor whatever the previous
            // Tab did to focus; Tab from no selection must start at the first mark, the redaction.
            _ = editor.Focus();
            _ = Keyboard.Focus(editor);
            Key(window, editor, InputKey.Escape);
            Key(window, editor, InputKey.Tab);
            if (editor.Selected is not ShapeAnnotation { Kind: ShapeKind.Redact })
            {
                throw new InvalidOperationException("Tab did not start at the first mark.");
            }
            if (!editor.IsKeyboardFocused)
            {
                throw new InvalidOperationException("Tab between marks moved focus out of the picture.");
            }

            // Marks are found as the editor peer's children that support SelectionItem; names must
            // start with the shape kind for the redaction and contain the typed text for the text
            // mark.
            var peer = UIElementAutomationPeer.CreatePeerForElement(editor);
            var markPeers = peer.GetChildren()
                ?.Where(child => child.GetPattern(PatternInterface.SelectionItem)
                    is not null)
                .ToList() ?? [];
            var names = markPeers.Select(mark => mark.GetName()).ToList();
            results.Add($"automation marks: {string.Join(" | ", names)}");
            if (markPeers.Count != 2 || !names[0].StartsWith("Redact")
                    || !names[1].Contains("Ticket 4417"))
            {
                throw new InvalidOperationException("The automation tree does not name both marks.");
            }
            // The editor peer must expose the Selection pattern and report exactly one selected
            // item, the redaction chosen by Tab.
            var selectionProvider = peer.GetPattern(PatternInterface.Selection) as ISelectionProvider;
            if (selectionProvider?.GetSelection().Length != 1)
            {
                throw new InvalidOperationException("The picture does not report its selected mark.");
            }
            var transform = (ITransformProvider)markPeers[0].GetPattern(
                PatternInterface.Transform);
            if (!transform.CanResize || !transform.CanMove)
            {
                throw new InvalidOperationException("Marks cannot be moved or resized through automation.");
            }
            // Automation resize takes screen units, so the wanted image size is multiplied by the
            // screen-to-image scale; at a scale of 2, Resize(300, 180) must yield a 150 by 90
            // mark, within one pixel.
            double markScale = editor.ScreenPixelsPerImagePixel;
            transform.Resize(150 * markScale, 90 * markScale);
            var resized = (ShapeAnnotation)editor.Selected!;
            if (Math.Abs(resized.Bounds.Width - 150) > 1
                    || Math.Abs(resized.Bounds.Height - 90) > 1)
            {
                throw new InvalidOperationException("Automation resize did not size the mark.");
            }
            // Move also takes screen coordinates, so the target is the mark's current bounding
            // rectangle shifted by (30, 20), and the new bounds must land within 1.5 units of it.
            var moveTarget = markPeers[0].GetBoundingRectangle().TopLeft
                + new Vector(30, 20);
            transform.Move(moveTarget.X, moveTarget.Y);
            var moved = markPeers[0].GetBoundingRectangle().TopLeft;
            Vector movedError = moved - moveTarget;
            if (Math.Abs(movedError.X) > 1.5 || Math.Abs(movedError.Y) > 1.5)
            {
                throw new InvalidOperationException(
                    $"Automation move put the mark at {moved}, not {moveTarget}.");
            }
            var beforeResize = ((ShapeAnnotation)editor.Selected!).Box;
            // ResizeSelected with (10, -5) must widen the box by 10 and shorten it by 5, compared
            // against the box read just before the call.
            editor.ResizeSelected(new Vector(10, -5));
            var keyboardResized = (ShapeAnnotation)editor.Selected!;
            if (Math.Abs(keyboardResized.Box.Width - beforeResize.Width - 10) > 0.01
                    || Math.Abs(keyboardResized.Box.Height -
                        beforeResize.Height + 5) > 0.01)
            {
                throw new InvalidOperationException("Keyboard resize did not size the mark.");
            }

            // Selecting the text mark through its SelectionItem pattern must change the editor's
            // selection, which the Delete below relies on.
            var textSelection = (ISelectionItemProvider)markPeers[1].GetPattern(PatternInterface.SelectionItem);
            textSelection.Select();
            if (editor.Selected is not TextAnnotation)
            {
                throw new InvalidOperationException("Automation could not select the text mark.");
            }
            results.Add("tab, automation names, selection, move and resize PASS");

            // Delete removes the selected text mark, leaving only the redaction; Undo is then
            // invoked through the Undo button's automation Invoke pattern rather than a click.
            Key(window, editor, InputKey.Delete);
            if (document1.State.Items.Count != 1)
            {
                throw new InvalidOperationException("Delete did not remove the selected mark.");
            }
            ((IInvokeProvider)UIElementAutomationPeer.CreatePeerForElement(
                (Button)window.FindName("UndoBtn")).GetPattern(PatternInterface.Invoke)).Invoke();
            // Undo may finish after the invoke returns, so the count is polled up to 40 times at
            // 25 ms, about one second, before failing.
            for (var wait = 0; wait < 40 && document1.State.Items.Count != 2; wait++)
            {
                await Task.Delay(25);
            }
            if (document1.State.Items.Count != 2)
            {
                throw new InvalidOperationException("Undo did not restore the deleted mark.");
            }
            var export = new FormatConvertedBitmap(document1.Render(),
                PixelFormats.Bgra32, null, 0);
            // keyboardResized still holds the redaction as it was after the keyboard resize; one
            // pixel two cells inside its top-left corner is read from the rendered export, and
            // blue, green and red must all be zero.
            var cells = keyboardResized.PixelCells;
            var pixel = new byte[4];
            export.CopyPixels(new Int32Rect((int)cells.X + 2, (int)cells.Y + 2, 1, 1),
                pixel, 4, 0);
            if (pixel[0] != 0 || pixel[1] != 0 || pixel[2] != 0)
            {
                throw new InvalidOperationException("The exported redaction is not black.");
            }
            results.Add("delete, undo and export without a pointer PASS");

            var document2 = new EditorDocument(first);
            // The current document is marked saved before each switch, and SetDocument must return
            // true and make the editor show the new document.
            App.Instance.Document?.MarkSaved();
            if (!App.Instance.SetDocument(document2) || editor.Document != document2)
            {
                throw new InvalidOperationException("The second picture did not open.");
            }
            var outside = new ShapeAnnotation(ShapeKind.Redact,
                new Point(10, 10), new Point(60, 40), Colors.Black, 1, false);
            document2.Add(outside);
            // A with-expression copy gives a second mark equal in value but a distinct object. Two
            // SelectNext calls must reach the second one, checked by reference since value
            // equality cannot tell the two apart, and a third must return false at the end of the
            // list.
            document2.Add(outside with { });
            editor.Select(null);
            if (!(editor.SelectNext(false) && editor.SelectNext(false)
                    && ReferenceEquals(editor.Selected, document2.State.Items[1]))
                    || editor.SelectNext(false))
            {
                throw new InvalidOperationException("Tab stuck on two marks placed alike.");
            }
            results.Add("Tab passes two marks placed alike PASS");

            // A step badge of width 30 shrunk by one horizontal step must become exactly 29 wide.
            var badge = new StepAnnotation(new Point(100, 100), 1, Colors.Red, 30);
            document2.Add(badge);
            editor.Select(badge);
            var undoBefore = document2.UndoCount;
            editor.ResizeSelected(new Vector(-1, 0));
            if (editor.Selected is not StepAnnotation s || s.Width != 29)
            {
                throw new InvalidOperationException("Ctrl+Left did not shrink the step badge.");
            }
            editor.Select(document2.State.Items[0]);
            // The redaction spans 10,10 to 60,40, 50 by 30, so 100 shrinking steps must leave it
            // at its smallest size; one more shrink then changes nothing and must not add an undo
            // step.
            for (var left = 0; left < 100; left++)
            {
                editor.ResizeSelected(new Vector(-1, -1));
            }
            var undoHalfway = document2.UndoCount;
            editor.ResizeSelected(new Vector(-1, -1));
            if (document2.UndoCount != undoHalfway)
            {
                throw new InvalidOperationException("A resize that changed nothing added an undo step.");
            }
            results.Add($"step badge shrinks, no-op resize adds no undo " +
                $"({undoBefore} -> {undoHalfway}) PASS");

            // A shape row without its fields must be skipped: either a null result or an empty
            // list passes.
            var damaged = MarksFormat.Read(
                """{"v":1,"marks":[{"t":"shape"}]}""");
            if (damaged is not null && damaged.Count > 0)
            {
                throw new InvalidOperationException("A mark missing its fields was read.");
            }
            results.Add("damaged marks row is skipped PASS");

            // A 40 by 30 gradient: each pixel's blue byte is its x and green byte its y, so a
            // pixel's source position can be read back from its colour after cropping. Stride 160
            // is 40 pixels times 4 bytes.
            var cropPixels = new byte[40 * 30 * 4];
            for (var y = 0; y < 30; y++)
            {
                for (var x = 0; x < 40; x++)
                {
                    var offset = (y * 40 + x) * 4;
                    cropPixels[offset] = (byte)x;
                    cropPixels[offset + 1] = (byte)y;
                    cropPixels[offset + 2] = 200;
                    cropPixels[offset + 3] = 255;
                }
            }
            var secondSource = BitmapSource.Create(40, 30, 96, 96,
                PixelFormats.Bgra32, null, cropPixels, 160);
            secondSource.Freeze();
            var document3 = new EditorDocument(secondSource);
            App.Instance.Document?.MarkSaved();
            if (!App.Instance.SetDocument(document3))
            {
                throw new InvalidOperationException("The crop fixture did not open.");
            }
            // Zoom 2 checks that keyboard rectangles stay in image pixels, not screen pixels, at
            // 200%.
            editor.Zoom = 2;
            window.UpdateLayout();
            _ = editor.Focus();
            _ = Keyboard.Focus(editor);
            // C, Enter, Right and Down must leave a 20 by 15 crop rectangle at 11, 8, read from
            // the peer name; the peer must also be a polite live region and its help text must
            // mention Ctrl+arrows.
            Key(window, editor, InputKey.C);
            Key(window, editor, InputKey.Enter);
            Key(window, editor, InputKey.Right);
            Key(window, editor, InputKey.Down);
            if (peer.GetName() != "Crop, 20 by 15 pixels at 11, 8"
                    || peer.GetLiveSetting() != AutomationLiveSetting.Polite
                    || !peer.GetHelpText().Contains("Ctrl+arrows"))
            {
                throw new InvalidOperationException(
                    "Crop does not expose its rectangle and keyboard instructions through automation.");
            }
            // An empty dispatcher call at Render priority waits until pending rendering has run,
            // so the saved screenshot shows the crop rectangle.
            await window.Dispatcher.InvokeAsync(static () => { },
                System.Windows.Threading.DispatcherPriority.Render);
            var captured = new RenderTargetBitmap(
                (int)window.ActualWidth, (int)window.ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            captured.Render(window);
            ImageOutput.Save(captured, Path.Combine(folder, "keyboard-crop-selection.png"),
                95, true);
            // Enter applies the crop. The pixel at 0,0 must have blue 11 and green 8, the crop's
            // origin; the pixel at 19,14 must have blue 11+19=30 and green 8+14=22.
            Key(window, editor, InputKey.Enter);
            if (document3.PixelWidth != 20 || document3.PixelHeight != 15)
            {
                throw new InvalidOperationException(
                    $"Keyboard crop left {document3.PixelWidth} by {document3.PixelHeight} " +
                    "pixels instead of the selected 20 by 15.");
            }
            var cropped = new FormatConvertedBitmap(document3.Render(),
                PixelFormats.Bgra32, null, 0);
            cropped.CopyPixels(new Int32Rect(0, 0, 1, 1), pixel, 4, 0);
            if (pixel[0] != 11 || pixel[1] != 8)
            {
                throw new InvalidOperationException("Keyboard crop chose the wrong top-left pixel.");
            }
            cropped.CopyPixels(new Int32Rect(19, 14, 1, 1), pixel, 4, 0);
            if (pixel[0] != 30 || pixel[1] != 22)
            {
                throw new InvalidOperationException("Keyboard crop chose the wrong bottom-right pixel.");
            }
            results.Add("keyboard crop selects an interior rectangle at 200% zoom PASS");

            var document4 = new EditorDocument(secondSource);
            document3.MarkSaved();
            if (!App.Instance.SetDocument(document4))
            {
                throw new InvalidOperationException("The region fixture did not open.");
            }
            // The Select tool and 50% zoom set up the region pick, which is tested on its own
            // without the crop tool.
            editor.SetTool(ToolKind.Select);
            editor.Zoom = 0.5;
            window.UpdateLayout();
            _ = editor.Focus();
            _ = Keyboard.Focus(editor);
            Int32Rect? picked = null;
            bool regionCompleted = false;
            // The callback records the rectangle it is given; regionCompleted tells that the
            // callback ran even when it passes null.
            editor.BeginRegionPick(area =>
            {
                picked = area;
                regionCompleted = true;
            });
            // Enter places the region rectangle, Right and Down move it one pixel each, Ctrl+Right
            // widens it by one and Ctrl+Up shortens it by one, so the name must read 21 by 14 at
            // 11, 8.
            Key(window, editor, InputKey.Enter);
            Key(window, editor, InputKey.Right);
            Key(window, editor, InputKey.Down);
            Key(window, editor, InputKey.Right, ModifierKeys.Control);
            Key(window, editor, InputKey.Up, ModifierKeys.Control);
            if (peer.GetName() != "Read a region, 21 by 14 pixels at 11, 8"
                    || !peer.GetHelpText().Contains("Enter reads"))
            {
                throw new InvalidOperationException(
                    "OCR does not expose its current rectangle and acceptance instruction.");
            }
            // A second Enter accepts the region and must hand 11, 8, 21, 14 to the callback, while
            // the image stays clean and at 40 by 30.
            Key(window, editor, InputKey.Enter);
            if (!(regionCompleted
                    && picked.HasValue
                    && picked.GetValueOrDefault() == new Int32Rect(11, 8, 21, 14)))
            {
                throw new InvalidOperationException(
                    $"Keyboard OCR region did not complete with 11,8,21,14. Result: {picked}.");
            }
            if (document4.Dirty || document4.PixelWidth != 40 || document4.PixelHeight != 30)
            {
                throw new InvalidOperationException("Choosing an OCR region changed the image.");
            }
            results.Add("keyboard OCR rectangle moves, resizes and accepts at 50% zoom PASS");

            regionCompleted = false;
            editor.BeginRegionPick(area =>
            {
                picked = area;
                regionCompleted = true;
            });
            Key(window, editor, InputKey.Enter);
            // After a Ctrl+Shift resize, Escape must still end the pick: the callback runs with
            // null, the image stays clean and the peer name no longer describes a region.
            Key(window, editor, InputKey.Right, ModifierKeys.Control | ModifierKeys.Shift);
            Key(window, editor, InputKey.Escape);
            if (!regionCompleted || picked.HasValue || document4.Dirty
                    || peer.GetName().StartsWith("Read a region,"))
            {
                throw new InvalidOperationException(
                    "Escape did not cancel OCR selection without changing the image.");
            }

            // C chooses the crop tool again; Escape after placing and moving the rectangle must
            // drop it without cropping.
            Key(window, editor, InputKey.C);
            Key(window, editor, InputKey.Enter);
            Key(window, editor, InputKey.Right);
            Key(window, editor, InputKey.Escape);
            if (document4.Dirty || peer.GetName().StartsWith("Crop,"))
            {
                throw new InvalidOperationException("Escape did not cancel the crop rectangle.");
            }
            results.Add("Escape cancels crop and OCR with no image mutation or stale automation rectangle PASS");

            // With the crop tool still active, Enter places a new rectangle; five rounds of Shift
            // moves up and left and Ctrl+Shift growth right and down must clamp it to the whole 40
            // by 30 image at 0, 0.
            Key(window, editor, InputKey.Enter);
            for (var i = 0; i < 5; i++)
            {
                Key(window, editor, InputKey.Left, ModifierKeys.Shift);
                Key(window, editor, InputKey.Up, ModifierKeys.Shift);
                Key(window, editor, InputKey.Right, ModifierKeys.Control | ModifierKeys.Shift);
                Key(window, editor, InputKey.Down, ModifierKeys.Control | ModifierKeys.Shift);
            }
            if (peer.GetName() != "Crop, 40 by 30 pixels at 0, 0")
            {
                throw new InvalidOperationException("Keyboard rectangle exceeded the image boundary.");
            }
            // Five rounds of Ctrl+Shift shrinking left and up must stop at a 2 by 2 rectangle, and
            // Enter must crop the image to that size.
            for (var i = 0; i < 5; i++)
            {
                Key(window, editor, InputKey.Left, ModifierKeys.Control | ModifierKeys.Shift);
                Key(window, editor, InputKey.Up, ModifierKeys.Control | ModifierKeys.Shift);
            }
            if (peer.GetName() != "Crop, 2 by 2 pixels at 0, 0")
            {
                throw new InvalidOperationException("Keyboard crop did not stop at its minimum size.");
            }
            Key(window, editor, InputKey.Enter);
            if (document4.PixelWidth != 2 || document4.PixelHeight != 2)
            {
                throw new InvalidOperationException(
                    "Enter did not apply the resized crop through the window key route.");
            }
            results.Add("Shift movement, Ctrl+Shift resize, image limits and resized crop acceptance PASS");

            document4.MarkSaved();
            var document5 = new EditorDocument(secondSource);
            if (!App.Instance.SetDocument(document5))
            {
                throw new InvalidOperationException("The replacement fixture did not open.");
            }
            editor.SetTool(ToolKind.Select);
            _ = editor.Focus();
            _ = Keyboard.Focus(editor);
            regionCompleted = false;
            editor.BeginRegionPick(area =>
            {
                picked = area;
                regionCompleted = true;
            });
            // While a region pick is pending, opening another document must end it by calling the
            // callback with null.
            Key(window, editor, InputKey.Enter);
            if (!App.Instance.SetDocument(new EditorDocument(secondSource))
                    || !regionCompleted || picked.HasValue)
            {
                throw new InvalidOperationException(
                    "Replacing the document did not cancel its pending OCR region.");
            }
            results.Add("document replacement cancels the pending region callback PASS");

            window.UpdateLayout();
            _ = editor.Focus();
            _ = Keyboard.Focus(editor);
            regionCompleted = false;
            editor.BeginRegionPick(area =>
            {
                picked = area;
                regionCompleted = true;
            });
            Key(window, editor, InputKey.Enter);
            // Scaling the shown document by 4 while a region rectangle is placed must likewise
            // cancel it and remove the region from the peer name.
            editor.Document.Scale(4, 4);
            if (!regionCompleted || picked.HasValue
                    || peer.GetName().StartsWith("Read a region,"))
            {
                throw new InvalidOperationException(
                    "Changing the source image retained a stale region rectangle.");
            }
            results.Add("source image changes cancel the pending rectangle PASS");

            regionCompleted = false;
            editor.BeginRegionPick(area =>
            {
                picked = area;
                regionCompleted = true;
            });
            Key(window, editor, InputKey.Enter);
            // P switches to the Pen tool, which must also end the pending pick with null.
            Key(window, editor, InputKey.P);
            if (!regionCompleted || picked.HasValue || editor.Tool != ToolKind.Pen)
            {
                throw new InvalidOperationException("Changing tools retained a pending OCR region.");
            }
            results.Add("changing tools cancels the pending region PASS");

            // Captures are saved only to the test folder, with clipboard, sound and notification
            // turned off, so the review stage leaves a file it can check.
            var review = Path.Combine(folder, "review-output");
            _ = Directory.CreateDirectory(review);
            CaptureSettings.OutputFolder = review;
            CaptureSettings.SaveToFolder = true;
            CaptureSettings.CopyToClipboard = false;
            CaptureSettings.PlaySound = false;
            CaptureSettings.Notify = false;
            var tray = new TrayHost();
            try
            {
                // The capture controller is installed in the app so accepting review records its
                // result in capture.Last.
                var capture = App.Instance.TestUseCapture(new CaptureController(tray));
                // The review check runs twice: once with the crop tool merely chosen and once with
                // a crop rectangle placed.
                foreach (var pendingCrop in new[] { false, true })
                {
                    App.Instance.Document?.MarkSaved();
                    var reviewDocument = new EditorDocument(secondSource);
                    if (!App.Instance.SetDocument(reviewDocument))
                    {
                        throw new InvalidOperationException("The review fixture did not open.");
                    }
                    window.UpdateLayout();
                    _ = editor.Focus();
                    _ = Keyboard.Focus(editor);
                    Key(window, editor, InputKey.C);
                    if (pendingCrop)
                    {
                        Key(window, editor, InputKey.Enter);
                    }
                    var before = reviewDocument.State;
                    window.BeginReview(reviewDocument, DateTime.Now, CaptureMode.Region);
                    // Ctrl+Enter must close review and save the picture unchanged: the same State
                    // object, not dirty, a file path that exists, and a 40 by 30 result in both
                    // the controller and the saved file.
                    Key(window, editor, InputKey.Enter, ModifierKeys.Control);
                    if (!(!window.InReview
                            && ReferenceEquals(reviewDocument.State, before)
                            && !reviewDocument.Dirty
                            && reviewDocument.FilePath is { } acceptedPath
                            && File.Exists(acceptedPath)
                            && capture.Last?.PixelWidth == 40
                            && capture.Last.PixelHeight == 30))
                    {
                        throw new InvalidOperationException(
                            "Ctrl+Enter did not accept review without cropping " +
                            $"(pending crop: {pendingCrop}).");
                    }
                    var loaded = ImageOutput.Load(reviewDocument.FilePath!);
                    if (loaded.PixelWidth != 40 || loaded.PixelHeight != 30)
                    {
                        throw new InvalidOperationException(
                            "Review acceptance exported the pending crop instead of the current image.");
                    }
                    results.Add($"Ctrl+Enter accepts review with Crop active, pending crop {pendingCrop} PASS");
                }
                // Reached only when every stage has passed, which is the only path to a zero exit
                // code.
                exitCode = 0;
            }
            finally
            {
                // The tray host is disposed even when a review check throws, before the outer
                // catch reports the error.
                tray?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // The full exception text, with its message, goes into the report after the PASS lines
            // already collected.
            results.Add(ex.ToString());
        }
        finally
        {
            // The report is written, the window closed and the app shut down on every path,
            // passing the exit code chosen above.
            File.WriteAllLines(Path.Combine(folder, "editor-keyboard-report.txt"), results);
            window?.Close();
            App.Instance.Shutdown(exitCode);
        }
    }
}
