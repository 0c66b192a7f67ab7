using System.Collections.Immutable;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvriFen.Qr;
using ZalvoDor.Services;

namespace ZalvoDor.Editor;

/// <summary>
/// The editing surface: draws the document's picture and marks at <see cref="Zoom"/>, turns pointer and
/// keyboard gestures into one undo step each and keeps the selection by reference, so two equal marks stay
/// two marks. Its children are only the text box being typed into and the QR badges.
/// </summary>
internal sealed partial class EditorCanvas : Canvas
{
    public const double MinZoom = 0.05;
    public const double MaxZoom = 32;
    private const double DuplicateOffset = 12;

    private EditorDocument? _document;
    private EditorDocument? _subscribed;
    private BitmapSource? _seenImage;
    private ToolKind _tool = ToolKind.Select;
    private double _zoom = 1;
    private readonly List<Annotation> _selection = [];

    // The keyboard crop or OCR rectangle, in image pixels; it belongs to the region pick while one waits.
    private Int32Rect? _pending;
    private Action<Int32Rect?>? _regionDone;

    private IReadOnlyList<QrResult> _qrCodes = [];
    private EditorState? _qrState;

    public EditorCanvas()
    {
        Focusable = true;
        Background = Brushes.Transparent;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        Loaded += (_, _) => { Attach(); Sync(); };
        Unloaded += (_, _) => Detach();
    }

    /// <summary>Raised when the tool changes, also from the tool keys, so toolbars can follow.</summary>
    public event Action? ToolChanged;

    /// <summary>Raised when a QR badge is clicked, with the code it marks.</summary>
    public event Action<QrResult>? QrCodeClicked;

    /// <summary>
    /// The document shown. Every set, even of the same document, ends a drag, closes the text box, cancels the
    /// crop rectangle and a waiting region pick, and clears the selection.
    /// </summary>
    public EditorDocument? Document
    {
        get => _document;
        set
        {
            EndGesture();
            CloseTextEditor(refocus: false);
            _pending = null;
            CancelRegion();
            _selection.Clear();
            Detach();
            _document = value;
            _seenImage = value?.Image;
            Attach();
            if (_qrCodes.Count > 0 && !ReferenceEquals(_qrState, value?.State)) RemoveBadges();
            InvalidateMeasure();
            Refresh();
        }
    }

    public ToolKind Tool => _tool;

    public Color Color { get; set; } = Color.FromRgb(0xE5, 0x39, 0x35);

    public double StrokeWidth { get; set; } = 4;

    public bool Filled { get; set; }

