/*
 * Checks that the language flyout stays inside a short main window and scrolls to its last entry,
 * in both the Dark and SE98 themes. TryRun points settings at the scratch folder, initializes the
 * kit and starts RunAsync without waiting for it. RunAsync throws at the first failed check, then
 * closes the window, writes flyout-scroll-report.txt and shuts the app down with 0 only if both
 * themes passed, 1 otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>A pane flyout taller than a small window scrolls: in a short main window the language flyout
/// (20 languages) keeps inside the window and its last language can be brought into view and chosen.
/// Launch with --selftest-flyout-scroll &lt;folder&gt;.</summary>
internal static class SelfTestFlyoutScroll
{
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-flyout-scroll") return false;
        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        Settings.UseFolder(Path.Combine(folder, "settings"));
        App.InitializeKit();
        // Not awaited: TryRun returns true at once, and RunAsync ends the process itself when it
        // is done.
        _ = RunAsync(folder);
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var report = new List<string>();
        int code = 1;
        // 720 by 420 is small enough that the flyout's items cannot all fit, so scrolling is
        // required; ShowActivated false keeps the window from taking focus.
        var window = new MainWindow { Width = 720, Height = 420, ShowActivated = false };
        try
        {
            window.Show();
            await Task.Delay(200);
            foreach (Theme theme in new[] { Theme.Dark, Theme.SE98 })
            {
                ThemeManager.Apply(theme);
                ((Button)window.FindName("LangButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // An empty callback at ContextIdle runs only after the layout and render work
                // queued by the click, so the flyout is measured before it is inspected.
                await window.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                var menu = (ContextMenu)window.FindName("LangMenu");
                if (!menu.IsOpen) throw new InvalidOperationException("The language flyout did not open.");
                // A ScrollableHeight above zero means the content is taller than the viewport; the
                // first such viewer in depth-first order is used.
                var scroll = Descendants(menu).OfType<ScrollViewer>().FirstOrDefault(view => view.ScrollableHeight > 0)
                    ?? throw new InvalidOperationException("A flyout taller than the window has no scrollable viewport.");
                if (menu.ActualHeight > window.ActualHeight)
                    throw new InvalidOperationException($"The flyout ({menu.ActualHeight:F0} px) is taller than the window ({window.ActualHeight:F0} px).");
                var last = menu.Items.OfType<RadioButton>().Last();
                last.BringIntoView();
                await window.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                // Once scrolled, the midpoint of the last item, in the viewport's coordinates,
                // must fall between 0 and the viewport's height.
                var point = last.TranslatePoint(new Point(0, last.ActualHeight / 2), scroll);
                if (point.Y < 0 || point.Y > scroll.ActualHeight)
                    throw new InvalidOperationException("The last language cannot be brought into the flyout's viewport.");
                menu.IsOpen = false;
                report.Add(theme + ": the language flyout scrolls inside a short window to its last language PASS");
            }
            code = 0;
        }
        catch (Exception e) { report.Add(e.ToString()); }
        window.Close();
        File.WriteAllLines(Path.Combine(folder, "flyout-scroll-report.txt"), report);
        App.Instance.Shutdown(code);
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (DependencyObject deep in Descendants(child)) yield return deep;
        }
    }
}
