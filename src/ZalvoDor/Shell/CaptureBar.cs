/*
 * Floats a borderless, transparent, topmost WPF window over a capture surface and keeps it in step
 * with a RegionSelector. The photo/video chips, the mode combo box and the action buttons call
 * into the selector (SetVideo, SetMode, CaptureSelection, Cancel), and a folder picker writes the
 * output-folder setting. Sync then pushes the selector's state back into the controls; the
 * _syncing flag stops that write-back from re-entering SetMode. After loading, the bar positions
 * itself in physical pixels through SetWindowPos. It goes either to the top centre of the given
 * monitor or to a drag position remembered in Settings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TorriTor.Accessibility;
using ZalvoDor.Capture;
using ZalvoDor.Controls;
using ZalvoDor.Native;
using ZalvoDor.Services;
using Media = System.Windows.Media.Brushes;

namespace ZalvoDor.Shell;

/// <summary>
///     The capture-mode/action bar that floats above the capture surface. It is a
///     real themed window placed on top of the capture surface. The whole bar can
///     be dragged by its grip, and the spot it is dropped on is remembered.
/// </summary>
internal sealed class CaptureBar : Window
{
    private readonly RegionSelector _selector;
    private readonly double _controlHeight;
    private readonly ComboBox _modes;
    private readonly Button _folder;
    private readonly ToggleButton _photo;
    private readonly ToggleButton _video;
    /// <summary>
    /// True only while Sync is writing to the controls. The combo box's SelectionChanged handler
    /// returns early during that time, so a programmatic selection is not sent back to the
    /// selector.
    /// </summary>
    private bool _syncing;

    public CaptureBar(RegionSelector selector, MonitorBounds primary)
    {
        _selector = selector;
        Title = "ZalvoDor: " + LocaleManager.Loc("Str_Btn_Capture");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        AllowsTransparency = true;
        Background = Media.Transparent;
        ShowInTaskbar = false;
        ShowActivated = true;
        Topmost = true;
        UseLayoutRounding = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window starts far off-screen, so it is never seen at a default spot before Place
        // moves it on Loaded.
        Left = Top = -20000;
        SetResourceReference(Control.ForegroundProperty, "TextBrush");

        // Controls a little shorter than the title bar.
        _controlHeight = Math.Max(16, (TryFindResource("TitleBarHeight") is double h ? h : 32) - 6);

        _modes = new ComboBox { MinWidth = 130, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        // With TitleBarHeight at 32, or the resource missing, the control height is 26. A resource
        // of 20 would give 14, which the floor raises to 16.
        _modes.Height = _controlHeight;

        var strip = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center
        };

        // Drag grip: three dots at the start of the bar.
        var dragZone = new Border
        {
            Background = Media.Transparent,
            Padding = new Thickness(2, 0, 10, 0),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Pip(), Pip(), Pip()
                }
            },
            Cursor = Cursors.Hand
        };
        AutomationProperties.SetName(dragZone, LocaleManager.Loc("Str_Dock_Resize"));
        dragZone.MouseLeftButtonDown += (_, e) =>
        {
            // The event is marked handled before DragMove. DragMove blocks until the mouse button
            // is released, so RememberPosition records the spot where the bar was dropped.
            e.Handled = true;
            DragMove();
            RememberPosition();
        };
        strip.Children.Add(dragZone);

        _photo = Choice("Str_Capture_Photo", 0xE722, false);
        _video = Choice("Str_Capture_Video", 0xE714, true);
        strip.Children.Add(_photo);
        strip.Children.Add(_video);

        // Adds one item for each CaptureMode value. Tag holds the mode so handlers can read it
        // back, and any value not named in the switch falls through to the all-monitors label.
        foreach (CaptureMode mode in Enum.GetValues<CaptureMode>())
        {
            _modes.Items.Add(new ComboBoxItem
            {
                Tag = mode,
                Content = LocaleManager.Loc(mode switch
                {
                    CaptureMode.Region => "Str_Mode_Region",
                    CaptureMode.Window => "Str_Mode_Window",
                    CaptureMode.Monitor => "Str_Mode_Monitor",
                    CaptureMode.Qr => "Str_Mode_Qr",
                    _ => "Str_Mode_AllMonitors"
                })
            });
        }
        AutomationProperties.SetName(_modes, LocaleManager.Loc("Str_CS_Title"));
        _modes.SelectionChanged += (_, _) =>
        {
            if (_syncing) return;
            if (_modes.SelectedItem is ComboBoxItem { Tag: CaptureMode mode })
                _selector.SetMode(mode);
        };
        strip.Children.Add(_modes);

        _folder = Action("Str_CS_Folder", 0xE8B7, ChooseFolder);
        strip.Children.Add(_folder);
        // This is the only action that uses the primary button style.
        strip.Children.Add(Action("Str_Btn_Capture", 0xE73E, _selector.CaptureSelection, primary: true));
        strip.Children.Add(Action("Str_Btn_Cancel", 0xE711, () => _selector.Cancel()));

        // The shared FlyoutCard chrome over a content stack of controls, then grain.
        var content = new Grid();
        content.Children.Add(strip);
        content.Children.Add(new Border { Style = (Style)FindResource("FlyoutGrain") });

        var bg = new PickerBorder { Style = (Style)FindResource("FlyoutCard"), Child = content };
        Content = bg;

        Loaded += (_, _) =>
        {
            // Runs once at Loaded, then again at Loaded dispatcher priority after pending layout.
            // The second pass sees the final SizeToContent size in ActualWidth and ActualHeight.
            // The IsVisible check skips it if the bar was hidden in between.
            Place(primary);    // put it on the capturing screen
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => { if (IsVisible) Place(primary); }));
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _selector.Cancel();
            }
        };
        PreviewKeyDown += (_, e) =>
        {
            // Only F2 is forwarded. Handled takes the selector's return value, so an F2 the
            // selector ignores keeps routing.
            if (e.Key == Key.F2) e.Handled = _selector.HandleKey(e.Key, Keyboard.Modifiers, null);
        };
        // Closing the bar by any route also cancels the selector.
        Closed += (_, _) => _selector.Cancel();
        // Runs last, because it needs _photo, _video, _modes and _folder to exist. It makes the
        // controls show the selector's starting state.
        Sync();
    }

    /// <summary>
    ///     Activates the bar and moves keyboard focus to its first control.
    /// </summary>
    internal void FocusFirstControl()
    {
        Activate();
        // The photo chip is the first focusable control after the grip.
        Keyboard.Focus(_photo);
    }

    /// <summary>
    /// Builds the content shared by chips and buttons: an icon-font glyph from a code point, then
    /// the localized text.
    /// </summary>
    private StackPanel Label(string key, int glyph) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new Glyph { Text = char.ConvertFromUtf32(glyph), FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = LocaleManager.Loc(key), VerticalAlignment = VerticalAlignment.Center }
        }
    };

    private ToggleButton Choice(string key, int glyph, bool video)
    {
        var button = new ToggleButton
        {
            Content = Label(key, glyph),
            Style = (Style)FindResource("ChipToggle"),
            Padding = new Thickness(10, 0, 10, 0),
            Height = _controlHeight,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 2, 0)
        };
        AutomationProperties.SetName(button, LocaleManager.Loc(key));
        // A ToggleButton flips its own IsChecked when clicked, so clicking an already-checked chip
        // would uncheck it. Sync then resets both chips from the selector.
        button.Click += (_, _) => { _selector.SetVideo(video); Sync(); };
        return button;
    }

    private Button Action(string key, int glyph, Action run, bool primary = false)
    {
        var button = new Button
        {
            Content = Label(key, glyph),
            Style = (Style)FindResource(primary ? "PrimaryButton" : "SurfaceButton"),
            Padding = new Thickness(10, 0, 10, 0),
            Height = _controlHeight,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 2, 0)
        };
        AutomationProperties.SetName(button, LocaleManager.Loc(key));
        button.Click += (_, _) => run();
        return button;
    }

    /// <summary>
    ///     Shows the selector's photo/video choice, mode and output folder in the
    ///     bar's controls.
    /// </summary>
    internal void Sync()
    {
        _syncing = true;
        _photo.IsChecked = !_selector.IsVideo;
        _video.IsChecked = _selector.IsVideo;
        foreach (ComboBoxItem item in _modes.Items.OfType<ComboBoxItem>())
        {
            // In video mode the Qr item is disabled and every other item is enabled. In photo mode
            // all items are enabled.
            item.IsEnabled = !_selector.IsVideo || (CaptureMode)item.Tag! != CaptureMode.Qr;
            if ((CaptureMode)item.Tag! == _selector.Mode) _modes.SelectedItem = item;
        }
        // The tooltip shows the output folder for whichever kind of capture is active.
        _folder.ToolTip = _selector.IsVideo ? VideoSettings.OutputFolder : CaptureSettings.OutputFolder;
        _syncing = false;
    }

    private void ChooseFolder()
    {
        var dialog = new FileDialog(FileDialogMode.Folder)
        {
            Title = LocaleManager.Loc(_selector.IsVideo ? "Str_Dlg_VideoFolderTitle" : "Str_Dlg_FolderTitle"),
            InitialDirectory = _selector.IsVideo ? VideoSettings.OutputFolder : CaptureSettings.OutputFolder,
            Topmost = true
        };
        // If the dialog is cancelled, both folder settings are left unchanged.
        if (dialog.ShowDialog(this) != true) return;
        if (_selector.IsVideo)
            VideoSettings.OutputFolder = dialog.FileName;
        else
            CaptureSettings.OutputFolder = dialog.FileName;
        // Refreshes the folder tooltip to show the new path.
        Sync();
    }

    private void RememberPosition()
    {
        // Stored in physical pixels, so the remembered spot is the same place on
        // the same monitor regardless of that monitor's own DPI scale.
        var origin = PointToScreen(default);
        Settings.Set("CaptureBar.X", ((int)origin.X).ToString(CultureInfo.InvariantCulture));
        Settings.Set("CaptureBar.Y", ((int)origin.Y).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    ///     Center it at the top of the given monitor, unless a remembered spot
    ///     lands on one of the attached monitors.
    /// </summary>
    private void Place(MonitorBounds primary)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Converts the layout size to physical pixels. For example, 400 wide at 150% scale becomes
        // 600.
        var width = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        // For a monitor with Left 0 and Width 1920 and a bar 600 wide, x = 0 + (1920 - 600) / 2 =
        // 660. The bar sits 12 pixels below the monitor's top.
        var x = primary.Bounds.Left + (primary.Bounds.Width - width) / 2;
        var y = primary.Bounds.Top + 12;

        // A remembered drag position applies only if it lands on a screen: the
        // remembered monitor may no longer be attached, or the bar may have been
        // dropped past an edge. A stray remembered spot must not send it off-screen.
        if (int.TryParse(Settings.Get("CaptureBar.X"), out var storedX)
            && int.TryParse(Settings.Get("CaptureBar.Y"), out var storedY))
        {
            // The bar's centre, placed at the stored corner, has to fall inside a monitor. The
            // first monitor that contains it is used.
            var home = FrozenDesktop.EnumerateMonitors().FirstOrDefault(m =>
                m.Bounds.Contains(new Win32.POINT { X = storedX + width / 2, Y = storedY + height / 2 }));
            if (home is not null)
            {
                // Keeps the whole bar on that monitor. With a stored X of 1800 on a monitor
                // spanning 0 to 1920 and a bar 600 wide, x becomes 1320. Math.Max pins a bar wider
                // than the monitor to the monitor's left edge.
                x = Math.Clamp(storedX, home.Bounds.Left, Math.Max(home.Bounds.Left, home.Bounds.Right - width));
                y = Math.Clamp(storedY, home.Bounds.Top, Math.Max(home.Bounds.Top, home.Bounds.Bottom - height));
            }
        }

        // The bar is kept topmost, and SWP_NOACTIVATE stops the move from taking activation.
        Win32.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle,
            Win32.HWND_TOPMOST, x, y, width, height, Win32.SWP_NOACTIVATE);
    }

    private static Ellipse Pip()
    {
        var pip = new Ellipse
        {
            Width = 3,
            Height = 3,
            Margin = new Thickness(0, 2, 0, 2)
        };
        // Uses a resource reference rather than a fixed brush, so the dot follows theme changes.
        pip.SetResourceReference(Shape.FillProperty, "MutedTextBrush");
        return pip;
    }
}
