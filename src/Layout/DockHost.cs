using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TorriTor.Layout;

/// <summary>
/// A panel that docks to any single window edge. Every window in this suite needs the same thing: a context pane (the
/// side bar, the getting-started wizard) that may sit on Left, Right, Top or Bottom and collapses into a slim rail.
/// So the geometry lives here, in one place, instead of being written again for each window.
/// <para>
/// The host owns no content. The pane and the main body are slotted in, so a window keeps its own templates and
/// bindings. On Left and Right the pane and the body sit side by side and the splitter resizes a width; on Top and
/// Bottom they stack and the splitter resizes a height. The rail carries the collapse control and any window-specific
/// extras such as Lock, which live down one end on a horizontal layout and across the other on a vertical one.
/// </para>
/// <para>
/// Placement, collapse and visibility are three independent things, because a window usually wants to keep the panel
/// open while it moves and to remember where it was when it comes back.
/// </para>
/// </summary>
public class DockHost : Grid
{
    /// <summary>
    /// Each change relays out before SideChanged fires, so handlers see the new layout.
    /// </summary>
    public static readonly DependencyProperty SideProperty = DependencyProperty.Register(
        nameof(Side), typeof(DockSide), typeof(DockHost), new PropertyMetadata(DockSide.Left, (d, _) => ((DockHost)d).OnSideChanged()));

    public static readonly DependencyProperty IsMinimizedProperty = DependencyProperty.Register(
        nameof(IsMinimized), typeof(bool), typeof(DockHost), new PropertyMetadata(false, (d, _) => ((DockHost)d).Relayout()));

    public static readonly DependencyProperty ShowPaneProperty = DependencyProperty.Register(
        nameof(ShowPane), typeof(bool), typeof(DockHost), new PropertyMetadata(true, (d, _) => ((DockHost)d).Relayout()));

    public DockSide Side
    {
        get => (DockSide)GetValue(SideProperty);
        set => SetValue(SideProperty, value);
    }

    public bool IsMinimized
    {
        get => (bool)GetValue(IsMinimizedProperty);
        set => SetValue(IsMinimizedProperty, value);
    }

    /// <summary>
    /// Whether the pane shows at all. On Hide the pane leaves the layout entirely and only the main body remains,
    /// and the toggle is not shown either, since it is pane furniture.
    /// The window's own buttons are what open the pane again, so hiding is a state the user can always leave.
    /// </summary>
    public bool ShowPane
    {
        get => (bool)GetValue(ShowPaneProperty);
        set => SetValue(ShowPaneProperty, value);
    }

    private UIElement? _pane;
    /// <summary>
    /// Each setter relays out on every assignment, even of the same element.
    /// </summary>
    public UIElement? Pane { get => _pane; set { _pane = value; Relayout(); } }

    private UIElement? _body;
    public UIElement? Body { get => _body; set { _body = value; Relayout(); } }

    private UIElement? _rail;
    public UIElement? Rail { get => _rail; set { _rail = value; Relayout(); } }

    public bool IsHorizontal => Side is DockSide.Top or DockSide.Bottom;

    /// <summary>
    /// The sides this host may dock to. A window whose work depends on one of its edges removes it here, which
    /// removes it from the placement cycle, the drag-handle menu and Alt+Shift+Arrow in one place.
    /// </summary>
    public IReadOnlyCollection<DockSide>? AllowedSides { get; set; }

    /// <summary>
    /// Null allows every side; an empty collection allows none, so every dock request is refused.
    /// </summary>
    private bool Allows(DockSide side) => AllowedSides is null || AllowedSides.Contains(side);

    /// <summary>
    /// Plain properties: a new value takes effect at the next relayout or open, not at once.
    /// </summary>
    public double PaneWidth { get; set; } = 220;
    public double PaneHeight { get; set; } = 190;
    public double MinPaneSize { get; set; } = 110;
    public double RailSize { get; set; } = 24;
    public double SplitterSize { get; set; } = 6;

    /// <summary>The name the screen reader gives the resize splitter.</summary>
    public string ResizeText { get; set; } = "Resize the panel";

    /// <summary>Fires after the pane is resized, docked, collapsed or restored.</summary>
    public event Action? LayoutChanged;

    /// <summary>Fires after the pane has moved to another side, so the window can fit itself to the new proportions.</summary>
    public event Action? SideChanged;

