/*
 * Runs one of three command-line self-test fixtures inside the app and reports the outcome through
 * a text report and the process exit code. TryRun recognizes the switch and points settings at the
 * output folder. For the two window-driven fixtures it also points the native cache, library and
 * screenshot folder there. It then initializes the app kit and starts the matching async routine
 * without awaiting it. Each routine starts with exit code 1, writes PASS lines or the caught
 * exception into its report, and shuts the application down with 0 only after every check passed.
 */
using ZalvoDor.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;

/// <summary>Visual fixture for the default sidebar selected row in every palette.</summary>
internal static class SelfTestSidebarSelection
{
    /// <summary>
    /// Returns false for any other argument shape so normal startup continues, and true once a
    /// fixture task has been started; that task ends the application itself.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        // Exactly two arguments are required, the switch and the output folder; a third argument
        // or an unknown switch makes the method return false.
        if (args.Length != 2 || args[0] is not ("--selftest-sidebar-selection" or "--selftest-live-sidebar-language" or "--selftest-filtered-groups")) return false;

        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        // Settings are redirected before App.InitializeKit runs, so the kit reads them from the
        // test folder.
        Settings.UseFolder(Path.Combine(folder, "settings"));
        // Only the filtered-groups and live-language fixtures open the library; background work
        // and folder capture start switched off, and the groups fixture re-enables folder capture
        // itself.
        if (args[0] != "--selftest-sidebar-selection")
        {
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"));
            FolderCaptures.Enabled = false;
        }
        App.InitializeKit();

