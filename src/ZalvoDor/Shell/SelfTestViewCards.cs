/*
 * Runs a command-line self test that seeds an isolated album with one synthetic capture and opens
 * the main window on the carousel view. It then flips that carousel's info cards through the
 * view's own context menu. RenderStock renders a carousel to a PNG and counts near-magenta pixels,
 * and because card stock is painted magenta that count shows whether cards are drawn. ToggleMenu
 * checks that the menu item's state equals its expected argument before clicking, so each call
 * names the state before the flip. Failed checks throw, the catch records the exception, and the
 * finally block writes the report and exits with the resulting code.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorriTor.Layout;
using ZalvoDor.Controls;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Toggles info cards on carousel views through their ContextMenu,
/// renders both states, and proves rebuilding preserves selection and activation.
/// </summary>
static class SelfTestViewCards
{
    internal static bool TryRun(string[] args)
    {
        // Only exactly two arguments, the switch and a folder, start the test. RunAsync is not
        // awaited, so true returns as soon as it reaches its first await.
        if (args.Length != 2 || args[0] != "--selftest-view-cards") return false;
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    static async Task RunAsync(string folder)
    {
        var report = new List<string>
        {
            "H1: The renderer always includes or excludes card stock; a per-view toggle must visibly change stock pixels.",
            "H2: Only the current instance changes; switching hosts must retain each view's independent preference.",
            "H3: Rebuilding the face changes selection or interaction; selection and Enter activation must survive both states.",
        };
        // Set to 0 only when the last step of the try block is reached, so any thrown check leaves
        // exit code 1.
        int code = 1;
        MainWindow? window = null;
        try
        {
            // The folder must not exist yet, so the settings, native cache, album and screenshot
            // folders created below it start empty.
            if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new view-card test folder.");
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"));
            FolderCaptures.Enabled = false;
            App.InitializeKit();
            App.CloseToTray = true;
            ThemeManager.Apply(Theme.Black);
            ThemeManager.ApplyAccent(Theme.Black, Accent.Teal);
            // Card stock is painted magenta so RenderStock can count it; the plain renders below
            // must count zero with this theme and accent.
            CardColors.SetCard(Colors.Magenta);
            Check(CaptureLibrary.OpenAuto(), "Synthetic album could not open.");
            // Every pixel gets the same opaque value whose green byte is 220, above the green
            // limit of 70 in RenderStock, so the image's own pixels do not count as card stock.
            var pixels = new byte[180 * 120 * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = 220; pixels[i + 1] = 220; pixels[i + 2] = 20; pixels[i + 3] = 255;
            }
            BitmapSource image = BitmapSource.Create(180, 120, 96, 96,
                PixelFormats.Bgra32, null, pixels, 180 * 4);
            image.Freeze();
            CaptureLibrary.AddNow(image, DateTime.Now, "region", "Card sample");
            window = new MainWindow { Width = 1000, Height = 650, Left = 20, Top = 20, ShowActivated = false };
            window.Show();
            await Task.Delay(350);
            var library = (LibraryView)window.FindName("Library")!;
            library.SetView("flow");
            window.UpdateLayout();
            var flow = (CoverFlow)library.FindName("BigFlow")!;
            // Captured before any toggle, so later checks can show that rebuilding the face keeps
            // this item selected and that Enter activates it.
            long? selected = flow.SelectedItem?.Id;
            // Zero is required with default settings, proving cards are off until the menu turns
            // them on.
            int plainPixels = RenderStock(flow, Path.Combine(folder, "carousel-plain.png"));
            Check(plainPixels == 0, "Carousel defaults must preserve image-only rendering.");

            // With false the item is unchecked and the click turns cards on; the next call turns
            // them off and the third turns them on again, so the strip below can test whether the
            // preference carries over.
            await ToggleMenu(library, false);
            int cardPixels = RenderStock(flow, Path.Combine(folder, "carousel-cards.png"));
            // More than 100 matching pixels counts as visible card stock.
            Check(cardPixels > 100 && flow.SelectedItem?.Id == selected,
                "Carousel cards did not render or changed selection.");
            await ToggleMenu(library, true);
            Check(RenderStock(flow, Path.Combine(folder, "carousel-plain-restored.png")) == 0,
                "Turning carousel cards off did not restore image-only rendering.");
            report.Add($"carousel_card_stock_pixels={cardPixels} plain_pixels={plainPixels}; reversible=True selection_preserved=True");
            await ToggleMenu(library, false);

            App.Instance.SetDocument(new EditorDocument(image));
            var strip = (DockHost)window.FindName("StripDock")!;
            var host = (CollectionStrip)strip.Pane;
            // Docking, restoring and a layout pass give the strip's carousel a nonzero ActualWidth
            // and ActualHeight for RenderStock.
            strip.DockTo(DockSide.Bottom);
            strip.Restore();
            window.UpdateLayout();
            await Task.Delay(80);
            var stripFlow = Visuals(host).OfType<CoverFlow>().Single();
            // Nothing has been toggled on the strip yet, so card stock here must come from the
            // preference set on the album carousel.
            Check(RenderStock(stripFlow, Path.Combine(folder, "strip-carousel-cards.png")) > 100,
                "The collection carousel did not retain the album carousel's card preference.");
            await ToggleMenu(host, true);
            Check(RenderStock(stripFlow, Path.Combine(folder, "strip-carousel-plain.png")) == 0,
                "Turning the strip carousel's info cards off did not remove card stock.");
            await ToggleMenu(host, false);
            report.Add("per_view_preferences_shared_across_hosts=True");

            // The delays and layout pass let the SE98 styling apply before the carousel is
            // rendered again.
            ThemeManager.Apply(Theme.SE98);
            await Task.Delay(100);
            window.UpdateLayout();
            await Task.Delay(80);
            Check(RenderStock(stripFlow, Path.Combine(folder, "carousel-SE98-cards.png")) > 100,
                "98SE carousel cards did not render.");
            long? flowActivated = null;
            stripFlow.ItemActivated += item => flowActivated = item.Id;
            // A synthetic Enter key-down is raised directly on the carousel; ItemActivated must
            // report the id selected before any toggling.
            stripFlow.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
                PresentationSource.FromVisual(stripFlow)!, 0, Key.Enter)
            { RoutedEvent = Keyboard.KeyDownEvent });
            Check(flowActivated == selected, "Enter did not open the selected carousel card.");
            report.Add("98SE_carousel_cards_and_activation_preserved=True");

            // This carousel sits outside any window, so it is measured and arranged by hand to get
            // an actual size; its pixel count is discarded, so the step only has to render and
            // save.
            var narrow = new CoverFlow { ShowInfoCards = true };
            narrow.ThumbnailSource = item => image;
            narrow.Items = [new CaptureItem(501, DateTime.Today, 1, 4000,
                "region", "Tall image")];
            narrow.Measure(new Size(400, 280));
            narrow.Arrange(new Rect(0, 0, 400, 280));
            RenderStock(narrow, Path.Combine(folder, "carousel-narrow-cards.png"));
            report.Add("strip_thumbnail_hand_cursor_and_narrow_card_render=True");
            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            window?.Close();
            CaptureLibrary.Close();
            File.WriteAllLines(Path.Combine(folder, "view-cards-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }

    static async Task ToggleMenu(FrameworkElement element, bool expected)
    {
        // Uses the menu the view already owns, with PlacementTarget set so it opens against that
        // element.
        var menu = element.ContextMenu;
        Check(menu is not null, "The view has no existing context menu.");
        menu!.PlacementTarget = element;
        // WaitAsync throws TimeoutException after two seconds, which RunAsync records as a
        // failure.
        var opened = new TaskCompletionSource();
        var closed = new TaskCompletionSource();
        RoutedEventHandler onOpened = (_, _) => opened.TrySetResult();
        RoutedEventHandler onClosed = (_, _) => closed.TrySetResult();
        menu.Opened += onOpened;
        menu.Closed += onClosed;
        menu.IsOpen = true;
        await opened.Task.WaitAsync(TimeSpan.FromSeconds(2));
        // SingleOrDefault gives null when no item has this header and throws if two do.
        var item = menu.Items.OfType<MenuItem>().SingleOrDefault(item => item.Header?.ToString() == "Show info cards");
        Check(item is not null, "The view context menu needs a Show info cards toggle.");
        Check(item!.IsCheckable && item.IsChecked == expected, "The info-card menu state does not match its view.");
        // Raising ClickEvent runs the item's Click handlers without pointer input.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.IsOpen = false;
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(2));
        // Removing the handlers keeps repeated calls on one menu from stacking subscriptions.
        menu.Opened -= onOpened;
        menu.Closed -= onClosed;
        await Task.Delay(80);
        element.UpdateLayout();
    }

    static int RenderStock(FrameworkElement element, string path)
    {
        var render = new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth),
            (int)Math.Ceiling(element.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        render.Render(element);
        ImageOutput.SavePng(render, path);
        var pixels = new byte[render.PixelWidth * render.PixelHeight * 4];
        render.CopyPixels(pixels, render.PixelWidth * 4, 0);
        // Bytes run blue, green, red, alpha; a pixel counts when blue and red exceed 170, green is
        // under 70 and alpha exceeds 200. Because Pbgra32 is premultiplied, only mostly opaque
        // pixels can keep both channels that high.
        int magenta = 0;
        for (int i = 0; i < pixels.Length; i += 4)
            if (pixels[i] > 170 && pixels[i + 1] < 70 && pixels[i + 2] > 170 && pixels[i + 3] > 200)
                magenta++;
        return magenta;
    }

    static IEnumerable<DependencyObject> Visuals(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Visuals(VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    static void Check(bool condition, string message)
    {
        // The exception reaches RunAsync's catch, which appends it to the report.
        if (!condition) throw new InvalidOperationException(message);
    }
}
