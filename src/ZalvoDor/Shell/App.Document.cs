using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using ZalvoDor.Controls;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// The open document: which picture the editor shows, where it came from, and what stands between it and
/// another picture or the exit.
internal partial class App
{
    private EditorDocument? _document;
    private CaptureItem? _currentItem;
    private int _albumEpoch;
    /// Captures the album stored, by the picture stored (id, album session): a review of that picture edits that capture.
    private readonly ConditionalWeakTable<BitmapSource, Tuple<long, long>> _stored = new();
    /// The picture under review, until its album capture is known.
    private EditorDocument? _reviewed;
    /// An accepted review whose marks the album capture has not got yet.
    private EditorDocument? _owedMarks;

    /// The picture being edited; null when none is open.
    public EditorDocument? Document => _document;

    /// The capture the document edits: an album capture's marks go back to the album, a folder picture (Id &lt; 0) is
    /// saved to its file. Null for files and recoveries.
    public CaptureItem? CurrentItem => _currentItem;

    /// The capture controller the tray and the editor's capture menu use; null until the tray starts.
    internal CaptureController? Capture => _capture;

    /// Counts album switches, so that work started for one album never lands in another.
    internal int AlbumEpoch => _albumEpoch;

    /// Raised after <see cref="Document"/> changes (also when the same document is set again).
    internal event Action? DocumentChanged;

    /// Raised once an album switch is complete.
    internal event Action? AlbumSwitched;

    /// What exit was approved against: a relaunch after installing goes ahead only while it still holds.
    public sealed class ExitApproval(EditorDocument? document, EditorState? state)
    {
        public EditorDocument? Document { get; } = document;
        public EditorState? State { get; } = state;
    }

    /// Shows <paramref name="document"/> (null closes). A dirty album document stores its marks first; a dirty
    /// file document asks before it is discarded. False keeps the current document.
    public bool SetDocument(EditorDocument? document) => SetDocument(document, null);

    private bool SetDocument(EditorDocument? document, CaptureItem? item)
    {
        if (!ReferenceEquals(_document, document) && !SettleOwedMarks(waitForPending: true)) return false;
        if (_document is { Dirty: true } current && !ReferenceEquals(current, document))
        {
            if (_currentItem is { Id: >= 0 } album)
            {
                if (!SaveToAlbum(current, album)) return false;
            }
            else if (!Confirm(new ConfirmDialog(LocaleManager.Loc("Str_Doc_UnsavedHeading"), LocaleManager.Loc("Str_Doc_UnsavedDetail"),
                         LocaleManager.Loc("Str_Doc_Discard"), LocaleManager.Loc("Str_Btn_Cancel"))).Confirmed)
            {
                return false;
            }
        }
        if (!ReferenceEquals(_document, document) || item is not null) _currentItem = item;
        if (!ReferenceEquals(_reviewed, document)) _reviewed = null;
        _document = document;
        DocumentChanged?.Invoke();
        return true;
    }

