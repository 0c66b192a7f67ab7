/*
 * Ties the library half of the window together: two CollectionStrip instances (the sidebar in
 * NavigationDock and the carousel in StripDock), the LibraryView album, the footer radios, the
 * toolbar's carousel chooser and album switching. InitializeLibrary must run once, after the docks
 * exist; it builds both strips, subscribes to their events and to App.Instance.DocumentChanged,
 * and undoes that on Closed. The sidebar's source flows through ForwardSource into both the album
 * and the carousel, while a source the carousel picks for itself only resyncs the chooser. Album
 * switches run the library call on the thread pool, and _albumSwitches keeps the surfaces disabled
 * until the last switch ends.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using TorriTor.Layout;
using ZalvoDor.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// The library side of the window: the album view over the editor, the collection sidebar and the editor's carousel,
/// the footer's view and strip controls, the toolbar's carousel chooser, library settings and album switching.
internal partial class MainWindow
{
    /// <summary>
    /// Order matters: BuildFooterControls pairs these with its glyphs by position, and
    /// FillLibraryMenu lists the views in this order.
    /// </summary>
    private static readonly string[] LibraryViews = ["shelves", "flow", "grid", "timeline"];
    /// <summary>
    /// Retention presets; each count entry has its number after the six-character "count:" prefix,
    /// which FillKeepChoices cuts off for display.
    /// </summary>
    private static readonly string[] KeepChoices = ["all", "count:100", "count:200", "count:1000"];
    /// <summary>
    /// Upper bound on entries in the Recent menu, counted after videos are filtered out.
    /// </summary>
    private const int RecentCount = 10;

    /// <summary>
    /// Both strips are assigned in InitializeLibrary and are null until then, so nothing may use
    /// them earlier.
    /// </summary>
    private CollectionStrip _navigationStrip = null!;
    private CollectionStrip _strip = null!;
    private readonly ComboBox _stripChooser = new() { Width = 180, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    private AlbumsDialog? _albums;
    /// <summary>
    /// Together with _forwardedSession, records what ForwardSource last pushed: the same source in
    /// the same library session is skipped, while a new session forces a reload even for the same
    /// source.
    /// </summary>
    private string? _forwardedSource;
    private long _forwardedSession = -1;
    /// <summary>
    /// Number of OpenAlbumAsync calls still running; overlapping switches each add one, and only
    /// the last to finish turns the surfaces back on.
    /// </summary>
    private int _albumSwitches;
    /// <summary>
    /// True while FillStripChooser rewrites the chooser, so the chooser's SelectionChanged handler
    /// does not send that programmatic selection back to _strip.SetSource.
    /// </summary>
    private bool _fillingChooser;

    /// How the album manager is shown; modal unless a test shows it modeless.
    internal Func<AlbumsDialog, bool?> PresentAlbums { get; set; } = dialog => dialog.ShowDialog();

    internal CollectionStrip TestNavigationStrip => _navigationStrip;
    /// <summary>
    /// Whichever strip the current mode shows: the sidebar while the album is up, the editor's
    /// carousel otherwise.
    /// </summary>
    internal CollectionStrip TestStrip => LibraryShowing ? _navigationStrip : _strip;
    internal LibraryView TestLibrary => Library;
    internal AlbumsDialog? TestAlbumsDialog => _albums;
    internal bool TestAlbumsOpen => _albums is { IsVisible: true };
    internal bool TestAlbumBusy => _albumSwitches > 0;

    /// The album surfaces stayed disabled after a switch ended.
    internal bool TestAlbumSwitchFrozen => _albumSwitches == 0 && !(Library.IsEnabled && _navigationStrip.IsEnabled && _strip.IsEnabled);

    /// <summary>
    /// A presenter that shows the dialog modeless and returns null at once, so a test can go on
    /// driving the window while the dialog is open.
    /// </summary>
    internal void TestUseModelessAlbums() => PresentAlbums = dialog =>
    {
        dialog.Show();
        return null;
    };

    internal void TestCloseAlbums() => _albums?.Close();
    internal Task TestOpenAlbumAsync(string path) => OpenAlbumAsync(path);
    internal void TestToggleLibrary() => ShowLibrary(!LibraryShowing);
    internal void TestOpenLibraryCapture(CaptureItem item) => OpenLibraryCapture(item);

    internal void TestShowLibraryView(string view)
    {
        ShowLibrary(true);
        Library.SetView(view);
    }

    private bool LibraryShowing => Library.Visibility == Visibility.Visible;

    /// Wires the library part; the constructor calls it once the frame is built.
    private void InitializeLibrary()
    {
        // Both strips share the LibSlider style; FindResource throws if no such resource is found.
        var slider = (Style)FindResource("LibSlider");
        _navigationStrip = new CollectionStrip(NavigationDock, slider);
        _strip = new CollectionStrip(StripDock, slider);
        NavigationDock.Pane = _navigationStrip;
        StripDock.Pane = _strip;
        // Read with the invariant culture, the same way the width is written below; unparseable,
        // zero or negative values leave the dock's default width.
        if (double.TryParse(Settings.Get("AlbumStripWidth"), NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && width > 0)
            NavigationDock.PaneWidth = width;
        NavigationDock.LayoutChanged += () =>
        {
            // Saved only while the pane is open, so the stored width is always that of the open
            // pane and minimising does not overwrite it.
            if (!NavigationDock.IsMinimized) Settings.Set("AlbumStripWidth", NavigationDock.PaneWidth.ToString(CultureInfo.InvariantCulture));
        };
        StripDock.IsMinimized = Settings.GetBool("StripMinimized", false);
        StripDock.LayoutChanged += () => Settings.SetBool("StripMinimized", StripDock.IsMinimized);
        StripDock.SideChanged += UpdateStripControls;

        // Only the sidebar drives the shared source; when the carousel changes its own source,
        // just the toolbar chooser is resynced and the album keeps its source.
        _navigationStrip.SourceChanged += ForwardSource;
        _strip.SourceChanged += FillStripChooser;
        foreach (var strip in new[] { _navigationStrip, _strip })
        {
            strip.StatusMessage += SetStatus;
            strip.OpenRequested += OpenLibraryCapture;
            // Item menus from either strip are built by the album, so both strips offer the
            // album's commands.
            strip.ItemMenuRequested += (item, anchor) => Library.ShowItemMenu(item, anchor, OpenLibraryCapture, "");
        }

        Library.SearchAnchor = LibrarySearchButton;
        Library.OpenRequested += OpenLibraryCapture;
        // The returned task is discarded; when Capture is null, nothing starts.
        Library.CaptureRequested += () => _ = App.Instance.Capture?.Start(CaptureMode.Region);
        Library.StatusMessage += SetStatus;
        Library.CountChanged += count => CollectionCountText.Text = count;
        Library.LinkRequested += (link, _) => ShowLinkCard(link);
        Library.ViewChanged += UpdateLibraryControls;
        Library.ContextMenu = new ContextMenu();
        // The menu is rebuilt on every opening, so its check marks follow the current view,
        // grouping and card setting.
        Library.ContextMenu.Opened += (_, _) => FillLibraryMenu(Library.ContextMenu);

        LibrarySearchRequested += () =>
        {
            ShowLibrary(true);
            Library.FocusSearch();
        };
        NewCollectionRequested += () =>
        {
            ShowLibrary(true);
            Library.CreateCollection();
        };
        LibrarySettingsRequested += ShowAlbums;
        // After the window's own handler has put the sidebar's sides on the rail's menu.
        RailMenu.Opened += (_, _) => _navigationStrip.AddSidebarOptions(RailMenu);
        CollectionPickerBtn.Click += (_, _) => _navigationStrip.SourceMenu(CollectionPickerBtn).IsOpen = true;
        _stripChooser.SelectionChanged += (_, _) =>
        {
            // Only a ComboBoxItem tagged with a string source is acted on; a cleared selection
            // does nothing.
            if (!_fillingChooser && _stripChooser.SelectedItem is ComboBoxItem { Tag: string source }) _strip.SetSource(source);
        };
        AutomationProperties.SetName(_stripChooser, LocaleManager.Loc("Str_Lib_Carousel"));
        // Inserted at index 0, so the chooser comes first in the toolbar's right-hand bar.
        RightBar.Children.Insert(0, _stripChooser);

        BuildFooterControls();
        FillKeepChoices();
        PreviewKeyDown += OnLibraryKeyDown;
        // Pictures dropped on the album go into it; ZalvoDor's own tile drags add no copy.
        Library.AllowDrop = true;
        // While one of the app's own tile drags is active, the album shows no drop effect.
        Library.DragOver += (_, e) => { if (ImageDrag.Active) { e.Effects = DragDropEffects.None; e.Handled = true; } };
        // The drop counts as handled only when it is not an internal drag and DropImages reports
        // that it took the data.
        Library.Drop += (_, e) => e.Handled = !ImageDrag.Active && DropImages(e.Data);
        App.Instance.DocumentChanged += OnLibraryDocumentChanged;
        Relocalized += RelocalizeLibrary;
        // Unsubscribing from the app-wide event stops App.Instance from holding this closed window
        // and calling into it.
        Closed += (_, _) =>
        {
            App.Instance.DocumentChanged -= OnLibraryDocumentChanged;
            _albums?.Close();
            _navigationStrip.Dispose();
            _strip.Dispose();
        };
        // Initial sync: pushes the sidebar's source, fills the chooser, and shows the album only
        // when no document is open.
        ForwardSource();
        FillStripChooser();
        ShowLibrary(App.Instance.Document is null);
    }

    /// The album covers the editor, or the editor shows again.
    private void ShowLibrary(bool show)
    {
        Library.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The album's carousel shares its info-card preference with the editor's strip.
        if (show) ((CoverFlow)Library.FindName("BigFlow")).ShowInfoCards = Settings.GetBool(CollectionStrip.InfoCardsSetting, false);
        // The album and the editor stage are never both visible; the controls are then recomputed
        // because the carousel's visibility depends on the mode.
        EditorStage.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        UpdateLibraryControls();
    }

    /// The sidebar's source filters the album and the editor's carousel; reloads of the same source change nothing.
    private void ForwardSource()
    {
        var source = _navigationStrip.Source;
        // The caption is set before the early return, so a renamed source still shows its new name
        // even when nothing is reloaded.
        CollectionNameText.Text = _navigationStrip.SourceCaption;
        // Example: the sidebar reports "c3" again within the same session, so source and session
        // match and the album and carousel keep their state; after the library reopens under a new
        // session, the same "c3" is pushed again.
        if (source == _forwardedSource && _forwardedSession == CaptureLibrary.Session) return;
        _forwardedSource = source;
        _forwardedSession = CaptureLibrary.Session;
        Library.SetSource(source);
        _strip.SetSource(source);
    }

    /// Opens a capture of the album (or of a folder) in the editor; the album then steps aside.
    private void OpenLibraryCapture(CaptureItem item)
    {
        // Only the listed exception types become a status message; any other exception propagates
        // to the caller.
        try
        {
            App.Instance.OpenLibraryCapture(item);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or KeyNotFoundException or InvalidOperationException
                                          or UnauthorizedAccessException or NotSupportedException)
        {
            SetStatus(error.Message);
        }
    }

    /// The latest captures of the album, newest first; one opens in the editor.
    private void OnRecentMenu(object sender, RoutedEventArgs e)
    {
        RecentMenu.Items.Clear();
        // Videos are removed before Take, so up to ten still captures are listed even when newer
        // videos exist; the newest-first order is the one CaptureLibrary.Items() returns.
        foreach (var item in CaptureLibrary.Items().Where(i => !i.IsVideo).Take(RecentCount))
        {
            // Each header pairs the capture time, in the current culture's short date and time
            // form, with its window text.
            var entry = new MenuItem { Header = $"{item.Taken.ToString("g", CultureInfo.CurrentCulture)}   {item.Window}" };
            entry.Click += (_, _) => OpenLibraryCapture(item);
            RecentMenu.Items.Add(entry);
        }
        // A disabled placeholder keeps the menu from opening empty.
        if (RecentMenu.Items.Count == 0) RecentMenu.Items.Add(new MenuItem { Header = LocaleManager.Loc("Str_Recent_None"), IsEnabled = false });
        OpenMenu(RecentMenu, RecentBtn);
    }

    /// A document hides the album and both strips follow its capture; no document shows the album.
    private void OnLibraryDocumentChanged()
    {
        ShowLibrary(App.Instance.Document is null);
        // With no document or no current item, the strips keep their place; otherwise both follow
        // the same capture under the same source.
        if (App.Instance.Document is null || App.Instance.CurrentItem is not { } item) return;
        var source = CaptureSource(item);
        _navigationStrip.Follow(item, source);
        _strip.Follow(item, source);
    }

    /// The sidebar's source when it holds the capture; otherwise the capture's own folder or collection.
    private string CaptureSource(CaptureItem item)
    {
        // Captures with a negative id take their source from FolderCaptures rather than from the
        // collections.
        if (item.Id < 0) return FolderCaptures.SourceForItem(item);
        var current = _navigationStrip.Source;
        // A collection id that no longer names an existing collection falls back to Unfiled, "c0",
        // as does a capture with no collection.
        var own = item.CollectionId is { } id && CaptureLibrary.Collections().Any(c => c.Id == id)
            ? "c" + id.ToString(CultureInfo.InvariantCulture) : "c0";
        // Example: with the sidebar on "all", "all" is kept; on "c2" with a capture in collection
        // 2, "c2" is kept; on "c2" with a capture in collection 5, both strips move to "c5".
        return current == "all" || current == own ? current : own;
    }

    /// The carousel strip shows beside the editor, and over the album only in the views without a carousel.
    private void UpdateLibraryControls()
    {
        // Example: over the album, "shelves" or "flow" hides the carousel pane and "grid" or
        // "timeline" shows it; with the editor up, the pane always shows.
        StripDock.ShowPane = !LibraryShowing || Library.CurrentView is "grid" or "timeline";
        foreach (var radio in FooterLibraryViews.Children.OfType<RadioButton>())
            radio.IsChecked = LibraryShowing && Equals(radio.Tag, Library.CurrentView);
        UpdateStripControls();
    }

    private void UpdateStripControls()
    {
        // The side radios show only while the carousel pane does, and each is checked by comparing
        // its DockSide tag with the dock's side.
        FooterStripControls.Visibility = StripDock.ShowPane ? Visibility.Visible : Visibility.Collapsed;
        foreach (var radio in FooterStripControls.Children.OfType<RadioButton>())
            radio.IsChecked = Equals(radio.Tag, StripDock.Side);
    }

    /// The footer's library views (each shows the album in that view) and the carousel's place.
    private void BuildFooterControls()
    {
        // A string tag marks a view radio and a DockSide tag a side radio, which puts each set in
        // its own exclusive group.
        RadioButton Radio(object tag, string glyph, string key, Action click)
        {
            var radio = new RadioButton
            {
                Tag = tag, Content = glyph, GroupName = tag is string ? "LibraryView" : "StripSide",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Margin = new Thickness(2, 2, 0, 2),
            };
            radio.SetResourceReference(StyleProperty, "ChipToggle");
            radio.Click += (_, _) => click();
            Name(radio, key);
            return radio;
        }
        // Zip pairs views with glyphs by position and stops at the shorter list, so a new view
        // without a glyph at the same index would be dropped.
        foreach (var (view, glyph) in LibraryViews.Zip(new[] { "\uE8B9", "\uE8A1", "\uE80A", "\uE81C" }))
            FooterLibraryViews.Children.Add(Radio(view, glyph, LibraryViewKey(view), () => TestShowLibraryView(view)));
        foreach (var (side, glyph) in new[] { (DockSide.Top, "\uE74A"), (DockSide.Bottom, "\uE74B") })
            FooterStripControls.Children.Add(Radio(side, glyph, "Str_Dock_" + side, () => StripDock.DockTo(side)));
        // Sets the first check states once both radio sets exist.
        UpdateLibraryControls();
    }

    /// <summary>
    /// Accessible name and tooltip share one localised text; RelocalizeLibrary calls this again
    /// after a language change.
    /// </summary>
    private static void Name(FrameworkElement element, string key)
    {
        AutomationProperties.SetName(element, LocaleManager.Loc(key));
        element.ToolTip = LocaleManager.Loc(key);
    }

    /// <summary>
    /// Any view not matched here, "shelves" included, gets the shelves text.
    /// </summary>
    private static string LibraryViewKey(string view) => view switch
    {
        "flow" => "Str_Lib_ViewFlow",
        "grid" => "Str_Lib_ViewGrid",
        "timeline" => "Str_Lib_ViewTimeline",
        _ => "Str_Lib_ViewShelves",
    };

    /// The album's own menu: its views, its grouping and the info cards of its carousels.
    private void FillLibraryMenu(ContextMenu menu)
    {
        menu.Items.Clear();
        foreach (var view in LibraryViews)
        {
            var item = new MenuItem { Header = LocaleManager.Loc(LibraryViewKey(view)), IsCheckable = true, IsChecked = Library.CurrentView == view };
            item.Click += (_, _) => Library.SetView(view);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // The grouping items are disabled in the timeline view.
        foreach (var group in new[] { "date", "collection" })
        {
            var item = new MenuItem
            {
                Header = LocaleManager.Loc(group == "date" ? "Str_Lib_GroupDate" : "Str_Lib_GroupCollection"),
                IsCheckable = true,
                IsChecked = Library.CurrentGroup == group,
                IsEnabled = Library.CurrentView != "timeline",
            };
            item.Click += (_, _) => Library.SetGroup(group);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // The big carousel's card toggle flips the live control and stores the same setting that
        // ShowLibrary reads, so the album and the editor's strip share one preference.
        var flow = (CoverFlow)Library.FindName("BigFlow");
        var cards = new MenuItem { Header = LocaleManager.Loc("Str_Lib_ShowInfoCards"), IsCheckable = true, IsChecked = flow.ShowInfoCards };
        cards.Click += (_, _) =>
        {
            flow.ShowInfoCards = !flow.ShowInfoCards;
            Settings.SetBool(CollectionStrip.InfoCardsSetting, flow.ShowInfoCards);
        };
        menu.Items.Add(cards);
    }

    /// The toolbar's chooser of the carousel's source: all captures, the collections, Unfiled and the folders.
    private void FillStripChooser()
    {
        // Order: all, then the open library's collections, Unfiled, the capture folder when
        // enabled, then linked folders; "all" and "c0" are listed even when no library is open.
        var choices = new List<(string Source, string Name)> { ("all", LocaleManager.Loc("Str_Strip_All")) };
        if (CaptureLibrary.IsOpen)
            choices.AddRange(CaptureLibrary.Collections().Select(c => ("c" + c.Id.ToString(CultureInfo.InvariantCulture), c.Name)));
        choices.Add(("c0", LocaleManager.Loc("Str_Lib_Unfiled")));
        if (FolderCaptures.Enabled) choices.Add(("folder", FolderCaptures.Name));
        choices.AddRange(FolderCaptures.LinkedCollections().Select(f => (f.Source, f.Name)));

        _fillingChooser = true;
        try
        {
            var items = _stripChooser.Items.OfType<ComboBoxItem>().ToList();
            // Items are rebuilt only when the (source, name) pairs differ, so an unchanged list
            // keeps its item objects and only the selection is reset.
            if (!items.Select(i => ((string)i.Tag, (string)i.Content)).SequenceEqual(choices))
            {
                _stripChooser.Items.Clear();
                foreach (var (source, name) in choices) _stripChooser.Items.Add(new ComboBoxItem { Tag = source, Content = name });
            }
            // If no item's tag equals the carousel's source, nothing is selected.
            _stripChooser.SelectedItem = _stripChooser.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, _strip.Source));
        }
        finally { _fillingChooser = false; }
    }

    // ---- Library settings and albums ----
    private void FillKeepChoices()
    {
        // A stored value that is not a preset is appended as an extra choice, so the First lookup
        // below always finds the current setting.
        var keep = CaptureLibrary.Keep;
        // Cleared first because ShowAlbums and RelocalizeLibrary call this again.
        LibraryKeepCombo.Items.Clear();
        foreach (var choice in KeepChoices.Contains(keep) ? KeepChoices : KeepChoices.Append(keep))
        {
            var header = choice == "all" ? LocaleManager.Loc("Str_Lib_KeepAll")
                : string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Lib_KeepCount"), choice[6..]);
            LibraryKeepCombo.Items.Add(new ComboBoxItem { Tag = choice, Content = header });
        }
        LibraryKeepCombo.SelectedItem = LibraryKeepCombo.Items.OfType<ComboBoxItem>().First(i => Equals(i.Tag, keep));
        AutomationProperties.SetName(LibraryKeepCombo, LocaleManager.Loc("Str_Lib_Keep"));
    }

    private void OnLibraryKeepSave(object sender, RoutedEventArgs e)
    {
        // Nothing is written or announced when the selection equals the stored value.
        if (LibraryKeepCombo.SelectedItem is not ComboBoxItem { Tag: string keep } || keep == CaptureLibrary.Keep) return;
        CaptureLibrary.Keep = keep;
        SetStatus(LocaleManager.Loc("Str_Lib_KeepSaved"));
    }

    /// The album manager, which hosts the library settings while it is open.
    private void ShowAlbums()
    {
        // Only one manager at a time: a second request brings the open one forward.
        if (_albums is not null)
        {
            _albums.Activate();
            return;
        }
        // The settings popup closes first, because its LibrarySettingsScroll content is handed to
        // the dialog to host.
        LibrarySettingsPopup.IsOpen = false;
        FillKeepChoices();
        // The dialog is owned by this window only while the window is visible.
        var dialog = new AlbumsDialog(IsVisible ? this : null, LibrarySettingsScroll, OpenAlbumAsync);
        _albums = dialog;
        dialog.Closed += (_, _) =>
        {
            // Clears the field only if it still holds this dialog, so the Closed event of an older
            // dialog cannot drop a newer one.
            if (ReferenceEquals(_albums, dialog)) _albums = null;
        };
        // With the default presenter this call returns only after the dialog closes.
        PresentAlbums(dialog);
    }

    /// Switches to another album off the UI thread (it may wait for another process's lock); a protected one asks
    /// for its password until it opens or the user gives up. The album surfaces wait meanwhile.
    private async Task OpenAlbumAsync(string path)
    {
        // Returns without touching anything when the current album's document cannot be released.
        if (!App.Instance.ReleaseAlbumDocument()) return;
        _albumSwitches++;
        SetAlbumSurfacesEnabled(false);
        try
        {
            string? password = null;
            while (true)
            {
                // Each attempt copies its password into a local, and the worker lambda uses that
                // copy.
                var tried = password;
                // The switch runs on the thread pool; the failure text comes back in the tuple
                // because an out value cannot leave the lambda on its own.
                var (opened, error) = await Task.Run(() => (CaptureLibrary.TrySwitchAlbum(path, tried, out var failure), failure));
                if (opened)
                {
                    // After the await this runs back on the UI thread, where completing the switch
                    // can touch the window.
                    App.Instance.CompleteAlbumSwitch();
                    return;
                }
                // A wrong password is recognised by comparing the failure text with the localised
                // message; any other failure ends the loop with a status line.
                if (error != LocaleManager.Loc("Str_Lib_WrongPassword"))
                {
                    SetStatus(string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Lib_OpenFailed"), error));
                    return;
                }
                // The first prompt shows no error line, and later prompts say the password was
                // wrong; the prompt is owned by the album manager when it is open, otherwise by
                // this window if it is visible.
                var ask = new PromptDialog(LocaleManager.Loc("Str_Lib_PasswordTitle"), tried is null ? "" : LocaleManager.Loc("Str_Lib_WrongPassword"),
                    LocaleManager.Loc("Str_Lib_Unlock"), "", PromptKind.Password) { Owner = (Window?)_albums ?? (IsVisible ? this : null) };
                // Cancelling the prompt ends the switch; the finally block still lowers the count.
                if (ask.ShowDialog() != true) return;
                password = ask.Text;
            }
        }
        finally
        {
            _albumSwitches--;
            if (_albumSwitches == 0) SetAlbumSurfacesEnabled(true);
        }
    }

    private void SetAlbumSurfacesEnabled(bool enabled)
    {
        Library.IsEnabled = enabled;
        _navigationStrip.IsEnabled = enabled;
        _strip.IsEnabled = enabled;
    }

    // ---- Keys and language ----
    /// F7 shows or hides the album; over the album the picture commands act on its focused capture.
    private void OnLibraryKeyDown(object sender, KeyEventArgs e)
    {
        // Keys that an earlier handler already took are left alone.
        if (e.Handled) return;
        // Alt chords arrive as Key.System, so the real key is read from SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = e.KeyboardDevice.Modifiers;
        if (key == Key.F7 && modifiers == ModifierKeys.None)
        {
            ShowLibrary(!LibraryShowing);
            e.Handled = true;
            return;
        }
        // Picture commands apply only over the album, and never while a text or password box has
        // the key.
        if (!LibraryShowing || e.OriginalSource is TextBox or PasswordBox) return;
        bool ctrl = modifiers == ModifierKeys.Control, ctrlShift = modifiers == (ModifierKeys.Control | ModifierKeys.Shift);
        // Example: Ctrl+C gives (C, true, false) and copies; Ctrl+Shift+S gives (S, false, true)
        // and saves as; Ctrl+Shift+C matches nothing, because ctrl needs Control alone.
        Action? run = (key, ctrl, ctrlShift) switch
        {
            (Key.C, true, _) => Library.CopyFocused,
            (Key.S, _, true) => Library.SaveAsFocused,
            (Key.E, true, _) => Library.ShowFocusedInExplorer,
            (Key.M, true, _) => Library.MoveFocused,
            (Key.P, true, _) => Library.PrintFocused,
            (Key.F2, _, _) when modifiers == ModifierKeys.None => Library.NoteFocused,
            _ => null,
        };
        if (run is null) return;
        e.Handled = true;
        run();
    }

    private void RelocalizeLibrary()
    {
        Library.Relocalize();
        _navigationStrip.Relocalize();
        _strip.Relocalize();
        // Texts set from code are refreshed here by hand; the chooser and the keep list are
        // rebuilt so their item texts follow the new language.
        CollectionNameText.Text = _navigationStrip.SourceCaption;
        AutomationProperties.SetName(_stripChooser, LocaleManager.Loc("Str_Lib_Carousel"));
        foreach (var radio in FooterLibraryViews.Children.OfType<RadioButton>()) Name(radio, LibraryViewKey((string)radio.Tag));
        // Side radios carry DockSide tags, so their keys are rebuilt from the enum names as in
        // BuildFooterControls.
        foreach (var radio in FooterStripControls.Children.OfType<RadioButton>()) Name(radio, "Str_Dock_" + radio.Tag);
        FillStripChooser();
        FillKeepChoices();
    }
}