    private string _restoreText = "Show the panel";
    /// <summary>The words the toggle has while the panel is collapsed, and the tooltip and automation name that go with it. Settable, because a window that is not a panel says Filters or Contents instead.</summary>
    public string RestoreText
    {
        get => _restoreText;
        set { _restoreText = value; UpdateToggle(); }
    }

    private string _collapseText = "Minimize the panel";
    public string CollapseText { get => _collapseText; set { _collapseText = value; UpdateToggle(); } }

    private readonly Grid _inner = new();
    private readonly GridSplitter _splitter;
    private readonly Button _toggle;
    private readonly Grid _railGrid = new() { Background = Brushes.Transparent };
    private bool _railAcross;

    public DockHost()
    {
        // PreviousAndNext resizes the tracks on both sides of the splitter's own track, which are
        // the pane's and the inner grid's. ZIndex 2 keeps it above the inner grid at 1.
        _splitter = new GridSplitter { Background = Brushes.Transparent, Focusable = true, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        SetZIndex(_splitter, 2);
        _splitter.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"GridSplitter\">" +
            "<Border Background=\"Transparent\">" +
            "<Rectangle x:Name=\"line\" Width=\"1\" HorizontalAlignment=\"Right\" Fill=\"{DynamicResource PaneBorderBrush}\" Opacity=\"0\"/>" +
            "</Border>" +
            "<ControlTemplate.Triggers>" +
            // A splitter between stacked rows is resized up and down, not side to side.
            "<Trigger Property=\"ResizeDirection\" Value=\"Rows\">" +
            "<Setter TargetName=\"line\" Property=\"Width\" Value=\"Auto\"/>" +
            "<Setter TargetName=\"line\" Property=\"Height\" Value=\"1\"/>" +
            "<Setter TargetName=\"line\" Property=\"HorizontalAlignment\" Value=\"Stretch\"/>" +
            "<Setter TargetName=\"line\" Property=\"VerticalAlignment\" Value=\"Bottom\"/>" +
            "</Trigger>" +
            "<Trigger Property=\"Tag\" Value=\"Right\"><Setter TargetName=\"line\" Property=\"HorizontalAlignment\" Value=\"Left\"/></Trigger>" +
            "<Trigger Property=\"Tag\" Value=\"Bottom\"><Setter TargetName=\"line\" Property=\"VerticalAlignment\" Value=\"Top\"/></Trigger>" +
            "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"line\" Property=\"Opacity\" Value=\"1\"/></Trigger>" +
            "<Trigger Property=\"IsDragging\" Value=\"True\">" +
            "<Setter TargetName=\"line\" Property=\"Opacity\" Value=\"1\"/>" +
            "<Setter TargetName=\"line\" Property=\"Fill\" Value=\"{DynamicResource SelectionAccent}\"/>" +
            "</Trigger>" +
            "</ControlTemplate.Triggers>" +
            "</ControlTemplate>");
        // The pane's width or height is a single number the whole window reads, so dragging the splitter sets it and
        // the new size holds while the panel stays where it is, at any edge.
        _splitter.DragCompleted += (_, _) => { RememberSize(); LayoutChanged?.Invoke(); };
        // Arrow dragging is the keyboard route to the same resize, for the screen reader and for keyboard users alike.
        _splitter.KeyUp += (_, e) =>
        {
            // Only arrow keys move a focused splitter, so only they record a size.
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
            {
                RememberSize();
                LayoutChanged?.Invoke();
            }
        };

        _toggle = new Button { FontSize = 16 };
        _toggle.SetResourceReference(StyleProperty, "RailButton");
        _toggle.Click += (_, _) => Toggle();
    }

    /// <summary>
    /// Alt+Shift+Arrow docks the pane to an edge by keyboard. It only applies while the panel is shown: with the panel
    /// hidden the shortcut falls through, so a window can use the same arrows for something of its own there.
    /// </summary>
    public bool HandleKey(KeyEventArgs e)
    {
        // The modifiers must be exactly Alt and Shift; with Ctrl added as well the key falls
        // through.
        if (!ShowPane || Keyboard.Modifiers != (ModifierKeys.Alt | ModifierKeys.Shift))
        {
            return false;
        }

        // While Alt is held, WPF reports the key as Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        DockSide? side = key switch
        {
            Key.Left => DockSide.Left,
            Key.Up => DockSide.Top,
            Key.Right => DockSide.Right,
            Key.Down => DockSide.Bottom,
            _ => null,
        };
        // Any other key, or an arrow whose side is not allowed, is left unhandled.
        if (side is not { } target || !Allows(target))
        {
            return false;
        }

        // The same edge toggles the pane, like the shortcut does for a panel that has an open and
        // a closed state.
        if (target == Side)
        {
            Toggle();
        }
        else
        {
            DockTo(target);
        }
        e.Handled = true;
        return true;
    }