    /// Opens a picture file; an unreadable file leaves the current document and says why.
    public void OpenImage(string path)
    {
        BitmapSource image;
        try { image = ImageOutput.Load(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException
                                          or FileFormatException or ArgumentException or COMException or ImageTooLargeException)
        {
            _editor?.SetStatus(string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Doc_OpenFailed"), Path.GetFileName(path), error.Message));
            return;
        }
        SetDocument(new EditorDocument(image, Path.GetFullPath(path)));
    }

    /// Opens an album capture with its editable marks. Marks it cannot read open as the flattened output alone
    /// (no original, no undo) and are never rewritten; an unreadable output throws InvalidDataException.
    public void OpenLibraryCapture(CaptureItem item)
    {
        EditorState? marks;
        try { marks = CaptureLibrary.LoadMarks(item.Id); }
        catch (Exception unreadable) when (unreadable is InvalidDataException or NotSupportedException or FileFormatException or COMException)
        {
            BitmapSource output;
            try { output = CaptureLibrary.LoadOutput(item); }
            catch (Exception error) when (error is NotSupportedException or FileFormatException or ArgumentException
                                              or COMException or OverflowException)
            {
                throw new InvalidDataException("The capture's flattened picture cannot be read.", error);
            }
            SetDocument(new EditorDocument(output, null, item.Taken) { Recovery = AlbumRecovery.Flattened });
            return;
        }
        var original = CaptureLibrary.LoadImage(item);
        var path = item.Id < 0 ? FolderCaptures.PathOf(item.Id) : null;
        SetDocument(marks is null ? new EditorDocument(original, path, item.Taken) : EditorDocument.Restore(original, marks, item.Taken), item);
    }

    /// Opens a separate copy of the capture's unmarked original; it never writes back to the album.
    public void RecoverLibraryOriginal(CaptureItem item)
        => SetDocument(new EditorDocument(CaptureLibrary.LoadImage(item), null, item.Taken) { Recovery = AlbumRecovery.Original });

    /// The document now lives in its file: later switches no longer write its marks to the album.
    public void DocumentSavedToFile(EditorDocument document)
    {
        if (ReferenceEquals(document, _document)) _currentItem = null;
    }

    /// Before another album opens: a picture of this album closes, its marks stored first; false keeps it and the album.
    internal bool ReleaseAlbumDocument()
        => _currentItem is not { Id: >= 0 } && (_owedMarks is null || !ReferenceEquals(_owedMarks, _document)) || SetDocument(null);

    /// Drops what the old album's pending work would deliver (OCR, QR) once another album is open.
    public void CompleteAlbumSwitch()
    {
        _albumEpoch++;
        if (_currentItem is { } item && !CaptureLibrary.IsCurrent(item)) _currentItem = null;
        AlbumSwitched?.Invoke();
    }

    /// Waits for the album writer, then refuses when anything changed meanwhile (another document, an edit, an
    /// open text box, which is committed); asks about unsaved work and pending captures.
    public async Task<bool> CanExitAsync()
    {
        var document = _document;
        var state = document?.State;
        await CaptureLibrary.RetryPendingAsync();
        if (_editor?.CommitOpenText() == true) return false;
        if (!ReferenceEquals(document, _document) || !ReferenceEquals(state, _document?.State)) return false;
        if (!SettleOwedMarks(waitForPending: false)) return false;

        if (_document is { Dirty: true } dirty)
        {
            if (_currentItem is { Id: >= 0 } album)
            {
                if (!SaveToAlbum(dirty, album)) return false;
            }
            else
            {
                var ask = Confirm(new ConfirmDialog(LocaleManager.Loc("Str_Doc_ExitHeading"), LocaleManager.Loc("Str_Doc_ExitDetail"),
                    LocaleManager.Loc("Str_Doc_SaveExit"), LocaleManager.Loc("Str_Btn_Cancel"), alternativeText: LocaleManager.Loc("Str_Doc_DiscardExit")));
                if (!ask.Alternative && (!ask.Confirmed || !SaveForExit(dirty))) return false;
            }
        }

        if (CaptureLibrary.PendingCount is > 0 and var pending)
        {
            var ask = Confirm(new ConfirmDialog(LocaleManager.Loc("Str_Doc_PendingHeading"),
                string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Doc_PendingDetail"), pending),
                LocaleManager.Loc("Str_Doc_ExitAnyway"), LocaleManager.Loc("Str_Btn_Cancel"), cancelIsDefault: true));
            if (!ask.Confirmed) return false;
        }
        return true;
    }

    /// The document and state exit was approved with.
    public ExitApproval CaptureExitApproval() => new(_document, _document?.State);

    /// Calls <paramref name="relaunch"/> only while nothing changed since <paramref name="approval"/>; an open text
    /// box is committed into the document and refuses too. May be called off the UI thread.
    public bool TryCompleteRelaunch(ExitApproval approval, Func<bool> relaunch)
    {
        var unchanged = Dispatcher.Invoke(() => _editor?.CommitOpenText() != true
            && ReferenceEquals(approval.Document, _document) && ReferenceEquals(approval.State, _document?.State));
        return unchanged && relaunch();
    }

    /// Another copy asked to open a file or an album capture (`library:&lt;album&gt;:&lt;id&gt;`); a capture waits for
    /// the album that is still opening at start.
    private async void OpenRequested(string target)
    {
        ShowEditor();
        if (!target.StartsWith("library:", StringComparison.Ordinal))
        {
            OpenImage(target);
            return;
        }
        if (!CaptureLibrary.IsOpen) await Task.WhenAny(CaptureLibrary.Opening);
        var parts = target.Split(':');
        if (parts.Length == 3 && long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            && CaptureLibrary.IsOpen && CaptureLibrary.CaptureReference(id) == target
            && CaptureLibrary.Items().FirstOrDefault(item => item.Id == id) is { } capture)
        {
            try { OpenLibraryCapture(capture); }
            catch (InvalidDataException error) { _editor?.SetStatus(error.Message); }
        }
        else
        {
            _editor?.SetStatus(string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc("Str_Doc_NoCapture"), target));
        }
    }

    /// The editor's side of a capture controller: a capture held for review opens in review; a finished one
    /// opens when the capture settings ask for the editor, and always for a QR reading.
    private void WireEditor(CaptureController capture)
    {
        CaptureLibrary.CaptureStored -= OnCaptureStored;
        CaptureLibrary.CaptureStored += OnCaptureStored;
        capture.ReviewRequested += (image, taken, mode) =>
        {
            ShowEditor();
            _editor?.BeginReview(new EditorDocument(image, null, taken) { ReadQr = mode == CaptureMode.Qr }, taken, mode);
        };
        capture.Captured += (image, taken, saved, isQr) =>
        {
            if (!isQr && !CaptureSettings.OpenEditorAfterCapture) return;
            if (SetDocument(new EditorDocument(image, saved, taken) { ReadQr = isQr })) ShowEditor();
        };
    }

    /// A picture held for review edits the album capture it was filed as: known now when the album already stored
    /// it, otherwise once the album stores it.
    internal void LinkReview(EditorDocument document)
    {
        if (!ReferenceEquals(document, _document) || _currentItem is not null) return;
        _reviewed = document;
        if (_stored.TryGetValue(document.Original, out var stored)) Link(document.Original, stored.Item1, stored.Item2);
    }

    /// An accepted review is done: its marks go to its album capture now, or once the album has stored it.
    internal void ReviewAccepted(EditorDocument document)
    {
        if (!ReferenceEquals(document, _document) || _currentItem is not { } item || !SaveToAlbum(document, item)) _owedMarks = document;
        document.MarkSaved();
    }

    /// Raised on the thread that stored the capture; the link is made on the UI thread.
    private void OnCaptureStored(BitmapSource image, long id)
    {
        var session = CaptureLibrary.Session;
        if (Dispatcher.CheckAccess()) Link(image, id, session);
        else Dispatcher.BeginInvoke(() => Link(image, id, session));
    }

    private void Link(BitmapSource image, long id, long session)
    {
        _stored.AddOrUpdate(image, Tuple.Create(id, session));
        if (_reviewed is not { } document || !ReferenceEquals(document, _document) || !ReferenceEquals(document.Original, image)) return;
        _currentItem = CaptureLibrary.Items().FirstOrDefault(item => item.Id == id && item.Session == session);
        if (_currentItem is null) return;
        _reviewed = null;
        SettleOwedMarks(waitForPending: false);
    }

    /// Stores the marks an accepted review owes its album capture. Before the capture is stored the review stays
    /// (false) while the album still has captures to store; with none left it never will be, and the debt goes.
    private bool SettleOwedMarks(bool waitForPending)
    {
        if (_owedMarks is not { } owed || !ReferenceEquals(owed, _document)) return true;
        if (_currentItem is { } item)
        {
            if (!SaveToAlbum(owed, item)) return false;
        }
        else if (CaptureLibrary.PendingCount > 0)
        {
            if (waitForPending)
            {
                _editor?.SetStatus(LocaleManager.Loc("Str_Doc_ReviewPending"));
                return false;
            }
            return true;
        }
        _owedMarks = null;
        return true;
    }

    /// Drains the open requests other copies of ZalvoDor send (`--open`).
    private void ListenForOpenRequests() => Listen(OpenWakeName, OpenRequests, OpenRequested);

    private bool SaveToAlbum(EditorDocument document, CaptureItem item)
    {
        if (CaptureLibrary.SaveMarks(item.Id, document.State, document.Original, document.Render(), item.Session))
        {
            document.MarkSaved();
            return true;
        }
        _editor?.SetStatus(LocaleManager.Loc("Str_Doc_AlbumSaveFailed"));
        return false;
    }

    /// Saves to the document's own file when it can take the picture; else through the editor's Save As.
    private bool SaveForExit(EditorDocument document)
    {
        if (document.FilePath is { } path && ImageOutput.CanSaveInPlace(path))
        {
            try
            {
                ImageOutput.Save(document.Render(), path, CaptureSettings.JpegQuality, overwrite: true);
                document.MarkSaved();
                DocumentSavedToFile(document);
                return true;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                _editor?.SetStatus(error.Message);
                return false;
            }
        }
        return _editor?.SaveAs(document) == true;
    }

    private ConfirmDialog Confirm(ConfirmDialog dialog)
    {
        if (_editor is { IsVisible: true } owner) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog;
    }
}
