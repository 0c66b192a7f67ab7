using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ZalvoDor.Capture;
using ZalvoDor.Services;
using RECT = ZalvoDor.Native.Win32.RECT;
using Path = System.Windows.Shapes.Path;

namespace ZalvoDor.Shell;

/// <summary>
/// One fullscreen window per display, pinned to that display so windows do not have to span monitor
/// boundaries just because Windows coordinates may be negative or DPI values may differ. The
/// frozen screenshot of the same monitor is the backdrop, with the shade drawn over it.
/// </summary>
internal sealed class RegionOverlay : Window
{
    /// <summary>
    /// Frozen brushes are immutable and can be shared by every overlay instance. An alpha of 136 of
    /// 255 darkens the screenshot by about half.
    /// </summary>
    private static readonly Brush Shade = Freeze(new SolidColorBrush(Color.FromArgb(136, 0, 0, 0)));
    private static readonly Brush LabelBack = Freeze(new SolidColorBrush(Color.FromArgb(204, 0, 0, 0)));

    private readonly RegionSelector _owner;
    private readonly Path _shade;
    private readonly Rectangle _box;
    private readonly Border _label;
    private readonly TextBlock _labelText;
    private readonly TextBlock _hint;

    private static Brush Accent =>
        Application.Current.TryFindResource("SelectionAccent") as Brush ?? SystemColors.HighlightBrush;

    public RECT Monitor { get; }

    public RegionOverlay(RegionSelector owner, RECT monitor, BitmapSource slice)
    {
        _owner = owner;
        Monitor = monitor;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // Showing the overlay does not activate it.
        ShowActivated = false;
        Background = Brushes.Black;
        Cursor = Cursors.Cross;
        Title = "ZalvoDor";
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Park off-screen until SourceInitialized fixes the bounds: defaulting to Left and Top zero
        // spends a frame at the origin before the native move, and on a monitor that does not start
        // there the frozen screenshot and the real desktop briefly stop agreeing.
        Left = -32000;
        Top = -32000;
        Width = 64;
        Height = 64;

        var shot = new Image { Source = slice, Stretch = Stretch.Fill };
        // Stretch.Fill maps the monitor's physical pixels onto the window's DIP size.
        // Nearest-neighbour sampling keeps those pixels hard-edged rather than blurred when the
        // two differ.
        RenderOptions.SetBitmapScalingMode(shot, BitmapScalingMode.NearestNeighbor);

        _shade = new Path { Fill = Shade, IsHitTestVisible = false };
        _box = new Rectangle
        {
            Stroke = Accent,
            StrokeThickness = 1,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        };
        _labelText = new TextBlock
        {
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12
        };
        _label = new Border
        {
            Background = LabelBack,
            Padding = new Thickness(6, 2, 6, 2),
            Child = _labelText,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        var dim = new Canvas { IsHitTestVisible = false };
        dim.Children.Add(_shade);
        dim.Children.Add(_box);
        dim.Children.Add(_label);

        // The transparent background makes the whole grid hit-testable, so mouse events reach the
        // window everywhere. Every drawn child is marked not hit-testable.
        var layout = new Grid { Background = Brushes.Transparent };
        layout.Children.Add(shot);
        layout.Children.Add(dim);

        _hint = new TextBlock
        {
            Text = LocaleManager.Loc("Str_Capture_Keyboard"),
            Foreground = Brushes.White,
            Background = LabelBack,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12),
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 600,
            IsHitTestVisible = false,
        };
        AutomationProperties.SetLiveSetting(_hint, AutomationLiveSetting.Polite);
        layout.Children.Add(_hint);
        // A 3 DIP accent frame around the whole overlay.
        layout.Children.Add(new Border
        {
            BorderBrush = Accent,
            BorderThickness = new Thickness(3),
            IsHitTestVisible = false
        });

        Content = layout;

        // The handle exists from SourceInitialized onward, so this is the first point where the
        // native move can happen.
        SourceInitialized += (_, _) => PlaceOnMonitor();
        Loaded += (_, _) =>
        {
            // This runs again after WPF has applied its own sizing, so the native bounds win
            // before the first Redraw.
            PlaceOnMonitor();
            Redraw(_owner.CurrentSelection);
        };
        // The scale in Redraw depends on ActualWidth and ActualHeight, so every size change must
        // redraw.
        SizeChanged += (_, _) => Redraw(_owner.CurrentSelection);

        // Closing any one overlay cancels the whole selection, not just this display.
        Closed += (_, _) => _owner.Cancel();

        // Capturing keeps moves and the button-up coming to this window even after the pointer
        // leaves its display.
        MouseLeftButtonDown += (_, _) => { CaptureMouse(); _owner.Begin(); };
        MouseMove += (_, _) => _owner.Move();
        MouseLeftButtonUp += (_, _) => { ReleaseMouseCapture(); _owner.End(); };
        MouseRightButtonUp += (_, _) => _owner.Cancel();

        PreviewKeyDown += (_, e) =>
        {
            // The owner decides whether the key is consumed. This display's bounds are passed so
            // the key can act relative to it.
            e.Handled = _owner.HandleKey(e.Key, Keyboard.Modifiers, Monitor);
        };
    }

