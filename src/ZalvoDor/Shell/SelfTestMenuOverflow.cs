/*
 * Checks that very long context menus and submenus can scroll to their final command in the Dark,
 * Light and SE98 themes. `TryRun` claims only the `--selftest-menu-overflow <folder>` arguments
 * and initializes settings and the kit before starting the unawaited `RunAsync`. For each theme,
 * `RunAsync` builds a 126-entry menu inside a small window, and `CheckLastAsync` proves that the
 * last entry can be scrolled into view. It does this for the top menu and then for the submenu.
 * Each submenu is saved as a PNG, and the report file and exit code are written once all themes
 * finish or one check throws.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ZalvoDor.Controls;
using ZalvoDor.Services;
using BaseApp = System.Windows.Application;
using BaseButton = System.Windows.Controls.Button;
using BaseMenu = System.Windows.Controls.ContextMenu;
using BaseMenuItem = System.Windows.Controls.MenuItem;
using BasePopup = System.Windows.Controls.Primitives.Popup;
using BaseWindow = System.Windows.Window;

namespace ZalvoDor.Shell;

internal static class SelfTestMenuOverflow
{
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-menu-overflow") return false;
        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        // Settings must point at the test folder before `InitializeKit` runs.
        Settings.UseFolder(Path.Combine(folder, "settings"));
        App.InitializeKit();
        _ = RunAsync(folder);
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var report = new List<string>();
        int code = 1;
        var target = new BaseButton { Content = "Collections", Width = 120, Height = 30 };
        var window = new BaseWindow { Width = 500, Height = 400, Content = target, ShowActivated = false };
        try
        {
            window.Show();
            foreach (Theme theme in new[] { Theme.Dark, Theme.Light, Theme.SE98 })
            {
                ThemeManager.Apply(theme);
                // MaxHeight 240 is far below the height of 126 rows, so the menu must overflow and
                // scroll.
                var menu = new BaseMenu { PlacementTarget = target, MaxHeight = 240 };
                // 125 plain entries plus the "Move to" item make 126, so the submenu parent is the
                // top menu's last command.
                for (int i = 0; i < 125; i++) menu.Items.Add(new BaseMenuItem { Header = "Collection " + i });
                var move = new BaseMenuItem { Header = "Move to" };
                for (int i = 0; i < 125; i++) move.Items.Add(new BaseMenuItem { Header = "Destination " + i });
                menu.Items.Add(move);
                menu.IsOpen = true;
                Anim.FadeIn(menu);
                await Task.Delay(150);
                await CheckLastAsync(menu, move);
                // Applying the template first makes `PART_Popup` findable before the submenu has
                // ever opened.
                move.ApplyTemplate();
                var popup = (BasePopup)move.Template.FindName("PART_Popup", move)!;
                var face = (FrameworkElement)popup.Child;
                // The same 240 cap is set on the submenu's root element so its 125 destinations
                // overflow as well.
                face.MaxHeight = 240;
                move.IsSubmenuOpen = true;
                await Task.Delay(150);
                // Index 124 is the last of the 125 destinations.
                await CheckLastAsync(face, (BaseMenuItem)move.Items[124]);
                Render(face, Path.Combine(folder, "submenu-" + theme + ".png"));
                move.IsSubmenuOpen = false;
                menu.IsOpen = false;
                report.Add(theme + ": 125-entry context menu and submenu scroll to their final command PASS");
            }
            // This is reached only when no theme threw; any exception leaves the code at 1.
            code = 0;
        }
        catch (Exception e) { report.Add(e.ToString()); }
        File.WriteAllLines(Path.Combine(folder, "menu-overflow-report.txt"), report);
        App.Instance.Shutdown(code);
    }

    /// <summary>
    /// Throws unless the menu has an overflowing ScrollViewer and, after scrolling, the vertical
    /// midpoint of `last` lies within that viewport.
    /// </summary>
    private static async Task CheckLastAsync(FrameworkElement root, BaseMenuItem last)
    {
        // The first viewer with ScrollableHeight above zero is taken; if none overflows, the test
        // fails outright.
        var scroll = Descendants(root).OfType<System.Windows.Controls.ScrollViewer>().FirstOrDefault(view => view.ScrollableHeight > 0)
            ?? throw new InvalidOperationException("An overflowing menu has no scrollable viewport.");
        last.Focus();
        // Waiting until ContextIdle lets focus handling and layout settle before scrolling.
        await root.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        scroll.ScrollToEnd();
        last.BringIntoView();
        await root.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        // The midpoint is mapped into viewport coordinates. With a 240-pixel viewport, y=225
        // passes, while y=-10 or y=260 throws.
        var point = last.TranslatePoint(new Point(0, last.ActualHeight / 2), scroll);
        if (point.Y < 0 || point.Y > scroll.ActualHeight)
            throw new InvalidOperationException("The final menu command cannot be brought into the viewport.");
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

    private static void Render(FrameworkElement face, string path)
    {
        // Sizes are truncated to whole pixels at 96 DPI.
        var bitmap = new RenderTargetBitmap((int)face.ActualWidth, (int)face.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(face);
        ImageOutput.Save(bitmap, path, 95, true);
    }
}