    /// <summary>Moves the panel to another edge. The two sizes are kept apart, so helpers tuned for wide and tall
    /// both survive a move up and back down.</summary>
    public void DockTo(DockSide side)
    {
        if (!Allows(side))
        {
            return;
        }

        // Docking to the edge the panel is already sliding open at changes nothing.
        if (side == Side && _sliding && !_slidingClosed)
        {
            return;
        }

        // Read before StopSlide, which clears _sliding. After that, ClosedOrClosing reads
        // IsMinimized, which is still false in the middle of a closing slide, and the panel would
        // not grow back.
        bool restore = ClosedOrClosing;
        StopSlide();
        // Cleared before the side changes; each of these property changes runs its own relayout.
        IsMinimized = false;
        Side = side;
        LayoutChanged?.Invoke();
        // A panel that was closed grows from nothing; an open one keeps its size at the new edge.
        if (restore)
        {
            // SlideOpen runs after the relayout, so it has the new edge's track to grow.
            SlideOpen();
        }
    }

    /// <summary>
    /// Whether the panel reads as closed: yes once Minimize has been asked for, including while it is still sliding
    /// shut, and not while it is sliding back. The toggle keys on this rather than on IsMinimized, which only becomes
    /// true at the end of the slide, so a second press mid-animation reverses it instead of starting it again.
    /// </summary>
    public bool ClosedOrClosing => _sliding ? _slidingClosed : IsMinimized;

    public void Toggle()
    {
        if (ClosedOrClosing) Restore();
        else Minimize();
    }

    public void Minimize()
    {
        // Asking again while closed or closing does nothing; Restore does the same while open or
        // opening.
        if (ClosedOrClosing) return;

        // Captured before StopSlide. Once the slide is stopped, CurrentExtent reads the track's
        // measured size, which can lag the animated value until the next layout pass.
        double from = CurrentExtent();
        // Sliding here can only mean sliding open, since closed or closing returned above. Its
        // extent is a partial size and would overwrite the remembered one.
        if (!_sliding) RememberSize();  // The size it is collapsing from right now is the one to keep.
        StopSlide();
        _slidingClosed = true;
        Slide(from, 0, () =>
        {
            // Only now does the relayout drop the pane's track. FinishSlide has just restored the
            // MinPaneSize floor, but this runs in the same call, so the track is gone before it
            // can render at that floor.
            IsMinimized = true;
            LayoutChanged?.Invoke();
        });
    }

    public void Restore()
    {
        if (!ClosedOrClosing) return;

        // Coming back while the panel is still going down picks it up where it is and rises from there, rather than
        // snapping open and then rising.
        if (_sliding && _slidingClosed)
        {
            double from = CurrentExtent();
            StopSlide();
            _slidingClosed = false;
            // Nothing to do on landing: IsMinimized never became true, so the current layout's
            // track is still there to grow.
            Slide(from, OpenSize(), () => { });
            _pane?.Focus();
            return;
        }

        StopSlide();
        // Relayout builds the track at the full open size, and SlideOpen sets it to 0 before it
        // renders.
        IsMinimized = false;
        LayoutChanged?.Invoke();
        SlideOpen();
        _pane?.Focus();
    }

    /// <summary>The size the pane is being drawn at: the animated value while one is running, otherwise what
    /// the track actually measured.</summary>
    private double CurrentExtent()
    {
        // While animating, GetValue returns the animated value rather than the track's measured
        // size.
        if (_sliding) return (double)GetValue(ExtentProperty);
        if (_paneTrack is ColumnDefinition column) return column.ActualWidth;
        if (_paneTrack is RowDefinition row) return row.ActualHeight;
        return 0;
    }

    private const int SlideMs = 180;

    private DefinitionBase? _paneTrack;
    private bool _sliding;
    private bool _slidingClosed;
    private int _slideGeneration;

    /// <summary>The animated size of the pane, and nothing else: the track the pane sits in is set to exactly this
    /// number, so what is measured and what is drawn can never disagree.</summary>
    private static readonly DependencyProperty ExtentProperty = DependencyProperty.Register(
        "Extent", typeof(double), typeof(DockHost), new PropertyMetadata(0.0, (d, e) => ((DockHost)d).ApplyExtent((double)e.NewValue)));

