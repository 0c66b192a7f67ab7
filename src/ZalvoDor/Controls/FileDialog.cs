/*
 * Lets the user pick a file to open, a file name to save, or a folder, inside the program's own
 * themed window. The constructor builds the layout in code; on Loaded the dialog parses the
 * filter, fills the side tree and tries start folders until one lists. Every folder change goes
 * through NavigateAsync, which reads the folder on a worker thread through DirectoryListingReader.
 * A ticket and a cancellation token let only the newest request update _current, _listing and the
 * list, and a failed read keeps the previous folder. Accept turns the name box into a full path by
 * mode, and Finish stores it and closes, with the result applied in OnClosing.
 */
using System.Globalization;
using System.IO.Enumeration;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ZalvoDor.Services;

namespace ZalvoDor.Controls;

/// The program's own file and folder picker: folders are listed off the UI thread, so a slow or missing folder never freezes it.
internal sealed class FileDialog : Window
{
    /// <summary>
    /// The setting holds recent folders joined by '|'; AddRecent writes back at most RecentsKept of
    /// them, newest first.
    /// </summary>
    private const string RecentsSetting = "FileDlgRecents";
    private const int RecentsKept = 10;

    /// <summary>
    /// The mode sets the title, the accept text, whether files are listed at all, and how Accept
    /// reads the name box.
    /// </summary>
    private readonly FileDialogMode _mode;
    private readonly TextBox _pathBox, _nameBox;
    private readonly Button _accept, _up;
    private readonly ListView _list;
    private readonly TreeView _tree;
    private readonly ComboBox _filterBox;
    private readonly TextBlock _status;
    /// <summary>
    /// The unfiltered entries of the folder shown; ShowEntries derives Entries from it, so a filter
    /// change needs no new read.
    /// </summary>
    private IReadOnlyList<PickerEntry> _listing = [];
    private (string Description, string[] Patterns)[] _filters = [];
    /// <summary>
    /// The folder shown, empty until the first navigation succeeds; while empty, Accept and Up stay
    /// off and Accept returns at once.
    /// </summary>
    private string _current = "";
    /// <summary>
    /// Raised by each NavigateAsync, which keeps the new value as its ticket and drops its own
    /// result once another navigation has raised it again.
    /// </summary>
    private int _navigation;
    /// <summary>
    /// _loading blocks Accept and GoUp while a listing is on its way; _closed stops late async work
    /// from touching the closed window.
    /// </summary>
    private bool _loading, _closed;
    /// <summary>
    /// Belongs to the newest navigation; a new navigation or closing cancels it.
    /// </summary>
    private CancellationTokenSource? _listingCancel;
    private string _fileName = "";
    /// <summary>
    /// The outcome Finish chose, turned into DialogResult in OnClosing only when closing goes
    /// ahead.
    /// </summary>
    private bool? _pendingResult;

