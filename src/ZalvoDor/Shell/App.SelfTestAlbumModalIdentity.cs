/*
 * Runs a self-test that shows a real modal dialog on album A while a switch to album B is held
 * pending by an exclusive lock file. It then checks that B becomes active inside the dialog's
 * nested dispatcher loop and that A's action leaves B untouched. RunAsync builds two albums whose
 * capture and collection share the same local IDs, opens the editor on A, starts the switch, and
 * routes the library view's export, confirmation and prompt hooks through Install. Install
 * releases the lock when the dialog loads, waits for the switch, records whether it landed while
 * the dialog was still visible, then accepts the dialog. The static fields carry this state
 * between RunAsync and the Loaded handler, and the outcome goes to a report file and the process
 * exit code.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Windows proof for an identity switch that occurs while this window owns
/// its modal event loop. A real capture dialog, prompt or confirmation is
/// shown while album B prepares; the switch therefore has to activate between
/// queued nested invocations, not merely before an awaited modal call.
/// </summary>
internal static class SelfTestAlbumModalIdentity
{
    /// <summary>
    /// Exclusive handle on B's ".open.lock" file; while it is open the switch to B cannot finish,
    /// and the first loaded dialog disposes it and clears the field.
    /// </summary>
    private static FileStream? preparation;
    /// <summary>
    /// The pending switch to B, awaited inside the dialog's Loaded handler and again, bounded to 5
    /// seconds, during cleanup.
    /// </summary>
    private static Task? switching;
    /// <summary>
    /// Set by Install's timeout or its Loaded handler; RunAsync rethrows it once the action
    /// returns.
    /// </summary>
    private static Exception? modalError;
    /// <summary>
    /// True only when the switch had completed while the dialog was visible and the library path
    /// was B.
    /// </summary>
    private static bool sawSwitchInsideModal;
    private static string albumB = "";
    private static MainWindow? window;
    /// <summary>
    /// Export target; the test fails if this file exists afterwards.
    /// </summary>
    private static string output = "";

    /// <summary>
    /// Returns false unless there are exactly three arguments starting with the flag; otherwise it
    /// starts the run without awaiting it, and the run ends by shutting the application down.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 3 || args[0] != "--selftest-album-modal-identity")
        {
            return false;
        }

        // RunAsync catches every exception into its report, so the discarded task does not surface
        // errors here.
        _ = RunAsync(Path.GetFullPath(args[1]), args[2]);
        return true;
    }

    private static async Task RunAsync(string folder, string action)
    {
        Directory.CreateDirectory(folder);
        var report = new List<string>();
        // Stays 1 unless every check passes.
        var exit = 1;
        // Reset so the finally block only disposes or awaits objects created by this run.
        preparation = null;
        switching = null;
        try
        {
            var machine = Environment.MachineName.ToUpperInvariant();
            // The test refuses to run on any machine name outside this list.
            if (machine is not ("GUEST-01" or "GUEST-02" or "GUEST-03"))
            {
                throw new InvalidOperationException(
                    "This modal check is restricted to the assigned Windows test guests.");
            }

            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.UseFolder(Path.Combine(folder, "Screenshots"), null);
            FolderCaptures.Enabled = false;
            App.InitializeKit();
            LocaleManager.Apply(ZalvoDor.Services.Locale.EnUS);
            App.CloseToTray = true;
            CaptureSettings.OutputFolder = folder;
            // OpenAuto opens the default album, which becomes album A; its LoadError is used as
            // the message on failure.
            if (!CaptureLibrary.OpenAuto())
            {
                throw new InvalidOperationException(CaptureLibrary.LoadError);
            }
            var albumA = CaptureLibrary.FilePath;

            var fixture = SelfTestRecognitionPrivacy.Fixture();
            var itemA = CaptureLibrary.AddNow(
                fixture, DateTime.Now, "region", "A capture",
                null);
            CaptureLibrary.SetNote(itemA, "A note");
            var collectionA = CaptureLibrary.CreateCollection("A collection");

            albumB = CaptureLibrary.CreateAlbum("B");
            CaptureLibrary.TrySwitchAlbum(albumB, null, out _);
            var itemB = CaptureLibrary.AddNow(
                fixture, DateTime.Now, "region", "B capture",
                null);
            CaptureLibrary.SetNote(itemB, "B note");
            var collectionB = CaptureLibrary.CreateCollection("B collection");
            // Both albums must give the capture and the collection identical IDs, so an action
            // that is stale on A would land on B's records if it were applied by ID.
            if (itemA != itemB || collectionA != collectionB)
            {
                throw new InvalidOperationException(
                    "The fixture did not produce colliding local IDs.");
            }

            CaptureLibrary.TrySwitchAlbum(albumA, null, out _);
            // A holds exactly one capture, so Single succeeds; any other count throws.
            var capture = CaptureLibrary.Items().Single();

            App.Instance.ShowEditor();
            window = App.Instance.EditorWindow!;
            var library = (LibraryView)window.FindName("Library");
            var menu = new ContextMenu();
            // Builds A's collection context menu, whose rename and delete items drive the
            // collection actions below.
            library.FillCollectionMenu(menu, collectionA, "A collection", capture.Session);

            // FileShare.None keeps the lock exclusive, so the switch to B stays pending until this
            // stream is disposed.
            preparation = new FileStream(
                Path.ChangeExtension(albumB, ".open.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            switching = window.TestOpenAlbumAsync(albumB);
            // Right after the call, the window must report the switch as busy; otherwise the lock
            // did not hold it.
            if (!window.TestAlbumBusy)
            {
                throw new InvalidOperationException(
                    "Destination preparation was not pending.");
            }
            sawSwitchInsideModal = false;
            modalError = null;
            // Only "jpg" gives a .jpg target; any other action uses .png.
            output = Path.Combine(folder, "A-export." + (action == "jpg" ? "jpg" : "png"));

            // Each hook replaces how the library view shows a dialog: Install arranges acceptance
            // on Loaded and then shows it modally. The export hook types the output path and
            // clicks accept.
            library.PresentExportDialog = (dialog, owner) =>
                Install(
                    dialog,
                    () => dialog.ShowDialog(owner),
                    () =>
                    {
                        var name = (TextBox)dialog.FindName("FileNameBox");
                        name.Text = output;
                        ((Button)dialog.FindName("AcceptButton")).RaiseEvent(
                            new RoutedEventArgs(Button.ClickEvent));
                    });
            library.PresentConfirmation = dialog =>
            {
                Install(
                    dialog,
                    dialog.ShowDialog,
                    () => ((Button)dialog.FindName("OkButton")).RaiseEvent(
                        new RoutedEventArgs(Button.ClickEvent)));
                // Confirmed is read after the modal loop returns, so it reflects the OK click made
                // while B was already active.
                return dialog.Confirmed;
            };
            library.PresentPrompt = dialog =>
                Install(
                    dialog,
                    dialog.ShowDialog,
                    () =>
                    {
                        ((TextBox)dialog.FindName("InputText")).Text = "A action";
                        ((Button)dialog.FindName("OkButton")).RaiseEvent(
                            new RoutedEventArgs(Button.ClickEvent));
                    });

            // Each action runs a library command on A's capture that opens one of the hooked
            // dialogs; an unknown action throws and ends up in the report.
            switch (action)
            {
                case "png":
                case "jpg":
                    library.SaveAs(capture);
                    break;
                case "delete":
                    library.Delete(capture);
                    break;
                case "note":
                    library.EditNote(capture);
                    break;
                case "new-collection":
                    library.NewCollection(capture);
                    break;
                case "rename-collection":
                case "delete-collection":
                    var key = action == "rename-collection"
                        ? "Str_Lib_RenameCollection" : "Str_Lib_DeleteCollection";
                    // Items are matched by localized header under the EnUS locale, and Single
                    // requires exactly one match.
                    var item = menu.Items.OfType<MenuItem>()
                        .Single(m => Equals(m.Header, LocaleManager.Loc(key)));
                    item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    break;
                default:
                    throw new ArgumentException("Unsupported modal action.");
            }

            // Checks run in order: a modal failure, then the switch timing, then that no export
            // was written, then that B's capture and collection are unchanged.
            if (modalError is not null)
            {
                throw modalError;
            }
            if (!sawSwitchInsideModal)
            {
                throw new InvalidOperationException(
                    "B did not activate while A's real dialog remained visible.");
            }
            if (File.Exists(output))
            {
                throw new InvalidOperationException(
                    "A's modal export published B's capture.");
            }
            var visible = CaptureLibrary.Items();
            if (visible.Count != 1
                || visible[0].Window != "B capture"
                || visible[0].Note != "B note"
                || visible[0].CollectionId is not null
                || CaptureLibrary.Collections().Count != 1
                || CaptureLibrary.Collections()[0].Name != "B collection")
            {
                throw new InvalidOperationException(
                    "A's modal action changed B's capture or collection metadata.");
            }
            report.Add($"{action}: real modal opened on A, pending preparation released, B activated inside nested dispatcher, confirmed stale action canceled PASS");
            exit = 0;
        }
        catch (Exception ex)
        {
            report.Add(ex.ToString());
        }
        finally
        {
            // Releasing the lock here covers runs that fail before any dialog loads. The switch is
            // then given up to 5 seconds, with its failure or timeout ignored, before the window
            // and library close.
            preparation?.Dispose();
            if (switching is not null)
            {
                try { await switching.WaitAsync(TimeSpan.FromSeconds(5)); }
                catch { }
            }
            App.Instance.EditorWindow?.Close();
            CaptureLibrary.Close();
            File.WriteAllLines(
                Path.Combine(folder, "album-modal-identity-report.txt"), report);
            App.Instance.Shutdown(exit);
        }
    }

    /// <summary>
    /// Starts a 12-second timer that records a TimeoutException and closes the dialog, hooks
    /// Loaded, then calls show, which blocks in the modal loop. It returns show's result and stops
    /// the timer on every path.
    /// </summary>
    private static bool? Install<TDialog>(
        TDialog dialog, Func<bool?> show, Action accept) where TDialog : Window
    {
        var timeout = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(12)
        };
        timeout.Tick += (_, _) =>
        {
            modalError = new TimeoutException("Modal schedule timed out.");
            dialog.Close();
        };
        // This handler runs inside the dialog's nested loop, and its await resumes there too, so
        // the check below sees whether B activated while A's dialog was still showing.
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                preparation!.Dispose();
                preparation = null;
                await switching!.WaitAsync(TimeSpan.FromSeconds(8));
                sawSwitchInsideModal = dialog.IsVisible
                    && CaptureLibrary.FilePath == albumB;

                var settings = (System.Windows.Controls.Primitives.Popup)window!.FindName("LibrarySettingsPopup");
                settings.IsOpen = false;
                if (dialog is ZalvoDor.Controls.FileDialog file)
                {
                    var button = (Button)file.FindName("AcceptButton");
                    // Polls up to 200 times at 10 ms, about 2 seconds, for the file dialog's
                    // accept button to enable.
                    for (var i = 0; i < 200 && !button.IsEnabled; i++)
                    {
                        await Task.Delay(10);
                    }
                    if (!button.IsEnabled)
                    {
                        throw new InvalidOperationException(
                            "The real file dialog did not become ready.");
                    }
                }
                // Acceptance happens after B is active, so the dialog's action runs against a
                // changed album, and RunAsync's checks confirm that it had no effect on B.
                accept();
            }
            catch (Exception ex)
            {
                // Storing the error and closing the dialog lets show return, so RunAsync can
                // rethrow it.
                modalError = ex;
                dialog.Close();
            }
        };
        timeout.Start();
        try { return show(); }
        finally { timeout.Stop(); }
    }
}
