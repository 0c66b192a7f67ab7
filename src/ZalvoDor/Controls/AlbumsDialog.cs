/*
 * Manages the albums beside the library file and borrows the main window's settings element while
 * it is open. The constructor detaches that element from its parent, shows it in a host border
 * and, on Closed, empties the border and runs the saved restore action. Albums lists the current
 * library path first, then the folder's album files in sorted order. Fill turns these into list
 * items tagged with full paths and sets the selection. UpdateButtons enables actions from the
 * selection and CaptureLibrary's state. Every action writes its failure to the status line instead
 * of letting it escape, and open and protect disable the window while their work runs.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZalvoDor.Services;
using ZalvoDor.Shell;

namespace ZalvoDor.Controls;

/// <summary>
/// The album manager: lists the albums of the library folder, creates, renames, switches to and protects them, and
/// while it is open hosts the main window's library settings, giving them back when it closes.
/// </summary>
internal sealed class AlbumsDialog : Window
{
    /// <summary>
    /// Used both to list albums and to name a renamed file.
    /// </summary>
    private const string AlbumExtension = ".kshot";
    /// <summary>
    /// The restore action from Detach, run once when the dialog closes.
    /// </summary>
    private readonly Action _giveBack;
    private readonly Func<string, Task> _openAlbum;
    private readonly ListBox _albums = new() { MinHeight = 160, BorderThickness = new Thickness(1) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _open, _rename, _protect;

    /// <param name="settings">The main window's library settings, hosted here until the dialog closes.</param>
    /// <param name="openAlbum">The main window's album switch (it shows the busy and unlock states).</param>
    public AlbumsDialog(Window? owner, FrameworkElement settings, Func<string, Task> openAlbum)
    {
        Owner = owner;
        _openAlbum = openAlbum;
        Title = LocaleManager.Loc("Str_Albums_Title");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

        // This must happen before settings goes into the host border, because a WPF element can
        // have only one logical parent.
        _giveBack = Detach(settings);
        var body = new StackPanel { Margin = new Thickness(16, 4, 16, 16) };
        _albums.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        _albums.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        _albums.SetResourceReference(Control.BorderBrushProperty, "CardBorderBrush");
        AutomationProperties.SetName(_albums, Title);
        // Buttons follow the selection, and a double-click acts like the Open button.
        _albums.SelectionChanged += (_, _) => UpdateButtons();
        _albums.MouseDoubleClick += (_, _) => OpenSelected();
        body.Children.Add(_albums);

        var create = Named("NewAlbumButton", DialogChrome.Button(LocaleManager.Loc("Str_Albums_New"), "DefaultButton", (_, _) => Create()));
        _open = Named("OpenAlbumButton", DialogChrome.Button(LocaleManager.Loc("Str_Albums_Open"), "PrimaryButton", (_, _) => OpenSelected()));
        _rename = Named("RenameAlbumButton", DialogChrome.Button(LocaleManager.Loc("Str_Albums_Rename"), "DefaultButton", (_, _) => Rename()));
        _protect = Named("ProtectAlbumButton", DialogChrome.Button(LocaleManager.Loc("Str_Albums_Protect"), "DefaultButton", (_, _) => Protect()));
        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Open comes first in the row, although Create was built first.
        foreach (var button in new[] { _open, create, _rename, _protect })
        {
            button.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(button);
        }
        body.Children.Add(row);
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        body.Children.Add(_status);
        var host = new Border { Margin = new Thickness(0, 14, 0, 0), Child = settings };
        body.Children.Add(host);
        DialogChrome.Frame(this, body);

        Closed += (_, _) =>
        {
            // The element is freed from the host before being handed back, otherwise reinserting
            // it into its old parent would fail.
            host.Child = null;
            _giveBack();
        };
        // With no selection asked for, the current album ends up selected.
        Fill();
    }

    private static T Named<T>(string name, T button) where T : Button
    {
        button.Name = name;
        // Falls back to the button's name when its content is not plain text.
        AutomationProperties.SetName(button, button.Content as string ?? name);
        return button;
    }

    /// <summary>The library folder's albums, the open one first.</summary>
    private static IEnumerable<string> Albums()
    {
        var current = CaptureLibrary.FilePath;
        var folder = Path.GetDirectoryName(current);
        // A missing folder leaves only the current library path.
        var found = folder is not null && Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*" + AlbumExtension).Select(Path.GetFullPath).Order(StringComparer.OrdinalIgnoreCase)
            : Enumerable.Empty<string>();
        // The current path comes first even if its file does not exist yet. It is dropped as a
        // duplicate where it would appear in the sorted list.
        return new[] { Path.GetFullPath(current) }.Concat(found).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private void Fill(string? select = null)
    {
        var current = Path.GetFullPath(CaptureLibrary.FilePath);
        _albums.Items.Clear();
        foreach (var path in Albums())
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var open = string.Equals(path, current, StringComparison.OrdinalIgnoreCase);
            // The open album's entry gets a localized suffix and semibold text.
            var text = open ? name + " " + LocaleManager.Loc("Str_Albums_Current") : name;
            var item = new ListBoxItem { Content = text, Tag = path, FontWeight = open ? FontWeights.SemiBold : FontWeights.Normal };
            AutomationProperties.SetName(item, text);
            _albums.Items.Add(item);
        }
        // If no item matches, nothing is selected and only Create stays enabled.
        _albums.SelectedItem = _albums.Items.OfType<ListBoxItem>()
            .FirstOrDefault(i => string.Equals((string)i.Tag, select ?? current, StringComparison.OrdinalIgnoreCase));
        UpdateButtons();
    }

    private string? Selected => (_albums.SelectedItem as ListBoxItem)?.Tag as string;

    private bool SelectedIsOpen => Selected is { } path
        && string.Equals(path, Path.GetFullPath(CaptureLibrary.FilePath), StringComparison.OrdinalIgnoreCase);

    private void UpdateButtons()
    {
        // Any other album can be opened. The current one can be opened only while it is not open,
        // for instance when it is locked or failed to load.
        _open.IsEnabled = Selected is not null && !(SelectedIsOpen && CaptureLibrary.IsOpen);
        // The current album's file is never renamed.
        _rename.IsEnabled = Selected is not null && !SelectedIsOpen;
        _protect.IsEnabled = SelectedIsOpen && CaptureLibrary.IsOpen;
    }

    private void Create()
    {
        var prompt = new PromptDialog(LocaleManager.Loc("Str_Albums_NewTitle"), "", LocaleManager.Loc("Str_Lib_Create"), "") { Owner = this };
        // A cancelled or blank prompt does nothing. CreateAlbum's result becomes the selection.
        if (prompt.ShowDialog() != true || prompt.Text.Trim().Length == 0) return;
        try
        {
            Fill(CaptureLibrary.CreateAlbum(prompt.Text));
        }
        catch (Exception error)
        {
            _status.Text = error.Message;
        }
    }

    /// <summary>Renames a closed album's file together with its key file.</summary>
    private void Rename()
    {
        if (Selected is not { } path || SelectedIsOpen) return;
        var prompt = new PromptDialog(LocaleManager.Loc("Str_Albums_RenameTitle"), "", LocaleManager.Loc("Str_Lib_Rename"),
            Path.GetFileNameWithoutExtension(path)) { Owner = this };
        if (prompt.ShowDialog() != true) return;
        var invalid = Path.GetInvalidFileNameChars();
        // Characters invalid in file names become underscores, e.g. "Trip: 2" becomes "Trip_ 2". A
        // name that is empty after trimming is ignored.
        var stem = new string(prompt.Text.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        if (stem.Length == 0) return;
        var target = Path.Combine(Path.GetDirectoryName(path)!, stem + AlbumExtension);
        // The same name, compared case-insensitively, is left as is.
        if (string.Equals(target, path, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // An existing album is never replaced; the localized message goes to the status line.
            if (File.Exists(target)) throw new IOException(string.Format(LocaleManager.Loc("Str_Albums_Exists"), stem));
            File.Move(path, target);
            // The album file moves first, then each key file that exists for it.
            foreach (var (from, to) in new[] { (AlbumFiles.KeyPath(path), AlbumFiles.KeyPath(target)), (AlbumFiles.StagedKeyPath(path), AlbumFiles.StagedKeyPath(target)) })
                if (File.Exists(from)) File.Move(from, to);
            Fill(target);
        }
        catch (Exception error)
        {
            _status.Text = error.Message;
        }
    }

    private async void OpenSelected()
    {
        // Async void, so every failure has to be caught inside.
        if (Selected is not { } path || (SelectedIsOpen && CaptureLibrary.IsOpen)) return;
        _status.Text = "";
        // Disabling the window blocks repeated clicks while the switch runs.
        IsEnabled = false;
        try
        {
            await _openAlbum(path);
            // A password prompt is left to the main window; only other load failures are shown
            // here.
            if (!CaptureLibrary.IsOpen && !CaptureLibrary.NeedsPassword && CaptureLibrary.LoadError is { } error) _status.Text = error;
        }
        catch (Exception error)
        {
            _status.Text = error.Message;
        }
        finally
        {
            IsEnabled = true;
            // The list is rebuilt, because the open album may have changed.
            Fill();
        }
    }

    /// <summary>Sets or changes the open album's password; an empty one removes it. The album reopens under a new
    /// session, so its open picture is released first, as for an album switch.</summary>
    private async void Protect()
    {
        if (!SelectedIsOpen || !CaptureLibrary.IsOpen) return;
        var prompt = new PromptDialog(LocaleManager.Loc("Str_Albums_ProtectTitle"), LocaleManager.Loc("Str_Albums_ProtectDetail"),
            LocaleManager.Loc("Str_Lib_Save"), "", PromptKind.NewPassword) { Owner = this };
        if (prompt.ShowDialog() != true) return;
        // An empty entry becomes null, which removes the password.
        var password = prompt.Text.Length > 0 ? prompt.Text : null;
        // If the open picture cannot be released, nothing is changed.
        if (!App.Instance.ReleaseAlbumDocument()) return;
        IsEnabled = false;
        try
        {
            // Runs off the UI thread.
            await Task.Run(() => CaptureLibrary.SetPassword(password));
            _status.Text = LocaleManager.Loc(password is null ? "Str_Albums_Unprotected" : "Str_Albums_Protected");
        }
        catch (Exception error)
        {
            _status.Text = error.Message;
        }
        finally
        {
            // Runs even after a failure, so every successful release is paired with a completed
            // switch.
            App.Instance.CompleteAlbumSwitch();
            IsEnabled = true;
            UpdateButtons();
        }
    }

    /// <summary>Takes an element out of its parent and returns how to put it back in the same place.</summary>
    private static Action Detach(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel:
                var index = panel.Children.IndexOf(element);
                panel.Children.Remove(element);
                // The index is clamped in case the panel has fewer children now. Example: index 3
                // in a panel of 2 children inserts at 2.
                return () => panel.Children.Insert(Math.Min(index, panel.Children.Count), element);
            case Decorator decorator:
                decorator.Child = null;
                return () => decorator.Child = element;
            case ContentControl content:
                content.Content = null;
                return () => content.Content = element;
            case Popup popup:
                popup.Child = null;
                return () => popup.Child = element;
            // With no parent, or an unrecognised kind of parent, there is nothing to restore.
            default:
                return () => { };
        }
    }
}