        if (args[0] == "--selftest-filtered-groups") _ = RunGroupsAsync(folder);
        else if (args[0] == "--selftest-live-sidebar-language") _ = RunLanguageAsync(folder);
        else _ = RunAsync(folder);
        return true;
    }

    /// <summary>
    /// Checks that the Screenshots group heading is hidden while a collection is the source, and
    /// shown for the "folder" and "all" sources.
    /// </summary>
    private static async Task RunGroupsAsync(string folder)
    {
        List<string> report = [];
        int code = 1;
        try
        {
            Directory.CreateDirectory(FolderCaptures.Folder);
            FolderCaptures.Enabled = true;
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
            // A single opaque 1×1 Bgra32 pixel (stride 4 bytes) is enough image data for a capture
            // and a folder file.
            BitmapSource pixel = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 }, 4);
            long captureId = CaptureLibrary.AddNow(pixel, DateTime.Now, "region", "Filtered photo");
            long collectionId = CaptureLibrary.CreateCollection("Chosen collection", [captureId]);
            MainWindow window = new() { Width = 900, Height = 650, ShowActivated = false };
            window.Show();
            LibraryView library = (LibraryView)window.FindName("Library");
            // Order matters: the collection source is checked before any folder photo exists, the
            // file is written on the "folder" pass, and it is still present for "all". With
            // collectionId 5 the first source is "c5".
            foreach (string source in new[] { "c" + collectionId, "folder", "all" })
            {
                if (source == "folder") ImageOutput.Save(pixel, Path.Combine(FolderCaptures.Folder, "folder-photo.png"), 95);
                window.TestNavigationStrip.SetSource(source);
                library.TestSet("shelves", "collection", "");
                // Awaiting an empty ContextIdle dispatch lets pending layout and binding work
                // finish before the visual tree is searched.
                await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                bool visible = Descendants<TextBlock>(library).Any(text => text.IsVisible && text.Text == FolderCaptures.Name);
                // The expected visibility is the negation of "source is the collection": for "c5"
                // the heading must be absent, and for "folder" and "all" it must be present.
                if (visible != (source != "c" + collectionId)) throw new InvalidOperationException("Screenshots group visibility ignores the selected collection: " + source);
                report.Add(source + ": Screenshots heading follows collection filter PASS");
            }
            code = 0;
        }
        catch (Exception error) { report.Add(error.ToString()); }
        // Closing and report writing run after the catch in both outcomes; code stays 1 unless the
        // whole loop completed.
        CaptureLibrary.Close();
        File.WriteAllLines(Path.Combine(folder, "filtered-groups-report.txt"), report);
        App.Instance.Shutdown(code);
    }

    /// <summary>
    /// Switches the UI language live three times and checks that captions update while the selected
    /// source and the already loaded preview images survive.
    /// </summary>
    private static async Task RunLanguageAsync(string folder)
    {
        List<string> report = [];
        int code = 1;
        try
        {
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
            BitmapSource pixel = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 }, 4);
            CaptureLibrary.AddNow(pixel, DateTime.Now, "region", "Language sample");
            CaptureLibrary.AddNow(pixel, DateTime.Now, "region", "Second language sample");
            MainWindow window = new() { Width = 900, Height = 650, ShowActivated = false };
            window.Show();
            await Task.Delay(150);
            CollectionStrip strip = window.TestNavigationStrip;
            // Selects the mini preview style by raising Click on the menu item tagged "mini".
            strip.PreviewMenu().Items.OfType<MenuItem>().Single(item => Equals(item.Tag, "mini")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            CollectionBrowser collectionBrowser = Descendants<CollectionBrowser>(strip).Single();
            // Polls up to 100 times at 20 ms intervals, about two seconds, until some preview
            // image has a source.
            for (int attempt = 0; attempt < 100 && !Descendants<Image>(collectionBrowser).Any(image => image.Source != null); attempt++) await Task.Delay(20);
            // Each image is stored together with its Source reference, so later passes can detect
            // either a replaced element or a reloaded bitmap.
            var photos = Descendants<Image>(collectionBrowser).Where(image => image.Source != null).Select(image => (image, image.Source)).ToArray();
            if (photos.Length == 0) throw new InvalidOperationException("The language fixture needs loaded mini-carousel previews.");
            string stableSource = strip.Source;
            foreach (Locale locale in new[] { Locale.De, Locale.JaJP, Locale.EnUS })
            {
                ((Button)window.FindName("LangButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                ContextMenu menu = (ContextMenu)window.FindName("LangMenu");
                RadioButton radio = Descendants<RadioButton>(menu).Single(button => Equals(button.Tag, locale));
                // Sets IsChecked and then raises Click, matching what a real click on the radio
                // button does.
                radio.IsChecked = true;
                radio.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                menu.IsOpen = false;
                await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                // The browser is looked up again on each pass; if it had been replaced, the old
                // preview images would no longer be among its descendants and the photo check
                // below fails.
                CollectionBrowser browser = Descendants<CollectionBrowser>(strip).Single();
                CollectionChoice all = browser.Items.OfType<CollectionChoice>().Single(choice => choice.Source == "all");
                string expectedAll = LocaleManager.Loc("Str_Strip_All");
                // The "all" choice and the strip caption must both equal the freshly localized
                // Str_Strip_All text, and Source must still equal the value captured before the
                // first switch.
                if (all.Name != expectedAll || strip.SourceCaption != expectedAll || strip.Source != stableSource) throw new InvalidOperationException("Live language change left collection captions stale or changed the source: " + locale);
                if (!Descendants<TextBlock>(browser).Any(text => text.Text == expectedAll)) throw new InvalidOperationException("The rendered collection caption did not update its language.");
                // Both the same Image element and the same Source object are required, so a
                // rebuilt or reloaded preview fails.
                if (photos.Any(photo => !Descendants<Image>(browser).Contains(photo.image) || !ReferenceEquals(photo.Source, photo.image.Source))) throw new InvalidOperationException("A language change rebuilt loaded photo previews.");
                if (((TextBlock)window.FindName("CollectionNameText")).Text != expectedAll) throw new InvalidOperationException("Live language change left the footer collection caption stale.");

                FrameworkElement root = (FrameworkElement)window.Content;
                // Renders the whole window content at 96 DPI into files such as language-De.png,
                // one per locale.
                RenderTargetBitmap target = new((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                target.Render(root);
                ImageOutput.Save(target, Path.Combine(folder, "language-" + locale + ".png"), 95);
                report.Add(locale + ": sidebar and footer update without reload or selection loss PASS");
            }
            code = 0;
        }
        catch (Exception error) { report.Add(error.ToString()); }
        CaptureLibrary.Close();
        File.WriteAllLines(Path.Combine(folder, "live-sidebar-language-report.txt"), report);
        App.Instance.Shutdown(code);
    }

    /// <summary>
    /// Lazily walks the visual tree depth-first in pre-order; the root itself is never yielded, and
    /// matches nested inside matches are yielded too.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);
            if (child is T match) yield return match;
            foreach (T descendant in Descendants<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Renders a two-row CollectionBrowser for every theme and item style, saves each image, and
    /// checks the selected row's left edge for an outline.
    /// </summary>
    private static async Task RunAsync(string folder)
    {
        List<string> report = [];
        int code = 1;
        CollectionBrowser browser = new();
        Window window = new() { Width = 280, Height = 320, Content = browser, ShowActivated = false };
        // A resource reference, not a fixed brush, lets the window background follow each
        // ThemeManager.Apply.
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
        try
        {
            window.Show();
            foreach (Theme theme in Enum.GetValues<Theme>())
            {
                ThemeManager.Apply(theme);
                foreach (string style in new[] { "stack", "grid", "mini", "pile" })
                {
                    // The items are recreated for each style, with both rows sharing that style,
                    // and the first row is selected.
                    browser.ItemsSource = new[] { new CollectionChoice("all", "All captures", Array.Empty<CaptureItem>(), 12, style), new CollectionChoice("none", "Not in a collection", Array.Empty<CaptureItem>(), 3, style) };
                    browser.SelectedIndex = 0;
                    await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                    // UpdateLayout makes ActualWidth and ActualHeight current; rounding them up
                    // with Ceiling keeps a fractional size from cutting off the last pixel column.
                    window.UpdateLayout();
                    RenderTargetBitmap target = new((int)Math.Ceiling(browser.ActualWidth), (int)Math.Ceiling(browser.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    target.Render(browser);
                    ImageOutput.SavePng(target, Path.Combine(folder, $"selection-{theme}-{style}.png"));

                    ListBoxItem selected = (ListBoxItem)browser.ItemContainerGenerator.ContainerFromIndex(0);
                    RenderTargetBitmap row = new((int)Math.Ceiling(selected.ActualWidth), (int)Math.Ceiling(selected.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    DrawingVisual visual = new();
                    // Painting the container through a VisualBrush at the origin renders it at 0,0
                    // regardless of its offset inside the list.
                    using (DrawingContext context = visual.RenderOpen()) context.DrawRectangle(new VisualBrush(selected), null, new Rect(0, 0, selected.ActualWidth, selected.ActualHeight));
                    row.Render(visual);
                    byte[] pixels = new byte[12];
                    // Copies three Pbgra32 pixels, 12 bytes in total, from columns 0–2 of the
                    // row's middle scanline.
                    row.CopyPixels(new Int32Rect(0, (int)(selected.ActualHeight / 2), 3, 1), pixels, 12, 0);
                    // Compares each channel of the outermost pixel (bytes 0–3) with the pixel two
                    // columns in (bytes 8–11). A blue value of 200 against 198 passes, while 200
                    // against 120 counts as an outline.
                    if (Enumerable.Range(0, 4).Any(channel => Math.Abs(pixels[channel] - pixels[channel + 8]) > 3)) throw new InvalidOperationException($"Selected {style} row has an accent outline in {theme}: {string.Join(',', pixels)}.");
                    report.Add($"{theme} {style}: filled selection without accent outline PASS");
                }
            }
            code = 0;
        }
        catch (Exception error) { report.Add(error.ToString()); }
        File.WriteAllLines(Path.Combine(folder, "sidebar-selection-report.txt"), report);
        // No library was opened in this fixture, so nothing is closed before shutdown.
        Application.Current.Shutdown(code);
    }
}
