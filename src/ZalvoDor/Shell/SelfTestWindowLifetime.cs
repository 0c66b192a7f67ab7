/*
 * Runs a command-line self test in an isolated album: it opens the editor on a small document,
 * closes the editor and reopens it while the document stays current. CloseEditor keeps only a weak
 * reference to the closed window. After repeated idle waits and garbage collections, that
 * reference must be dead, and the reopened editor must react to a crop. The test then opens the
 * library with F7 and clicks its single tile twice, with RespondToConfirmation pressing Cancel and
 * then OK in the replacement prompt. Failed checks throw, and the catch and finally blocks record
 * the report and exit code.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Exercises a closed editor while its document survives, then reopens it and
/// proves the reopened editor tracks later edits to that same document.
/// </summary>
static class SelfTestWindowLifetime
{
    internal static bool TryRun(string[] args)
    {
        // At least two arguments are required; any after the folder are ignored.
        if (args.Length < 2 || args[0] != "--selftest-window-lifetime") return false;
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    static async Task RunAsync(string folder)
    {
        int code = 1;
        var report = new List<string>
        {
            "H1: Document event subscribers retain closed windows; detaching them permits collection with the document alive.",
            "H2: Application.MainWindow retains the first closed window; public MainWindow identity reveals that root.",
            "H3: Pending animations temporarily retain the window; dispatcher idle and completed fades release it.",
            "H4: Library callers apply a successful-navigation update after Cancel; the library becomes hidden while the document stays unchanged.",
        };
        try
        {
            if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new window lifetime test folder.");
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.UseFolder(Path.Combine(folder, "Screenshots"));
            FolderCaptures.Enabled = false;
            App.InitializeKit();
            App.CloseToTray = true;
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Synthetic album did not open.");
            // A 4 by 4 image with a 16-byte stride, every byte 255; the later crop to 2 by 2 lets
            // PixelWidth show whether an edit reached the document.
            var image = BitmapSource.Create(4, 4, 96, 96,
                PixelFormats.Bgra32, null, Enumerable.Repeat((byte)255, 64).ToArray(), 16);
            image.Freeze();
            var document = new EditorDocument(image);
            App.Instance.SetDocument(document);
            App.Instance.ShowEditor();
            await Task.Delay(300);

            // Closes through the window's own close button; afterwards no editor may be active
            // while App.Document still holds the document.
            var retired = CloseEditor();
            Check(App.Instance.EditorWindow is null, "The closed editor is no longer the active window.");

            App.Instance.ShowEditor();
            await Task.Delay(500);
            // Recorded for the report only, not a pass condition.
            report.Add($"retired_is_application_main_window={IsMainWindow(retired)}");

            // Each of five rounds waits for the dispatcher to reach ApplicationIdle so queued work
            // can drain. It then collects, runs finalizers and collects again to reclaim objects
            // released by finalizers.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                await App.Instance.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                await Task.Delay(40);
            }
            Check(!retired.IsAlive, "The closed MainWindow is still retained while App.Document remains alive.");
            Check(ReferenceEquals(App.Instance.Document, document), "Closing the editor must preserve its document.");
            // The reopened editor's canvas must hold the same document instance, not a copy.
            var active = App.Instance.EditorWindow!;
            Check(ReferenceEquals(((EditorCanvas)active.FindName("Editor")!).Document, document),
                "Reopening attaches the preserved document to the active editor.");
            // Cropping 4 by 4 down to 2 by 2 must enable the active window's Undo button, showing
            // that the window responds to changes in this document.
            document.Crop(new Int32Rect(0, 0, 2, 2));
            Check(((System.Windows.Controls.Button)active.FindName("UndoBtn")!).IsEnabled && document.PixelWidth == 2,
                "Editing after reopening refreshes the active editor.");
            report.Add("closed_window_collected_with_live_document=True");
            report.Add("reopened_editor_tracks_document_edits=True");

            // The library tile opens this capture; its id is compared with CurrentItem after the
            // prompt is accepted.
            long targetId = CaptureLibrary.AddNow(image.Clone(), DateTime.Now, "region", "Cancellation target");
            // F7 is raised as the tunnelling PreviewKeyDown on the window to open the library.
            active.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(active)!,
                0, Key.F7) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            await Task.Delay(150);
            var library = (LibraryView)active.FindName("Library")!;
            Check(library.IsVisible, "The library shortcut must open the library before navigation.");
            var tileStyle = (Style)library.FindResource("LibTile");
            // Single throws unless exactly one button in the library's visual tree uses the
            // LibTile style.
            var tile = Visuals(library).OfType<System.Windows.Controls.Button>().Single(button => ReferenceEquals(button.Style, tileStyle));

            // A false result means no confirmation dialog appeared while the click ran. After
            // Cancel, the dirty, cropped document must stay current and the library must stay
            // visible.
            Check(RespondToConfirmation(false, () => tile.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent))),
                "Cancel must preserve the original document and its edits.");
            Check(ReferenceEquals(App.Instance.Document, document) && document.Dirty && document.PixelWidth == 2,
                "Cancel must preserve the original document and its edits.");
            Check(library.IsVisible, "Canceling library navigation unexpectedly hides the library view.");
            report.Add("cancel_library_navigation_preserves_document_and_view=True");

            // With OK, the tile's capture must replace the document and the library must be
            // hidden.
            Check(RespondToConfirmation(true, () => tile.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)))
                && !ReferenceEquals(App.Instance.Document, document)
                && App.Instance.CurrentItem?.Id == targetId
                && !library.IsVisible,
                "Accepting replacement must open the selected capture and show the editor.");
            report.Add("accepted_library_navigation_shows_new_document=True");
            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            // The report is written only if the folder exists, because an early failure can come
            // before CreateDirectory.
            if (Directory.Exists(folder))
                File.WriteAllLines(Path.Combine(folder, "window-lifetime-report.txt"), report);
            App.Instance.Document?.MarkSaved();
            CaptureLibrary.Close();
            App.Instance.Shutdown(code);
        }
    }

    /// <summary>
    /// NoInlining confines the strong editor reference to this frame, so after it returns RunAsync
    /// holds only the WeakReference.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static WeakReference CloseEditor()
    {
        var editor = App.Instance.EditorWindow!;
        var retired = new WeakReference(editor);
        editor.Opacity = 0;
        ((System.Windows.Controls.Button)editor.FindName("CloseBtn")!).RaiseEvent(
            new RoutedEventArgs(ButtonBase.ClickEvent));
        return retired;
    }

    /// <summary>
    /// Also NoInlining, so the strong reference read from Target does not stay in RunAsync's frame
    /// during the collection loop.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool IsMainWindow(WeakReference window) =>
        ReferenceEquals(window.Target, App.Instance.MainWindow);

    /// <summary>
    /// Starts a 30 ms timer, runs the action, then stops the timer. Ticks can only run during the
    /// action if it pumps the dispatcher, as a modal dialog's ShowDialog does. The first tick that
    /// finds a visible ConfirmDialog clicks OK or Cancel and stops the timer. The result tells
    /// whether such a dialog was seen.
    /// </summary>
    static bool RespondToConfirmation(bool accept, Action action)
    {
        bool seen = false;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        timer.Tick += (_, _) =>
        {
            var dialog = App.Instance.Windows.OfType<ZalvoDor.Controls.ConfirmDialog>()
                .FirstOrDefault(window => window.IsVisible);
            if (dialog is null) return;
            seen = true;
            timer.Stop();
            ((System.Windows.Controls.Button)dialog.FindName(accept ? "OkButton" : "CancelButton")!)
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        };
        timer.Start();
        try { action(); }
        finally { timer.Stop(); }
        return seen;
    }

    static IEnumerable<DependencyObject> Visuals(DependencyObject root)
    {
        // Depth-first walk that yields the root first, then each child subtree in index order.
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Visuals(VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    static void Check(bool condition, string message)
    {
        // RunAsync's catch records the message, and the exit code stays 1.
        if (!condition) throw new InvalidOperationException(message);
    }
}
