/*
 * Checks that flyouts placed by FlyoutPlacement put their visible face 8 px inside the top corner
 * of a registered pane, at layout scales 1.0 and 1.5. It builds a non-activated 1000x700 window
 * holding a gray pane offset by 65,40 and a 40x30 button, then registers the pane. For each scale,
 * side and flyout kind (popup or context menu), it opens the flyout, measures the screen distance
 * from the face corner to the pane's inset corner, and fails above 2 px. Each case's error goes to
 * flyout-scale-report.txt, and the exit code is 0 only if all eight cases pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalvoDor.Controls;
using ZalvoDor.Services;
using Popup = System.Windows.Controls.Primitives.Popup;

namespace ZalvoDor.Shell;

internal static class SelfTestFlyoutScale
{
    internal static bool TryRun(string[] args)
    {
        // Requires exactly the flag and a folder argument.
        if (args.Length != 2 || args[0] != "--selftest-flyout-scale") return false;
        var folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        Settings.UseFolder(Path.Combine(folder, "settings"));
        App.InitializeKit();
        _ = RunAsync(folder);
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var report = new List<string>();
        // Stays 1 unless every case finishes without throwing.
        var code = 1;
        var pane = new Border
        {
            Background = Brushes.Gray,
            Margin = new Thickness(65, 40, 0, 0)
        };
        var button = new Button { Width = 40, Height = 30, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        var grid = new Grid();
        grid.Children.Add(pane); grid.Children.Add(button);
        var host = new Border { Child = grid };
        var window = new Window { Width = 1000, Height = 700, Content = host, ShowActivated = false };
        try
        {
            window.Show();
            FlyoutPlacement.UsePane(pane);
            foreach (var scale in new[] { 1.0, 1.5 })
            {
                // Scaling the host changes the screen positions of both pane and button;
                // UpdateLayout applies the transform before any flyout is placed.
                host.LayoutTransform = new ScaleTransform(scale, scale);
                window.UpdateLayout();
                foreach (var right in new[] { false, true })
                foreach (var menuMode in new[] { false, true })
                {
                    // A popup's surface can stop at the inner face, while
                    // empty shadow space may extend farther. Compare the
                    // inset edge directly instead of the popup's outer edge.
                    var face = new Border { Width = 160, Height = 80, Background = Brushes.White,
                                             Margin = new Thickness(5, 7, 9, 11) };
                    Popup? popup = null;
                    ContextMenu? menu = null;
                    FrameworkElement shownFace;
                    // In menu mode the template part MenuRoot is measured rather than the menu
                    // itself, whose bounds may include shadow space.
                    if (menuMode)
                    {
                        menu = new ContextMenu();
                        menu.Items.Add(new MenuItem { Header = "Capture" });
                        FlyoutPlacement.AttachInsidePane(menu, button, right);
                        menu.IsOpen = true;
                        Anim.FadeIn(menu);
                        // The 150 ms delay lets the flyout open and lay out before its position is
                        // read.
                        await Task.Delay(150);
                        shownFace = (FrameworkElement)menu.Template.FindName("MenuRoot", menu);
                    }
                    else
                    {
                        popup = new Popup { Child = face, AllowsTransparency = true };
                        FlyoutPlacement.AttachInsidePane(popup, button, right);
                        popup.IsOpen = true;
                        await Task.Delay(150);
                        shownFace = face;
                    }
                    // Compares top-right corners for right placement and top-left corners
                    // otherwise. The expected point is 8 units in from the pane's side and 8 down,
                    // so at scale 1.5 it lies about 12 px from the corner on screen.
                    var actual = shownFace.PointToScreen(new Point(right ? shownFace.ActualWidth : 0, 0));
                    var expected = pane.PointToScreen(new Point(right ? pane.ActualWidth - 8 : 8, 8));
                    var error = (actual - expected).Length;
                    report.Add($"scale={scale} menu={menuMode} right={right} error_px={error:0.##}");
                    // Closes the flyout before the threshold check, so a failing case does not
                    // leave it open.
                    if (popup != null) popup.IsOpen = false;
                    if (menu != null) menu.IsOpen = false;
                    if (error > 2) throw new InvalidOperationException("The flyout face missed the scaled pane inset.");
                }
            }
            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        // Written on both success and failure; after an exception the report ends with the
        // exception text.
        File.WriteAllLines(Path.Combine(folder, "flyout-scale-report.txt"), report);
        App.Instance.Shutdown(code);
    }
}
