/*
 * Shows a list of captures as a WPF 3D carousel, with one card per capture inside a single
 * Viewport3D child that moves as the selected index changes. Setting Items or SelectedIndex leads
 * to Build. Build frames the camera, keeps cards only for indices in the visible range around the
 * fractional _position, and places each card by its offset from that position. A selection change
 * while loaded starts a per-frame glide that eases _position towards SelectedIndex and calls Build
 * on every frame. Once the glide settles, Build asks for a larger preview of the front card on a
 * worker thread. Mouse, wheel and keys all act by writing SelectedIndex, which coercion clamps to
 * the item range, and a timer asks again for thumbnails that were not ready.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ZalvoDor.Services;

namespace ZalvoDor.Controls;

/// <summary>
/// The 3D carousel of captures: the selected picture faces the viewer, the others stand angled on either side.
/// Only the cards inside the visible width are built; a long jump skips straight to the last few cards before the
/// target so the motion keeps up with the pointer.
/// </summary>
internal sealed class CoverFlow : FrameworkElement, ICaptureCarousel
{
    /// <summary>Vertical field of view of the camera, in degrees.</summary>
    private const double FieldOfView = 30;
    /// <summary>Distance between the front card's centre and its first neighbour's.</summary>
    private const double FrontGap = 0.75;
    /// <summary>Distance between two side cards.</summary>
    private const double Spacing = 0.3;
    /// <summary>
    /// Side-card turn passed to CoverFlowMath.Placement, whose returned angle becomes the card's
    /// rotation about the vertical axis.
    /// </summary>
    private const double SideAngle = 62;
    /// <summary>
    /// Besides Placement, SideCount gets CameraDistance - SideDepth, which is the camera distance
    /// plus 0.5, as the depth at which side cards are fitted into the width.
    /// </summary>
    private const double SideDepth = -0.5;
    /// <summary>
    /// Passed to Placement only while PerspectiveZoomEnabled is set; otherwise 0 is passed.
    /// </summary>
    private const double ZoomDepth = 0.25;
    /// <summary>
    /// Horizontal drag distance per card step. Dragging 130 pixels left gives 130 / 60 = 2.17,
    /// which rounds to 2, so the selection moves two cards right of where the press began.
    /// </summary>
    private const double PixelsPerCard = 60;
    /// <summary>
    /// Length of the eased move from _glideFrom to SelectedIndex in OnRendering.
    /// </summary>
    private static readonly TimeSpan Glide = TimeSpan.FromMilliseconds(350);

    /// <summary>
    /// Two-way by default. The coerce callback clamps every value to 0..Count-1 (0 when empty)
    /// before the change callback sees it. With 5 items, setting 7 stores 4, and SelectedIndex++ on
    /// the last card coerces back to the same value, so no change is raised.
    /// </summary>
    public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
        nameof(SelectedIndex), typeof(int), typeof(CoverFlow),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((CoverFlow)d).OnSelectedIndexChanged((int)e.OldValue, (int)e.NewValue),
            (d, value) => ((CoverFlow)d).Clamp((int)value)));

    /// <summary>
    /// Read-only to callers; only the Items setter writes it, as Count - 1 and never below 0.
    /// </summary>
    private static readonly DependencyPropertyKey MaximumIndexKey = DependencyProperty.RegisterReadOnly(
        nameof(MaximumIndex), typeof(int), typeof(CoverFlow), new PropertyMetadata(0));

    public static readonly DependencyProperty MaximumIndexProperty = MaximumIndexKey.DependencyProperty;

    /// <summary>
    /// The control's only visual child; every card lives in its scene.
    /// </summary>
    private readonly Viewport3D _viewport = new() { ClipToBounds = true, IsHitTestVisible = true };
    private readonly PerspectiveCamera _camera = new() { LookDirection = new Vector3D(0, 0, -1), UpDirection = new Vector3D(0, 1, 0), FieldOfView = FieldOfView };
    private readonly Model3DGroup _scene = new();
    /// <summary>
    /// Built cards keyed by item index. It holds only indices inside the last visible range, and
    /// each card's Group is also a child of _scene, so both must be changed together.
    /// </summary>
    private readonly Dictionary<int, CoverFlowCard> _cards = [];
    /// <summary>
    /// Build starts this timer while any card still lacks a picture; RetryThumbnails stops it once
    /// none is waiting or loading is off.
    /// </summary>
    private readonly DispatcherTimer _thumbRetry = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private IReadOnlyList<CaptureItem> _items = [];
    /// <summary>
    /// Fractional index the scene is drawn at. It equals SelectedIndex when still and moves towards
    /// it during a glide.
    /// </summary>
    private double _position;
    /// <summary>
    /// Glide state: start position, start time, and whether OnRendering is subscribed.
    /// </summary>
    private double _glideFrom;
    private DateTime _glideStart;
    private bool _gliding;
    /// <summary>
    /// Bumped on every selection or item change and on each preview request; a preview whose
    /// generation no longer matches is thrown away.
    /// </summary>
    private int _previewGeneration;
    /// <summary>
    /// Pointer position at the left-button press, in control coordinates; null when no press is
    /// tracked.
    /// </summary>
    private Point? _press;
    /// <summary>
    /// Selection at press time; drag steps are added to this value, not to the current selection.
    /// </summary>
    private int _pressIndex;
    /// <summary>
    /// Set once the drag has covered at least one card, so the button-up is not taken as a click.
    /// </summary>
    private bool _dragged;
    private bool _showInfoCards;
    private double _viewHeight = 1.6;
    private double _viewCenterY = 0.3;
    private bool _perspectiveZoom;
    /// <summary>
    /// Set while the Items setter rewrites SelectedIndex, so OnSelectedIndexChanged neither glides
    /// nor raises events; the setter does that work itself.
    /// </summary>
    private bool _resetting;
    /// <summary>
    /// Together with _previewIssued, this records the last preview request, so repeated Build calls
    /// with nothing changed do not start another one.
    /// </summary>
    private CaptureItem? _previewPending;
    private int _previewIssued;

    public CoverFlow()
    {
        _viewport.Camera = _camera;
        _scene.Children.Add(new AmbientLight(Colors.White));
        _viewport.Children.Add(new ModelVisual3D { Content = _scene });
        AddVisualChild(_viewport);
        Focusable = true;
        // Dashed rectangle from FocusStyle, drawn in the SelectionAccent resource.
        FocusVisualStyle = FocusStyle;
        KeyboardNavigation.SetIsTabStop(this, true);
        _thumbRetry.Tick += (_, _) => RetryThumbnails();
        // Thumbnails skipped while hidden are asked for again once the control is shown.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) RetryThumbnails();
        };
        Loaded += (_, _) =>
        {
            // Subscribed on Loaded and removed on Unloaded, so a carousel outside the tree is not
            // repainted on theme or colour changes.
            ThemeManager.ThemeChanged += Restyle;
            CardColors.Changed += Restyle;
        };
        Unloaded += (_, _) =>
        {
            ThemeManager.ThemeChanged -= Restyle;
            CardColors.Changed -= Restyle;
            // An unloaded control gets no work: the retry timer and any glide stop, and the scene
            // snaps to the selection.
            _thumbRetry.Stop();
            StopGlide();
            _position = SelectedIndex;
        };
    }

    public IReadOnlyList<CaptureItem> Items
    {
        get => _items;
        set
        {
            // Remember the selected capture's id, so the selection can follow it to its new index.
            var keep = SelectedItem?.Id;
            _items = value ?? [];
            SetValue(MaximumIndexKey, Math.Max(0, _items.Count - 1));
            // Drop cards whose index is past the end or now holds an item that does not compare
            // equal to the old one; matching cards are reused with their pictures.
            foreach (var index in _cards.Keys.Where(i => i >= _items.Count || _cards[i].Item != _items[i]).ToList())
            {
                _scene.Children.Remove(_cards[index].Group);
                _cards.Remove(index);
            }
            // _resetting hides this change from OnSelectedIndexChanged: there is no glide and no
            // automation selection event, because the whole list was swapped.
            _resetting = true;
            try
            {
                // KeptIndex is given the new ids, the old selected id and the old index; the
                // coerce callback then clamps its result.
                SetCurrentValue(SelectedIndexProperty, CoverFlowMath.KeptIndex(_items.Select(i => i.Id).ToList(), keep, SelectedIndex));
                // Forces the clamp against the new Count, so an index left over from a longer list
                // cannot stay past the end.
                CoerceValue(SelectedIndexProperty);
            }
            finally { _resetting = false; }
            // Jump straight to the new selection; the old glide and any pending preview belong to
            // the old list.
            StopGlide();
            _previewGeneration++;
            _position = SelectedIndex;
            Build();
            ToolTip = SelectedItem is null ? null : NameOf(SelectedIndex);
            // Automation children are rebuilt from the new list.
            RefreshAutomation();
            SelectionChanged?.Invoke();
        }
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    public int MaximumIndex => (int)GetValue(MaximumIndexProperty);

    /// <summary>
    /// Null when the list is empty; otherwise coercion keeps SelectedIndex inside the list.
    /// </summary>
    public CaptureItem? SelectedItem => SelectedIndex >= 0 && SelectedIndex < _items.Count ? _items[SelectedIndex] : null;

    /// <summary>Thumbnail for a card being built; null draws a placeholder and the card asks again later.</summary>
    public Func<CaptureItem, BitmapSource?>? ThumbnailSource { get; set; }

    /// <summary>A larger picture for the front card, loaded off the UI thread once the carousel settles.</summary>
    public Func<CaptureItem, BitmapSource?>? SelectedPreviewSource { get; set; }

    /// <summary>No thumbnail requests while the carousel is not visible.</summary>
    public bool DeferHiddenLoading { get; set; }

    /// <summary>
    /// Text for captions and accessible names; by default the capture's Window value.
    /// </summary>
    public Func<CaptureItem, string> Describe { get; set; } = item => item.Window;

    /// <summary>Marks the album's main carousel, the one that stands for the capture on screen.</summary>
    public bool MainView { get; set; }

    /// <summary>Height of the visible scene at the front card, in card heights.</summary>
    public double ViewHeight
    {
        get => _viewHeight;
        set { _viewHeight = value; Build(); }
    }

    /// <summary>Scene height at the middle of the view; cards stand on 0 and reach up to 1.</summary>
    public double ViewCenterY
    {
        get => _viewCenterY;
        set { _viewCenterY = value; Build(); }
    }

    /// <summary>Brings the front card forward, towards the viewer.</summary>
    public bool PerspectiveZoomEnabled
    {
        get => _perspectiveZoom;
        set { _perspectiveZoom = value; Build(); }
    }

    /// <summary>Shows every card on card stock with a caption instead of the bare picture.</summary>
    public bool ShowInfoCards
    {
        get => _showInfoCards;
        set
        {
            // An unchanged value skips the repaint of every card.
            if (_showInfoCards == value) return;
            _showInfoCards = value;
            Restyle();
        }
    }

    /// <summary>
    /// ItemActivated is raised by Activate (Enter, a click on the front card, or the Invoke
    /// pattern). ItemMenuRequested is raised by right-click, Apps or Shift+F10, and DeleteRequested
    /// by Delete.
    /// </summary>
    public event Action<CaptureItem>? ItemActivated;
    public event Action<CaptureItem, FrameworkElement>? ItemMenuRequested;
    public event Action<CaptureItem>? DeleteRequested;
    public event Action? SelectionChanged;

    public void Select(long id)
    {
        var index = IndexOf(id);
        // An unknown id is ignored and the selection stays as it is.
        if (index >= 0) SelectedIndex = index;
    }

    public void Activate(CaptureItem item)
    {
        // Matches by reference or by Id, so a copy carrying the same Id still activates; an item
        // not in the list does nothing.
        var index = _items.ToList().FindIndex(i => ReferenceEquals(i, item) || i.Id == item.Id);
        if (index < 0) return;
        SelectedIndex = index;
        ItemActivated?.Invoke(_items[index]);
    }

    /// <summary>The accessible name and tooltip of one card: it speaks the card's position.</summary>
    internal string NameOf(int index) => CoverFlowMath.ItemName(Describe(_items[index]), index, _items.Count);

    /// <summary>True for cards the carousel does not draw at its target selection.</summary>
    internal bool IsOffscreen(int index) => !IsVisible || Math.Abs(index - SelectedIndex) > SideCount();

    /// <summary>
    /// Linear scan returning the first match, or -1 when the id is absent.
    /// </summary>
    internal int IndexOf(long id)
    {
        for (var i = 0; i < _items.Count; i++)
            if (_items[i].Id == id) return i;
        return -1;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => index == 0 ? _viewport : throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>
    /// Takes all the space offered, and reports 0 in any unbounded direction.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _viewport.Measure(availableSize);
        return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _viewport.Arrange(new Rect(finalSize));
        // A new size changes Aspect and SideCount, so the scene is rebuilt on every arrange.
        Build();
        return finalSize;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new CoverFlowAutomationPeer(this);

    private int Clamp(int index) => Math.Clamp(index, 0, Math.Max(0, _items.Count - 1));

    /// <summary>
    /// Falls back to 2 before the first layout, so there is no division by a zero height.
    /// </summary>
    private double Aspect => ActualWidth > 0 && ActualHeight > 0 ? ActualWidth / ActualHeight : 2;

    /// <summary>
    /// Distance at which the 30-degree vertical view spans _viewHeight. With the default 1.6, that
    /// is 0.8 / tan(15°) ≈ 0.8 / 0.268 ≈ 2.99.
    /// </summary>
    private double CameraDistance => _viewHeight / 2 / Math.Tan(FieldOfView / 2 * Math.PI / 180);

    /// <summary>How many cards each side of the front one fit in the width.</summary>
    private int SideCount() =>
        CoverFlowMath.SideCount(CameraDistance - SideDepth, FieldOfView, Aspect, FrontGap, Spacing);

    private void OnSelectedIndexChanged(int oldIndex, int newIndex)
    {
        if (_resetting) return;
        _previewGeneration++;
        // Before load there is no glide; the scene jumps to the new index and only the selection
        // event is raised.
        if (!IsLoaded)
        {
            _position = newIndex;
            Build();
            ToolTip = SelectedItem is null ? null : NameOf(SelectedIndex);
            SelectionChanged?.Invoke();
            return;
        }
        // Reach is the cards visible on one side plus two. With SideCount 4, reach is 6, so moving
        // from 2 to 20 starts at 20 - 6 = 14 and glides the last 6 cards; a move of 6 or less
        // glides from the current position.
        var reach = SideCount() + 2;
        // A long jump lands a few cards short of the target and glides the rest.
        _glideFrom = Math.Abs(newIndex - _position) > reach ? newIndex - Math.Sign(newIndex - _position) * reach : _position;
        _position = _glideFrom;
        // Every change restarts the 350 ms clock from where the scene is now, so quick repeated
        // steps keep gliding without a jump back.
        _glideStart = DateTime.UtcNow;
        // Rendering is subscribed once per glide, and StopGlide removes it.
        if (!_gliding)
        {
            _gliding = true;
            CompositionTarget.Rendering += OnRendering;
        }
        Build();
        ToolTip = SelectedItem is null ? null : NameOf(SelectedIndex);
        // Automation events are raised only when a peer already exists for the control.
        if (UIElementAutomationPeer.FromElement(this) is CoverFlowAutomationPeer peer)
            peer.RaiseSelection(oldIndex, newIndex);
        SelectionChanged?.Invoke();
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // t runs from 0 to 1 over Glide. The cubic ease-out starts fast and slows down: at t =
        // 0.5, eased = 1 - 0.125 = 0.875.
        var t = Math.Min(1, (DateTime.UtcNow - _glideStart).TotalMilliseconds / Glide.TotalMilliseconds);
        var eased = 1 - Math.Pow(1 - t, 3);
        _position = _glideFrom + (SelectedIndex - _glideFrom) * eased;
        // StopGlide runs before the last Build, so that Build is no longer gliding and asks for
        // the front preview.
        if (t >= 1)
        {
            _position = SelectedIndex;
            StopGlide();
            Build();
            return;
        }
        Build();
    }

    private void StopGlide()
    {
        // Does nothing when no glide runs, so callers need not check.
        if (!_gliding) return;
        _gliding = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    private void ClearCards()
    {
        foreach (var card in _cards.Values) _scene.Children.Remove(card.Group);
        _cards.Clear();
    }

    /// <summary>Frames the camera, builds the cards in view, drops the others and places each.</summary>
    private void Build()
    {
        var distance = CameraDistance;
        // Camera on the centre line at height _viewCenterY, looking down -z towards the cards at
        // the origin.
        _camera.Position = new Point3D(0, _viewCenterY, distance);
        // WPF's PerspectiveCamera.FieldOfView is horizontal, so the vertical 30 degrees is
        // converted with Aspect.
        _camera.FieldOfView = CoverFlowMath.HorizontalFieldOfView(FieldOfView, Aspect);
        if (_items.Count == 0)
        {
            ClearCards();
            return;
        }
        // VisibleRange gives inclusive first and last indices around the fractional _position.
        var (first, last) = CoverFlowMath.VisibleRange(_position, SideCount(), _items.Count);
        foreach (var index in _cards.Keys.Where(i => i < first || i > last).ToList())
        {
            _scene.Children.Remove(_cards[index].Group);
            _cards.Remove(index);
        }
        var added = false;
        for (var index = first; index <= last; index++)
        {
            // Cards already built keep their picture and surface; only their placement changes
            // below.
            if (_cards.ContainsKey(index)) continue;
            var card = new CoverFlowCard(_items[index]);
            // With DeferHiddenLoading set and the control hidden, the card starts without a
            // picture. It is painted as a placeholder and stays Waiting for RetryThumbnails.
            if (!DeferHiddenLoading || IsVisible) card.Picture = ThumbnailSource?.Invoke(card.Item);
            Paint(card);
            _cards[index] = card;
            added = true;
        }
        // Every card is placed by its fractional offset from _position: during a glide at 3.4,
        // card 5 sits at offset 1.6.
        foreach (var (index, card) in _cards) Place(card, index - _position);
        // The draw order is rebuilt only when cards were added: farthest from SelectedIndex first,
        // so the front card is added last.
        if (added)
        {
            // Transparent edges blend right only when the far cards are drawn first.
            foreach (var card in _cards.Values) _scene.Children.Remove(card.Group);
            foreach (var card in _cards.OrderByDescending(c => Math.Abs(c.Key - SelectedIndex)).Select(c => c.Value))
                _scene.Children.Add(card.Group);
        }
        // Any waiting card keeps the 150 ms retry timer going.
        if (_cards.Values.Any(c => c.Waiting) && ThumbnailSource is not null) _thumbRetry.Start();
        // The front preview is only requested once the glide has ended.
        if (!_gliding) LoadPreview();
    }

    private void Place(CoverFlowCard card, double offset)
    {
        // Rotation comes before the move in the card's transform group, so each card turns about
        // its own centre line and is then carried to x and z; OffsetY stays 0, so every card
        // stands on height 0.
        var (x, z, angle) = CoverFlowMath.Placement(offset, FrontGap, Spacing, SideAngle, SideDepth, _perspectiveZoom ? ZoomDepth : 0);
        card.Move.OffsetX = x;
        card.Move.OffsetY = 0;
        card.Move.OffsetZ = z;
        card.Turn.Angle = angle;
    }

    /// <summary>Gives the card its geometry and surface: the picture, the card stock or a placeholder.</summary>
    private void Paint(CoverFlowCard card)
    {
        var item = card.Item;
        // Width over height comes from the capture's stored size, or 1.5 when that is unknown. A
        // thumbnail's own pixel size takes over, but after a preview arrives the stored size is
        // used.
        double ratio = item.Width > 0 && item.Height > 0 ? (double)item.Width / item.Height : 1.5;
        if (card.Picture is { PixelWidth: > 0, PixelHeight: > 0 } picture && !card.HasPreview)
            ratio = (double)picture.PixelWidth / picture.PixelHeight;
        Brush surface;
        // Card stock replaces both the surface and the ratio with those of the drawn card.
        if (_showInfoCards)
        {
            var stock = InfoCard(card, ratio);
            surface = stock.Brush;
            ratio = stock.Ratio;
        }
        else if (card.Picture is { } bitmap)
        {
            surface = new ImageBrush(bitmap) { Stretch = Stretch.Fill };
        }
        else
        {
            // The resource brush is cloned before its Opacity is set, so the shared resource
            // itself is left as it is.
            surface = (TryFindResource("CardBorderBrush") as Brush)?.Clone() ?? new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50));
            surface.Opacity = 0.6;
        }
        // Frozen when possible, so the brush can no longer change once it is handed to the
        // material.
        if (surface.CanFreeze) surface.Freeze();
        card.Surface = surface;
        var (width, height) = CoverFlowMath.CardSize(ratio);
        card.Face.Geometry = Quad(width, height);
        var material = new DiffuseMaterial(surface);
        card.Face.Material = material;
        // The same material on the back, so the face is drawn when seen from behind as well.
        card.Face.BackMaterial = material;
    }

    /// <summary>
    /// Fits the picture into a 220-wide card with a caption strip. With ratio 1.5: image 200 ×
    /// 133.3, card height 10 + 133.3 + 40 = 183.3, returned ratio 1.2. With ratio 0.5 the height
    /// clamps to 300, the image is 150 wide, and the ratio is 220 / 350 ≈ 0.63.
    /// </summary>
    private (Brush Brush, double Ratio) InfoCard(CoverFlowCard card, double ratio)
    {
        const double width = 220, pad = 10, caption = 40;
        double imageWidth = width - 2 * pad;
        double imageHeight = Math.Clamp(imageWidth / ratio, 20, 300);
        imageWidth = Math.Clamp(imageHeight * ratio, 2, width - 2 * pad);
        double height = pad + imageHeight + caption;
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            var stock = TryFindResource("CaptureCardBrush") as Brush ?? new SolidColorBrush(CardColors.Card);
            var text = TryFindResource("CaptureCardTextBrush") as Brush ?? Brushes.White;
            context.DrawRoundedRectangle(stock, null, new Rect(0, 0, width, height), 6, 6);
            var picture = new Rect((width - imageWidth) / 2, pad, imageWidth, imageHeight);
            // Without a picture, a plain rectangle fills the picture box.
            if (card.Picture is { } bitmap) context.DrawImage(bitmap, picture);
            else context.DrawRectangle(TryFindResource("CardBorderBrush") as Brush ?? Brushes.Gray, null, picture);
            // The caption is trimmed with an ellipsis to the strip under the picture, using the
            // element's DPI scale.
            var label = new FormattedText(Describe(card.Item), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, text, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = width - 2 * pad,
                MaxTextHeight = caption - 8,
                Trimming = TextTrimming.CharacterEllipsis
            };
            context.DrawText(label, new Point(pad, pad + imageHeight + 6));
        }
        // Fill stretches the drawing onto the quad, whose shape CardSize makes from the returned
        // ratio.
        return (new DrawingBrush(drawing) { Stretch = Stretch.Fill }, width / height);
    }

    /// <summary>
    /// A standing rectangle centred on x = 0 with its base on y = 0, so turning about the Y axis
    /// pivots at the card's middle. The texture v is flipped so the image top is at the quad top,
    /// and both triangles wind counter-clockwise seen from +z. The mesh is frozen since it never
    /// changes.
    /// </summary>
    private static MeshGeometry3D Quad(double width, double height)
    {
        var half = width / 2;
        var mesh = new MeshGeometry3D
        {
            Positions = new Point3DCollection { new(-half, 0, 0), new(half, 0, 0), new(half, height, 0), new(-half, height, 0) },
            TextureCoordinates = new PointCollection { new(0, 1), new(1, 1), new(1, 0), new(0, 0) },
            TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
        };
        mesh.Freeze();
        return mesh;
    }

    private void RetryThumbnails()
    {
        // Nothing can load without a source, or while hidden with loading deferred, so the timer
        // stops.
        if (ThumbnailSource is null || (DeferHiddenLoading && !IsVisible))
        {
            _thumbRetry.Stop();
            return;
        }
        var waiting = false;
        // Asks again for every card still without a picture and repaints each one that gets it;
        // the timer stops once none is left waiting.
        foreach (var card in _cards.Values.Where(c => c.Waiting))
        {
            card.Picture = ThumbnailSource(card.Item);
            if (card.Picture is null) waiting = true;
            else Paint(card);
        }
        if (!waiting) _thumbRetry.Stop();
    }

    private void Restyle()
    {
        // Rebuilds each built card's surface from current theme resources, card colours and
        // ShowInfoCards.
        foreach (var card in _cards.Values) Paint(card);
    }

    private void LoadPreview()
    {
        // Nothing is requested without a source or a built front card, when the front card already
        // shows its preview, or when the same item was already requested and no change has
        // happened since.
        if (SelectedPreviewSource is not { } source || SelectedItem is not { } item
            || !_cards.TryGetValue(SelectedIndex, out var front) || front.HasPreview
            || (ReferenceEquals(_previewPending, item) && _previewGeneration == _previewIssued)) return;
        _previewPending = item;
        // The request takes a fresh generation and records it as issued; any later selection or
        // item change bumps _previewGeneration past it.
        var generation = _previewIssued = ++_previewGeneration;
        // source runs on the thread pool. The continuation is scheduled on the captured
        // synchronization context, so it updates the card on the UI thread.
        _ = Task.Run(() => source(item)).ContinueWith(t =>
        {
            // Faulted or cancelled tasks, null results and stale generations are dropped.
            if (t.Status != TaskStatus.RanToCompletion || t.Result is not { } preview || generation != _previewGeneration) return;
            // The front card must still show the same item, since it may have been dropped or
            // rebuilt meanwhile.
            if (!_cards.TryGetValue(SelectedIndex, out var card) || card.Item != item) return;
            card.Picture = preview;
            card.HasPreview = true;
            Paint(card);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void RefreshAutomation()
    {
        // Makes automation clients fetch a fresh child list.
        if (UIElementAutomationPeer.FromElement(this) is { } peer) peer.ResetChildrenCache();
    }

    private int? CardAt(Point point)
    {
        // Hit-tests the viewport and maps the hit mesh model back to its card index; empty space
        // or a non-mesh hit gives null.
        var hit = VisualTreeHelper.HitTest(_viewport, point) as RayMeshGeometry3DHitTestResult;
        foreach (var (index, card) in _cards)
            if (hit is not null && ReferenceEquals(hit.ModelHit, card.Face)) return index;
        return null;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // Any button focuses the control. Only the left button starts tracking a drag or click,
        // with mouse capture so moves outside the control still count.
        Focus();
        if (e.ChangedButton != MouseButton.Left) return;
        _press = e.GetPosition(this);
        _pressIndex = SelectedIndex;
        _dragged = false;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A button-up that went elsewhere must not leave the carousel stuck to the pointer.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _press = null;
            if (IsMouseCaptured) ReleaseMouseCapture();
            return;
        }
        // Moves without a tracked press do nothing.
        if (_press is not { } press) return;
        // Dragging left gives a positive card count, which moves the selection to the right.
        var cards = (int)Math.Round((press.X - e.GetPosition(this).X) / PixelsPerCard);
        // _dragged latches: once set, returning to the start sets the selection back to
        // _pressIndex rather than counting as a click.
        if (cards != 0) _dragged = true;
        if (_dragged) SelectedIndex = _pressIndex + cards;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // Right-click first brings the card under the pointer to the front, then asks for the
        // selected item's menu; over empty space the current selection's menu is used.
        if (e.ChangedButton == MouseButton.Right)
        {
            if (CardAt(e.GetPosition(this)) is { } menuIndex) SelectedIndex = menuIndex;
            if (SelectedItem is { } menuItem)
            {
                ItemMenuRequested?.Invoke(menuItem, this);
                e.Handled = true;
            }
            return;
        }
        // Only a left release that ends a tracked press counts.
        if (e.ChangedButton != MouseButton.Left || _press is null) return;
        _press = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // A drag, or a release over empty space, ends without a click action.
        if (_dragged || CardAt(e.GetPosition(this)) is not { } index) return;
        // Clicking the front card opens it; clicking any other card brings it to the front.
        if (index == SelectedIndex) Activate(_items[index]);
        else SelectedIndex = index;
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // One step per wheel event, whatever the delta size; a positive delta (wheel away from the
        // user) moves left.
        SelectedIndex -= Math.Sign(e.Delta);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // PageUp and PageDown move by as many cards as one side shows, and always by at least one.
        var step = Math.Max(1, SideCount());
        switch (e.Key)
        {
            case Key.Left: SelectedIndex--; break;
            case Key.Right: SelectedIndex++; break;
            case Key.PageUp: SelectedIndex -= step; break;
            case Key.PageDown: SelectedIndex += step; break;
            case Key.Home: SelectedIndex = 0; break;
            case Key.End: SelectedIndex = MaximumIndex; break;
            case Key.Enter when SelectedItem is { } item: Activate(item); break;
            case Key.Delete when SelectedItem is { } item: DeleteRequested?.Invoke(item); break;
            case Key.Apps when SelectedItem is { } item: ItemMenuRequested?.Invoke(item, this); break;
            // Shift+F10 arrives as Key.System, with the real key in SystemKey.
            case Key.System when e.SystemKey == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && SelectedItem is { } item:
                ItemMenuRequested?.Invoke(item, this);
                break;
            // Other keys return without marking the event handled.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Parsed once from XAML and shared by every carousel; DynamicResource makes the stroke follow
    /// the current SelectionAccent.
    /// </summary>
    private static readonly Style FocusStyle = (Style)System.Windows.Markup.XamlReader.Parse(
        """
        <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Control">
            <Setter Property="Template">
                <Setter.Value>
                    <ControlTemplate>
                        <Rectangle Margin="2" StrokeThickness="2" StrokeDashArray="2 2" Stroke="{DynamicResource SelectionAccent}" SnapsToDevicePixels="True"/>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
        """);
}