    private static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Physical pixels, deliberately. A Window's WPF Left and Top are device-independent units,
    /// so the bounds are set natively in the same coordinates the monitor was enumerated in.
    /// </summary>
    private void PlaceOnMonitor()
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle; the later Loaded call places the window.
        if (hwnd == IntPtr.Zero) return;

        // The monitor was enumerated in exactly these coordinates, so no DPI conversion sits
        // between what the screenshot covers and what the window covers.
        Native.Win32.SetWindowPos(hwnd, Native.Win32.HWND_TOPMOST,
            Monitor.Left, Monitor.Top, Monitor.Width, Monitor.Height,
            Native.Win32.SWP_NOACTIVATE);
    }

    /// <summary>
    /// The selection is in physical desktop pixels and is scaled into this window's DIPs. For
    /// example, a 3840-pixel-wide monitor with ActualWidth 2560 gives scaleX 0.667, so a pixel 1920
    /// from the monitor's left edge lands at 1280.
    /// </summary>
    public void Redraw(RECT? selection)
    {
        // Announced as a live region rather than by focusing the overlay.
        var hint = LocaleManager.Loc(_owner.Mode is CaptureMode.Window or CaptureMode.Monitor
            ? "Str_Capture_TargetKeyboard" : "Str_Capture_Keyboard");
        string? target = _owner.TargetDescription;
        if (target != null) hint = target + ". " + hint;
        // The hint is only touched when its text changes, so a screen reader is not re-announced
        // on every mouse move.
        if (_hint.Text != hint)
        {
            _hint.Text = hint;
            AutomationProperties.SetName(_hint, hint);
            UIElementAutomationPeer.FromElement(_hint)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        _hint.Visibility = _owner.Mode is CaptureMode.Region or CaptureMode.Window or CaptureMode.Monitor or CaptureMode.Qr
            ? Visibility.Visible : Visibility.Collapsed;
        double w = ActualWidth, h = ActualHeight;
        // Before layout the actual size is zero. Nothing is drawn until SizeChanged delivers a
        // real size.
        if (w <= 0 || h <= 0) return;
        double scaleX = w / Monitor.Width, scaleY = h / Monitor.Height;

        var full = new RectangleGeometry(new Rect(0, 0, w, h));
        // Each overlay draws only its own display's part of a selection that spans monitors. A
        // null selection becomes an empty RECT and leaves the whole display shaded.
        RECT clipped = selection is { } sel ? RECT.Intersect(sel, Monitor) : default;
        if (clipped.IsEmpty)
        {
            _shade.Data = full;
            _box.Visibility = Visibility.Collapsed;
        }
        else
        {
            var box = new Rect(
                (clipped.Left - Monitor.Left) * scaleX,
                (clipped.Top - Monitor.Top) * scaleY,
                clipped.Width * scaleX,
                clipped.Height * scaleY);

            // The selected area is cut out of the shade so the screenshot shows through undimmed.
            _shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(box));
            Canvas.SetLeft(_box, box.X);
            Canvas.SetTop(_box, box.Y);
            // At least one DIP, so a sliver that scales below that is still drawn.
            _box.Width = Math.Max(1, box.Width);
            _box.Height = Math.Max(1, box.Height);
            _box.Visibility = Visibility.Visible;
        }

        // The size label lives on whichever monitor contains the selection's top left corner.
        if (selection is { } one && Monitor.Contains(new Native.Win32.POINT { X = one.Left, Y = one.Top }))
        {
            // This shows the full selection size in physical pixels, not the part clipped to this
            // display.
            _labelText.Text = $"{one.Width} x {one.Height}";
            _label.Visibility = Visibility.Visible;
            double lx = (one.Left - Monitor.Left) * scaleX;
            double ly = (one.Top - Monitor.Top) * scaleY - 22;
            Canvas.SetLeft(_label, lx);
            // The label normally sits 22 DIP above the corner. When that would leave the window,
            // it goes 4 DIP below the corner instead: a corner at y 10 gives ly -12, so the label
            // is placed at 14.
            Canvas.SetTop(_label, ly < 0 ? (one.Top - Monitor.Top) * scaleY + 4 : ly);
        }
        else
        {
            _label.Visibility = Visibility.Collapsed;
        }
    }
}