    /// <summary>1 shows one image pixel on one screen pixel.</summary>
    public double Zoom
    {
        get => _zoom;
        set
        {
            double zoom = Math.Clamp(value, MinZoom, MaxZoom);
            if (zoom == _zoom || double.IsNaN(zoom)) return;
            _zoom = zoom;
            RenderOptions.SetBitmapScalingMode(this, zoom >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            InvalidateMeasure();
            Refresh();
        }
    }

    /// <summary>Device pixels one image pixel covers on screen now.</summary>
    public double ScreenPixelsPerImagePixel
    {
        get
        {
            double scale = Scale;
            if (PresentationSource.FromVisual(this) is null) return _zoom;
            return (PointToScreen(new Point(scale, 0)) - PointToScreen(new Point(0, 0))).Length;
        }
    }

    /// <summary>True while the text box holds text that is not a mark yet.</summary>
    public bool IsEditingText => _edit is not null;

    public Annotation? Selected => _selection.Count > 0 ? _selection[^1] : null;

    public IReadOnlyList<Annotation> SelectedMarks => _selection.ToArray();

    public void SetTool(ToolKind tool)
    {
        CommitText();
        EndGesture();
        CancelRegion();
        if (tool != ToolKind.Crop) _pending = null;
        _tool = tool;
        Cursor = tool switch
        {
            ToolKind.Select => Cursors.Arrow,
            ToolKind.Text => Cursors.IBeam,
            _ => Cursors.Cross,
        };
        Refresh();
        ToolChanged?.Invoke();
    }

    public void Select(Annotation? mark)
    {
        _selection.Clear();
        if (mark is not null) _selection.Add(mark);
        Refresh();
    }

    public bool SelectAll()
    {
        if (_document is not { } doc || doc.State.Items.IsEmpty) return false;
        _selection.Clear();
        _selection.AddRange(doc.State.Items);
        Refresh();
        return true;
    }

    /// <summary>Selects the mark after (or before) the selected one by reference; past the end nothing is selected.</summary>
    public bool SelectNext(bool backwards)
    {
        ImmutableList<Annotation> items = _document?.State.Items ?? [];
        int at = Selected is { } current ? IndexOf(items, current) : -1;
        int next = at < 0 ? (backwards ? items.Count - 1 : 0) : at + (backwards ? -1 : 1);
        if (next < 0 || next >= items.Count)
        {
            Select(null);
            return false;
        }
        Select(items[next]);
        return true;
    }

    internal bool IsSelected(Annotation mark) => _selection.Any(s => ReferenceEquals(s, mark));

    internal void AddToSelection(Annotation mark)
    {
        if (IsSelected(mark)) return;
        _selection.Add(mark);
        Refresh();
    }

    internal void RemoveFromSelection(Annotation mark)
    {
        if (_selection.RemoveAll(s => ReferenceEquals(s, mark)) > 0) Refresh();
    }

    /// <summary>Places the current tool's default mark near the middle of what is visible and selects it.</summary>
    public bool PlaceMark()
    {
        if (_document is not { } doc) return false;
        CommitText();
        Rect view = VisibleImageRect();
        var center = new Point(Math.Round(view.X + view.Width / 2), Math.Round(view.Y + view.Height / 2));
        double w = Math.Max(8, Math.Round(view.Width / 3)), h = Math.Max(8, Math.Round(view.Height / 3));
        var box = new Rect(center.X - Math.Round(w / 2), center.Y - Math.Round(h / 2), w, h);
        double font = TextSize;
        Annotation? mark;
        switch (_tool)
        {
            case ToolKind.Select:
                return false;
            case ToolKind.Crop:
                ShowDefaultRectangle();
                return true;
            case ToolKind.Text:
                OpenTextEditor(new Point(box.X, center.Y - Math.Round(font / 2)), null, null, "", font, Color);
                return true;
            case ToolKind.Callout:
                OpenTextEditor(new Point(Math.Max(view.X, box.X), Math.Max(view.Y, box.Y - font * 2)), center, null, "", font, Color);
                return true;
            case ToolKind.Step:
                mark = new StepAnnotation(center, StepAnnotation.Next(doc.State.Items), Color, StepDiameter);
                break;
            case ToolKind.Pen:
            case ToolKind.Highlighter:
                mark = Stroke([new Point(box.Left, center.Y), new Point(box.Right, center.Y)]);
                break;
            case ToolKind.Arrow:
                mark = new ShapeAnnotation(ShapeKind.Arrow, box.BottomLeft, center, Color, StrokeWidth);
                break;
            case ToolKind.Line:
                mark = new ShapeAnnotation(ShapeKind.Line, new Point(box.Left, center.Y), new Point(box.Right, center.Y), Color, StrokeWidth);
                break;
            case ToolKind.Rectangle:
                mark = new ShapeAnnotation(ShapeKind.Rectangle, box.TopLeft, box.BottomRight, Color, StrokeWidth, Filled);
                break;
            case ToolKind.Ellipse:
                mark = new ShapeAnnotation(ShapeKind.Ellipse, box.TopLeft, box.BottomRight, Color, StrokeWidth, Filled);
                break;
            case ToolKind.Redact:
                mark = new ShapeAnnotation(ShapeKind.Redact, box.TopLeft, box.BottomRight, Colors.Black, 1);
                break;
            default:
                return false;
        }
        doc.Add(mark);
        Select(mark);
        return true;
    }

    /// <summary>Moves every selected mark as one undo step.</summary>
    public void Nudge(Vector by) => Change(_selection.ToList(), mark => mark.Offset(by));

    /// <summary>Resizes every selected mark as one undo step; a resize that changes nothing adds no step.</summary>
    public void ResizeSelected(Vector by) => Change(_selection.ToList(), mark => mark.Resize(by));

    public void DeleteSelected()
    {
        if (_document is not { } doc || _selection.Count == 0) return;
        ImmutableList<Annotation> items = doc.State.Items.RemoveAll(IsSelected);
        _selection.Clear();
        if (items.Count != doc.State.Items.Count) doc.Apply(doc.State with { Items = items });
        Refresh();
    }

    /// <summary>Copies the selected marks a little down and right, numbering copied steps on; the copies are selected.</summary>
    public void DuplicateSelected()
    {
        if (_document is not { } doc || _selection.Count == 0) return;
        ImmutableList<Annotation>.Builder items = doc.State.Items.ToBuilder();
        var copies = new List<Annotation>();
        foreach (Annotation mark in doc.State.Items.Where(IsSelected))
        {
            Annotation copy = mark.Offset(new Vector(DuplicateOffset, DuplicateOffset));
            if (copy is StepAnnotation step) copy = step with { Number = StepAnnotation.Next(items) };
            items.Add(copy);
            copies.Add(copy);
        }
        if (copies.Count == 0) return;
        doc.Apply(doc.State with { Items = items.ToImmutable() });
        _selection.Clear();
        _selection.AddRange(copies);
        Refresh();
    }

    /// <summary>Moves the selected marks one layer up (+1) or down (-1), or to the top or bottom; they stay selected.</summary>
    public void Reorder(int direction, bool toBoundary)
    {
        if (_document is not { } doc || _selection.Count == 0 || direction == 0) return;
        List<Annotation> list = [.. doc.State.Items];
        if (toBoundary)
        {
            List<Annotation> picked = list.Where(IsSelected).ToList(), rest = list.Where(m => !IsSelected(m)).ToList();
            list = direction > 0 ? [.. rest, .. picked] : [.. picked, .. rest];
        }
        else if (direction > 0)
        {
            for (int i = list.Count - 2; i >= 0; i--)
                if (IsSelected(list[i]) && !IsSelected(list[i + 1])) (list[i], list[i + 1]) = (list[i + 1], list[i]);
        }
        else
        {
            for (int i = 1; i < list.Count; i++)
                if (IsSelected(list[i]) && !IsSelected(list[i - 1])) (list[i], list[i - 1]) = (list[i - 1], list[i]);
        }
        if (list.Select((m, i) => ReferenceEquals(m, doc.State.Items[i])).All(same => same)) return;
        List<Annotation> selected = [.. _selection];
        doc.Apply(doc.State with { Items = [.. list] });
        _selection.Clear();
        _selection.AddRange(selected);
        Refresh();
    }

    /// <summary>Places a picture inside the visible part of the page, at its own size when it fits, and selects it.</summary>
    public bool InsertImage(BitmapSource image)
    {
        if (_document is not { } doc || image.PixelWidth < 1 || image.PixelHeight < 1) return false;
        CommitText();
        if (!image.IsFrozen && image.CanFreeze) image.Freeze();
        Rect view = VisibleImageRect();
        double fit = Math.Min(1, Math.Min(view.Width / image.PixelWidth, view.Height / image.PixelHeight));
        double w = Math.Max(1, Math.Round(image.PixelWidth * fit)), h = Math.Max(1, Math.Round(image.PixelHeight * fit));
        var mark = new ImageAnnotation(image, new Rect(Math.Round(view.X + (view.Width - w) / 2),
            Math.Round(view.Y + (view.Height - h) / 2), w, h));
        doc.Add(mark);
        Select(mark);
        return true;
    }

    /// <summary>Ends a pointer drag without applying it; true if one was active.</summary>
    public bool CancelGesture()
    {
        if (_gesture is null) return false;
        EndGesture();
        Refresh();
        return true;
    }

    /// <summary>
    /// Waits for a rectangle chosen by dragging or by the keyboard (Enter shows one) and hands it over, or null when
    /// the pick is cancelled, the document or its picture changes, or the tool changes.
    /// </summary>
    public void BeginRegionPick(Action<Int32Rect?> done)
    {
        CancelRegion();
        _pending = null;
        if (_document is null)
        {
            done(null);
            return;
        }
        _regionDone = done;
        Refresh();
    }

    /// <summary>Shows a badge for each QR code on the current picture; the outlines are an overlay, never exported.</summary>
    public void SetQrCodes(IReadOnlyList<QrResult> codes)
    {
        RemoveBadges();
        _qrCodes = codes;
        _qrState = _document?.State;
        for (int i = 0; i < codes.Count; i++)
        {
            QrResult code = codes[i];
            var badge = new Button
            {
                Content = new TextBlock { Text = "\uED14", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14 },
                ToolTip = code.Text,
                Padding = new Thickness(5),
                Cursor = Cursors.Hand,
            };
            badge.SetResourceReference(StyleProperty, "PrimaryButton");
            AutomationProperties.SetAutomationId(badge, "QrBadge-" + (i + 1));
            AutomationProperties.SetName(badge, string.Format(LocaleManager.Loc("Str_Editor_QrBadge"), i + 1));
            badge.Click += (_, _) => QrCodeClicked?.Invoke(code);
            Children.Add(badge);
        }
        PositionChildren();
        Refresh();
    }

    private void RemoveBadges()
    {
        foreach (Button badge in Children.OfType<Button>().ToList()) Children.Remove(badge);
        _qrCodes = [];
        _qrState = null;
    }

    private void Attach()
    {
        if (_document is null || ReferenceEquals(_subscribed, _document)) return;
        Detach();
        _document.Changed += OnDocumentChanged;
        _subscribed = _document;
    }

    // Unsubscribing when the canvas leaves its window lets a closed window go while the document lives on.
    private void Detach()
    {
        if (_subscribed is null) return;
        _subscribed.Changed -= OnDocumentChanged;
        _subscribed = null;
    }

    private void OnDocumentChanged() => Sync();

    /// <summary>Brings the canvas in step with the document's state after a change it did not make itself.</summary>
    private void Sync()
    {
        if (_document is not { } doc) return;
        EndGesture();
        if (!ReferenceEquals(doc.Image, _seenImage))
        {
            _seenImage = doc.Image;
            _pending = null;
            CancelRegion();
            InvalidateMeasure();
        }
        _selection.RemoveAll(mark => IndexOf(doc.State.Items, mark) < 0);
        if (_edit?.Existing is { } edited && IndexOf(doc.State.Items, edited) < 0) CloseTextEditor(refocus: true);
        if (_qrCodes.Count > 0 && !ReferenceEquals(_qrState, doc.State)) RemoveBadges();
        Refresh();
    }

    private void CancelRegion()
    {
        if (_regionDone is not { } done) return;
        _regionDone = null;
        _pending = null;
        done(null);
        Refresh();
    }

    private void ShowDefaultRectangle()
    {
        if (_document is not { } doc) return;
        int w = Math.Max(Math.Min(2, doc.PixelWidth), doc.PixelWidth / 2);
        int h = Math.Max(Math.Min(2, doc.PixelHeight), doc.PixelHeight / 2);
        _pending = new Int32Rect((doc.PixelWidth - w) / 2, (doc.PixelHeight - h) / 2, w, h);
        RectangleChanged();
    }

    private void MoveRectangle(int dx, int dy)
    {
        if (_pending is not { } r || _document is not { } doc) return;
        _pending = new Int32Rect(Math.Clamp(r.X + dx, 0, doc.PixelWidth - r.Width),
            Math.Clamp(r.Y + dy, 0, doc.PixelHeight - r.Height), r.Width, r.Height);
        RectangleChanged();
    }

    private void ResizeRectangle(int dw, int dh)
    {
        if (_pending is not { } r || _document is not { } doc) return;
        _pending = new Int32Rect(r.X, r.Y, Math.Clamp(r.Width + dw, Math.Min(2, doc.PixelWidth - r.X), doc.PixelWidth - r.X),
            Math.Clamp(r.Height + dh, Math.Min(2, doc.PixelHeight - r.Y), doc.PixelHeight - r.Y));
        RectangleChanged();
    }

    /// <summary>Crops to the rectangle, or hands it to the waiting region pick.</summary>
    private void AcceptRectangle()
    {
        if (_pending is not { } r) return;
        _pending = null;
        if (_regionDone is { } done)
        {
            _regionDone = null;
            RectangleChanged();
            done(r);
            return;
        }
        RectangleChanged();
        _document?.Crop(r);
    }

    private void RectangleChanged()
    {
        Refresh();
        if (UIElementAutomationPeer.FromElement(this) is { } peer && AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Applies one change to the given marks as a single undo step, leaving the document alone when nothing changes;
    /// the selection follows the new instances. Returns the marks as they are now.
    /// </summary>
    private List<Annotation> Change(IReadOnlyList<Annotation> marks, Func<Annotation, Annotation> change)
    {
        var now = new List<Annotation>();
        if (_document is not { } doc) return now;
        ImmutableList<Annotation>.Builder items = doc.State.Items.ToBuilder();
        var replaced = new Dictionary<Annotation, Annotation>(ReferenceEqualityComparer.Instance);
        foreach (Annotation mark in marks)
        {
            int at = items.FindIndex(a => ReferenceEquals(a, mark));
            if (at < 0) continue;
            Annotation next = change(mark);
            if (Same(mark, next))
            {
                now.Add(mark);
                continue;
            }
            items[at] = next;
            replaced[mark] = next;
            now.Add(next);
        }
        if (replaced.Count == 0) return now;
        List<Annotation> selected = [.. _selection];
        doc.Apply(doc.State with { Items = items.ToImmutable() });
        _selection.Clear();
        _selection.AddRange(selected.Select(m => replaced.TryGetValue(m, out Annotation? n) ? n : m)
            .Where(m => IndexOf(doc.State.Items, m) >= 0));
        Refresh();
        return now;
    }

    // Strokes cache their geometry and hold their points in an array compared by reference, so equal strokes
    // only compare equal point by point.
    private static bool Same(Annotation a, Annotation b) => a is StrokeAnnotation s && b is StrokeAnnotation t
        ? s.Color == t.Color && s.Width == t.Width && s.Highlighter == t.Highlighter && s.Points.SequenceEqual(t.Points)
        : a.Equals(b);

    private static int IndexOf(IReadOnlyList<Annotation> items, Annotation mark)
    {
        for (int i = 0; i < items.Count; i++)
            if (ReferenceEquals(items[i], mark)) return i;
        return -1;
    }

    private double TextSize => Math.Clamp(StrokeWidth * 4, 10, 200);

    private double StepDiameter => Math.Max(24, StrokeWidth * 5);

    private StrokeAnnotation Stroke(IEnumerable<Point> points) => _tool == ToolKind.Highlighter
        ? new StrokeAnnotation([.. points], Color, StrokeWidth * 3, true)
        : new StrokeAnnotation([.. points], Color, StrokeWidth, false);

    /// <summary>Redraws and tells screen readers the marks or the selection may have changed.</summary>
    private void Refresh()
    {
        InvalidateVisual();
        PositionChildren();
        UIElementAutomationPeer.FromElement(this)?.ResetChildrenCache();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new EditorCanvasAutomationPeer(this);
}
