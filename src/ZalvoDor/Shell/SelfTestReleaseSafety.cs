/*
 * Runs a scripted release safety test when the process gets "--selftest-release-safety" and a
 * folder, after offering the arguments to five other self-test runners. The test redirects the
 * settings, native cache, library and screenshot folders into a fresh folder and opens a synthetic
 * album. It then drives the live App, editor window, library view and tray host through exit and
 * unsaved-document prompts, retention settings, SQLite trigger failures, shortcut suspension and
 * pending-capture retry. Confirmation dialogs are answered by a dispatcher timer that polls for a
 * visible ConfirmDialog while the triggering call runs. Any failed expectation throws, and a
 * report file plus the process exit code record the outcome.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Capture;
using ZalvoDor.Controls;
using ZalvoDor.Editor;
using ZalvoDor.Services;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace ZalvoDor.Shell;

/// <summary>
/// Keeps no state of its own; the steps share state only through App.Instance, CaptureLibrary and
/// the settings classes they redirect.
/// </summary>
internal static class SelfTestReleaseSafety
{
    /// <summary>
    /// The first runner that claims the arguments wins, so the order of these calls decides which
    /// self-test runs; false means normal startup should continue.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (SelfTestFooterLayout.TryRun(args)) return true;
        if (SelfTestAlbumSurfaces.TryRun(args)) return true;
        if (SelfTestAlbumLayout.TryRun(args)) return true;
        if (SelfTestViewCards.TryRun(args)) return true;
        if (SelfTestWindowLifetime.TryRun(args)) return true;
        if (args.Length < 2 || args[0] != "--selftest-release-safety") return false;
        // The task is discarded because RunAsync records its own errors and shuts the application
        // down in its finally block, so the caller only needs to know the arguments were claimed.
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    /// <summary>
    /// Used to deliver WM_HOTKEY straight to the tray window; SendMessage is synchronous, so the
    /// handler has run before the following check reads the counter.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    private static async Task RunAsync(string folder)
    {
        // Starts as a failure code and becomes 0 only after the last check, so any exception
        // leaves the process exiting with 1.
        int code = 1;
        List<string> report = [];
        try
        {
            // A fresh folder keeps library, settings and screenshot files from earlier runs out of
            // the checks below.
            if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new release safety test folder.");
            Directory.CreateDirectory(folder);
            // These redirections run before InitializeKit and OpenAuto, so the kit and the album
            // open under the test folder.
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.UseFolder(Path.Combine(folder, "Screenshots"));
            FolderCaptures.Enabled = false;
            App.InitializeKit();
            App.CloseToTray = true;
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Synthetic album did not open.");
            // A 4 x 4 Bgra32 bitmap needs a stride of 4 px x 4 bytes = 16 and 16 px x 4 bytes = 64
            // bytes; every byte is 255, giving opaque white.
            BitmapSource image = BitmapSource.Create(4, 4, 96, 96, PixelFormats.Bgra32, null,
                Enumerable.Repeat((byte)255, 64).ToArray(), 16);
            // Freezing makes the bitmap read-only so the same instance can back several documents
            // and library captures.
            image.Freeze();
            await ExitRechecksChangesAsync(image, report);

            EditorDocument original = new(image);
            App.Instance.SetDocument(original);
            App.Instance.ShowEditor();
            await Task.Delay(150);
            // Cropping to 2 x 2 makes the document dirty, which forces the exit prompts below; the
            // save check later expects a width of 2.
            original.Crop(new Int32Rect(0, 0, 2, 2));
            Task<bool>? exitAttempt = null;
            // CanExitAsync is started inside the action so the dialog appears while the timer is
            // polling; because of short-circuiting, the task is awaited only if a prompt was
            // actually answered with Cancel.
            Check(RespondToConfirmation(false, () => exitAttempt = App.Instance.CanExitAsync(), false,
                Path.Combine(folder, "unsaved-exit.png")) && await exitAttempt! is false
                && App.Instance.Document == original && original.Dirty,
                "Canceling exit preserves the open editor and unsaved crop.");
            report.Add("exit_cancel_preserves_unsaved_crop=True");
            // With alternative set, the helper clicks the last extra button in the row, which this
            // check treats as the discard choice.
            Check(RespondToConfirmation(false, () => exitAttempt = App.Instance.CanExitAsync(), true, null)
                && await exitAttempt! && App.Instance.Document == original,
                "Discard permits exit without replacing the document.");
            string exitSave = Path.Combine(folder, "exit-save.png");
            // The file must exist and the document must point at it so the Save choice has a path
            // to write to.
            ImageOutput.Save(image, exitSave, 95, true);
            original.FilePath = exitSave;
            // Reloading the file and reading width 2 shows that the cropped pixels, not the
            // original 4 x 4 image, were written.
            Check(RespondToConfirmation(true, () => exitAttempt = App.Instance.CanExitAsync())
                && await exitAttempt! && !original.Dirty
                && ImageOutput.Load(exitSave).PixelWidth == 2,
                "Save before exit writes the cropped image and clears dirty state.");
            report.Add("exit_save_and_discard_choices=True");

            // The save above cleared the dirty flag, so a new annotation is added to make the
            // document dirty again.
            original.Add(new ShapeAnnotation(ShapeKind.Rectangle,
                new Point(0, 0), new Point(1, 1), System.Windows.Media.Colors.Red, 1, false));
            Check(RespondToConfirmation(false, () => App.Instance.SetDocument(new EditorDocument(image)))
                && App.Instance.Document == original && original.Dirty,
                "Cancel preserves the unsaved document and its edits.");
            report.Add("unsaved_cancel_preserves_document=True");
            EditorDocument replacement = new(image);
            Check(RespondToConfirmation(true, () => App.Instance.SetDocument(replacement))
                && App.Instance.Document == replacement,
                "Discard opens the selected document.");
            report.Add("unsaved_discard_opens_document=True");

            // Crop and then MarkSaved leave undo history without dirty state; the following check
            // expects no prompt, so the helper must report false.
            replacement.Crop(new Int32Rect(0, 0, 2, 2));
            replacement.MarkSaved();
            EditorDocument savedReplacement = new(image);
            Check(!RespondToConfirmation(false,
                () => App.Instance.SetDocument(savedReplacement))
                && App.Instance.Document == savedReplacement,
                "A saved document with undo history opens another image without a discard prompt.");
            report.Add("saved_undo_history_does_not_prompt=True");

            // 120 captures, one second apart, exceed the 100 limit chosen later, so saving that
            // limit must delete exactly 20.
            for (int i = 0; i < 120; i++)
                CaptureLibrary.AddNow(image, DateTime.Now.AddSeconds(i), "region",
                    "Retention " + i);
            MainWindow window = App.Instance.EditorWindow!;
            Button gear = (Button)window.FindName("LibrarySettingsButton");
            gear.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            ComboBox keep = (ComboBox)window.FindName("LibraryKeepCombo");
            // Index 1 is the choice the later save check expects to become "count:100"; merely
            // selecting it must persist nothing.
            keep.SelectedIndex = 1;
            await Task.Delay(300);
            Check(CaptureLibrary.Keep == "all" && CaptureLibrary.Count == 120,
                "Browsing retention choices must not change the saved policy or delete captures.");
            report.Add("retention_browse_preserves_captures=True");
            ((Popup)window.FindName("LibrarySettingsPopup")).IsOpen = false;
            // Reopening the card should reset the combo to the saved choice at index 0.
            gear.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(keep.SelectedIndex == 0,
                "Closing the settings card cancels an unapplied retention choice.");
            keep.SelectedIndex = 1;
            ((Button)window.FindName("LibraryKeepSaveBtn")).RaiseEvent(
                new RoutedEventArgs(ButtonBase.ClickEvent));
            await Task.Delay(300);
            Check(CaptureLibrary.Keep == "count:100" && CaptureLibrary.Count == 100,
                "Saving the selected retention choice applies that exact limit.");
            report.Add("retention_save_applies_selected_limit=True");
            // The popup's child is rendered because Render needs an element with a completed,
            // visible layout.
            Render((FrameworkElement)((Popup)window.FindName("LibrarySettingsPopup")).Child,
                Path.Combine(folder, "retention-settings.png"));
            ((Popup)window.FindName("LibrarySettingsPopup")).IsOpen = false;

            string moveTarget = "Move target";
            long target = CaptureLibrary.CreateCollection(moveTarget, null);
            // The first item has no collection yet, which the failure check relies on when it
            // expects CollectionId to stay null.
            CaptureItem captured = CaptureLibrary.Items().First();
            // A trigger added through a second SQLCipher connection proves the album action
            // reports database write failures instead of continuing as if they worked.
            byte[] protectedKey = File.ReadAllBytes(Path.Combine(folder, "library", "Library.key"));
            // The stored key is decrypted with the CurrentUser scope and the entropy bytes shown;
            // a mismatch throws, ending the run with the error in the report.
            byte[] key = ProtectedData.Unprotect(protectedKey,
                System.Text.Encoding.UTF8.GetBytes("ZalvoDor.Library.v1"),
                DataProtectionScope.CurrentUser);
            // Pooling is off so disposing the connection really closes the database file; the key
            // bytes are passed as UTF-8 text as the password.
            SqliteConnectionStringBuilder connection = new()
            {
                DataSource = CaptureLibrary.FilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Password = System.Text.Encoding.UTF8.GetString(key),
                Pooling = false
            };
            // This connection stays open for the rest of the run, because the later insert trigger
            // reuses the same command.
            using (SqliteConnection fault = new(connection.ToString()))
            {
                fault.Open();
                using SqliteCommand command = fault.CreateCommand();
                // Any update of the captures table now aborts with this message, which the check
                // below searches for in the status text.
                command.CommandText = """
                    CREATE TRIGGER fail_move BEFORE UPDATE ON captures
                    BEGIN SELECT RAISE(ABORT, 'Synthetic move failure'); END;
                    """;
                command.ExecuteNonQuery();
                LibraryView view = window.TestLibrary;
                string? error = null;
                // Only the most recent status message is kept, which is the one the failed move
                // produces.
                view.StatusMessage += message => error = message;
                view.ShowItemMenu(captured,
                    (FrameworkElement)window.FindName("LibrarySettingsButton"),
                    null, "");
                await Task.Delay(50);
                // The context menu lives in its own presentation source, so every source's visual
                // tree is searched; Single throws if none or more than one menu is open.
                ContextMenu menu = PresentationSource.CurrentSources.Cast<PresentationSource>()
                    .Where(source => source.RootVisual is not null)
                    .SelectMany(source => Visuals(source.RootVisual!))
                    .OfType<ContextMenu>().Single(candidate => candidate.IsOpen);
                MenuItem moveTo = menu.Items.OfType<MenuItem>().Single(item =>
                    Equals(item.Header, LocaleManager.Loc("Str_Lib_MoveTo")));
                MenuItem targetItem = moveTo.Items.OfType<MenuItem>().Single(item =>
                    Equals(item.Header, moveTarget));
                targetItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Check(error?.Contains("Synthetic move failure") == true
                    && CaptureLibrary.Items().Single(item => item.Id == captured.Id).CollectionId == null,
                    "A failed album action reports the error and preserves the capture.");
                command.CommandText = "DROP TRIGGER fail_move;";
                command.ExecuteNonQuery();
                // Clicking the same menu item again after the trigger is dropped shows the action
                // can be retried without reopening the menu.
                targetItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Check(CaptureLibrary.Items().Single(item => item.Id == captured.Id).CollectionId
                    == target, "The same album action succeeds after the database failure is removed.");
                menu.IsOpen = false;
                report.Add("album_action_failure_is_contained_and_retry_succeeds=True");

                // Every shortcut is blanked and only LastMode given a combination, so the
                // synthetic hotkey message below has a single candidate action.
                foreach (ShortcutAction action in Enum.GetValues<ShortcutAction>())
                    CaptureSettings.SetShortcutText(action, "");
                CaptureSettings.SetShortcutText(ShortcutAction.LastMode,
                    "Ctrl+Alt+Shift+F24");
                using TrayHost tray = new();
                tray.RegisterShortcuts();
                Check(!tray.IsFailed(ShortcutAction.LastMode),
                    "The synthetic shortcut could not be registered.");
                int shortcuts = 0;
                // Counts deliveries; the checks expect 1 after the first message, still 1 while
                // listening, then 2 after the window closes.
                tray.CaptureRequested += (_, _, _) => shortcuts++;
                SendMessage(tray.Handle, Native.Win32.WM_HOTKEY, 1, IntPtr.Zero);
                Check(shortcuts == 1, "The synthetic shortcut must reach the live tray host.");

                // Far off-screen coordinates and no taskbar entry let the window show and lay out
                // without appearing to the user.
                MainWindow openWindow = new(tray)
                {
                    Left = -30000, Top = -30000, ShowInTaskbar = false
                };
                openWindow.Show();
                Button? badge = openWindow.FindName("PortableBadge") as Button;
                Check(App.IsPortable() && badge is not null && badge.Visibility == Visibility.Visible,
                    "A portable copy must show the install badge.");
                Check(AutomationProperties.GetName(
                    (Button)openWindow.FindName("PortableBadge"))
                    .StartsWith(LocaleManager.Loc("Str_Portable"), StringComparison.Ordinal),
                    "The install badge's spoken name must start with its visible text.");
                report.Add("portable_badge=True");
                Button settingsButton = (Button)openWindow.FindName("CaptureSettingsButton");
                settingsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Grid rows = (Grid)openWindow.FindName("ShortcutRows");
                Button listener = rows.Children.OfType<Button>()
                    .Single(button => Equals(button.Tag, ShortcutAction.LastMode));
                // Clicking the row's button starts listening for a new combination, which must
                // suspend the registered hotkey.
                listener.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                SendMessage(tray.Handle, Native.Win32.WM_HOTKEY, 1, IntPtr.Zero);
                Check(shortcuts == 1, "Listening must suspend the shortcut.");

                TaskCompletionSource closed = new();
                openWindow.Closed += (_, _) => closed.TrySetResult();
                openWindow.Opacity = 0;
                openWindow.Close();
                // WaitAsync throws a TimeoutException if Closed does not fire within 3 seconds,
                // failing the run.
                await closed.Task.WaitAsync(TimeSpan.FromSeconds(3));
                SendMessage(tray.Handle, Native.Win32.WM_HOTKEY, 1, IntPtr.Zero);
                Check(shortcuts == 2,
                    "Closing the listening window must restore global shortcuts.");
                report.Add("window_close_restores_shortcuts=True");

                CaptureLibrary.Keep = "all";
                // With inserts aborted, the Add below cannot be stored and the retry must fail
                // too, so exactly one capture stays pending.
                command.CommandText = """
                    CREATE TRIGGER fail_capture BEFORE INSERT ON captures
                    BEGIN SELECT RAISE(ABORT, 'Synthetic save failure'); END;
                    """;
                command.ExecuteNonQuery();
                CaptureLibrary.Add(image, DateTime.Now, "region", "Pending capture");
                await CaptureLibrary.RetryPendingAsync();
                view.Reload();
                Check(CaptureLibrary.PendingCount == 1
                    && view.FindName("PendingBar") is FrameworkElement { Visibility: Visibility.Visible },
                    "Failed captures must remain visible while the album is open.");
                report.Add("pending_captures_are_visible=True");

                // A null document with ShowEditor brings up the album; the Render-priority no-op
                // waits for a layout and render pass.
                App.Instance.SetDocument(null);
                App.Instance.ShowEditor();
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                // Polls for up to 100 x 20 ms, about 2 seconds, until both the album and its
                // pending bar are visible.
                for (int attempt = 0; attempt < 100 && (!view.IsVisible
                    || !((FrameworkElement)view.FindName("PendingBar")).IsVisible); attempt++)
                    await Task.Delay(20);
                window.UpdateLayout();
                Check(view.IsVisible
                    && ((FrameworkElement)view.FindName("PendingBar")).IsVisible,
                    "The pending-capture screenshot must show the notice in the visible album.");
                Render(window, Path.Combine(folder, "pending-captures.png"));
                // The notice is captured in Light and SE98 as well, and the original theme is
                // restored afterwards.
                Theme originalTheme = ThemeManager.Current;
                foreach (Theme theme in new[] { Theme.Light, Theme.SE98 })
                {
                    ThemeManager.Apply(theme);
                    await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                    Render(window, Path.Combine(folder, $"pending-captures-{theme}.png"));
                }
                ThemeManager.Apply(originalTheme);

                // Polls like RespondToConfirmation but is inlined because CanExitAsync has to be
                // awaited while the timer runs.
                DispatcherTimer exitTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
                bool exitPrompt = false;
                exitTimer.Tick += (_, _) =>
                {
                    ConfirmDialog? prompt = Application.Current.Windows.OfType<ConfirmDialog>()
                        .FirstOrDefault(candidate => candidate.IsVisible);
                    if (prompt is null) return;
                    exitPrompt = true;
                    exitTimer.Stop();
                    Render(prompt, Path.Combine(folder, "pending-exit.png"));
                    ((Button)prompt.FindName("CancelButton"))
                        .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                };
                exitTimer.Start();
                bool exitPermitted;
                // Stopping the timer in finally keeps it from clicking a dialog raised by a later
                // step.
                try { exitPermitted = await App.Instance.CanExitAsync(); }
                finally { exitTimer.Stop(); }
                Check(exitPrompt && !exitPermitted && CaptureLibrary.PendingCount == 1,
                    "Canceling exit must retain the pending capture and running application.");

                command.CommandText = "DROP TRIGGER fail_capture;";
                command.ExecuteNonQuery();
                ((Button)view.FindName("RetryPendingBtn"))
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Waits for up to about 2 seconds for the retry to drain the pending queue.
                for (int attempt = 0; attempt < 100 && CaptureLibrary.PendingCount > 0; attempt++)
                    await Task.Delay(20);
                view.Reload();
                Check(CaptureLibrary.PendingCount == 0
                    && CaptureLibrary.Items().Any(item => item.Window == "Pending capture")
                    && ((FrameworkElement)view.FindName("PendingBar")).Visibility == Visibility.Collapsed,
                    "Retry saves the pending capture and clears the notice.");
                Check(await App.Instance.CanExitAsync(),
                    "Exit may proceed once all captures are saved.");
                report.Add("pending_exit_cancel_and_retry_preserve_capture=True");
                code = 0;
            }
        }
        catch (Exception error)
        {
            // The full exception text, stack included, becomes the final report line, so a failing
            // run shows which check threw.
            report.Add(error.ToString());
        }
        finally
        {
            // The report is written only if the folder exists, since folder creation can itself
            // fail.
            if (Directory.Exists(folder))
                File.WriteAllLines(Path.Combine(folder, "release-safety-report.txt"), report);
            // Clearing the dirty flag, closing the library and then calling Shutdown hands the
            // exit code to the process.
            App.Instance.Document?.MarkSaved();
            CaptureLibrary.Close();
            Application.Current.Shutdown(code);
        }
    }

    /// <summary>
    /// Holds the album's private pending-writer lock on a pool thread so CanExitAsync must wait,
    /// changes the editor during that wait by editing, replacing the document or typing uncommitted
    /// text, then releases the lock and expects exit refused with a dirty document. It then checks
    /// that TryCompleteRelaunch refuses an exit approval captured before a later edit or before
    /// uncommitted text, without running the relaunch callback.
    /// </summary>
    private static async Task ExitRechecksChangesAsync(BitmapSource image, List<string> report)
    {
        // Reflection reads the private static lock object; if the field is missing, the
        // null-forgiving access throws and the run fails.
        object writer = typeof(CaptureLibrary).GetField(
            "PendingWriter", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        foreach (string change in new[] { "edit", "replacement", "text" })
        {
            EditorDocument document = new(image);
            // The previous document is marked saved first so SetDocument switches without raising
            // a prompt that nothing would answer.
            App.Instance.Document?.MarkSaved();
            App.Instance.SetDocument(document);
            App.Instance.ShowEditor();
            using ManualResetEventSlim release = new();
            // Asynchronous continuations keep the awaiting code from running inline on the pool
            // thread while it still holds the lock.
            TaskCompletionSource entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Task blocker = Task.Run(() =>
            {
                lock (writer)
                {
                    entered.SetResult();
                    // The 10-second limit makes the pool thread give up instead of holding the
                    // lock forever if the test stalls.
                    if (!release.Wait(TimeSpan.FromSeconds(10)))
                        throw new TimeoutException("Exit test did not release album writer.");
                }
            });
            // The finally also sets release, so a failed check does not leave the pool thread
            // holding the lock for its full timeout.
            try
            {
                await entered.Task;
                Task<bool> exit = App.Instance.CanExitAsync();
                // An incomplete task proves CanExitAsync is blocked on the held writer rather than
                // deciding immediately.
                Check(!exit.IsCompleted, "Exit must wait for the held album writer.");
                if (change == "replacement")
                    App.Instance.SetDocument(new EditorDocument(image));
                if (change == "text")
                {
                    EditorCanvas canvas = (EditorCanvas)App.Instance.EditorWindow!.FindName("Editor");
                    canvas.SetTool(ToolKind.Text);
                    // PlaceMark opens a text box; the text typed into it remains uncommitted,
                    // which exit must still treat as unsaved.
                    Check(canvas.PlaceMark(), "The pending text fixture did not start editing.");
                    canvas.Children.OfType<TextBox>().Single().Text = "Keep this text";
                }
                else
                    App.Instance.Document!.Add(new ShapeAnnotation(ShapeKind.Rectangle,
                        new Point(0, 0), new Point(2, 2), Colors.Red, 1, false));
                release.Set();
                await blocker;
                // Exit gets 5 seconds after the lock is released; a timeout throws and fails the
                // run.
                bool permitted = await exit.WaitAsync(TimeSpan.FromSeconds(5));
                report.Add($"exit after {change}: permitted={permitted}, dirty={App.Instance.Document!.Dirty}");
                Check(!permitted && App.Instance.Document!.Dirty,
                    "Exit discarded changes made while the album writer was draining.");
            }
            finally { release.Set(); }
        }
        App.Instance.Document!.MarkSaved();
        // With no changes, exit must still be allowed, so the refusals above come from the changes
        // and not from the lock.
        Check(await App.Instance.CanExitAsync(), "An unchanged saved document should still permit exit.");
        report.Add("exit rechecks document identity and revision after asynchronous work PASS");

        // The approval is taken while the document is clean; the edit right after makes it stale.
        App.ExitApproval approval = App.Instance.CaptureExitApproval();
        App.Instance.Document!.Add(new ShapeAnnotation(ShapeKind.Rectangle,
            new Point(0, 0), new Point(3, 3), Colors.Blue, 1, false));
        bool relaunched = false;
        // The callback sets a flag, so the check confirms the relaunch was refused before the
        // callback could run.
        Check(!await Task.Run(() => App.Instance.TryCompleteRelaunch(approval, () =>
        {
            relaunched = true; return true;
        })) && !relaunched && App.Instance.Document.Dirty,
            "An install relaunch used an exit approval from before a later edit.");
        App.Instance.Document.MarkSaved();
        approval = App.Instance.CaptureExitApproval();
        // A new approval taken after MarkSaved matches the document, so this relaunch must
        // succeed.
        Check(await Task.Run(() => App.Instance.TryCompleteRelaunch(approval, () => true)),
            "An unchanged document must allow the approved install relaunch.");

        // The still-current approval must now be refused because an uncommitted text buffer
        // exists.
        EditorCanvas editorCanvas = (EditorCanvas)App.Instance.EditorWindow!.FindName("Editor");
        editorCanvas.SetTool(ToolKind.Text);
        editorCanvas.PlaceMark();
        editorCanvas.Children.OfType<TextBox>().Single().Text = "Keep install-time text";
        relaunched = false;
        Check(!await Task.Run(() => App.Instance.TryCompleteRelaunch(approval, () =>
        {
            relaunched = true; return true;
        })) && !relaunched && App.Instance.Document.Dirty,
            "Install relaunch discarded an uncommitted text buffer.");
        // The document is left saved so the next steps in RunAsync start from a clean state.
        App.Instance.Document.MarkSaved();
        report.Add("install completion rechecks exit approval before relaunch PASS");
    }

    /// <summary>
    /// Starts a 30 ms dispatcher timer, runs the action, and answers the first visible
    /// ConfirmDialog with OK, Cancel or the last extra button. A modal dialog keeps the dispatcher
    /// pumping, so the timer ticks while the action is blocked. A dialog shown after the action
    /// returns is missed, and the return value says whether any dialog was answered.
    /// </summary>
    private static bool RespondToConfirmation(bool accept, Action action,
        bool alternative = false, string? renderPath = null)
    {
        bool seen = false;
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(30) };
        timer.Tick += (_, _) =>
        {
            ConfirmDialog? prompt = Application.Current.Windows.OfType<ConfirmDialog>()
                .FirstOrDefault(window => window.IsVisible);
            if (prompt is null) return;
            seen = true;
            timer.Stop();
            if (renderPath is not null) Render(prompt, renderPath);
            Panel row = (Panel)prompt.FindName("ButtonRow");
            // The alternative choice is the last button in the row that is neither OK nor Cancel;
            // Last throws if the dialog has no such button.
            Button response = alternative
                ? row.Children.OfType<Button>().Last(button =>
                    button.Name is not ("OkButton" or "CancelButton"))
                : (Button)prompt.FindName(accept ? "OkButton" : "CancelButton");
            response.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        };
        timer.Start();
        // Stopping the timer in finally keeps a missed tick from answering a dialog raised by a
        // later step.
        try { action(); } finally { timer.Stop(); }
        return seen;
    }

    /// <summary>
    /// Throws so RunAsync stops at the first failed expectation and records the message in its
    /// report.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Yields the tree lazily in depth-first pre-order, the root first; recursion depth equals the
    /// tree depth.
    /// </summary>
    private static IEnumerable<DependencyObject> Visuals(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (DependencyObject child in Visuals(VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }

    /// <summary>
    /// A window is replaced by its content, and the element is drawn through a VisualBrush into a
    /// DrawingVisual so it lands at the origin whatever its offset. At 96 DPI one pixel equals one
    /// device-independent unit, and sizes round up, so a width of 300.4 becomes 301 pixels.
    /// </summary>
    private static void Render(FrameworkElement element, string path)
    {
        if (element is Window window) element = (FrameworkElement)window.Content;
        element.UpdateLayout();
        Check(element.IsVisible && element.ActualWidth > 0 && element.ActualHeight > 0,
            "Screenshots require a visible element with a completed layout.");
        Rect rect = new(0, 0, element.ActualWidth, element.ActualHeight);
        DrawingVisual drawing = new();
        using (DrawingContext context = drawing.RenderOpen())
            context.DrawRectangle(new VisualBrush(element), null, rect);
        RenderTargetBitmap bitmap = new(
            (int)Math.Ceiling(rect.Width), (int)Math.Ceiling(rect.Height),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        ImageOutput.SavePng(bitmap, path);
    }
}