    public FileDialog(FileDialogMode mode)
    {
        _mode = mode;
        Title = LocaleManager.Loc(mode switch
        {
            FileDialogMode.Save => "Str_Dlg_SaveTitle",
            FileDialogMode.Folder => "Str_Dlg_FolderTitle",
            _ => "Str_Dlg_OpenTitle",
        });
        Width = 820;
        Height = 540;
        MinWidth = 560;
        MinHeight = 380;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Each part is registered under a name through DialogChrome.Named, so FindName on this
        // window finds it.
        _up = DialogChrome.Named(this, "UpButton", new Button
        {
            Content = "\uE74A",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            ToolTip = LocaleManager.Loc("Str_Dlg_Up"),
            Width = 32,
            Margin = new Thickness(0, 0, 6, 0),
        });
        _up.SetResourceReference(StyleProperty, "SmallButton");
        AutomationProperties.SetName(_up, LocaleManager.Loc("Str_Dlg_Up"));
        _up.Click += (_, _) => GoUp();
        _pathBox = DialogChrome.Named(this, "PathBox", DialogChrome.Input());
        AutomationProperties.SetName(_pathBox, LocaleManager.Loc("Str_Dlg_Path"));
        // Enter navigates; handled events too, since a raised KeyDown may already be marked.
        _pathBox.AddHandler(KeyDownEvent, new KeyEventHandler(OnPathKeyDown), true);
        // The box starts from FolderNode.ShowHidden, a static setting shared with the tree nodes;
        // only a user Click relists.
        var hidden = new CheckBox { Content = LocaleManager.Loc("Str_Dlg_ShowHidden"), IsChecked = FolderNode.ShowHidden, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        hidden.Click += (_, _) => SetShowHidden(hidden.IsChecked == true);
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_up, Dock.Left);
        DockPanel.SetDock(hidden, Dock.Right);
        top.Children.Add(_up);
        top.Children.Add(hidden);
        // Added last, the path box fills the width the Up button and the checkbox leave, as the
        // DockPanel fills with its last child.
        top.Children.Add(_pathBox);

        _tree = DialogChrome.Named(this, "FolderTree", new TreeView { Width = 210, Margin = new Thickness(0, 0, 8, 0) });
        _tree.SetResourceReference(BackgroundProperty, "PaneBrush");
        _tree.SetResourceReference(ForegroundProperty, "TextBrush");
        AutomationProperties.SetName(_tree, LocaleManager.Loc("Str_Dlg_Places"));
        _tree.SelectedItemChanged += (_, e) =>
        {
            // Group headers such as the recent group have no FolderNode tag and do nothing; a
            // failed navigation shows only through the status text.
            if (e.NewValue is TreeViewItem { Tag: FolderNode node }) _ = NavigateAsync(node.Path);
        };

        _list = DialogChrome.Named(this, "EntryList", new ListView { View = Columns() });
        _list.SetResourceReference(BackgroundProperty, "PaneBrush");
        _list.SetResourceReference(ForegroundProperty, "TextBrush");
        AutomationProperties.SetName(_list, LocaleManager.Loc("Str_Dlg_Entries"));
        _list.SelectionChanged += (_, _) => OnEntrySelected();
        _list.MouseDoubleClick += (_, e) =>
        {
            // The item is found from the element actually clicked, so a double-click on empty
            // space or a header activates nothing.
            if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(_list, source) is ListViewItem { Content: PickerEntry entry })
                Activate(entry);
        };
        _list.KeyDown += OnListKeyDown;

