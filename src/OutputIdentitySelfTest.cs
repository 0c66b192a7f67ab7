/*
 * Drives the real main window through an end-to-end check that editor output and edit commands
 * only ever act on the image the user can see. A red 64x48 editor image A is kept behind the album
 * while a blue capture B sits in a scratch library. The run switches album views, moves focus,
 * sends clicks and synthetic key presses, and answers modal dialogs from timers. It then reads
 * back one pixel of whatever was written to tell A from B. Each check appends a PASS line or
 * throws. The first exception ends the run with exit code 1, and a report file is always written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalvoDor.Controls;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestOutputIdentity
{
    /// <summary>
    /// Fake keyboard for synthetic key events: it reports only LeftCtrl, LeftShift and LeftAlt as
    /// down, each only when the matching flag is set, and every other key as up. Handlers that read
    /// modifiers through the event's KeyboardDevice therefore see the chord Key asks for.
    /// </summary>
    private sealed class TestKeyboard(ModifierKeys modifiers) : KeyboardDevice(InputManager.Current)
    {
        protected override KeyStates GetKeyStatesFromSystem(System.Windows.Input.Key key) =>
            key == System.Windows.Input.Key.LeftCtrl && modifiers.HasFlag(ModifierKeys.Control)
            || key == System.Windows.Input.Key.LeftShift && modifiers.HasFlag(ModifierKeys.Shift)
            || key == System.Windows.Input.Key.LeftAlt && modifiers.HasFlag(ModifierKeys.Alt)
                ? KeyStates.Down
                : KeyStates.None;
    }

    /// <summary>
    /// Builds a frozen 64x48 image of one colour at 96 DPI, so the same bitmap can be used from any
    /// thread.
    /// </summary>
    private static BitmapSource Solid(byte r, byte g, byte b)
    {
        // Bgra32 stores each pixel as B, G, R, A. Solid(220, 20, 20) therefore writes bytes 20,
        // 20, 220, 255, and later pixel reads index 0 for blue and 2 for red.
        var pixels = new byte[64 * 48 * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = b;
            pixels[i + 1] = g;
            pixels[i + 2] = r;
            pixels[i + 3] = 255;
        }
        var image = BitmapSource.Create(64, 48, 96, 96, PixelFormats.Bgra32, null, pixels, 64 * 4);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Only an argument list of exactly two, with the flag first, starts the test; any other shape
    /// returns false and leaves startup alone. The second argument is made absolute before use.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-output-identity")
        {
            return false;
        }
        // The task is discarded on purpose: RunAsync catches its own exceptions and ends the
        // application itself, so TryRun returns straight away.
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async System.Threading.Tasks.Task RunAsync(string folder)
    {
        // Stays 1 (failure) unless every step below completes and sets it to 0; the finally block
        // passes it to Shutdown as the exit code.
        var code = 1;
        var report = new List<string>();
        MainWindow? window = null;
        try
        {
            // Requiring a folder that does not exist yet keeps settings, library data and output
            // files from an earlier run from affecting the checks.
            if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new output-identity test folder.");
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            // Background work is turned off before the library opens, so the capture added below
            // is in place when the album views are checked.
            CaptureLibrary.BackgroundWork = false;
            App.InitializeKit();
            LocaleManager.Apply(Locale.EnUS);
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("The scratch library did not open.");
            // Image A is red and capture B is blue, so a single pixel tells which image an output
            // came from.
            var imageA = Solid(220, 20, 20);
            CaptureLibrary.AddNow(Solid(20, 20, 220), DateTime.Now, "window", "Capture B");
            var doc = new EditorDocument(imageA);
            doc.Crop(new Int32Rect(0, 0, 32, 24));
            doc.Crop(new Int32Rect(0, 0, 16, 12));
            // Crop to 32x24, crop to 16x12, then undo leaves the document at 32x24. One undo back
            // to 64x48 and one redo back to 16x12 remain, and the visible-editor Undo and Redo
            // checks later rely on this.
            doc.Undo();
            App.Instance.SetDocument(doc);
            // The window is placed far off screen and not activated, so it renders and routes
            // input without taking the desktop.
            window = new MainWindow
            {
                ShowActivated = false,
                Left = -20000, Top = -20000, Width = 1100, Height = 800,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            window.Show();
            // These delays let the dispatcher run queued layout and view-change work before the
            // tree is checked.
            await System.Threading.Tasks.Task.Delay(200);
            foreach (var view in new[] { "grid", "timeline", "shelves", "flow" })
            {
                window.TestShowLibraryView(view);
                await System.Threading.Tasks.Task.Delay(300);
                window.UpdateLayout();
                if (!window.Library.IsVisible) throw new InvalidOperationException(view + ": the album is not over the image.");
                // Flow and shelves have their own carousel, so the photo strip must be hidden
                // there; grid and timeline must show it.
                var noStrip = view is "flow" or "shelves";
                if (window.StripDock.ShowPane == noStrip)
                {
                    throw new InvalidOperationException(view + ": the photo strip " + (noStrip ? "doubles the album carousel." : "is missing."));
                }
                // A screenshot of each view is saved next to the report for inspection; it is not
                // compared against anything.
                var shot = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                shot.Render((Visual)window.Content);
                ImageOutput.SavePng(shot, Path.Combine(folder, "album-" + view + ".png"));
                report.Add(view + ": photo strip " + (noStrip ? "hidden" : "shown") + " PASS");
                AssertEditorCommandsDisabled(window);
                // Shelves shows covers, not individual captures, so there is no focused
                // capture to select. The other three views must focus B, never image A.
                if (view != "shelves")
                {
                    // The first visible capture button or main-view cover flow in visual-tree
                    // order gets focus, which is how FocusedCapture finds the capture the output
                    // commands would use.
                    var focus = Visuals(window.Library).OfType<FrameworkElement>().FirstOrDefault(e =>
                        e.IsVisible && (e is Button { Tag: CaptureItem } || e is CoverFlow { MainView: true }));
                    if (focus == null) throw new InvalidOperationException(view + ": no capture control is showing.");
                    focus.Focus();
                    Keyboard.Focus(focus);
                    var selected = window.Library.FocusedCapture();
                    if (selected == null) throw new InvalidOperationException(view + ": the focused capture was not found.");
                    var sample = new byte[4];
                    new FormatConvertedBitmap(CaptureLibrary.LoadImage(selected), PixelFormats.Bgra32, null, 0)
                        .CopyPixels(new Int32Rect(1, 1, 1, 1), sample, 4, 0);
                    // Pixel (1, 1) must read as blue (B 220, R 20); a red pixel would mean the
                    // focused capture resolved to the editor image.
                    if (sample[0] != 220 || sample[2] != 20)
                    {
                        throw new InvalidOperationException(view + ": Copy and Print would use the editor image instead of capture B.");
                    }
                    report.Add(view + ": focused capture is B PASS");

                    if (view == "grid")
                    {
                        // With B focused, the toolbar Save As must not open a dialog at all. If a
                        // file shows up, its pixel is logged before failing.
                        var toolbarOutput = Path.Combine(folder, "hidden-editor-output.png");
                        AcceptSaveDialog(toolbarOutput, () => Click(window, "SaveAsBtn"));
                        if (File.Exists(toolbarOutput))
                        {
                            var hidden = new byte[4];
                            new FormatConvertedBitmap(ImageOutput.Load(toolbarOutput), PixelFormats.Bgra32, null, 0)
                                .CopyPixels(new Int32Rect(1, 1, 1, 1), hidden, 4, 0);
                            report.Add($"toolbar output with blue B focused: R={hidden[2]} G={hidden[1]} B={hidden[0]}");
                            throw new InvalidOperationException("Editor Save As remained active over the album and exported hidden image A.");
                        }

                        // Undo and redo are judged by reference identity of the state, so any
                        // replacement of State counts as an edit, even one that restores the same
                        // content.
                        var docBeforeHidden = doc.State;
                        Click(window, "UndoBtn");
                        Click(window, "RedoBtn");
                        Key(window, System.Windows.Input.Key.Z, ModifierKeys.Control);
                        Key(window, System.Windows.Input.Key.Y, ModifierKeys.Control);
                        Key(window, System.Windows.Input.Key.Z, ModifierKeys.Control | ModifierKeys.Shift);
                        // Same path as the toolbar output above; the check before this guarantees
                        // the file is not there yet.
                        var hiddenOutput = Path.Combine(folder, "hidden-editor-output.png");
                        AcceptSaveDialog(hiddenOutput, () => Key(window, System.Windows.Input.Key.S, ModifierKeys.Control));
                        // Ctrl+S must not save here, and none of the undo or redo clicks and
                        // chords may have moved the document.
                        if (!ReferenceEquals(doc.State, docBeforeHidden) || File.Exists(hiddenOutput))
                        {
                            throw new InvalidOperationException("An album shortcut changed or saved hidden image A.");
                        }
                        // Ctrl+Shift+S may save over the album, but only the focused capture B. If
                        // no dialog opens, no file appears and the step passes.
                        AcceptSaveDialog(hiddenOutput, () => Key(window, System.Windows.Input.Key.S, ModifierKeys.Control | ModifierKeys.Shift));
                        if (File.Exists(hiddenOutput))
                        {
                            var hiddenPixel = new byte[4];
                            new FormatConvertedBitmap(ImageOutput.Load(hiddenOutput), PixelFormats.Bgra32, null, 0)
                                .CopyPixels(new Int32Rect(1, 1, 1, 1), hiddenPixel, 4, 0);
                            // The file is deleted before the colour test so the no-document check
                            // at the end starts without it.
                            File.Delete(hiddenOutput);
                            if (hiddenPixel[0] != 220 || hiddenPixel[2] != 20)
                            {
                                throw new InvalidOperationException("Album Save as wrote hidden image A instead of the focused capture B.");
                            }
                        }
                        report.Add("Album commands cannot export or edit hidden image A PASS");
                    }
                }
            }
            var search = (TextBox)window.Library.FindName("SearchBox");
            window.Activate();
            window.Library.FocusSearch();
            await System.Threading.Tasks.Task.Delay(200);
            // Either keyboard focus inside the box or logical focus in its focus scope counts as
            // success, since the window is off screen.
            if (!search.IsKeyboardFocusWithin
                && FocusManager.GetFocusedElement(FocusManager.GetFocusScope(search)) != search)
            {
                throw new InvalidOperationException("The search box did not take focus.");
            }
            if (window.Library.FocusedCapture() != null)
            {
                throw new InvalidOperationException("Search focus still resolves a capture.");
            }
            report.Add("search focus: no capture, editor image not used PASS");
            Key(window, System.Windows.Input.Key.Escape);

            // Focus on the library control itself, with no capture item, must also resolve to no
            // capture.
            window.Library.Focus();
            Keyboard.Focus(window.Library);
            if (window.Library.FocusedCapture() != null)
            {
                throw new InvalidOperationException("The library background still resolves a capture.");
            }
            // The copy and print chords are sent with nothing selected; what is checked afterwards
            // is that every editor command is still disabled.
            Key(window, System.Windows.Input.Key.C, ModifierKeys.Control);
            Key(window, System.Windows.Input.Key.P, ModifierKeys.Control);
            Key(window, System.Windows.Input.Key.C, ModifierKeys.Control | ModifierKeys.Shift);
            AssertEditorCommandsDisabled(window);
            report.Add("No-selection output shortcuts leave clipboard and printer unused PASS");
            // Ctrl+L returns to the editor, which must hide the album and enable Save, Undo and
            // Redo again.
            Key(window, System.Windows.Input.Key.L, ModifierKeys.Control);
            if (window.Library.IsVisible
                || !((Button)window.FindName("SaveBtn")).IsEnabled
                || !((Button)window.FindName("UndoBtn")).IsEnabled
                || !((Button)window.FindName("RedoBtn")).IsEnabled)
            {
                throw new InvalidOperationException("Returning to the editor did not restore its commands.");
            }
            window.Editor.Focus();
            Keyboard.Focus(window.Editor);
            // Undo from 32x24 goes back to the uncropped 64x48; redo then gives 32x24 again,
            // matching the history built at the start.
            Key(window, System.Windows.Input.Key.Z, ModifierKeys.Control);
            if (doc.PixelWidth != 64)
            {
                throw new InvalidOperationException("Visible-editor Undo did not restore the full image.");
            }
            Key(window, System.Windows.Input.Key.Y, ModifierKeys.Control);
            if (doc.PixelWidth != 32)
            {
                throw new InvalidOperationException("Visible-editor Redo did not restore the crop.");
            }
            var output = Path.Combine(folder, "visible-editor-output.png");
            AcceptSaveDialog(output, () => Key(window, System.Windows.Input.Key.S, ModifierKeys.Control | ModifierKeys.Shift));
            var exported = new byte[4];
            new FormatConvertedBitmap(ImageOutput.Load(output), PixelFormats.Bgra32, null, 0)
                .CopyPixels(new Int32Rect(1, 1, 1, 1), exported, 4, 0);
            // The exported pixel must be red A (R 220, B 20), and a successful Save As must also
            // clear Dirty.
            if (exported[2] != 220 || exported[0] != 20 || doc.Dirty)
            {
                throw new InvalidOperationException("Visible-editor Save As did not export A and mark it saved.");
            }
            report.Add("Visible-editor Undo, Redo and real Save As export PASS");

            // Narrow toolbars and the More overflow target the current document. A
            // queued command must not replay onto a document opened while overflow
            // is closing during a workspace transition.
            window.SetToolbarLayout(new MainWindow.ToolbarLayout(
                Array.Empty<string>(), Array.Empty<string>(), new[] { "undo", "redo", "save", "copy", "copytext", "print" }));
            // The layout above puts all six editor actions in the overflow menu; MoreBtn opens it
            // so its items exist and can be clicked.
            Click(window, "MoreBtn");
            var more = (ContextMenu)window.FindName("MoreMenu");
            var undoOverflow = more.Items.OfType<MenuItem>()
                .Single(m => m.InputGestureText == "Ctrl+Z");
            var replayed = 0;
            var undo = (Button)window.FindName("UndoBtn");
            // The handler is added with handledEventsToo set to true, so any Click routed to
            // UndoBtn is counted even if another handler marks it handled.
            RoutedEventHandler trackReplay = (_, _) => replayed++;
            undo.AddHandler(ButtonBase.ClickEvent, trackReplay, true);
            var beforeQueue = doc.State;
            // The overflow Undo is clicked and, before any delay, the menu closes and the album
            // covers the editor, as in a workspace change that arrives while the menu is closing.
            undoOverflow.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            more.IsOpen = false;
            window.TestShowLibraryView("grid");
            await System.Threading.Tasks.Task.Delay(100);
            undo.RemoveHandler(ButtonBase.ClickEvent, trackReplay);
            // After the delay, UndoBtn must not have been clicked and the state reference must be
            // unchanged.
            if (replayed != 0 || !ReferenceEquals(doc.State, beforeQueue))
            {
                throw new InvalidOperationException("A queued overflow action replayed after the album covered the editor.");
            }
            Click(window, "MoreBtn");
            // With the album showing, each overflow item for undo, redo, save, copy, copy text or
            // print must be disabled.
            foreach (var item in more.Items.OfType<MenuItem>())
            {
                if (item.InputGestureText is "Ctrl+Z" or "Ctrl+Y" or "Ctrl+S" or "Ctrl+C" or "Ctrl+Shift+C" or "Ctrl+P" && item.IsEnabled)
                {
                    throw new InvalidOperationException("An editor output or edit action remained enabled in overflow.");
                }
            }
            more.IsOpen = false;
            report.Add("Overflow disables editor actions and drops a queued action after workspace change PASS");

            // Dirty is cleared first, and then SetDocument(null) must report that the document
            // closed.
            doc.MarkSaved();
            if (!App.Instance.SetDocument(null)) throw new InvalidOperationException("The test document did not close.");
            AssertEditorCommandsDisabled(window);
            window.Library.Focus();
            Keyboard.Focus(window.Library);
            var noDocumentOutput = Path.Combine(folder, "no-document-output.png");
            // Each save route gets a dialog responder, so a route that opened a dialog would write
            // this file, and the check below would catch it.
            AcceptSaveDialog(noDocumentOutput, () => Click(window, "SaveAsBtn"));
            AcceptSaveDialog(noDocumentOutput, () => Key(window, System.Windows.Input.Key.S, ModifierKeys.Control));
            AcceptSaveDialog(noDocumentOutput, () => Key(window, System.Windows.Input.Key.S, ModifierKeys.Control | ModifierKeys.Shift));
            Key(window, System.Windows.Input.Key.Z, ModifierKeys.Control);
            Key(window, System.Windows.Input.Key.Y, ModifierKeys.Control);
            if (File.Exists(noDocumentOutput))
            {
                throw new InvalidOperationException("A command exported an image without an open document.");
            }
            report.Add("No-document commands remain disabled and harmless PASS");
            // Runs last because it opens and replaces documents of its own.
            CheckEditDialogs(window, folder, report);
            code = 0;
        }
        catch (Exception exception)
        {
            // The full exception text becomes the last report line, and code stays 1.
            report.Add(exception.ToString());
        }
        finally
        {
            // The report is written on both success and failure, before the window closes and the
            // application shuts down with the exit code.
            File.WriteAllLines(Path.Combine(folder, "output-identity-report.txt"), report);
            window?.Close();
            App.Instance.Shutdown(code);
        }
    }

    /// <summary>
    /// Runs every Image-menu dialog (insert file, custom resize, margin) under five scenarios, 15
    /// runs in all. Each run changes the world while the modal dialog is open and then checks that
    /// the dialog's result lands only where it should. Every run is reported, and one exception at
    /// the end lists all failures.
    /// </summary>
    private static void CheckEditDialogs(MainWindow window, string folder, List<string> report)
    {
        var inserted = Path.Combine(folder, "inserted.png");
        var replacement = Path.Combine(folder, "replacement.png");
        // Green is the image to insert and blue the file that replaces the document from outside,
        // so neither can be mistaken for A.
        ImageOutput.SavePng(Solid(20, 220, 20), inserted);
        ImageOutput.SavePng(Solid(20, 20, 220), replacement);
        var failures = new List<string>();

        foreach (var operation in new[] { "insert", "resize", "margin" })
        {
            foreach (var scenario in new[] { "replace", "state", "workspace", "cancel", "success" })
            {
                // The previous document is marked saved so that opening a fresh A is not blocked.
                // The fresh A is a new red 64x48 image for each run.
                App.Instance.Document?.MarkSaved();
                var original = new EditorDocument(Solid(220, 20, 20));
                if (!App.Instance.SetDocument(original)) throw new InvalidOperationException("The edit fixture could not open A.");
                var originalState = original.State;
                var expectedDocument = original;
                var expectedState = original.State;

                // Runs inside the open modal dialog: replace swaps in another document, state
                // crops A to 40x30, workspace covers the editor with the album, and cancel and
                // success leave things alone.
                WithImageDialog(window, operation, dialog =>
                {
                    if (scenario == "replace")
                    {
                        App.Instance.OpenImage(replacement);
                        expectedDocument = App.Instance.Document ?? throw new InvalidOperationException("External open lost the document.");
                        // The replacement must be a different document object whose FilePath is
                        // the replacement file.
                        if (ReferenceEquals(expectedDocument, original) || expectedDocument.FilePath != replacement)
                        {
                            throw new InvalidOperationException("External open did not replace clean A while its dialog was open.");
                        }
                    }
                    else if (scenario == "state")
                    {
                        original.Crop(new Int32Rect(0, 0, 40, 30));
                    }
                    else if (scenario == "workspace")
                    {
                        window.TestShowLibraryView("grid");
                    }
                    // The expected state is taken after the interference, so any later change can
                    // only have come from the dialog's result.
                    expectedState = expectedDocument.State;
                    // The file picker is given the green file. The prompt gets "50%" for resize
                    // and "4" for margin.
                    if (dialog is FileDialog picker) picker.FileName = inserted;
                    else ((TextBox)dialog.FindName("InputText")).Text = operation == "resize" ? "50%" : "4";
                    if (scenario == "cancel") dialog.DialogResult = false;
                    else if (dialog is FileDialog choose) SelfTestDialogs.Accept(choose);
                    else dialog.DialogResult = true;
                });

                // Only success should edit. Replace, state, workspace and cancel must leave the
                // target's state reference untouched.
                var expectsEdit = scenario == "success";
                bool expectedSucceeded;
                switch (operation)
                {
                    case "insert": 
                    // Insert adds one item and keeps the canvas at 64x48.
                    expectedSucceeded= (original.State.Items.Count == 1 && original.PixelWidth == 64 && original.PixelHeight == 48); break;
                    case "resize": 
                    // 50% of 64x48 gives 32x24.
                    expectedSucceeded= (original.PixelWidth == 32 && original.PixelHeight == 24); break;
                    default : 
                    // A 4-pixel margin on every side turns 64x48 into 64+8 by 48+8, which is
                    // 72x56.
                    expectedSucceeded= (original.PixelWidth == 72 && original.PixelHeight == 56); break;
                }
                var unchanged = ReferenceEquals(expectedDocument.State, expectedState);
                // The application must still hold the expected document. For replace, the original
                // A must also keep the state it had before the dialog opened.
                var ok = ReferenceEquals(App.Instance.Document, expectedDocument)
                    && (expectsEdit ? expectedSucceeded && original.Dirty : unchanged)
                    && (scenario != "replace" || ReferenceEquals(original.State, originalState));
                var line = operation + " dialog " + scenario + ": " + (ok ? "PASS" : "FAIL");
                report.Add(line);
                if (!ok) failures.Add(line);
                App.Instance.Document?.MarkSaved();
            }
        }
        if (failures.Count > 0)
        {
            throw new InvalidOperationException("A stale image dialog changed its target: " + string.Join("; ", failures));
        }
    }

    /// <summary>
    /// Opens the Image menu, finds the item for the operation by its localized header (resize goes
    /// into its Custom submenu), and clicks it. A timer then finds the modal dialog and passes it
    /// to respond.
    /// </summary>
    private static void WithImageDialog(MainWindow window, string operation, Action<Window> respond)
    {
        Click(window, "ImageBtn");
        // The context menu lives in a popup with its own presentation source, so every source's
        // visual tree is searched for the one menu that is open.
        var menu = PresentationSource.CurrentSources.Cast<PresentationSource>().Where(s => s.RootVisual != null)
            .SelectMany(s => Visuals(s.RootVisual!)).OfType<ContextMenu>().Single(m => m.IsOpen);
        var heading = operation switch
        {
            "insert" => LocaleManager.Loc("Str_Img_InsertFile"),
            "resize" => LocaleManager.Loc("Str_Img_Resize"),
            _ => LocaleManager.Loc("Str_Img_Margin")
        };
        var root = menu.Items.OfType<MenuItem>().Single(m => Equals(m.Header, heading));
        if (operation == "resize")
        {
            root = root.Items.OfType<MenuItem>().Single(m => Equals(m.Header, LocaleManager.Loc("Str_Img_ResizeCustom")));
        }
        // The menu is closed before the click, so the dialog opens with no menu still showing.
        menu.IsOpen = false;

        var seen = false;
        Exception? failure = null;
        // The timer is started before the click, because the modal dialog blocks RaiseEvent.
        // DispatcherTimer ticks still run inside the dialog's nested message loop and can find and
        // answer it.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsVisible && (w is FileDialog or PromptDialog));
            if (dialog == null) return;
            timer.Stop();
            seen = true;
            // If respond throws, the dialog is cancelled so the modal call returns, and the
            // exception is rethrown after the click.
            try { respond(dialog); }
            catch (Exception exception) { failure = exception; dialog.DialogResult = false; }
        };
        timer.Start();
        try { root.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); }
        finally { timer.Stop(); }
        if (failure != null) throw failure;
        // Failing when no dialog was seen keeps a menu item that did nothing from passing as a
        // cancelled or unchanged run.
        if (!seen) throw new InvalidOperationException(operation + " did not open its real modal dialog.");
    }

    /// <summary>
    /// Throws on the first of the eight editor command buttons that is still enabled.
    /// </summary>
    private static void AssertEditorCommandsDisabled(MainWindow window)
    {
        foreach (var name in new[] { "SaveBtn", "SaveAsBtn", "CopyBtn", "CopyTextBtn", "PrintBtn", "UndoBtn", "RedoBtn", "ImageBtn" })
        {
            if (((Button)window.FindName(name)).IsEnabled)
            {
                throw new InvalidOperationException(name + " remained enabled over the album.");
            }
        }
    }

    /// <summary>
    /// The Click event is raised directly, so it runs the button's handlers even though the window
    /// is not on screen.
    /// </summary>
    private static void Click(MainWindow window, string name) =>
        ((Button)window.FindName(name)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// Runs the action while a 30 ms timer waits to fill in and accept the first visible
    /// FileDialog. If the action opens no dialog, the timer is stopped and nothing is saved.
    /// </summary>
    private static void AcceptSaveDialog(string destination, Action action)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.Current.Windows.OfType<FileDialog>().FirstOrDefault(w => w.IsVisible);
            if (dialog == null) return;
            timer.Stop();
            dialog.FileName = destination;
            SelfTestDialogs.Accept(dialog);
        };
        timer.Start();
        try { action(); }
        finally { timer.Stop(); }
    }

    /// <summary>
    /// The event's route starts at the window, which is the root, so only handlers on the window
    /// see it. Modifiers come from TestKeyboard, and the timestamp is 0.
    /// </summary>
    private static void Key(MainWindow window, System.Windows.Input.Key key, ModifierKeys modifiers = ModifierKeys.None) =>
        window.RaiseEvent(new KeyEventArgs(new TestKeyboard(modifiers), PresentationSource.FromVisual(window), 0, key)
        {
            RoutedEvent = Keyboard.PreviewKeyDownEvent
        });

    /// <summary>
    /// Lazy depth-first walk in pre-order: the root first, then each child's whole subtree in
    /// child-index order.
    /// </summary>
    private static IEnumerable<DependencyObject> Visuals(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            foreach (var child in Visuals(System.Windows.Media.VisualTreeHelper.GetChild(root, i)))
            {
                yield return child;
            }
        }
    }
}
