/*
 * Runs a scripted UI check of the album layout inside the running application when the command
 * line asks for it. It points settings, the native cache, the library and the screenshot source at
 * a new folder and seeds an album with two white 168×104 captures and one collection. It then
 * opens the main window and works through themes, views, docking, preview styles, search, the
 * new-collection prompt, album switching and a large collection list. Each assertion goes through
 * Check, which throws on the first failed condition; the catch adds that exception to the report.
 * The finally block writes album-layout-report.txt, saves PNG snapshots alongside it and shuts the
 * application down with the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ZalvoDor.Editor;
using ZalvoDor.Controls;
using ZalvoDor.Services;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorriTor.Layout;
using Path = System.IO.Path;

namespace ZalvoDor.Shell;
/// Synthetic single-process layout verifier for the album mode.
internal static class SelfTestAlbumLayout
{
    /// Runs the verifier when its isolated folder is supplied.
    internal static bool TryRun(string[] args)
    {
        // Only the exact form "--selftest-album-layout <folder>" runs the verifier. Any other
        // argument count or first argument returns false, so normal startup continues.
        if (args.Length != 2 || args[0] != "--selftest-album-layout")
            return false;
        // The folder is resolved against the current directory. The returned task is not awaited:
        // RunAsync runs synchronously up to its first pending await, and its own finally block
        // later shuts the application down.
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    /// Opens the shared album and renders representative light and dark layouts.
    private static async Task RunAsync(string folder)
    {
        // The report starts with four hypothesis lines. Each later stage adds measurements or a
        // name=True marker, so a report cut short by a failure shows how far the run got.
        var report = new List<string>
        {
            "H1: The 92px timeline gutter places its centered marker too far from the rail; a compact gutter reduces that inset.",
            "H2: Normal content padding causes the gap; measuring the marker in library coordinates distinguishes that from the gutter.",
            "H3: Album mode hides the existing DockHost pane and chevron; keeping the pane available restores both.",
            "H4: Album collapse updates share editor preferences; switching modes must preserve the editor layout independently."
        };
        // Becomes 0 only on the last statement of the try block, so any exception leaves the
        // shutdown code at 1.
        int exit = 1;
        // Declared outside the try so that finally can close the window if one was created; it
        // stays null if setup failed earlier.
        MainWindow window = null;
        try
        {
            // An existing folder is refused, so old settings, album data and snapshots cannot
            // affect the results. In that case finally still writes the report into the existing
            // folder.
            if (Directory.Exists(folder))
                throw new InvalidOperationException("Use a new album layout test folder.");
            Directory.CreateDirectory(folder);
            // These redirections come before InitializeKit and before the album opens. Settings,
            // the native cache, the library and folder captures are therefore read and written
            // under the test folder.
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            // Background library work and the Screenshots folder source start switched off. The
            // folder source is turned on again near the end to check its navigation entry.
            CaptureLibrary.BackgroundWork = false;
            FolderCaptures.UseFolder(Path.Combine(folder, "Screenshots"));
            FolderCaptures.Enabled = false;
            App.InitializeKit();
            App.CloseToTray = true;
            // StripSide Right and StripMinimized false are read back after the album sidebar
            // collapses, to prove the collapse did not overwrite the editor preferences.
            // AlbumStripWidth 180 is the width every later sidebar check compares against.
            Settings.Set("StripSide", "Right");
            Settings.Set("StripWidth", "340");
            Settings.Set("AlbumStripWidth", "180");
            Settings.SetBool("StripMinimized", false);
            // A false return aborts the run before any window exists.
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("Synthetic album did not open.");
            // The buffer holds 168*104*4 bytes, all set to 255, which gives an opaque white BGRA
            // image; the stride is 168*4 = 672 bytes. Freezing makes it immutable, so this one
            // image can back both captures and every EditorDocument created later.
            var image = BitmapSource.Create(168, 104, 96, 96, PixelFormats.Bgra32, null,
                Enumerable.Repeat((byte)255, 168 * 104 * 4).ToArray(), 168 * 4);
            image.Freeze();
            CaptureLibrary.AddNow(image, DateTime.Today, "region", "Layout sample");
            CaptureLibrary.AddNow(image, DateTime.Today, "region", "Second layout sample");
            // The collection takes every item currently in the library, so it holds both samples.
            // Its id forms the "c{id}" source string that the strip and navigation checks compare
            // against.
            long collectionId = CaptureLibrary.CreateCollection("Layout collection",
                CaptureLibrary.Items().Select(item => item.Id));
            // The window is at most 1000×700 and inset 20 px from the work area edges.
            // ShowActivated false keeps it from taking focus.
            var area = SystemParameters.WorkArea;
            window = new MainWindow
            {
                Width = Math.Min(1000, area.Width - 40),
                Height = Math.Min(700, area.Height - 40),
                ShowActivated = false,
                Left = area.Left + 20,
                Top = area.Top + 20
            };
            var stack = (FrameworkElement)window.Content;
            window.Show();
            // The bounds are applied again after Show, so the layout measured below uses the same
            // position and size as the initializer.
            window.Left = area.Left + 20;
            window.Top = area.Top + 20;
            window.Width = Math.Min(1000, area.Width - 40);
            window.Height = Math.Min(700, area.Height - 40);
            // Awaiting an empty callback at Loaded priority lets already-queued loading and layout
            // work run first. The 350 ms delay then leaves time for further asynchronous loading
            // before the named elements are looked up.
            await App.Instance.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            await Task.Delay(350);
            var library = (LibraryView)window.FindName("Library");
            // Both rail buttons must be direct children of RailStack, and the library must no
            // longer contain a HeaderBar element.
            Check(window.FindName("LibrarySearchButton") is Button searchButton &&
                searchButton.Parent == window.FindName("RailStack"),
                "Search captures needs its own button in the left menu.");
            Check(window.FindName("NewCollectionButton") is Button newCollectionButton &&
                newCollectionButton.Parent == window.FindName("RailStack"),
                "New collection needs its own button in the left menu.");
            Check(library.FindName("HeaderBar") is null,
                "The old search header still reserves a row above the album.");
            // Marker failures are recorded here instead of thrown, so every theme still reports
            // its numbers and renders its snapshot. Only the last failing theme's message is kept.
            string markerError = null;
            foreach (var theme in new[] { Theme.Black, Theme.Dark, Theme.SE98 })
            {
                ThemeManager.Apply(theme);
                ThemeManager.ApplyAccent(theme, Accent.Red);
                library.SetView("timeline");
                // Layout runs before and after a 100 ms wait, so the measurements reflect content
                // that arrived during the delay.
                Layout(stack);
                await Task.Delay(100);
                Layout(stack);
                // The marker is the first 12×12 Ellipse. Its own center (6,6) is transformed into
                // library coordinates, so its X is the inset from the library's left edge.
                var marker = Visuals(library).OfType<Ellipse>()
                    .First(element => element.Width == 12 && element.Height == 12);
                var markerCenter = marker.TransformToAncestor(library)
                    .Transform(new(6, 6));
                // The tile is the first Image declared 168 wide, matching the sample. A rendered
                // size other than exactly 168×104 throws immediately, unlike the marker check.
                var frame = Visuals(library).OfType<Image>()
                    .First(element => element.Width == 168);
                report.Add($"{theme}: marker_x={markerCenter.X:0.##} tile_width={frame.ActualWidth:0.##} tile_height={frame.ActualHeight:0.##}");
                Render(stack, Path.Combine(folder, $"timeline-{theme}.png"));
                // The accepted range is 30 to 34 inclusive around the 32 px target; for example
                // 31.5 passes and 34.2 fails.
                if (markerCenter.X is < 30 or > 34)
                    markerError = $"The timeline marker is {markerCenter.X:0.##}px from the library edge instead of the compact 32px inset.";
                if (frame.ActualWidth != 168 || frame.ActualHeight != 104)
                    throw new InvalidOperationException("The timeline thumbnail geometry changed.");
            }
            if (markerError is not null) throw new InvalidOperationException(markerError);
            report.Add("timeline_compact_inset_preserves_card_geometry=True");

            // The dock must have three columns with a zero-width middle column. The pane must be
            // within 1 px of 180, so 179.4 passes and 181 fails.
            var dock = window.TestNavigationDock;
            var pane = (FrameworkElement)dock.Pane;
            Check(dock.ColumnDefinitions.Count == 3 &&
                dock.ColumnDefinitions[1].ActualWidth == 0,
                "The resize target must overlap the pane boundary without reserving a blank column.");
            Check(Math.Abs(pane.ActualWidth - 180) < 1,
                "Album navigation must restore its own saved width.");
            // Single throws unless the pane holds exactly one ListBox. It must list three entries.
            var browser = Visuals(pane).OfType<ListBox>().Single();
            Check(browser.Items.Count == 3,
                "Album navigation must list All captures, the named collection, and Not in a collection.");
            // Polls up to 40 times at 25 ms, about one second, until any browser image has a
            // source. A timeout is not an error here; the check after the loop reports it.
            for (int attempt = 0; attempt < 40; ++attempt)
            {
                if (Visuals(browser).OfType<Image>().Any(photo => photo.Source is not null)) break;
                await Task.Delay(25);
            }
            // Each loaded Image is stored together with its Source before the selection changes.
            // After selecting row 1, each must still be in the tree with the same Source, which
            // shows the row containers were reused rather than rebuilt.
            var sidebarPreviews = Visuals(browser).OfType<Image>().Where(photo => photo.Source is not null)
                .Select(photo => (Preview: photo, Source: photo.Source)).ToArray();
            Check(sidebarPreviews.Length > 0, "The collection selection check needs loaded photo previews.");
            browser.SelectedIndex = 1;
            Layout(stack);
            Check(sidebarPreviews.All(preview => Visuals(browser).Contains(preview.Preview) &&
                    preview.Preview.Source == preview.Source),
                "Selecting a collection must keep loaded sidebar photos in place instead of rebuilding them.");
            await Task.Delay(250);
            // After 250 ms the strip must show the collection's source while no document is open.
            Check(window.TestStrip.Source == $"c{collectionId}" && App.Instance.Document is null,
                "Selecting a collection must filter the album without opening a photo.");

            // Selects the second cover and records its id before opening an editor document. The
            // document object is kept so later checks can confirm that editor placement changes
            // never replace it.
            library.SetView("flow");
            var coverFlow = (CoverFlow)library.FindName("BigFlow");
            coverFlow.SelectedIndex = 1;
            long? selectedCaptureId = coverFlow.SelectedItem?.Id;
            App.Instance.SetDocument(new EditorDocument(image, null));
            var document = App.Instance.Document;

            var stripDock = window.TestStripDock;
            // The "pile" menu entry is clicked by raising ClickEvent directly, without opening the
            // preview menu.
            var pileItem = (FrameworkElement)window.TestNavigationStrip.PreviewMenu()
                .Items.OfType<MenuItem>().Single(item => Equals(item.Tag, "pile"));
            pileItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Covers all four combinations of main dock side (left or right) and strip side (top
            // or bottom). Each combination checks the sidebar, document, filter, carousel count,
            // vertical order, sidebar width and rail hit targets.
            foreach (var mainSide in new[] { DockSide.Left, DockSide.Right })
            {
                foreach (var stripSide in new[] { DockSide.Top, DockSide.Bottom })
                {
                    dock.DockTo(mainSide);
                    stripDock.DockTo(stripSide);
                    Layout(stack);
                    var navigationPane = (FrameworkElement)stripDock.Pane;
                    var editorScroll = (FrameworkElement)window.FindName("EditorScroll");
                    var paneBounds = navigationPane.TransformToAncestor(stack)
                        .TransformBounds(new(navigationPane.RenderSize));
                    var editorBounds = editorScroll.TransformToAncestor(stack)
                        .TransformBounds(new(editorScroll.RenderSize));
                    Check(pane.IsVisible && App.Instance.Document == document &&
                        window.TestNavigationStrip.Source == $"c{collectionId}" &&
                        ((CoverFlow)window.TestStrip.TestCarousel).Items.Count == 2,
                        "Editor placement must retain the collection sidebar, filtered photo carousel, and document.");
                    // With the strip on top, the strip's bottom must be at or above the editor's
                    // top; with it at the bottom, the strip's top must be at or below the editor's
                    // bottom. Bounds are compared in the coordinates of stack.
                    Check(stripSide == DockSide.Top ? paneBounds.Bottom <= editorBounds.Top :
                        paneBounds.Top >= editorBounds.Bottom,
                        "The photo carousel must sit above or below the large editor.");
                    Check(Math.Abs(pane.ActualWidth - 180) < 1,
                        "Editor mode must keep the collection sidebar's width.");
                    foreach (var button in ((Panel)window.FindName("RailStack")).Children
                        .OfType<Button>().Where(button => button.IsVisible))
                    {
                        // Hit-tests each visible rail button at its center in window coordinates,
                        // then walks up the visual parents. Reaching the button means nothing
                        // covers it; ending at null means another element took the hit.
                        var location = button.TranslatePoint(new(button.ActualWidth / 2, button.ActualHeight / 2), window);
                        var hit = window.InputHitTest(location) as DependencyObject;
                        while (hit is not null && hit != button)
                            hit = VisualTreeHelper.GetParent(hit);
                        Check(!ReferenceEquals(hit, null) && ReferenceEquals(hit, button),
                            "Overflowing collection photos must not cover rail button hit targets.");
                    }
                    Render(stack, Path.Combine(folder, $"editor-{mainSide}-{stripSide}.png"));
                }
            }
            // Returns to left/top docking and leaves the editor. The album must still show the
            // collection filter, flow view, two covers and the cover selected before the editor
            // opened.
            dock.DockTo(DockSide.Left);
            stripDock.DockTo(DockSide.Top);
            App.Instance.SetDocument(null);
            Layout(stack);
            Check(window.TestStrip.Source == $"c{collectionId}" && library.CurrentView == "flow" &&
                coverFlow.Items.Count == 2 && coverFlow.SelectedItem?.Id == selectedCaptureId,
                "Editor navigation must not replace the album's collection, view, or photo selection.");

            // The context menu is opened on the pane so its items are generated. The Check then
            // requires the localized "Str_CollectionPreview" submenu with four entries. A missing
            // submenu throws in that Check, so the loop below never runs with a null menu.
            var menu = pane.ContextMenu;
            menu.PlacementTarget = pane;
            menu.IsOpen = true;
            var presetMenu = menu.Items.OfType<MenuItem>().SingleOrDefault(item =>
                Equals(item.Header, LocaleManager.Loc("Str_CollectionPreview")));
            Check(presetMenu is not null && presetMenu.Items.Count == 4,
                "All four collection preview styles must be available from the sidebar menu.");
            menu.IsOpen = false;
            // For each preview style: click it, then confirm the browsing context is unchanged.
            // After the style-specific checks, toggling the selection 0→1 must keep every loaded
            // image in place.
            foreach (var preview in presetMenu.Items.OfType<MenuItem>())
            {
                preview.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Layout(stack);
                await Task.Delay(180);
                Check(window.TestStrip.Source == $"c{collectionId}" &&
                    library.CurrentView == "flow" && coverFlow.SelectedItem?.Id == selectedCaptureId,
                    "Changing collection previews lost the browsing context.");
                if (Equals(preview.Tag, "mini"))
                {
                    // Mini style: the 108-wide image in the selected row is recorded, then the
                    // row's last Button is clicked. The Source must become a different object
                    // while the collection stays selected and no document opens.
                    var item = (ListBoxItem)browser.ItemContainerGenerator.ContainerFromItem(browser.SelectedItem);
                    var firstImage = Visuals(item).OfType<Image>().Single(image => image.Width == 108);
                    var firstSource = firstImage.Source;
                    Visuals(item).OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Check(!ReferenceEquals(firstSource, firstImage.Source) &&
                        window.TestStrip.Source == $"c{collectionId}" &&
                        App.Instance.Document is null,
                        "Mini-carousel arrows must browse previews without opening a photo or changing collections.");
                    Check(AutomationProperties.GetName(item).Contains("Layout collection"),
                        "Collection rows must announce their name and count.");
                }
                if (Equals(preview.Tag, "pile"))
                {
                    // Pile style: takes the center of each loaded image in row coordinates. The
                    // spread must exceed 30 px horizontally and 24 px vertically, so centers
                    // spanning 40×20 fail. With no loaded images, Max throws and the run fails as
                    // well.
                    var row = (ListBoxItem)browser.ItemContainerGenerator.ContainerFromItem(browser.SelectedItem);
                    var points = Visuals(row).OfType<Image>()
                        .Where(image => image.Source is not null)
                        .Select(image => image.TransformToAncestor(row)
                            .Transform(new(image.ActualWidth / 2, image.ActualHeight / 2)))
                        .ToArray();
                    Check(points.Max(p => p.X) - points.Min(p => p.X) > 30 &&
                        points.Max(p => p.Y) - points.Min(p => p.Y) > 24,
                        "Scattered photos must spread across both dimensions instead of forming an offset stack.");
                }
                // This snapshot is taken after the style change, so the check covers the
                // containers built for the current style.
                var loadedPreviews = Visuals(browser).OfType<Image>()
                    .Where(photo => photo.Source is not null)
                    .Select(photo => (Preview: photo, Source: photo.Source)).ToArray();
                Check(loadedPreviews.Length > 0,
                    $"Each preview style needs loaded photos before selection.");
                browser.SelectedIndex = 0;
                Layout(stack);
                browser.SelectedIndex = 1;
                Layout(stack);
                await Task.Delay(100);
                Check(loadedPreviews.All(preview => Visuals(browser).Contains(preview.Preview) &&
                        preview.Preview.Source == preview.Source),
                    $"Collection selection must preserve loaded photos and mini-carousel position for {preview.Tag}");
                report.Add($"collection_selection_preserves_loaded_previews_{preview.Tag}=True");
                Render(stack, Path.Combine(folder, $"collection-preview-{preview.Tag}.png"));
            }

            // The list is Dark, Light and SE98 first, then every Theme value. Distinct removes
            // repeats, so each theme renders once and these three come first. Only these three
            // also render the shelves view.
            foreach (var theme in new[] { Theme.Dark, Theme.Light, Theme.SE98 }
                .Concat(Enum.GetValues<Theme>()).Distinct())
            {
                ThemeManager.Apply(theme);
                library.SetView("flow");
                Layout(stack);
                await Task.Delay(180);
                Render(stack, Path.Combine(folder, $"browser-theme-{theme}.png"));
                if (theme is Theme.Dark or Theme.Light or Theme.SE98)
                {
                    library.SetView("shelves");
                    Layout(stack);
                    Render(stack, Path.Combine(folder, $"multiple-carousels-pane-{theme}.png"));
                    library.SetView("flow");
                    Layout(stack);
                }
                Check(coverFlow.ActualWidth > 0 && coverFlow.ActualHeight > 0 &&
                    browser.IsVisible, $"The collection browser and main photo must remain available in {theme}");
            }
            // Dark is applied so the later steps run with a known theme instead of whichever enum
            // value came last.
            ThemeManager.Apply(Theme.Dark);

            // German text, a very long collection name and a 700 px window are combined for one
            // narrow-layout snapshot, with no assertion. Width, name and locale are then restored.
            LocaleManager.Apply(Locale.De);
            CaptureLibrary.RenameCollection(collectionId,
                "A long collection name that must remain inside the narrow navigation row without covering its count or the rail");
            window.Width = 700;
            Layout(stack);
            await Task.Delay(180);
            Render(stack, Path.Combine(folder, "browser-narrow-German.png"));
            window.Width = Math.Min(1000, area.Width - 40);
            CaptureLibrary.RenameCollection(collectionId, "Layout collection");
            LocaleManager.Apply(Locale.EnUS);
            Layout(stack);
            report.Add("all_themes_main_photo_and_narrow_localized_browser_rendered=True");

            // Row 0 is the first entry, which the earlier count check described as All captures.
            browser.SelectedIndex = 0;
            Layout(stack);
            report.Add("album_collection_selection_filters_without_opening=True");

            // The chevron is the single dock Button whose content is one of these two glyph
            // strings. Single throws if there is none or more than one.
            var toggle = Visuals(dock).OfType<Button>().Single(button =>
                button.Content is "\uE76B" or "\uE76C");
            foreach (var view in new[] { "shelves", "flow", "grid", "timeline" })
            {
                library.SetView(view);
                Layout(stack);
                // The Brush comparison uses reference identity, so the pane must use the
                // ContentPaneBrush resource object itself.
                Check(((Border)window.FindName("ContentPane")).Background ==
                    window.FindResource("ContentPaneBrush"),
                    "Every album view must keep the main content pane background.");
                Check(dock.ShowPane && dock.Side == DockSide.Left &&
                    Visuals(dock).Contains(pane) && toggle.Visibility == Visibility.Visible,
                    $"The album view hides its existing sidebar and chevron: {view}");
            }
            Render(stack, Path.Combine(folder, "album-sidebar-expanded.png"));
            // Collapsing must minimize the dock, remove the pane from the visual tree and keep the
            // chevron visible. GetBool defaults to true, so a missing StripMinimized value also
            // fails the preference check.
            toggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Layout(stack);
            Check(dock.IsMinimized && !Visuals(dock).Contains(pane) &&
                toggle.Visibility == Visibility.Visible,
                "The album chevron must collapse the sidebar and remain available to restore it.");
            Check(Settings.Get("StripSide") == "Right" &&
                !Settings.GetBool("StripMinimized", true),
                "Collapsing the album sidebar overwrote the editor layout preference.");
            Render(stack, Path.Combine(folder, "album-sidebar-collapsed.png"));

            // Editor loads expand their shelf independently without mutating
            // the album's collapsed sidebar.
            App.Instance.SetDocument(new EditorDocument(image, null));
            // Opening a document must expand the editor strip while the album dock stays on the
            // left and minimized.
            Layout(stack);
            Check(dock.Side == DockSide.Left && dock.IsMinimized && !stripDock.IsMinimized,
                "Collection navigation must stay collapsed while the independent editor carousel stays expanded.");
            // The editor strip is minimized at the bottom, then the album dock is expanded with
            // the chevron. This proves each dock keeps its own minimized state when the other
            // changes.
            stripDock.DockTo(DockSide.Bottom);
            stripDock.Minimize();
            App.Instance.SetDocument(null);
            Layout(stack);
            Check(dock.Side == DockSide.Left && dock.IsMinimized,
                "Returning to the album must preserve its own collapsed sidebar.");
            toggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            App.Instance.SetDocument(new EditorDocument(image, null));
            Layout(stack);
            Check(!dock.IsMinimized && stripDock.Side == DockSide.Bottom && stripDock.IsMinimized,
                "Expanding navigation must preserve the bottom carousel's collapsed state.");
            report.Add("album_sidebar_chevron_available_in_all_views=True");
            report.Add("album_and_editor_minimized_states_are_independent=True");

            report.Add("The collection chooser belongs in the main toolbar and must still switch the carousel source.");
            // The editor strip is restored so its pane is laid out. SingleOrDefault returns null
            // when the toolbar has no ComboBox and throws when it has several.
            stripDock.Restore();
            Layout(stack);
            var editorPane = (FrameworkElement)stripDock.Pane;
            var toolbar = (FrameworkElement)window.FindName("ToolbarGrid");
            var toolbarSelector = Visuals(toolbar).OfType<ComboBox>().SingleOrDefault();
            Check(toolbarSelector is not null && toolbarSelector.IsVisible,
                "The main toolbar needs its collection chooser.");
            Check(!Visuals(editorPane).OfType<ComboBox>().Any(),
                "The collection chooser must not overlay the carousel.");
            toolbarSelector.IsDropDownOpen = true;
            await Task.Delay(100);
            // Selects the item tagged with the collection's source while the drop-down is open,
            // then closes it. The carousel must then show that source and the caption "Layout
            // collection".
            toolbarSelector.SelectedItem = toolbarSelector.Items.OfType<ComboBoxItem>()
                .Single(item => Equals(item.Tag, $"c{collectionId}"));
            toolbarSelector.IsDropDownOpen = false;
            Layout(stack);
            var carousel = (CollectionStrip)editorPane;
            Check(carousel.Source == $"c{collectionId}" &&
                carousel.SourceCaption == "Layout collection",
                "The carousel chooser did not switch to its selected collection.");
            // The chooser's bounds, in toolbar coordinates, must lie entirely within the toolbar's
            // actual size.
            var selectorBounds = toolbarSelector.TransformToAncestor(toolbar)
                .TransformBounds(new(toolbarSelector.RenderSize));
            Check(selectorBounds.Left >= 0 && selectorBounds.Top >= 0 &&
                selectorBounds.Right <= toolbar.ActualWidth && selectorBounds.Bottom <= toolbar.ActualHeight,
                "The collection chooser is clipped outside the main toolbar.");
            Render(stack, Path.Combine(folder, "toolbar-collection-chooser.png"));
            report.Add("toolbar_collection_chooser_switches_source=True");

            ((Button)window.FindName("LibrarySearchButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Task.Delay(150);
            var searchPopup = (Popup)library.FindName("SearchPopup");
            // These diagnostic lines are added before the assertions, so a failed placement still
            // leaves the popup state and coordinates in the report.
            report.Add($"search_state open={searchPopup.IsOpen} anchor={(searchPopup.PlacementTarget as FrameworkElement)?.Name} libraryVisible={library.IsVisible} loaded={library.IsLoaded} windowLoaded={window.IsLoaded} windowVisible={window.IsVisible} searchAnchor={library.SearchAnchor?.Name}");
            Check(searchPopup.IsOpen && searchPopup.PlacementTarget == window.FindName("LibrarySearchButton"),
                "The search button did not open its own search flyout.");
            var content = (FrameworkElement)window.FindName("ContentPane");
            // PointToScreen returns device pixels, so each offset is divided by the DPI scale. For
            // example, 12 px at scale 1.5 gives 8; the accepted range is 8 ± 1.1 on both axes.
            var popupOrigin = ((Visual)searchPopup.Child).PointToScreen(default);
            var paneOrigin = ((Visual)content).PointToScreen(default);
            var dpi = VisualTreeHelper.GetDpi(content);
            var anchor = (FrameworkElement)searchPopup.PlacementTarget;
            var flyout = (FrameworkElement)searchPopup.Child;
            // Calls the placement callback directly with a zero offset; only the first placement
            // point is used, and only in the report.
            var placement = searchPopup.CustomPopupPlacementCallback(
                flyout.RenderSize, anchor.RenderSize, default)[0];
            report.Add($"search_debug pane={paneOrigin} anchor={((Visual)anchor).PointToScreen(default)} face={popupOrigin} pane_size={content.RenderSize} window={window.Left},{window.Top},{window.ActualWidth},{window.ActualHeight} work={area} dpi={dpi.DpiScaleX},{dpi.DpiScaleY} popup_dpi={VisualTreeHelper.GetDpi(flyout).DpiScaleX} anchor_dpi={VisualTreeHelper.GetDpi(anchor).DpiScaleX} placement={placement.Point} margin={flyout.Margin}");
            report.Add($"search_flyout_inside_pane_x={(popupOrigin.X - paneOrigin.X) / dpi.DpiScaleX:0.##} y={(popupOrigin.Y - paneOrigin.Y) / dpi.DpiScaleY:0.##}");
            Check(Math.Abs((popupOrigin.X - paneOrigin.X) / dpi.DpiScaleX - 8) < 1.1 &&
                Math.Abs((popupOrigin.Y - paneOrigin.Y) / dpi.DpiScaleY - 8) < 1.1,
                "The Search flyout must open eight pixels inside the content pane after leaving the editor.");
            var searchBox = (TextBox)library.FindName("SearchBox");
            // A search with no matches must show EmptyPanel within 350 ms, and clearing it must
            // hide the panel again.
            searchBox.Text = "absent sample";
            await Task.Delay(350);
            Check(((FrameworkElement)library.FindName("EmptyPanel")).Visibility == Visibility.Visible,
                "Typing in the rail search flyout did not filter the album.");
            searchBox.Clear();
            await Task.Delay(350);
            Check(((FrameworkElement)library.FindName("EmptyPanel")).Visibility != Visibility.Visible,
                "Clearing the rail search did not restore the album.");
            searchPopup.IsOpen = false;
            report.Add("rail_search_opens_and_filters_album=True");

            // If the New collection handler shows the prompt modally, RaiseEvent does not return
            // until the prompt closes. The timer keeps ticking during the prompt and, every 80 ms,
            // looks for a PromptDialog, enters "From rail" and clicks OK.
            var promptTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(80)
            };
            promptTimer.Tick += (_, _) =>
            {
                var prompt = App.Instance.Windows.OfType<PromptDialog>().FirstOrDefault();
                if (prompt is null) return;
                // Stopping on the first prompt found means the text is entered only once. The
                // finally block also stops the timer if no prompt appears or the click throws.
                promptTimer.Stop();
                ((TextBox)prompt.FindName("InputText")).Text = "From rail";
                ((Button)prompt.FindName("OkButton")).RaiseEvent(
                    new RoutedEventArgs(ButtonBase.ClickEvent));
            };
            promptTimer.Start();
            try
            {
                ((Button)window.FindName("NewCollectionButton")).RaiseEvent(
                    new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            finally { promptTimer.Stop(); }
            Check(CaptureLibrary.Collections().Any(collection => collection.Name == "From rail"),
                "The separate New collection rail button did not create the requested collection.");
            report.Add("rail_new_collection_uses_existing_prompt=True");
            await Task.Delay(200);

            // The empty collection is selected while an editor document is open. The document must
            // stay the same object, and the library must show EmptyPanel.
            var emptyCollection = CaptureLibrary.Collections().Single(c => c.Name == "From rail");
            var editorDocument = App.Instance.Document;
            browser.SelectedItem = browser.Items.Cast<CollectionChoice>()
                .Single(c => c.Source == $"c{emptyCollection.Id}");
            Layout(stack);
            Check(window.TestStrip.Source == $"c{emptyCollection.Id}" &&
                ReferenceEquals(App.Instance.Document, editorDocument) &&
                ((FrameworkElement)library.FindName("EmptyPanel")).IsVisible,
                "An empty collection must remain selectable without opening a photo.");
            // Turning the folder source back on must add a "folder" entry to the browser after a
            // short wait.
            FolderCaptures.Enabled = true;
            await Task.Delay(200);
            Layout(stack);
            Check(browser.Items.Cast<CollectionChoice>().Any(c => c.Source == "folder"),
                "The enabled Screenshots source is missing.");

            var firstLibrary = CaptureLibrary.FilePath;
            // Opening a new album must reset the source to "all", show three entries and clear
            // every preview. Locking and closing it must still show the unlock panel next to the
            // browser.
            var secondLibrary = CaptureLibrary.CreateAlbum("Navigation fixture");
            await window.TestOpenAlbumAsync(secondLibrary);
            Check(CaptureLibrary.IsOpen && CaptureLibrary.FilePath == secondLibrary,
                "The second test album did not open.");
            await Task.Delay(250);
            Layout(stack);
            Check(window.TestStrip.Source == "all" && browser.Items.Count == 3 &&
                browser.Items.Cast<CollectionChoice>().All(c => c.Preview.Count == 0),
                "Switching to an empty album must clear collection previews and selection from the previous album.");
            CaptureLibrary.SetPassword("navigation fixture password");
            CaptureLibrary.Close();
            await Task.Delay(200);
            Layout(stack);
            Check(((FrameworkElement)library.FindName("LockPanel")).IsVisible &&
                browser.IsVisible, "The locked album must retain usable navigation and its unlock surface.");
            // Reopening the first album must bring back its collection names, not keep those of
            // the album shown before it.
            await window.TestOpenAlbumAsync(firstLibrary);
            Check(CaptureLibrary.IsOpen && CaptureLibrary.FilePath == firstLibrary,
                "The original test album did not reopen.");
            await Task.Delay(250);
            Layout(stack);
            Check(browser.Items.Cast<CollectionChoice>().Any(c => c.Name == "Layout collection"),
                "Returning to the original album did not restore its own collection names.");
            report.Add("empty_collections_folder_source_album_switch_and_locked_album_navigation=True");

            // With both editor and album docked on the left, leaving the editor must restore the
            // album's 180 px width.
            App.Instance.SetDocument(new EditorDocument(image, null));
            dock.DockTo(DockSide.Left);
            Layout(stack);
            App.Instance.SetDocument(null);
            Layout(stack);
            Check(Math.Abs(pane.ActualWidth - 180) < 1,
                "Album width must restore when both modes dock at the left edge.");

            var editorImage = new EditorDocument(image, null);
            // SetDocument must report success and the editor must hold this exact document. The
            // sidebar must keep 180 px next to a horizontal editor strip.
            Check(App.Instance.SetDocument(editorImage) && window.Editor.Document == editorImage,
                "The editor fixture did not assign its document.");
            Layout(stack);
            report.Add($"editor navigation width={pane.ActualWidth:F1}; horizontal carousel={window.TestStripDock.IsHorizontal}; album visible={library.IsVisible}; document present={App.Instance.Document is not null}");
            Check(Math.Abs(pane.ActualWidth - 180) < 1 && window.TestStripDock.IsHorizontal,
                "The collection sidebar must persist beside the editor's independent horizontal carousel.");
            App.Instance.SetDocument(null);

            // The browser already lists five entries: the first three, plus "From rail" and the
            // folder source. Adding 120 collections gives the expected 125.
            for (int index = 0; index < 120; ++index)
                CaptureLibrary.CreateCollection($"Navigation collection {index}", null);
            // Awaiting at ApplicationIdle lets the browser refresh its list before the count is
            // checked. Fewer than 50 realized CollectionPreview elements shows the rows are
            // virtualized.
            await App.Instance.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            Layout(stack);
            Check(browser.Items.Count == 125 &&
                Visuals(browser).OfType<CollectionPreview>().Count() < 50,
                "A large collection list must realize only the visible and nearby preview rows.");
            // Index 123, the second-to-last row, is scrolled into view. Selecting it must change
            // the filter without opening a document.
            browser.SelectedIndex = browser.Items.Count - 2;
            browser.ScrollIntoView(browser.SelectedItem);
            Layout(stack);
            await Task.Delay(180);
            Check(window.TestStrip.Source != "all" && App.Instance.Document is null,
                "Selecting a distant collection must filter the album without opening a photo.");
            Render(stack, Path.Combine(folder, "browser-large-collection-list.png"));
            report.Add("same_edge_width_restoration_and_125_virtualized_collection_rows=True");
            // Reached only after every check has passed.
            exit = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            // Closes the window and library, writes the report when the folder exists, and shuts
            // down with 0 on success or 1 otherwise.
            window?.Close();
            CaptureLibrary.Close();
            if (Directory.Exists(folder))
                File.WriteAllLines(Path.Combine(folder, "album-layout-report.txt"), report);
            App.Instance.Shutdown(exit);
        }
    }

    /// <summary>
    /// Forces a synchronous measure and arrange, so positions and sizes read right afterwards are
    /// current.
    /// </summary>
    private static void Layout(FrameworkElement root) => root.UpdateLayout();

    private static void Render(FrameworkElement root, string path)
    {
        // Sizes round up, for example 983.4 to 984 px. At 96 DPI one pixel equals one layout unit.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth),
            (int)Math.Ceiling(root.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        ImageOutput.SavePng(bitmap, path);
    }

    /// <summary>
    /// Walks depth-first with the root first. Enumeration is lazy, so each query reads the visual
    /// tree at the moment it runs; the Contains checks after a selection change rely on this.
    /// </summary>
    private static IEnumerable<DependencyObject> Visuals(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); ++i)
            foreach (var child in Visuals(VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }

    private static void Check(bool condition, string message)
    {
        // The message becomes the exception text that RunAsync's catch writes into the report.
        if (!condition) throw new InvalidOperationException(message);
    }
}
