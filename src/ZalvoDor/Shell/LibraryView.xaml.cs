/*
 * Shows the capture library in one of four views: shelves of cover flows, one large cover flow, a
 * tile grid or a dated timeline. Items can be grouped by day or by collection, and the file also
 * drives the menus for single captures and for collections. Reload is the hub. It resets per-album
 * state when CaptureLibrary.Session changes, then waits for the library to open or shows the lock
 * panel. Next it filters items by the search text and the current source, and either fills BigFlow
 * or turns Groups into LibraryRow entries through BuildRows, which BuildRow later makes into
 * headers, shelves or tile rows. Change events, search typing, view and group switches and resizes
 * lead back to Reload or BuildRows, deferred through _dirty while the view is hidden. Changes go
 * through TryChangeAlbum with the session they started from, and menu entries re-check
 * CaptureLibrary.IsCurrent before acting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZalvoDor.Capture;
using ZalvoDor.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

public partial class LibraryView : UserControl
{
    // Sizes are logical WPF pixels, independent of monitor DPI.
    private const double GridTileWidth = 208;
    private const double GridTileHeight = 128;
    private const double TimelineTileWidth = 168;
    private const double TimelineTileHeight = 104;
    private const double TimelineGutter = 32;
    /// <summary>
    /// TileGap is added to each tile's width in TilesPerRow together with a further 14.
    /// TimelineGutter is the width of the spine column that timeline headers and tile rows put on
    /// their left, and it is also subtracted from the available width.
    /// </summary>
    private const double TileGap = 12;
    /// <summary>
    /// Debounces search typing: each TextChanged restarts it, and its Tick stops it and reloads
    /// once, so typing a word quickly gives one Reload 250 ms after the last key instead of one per
    /// character.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Set while a Background-priority reload is queued by OnLibraryChanged, so a burst of change
    /// events collapses into a single Reload.
    /// </summary>
    private bool _reloadQueued;
    /// <summary>
    /// Tiles per row used by the last BuildRows; SizeChanged compares against it and rebuilds only
    /// when a resize changes the count.
    /// </summary>
    private int _tilesPerRow;
    /// <summary>
    /// The busy overlay while shown, null otherwise; ShowBusy and HideBusy check it so repeated
    /// calls do nothing, and TryUnlock treats a non-null value as an unlock already running.
    /// </summary>
    private Border? _busy;

    /// <summary>
    /// Raised with the capture to open, from tile clicks, cover flow activation and the Open menu
    /// entry.
    /// </summary>
    internal event Action<CaptureItem>? OpenRequested;
    public event Action? CaptureRequested;
    public event Action<string>? StatusMessage;
    /// <summary>
    /// Raised by each Reload that gets past the busy and lock checks, carrying the same text
    /// written to CountText.
    /// </summary>
    public event Action<string>? CountChanged;

    /// <summary>
    /// Switches the source filter: "all", "c0" for unfiled, "c" plus a collection id, or a folder
    /// source recognised by FolderCaptures.IsSource. An unchanged source does nothing; a loaded
    /// view reloads at once, otherwise the change is marked dirty for a later load.
    /// </summary>
    public void SetSource(string source)
    {
        if (_source == source)
        {
            return;
        }
        _source = source;
        if (IsLoaded)
        {
            Reload();
            return;
        }
        _dirty = true;
    }

    /// <summary>
    /// Raised from the OCR links submenu with the chosen link text and the element the menu was
    /// anchored to.
    /// </summary>
    public event Action<string, FrameworkElement>? LinkRequested;

    private static string Loc(string key) => LocaleManager.Loc(key);

    /// <summary>
    /// These string keys are compared throughout; SetView and SetGroup refuse any view or group
    /// outside the names they list.
    /// </summary>
    private string _source = "all";
    private string _view = "shelves";
    private string _group = "date";
    /// <summary>
    /// _items is the filtered list on screen, _collections the collections relevant to the source,
    /// and _folderItems the main folder's captures, emptied for any source but "all"; Reload
    /// replaces all three each time.
    /// </summary>
    private IReadOnlyList<CaptureItem> _items = [];
    private IReadOnlyList<CaptureCollection> _collections = [];
    private IReadOnlyList<CaptureItem> _folderItems = [];
    /// <summary>
    /// Front card id per shelf row key, so a rebuilt shelf reopens at the card last brought to
    /// front; cleared when the album session changes.
    /// </summary>
    private readonly Dictionary<string, long> _shelfFront = [];
    /// <summary>
    /// True until a Reload has run for the current state; set when changes arrive while the view is
    /// not loaded or not visible.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Session of the album last shown; it starts at -1 so that Reload's reset branch runs against
    /// any other session value, clearing search, source, shelf fronts and BigFlow.
    /// </summary>
    private long _albumSession = -1;

    /// <summary>
    /// The dialog presenters can be replaced; the defaults show each dialog modally, and the
    /// confirmation presenter returns the dialog's Confirmed flag rather than the ShowDialog
    /// result.
    /// </summary>
    internal Func<PromptDialog, bool?> PresentPrompt { get; set; } = dialog => dialog.ShowDialog();
    internal Func<FileDialog, Window?, bool?> PresentExportDialog { get; set; } = (dialog, owner) => dialog.ShowDialog(owner);
    internal Func<ConfirmDialog, bool> PresentConfirmation { get; set; } = dialog =>
    {
        dialog.ShowDialog();
        return dialog.Confirmed;
    };

    public LibraryView()
    {
        InitializeComponent();
        // A saved view outside the four known names falls back to shelves, and any saved group
        // other than collection falls back to date.
        var savedView = Settings.Get("LibraryView");
        _view = savedView is "shelves" or "flow" or "grid" or "timeline" ? savedView : "shelves";
        _group = Settings.Get("LibraryGroup") == "collection" ? "collection" : "date";
        // BigFlow is the single large cover flow of the flow view; it takes thumbnails and
        // previews from CaptureLibrary and sends activation, menu, delete and selection changes
        // back into this view.
        BigFlow.ThumbnailSource = CaptureLibrary.RequestThumb;
        BigFlow.DeferHiddenLoading = true;
        BigFlow.SelectedPreviewSource = CaptureLibrary.LoadPreview;
        BigFlow.Describe = Describe;
        BigFlow.ItemActivated += item => OpenRequested?.Invoke(item);
        BigFlow.ItemMenuRequested += ShowItemMenu;
        BigFlow.DeleteRequested += Delete;
        BigFlow.SelectionChanged += UpdateBigFlowCaption;
        // A DispatcherTimer repeats until stopped, so the tick stops it first to get exactly one
        // reload per pause in typing.
        _searchDelay.Tick += (_, _) =>
        {
            _searchDelay.Stop();
            Reload();
        };
        // Change subscriptions exist only while loaded and are removed again in Unloaded, so an
        // unloaded view is not reloaded by library, folder or colour changes.
        Loaded += (_, _) =>
        {
            CaptureLibrary.Changed += OnLibraryChanged;
            FolderCaptures.Changed += OnLibraryChanged;
            CardColors.Changed += OnLibraryChanged;
            Relocalize();
            if (_dirty)
            {
                Reload();
            }
        };
        Unloaded += (_, _) =>
        {
            CaptureLibrary.Changed -= OnLibraryChanged;
            FolderCaptures.Changed -= OnLibraryChanged;
            CardColors.Changed -= OnLibraryChanged;
        };
        // Picks up changes deferred while hidden as soon as the view is shown again.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && _dirty)
            {
                Reload();
            }
        };
        SizeChanged += (_, _) =>
        {
            // Recompute tiles per row, rebuild only if the count changed.
            if (_view is "grid" or "timeline" && TilesPerRow() != _tilesPerRow)
            {
                BuildRows();
            }
        };
    }

    /// <summary>
    /// Reload fetches the Loc strings for counts, headers and menus again, so rebuilding refreshes
    /// them; before the view is loaded nothing is done.
    /// </summary>
    public void Relocalize()
    {
        if (IsLoaded)
        {
            Reload();
        }
    }

    /// <summary>
    /// Handles CaptureLibrary, FolderCaptures and CardColors change events. Only the first event of
    /// a burst queues work. The queued callback runs at Background priority, below input and
    /// rendering, clears the flag, then reloads if visible or marks the view dirty for
    /// IsVisibleChanged.
    /// </summary>
    private void OnLibraryChanged()
    {
        if (_reloadQueued)
        {
            return;
        }

        _reloadQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _reloadQueued = false;
            if (IsVisible)
            {
                Reload();
            }
            else
            {
                _dirty = true;
            }
        }));
    }

    /// <summary>
    /// Re-queries everything and rebuilds the view. The session check comes first so per-album
    /// state is reset before the search box or source is read, and the open checks come before any
    /// query, so a closed or still-opening library is never asked for items.
    /// </summary>
    public void Reload()
    {
        var session = CaptureLibrary.Session;
        if (_albumSession != session)
        {
            _albumSession = session;
            _searchDelay.Stop();
            SearchBox.Clear();
            _source = "all";
            _shelfFront.Clear();
            BigFlow.Items = [];
        }
        _dirty = false;

        // The pending bar is updated even when the library is locked, while retrying is enabled
        // only once the library is open.
        var pending = CaptureLibrary.PendingCount;
        PendingBar.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        PendingText.Text = string.Format(CultureInfo.CurrentCulture, Loc("Str_Lib_Pending"), pending);
        RetryPendingBtn.IsEnabled = CaptureLibrary.IsOpen;

        // While the library is still opening, the busy overlay shows and Reload runs again once
        // the Opening task ends in any way. The continuation runs on the thread pool, so it
        // marshals back to the dispatcher before touching UI.
        if (!CaptureLibrary.IsOpen && !CaptureLibrary.Opening.IsCompleted)
        {
            ShowBusy();
            CaptureLibrary.Opening.ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
            {
                HideBusy();
                Reload();
            })), TaskScheduler.Default);
            return;
        }
        // Opening has finished without the library opening, so the lock or failure panel replaces
        // the content.
        if (!CaptureLibrary.IsOpen)
        {
            ShowLock();
            return;
        }
        LockPanel.Visibility = Visibility.Collapsed;

        // An empty trimmed search means no filter and is passed on as null.
        var search = SearchBox.Text.Trim();
        _items = CaptureLibrary.Items(search.Length > 0 ? search : null);
        _collections = CaptureLibrary.Collections();
        _folderItems = FolderCaptures.Snapshot(search.Length > 0 ? search : null);

        // Source filter for library items. "c0" keeps items with no collection or whose collection
        // id is not among the loaded collections. Any other key must equal "c" plus the item's id:
        // with source "c7" an item in collection 7 passes, and an item without a collection yields
        // "c", which never matches.
        bool InSource(CaptureItem item)
        {
            if (_source == "all")
            {
                return true;
            }
            if (_source == "c0")
            {
                return item.CollectionId is not { } id || !_collections.Any(c => c.Id == id);
            }
            return "c" + item.CollectionId?.ToString(CultureInfo.InvariantCulture) == _source;
        }

        // total is the source's item count without the search, so the count can read as matches
        // out of total; a folder source replaces the library items entirely and has no
        // collections.
        int total;
        if (FolderCaptures.IsSource(_source))
        {
            _items = FolderCaptures.ItemsForSource(_source, search.Length > 0 ? search : null);
            total = search.Length > 0 ? FolderCaptures.ItemsForSource(_source, null).Count : _items.Count;
            _collections = [];
        }
        else
        {
            _items = _items.Where(InSource).ToList();
            total = search.Length > 0 ? CaptureLibrary.Items(null).Count(InSource) : _items.Count;
            // Narrow the collections to the selected one so only its group is built.
            if (_source != "all")
            {
                _collections = _collections.Where(c => "c" + c.Id.ToString(CultureInfo.InvariantCulture) == _source).ToList();
            }
        }
        // The main folder group appears only under "all".
        if (_source != "all")
        {
            _folderItems = [];
        }
        SyncHeader();
        // A folder that is unavailable or still loading adds its status to the count text and,
        // when nothing is shown, becomes the empty title.
        var folderStatus = FolderReadStatus();
        CountText.Text = search.Length > 0
            ? string.Format(CultureInfo.CurrentCulture, Loc("Str_Lib_CountMatches"), _items.Count, total)
            : string.Format(CultureInfo.CurrentCulture, Loc(total == 1 ? "Str_Lib_CountOne" : "Str_Lib_Count"), total);
        if (folderStatus is not null)
        {
            CountText.Text += " (" + Loc(folderStatus) + ")";
        }
        CountChanged?.Invoke(CountText.Text);
        // True when some linked folder has at least one item for the current search text.
        var hasLinkedFolders = FolderCaptures.LinkedCollections().Any(folder => FolderCaptures.LinkedItems(folder.Source, search).Count > 0);
        // Folder groups can fill the collection grouping even when _items is empty, which keeps
        // the view out of the empty state; timeline never groups by collection.
        var hasGroups = _group == "collection" && _view != "timeline" &&
            (_folderItems.Count > 0 || (_source == "all" && hasLinkedFolders));
        // Separates an empty library from a search with no hits, so a search in an empty library
        // still shows the plain empty message.
        var emptyLibrary = total == 0 && _collections.Count == 0 && _folderItems.Count == 0 && !hasLinkedFolders;
        // Shelves grouped by collection with at least one collection escape the empty panel when
        // not searching, because their empty collections still get headers. For example, with no
        // search, view shelves, group collection and two empty collections, the condition is false
        // and two header rows are built.
        if (_items.Count == 0 && !hasGroups && (search.Length > 0 || _view != "shelves" || _group != "collection" || _collections.Count == 0))
        {
            ShowEmpty(search.Length > 0 && !emptyLibrary, folderStatus);
            return;
        }
        EmptyPanel.Visibility = Visibility.Collapsed;

        // Collection grouping orders the flow's cards group by group, since a single cover flow
        // has no headers.
        if (_view == "flow")
        {
            RowsList.Visibility = Visibility.Collapsed;
            FlowHost.Visibility = Visibility.Visible;
            BigFlow.Items = _group == "collection" ? ByCollection(_items) : _items;
            UpdateBigFlowCaption();
        }
        else
        {
            // Shelves, grid and timeline all render as rows in RowsList.
            FlowHost.Visibility = Visibility.Collapsed;
            RowsList.Visibility = Visibility.Visible;
            BuildRows();
        }
    }

    /// <summary>
    /// Hides all content and shows the lock panel. The password box appears only when the library
    /// needs a password; otherwise the detail carries the load error, and a locked library with
    /// pending captures reports their count.
    /// </summary>
    private void ShowLock()
    {
        RowsList.Visibility = FlowHost.Visibility = EmptyPanel.Visibility = Visibility.Collapsed;
        LockPanel.Visibility = Visibility.Visible;
        var needsPassword = CaptureLibrary.NeedsPassword;
        UnlockBox.Visibility = UnlockBtn.Visibility = needsPassword ? Visibility.Visible : Visibility.Collapsed;
        var pending = CaptureLibrary.PendingCount;
        LockDetail.Text = !needsPassword
            ? string.Format(CultureInfo.CurrentCulture, Loc("Str_Lib_OpenFailed"), CaptureLibrary.LoadError ?? "")
            : pending > 0
                ? string.Format(CultureInfo.CurrentCulture, Loc("Str_Lib_LockedPending"), pending)
                : Loc("Str_Lib_LockedDetail");
    }

    // Whole-folder Unavailable keeps priority over Loading.
    private string? FolderReadStatus()
    {
        // A folder source counts only its own status; "all" counts every linked folder plus the
        // main folder when enabled; other sources have none. OfType keeps only an actual
        // FolderCollection, so a missing status adds nothing.
        var folders = FolderCaptures.IsSource(_source)
            ? new[] { FolderCaptures.StatusForSource(_source) }.OfType<FolderCollection>()
            : _source == "all"
                ? FolderCaptures.LinkedCollections().Concat(
                    FolderCaptures.Enabled ? new[] { FolderCaptures.StatusForSource("folder") }.OfType<FolderCollection>() : [])
                : (IEnumerable<FolderCollection>)[];
        // With one folder loading and another finished but not available, the unavailable key is
        // returned.
        if (folders.Any(folder => !folder.Loading && !folder.Available))
        {
            return "Str_FolderCollection_Unavailable";
        }
        return folders.Any(folder => folder.Loading) ? "Str_FolderCollection_Loading" : null;
    }

    /// <summary>
    /// A folder status wins for the title and shows the folder path as hint, blank unless the
    /// source is a folder. Otherwise searching gives the no-matches text, and the plain empty hint
    /// names the last-mode capture shortcut, or PrtScn when its text does not parse. The capture
    /// button is offered only for a plainly empty library.
    /// </summary>
    private void ShowEmpty(bool searching, string? folderStatus = null)
    {
        RowsList.Visibility = FlowHost.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Visible;
        EmptyTitle.Text = Loc(folderStatus ?? (searching ? "Str_Lib_NoMatches" : "Str_Empty_Title"));
        EmptyHint.Text = folderStatus is not null
            ? FolderCaptures.IsSource(_source) ? FolderCaptures.PathForSource(_source) : ""
            : searching ? Loc("Str_Lib_NoMatchesHint")
            : string.Format(Loc("Str_Empty_Hint"),
                Shortcut.TryParse(CaptureSettings.ShortcutText(ShortcutAction.LastMode), out var shortcut) ? shortcut.Short : "PrtScn");
        EmptyCaptureBtn.Visibility = searching || folderStatus is not null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SyncHeader()
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Splits _items into titled groups. By collection, a folder source gives one group of its
    /// items. Under "all" the main folder group comes first, then each linked folder, each
    /// collection, and an Unfiled "c0" group for items with no or an unknown collection. While
    /// searching, empty groups are dropped; otherwise empty folders and collections stay so their
    /// headers show. By date, items are grouped per calendar day.
    /// </summary>
    private List<Group> Groups(bool byCollection)
    {
        var groups = new List<Group>();
        if (byCollection)
        {
            var searching = SearchBox.Text.Trim().Length > 0;
            if (FolderCaptures.IsSource(_source))
            {
                if (_items.Count > 0 || !searching)
                {
                    groups.Add(new Group(_source, FolderCaptures.NameForSource(_source), -1, false, [.. _items], true));
                }
                return groups;
            }
            // Ids of the loaded collections; items outside this set land in Unfiled.
            var known = _collections.Select(c => c.Id).ToHashSet();
            if (_source == "all" && FolderCaptures.Enabled)
            {
                if (_folderItems.Count > 0 || !searching)
                {
                    groups.Add(new Group("folder", FolderCaptures.Name, -1, false, [.. _folderItems], true));
                }
            }
            foreach (var folder in _source == "all" ? FolderCaptures.LinkedCollections() : [])
            {
                // Linked folders are queried here rather than taken from _items, with the trimmed
                // search or null.
                var folderItems = FolderCaptures.LinkedItems(folder.Source, searching ? SearchBox.Text.Trim() : null);
                if (folderItems.Count > 0 || !searching)
                {
                    groups.Add(new Group(folder.Source, folder.Name, -1, false, [.. folderItems], true));
                }
            }
            foreach (var c in _collections)
            {
                var items = _items.Where(i => i.CollectionId == c.Id).ToList();
                if (items.Count == 0 && searching)
                {
                    continue;
                }
                // Only real collections carry IsCollection and an id, which later gives their
                // header the rename, colour and delete menu.
                groups.Add(new Group("c" + c.Id, c.Name, c.Id, true, items));
            }
            var unknown = _items.Where(i => i.CollectionId is not { } id || !known.Contains(id)).ToList();
            if (unknown.Count > 0)
            {
                groups.Add(new Group("c0", Loc("Str_Lib_Unfiled"), null, false, unknown));
            }
        }
        else
        {
            // GroupBy keeps first-appearance order, so days come out in the order the items
            // already have.
            foreach (var day in _items.GroupBy(i => i.Taken.Date))
            {
                // The key is "d" plus the day as yyyyMMdd in the invariant culture, so shelf
                // fronts and row keys do not change when the language does.
                groups.Add(new Group("d" + day.Key.ToString("yyyyMMdd", CultureInfo.InvariantCulture), DayTitle(day.Key), null, false, [.. day]));
            }
        }
        return groups;
    }

    /// <summary>
    /// Flattens the collection groups so BigFlow's cards follow the same order as the shelves,
    /// folders first and Unfiled last.
    /// </summary>
    private List<CaptureItem> ByCollection(IReadOnlyList<CaptureItem> items) =>
        Groups(byCollection: true).SelectMany(g => g.Items).ToList();

    /// <summary>
    /// Today and yesterday get localized words; other days use the current culture's long date
    /// pattern.
    /// </summary>
    private static string DayTitle(DateTime day)
    {
        var today = DateTime.Today;
        if (day == today)
        {
            return Loc("Str_Lib_Today");
        }
        return day == today.AddDays(-1) ? Loc("Str_Lib_Yesterday") : day.ToString("D", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Singular text for exactly one, plural text otherwise, zero included.
    /// </summary>
    private static string CountLabel(int n) => string.Format(CultureInfo.CurrentCulture, Loc(n == 1 ? "Str_Lib_CountOne" : "Str_Lib_Count"), n);

    /// <summary>
    /// Fits whole tiles into the width left after fixed margins and, in timeline, the gutter, never
    /// fewer than one. Each tile takes its width plus 14 plus TileGap. At an ActualWidth of 1000,
    /// grid gives (1000 - 42) / 234 = 4.09, so 4; timeline gives (1000 - 42 - 32) / 194 = 4.77, so
    /// 4.
    /// </summary>
    private int TilesPerRow()
    {
        var tile = (_view == "timeline" ? TimelineTileWidth : GridTileWidth) + 14 + TileGap;
        var width = ActualWidth - 16 - 8 - 18 - (_view == "timeline" ? TimelineGutter : 0);
        return Math.Max(1, (int)(width / tile));
    }

    /// <summary>
    /// Turns Groups into a flat LibraryRow list for RowsList and records the tiles per row used.
    /// Shelves give one row per group; grid and timeline give a header row followed by tile rows.
    /// </summary>
    private void BuildRows()
    {
        var rows = new List<LibraryRow>();
        _tilesPerRow = TilesPerRow();
        if (_view == "shelves")
        {
            // A group without items becomes a bare header so its collection menu stays reachable;
            // each row's Session is its collection's session when known, otherwise the album's.
            foreach (var g in Groups(_group == "collection"))
            {
                rows.Add(new LibraryRow
                {
                    Kind = g.Items.Count > 0 ? LibraryRowKind.Shelf : LibraryRowKind.Header,
                    Key = g.Key,
                    Title = g.Title,
                    Detail = g.Items.Count > 0 ? CountLabel(g.Items.Count) : Loc("Str_Lib_EmptyCollection"),
                    CollectionId = g.CollectionId,
                    IsCollection = g.IsCollection,
                    IsFolder = g.IsFolder,
                    Items = g.Items,
                    Session = _collections.FirstOrDefault(c => c.Id == g.CollectionId)?.Session ?? _albumSession
                });
            }
        }
        else
        {
            // Timeline always groups by date, whatever _group holds.
            var timeline = _view == "timeline";
            foreach (var g in Groups(byCollection: !timeline && _group == "collection"))
            {
                // A session stamped on every header, so the context menu sends a collection operation to
                // the album it was opened in rather than to whichever one is showing when it is chosen.
                rows.Add(new LibraryRow
                {
                    Kind = LibraryRowKind.Header,
                    Key = g.Key,
                    Title = g.Title,
                    Detail = g.Items.Count > 0 ? CountLabel(g.Items.Count) : Loc("Str_Lib_EmptyCollection"),
                    CollectionId = g.CollectionId,
                    IsCollection = g.IsCollection,
                    IsFolder = g.IsFolder,
                    Timeline = timeline,
                    Session = _collections.FirstOrDefault(c => c.Id == g.CollectionId)?.Session ?? _albumSession
                });
                // Chunks the group into rows of _tilesPerRow: with 10 items and 4 per row, rows
                // start at 0, 4 and 8, hold 4, 4 and 2 tiles, and have keys ending in :0, :4 and
                // :8.
                for (var first = 0; first < g.Items.Count; first += _tilesPerRow)
                {
                    rows.Add(new LibraryRow
                    {
                        Kind = LibraryRowKind.Tiles,
                        Key = g.Key + ":" + first,
                        Timeline = timeline,
                        Items = g.Items.Skip(first).Take(_tilesPerRow).ToList()
                    });
                }
            }
        }
        // A new list replaces every row, so each row element is created again.
        RowsList.ItemsSource = rows;
    }

    /// <summary>
    /// Creates the element for one row by its Kind; any kind other than Shelf or Header is built as
    /// tiles.
    /// </summary>
    internal FrameworkElement BuildRow(LibraryRow row) => row.Kind switch
    {
        LibraryRowKind.Shelf => BuildShelf(row),
        LibraryRowKind.Header => BuildHeader(row),
        _ => BuildTiles(row)
    };

    /// <summary>
    /// Builds a group's title line. Folder rows get a folder glyph, an open-folder menu and the
    /// folder path as tooltip. Rows with a collection colour get a coloured dot, and real
    /// collections get a context menu filled when it opens. Any header with a menu becomes a
    /// keyboard tab stop, and in timeline the line is placed beside the spine with a ring on it.
    /// </summary>
    private FrameworkElement BuildHeader(LibraryRow row)
    {
        var title = new TextBlock { Text = row.Title, FontSize = 16, VerticalAlignment = VerticalAlignment.Bottom };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        title.SetResourceReference(TextBlock.FontFamilyProperty, "HeadingFont");
        var detail = new TextBlock { Text = row.Detail, FontSize = 11, Margin = new Thickness(10, 0, 0, 2), VerticalAlignment = VerticalAlignment.Bottom };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        var line = new CollectionHeader { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 8) };
        if (row.IsFolder)
        {
            var folder = new TextBlock
            {
                Text = "\uF12B",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 15,
                Margin = new Thickness(0, 0, 8, 2),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            folder.SetResourceReference(TextBlock.ForegroundProperty, "SelectionAccent");
            line.Children.Add(folder);
            // A transparent background makes the whole line hit-testable, so a right click
            // anywhere on it reaches the context menu, not only on the text.
            line.Background = Brushes.Transparent;
            var open = new MenuItem { Header = Loc("Str_Lib_OpenFolder") };
            // row.Key is the folder source here, so the folder itself opens rather than a selected
            // file.
            open.Click += (_, _) => ShowInExplorer(null, row.Key);
            line.ContextMenu = new ContextMenu();
            line.ContextMenu.Items.Add(open);
            line.ToolTip = FolderCaptures.PathForSource(row.Key);
            AutomationProperties.SetName(line, row.Title + ", " + row.Detail);
        }
        // The row's own collection colour, so a row name is enough to see which collection a card falls into.
        if (CardColors.Collection(row.CollectionId) is { } rowColor)
        {
            var dot = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(rowColor), Margin = new Thickness(0, 0, 8, 5), VerticalAlignment = VerticalAlignment.Bottom };
            line.Children.Add(dot);
        }
        line.Children.Add(title);
        line.Children.Add(detail);
        if (row.IsCollection && row.CollectionId is { } rowId)
        {
            line.Background = Brushes.Transparent;
            line.ContextMenu = new ContextMenu();
            // Filled at each opening, so the colour entries match the current colour, and every
            // action carries the row's session.
            line.ContextMenuOpening += (_, _) => FillCollectionMenu(line.ContextMenu, rowId, row.Title, row.Session);
            AutomationProperties.SetName(line, row.Title + ", " + row.Detail);
        }
        if (line.ContextMenu is not null)
        {
            line.Focusable = true;
            KeyboardNavigation.SetIsTabStop(line, true);
            // Keyboard opening fills the collection menu itself before setting IsOpen, and places
            // the menu below the line instead of at the pointer.
            line.OpenMenu = () =>
            {
                if (row.IsCollection && row.CollectionId is { } menuId)
                {
                    FillCollectionMenu(line.ContextMenu, menuId, row.Title, row.Session);
                }
                line.ContextMenu!.PlacementTarget = line;
                line.ContextMenu.Placement = PlacementMode.Bottom;
                line.ContextMenu.IsOpen = true;
            };
            line.KeyDown += (_, e) =>
            {
                // F10 arrives as a system key, so Shift+F10 is matched through SystemKey.
                if (e.Key is Key.Enter or Key.Space or Key.Apps ||
                    (e.SystemKey == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0))
                {
                    line.OpenMenu!();
                    e.Handled = true;
                }
            };
        }
        // Outside timeline the line is the whole header.
        if (!row.Timeline)
        {
            return line;
        }
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimelineGutter) });
        panel.ColumnDefinitions.Add(new ColumnDefinition());
        panel.Children.Add(TimelineLine());
        // A ring in the surface colour rather than a flat dot, so the spine reads as passing through.
        var ring = new Ellipse { Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 11), StrokeThickness = 2 };
        ring.SetResourceReference(Shape.FillProperty, "ContentPaneBrush");
        ring.SetResourceReference(Shape.StrokeProperty, "SelectionAccent");
        panel.Children.Add(ring);
        Grid.SetColumn(line, 1);
        panel.Children.Add(line);
        return panel;
    }

    /// <summary>
    /// A thin vertical bar stretched to the row's height in the gutter column; header and tile rows
    /// each draw one, so together they form the spine.
    /// </summary>
    private static Rectangle TimelineLine()
    {
        var line = new Rectangle
        {
            Width = 2,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        line.SetResourceReference(Shape.FillProperty, "CardBorderBrush");
        return line;
    }

    /// <summary>
    /// A shelf is a header, a cover flow of the group's items and a slider bound to the flow's
    /// position.
    /// </summary>
    private FrameworkElement BuildShelf(LibraryRow row)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 8, 6) };
        var header = BuildHeader(row);
        header.Margin = new Thickness(0, 4, 0, 2);
        panel.Children.Add(header);
        var flow = new CoverFlow
        {
            Height = 240,
            ViewHeight = 1.52,
            PerspectiveZoomEnabled = true,
            ViewCenterY = 0.255,
            ThumbnailSource = CaptureLibrary.RequestThumb,
            DeferHiddenLoading = true,
            Describe = item => row.Title + ", " + Describe(item)
        };
        flow.Items = row.Items;
        // Restores the card last brought to front for this row key; otherwise a shelf of three or
        // more opens on its middle card, index 2 of 5 for example, and shorter shelves keep the
        // flow's own default.
        if (_shelfFront.TryGetValue(row.Key, out var selected))
        {
            flow.Select(selected);
        }
        else if (row.Items.Count > 2)
        {
            flow.Select(row.Items[row.Items.Count / 2].Id);
        }
        // Records every front change so the next BuildRows, after a reload or resize, can restore
        // it.
        flow.SelectionChanged += () =>
        {
            if (flow.SelectedItem is { } front)
            {
                _shelfFront[row.Key] = front.Id;
            }
        };
        flow.ItemActivated += item => OpenRequested?.Invoke(item);
        flow.ItemMenuRequested += ShowItemMenu;
        flow.DeleteRequested += Delete;
        panel.Children.Add(flow);
        // Hidden for a shelf of one or none; it takes no focus, which leaves keyboard browsing to
        // the flow.
        var slider = new Slider
        {
            Style = (Style)FindResource("LibSlider"),
            MaxWidth = 560,
            Minimum = 0,
            Margin = new Thickness(0, -8, 0, 0),
            Focusable = false,
            IsTabStop = false,
            Visibility = row.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed
        };
        // Maximum follows the flow's last index, and Value is bound two-way, so dragging the
        // slider moves the flow and moving the flow moves the slider.
        slider.SetBinding(RangeBase.MaximumProperty, new Binding(nameof(CoverFlow.MaximumIndex)) { Source = flow });
        slider.SetBinding(RangeBase.ValueProperty, new Binding(nameof(CoverFlow.SelectedIndex)) { Source = flow, Mode = BindingMode.TwoWay });
        panel.Children.Add(slider);
        return panel;
    }

    /// <summary>
    /// Builds one row of capture tiles. Each tile is a Button tagged with its item, which
    /// FocusedCapture reads. It shows thumbnail, title and taken time, opens on click, shows the
    /// item menu on right click, Apps or Shift+F10, and deletes on the Delete key.
    /// </summary>
    private FrameworkElement BuildTiles(LibraryRow row)
    {
        var tileWidth = row.Timeline ? TimelineTileWidth : GridTileWidth;
        var tileHeight = row.Timeline ? TimelineTileHeight : GridTileHeight;
        var tiles = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in row.Items)
        {
            var image = new System.Windows.Controls.Image { Width = tileWidth, Height = tileHeight, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            // The thumbnail loads off the UI thread; the image stays empty until it arrives.
            LoadThumbAsync(image, item);
            var name = new TextBlock { Text = Title(item), FontSize = 12, Width = tileWidth, Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            // Timeline shows only the short time, as the day is already in the header; grid shows
            // short date and time.
            var when = new TextBlock
            {
                Text = row.Timeline ? item.Taken.ToString("t", CultureInfo.CurrentCulture) : item.Taken.ToString("g", CultureInfo.CurrentCulture),
                FontSize = 10,
                Width = tileWidth,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // A custom card colour switches the tile and its text to the card brushes.
            var customCard = !CardColors.CardIsDefault;
            name.SetResourceReference(TextBlock.ForegroundProperty, customCard ? "CaptureCardTextBrush" : "TextBrush");
            when.SetResourceReference(TextBlock.ForegroundProperty, customCard ? "CaptureCardMutedBrush" : "MutedTextBrush");
            var content = new StackPanel();
            content.Children.Add(QrMark.Wrap(image, item.HasQr));
            content.Children.Add(name);
            content.Children.Add(when);
            var tile = new Button { Style = (Style)FindResource("LibTile"), Content = content, Tag = item };
            tile.SetResourceReference(Control.BackgroundProperty, customCard ? "CaptureCardBrush" : "SurfaceBrush");
            // Collection colour becomes the border only outside high contrast mode.
            if (!SystemParameters.HighContrast &&
                CardColors.Collection(item.CollectionId) is { } albumColor)
            {
                tile.BorderBrush = new SolidColorBrush(albumColor);
            }
            AutomationProperties.SetName(tile, Describe(item));
            tile.ToolTip = Describe(item);
            tile.Cursor = DragCursors.Open;
            // LoadOutput is wrapped in a function rather than called here, so building a tile
            // loads no output image.
            ImageDrag.Attach(tile, _ => () => CaptureLibrary.LoadOutput(item), null, false);
            tile.Click += (_, _) => OpenRequested?.Invoke(item);
            // The same menu the flow card has.
            tile.MouseRightButtonUp += (_, e) =>
            {
                // Marked handled so the right click does not also open an ancestor's context menu.
                e.Handled = true;
                ShowItemMenu(item, tile);
            };
            tile.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Apps ||
                    (e.SystemKey == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0))
                {
                    e.Handled = true;
                    ShowItemMenu(item, tile);
                }
                else if (e.Key == Key.Delete)
                {
                    e.Handled = true;
                    Delete(item);
                }
            };
            tiles.Children.Add(tile);
        }
        if (!row.Timeline)
        {
            return tiles;
        }
        // Timeline: a continuous spine down the left, and every card sits on it.
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimelineGutter) });
        panel.ColumnDefinitions.Add(new ColumnDefinition());
        panel.Children.Add(TimelineLine());
        Grid.SetColumn(tiles, 1);
        panel.Children.Add(tiles);
        return panel;
    }

    /// <summary>
    /// Loads a thumbnail on the thread pool and applies it on the calling thread's synchronization
    /// context, so it must be called on the UI thread. Tag marks which item the image is for. The
    /// result is dropped if the load failed, the item is no longer current in the library, or the
    /// image has since been tagged for another item.
    /// </summary>
    private static void LoadThumbAsync(System.Windows.Controls.Image image, CaptureItem item)
    {
        image.Tag = item;
        _ = Task.Run(() => CaptureLibrary.LoadThumb(item)).ContinueWith(t =>
        {
            if (t.Status == TaskStatus.RanToCompletion && CaptureLibrary.IsCurrent(item)
                && (image.Tag as CaptureItem) == item)
            {
                image.Source = t.Result;
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Window title, else process name, else the localized fallback; whitespace-only values count
    /// as missing.
    /// </summary>
    internal static string Title(CaptureItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Window))
        {
            return string.IsNullOrWhiteSpace(item.Process) ? Loc("Str_Lib_Capture") : item.Process;
        }
        return item.Window;
    }

    /// <summary>
    /// Accessible name and tooltip text: title, taken time in the short pattern, size as width x
    /// height, and ", QR" when HasQr is set; a 1920 by 1080 capture with HasQr set ends in "1920 x
    /// 1080, QR".
    /// </summary>
    internal static string Describe(CaptureItem item) =>
        Title(item) + ", " + item.Taken.ToString("g", CultureInfo.CurrentCulture) + ", "
        + item.Width.ToString(CultureInfo.CurrentCulture) + " x " + item.Height.ToString(CultureInfo.CurrentCulture)
        + (item.HasQr ? ", QR" : "");

    /// <summary>
    /// Shows the selected flow card's title and a detail line of full date and time, size, album
    /// name and note, joined by dots. A CollectionId of -1 marks a folder item, named after the
    /// current folder source or the item's own. An id not among _collections adds no album part,
    /// and nothing selected clears both lines.
    /// </summary>
    private void UpdateBigFlowCaption()
    {
        if (BigFlow.SelectedItem is not { } item)
        {
            BigFlowTitle.Text = BigFlowDetail.Text = "";
            return;
        }
        BigFlowTitle.Text = Title(item);
        string album;
        if (item.CollectionId == -1)
        {
            album = "  ·  " + FolderCaptures.NameForSource(FolderCaptures.IsSource(_source) ? _source : FolderCaptures.SourceForItem(item));
        }
        else if (item.CollectionId is { } cid && _collections.FirstOrDefault(c => c.Id == cid) is { } collection)
        {
            album = "  ·  " + collection.Name;
        }
        else
        {
            album = "";
        }
        BigFlowDetail.Text = item.Taken.ToString("f", CultureInfo.CurrentCulture) + "  ·  "
            + item.Width.ToString(CultureInfo.CurrentCulture) + " x " + item.Height.ToString(CultureInfo.CurrentCulture)
            + album + (string.IsNullOrWhiteSpace(item.Note) ? "" : "  ·  " + item.Note);
    }

    public string CurrentView => _view;

    /// <summary>
    /// Timeline always reports date, since it never groups by collection.
    /// </summary>
    public string CurrentGroup => _view == "timeline" ? "date" : _group;

    public event Action? ViewChanged;

    /// <summary>
    /// Unknown names are ignored; a valid one is saved to Settings, applied by a full Reload and
    /// announced through ViewChanged.
    /// </summary>
    public void SetView(string view)
    {
        if (view is not ("shelves" or "flow" or "grid" or "timeline"))
        {
            return;
        }
        _view = view;
        Settings.Set("LibraryView", view);
        Reload();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// Same pattern as SetView, for the date and collection groupings.
    /// </summary>
    public void SetGroup(string group)
    {
        if (group is not ("date" or "collection"))
        {
            return;
        }
        _group = group;
        Settings.Set("LibraryGroup", group);
        Reload();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// Restarts the debounce on each change; SearchAnchor's Tag marks that a search is active.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (SearchAnchor is not null)
        {
            SearchAnchor.Tag = SearchBox.Text.Length > 0 ? "on" : null;
        }
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    /// <summary>
    /// Escape first clears a non-empty search, which then reloads through the debounce; Escape on
    /// the empty box closes the popup. Enter skips the delay and reloads at once.
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && SearchBox.Text.Length > 0)
        {
            SearchBox.Clear();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter)
        {
            _searchDelay.Stop();
            Reload();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            SearchPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    internal FrameworkElement? SearchAnchor { get; set; }

    /// <summary>
    /// Does nothing until SearchAnchor is set. Layout is updated first so the popup is placed
    /// against the anchor's current position; the popup's Opened handler then focuses the box and
    /// selects its text.
    /// </summary>
    public void FocusSearch()
    {
        if (SearchAnchor is null)
        {
            return;
        }
        SearchAnchor.UpdateLayout();
        FlyoutPlacement.AttachInsidePane(SearchPopup, SearchAnchor, false);
        SearchPopup.IsOpen = true;
    }

    private void SearchPopup_Opened(object? sender, EventArgs e)
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    internal void CreateCollection() => NewCollection(null);

    private void EmptyCapture_Click(object sender, RoutedEventArgs e) => CaptureRequested?.Invoke();

    private void Unlock_Click(object sender, RoutedEventArgs e) => TryUnlock();

    private void UnlockBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        e.Handled = true;
        TryUnlock();
    }

    /// <summary>
    /// Unlocks with the typed password on the thread pool while the busy overlay shows; an empty
    /// box or an unlock already running does nothing. The password is read before the await, and
    /// the box is cleared afterwards whatever the outcome. An exception shows the open-failed
    /// message, false shows the wrong-password text, and true reloads into the opened library.
    /// </summary>
    private async void TryUnlock()
    {
        if (UnlockBox.Password.Length == 0 || _busy is not null)
        {
            return;
        }
        var password = UnlockBox.Password;
        ShowBusy();
        var ok = false;
        string? openError = null;
        try
        {
            ok = await Task.Run(() => CaptureLibrary.Unlock(password));
        }
        catch (Exception error)
        {
            openError = error.Message;
        }
        finally
        {
            HideBusy();
        }
        UnlockBox.Clear();
        if (openError is not null)
        {
            UnlockError.Text = string.Format(CultureInfo.CurrentCulture, Loc("Str_Lib_OpenFailed"), openError);
            UnlockError.Visibility = Visibility.Visible;
            UnlockBox.Focus();
            return;
        }
        // A resource reference keeps the text in step if the resource is replaced while it is
        // shown.
        UnlockError.SetResourceReference(TextBlock.TextProperty, "Str_Lib_WrongPassword");
        UnlockError.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        if (ok)
        {
            Reload();
        }
        else
        {
            UnlockBox.Focus();
        }
    }

    /// <summary>
    /// Adds a dimmed overlay with a spinning ring and a label over the whole root grid, spanning
    /// all its rows and columns at a high z-index. Does nothing if an overlay is already up or the
    /// content is not a Grid.
    /// </summary>
    private void ShowBusy()
    {
        if (_busy is not null || Content is not Grid root)
        {
            return;
        }
        var spin = new RotateTransform();
        var ring = new Ellipse
        {
            Width = 34,
            Height = 34,
            StrokeThickness = 3,
            StrokeDashArray = new DoubleCollection { 5.5, 3.5 },
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14),
            RenderTransformOrigin = new Point(0.5, 0.5),
            Stroke = Brushes.White,
            RenderTransform = spin
        };
        // The spin repeats forever, so HideBusy stops it explicitly before removing the overlay.
        spin.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.9))) { RepeatBehavior = RepeatBehavior.Forever });
        var label = new TextBlock
        {
            Text = Loc("Str_Busy_OpeningLibrary"),
            Foreground = Brushes.White,
            FontSize = 14,
            FontFamily = new FontFamily("Segoe UI"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        AutomationProperties.SetName(ring, label.Text);
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(ring);
        stack.Children.Add(label);
        _busy = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(190, 18, 18, 18)),
            Child = stack,
            Cursor = Cursors.Wait
        };
        Grid.SetRowSpan(_busy, Math.Max(1, root.RowDefinitions.Count));
        Grid.SetColumnSpan(_busy, Math.Max(1, root.ColumnDefinitions.Count));
        Panel.SetZIndex(_busy, 10050);
        root.Children.Add(_busy);
    }

    /// <summary>
    /// Stops the spin found in the ring's RenderTransform, removes the overlay and clears _busy;
    /// with no overlay shown it does nothing.
    /// </summary>
    private void HideBusy()
    {
        if (_busy is null)
        {
            return;
        }
        if (_busy.Child is StackPanel { Children.Count: >= 1 } stack
            && stack.Children[0] is Ellipse { RenderTransform: RotateTransform spin })
        {
            spin.BeginAnimation(RotateTransform.AngleProperty, null);
        }
        ((Grid)Content).Children.Remove(_busy);
        _busy = null;
    }

    /// <summary>
    /// Sets view, group and search directly without saving to Settings, stops the pending debounce
    /// and reloads at once, so the result does not wait for the timer.
    /// </summary>
    internal void TestSet(string view, string group, string search = "")
    {
        _view = view;
        _group = group;
        SearchBox.Text = search;
        _searchDelay.Stop();
        Reload();
        ViewChanged?.Invoke();
    }

    internal void TestShowBusy(bool on)
    {
        if (on)
        {
            ShowBusy();
            return;
        }
        HideBusy();
    }

    private Window? OwnerWindow => Window.GetWindow(this);

    /// <summary>
    /// The button is disabled during the retry; the closing Reload recomputes its enabled state
    /// from whether the library is open, and it runs even after a failure is reported through
    /// StatusMessage.
    /// </summary>
    private async void RetryPending_Click(object sender, RoutedEventArgs e)
    {
        RetryPendingBtn.IsEnabled = false;
        try
        {
            await CaptureLibrary.RetryPendingAsync();
        }
        catch (Exception error)
        {
            StatusMessage?.Invoke(error.Message);
        }
        finally
        {
            Reload();
        }
    }

    /// <summary>
    /// Runs a library or colour change and turns any exception into a status message; the result
    /// tells callers such as NewCollection whether to go on.
    /// </summary>
    private bool TryChangeAlbum(Action change)
    {
        try
        {
            change();
            return true;
        }
        catch (Exception error)
        {
            StatusMessage?.Invoke(error.Message);
            return false;
        }
    }

    private void ShowItemMenu(CaptureItem item, FrameworkElement anchor) => ShowItemMenu(item, anchor, OpenRequested, "Del");

    /// <summary>
    /// Builds the context menu for one capture. Folder items get open, copy, print, show in
    /// Explorer, add to library and delete. Library items also get save, original, OCR links, move,
    /// note, card colour and delete. The gesture texts are display only and bind no keys.
    /// </summary>
    internal void ShowItemMenu(CaptureItem item, FrameworkElement anchor, Action<CaptureItem>? open, string deleteGesture)
    {
        var menu = new ContextMenu { PlacementTarget = anchor };
        // With no mouse button down and the pointer away from the anchor, the menu came from the
        // keyboard, so it is placed below the anchor instead of at the pointer.
        if (Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released && !anchor.IsMouseOver)
        {
            menu.Placement = PlacementMode.Bottom;
        }

        MenuItem AddItem(string key, Action action, string gesture = "")
        {
            var entry = new MenuItem { Header = Loc(key), InputGestureText = gesture };
            // Checked at click time, so an entry clicked after a library change has made the item
            // stale does nothing.
            entry.Click += (_, _) =>
            {
                if (CaptureLibrary.IsCurrent(item))
                {
                    action();
                }
            };
            menu.Items.Add(entry);
            return entry;
        }

        // Open is bold as the main action; with a null open callback the entry does nothing.
        AddItem("Str_Lib_Open", () => open?.Invoke(item)).FontWeight = FontWeights.SemiBold;
        AddItem("Str_Lib_Copy", () => Copy(item));
        AddItem("Str_Btn_Print", () =>
        {
            try
            {
                PrintOutput.Print(CaptureLibrary.LoadOutput(item), Title(item));
            }
            catch (Exception error)
            {
                StatusMessage?.Invoke(string.Format(Loc("Str_Status_PrintFailed"), error.Message));
            }
        });
        if (FolderCaptures.IsFolderId(item.Id))
        {
            AddItem("Str_Lib_ShowInExplorer", () => ShowInExplorer(item), "Ctrl+E");
            AddItem("Str_Lib_AddToLibrary", () => AddToLibrary(item));
            menu.Items.Add(new Separator());
            AddItem("Str_Lib_Delete", () => Delete(item), deleteGesture);
            MenuTidy.HideInactive(menu);
            menu.IsOpen = true;
            Anim.FadeIn(menu);
            return;
        }
        AddItem("Str_Lib_SaveAs", () => SaveAs(item), "Ctrl+Shift+S");
        AddItem("Str_Marks_OpenOriginal", () => RecoverOriginal(item));
        if (BuildOcrLinksMenu(item.Id, anchor) is { } links)
        {
            menu.Items.Add(links);
        }
        menu.Items.Add(new Separator());
        var move = new MenuItem { Header = Loc("Str_Lib_MoveTo"), InputGestureText = "Ctrl+M" };
        FillMoveItems(move, item);
        menu.Items.Add(move);
        AddItem("Str_Lib_Note", () => EditNote(item), "F2");
        AddItem("Str_Lib_CardColor", PickCardColor);
        if (!CardColors.CardIsDefault)
        {
            AddItem("Str_Lib_CardColorDefault", () => CardColors.SetCard(null));
        }
        menu.Items.Add(new Separator());
        AddItem("Str_Lib_Delete", () => Delete(item), deleteGesture);
        MenuTidy.HideInactive(menu);
        menu.IsOpen = true;
        Anim.FadeIn(menu);
    }

    /// <summary>
    /// Returns null when the capture has no OCR links, so no empty submenu is added; each link
    /// entry raises LinkRequested with the link text and the anchor.
    /// </summary>
    public MenuItem? BuildOcrLinksMenu(long id, FrameworkElement anchor)
    {
        var links = CaptureLibrary.OcrLinks(id);
        if (links.Count == 0)
        {
            return null;
        }
        var parent = new MenuItem { Header = Loc("Str_Ocr_Links") };
        foreach (var link in links)
        {
            var entry = new MenuItem { Header = link };
            entry.Click += (_, _) => LinkRequested?.Invoke(link, anchor);
            parent.Items.Add(entry);
        }
        return parent;
    }

    /// <summary>
    /// Clears and refills the menu on every call, so repeated openings never stack entries, and
    /// every change passes the session the header was built with. Rename ignores a blank name, the
    /// colour picker starts from the collection's colour or a fixed default, the remove-colour
    /// entry appears only when a colour is set, and delete asks for confirmation first.
    /// </summary>
    internal void FillCollectionMenu(ContextMenu menu, long id, string name, long session)
    {
        menu.Items.Clear();
        var rename = new MenuItem { Header = Loc("Str_Lib_RenameCollection") };
        rename.Click += (_, _) =>
        {
            var dlg = new PromptDialog(Loc("Str_Lib_RenameCollectionTitle"), "", Loc("Str_Lib_Rename"), name, PromptKind.Text) { Owner = OwnerWindow };
            if (PresentPrompt(dlg) == true && dlg.Text.Trim().Length > 0)
            {
                TryChangeAlbum(() => CaptureLibrary.RenameCollection(id, dlg.Text, session));
            }
        };
        menu.Items.Add(rename);
        var color = new MenuItem { Header = Loc("Str_Lib_CollectionColor") };
        color.Click += (_, _) =>
        {
            var dlg = new ColorPickerDialog(OwnerWindow, CardColors.Collection(id) ?? Color.FromRgb(80, 174, 232));
            dlg.ShowDialog();
            if (dlg.Accepted)
            {
                TryChangeAlbum(() => CardColors.SetCollection(id, dlg.SelectedColor, session));
            }
        };
        menu.Items.Add(color);
        if (CardColors.Collection(id).HasValue)
        {
            var noColor = new MenuItem { Header = Loc("Str_Lib_CollectionColorNone") };
            noColor.Click += (_, _) => TryChangeAlbum(() => CardColors.SetCollection(id, null, session));
            menu.Items.Add(noColor);
        }
        menu.Items.Add(new Separator());
        var delete = new MenuItem { Header = Loc("Str_Lib_DeleteCollection") };
        delete.Click += (_, _) =>
        {
            var confirm = new ConfirmDialog(
                string.Format(CultureInfo.CurrentCulture, Loc("Str_Lib_DeleteCollectionTitle"), name),
                Loc("Str_Lib_DeleteCollectionDetail"), Loc("Str_Lib_DeleteCollection"), Loc("Str_Btn_Cancel"),
                null, false, null, false, false, false, null) { Owner = OwnerWindow };
            if (PresentConfirmation(confirm))
            {
                TryChangeAlbum(() => CaptureLibrary.DeleteCollection(id, session));
            }
        };
        menu.Items.Add(delete);
    }

    /// <summary>
    /// Sets the card colour used by all capture tiles, starting the picker at the current one;
    /// cancelling keeps it.
    /// </summary>
    internal void PickCardColor()
    {
        var dlg = new ColorPickerDialog(OwnerWindow, CardColors.Card);
        dlg.ShowDialog();
        if (dlg.Accepted)
        {
            CardColors.SetCard(dlg.SelectedColor);
        }
    }

    /// <summary>
    /// Creates a collection, optionally moving one capture into it, against that capture's session
    /// or else the current one. A cancelled or blank prompt, or a failed create, stops here. On
    /// success, grouping switches to collection unless it already is or the view is timeline, then
    /// the view reloads and announces the change.
    /// </summary>
    internal void NewCollection(CaptureItem? moveIn)
    {
        var session = moveIn?.Session ?? CaptureLibrary.Session;
        var dlg = new PromptDialog(Loc("Str_Lib_NewCollectionTitle"), "", Loc("Str_Lib_Create"), "", PromptKind.Text) { Owner = OwnerWindow };
        if (PresentPrompt(dlg) != true || dlg.Text.Trim().Length == 0)
        {
            return;
        }
        if (!TryChangeAlbum(() => CaptureLibrary.CreateCollection(dlg.Text, moveIn is null ? null : new[] { moveIn.Id }, session)))
        {
            return;
        }
        if (_group != "collection" && _view != "timeline")
        {
            _group = "collection";
            Settings.Set("LibraryGroup", _group);
            Reload();
            ViewChanged?.Invoke();
        }
    }

    /// <summary>
    /// Saves the prompt text as the note, empty text included, against the capture's own session.
    /// </summary>
    internal void EditNote(CaptureItem item)
    {
        var dlg = new PromptDialog(Loc("Str_Lib_NoteTitle"), Loc("Str_Lib_NoteDetail"), Loc("Str_Lib_Save"), item.Note ?? "", PromptKind.Text) { Owner = OwnerWindow };
        if (PresentPrompt(dlg) == true)
        {
            TryChangeAlbum(() => CaptureLibrary.SetNote(item.Id, dlg.Text, item.Session));
        }
    }

    /// <summary>
    /// Walks up from keyboard focus until it reaches this view. A tile Button yields its tagged
    /// item and a CoverFlow its selected item, each only if still current in the library. Focus
    /// elsewhere gives null.
    /// </summary>
    internal CaptureItem? FocusedCapture()
    {
        for (var node = Keyboard.FocusedElement as DependencyObject; node is not null && node != this; node = UiParent(node))
        {
            if (node is Button { Tag: CaptureItem tileItem })
            {
                return CaptureLibrary.IsCurrent(tileItem) ? tileItem : null;
            }
            if (node is CoverFlow flow)
            {
                return flow.SelectedItem is { } selected && CaptureLibrary.IsCurrent(selected) ? selected : null;
            }
        }
        return null;
    }

    /// <summary>
    /// Visual parents come first, falling back to the logical parent where the visual one is
    /// missing; nodes that are not visuals, such as text elements, use the logical tree only.
    /// </summary>
    internal static DependencyObject? UiParent(DependencyObject d) =>
        d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);

    internal void CopyFocused()
    {
        if (FocusedCapture() is { } item)
        {
            Copy(item);
            return;
        }
        StatusMessage?.Invoke(Loc("Str_Lib_NoCaptureFocused"));
    }

    /// <summary>
    /// Lists Unfiled and every collection read fresh from CaptureLibrary, not the filtered
    /// _collections, with the item's current place checked. Picking one moves the item with its own
    /// session, and the last entry creates a new collection holding it.
    /// </summary>
    private void FillMoveItems(ItemsControl target, CaptureItem item)
    {
        var unfiled = new MenuItem { Header = Loc("Str_Lib_Unfiled"), IsCheckable = true, IsChecked = !item.CollectionId.HasValue };
        unfiled.Click += (_, _) => TryChangeAlbum(() => CaptureLibrary.Move([item.Id], null, item.Session));
        target.Items.Add(unfiled);
        foreach (var collection in CaptureLibrary.Collections())
        {
            var entry = new MenuItem { Header = collection.Name, IsCheckable = true, IsChecked = item.CollectionId == collection.Id };
            entry.Click += (_, _) => TryChangeAlbum(() => CaptureLibrary.Move([item.Id], collection.Id, item.Session));
            target.Items.Add(entry);
        }
        target.Items.Add(new Separator());
        var create = new MenuItem { Header = Loc("Str_Lib_NewCollectionDots") };
        create.Click += (_, _) => NewCollection(item);
        target.Items.Add(create);
    }

    /// <summary>
    /// Runs the action on the focused capture or reports that none is focused; returns whether it
    /// ran.
    /// </summary>
    private bool WithFocused(Action<CaptureItem> action)
    {
        var item = FocusedCapture();
        if (item is null)
        {
            StatusMessage?.Invoke(Loc("Str_Lib_NoCaptureFocused"));
            return false;
        }
        action(item);
        return true;
    }

    /// <summary>
    /// The focused-capture commands skip what does not apply without a message: Save As, note and
    /// move skip folder captures, and Show in Explorer skips library captures.
    /// </summary>
    internal void SaveAsFocused()
    {
        WithFocused(item =>
        {
            if (!FolderCaptures.IsFolderId(item.Id))
            {
                SaveAs(item);
            }
        });
    }

    internal void ShowFocusedInExplorer()
    {
        WithFocused(item =>
        {
            if (FolderCaptures.IsFolderId(item.Id))
            {
                ShowInExplorer(item);
            }
        });
    }

    internal void NoteFocused()
    {
        WithFocused(item =>
        {
            if (!FolderCaptures.IsFolderId(item.Id))
            {
                EditNote(item);
            }
        });
    }

    internal void MoveFocused()
    {
        WithFocused(item =>
        {
            if (FolderCaptures.IsFolderId(item.Id))
            {
                return;
            }
            // Anchored at the focused element, falling back to this view.
            var menu = new ContextMenu { PlacementTarget = Keyboard.FocusedElement as UIElement ?? this };
            FillMoveItems(menu, item);
            menu.IsOpen = true;
        });
    }

    internal void PrintFocused()
    {
        var item = FocusedCapture();
        if (item is null)
        {
            StatusMessage?.Invoke(Loc("Str_Lib_NoCaptureFocused"));
            return;
        }
        try
        {
            PrintOutput.Print(CaptureLibrary.LoadOutput(item), Title(item));
        }
        catch (Exception error)
        {
            StatusMessage?.Invoke(string.Format(Loc("Str_Status_PrintFailed"), error.Message));
        }
    }

    /// <summary>
    /// Copies the capture's output to the clipboard and reports success or the error TryCopy gives
    /// back; a failed load is reported by its message.
    /// </summary>
    private void Copy(CaptureItem item)
    {
        try
        {
            StatusMessage?.Invoke(ImageOutput.TryCopy(CaptureLibrary.LoadOutput(item), out var error)
                ? Loc("Str_Lib_Copied")
                : string.Format(Loc("Str_Tray_ClipboardBusy"), error));
        }
        catch (Exception error)
        {
            StatusMessage?.Invoke(error.Message);
        }
    }

    /// <summary>
    /// Offers a save dialog whose file name comes from the output pattern with the capture's mode,
    /// time and size. An unknown mode string counts as Region. The capture is checked again after
    /// the modal dialog, since the library may have changed while it was open.
    /// </summary>
    internal void SaveAs(CaptureItem item)
    {
        var mode = item.Mode switch
        {
            "window" => CaptureMode.Window,
            "monitor" => CaptureMode.Monitor,
            "all" => CaptureMode.AllMonitors,
            _ => CaptureMode.Region
        };
        // FilterIndex is 1-based: the second filter when the format is jpg, the first otherwise.
        var dialog = new FileDialog(FileDialogMode.Save)
        {
            Title = Loc("Str_Dlg_SaveTitle"),
            Filter = Loc("Str_Dlg_ImageFilter"),
            FilterIndex = CaptureSettings.Format == "jpg" ? 2 : 1,
            DefaultExt = "." + CaptureSettings.Format,
            FileName = OutputFiles.FileName(CaptureSettings.FileNamePattern, item.Taken, mode, item.Width, item.Height, CaptureSettings.Format),
            InitialDirectory = CaptureSettings.OutputFolder
        };
        if (PresentExportDialog(dialog, OwnerWindow) != true)
        {
            return;
        }
        if (!CaptureLibrary.IsCurrent(item))
        {
            return;
        }
        try
        {
            // A .png target gets the stored PNG bytes written atomically as they are; any other
            // extension goes through ImageOutput.Save with the JPEG quality setting.
            if (System.IO.Path.GetExtension(dialog.FileName).Equals(".png", StringComparison.OrdinalIgnoreCase))
            {
                var png = CaptureLibrary.LoadOutputPng(item);
                OutputFiles.WriteAtomic(dialog.FileName, true, stream => stream.Write(png));
            }
            else
            {
                ImageOutput.Save(CaptureLibrary.LoadOutput(item), dialog.FileName, CaptureSettings.JpegQuality, true);
            }
            StatusMessage?.Invoke(dialog.FileName);
        }
        catch (Exception error)
        {
            StatusMessage?.Invoke(error.Message);
        }
    }

    /// <summary>
    /// Asks for confirmation with the original warning, then hands the capture to
    /// App.Instance.RecoverLibraryOriginal; errors go to the status line.
    /// </summary>
    private void RecoverOriginal(CaptureItem item)
    {
        var confirm = new ConfirmDialog(Loc("Str_Marks_OpenOriginal"), Loc("Str_Marks_OriginalWarning"), Loc("Str_Lib_Open"), Loc("Str_Btn_Cancel"),
            null, false, null, false, false, false, null) { Owner = OwnerWindow };
        confirm.ShowDialog();
        if (!confirm.Confirmed)
        {
            return;
        }
        try
        {
            App.Instance.RecoverLibraryOriginal(item);
        }
        catch (Exception error)
        {
            StatusMessage?.Invoke(error.Message);
        }
    }

    /// <summary>
    /// A capture with a known path opens Explorer with that file selected. Otherwise the folder
    /// opens: the given source, else the current folder source, else the main "folder" source.
    /// Paths are quoted so spaces survive.
    /// </summary>
    private void ShowInExplorer(CaptureItem? item, string? source = null)
    {
        try
        {
            var path = item is null ? null : FolderCaptures.PathOf(item.Id);
            var arguments = path is not null
                ? "/select,\"" + path + "\""
                : "\"" + FolderCaptures.PathForSource(source ?? (FolderCaptures.IsSource(_source) ? _source : "folder")) + "\"";
            Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            StatusMessage?.Invoke(error.Message);
        }
    }

    /// <summary>
    /// Copies a folder capture's image into the library with its taken time and window title, then
    /// reports success.
    /// </summary>
    private void AddToLibrary(CaptureItem item)
    {
        try
        {
            CaptureLibrary.AddNow(FolderCaptures.LoadImage(item.Id), item.Taken, "", item.Window, null);
            StatusMessage?.Invoke(Loc("Str_Lib_Added"));
        }
        catch (Exception error)
        {
            StatusMessage?.Invoke(error.Message);
        }
    }

    /// <summary>
    /// Folder captures go to the recycle bin when the path is known and CanRecycle allows it, and
    /// are deleted permanently otherwise; the confirmation text says which. Library captures are
    /// deleted with their own session after confirmation. Errors end as status messages.
    /// </summary>
    internal async void Delete(CaptureItem item)
    {
        if (FolderCaptures.IsFolderId(item.Id))
        {
            var path = FolderCaptures.PathOf(item.Id);
            var recycle = path is not null && FolderCaptures.CanRecycle(path);
            var confirm = new ConfirmDialog(Loc("Str_Lib_DeleteTitle"), Loc(recycle ? "Str_Lib_RecycleDetail" : "Str_Lib_PermanentDetail"),
                Loc("Str_Lib_Delete"), Loc("Str_Btn_Cancel"), null, false, null, false, false, false, null) { Owner = OwnerWindow };
            if (!PresentConfirmation(confirm))
            {
                return;
            }
            try
            {
                if (recycle)
                {
                    var owner = OwnerWindow;
                    // The owner window's handle, or zero when there is no window, is passed to
                    // Recycle.
                    FolderCaptures.Recycle(item.Id, owner is not null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero);
                }
                else
                {
                    await FolderCaptures.DeleteForGoodAsync(item.Id);
                }
            }
            catch (Exception error)
            {
                StatusMessage?.Invoke(error.Message);
            }
            return;
        }
        var dialog = new ConfirmDialog(Loc("Str_Lib_DeleteTitle"), Loc("Str_Lib_DeleteDetail"), Loc("Str_Lib_Delete"), Loc("Str_Btn_Cancel"),
            null, false, null, false, false, false, null) { Owner = OwnerWindow };
        if (PresentConfirmation(dialog))
        {
            TryChangeAlbum(() => CaptureLibrary.Delete([item.Id], item.Session));
        }
    }

    /// <summary>
    /// One titled group of captures. Key stays the same across rebuilds and identifies shelves,
    /// rows and folder sources. CollectionId is a real collection id, -1 for folder groups or null
    /// for date and Unfiled groups, and IsCollection enables the collection menu.
    /// </summary>
    private sealed record Group(string Key, string Title, long? CollectionId, bool IsCollection, List<CaptureItem> Items, bool IsFolder = false);
}