    /// <summary>
    /// The size the pane opens at: the remembered width or height for its edge, never below the minimum.
    /// </summary>
    private double OpenSize() => Math.Max(MinPaneSize, IsHorizontal ? PaneHeight : PaneWidth);

    private void ApplyExtent(double extent)
    {
        if (!_sliding) return;  // The track keeps its own size between slides, so the user's dragging is not reset.

        // GridLength rejects a negative value, so the extent is clamped at 0.
        GridLength extentLength = new(Math.Max(0, extent));
        if (_paneTrack is ColumnDefinition column) column.Width = extentLength;
        else if (_paneTrack is RowDefinition row) row.Height = extentLength;
    }

    /// <summary>Slides the panel out from nothing.</summary>
    private void SlideOpen()
    {
        _slidingClosed = false;
        Slide(0, OpenSize(), () => { });
    }

    /// <summary>
    /// Slides the extent between two sizes, ease-out, and calls <paramref name="done"/> when it lands. Where there is
    /// no pane track or the host is not loaded yet, it lands at once.
    /// </summary>
    private void Slide(double from, double to, Action done)
    {
        // When it lands at once, _sliding is never set. The track keeps the size Relayout gave it,
        // and ClosedOrClosing falls back to IsMinimized.
        if (_paneTrack is null || !IsLoaded)
        {
            done();
            return;
        }

        // Set before the first ApplyExtent below, which would otherwise be ignored. The track then
        // starts at the from size in the same pass, so a restore never flashes open at full size
        // first.
        _sliding = true;
        // The track's usual floor of MinPaneSize would clamp the slide, so it is dropped to 0 here
        // and put back in FinishSlide.
        SetTrackMinimum(0);
        ApplyExtent(from);

        DoubleAnimation animation = new(from, to, new Duration(System.TimeSpan.FromMilliseconds(SlideMs))) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        // Each slide takes a new number. The completion handler compares it with the current one,
        // so an interrupted slide's Completed is ignored even if it still fires.
        int generation = ++_slideGeneration;
        animation.Completed += (_, _) =>
        {
            // A stale completion from a slide that was interrupted must not act: the new one owns the layout now.
            if (!_sliding || generation != _slideGeneration) return;

            FinishSlide(to);
            done();
        };
        // Starting a new animation on Extent replaces any that is still running.
        BeginAnimation(ExtentProperty, animation);
    }

    private void StopSlide()
    {
        if (!_sliding) return;

        // The track keeps the last extent applied, so an interrupted slide stays at the size it
        // had reached and the next one starts from there.
        FinishSlide(null);
    }

    /// <summary>Lays the final size, releases the animation's hold on it, takes the track back under the splitter's
    /// control, and restores the pane's real floor.</summary>
    private void FinishSlide(double? extent)
    {
        // Applied while _sliding is still true, because ApplyExtent ignores every value once it is
        // false.
        if (extent is { } value) ApplyExtent(value);

        // _sliding must go false before the animation is removed on the next line. Removing it
        // drops Extent back to its base value of 0, and the change callback would otherwise lay
        // that 0 on the track.
        _sliding = false;
        BeginAnimation(ExtentProperty, null);
        SetTrackMinimum(MinPaneSize);
    }

    private void SetTrackMinimum(double minimum)
    {
        if (_paneTrack is ColumnDefinition column) column.MinWidth = minimum;
        else if (_paneTrack is RowDefinition row) row.MinHeight = minimum;
    }

    private void OnSideChanged()
    {
        Relayout();
        SideChanged?.Invoke();
    }

    /// <summary>Rebuilds the layout, for a child whose own content changed while its size did not.</summary>
    public void RefreshLayout() => Relayout();

    private void RememberSize()
    {
        // Nothing is kept while minimized, without a pane, or with the pane not visible, since its
        // measured size is then stale or 0. A 0 size is skipped below too.
        if (IsMinimized || _pane is not FrameworkElement element || !element.IsVisible) return;

        // The pane's measured size is the one kept for its edge.
        if (IsHorizontal)
        {
            if (element.ActualHeight > 0) PaneHeight = element.ActualHeight;
        }
        else if (element.ActualWidth > 0) PaneWidth = element.ActualWidth;
    }