        // In Folder mode the box holds a folder name, else a file name; the label's Target sends
        // its access key to the box, and its text also names the box for automation.
        var nameLabel = new Label { Content = LocaleManager.Loc(mode == FileDialogMode.Folder ? "Str_Dlg_Folder" : "Str_Dlg_FileName"), VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0, 0, 8, 0) };
        nameLabel.SetResourceReference(ForegroundProperty, "TextBrush");
        _nameBox = DialogChrome.Named(this, "FileNameBox", DialogChrome.Input());
        nameLabel.Target = _nameBox;
        AutomationProperties.SetName(_nameBox, (string)nameLabel.Content);
        // Stays collapsed unless OnLoaded finds filters and the mode isn't Folder.
        _filterBox = DialogChrome.Named(this, "FilterBox", new ComboBox { MinWidth = 180, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed });
        AutomationProperties.SetName(_filterBox, LocaleManager.Loc("Str_Dlg_FileType"));
        _filterBox.SelectionChanged += (_, _) => OnFilterChanged();
        var nameRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(nameLabel, Dock.Left);
        DockPanel.SetDock(_filterBox, Dock.Right);
        nameRow.Children.Add(nameLabel);
        nameRow.Children.Add(_filterBox);
        nameRow.Children.Add(_nameBox);

        _status = DialogChrome.Named(this, "StatusText", new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        // Screen readers announce status changes, such as item counts and errors, without
        // interrupting.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        _accept = DialogChrome.Named(this, "AcceptButton", DialogChrome.Button(LocaleManager.Loc(mode switch
        {
            FileDialogMode.Save => "Str_Dlg_Save",
            FileDialogMode.Folder => "Str_Dlg_SelectFolder",
            _ => "Str_Dlg_Open",
        }), "PrimaryButton", (_, _) => Accept()));
        // Enter presses Accept unless the focused control handles Enter itself, as the path box
        // always does and the list does when an item is selected.
        _accept.IsDefault = true;
        var cancel = DialogChrome.Named(this, "CancelButton", DialogChrome.Button(LocaleManager.Loc("Str_Btn_Cancel"), "DefaultButton", (_, _) => Close()));
        cancel.IsCancel = true;
        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(cancel, Dock.Right);
        // Both dock right in the order added, so Cancel sits at the far right, Accept to its left,
        // and the status text fills the rest.
        DockPanel.SetDock(_accept, Dock.Right);
        buttons.Children.Add(cancel);
        buttons.Children.Add(_accept);
        buttons.Children.Add(_status);

        var body = new DockPanel { Margin = new Thickness(12, 0, 12, 12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        // Docking follows add order: top row, buttons at the bottom, the name row just above them,
        // the tree at the left, the list filling what remains.
        DockPanel.SetDock(nameRow, Dock.Bottom);
        DockPanel.SetDock(_tree, Dock.Left);
        body.Children.Add(top);
        body.Children.Add(buttons);
        body.Children.Add(nameRow);
        body.Children.Add(_tree);
        body.Children.Add(_list);
        DialogChrome.Frame(this, body);

        // As a preview event it lets the window's shortcuts run before the focused control sees
        // the key.
        PreviewKeyDown += OnWindowKeyDown;
        // Loading stays on until the first navigation ends, so Accept and Up stay off while
        // nothing is shown.
        SetLoading(true);
        Loaded += OnLoaded;
    }

    /// "Description|*.png;*.jpg|…" pairs, as the Win32 dialogs take them.
    public string Filter { get; set; } = "";

    /// The filter chosen at first, counting from 1.
    public int FilterIndex { get; set; } = 1;

    /// Added to a saved name that has no extension when the chosen filter gives none.
    public string DefaultExt { get; set; } = "";

    public string InitialDirectory { get; set; } = "";

    /// Before showing, the suggested name; after OK, the full path chosen (the folder in Folder mode).
    public string FileName
    {
        get => _fileName;
        set
        {
            _fileName = value ?? "";
            _nameBox.Text = _fileName;
        }
    }

    public string[] FileNames { get; set; } = [];

    /// Reads one folder (path, show hidden items, cancellation); runs on a worker thread.
    public Func<string, bool, CancellationToken, DirectoryListing> DirectoryListingReader { get; set; } = DirectoryListing.Read;

    /// What the list shows now: the current folder's subfolders and the files the filter lets through.
    public IReadOnlyList<PickerEntry> Entries { get; private set; } = [];

    /// <summary>
    /// Without an owner CenterOwner has nothing to center on, so the dialog falls back to the
    /// screen's center.
    /// </summary>
    public bool? ShowDialog(Window? owner)
    {
        if (owner is not null) Owner = owner;
        else if (WindowStartupLocation == WindowStartupLocation.CenterOwner) WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return ShowDialog();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Base OnClosing runs the Closing handlers first; the result is set only if they let
        // closing go ahead and only when it differs.
        if (!e.Cancel && _pendingResult is { } result && DialogResult != result) DialogResult = result;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before cancelling, so a listing that completes now sees the flag and returns null
        // instead of updating the window.
        _closed = true;
        _listingCancel?.Cancel();
        base.OnClosed(e);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _nameBox.Text = _mode == FileDialogMode.Folder ? "" : Path.GetFileName(_fileName);
        _filters = ParseFilter(Filter);
        if (_filters.Length > 0 && _mode != FileDialogMode.Folder)
        {
            foreach (var (description, _) in _filters) _filterBox.Items.Add(description);
            // FilterIndex counts from 1 and is clamped into range: with three filters, 0 gives the
            // first and 5 the last.
            _filterBox.SelectedIndex = Math.Clamp(FilterIndex - 1, 0, _filters.Length - 1);
            _filterBox.Visibility = Visibility.Visible;
        }
        var recents = Recents();
        // The tree fills alongside the start navigation; its task is not awaited.
        _ = FillTreeAsync(recents);
        // Tried in order: InitialDirectory, recent folders newest first, Pictures, the user
        // profile. Blanks are skipped; a false outcome tries the next, while true or null
        // (superseded) stops.
        foreach (var start in new[] { InitialDirectory }.Concat(recents).Append(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures))
                     .Append(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))
        {
            if (string.IsNullOrWhiteSpace(start)) continue;
            var outcome = await NavigateAsync(start);
            if (outcome != false) break;
        }
        // Save puts the cursor in the name box with the stem selected; the other modes start in
        // the list.
        if (_mode == FileDialogMode.Save) { _nameBox.Focus(); SelectStem(); }
        else _list.Focus();
    }

    // Selects the name without its extension, ready to type over.
    private void SelectStem()
    {
        // For "photo.png" the first five characters are selected, so typing replaces "photo" and
        // keeps ".png".
        var stem = Path.GetFileNameWithoutExtension(_nameBox.Text);
        _nameBox.Select(0, stem.Length);
    }

    /// Lists a folder in the background. True when its listing is shown, false when it is missing or unreadable
    /// (the previous folder stays), null when a later navigation or closing made it moot.
    private async Task<bool?> NavigateAsync(string path)
    {
        if (_closed) return null;
        var ticket = ++_navigation;
        // Cancelling makes the previous read stop between entries, but its task may still finish;
        // the ticket check below drops that result.
        _listingCancel?.Cancel();
        var cancel = _listingCancel = new CancellationTokenSource();
        string full;
        // A bare drive such as "C:" gets a separator, since GetFullPath would resolve "C:" to that
        // drive's current directory rather than its root.
        try { full = Path.GetFullPath(path.EndsWith(':') ? path + Path.DirectorySeparatorChar : path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            Fail(ex.Message);
            return false;
        }
        // The box shows the normalised path at once; Fail puts the old folder back if the read
        // fails.
        _pathBox.Text = full;
        SetLoading(true);
        _status.Text = LocaleManager.Loc("Str_Dlg_Loading");
        var reader = DirectoryListingReader;
        // The reader and the hidden setting are taken on the UI thread, so a later change to
        // either doesn't affect this read.
        var showHidden = FolderNode.ShowHidden;
        DirectoryListing listing;
        try { listing = await Task.Run(() => reader(full, showHidden, cancel.Token)); }
        catch (Exception ex) { listing = new(Array.Empty<PickerEntry>(), true, false, ex.Message); }
        if (_closed || ticket != _navigation) return null;
        if (!listing.Exists || !listing.Readable)
        {
            // A missing folder reports its path; an existing but unreadable one reports the
            // reader's message or a generic one.
            Fail(listing.Exists ? listing.Error ?? LocaleManager.Loc("Str_Dlg_Unreadable")
                : string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Dlg_NotFound"), full));
            return false;
        }
        _current = full;
        _listing = listing.Entries;
        ShowEntries();
        SetLoading(false);
        // Only folders that were actually shown enter the recent list.
        AddRecent(full);
        return true;
    }

    // The folder could not be shown: the previous one stays, with its path and its entries.
    private void Fail(string message)
    {
        _pathBox.Text = _current;
        SetLoading(false);
        _status.Text = message;
    }

    private void SetLoading(bool loading)
    {
        _loading = loading;
        // Up needs a parent: GetDirectoryName of a root such as "C:\" returns null, which turns Up
        // off at the top.
        _accept.IsEnabled = !loading && _current.Length > 0;
        _up.IsEnabled = !loading && Path.GetDirectoryName(_current) is { Length: > 0 };
    }

    private void ShowEntries()
    {
        // Without a valid filter selection the patterns are null and Matches lets every file
        // through.
        var patterns = _filterBox.SelectedIndex >= 0 && _filterBox.SelectedIndex < _filters.Length ? _filters[_filterBox.SelectedIndex].Patterns : null;
        // Folders always stay so the user can move on; Folder mode drops files entirely.
        Entries = _listing.Where(e => e.IsFolder || (_mode != FileDialogMode.Folder && Matches(e.Name, patterns))).ToList();
        _list.ItemsSource = Entries;
        _status.Text = string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Dlg_Items"), Entries.Count);
    }

    /// <summary>
    /// Wildcards * and ? match case-insensitively, so "*.JPG" matches "a.jpg".
    /// </summary>
    private static bool Matches(string name, string[]? patterns) =>
        patterns is null || patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, name, ignoreCase: true));

    private static (string, string[])[] ParseFilter(string filter)
    {
        // "Images|*.png;*.jpg|All|*.*" gives ("Images", ["*.png", "*.jpg"]) and ("All", ["*.*"]);
        // an odd last part without patterns is dropped, and an empty string gives no filters.
        var parts = filter.Split('|');
        var pairs = new List<(string, string[])>();
        for (int i = 0; i + 1 < parts.Length; i += 2)
            pairs.Add((parts[i], parts[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
        return [.. pairs];
    }

    // The extension the chosen filter stands for ("*.png" gives ".png"); none for wildcards such as "*.*".
    private string? FilterExtension()
    {
        if (_filterBox.SelectedIndex < 0 || _filterBox.SelectedIndex >= _filters.Length) return null;
        // Only the first pattern counts: "*.png;*.jpg" gives ".png", "*.*" gives ".*", refused for
        // its wildcard, and "*" gives "", refused by length.
        var ext = Path.GetExtension(_filters[_filterBox.SelectedIndex].Patterns.FirstOrDefault() ?? "");
        return ext.Length > 1 && ext.IndexOfAny(['*', '?']) < 0 ? ext : null;
    }

    private void OnFilterChanged()
    {
        if (_mode == FileDialogMode.Save && FilterExtension() is { } ext)
        {
            // A name that carries another filter's extension takes the new one.
            var name = _nameBox.Text;
            var current = Path.GetExtension(name);
            // A name is changed only when its extension appears in some filter: "pic.png" becomes
            // "pic.jpg" when a JPEG filter is chosen, but "notes.txt" stays if no filter lists
            // .txt.
            if (current.Length > 0 && _filters.Any(f => f.Patterns.Any(p => Path.GetExtension(p).Equals(current, StringComparison.OrdinalIgnoreCase))))
            {
                _nameBox.Text = name[..^current.Length] + ext;
                SelectStem();
            }
        }
        // Refilters the entries already read; before the first folder is shown there is nothing to
        // refilter.
        if (_current.Length > 0) ShowEntries();
    }

    private void OnEntrySelected()
    {
        if (_list.SelectedItem is not PickerEntry entry) return;
        // Selection copies the name only for the kind the mode picks: folders in Folder mode,
        // files otherwise.
        if (entry.IsFolder == (_mode == FileDialogMode.Folder)) _nameBox.Text = entry.Name;
    }

    // A folder opens; a file is chosen.
    private void Activate(PickerEntry entry)
    {
        if (entry.IsFolder)
        {
            _ = NavigateAsync(entry.Path);
            // Clearing the box in Folder mode makes Accept choose the folder just entered, since
            // empty text stands for the current folder.
            if (_mode == FileDialogMode.Folder) _nameBox.Text = "";
            return;
        }
        _nameBox.Text = entry.Name;
        Accept();
    }

    private void GoUp()
    {
        // Ignored while loading and at a root, whose parent is null.
        if (!_loading && Path.GetDirectoryName(_current) is { Length: > 0 } parent) _ = NavigateAsync(parent);
    }

    private void Accept()
    {
        // Same condition that keeps Accept disabled; Enter or a double-click can still reach here.
        if (_loading || _current.Length == 0) return;
        var text = _nameBox.Text.Trim();
        string path;
        // Empty text means the current folder; relative text is joined to it, while rooted text
        // replaces it because Path.Combine keeps a rooted second part.
        try { path = text.Length == 0 ? _current : Path.GetFullPath(Path.Combine(_current, text)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            _status.Text = LocaleManager.Loc("Str_Dlg_InvalidName");
            return;
        }
        if (_mode == FileDialogMode.Folder)
        {
            if (Directory.Exists(path)) Finish(path);
            else _status.Text = string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Dlg_NotFound"), path);
            return;
        }
        // In Open and Save, empty text activates the selected entry: a folder opens, a file fills
        // the box and comes back here.
        if (text.Length == 0)
        {
            if (_list.SelectedItem is PickerEntry entry) Activate(entry);
            return;
        }
        // A typed folder name opens that folder rather than being returned, in Open and Save
        // alike.
        if (Directory.Exists(path))
        {
            _nameBox.Text = "";
            _ = NavigateAsync(path);
            return;
        }
        // Open returns only an existing file.
        if (_mode == FileDialogMode.Open)
        {
            if (File.Exists(path)) Finish(path);
            else _status.Text = string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Dlg_NotFound"), path);
            return;
        }
        // In Save a name without extension gets the filter's extension, else DefaultExt, with a
        // dot added as needed: "scan" with DefaultExt "png" becomes "scan.png".
        if (Path.GetExtension(path).Length == 0 && (FilterExtension() ?? DefaultExt) is { Length: > 0 } ext)
            path += ext.StartsWith('.') ? ext : "." + ext;
        // An existing file needs confirmation; declining keeps the dialog open for another name.
        if (File.Exists(path) && !ConfirmReplace(path)) return;
        Finish(path);
    }

    private bool ConfirmReplace(string path)
    {
        var confirm = new ConfirmDialog(
            string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Dlg_ReplaceHeading"), Path.GetFileName(path)),
            LocaleManager.Loc("Str_Dlg_ReplaceDetail"), LocaleManager.Loc("Str_Dlg_Replace"), LocaleManager.Loc("Str_Btn_Cancel"))
        { Owner = this };
        confirm.ShowDialog();
        return confirm.Confirmed;
    }

    private void Finish(string path)
    {
        _fileName = path;
        FileNames = [path];
        // The result waits for OnClosing, so it applies only if closing goes ahead.
        _pendingResult = true;
        Close();
    }

    private void OnPathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Typed text goes through the same path normalisation as any other navigation.
            _ = NavigateAsync(_pathBox.Text.Trim());
        }
        else if (e.Key == Key.Escape && _pathBox.Text != _current)
        {
            e.Handled = true;
            _pathBox.Text = _current;
        }
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _list.SelectedItem is PickerEntry entry)
        {
            e.Handled = true;
            Activate(entry);
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            GoUp();
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so Alt+Up and
        // Alt+D are matched there.
        if (e.SystemKey == Key.Up && modifiers == ModifierKeys.Alt)
        {
            e.Handled = true;
            GoUp();
        }
        else if (e.Key == Key.F5 && _current.Length > 0)
        {
            e.Handled = true;
            // F5 relists the current folder the same way any navigation does.
            _ = NavigateAsync(_current);
        }
        else if ((e.Key == Key.L && modifiers == ModifierKeys.Control) || (e.SystemKey == Key.D && modifiers == ModifierKeys.Alt))
        {
            e.Handled = true;
            _pathBox.Focus();
            _pathBox.SelectAll();
        }
    }

    private async void SetShowHidden(bool show)
    {
        // The static setting also governs the tree; the current folder is relisted and each loaded
        // tree node refreshed in turn.
        FolderNode.ShowHidden = show;
        if (_current.Length > 0) _ = NavigateAsync(_current);
        foreach (var item in TreeItems(_tree.Items))
        {
            if (item.Tag is not FolderNode { IsLoaded: true } node) continue;
            try
            {
                await node.RefreshAsync();
                Fill(item, node);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
    }

    private static IEnumerable<TreeViewItem> TreeItems(ItemCollection items)
    {
        // Each level is copied before it is walked, so an item's children can be replaced while
        // the walk waits on it; the walk then descends into the new children.
        foreach (var item in items.OfType<TreeViewItem>().ToList())
        {
            yield return item;
            foreach (var child in TreeItems(item.Items)) yield return child;
        }
    }

    private static string[] Recents() =>
        (ThemeManager.GetSetting(RecentsSetting) ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);

    private static void AddRecent(string folder)
    {
        // The folder moves to the front with any case-insensitive duplicate removed, then the list
        // is cut to ten, so revisiting an older folder reorders without growing.
        var recents = Recents().Where(r => !r.Equals(folder, StringComparison.OrdinalIgnoreCase)).Prepend(folder).Take(RecentsKept);
        ThemeManager.SetSetting(RecentsSetting, string.Join("|", recents));
    }

    // Recent folders, the user's places and the drives; drives are read off the UI thread.
    private async Task FillTreeAsync(string[] recents)
    {
        if (recents.Length > 0)
        {
            var group = new TreeViewItem { Header = LocaleManager.Loc("Str_Dlg_Recent"), IsExpanded = true };
            foreach (var recent in recents)
                group.Items.Add(TreeItem(new FolderNode(Path.GetFileName(recent.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } name ? name : recent, recent, true)));
            _tree.Items.Add(group);
        }
        foreach (var special in new[]
                 {
                     Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures,
                     Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.UserProfile,
                 })
        {
            var path = Environment.GetFolderPath(special);
            if (path.Length > 0) _tree.Items.Add(TreeItem(new FolderNode(Path.GetFileName(path), path, true)));
        }
        try
        {
            // Drive queries can block, so they run on a worker thread; only ready drives are
            // listed, labelled ones as "Data (D:)".
            var drives = await Task.Run(() => DriveInfo.GetDrives().Where(d => d.IsReady)
                .Select(d => new FolderNode(d.VolumeLabel.Length > 0 ? $"{d.VolumeLabel} ({d.Name.TrimEnd(Path.DirectorySeparatorChar)})" : d.Name, d.RootDirectory.FullName, true))
                .ToList());
            // Drives that arrive after the window closed are not added.
            if (!_closed) foreach (var drive in drives) _tree.Items.Add(TreeItem(drive));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private TreeViewItem TreeItem(FolderNode node)
    {
        var item = new TreeViewItem { Header = node.Name, Tag = node, ToolTip = node.Path };
        // The placeholder child gives the item an expander before its children are read; Fill
        // replaces it.
        if (node.MayHaveChildren) item.Items.Add(LocaleManager.Loc("Str_Dlg_Loading"));
        item.Expanded += OnTreeExpanded;
        return item;
    }

    private async void OnTreeExpanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles up from nested items, so each item reacts only to its own expansion,
        // and only once its node isn't loaded yet.
        if (!ReferenceEquals(e.OriginalSource, sender) || sender is not TreeViewItem { Tag: FolderNode node } item || node.IsLoaded) return;
        try
        {
            await node.LoadChildrenAsync();
            Fill(item, node);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // On failure the placeholder is removed, leaving the item without children.
            item.Items.Clear();
            _status.Text = ex.Message;
        }
    }

    private void Fill(TreeViewItem item, FolderNode node)
    {
        if (_closed) return;
        item.Items.Clear();
        foreach (var child in node.Children) item.Items.Add(TreeItem(child));
    }

    private static GridView Columns()
    {
        var icon = new FrameworkElementFactory(typeof(TextBlock));
        icon.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        icon.SetValue(TextBlock.MarginProperty, new Thickness(0, 0, 8, 0));
        icon.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The glyph follows IsFolder: one for folders, another for files.
        icon.SetBinding(TextBlock.TextProperty, new Binding(nameof(PickerEntry.IsFolder)) { Converter = new Text(v => v is true ? "\uE8B7" : "\uE7C3") });
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(PickerEntry.Name)));
        var cell = new FrameworkElementFactory(typeof(StackPanel));
        cell.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        cell.AppendChild(icon);
        cell.AppendChild(name);
        var view = new GridView();
        view.Columns.Add(new GridViewColumn { Header = LocaleManager.Loc("Str_Dlg_Name"), Width = 300, CellTemplate = new DataTemplate { VisualTree = cell } });
        view.Columns.Add(new GridViewColumn
        {
            Header = LocaleManager.Loc("Str_Dlg_Modified"),
            Width = 150,
            DisplayMemberBinding = new Binding(nameof(PickerEntry.Modified)) { Converter = new Text(v => v is DateTime t && t != DateTime.MinValue ? t.ToString("g", CultureInfo.CurrentCulture) : "") },
        });
        view.Columns.Add(new GridViewColumn
        {
            Header = LocaleManager.Loc("Str_Dlg_Size"),
            Width = 90,
            DisplayMemberBinding = new Binding { Converter = new Text(v => v is PickerEntry { IsFolder: false } e
                ? string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Dlg_SizeKb"), Math.Ceiling(e.Size / 1024.0))
                : "") },
        });
        return view;
    }

    /// One-way text for a list cell.
    private sealed class Text(Func<object?, string> format) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => format(value);
        /// <summary>
        /// Cells are display-only, so nothing is written back.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
