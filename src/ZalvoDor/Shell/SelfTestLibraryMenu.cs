/*
 * Runs a headless self-test of the shell's Library settings button and writes a text report plus
 * screenshots into a caller-supplied folder. `TryRun` claims the process only for the exact
 * `--selftest-library-menu <folder>` arguments, then `RunAsync` points settings, native cache,
 * library and screenshot storage at subfolders before building an off-screen `MainWindow`. It
 * checks the rail context menu, invokes the Library button through UI Automation, inspects the
 * album dialog that opens, and captures the About overlay. `Idle` is awaited between steps so each
 * check sees the result of a settled layout. Dispatcher exceptions collected along the way,
 * together with the individual checks, decide the exit code passed to `Shutdown`.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Controls;
using ZalvoDor.Services;
using BaseWindow = System.Windows.Window;
using BaseMenuItem = System.Windows.Controls.MenuItem;

namespace ZalvoDor.Shell;

/// <summary>
/// Opens the real Library destination in the installed shell's real Library settings view.
/// </summary>
internal static class SelfTestLibraryMenu
{
    public static bool TryRun(string[] args)
    {
        // Anything other than exactly two arguments with this flag leaves normal startup to the
        // caller.
        if (args == null || args.Length != 2 || args[0] != "--selftest-library-menu") return false;
        // The task is not awaited so startup can continue; returning true tells the caller that
        // the test now owns the application's lifetime and its shutdown.
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var report = new List<string>();
        int code = 1;
        MainWindow? shell = null;
        var errors = new List<string>();
        // Unhandled UI-thread exceptions are recorded and marked handled, so the run keeps going
        // and later reports them as `unhandled=` lines and fails the exit code.
        Application.Current.DispatcherUnhandledException += (_, e) => { errors.Add(e.Exception.ToString()); e.Handled = true; };
        try
        {
            // Every store is redirected under the test folder before `InitializeKit` and
            // `OpenAuto`, so the run reads and writes only there.
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"), null);
            App.InitializeKit();
            ThemeManager.Initialize();
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
            // The window is placed at -20000,-20000 and never activated, so it lays out and
            // renders without appearing on screen or taking focus.
            shell = new MainWindow { ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, Width = 1280, Height = 820 };
            shell.Show();
            await Idle();

            // The test's presenter shows the album dialog without activation at zero opacity and
            // returns at once, so the awaits after the click can continue.
            shell.PresentAlbums = dialog => { dialog.ShowActivated = false; dialog.Opacity = 0; dialog.Show(); return null; };

            // This element is tracked by the window that hosts it: it should move into the album
            // dialog after the click and back into the shell once the dialog closes.
            var controls = (FrameworkElement)shell.FindName("LibrarySettingsScroll")!;
            var rail = (FrameworkElement)shell.FindName("RailStack")!;
            var menu = rail.ContextMenu!;
            menu.Opacity = 0;
            menu.IsOpen = true;
            await Idle();
            report.Add("menu_rows=" + string.Join(" | ", menu.Items.OfType<BaseMenuItem>().Select(item => item.Header)));
            // The check passes only when no menu header equals the localized Library label.
            bool menuWithoutLibrary = !menu.Items.OfType<BaseMenuItem>().Any(item => (string)item.Header == LocaleManager.Loc("Str_Btn_Library"));
            report.Add($"sidebar_menu_without_library={menuWithoutLibrary}");
            menu.IsOpen = false;
            await Idle();

            var library = (Button)shell.FindName("LibrarySettingsButton")!;
            string reportPath = Path.Combine(folder, "library-menu-report.txt");
            string[] prefix = report.ToArray();
            // The report gathered so far, plus a STARTED marker, is written before the click, so a
            // file exists even if the invoke never returns.
            var nowReport = new string[prefix.Length + 1];
            Array.Copy(prefix, nowReport, prefix.Length);
            nowReport[^1] = "clicking_library=STARTED";
            File.WriteAllLines(reportPath, nowReport);
            var timing = Stopwatch.StartNew();
            ((IInvokeProvider)new ButtonAutomationPeer(library).GetPattern(PatternInterface.Invoke)).Invoke();
            timing.Stop();
            report.Add($"library_click_ms={timing.ElapsedMilliseconds}");
            var waiting = Stopwatch.StartNew();
            var idle = Idle();
            // If the UI thread does not reach idle within 5000 ms the stall is recorded, but the
            // run continues with the remaining checks.
            if (await Task.WhenAny(idle, Task.Delay(5000)) != idle) report.Add("ui_thread_stalled_after_library_click=TRUE");
            report.Add($"idle_after_click_ms={waiting.ElapsedMilliseconds}");
            var albums = shell.TestAlbumsDialog;
            report.Add($"albums_window_open={albums?.IsVisible == true}");
            bool controlsBelongToAlbums = albums != null && Window.GetWindow(controls) == albums;
            report.Add($"album_controls_in_window={controlsBelongToAlbums}");
            // A close button counts if either its automation name or its string tooltip equals the
            // localized Close text.
            bool close = albums != null && Descendants(albums)
                .OfType<Button>()
                .Any(button => AutomationProperties.GetName(button) == LocaleManager.Loc("Str_Sys_Close")
                    || object.Equals(button.ToolTip, LocaleManager.Loc("Str_Sys_Close")));
            report.Add($"close_button={close}");
            // A button counts as unnamed when it has no automation name, no string tooltip, and no
            // text content longer than one character. For example, content "X" is unnamed, while
            // "Save" is not. Null content is listed as "?".
            var unnamed = albums == null ? Array.Empty<string>() : Descendants(albums)
                .OfType<Button>()
                .Where(button => string.IsNullOrEmpty(AutomationProperties.GetName(button))
                    && button.ToolTip is not string && !(button.Content is string glyph && glyph.Length > 1))
                .Select(button => button.Content?.ToString() ?? "?")
                .ToArray();
            report.Add($"unnamed_buttons={unnamed.Length}");
            // Each unnamed button becomes an error, which alone makes the exit code 1.
            if (unnamed.Length > 0) errors.Add("Unnamed buttons in the album manager: " + string.Join(", ", unnamed));
            report.Add("title=" + albums?.Title);
            if (albums?.Content is FrameworkElement albumsFace)
            {
                await Task.Delay(500);
                // Sizes are rounded up so fractional layout sizes are not clipped. For example,
                // 640.4 becomes 641 pixels.
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(albumsFace.ActualWidth), (int)Math.Ceiling(albumsFace.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(albumsFace);
                ImageOutput.SavePng(bitmap, Path.Combine(folder, "albums-window.png"));
            }
            albums?.Close();
            await Idle();

            // The private overlay method is reached through reflection; if it cannot be found, the
            // null-forgiving dereference throws and the catch block reports the exception.
            typeof(MainWindow).GetMethod("ShowAboutOverlay", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(shell, null);
            await Task.Delay(600);
            var overlay = (FrameworkElement)shell.FindName("AboutOverlay")!;
            if (overlay.IsVisible)
            {
                var bitmap = new RenderTargetBitmap((int)overlay.ActualWidth, (int)overlay.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(overlay);
                ImageOutput.SavePng(bitmap, Path.Combine(folder, "about.png"));
            }
            report.Add($"about_rendered={overlay.IsVisible}");
            bool backHome = Window.GetWindow(controls) == shell;
            report.Add($"controls_back_home_after_close={backHome}");
            foreach (string error in errors) report.Add("unhandled=" + error);
            // Exit code 0 requires no errors, no Library entry in the menu, controls hosted in the
            // dialog and later back in the shell, a close button, and no `TestAlbumsDialog` after
            // closing. The `&` operators bind tighter than `&&`.
            code = errors.Count == 0 & menuWithoutLibrary & controlsBelongToAlbums & close & backHome && shell.TestAlbumsDialog == null ? 0 : 1;
        }
        catch (Exception e)
        {
            report.Add(e.ToString());
            foreach (string error in errors) report.Add("unhandled=" + error);
        }
        finally { try { shell?.Close(); } catch { } }
        // This write replaces the partial report written before the click, whether the run passed,
        // failed or threw.
        File.WriteAllLines(Path.Combine(folder, "library-menu-report.txt"), report);
        Application.Current.Shutdown(code);
    }

    /// <summary>
    /// Walks the visual tree depth-first, yielding each child before its own descendants.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (DependencyObject deep in Descendants(child)) yield return deep;
        }
    }

    /// <summary>
    /// Completes only after the dispatcher has processed all work queued above ApplicationIdle
    /// priority, such as layout and rendering.
    /// </summary>
    private static Task Idle() => Application.Current.Dispatcher
        .InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task;
}