    private void Relayout()
    {
        foreach (var child in Children.Cast<UIElement>().Where(child => !ReferenceEquals(child, _inner)).ToArray())
        {
            Children.Remove(child);
        }
        RowDefinitions.Clear();
        ColumnDefinitions.Clear();

        // Anything a previous layout put inside, bar the body and the rail, is cleared and rebuilt below.
        foreach (var child in _inner.Children.Cast<UIElement>().Where(child => !ReferenceEquals(child, _body) && !ReferenceEquals(child, _railGrid)).ToArray())
        {
            _inner.Children.Remove(child);
        }
        _inner.RowDefinitions.Clear();
        _inner.ColumnDefinitions.Clear();
        // The toggle and the extras come out here and LayoutRail puts them back, so a replaced
        // Rail leaves nothing stale behind.
        _railGrid.Children.Clear();

        if (_body is null) return;

        bool horizontal = IsHorizontal;
        bool leading = Side is DockSide.Left or DockSide.Top;
        bool docked = _pane is not null && ShowPane && !IsMinimized;

        // The rail is laid out first, so its toggle and extras are in place before the tracks are built.
        LayoutRail(horizontal);

        List<(GridLength Length, UIElement Element)> columns =
        [
            (new GridLength(_rail is null && (_pane is null || !ShowPane) ? 0 : RailSize), _railGrid), // 0 column
            (new GridLength(1, GridUnitType.Star), _body)                             // 1 column
        ];
        // Reversed along with the outer tracks, so the rail always sits next to the pane, or at
        // the docked edge once the pane is gone.
        if (!leading) columns.Reverse();

        for (int i = 0; i < columns.Count; i++)
        {
            if (horizontal) _inner.RowDefinitions.Add(new RowDefinition { Height = columns[i].Length });
            else _inner.ColumnDefinitions.Add(new ColumnDefinition { Width = columns[i].Length });

            if (horizontal)
            {
                SetRow(columns[i].Element, i);
                SetColumn(columns[i].Element, 0);
            }
            else
            {
                SetColumn(columns[i].Element, i);
                SetRow(columns[i].Element, 0);
            }

            // The body and the rail grid survive the clear above, and an element can have only one
            // parent, so each is added only when it is absent.
            if (!_inner.Children.Contains(columns[i].Element)) _inner.Children.Add(columns[i].Element);
        }

        // A pane that is hidden or collapsed gets no track and no splitter: only the rail and the body remain, and the
        // rail carries the control that brings it back.
        _paneTrack = null;
        // The old track went with the cleared definitions, so _paneTrack is reset above; only a
        // docked pane sets it again below.
        if (!docked)
        {
            if (!Children.Contains(_inner)) Children.Add(_inner);
            return;
        }

        List<(GridLength Length, UIElement Element, double MinSize)> tracks =
        [
            (new GridLength(Math.Max(MinPaneSize, horizontal ? PaneHeight : PaneWidth)), _pane!, MinPaneSize),
            (new GridLength(0), _splitter, 0),
            (new GridLength(1, GridUnitType.Star), _inner, MinPaneSize)
        ];
        // Reversed for Right and Bottom, so the pane stays at the docked edge with the splitter
        // between it and the body.
        if (!leading) tracks.Reverse();

        for (int i = 0; i < tracks.Count; i++)
        {
            var (length, element, minSize) = tracks[i];
            DefinitionBase track = horizontal
                ? new RowDefinition { Height = length, MinHeight = minSize }
                : new ColumnDefinition { Width = length, MinWidth = minSize };

            if (track is RowDefinition row) RowDefinitions.Add(row);
            else ColumnDefinitions.Add((ColumnDefinition)track);

            // Slides and CurrentExtent act on this track. It belongs to this layout only and is
            // replaced by the next one.
            if (ReferenceEquals(element, _pane)) _paneTrack = track;

            if (horizontal)
            {
                SetRow(element, i);
                SetColumn(element, 0);
            }
            else
            {
                SetColumn(element, i);
                SetRow(element, 0);
            }

            if (!Children.Contains(element)) Children.Add(element);
        }

        // The splitter sits in its own zero-size track and reaches over the pane's edge by its margin. ZIndex keeps it
        // above the body.
        SetZIndex(_inner, 1);
        _splitter.ResizeDirection = horizontal ? GridResizeDirection.Rows : GridResizeDirection.Columns;
        // The template's Tag triggers move the line to the edge that meets the body on Right and
        // Bottom.
        _splitter.Tag = Side.ToString();
        _splitter.Width = horizontal ? double.NaN : SplitterSize;
        _splitter.Height = horizontal ? SplitterSize : double.NaN;
        _splitter.HorizontalAlignment = horizontal ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        _splitter.VerticalAlignment = horizontal ? VerticalAlignment.Top : VerticalAlignment.Stretch;
        // The splitter's track is 0 wide, so a negative margin on one side pulls it SplitterSize
        // into the pane. Together with the Tag triggers, this puts its one-pixel line on the edge
        // between pane and body at every side.
        _splitter.Margin = horizontal
            ? new Thickness(0, leading ? -SplitterSize : 0, 0, leading ? 0 : -SplitterSize)
            : new Thickness(leading ? -SplitterSize : 0, 0, leading ? 0 : -SplitterSize, 0);
        _splitter.Cursor = horizontal ? Cursors.SizeNS : Cursors.SizeWE;
        // ResizeText is read only here, so a change to it shows after the next relayout.
        AutomationProperties.SetName(_splitter, ResizeText);
    }

    private void UpdateToggle()
    {
        if (_toggle is null) return;

        // Keys on IsMinimized, so during a closing slide the glyph and words still show the open
        // state until the slide lands and the relayout runs.
        bool minimize = !IsMinimized;
        _toggle.Content = (Side, minimize) switch
        {
            (DockSide.Left, true) or (DockSide.Right, false) => "\uE76B",
            (DockSide.Left, false) or (DockSide.Right, true) => "\uE76C",
            (DockSide.Top, true) or (DockSide.Bottom, false) => "\uE70E",
            _ => "\uE70D",
        };

        string words = minimize ? CollapseText : RestoreText;
        _toggle.ToolTip = words;
        AutomationProperties.SetName(_toggle, words);
    }

    /// <summary>
    /// Lays the rail out along its own track: the toggle at one end and whatever the window registered at the other,
    /// so a horizontal rail carries its extras across the right and a vertical one down the bottom.
    /// </summary>
    private void LayoutRail(bool across)
    {
        _railGrid.RowDefinitions.Clear();
        _railGrid.ColumnDefinitions.Clear();
        _railGrid.Margin = across ? new Thickness(6, 2, 6, 2) : new Thickness(2, 6, 2, 6);

        // The toggle only shows while there is a pane for it to collapse or restore.
        _toggle.Visibility = _pane is not null && ShowPane ? Visibility.Visible : Visibility.Collapsed;
        UpdateToggle();

        // Automatic cells, not stars: a fixed-length StackPanel in a star cell measures only its first child and hangs
        // the rest past the end of the rail.
        if (across)
        {
            _railGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star cell in the middle pushes the extras to the far end, away from the toggle.
            _railGrid.ColumnDefinitions.Add(new ColumnDefinition());
            _railGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        else
        {
            _railGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _railGrid.RowDefinitions.Add(new RowDefinition());
            _railGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        _toggle.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _toggle.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        SetRow(_toggle, 0);
        SetColumn(_toggle, 0);
        _railGrid.Children.Add(_toggle);

        if (_rail is null) return;

        // A StackPanel is the usual extras container and is turned to the rail's axis; anything else is an
        // element the window placed itself and is trusted to size itself to the rail.
        if (_rail is StackPanel stack)
        {
            stack.Orientation = across ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical;

            // The rail's margin and the spacing its extras carry are the same gap on both layouts, so a change of
            // orientation has to move them with it or a rail built for one axis sits visibly off-centre on the other.
            if (across != _railAcross)
            {
                // Swaps each margin's horizontal and vertical sides, so 0,4,0,4 becomes 4,0,4,0.
                // _railAcross starts false, so margins are taken as set for a vertical rail and
                // swapped on the first horizontal layout.
                foreach (var child in stack.Children.OfType<FrameworkElement>())
                {
                    child.Margin = new Thickness(child.Margin.Top, child.Margin.Left, child.Margin.Bottom, child.Margin.Right);
                }
            }
        }
        // Not updated when there is no rail, since the method has already returned.
        _railAcross = across;

        if (_rail is FrameworkElement element)
        {
            element.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            element.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        }

        if (across)
        {
            SetColumn(_rail, 2);
            SetRow(_rail, 0);
        }
        else
        {
            SetRow(_rail, 2);
            SetColumn(_rail, 0);
        }

        _railGrid.Children.Add(_rail);
    }
}
