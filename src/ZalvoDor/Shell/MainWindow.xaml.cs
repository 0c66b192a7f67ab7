/*
 * Builds the main window. It nests two docks (NavigationDock holds the rail and StripDock, and
 * StripDock holds the content pane), restores their sides from Settings, then runs the part
 * initialisers and wires keys, closing and theme events. It serves as the About host through
 * write-only setters that AboutController fills. Three overlays share one show and close path, and
 * closing the capture settings lets the tray resume its shortcuts. A static class handler passes
 * PreviewKeyDown to shortcut recorders ahead of every instance handler. The close button closes or
 * exits, while a system close of the app's editor window only hides it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using TorriTor.Accessibility;
using TorriTor.Layout;
using ZalvoDor.Capture;
using ZalvoDor.Controls;
using ZalvoDor.Features.About;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// The editor and library window: title bar, toolbar, sidebar and carousel docks around the content pane,
/// the overlays (capture settings, About) and the footer. The editor and library parts fill their areas.
internal partial class MainWindow : Window, IAboutHost, IAboutStartup, IAboutTray, IAboutExtras
{
    /// <summary>
    /// Null when the window is built without a tray; every tray call below is null-conditional or
    /// guarded.
    /// </summary>
    private readonly TrayHost? _tray;
    private readonly ThemePicker _themePicker;
    private readonly AboutController _about;
    /// Closing through the close button really closes; a system close hides to the tray when that is on.
    private bool _closing;
    /// A shortcut being recorded sees each chord before the window's own keys act on it.
    private KeyEventHandler? _shortcutListeners;

    /// <summary>
    /// Class handlers run before instance handlers of the same routed event, so a recorder started
    /// by ListenForShortcut sees each chord before OnLibraryKeyDown or OnPreviewKeyDown can act on
    /// it.
    /// </summary>
    static MainWindow() => EventManager.RegisterClassHandler(typeof(MainWindow), PreviewKeyDownEvent,
        new KeyEventHandler((sender, e) => ((MainWindow)sender)._shortcutListeners?.Invoke(sender, e)));

    /// <summary>
    /// Builds a window with no tray.
    /// </summary>
    public MainWindow() : this(null) { }

    public MainWindow(TrayHost? tray)
    {
        _tray = tray;
        // Must come first: every named element used below is created by the XAML.
        InitializeComponent();
        AutomationProperties.SetName(DockMenuButton, LocaleManager.Loc("Str_Dock_Menu"));
        // The close glyphs are built from code, so Relocalize repeats these same three calls.
        CaptureSettingsClose.Content = DialogChrome.CloseGlyph(LocaleManager.Loc("Str_Sys_Close"), CloseOverlays);
        AboutClose.Content = DialogChrome.CloseGlyph(LocaleManager.Loc("Str_Sys_Close"), CloseOverlays);
        VideoSettingsClose.Content = DialogChrome.CloseGlyph(LocaleManager.Loc("Str_Sys_Close"), CloseOverlays);

        // The docks' XAML children are cleared, and their content is set through Rail and Body
        // instead.
        NavigationDock.Children.Clear();
        NavigationDock.AllowedSides = [DockSide.Left, DockSide.Right];
        // Only a parsed Right puts the sidebar on the right; any other value, a missing one
        // included, docks it left.
        NavigationDock.Side = SidebarSides.Parse(Settings.Get("SidebarSide")) == SidebarSide.Right ? DockSide.Right : DockSide.Left;
        NavigationDock.Rail = RailStack;
        NavigationDock.Body = StripDock;
        StripDock.Children.Clear();
        StripDock.AllowedSides = [DockSide.Top, DockSide.Bottom];
        // Likewise, only "Bottom" docks the carousel at the bottom.
        StripDock.Side = Settings.Get("StripSide") == nameof(DockSide.Bottom) ? DockSide.Bottom : DockSide.Top;
        StripDock.Body = ContentPane;
        NavigationDock.SideChanged += () => Settings.Set("SidebarSide", NavigationDock.Side.ToString());
        // The carousel's place is kept as the window closes, so that docking for a layout never overwrites it meanwhile.
        Closed += (_, _) => Settings.Set("StripSide", StripDock.Side.ToString());
        FlyoutPlacement.UsePane(ContentPane);

        // InitializeLibrary needs the docks configured above, since it builds the strips inside
        // NavigationDock and StripDock.
        _themePicker = new ThemePicker(this, ThemeMenu, ThemeButton, ContentPane);
        _about = new AboutController(this);
        BuildLanguageMenu();
        BuildCaptureSettings();
        InitializeLibrary();
        InitializeEditor();
        new OverlayFocus(this).Track(CaptureSettingsOverlay, VideoSettingsOverlay, AboutOverlay);
        PortableBadge.Visibility = App.IsPortable() ? Visibility.Visible : Visibility.Collapsed;
        // The year shown is the first four characters of AppInfo.ReleaseDate.
        FooterCopyright.Text = $"© {AppInfo.ReleaseDate[..4]} ZalvoDor";
        PrintScreenKeyToggle.IsChecked = PrintScreenKey.Enabled;

        // Added after InitializeLibrary's PreviewKeyDown handler, so F7 and the album's keys are
        // handled before this handler runs.
        PreviewKeyDown += OnPreviewKeyDown;
        Closing += OnClosingWindow;
        // Pairs with the Suspend in ListenForShortcut, so a window closed mid-recording still
        // gives the tray its shortcuts back.
        Closed += (_, _) => _tray?.Resume();
        if (_tray is not null)
        {
            _tray.PrintScreenKeyChanged += SyncExtraRows;
            // Unsubscribes so the tray stops calling into the closed window.
            Closed += (_, _) => _tray.PrintScreenKeyChanged -= SyncExtraRows;
        }
        SquareCornersIn98SE();
        ThemeManager.ThemeChanged += OnThemeChanged;
        Closed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
        // The border is set once the window is loaded and again in OnThemeChanged after each theme
        // change.
        Loaded += (_, _) => DwmChrome.SetThemeBorder(this);
    }

    public Window Window => this;

    public string Loc(string key) => LocaleManager.Loc(key);

    public void SetStatus(string text) => StatusText.Text = text;

    // ---- About (IAboutHost and friends) ----
    public string Version { set => AboutVersion.Text = value; }
    /// <summary>
    /// These About members are write-only: AboutController pushes values in, and the window only
    /// displays them.
    /// </summary>
    public string ReleaseDate { set => AboutReleaseDate.Text = value; }
    public string Publisher { set => AboutPublisher.Text = value; }
    public string Alias { set => AboutAlias.Text = value; }
    public bool AliasVisible { set => AboutAlias.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    public string Thumbprint { set => AboutThumbprint.Text = value; }
    public string Sha256 { set => AboutSha256.Text = value; }
    public string UpdateText { set => AboutUpdateButton.Content = value; }
    public bool UpdateVisible { set => AboutUpdateRow.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    public bool UpdateEnabled { set => AboutUpdateButton.IsEnabled = value; }
    public bool StartupUpdateCheck { set => AboutStartupCheck.IsChecked = value; }
    public bool StartWithWindows { set => AboutStartWithWindows.IsChecked = value; }
    public bool CloseToTray { set => AboutCloseToTray.IsChecked = value; }

    /// <summary>
    /// Rereads the Print Screen key state, for example when the tray reports a change.
    /// </summary>
    public void SyncExtraRows() => PrintScreenKeyToggle.IsChecked = PrintScreenKey.Enabled;

    public void ShowCard() => ShowOverlay(AboutOverlay);

    private void ShowAboutOverlay() => _about.Show();

    /// The name in the title bar opens About.
    private void OnAppTitle(object sender, MouseButtonEventArgs e) => ShowAboutOverlay();

    /// The startup update check, once the window shows.
    internal void CheckForUpdatesOnStartup() => _about.CheckOnStartup();

    private void OnAboutUpdate(object sender, RoutedEventArgs e) => _about.Update();
    private void OnAboutNotes(object sender, RoutedEventArgs e) => _about.OpenReleaseNotes();
    private void OnAboutStartupCheck(object sender, RoutedEventArgs e) => _about.SetStartupCheck(AboutStartupCheck.IsChecked == true);
    private void OnAboutStartWithWindows(object sender, RoutedEventArgs e) => _about.SetStartWithWindows(AboutStartWithWindows.IsChecked == true);
    private void OnAboutCloseToTray(object sender, RoutedEventArgs e) => _about.SetCloseToTray(AboutCloseToTray.IsChecked == true);

    private void OnPrintScreenKeyToggle(object sender, RoutedEventArgs e)
    {
        // An access or I/O failure becomes a status message instead of an exception.
        try { PrintScreenKey.Enabled = PrintScreenKeyToggle.IsChecked == true; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { SetStatus(ex.Message); }
        // The toggle is re-read from PrintScreenKey.Enabled, so after a failure it shows the real
        // state again.
        PrintScreenKeyToggle.IsChecked = PrintScreenKey.Enabled;
        // The tray registers its shortcuts again to match the key's new state.
        _tray?.RegisterShortcuts();
        // Posted to the dispatcher, so the helper offer runs after this click handler returns.
        if (PrintScreenKey.Enabled) Dispatcher.BeginInvoke(new Action(App.OfferPrintScreenHelper));
    }

    // ---- Overlays ----
    private void ShowOverlay(FrameworkElement overlay)
    {
        // At most one overlay shows: the others collapse before this one fades in.
        foreach (var other in new FrameworkElement[] { CaptureSettingsOverlay, VideoSettingsOverlay, AboutOverlay })
            if (other != overlay) other.Visibility = Visibility.Collapsed;
        overlay.Visibility = Visibility.Visible;
        Anim.FadeIn(overlay);
    }

    private void CloseOverlays()
    {
        // Read before collapsing, so the tray resumes only when the capture settings overlay was
        // showing.
        bool listening = CaptureSettingsOverlay.IsVisible;
        CaptureSettingsOverlay.Visibility = Visibility.Collapsed;
        AboutOverlay.Visibility = Visibility.Collapsed;
        VideoSettingsOverlay.Visibility = Visibility.Collapsed;
        if (listening) _tray?.Resume();
    }

    internal void TestShowAbout() => ShowAboutOverlay();
    internal void TestShowCaptureSettings() => ShowCaptureSettings(advanced: false);
    internal void TestShowShortcuts(bool advanced) => ShowCaptureSettings(advanced);
    internal void TestShowVideoSettings() => ShowOverlay(VideoSettingsOverlay);
    internal void TestCloseOverlays() => CloseOverlays();

    private void OnCaptureSettings(object sender, RoutedEventArgs e) => ShowCaptureSettings(advanced: false);
    private void OnShortcuts(object sender, RoutedEventArgs e) => ShowCaptureSettings(advanced: true);

    /// The capture options; with <paramref name="advanced"/> the shortcut rows come first in view.
    private void ShowCaptureSettings(bool advanced)
    {
        // The overlay is shown first, so the chosen heading is part of the layout when it is
        // brought into view.
        ShowOverlay(CaptureSettingsOverlay);
        (advanced ? ShortcutsHeading : CaptureSettingsTitle).BringIntoView();
    }

    private void BuildCaptureSettings()
    {
        (string Key, Func<bool> Get, Action<bool> Set)[] options =
        [
            ("Str_CS_CopyToClipboard", () => CaptureSettings.CopyToClipboard, v => CaptureSettings.CopyToClipboard = v),
            ("Str_CS_CopyFilePath", () => CaptureSettings.CopyFilePath, v => CaptureSettings.CopyFilePath = v),
            ("Str_CS_SaveToFolder", () => CaptureSettings.SaveToFolder, v => CaptureSettings.SaveToFolder = v),
            ("Str_CS_AskToSave", () => CaptureSettings.AskToSave, v => CaptureSettings.AskToSave = v),
            ("Str_CS_OpenEditor", () => CaptureSettings.OpenEditorAfterCapture, v => CaptureSettings.OpenEditorAfterCapture = v),
            ("Str_CS_ReviewFirst", () => CaptureSettings.ReviewFirst, v => CaptureSettings.ReviewFirst = v),
            ("Str_CS_OpenWithApps", () => CaptureSettings.OpenWithApps, v => CaptureSettings.OpenWithApps = v),
            ("Str_CS_EmailCapture", () => CaptureSettings.EmailCapture, v => CaptureSettings.EmailCapture = v),
            ("Str_CS_IncludeCursor", () => CaptureSettings.IncludeCursor, v => CaptureSettings.IncludeCursor = v),
            ("Str_CS_PickWindow", () => CaptureSettings.PickWindow, v => CaptureSettings.PickWindow = v),
            ("Str_CS_PlaySound", () => CaptureSettings.PlaySound, v => CaptureSettings.PlaySound = v),
            ("Str_CS_Notify", () => CaptureSettings.Notify, v => CaptureSettings.Notify = v),
        ];
        // Each getter fills its box once and each setter runs on every click; the labels come from
        // dynamic resources, so they follow a language change without a rebuild.
        foreach (var (key, get, set) in options)
        {
            var box = new CheckBox { IsChecked = get() };
            box.SetResourceReference(ContentProperty, key);
            box.SetResourceReference(StyleProperty, "ThemeCheck");
            box.Click += (_, _) => set(box.IsChecked == true);
            CaptureOptions.Children.Add(box);
        }

        var rows = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        CaptureOptions.Children.Add(rows);
        // The delay slider runs from 0 to 30; the JPEG quality slider below runs from 10 to 100.
        AddRow(rows, "Str_CS_Delay", NumberSlider("Str_CS_Delay", 0, 30, CaptureSettings.DelaySeconds, v => CaptureSettings.DelaySeconds = v));
        // Index 1 stands for JPEG and is stored as "jpg"; any other stored format shows as PNG.
        var format = new ComboBox { Margin = new Thickness(0, 2, 0, 2), ItemsSource = new[] { "PNG", "JPEG" }, SelectedIndex = CaptureSettings.Format == "jpg" ? 1 : 0 };
        format.SelectionChanged += (_, _) => CaptureSettings.Format = format.SelectedIndex == 1 ? "jpg" : "png";
        AddRow(rows, "Str_CS_Format", format);
        AddRow(rows, "Str_CS_JpegQuality", NumberSlider("Str_CS_JpegQuality", 10, 100, CaptureSettings.JpegQuality, v => CaptureSettings.JpegQuality = v));
        var pattern = new TextBox { Text = CaptureSettings.FileNamePattern, Margin = new Thickness(0, 2, 0, 2) };
        pattern.SetResourceReference(StyleProperty, "TextInput");
        // Blank or whitespace-only text is never stored, and leaving the box restores the stored
        // pattern, so a cleared box snaps back.
        pattern.TextChanged += (_, _) => { if (!string.IsNullOrWhiteSpace(pattern.Text)) CaptureSettings.FileNamePattern = pattern.Text; };
        pattern.LostKeyboardFocus += (_, _) => pattern.Text = CaptureSettings.FileNamePattern;
        AddRow(rows, "Str_CS_FileName", pattern);
        var apps = new StackPanel();
        AddRow(rows, "Str_CS_Programs", apps);
        // ShowApps runs once now and again after each add or remove, rebuilding the whole list.
        ShowApps();

        // The "Open with" programs, each with its Remove button, and Add while fewer than Handoff keeps.
        void ShowApps()
        {
            // Each row docks Remove on the right, so the name's ellipsis takes the rest of the
            // width.
            apps.Children.Clear();
            foreach (string app in Handoff.Apps)
            {
                var remove = new Button { Margin = new Thickness(8, 2, 0, 2) };
                remove.SetResourceReference(ContentProperty, "Str_CS_RemoveProgram");
                remove.SetResourceReference(StyleProperty, "SmallButton");
                // Removes every entry equal to this path, then rebuilds the rows.
                remove.Click += (_, _) => { Handoff.Apps = [.. Handoff.Apps.Where(a => a != app)]; ShowApps(); };
                DockPanel.SetDock(remove, Dock.Right);
                var name = new TextBlock { Text = Handoff.AppName(app), ToolTip = app, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                apps.Children.Add(new DockPanel { Children = { remove, name } });
            }
            // At this point the children are just the program rows, so the count equals the number
            // of programs, and Add is disabled once it reaches Handoff.MaxApps.
            var add = new Button { Margin = new Thickness(0, 2, 0, 2), HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = apps.Children.Count < Handoff.MaxApps };
            add.SetResourceReference(ContentProperty, "Str_CS_AddProgram");
            add.SetResourceReference(StyleProperty, "SurfaceButton");
            add.Click += (_, _) =>
            {
                var dialog = new FileDialog(FileDialogMode.Open)
                {
                    Filter = LocaleManager.Loc("Str_CS_ProgramFilter"),
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                };
                // A cancelled dialog changes nothing.
                if (dialog.ShowDialog(this) != true) return;
                // Appends the chosen file to the stored list, then rebuilds the rows.
                Handoff.Apps = [.. Handoff.Apps, dialog.FileName];
                ShowApps();
            };
            apps.Children.Add(add);
        }

        // One row per ShortcutAction value, with the label on the left and the key button on the
        // right; the label's key is Str_Shortcut_ followed by the action's name.
        ShortcutRows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ShortcutRows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (ShortcutAction action in Enum.GetValues<ShortcutAction>())
        {
            ShortcutRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 12, 2) };
            label.SetResourceReference(TextBlock.TextProperty, "Str_Shortcut_" + action);
            var key = new Button { Tag = action, Content = CaptureSettings.ShortcutText(action), Margin = new Thickness(0, 2, 0, 2) };
            key.SetResourceReference(StyleProperty, "SurfaceButton");
            key.Click += (_, _) => ListenForShortcut(key, action);
            // The row just added is the last one, Count - 1.
            Grid.SetRow(label, ShortcutRows.RowDefinitions.Count - 1);
            Grid.SetRow(key, ShortcutRows.RowDefinitions.Count - 1);
            Grid.SetColumn(key, 1);
            ShortcutRows.Children.Add(label);
            ShortcutRows.Children.Add(key);
        }
    }

    private static void AddRow(Grid rows, string key, FrameworkElement field)
    {
        rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 12, 2) };
        label.SetResourceReference(TextBlock.TextProperty, key);
        // LabeledBy links the field to its label for screen readers.
        AutomationProperties.SetLabeledBy(field, label);
        Grid.SetRow(label, rows.RowDefinitions.Count - 1);
        Grid.SetRow(field, rows.RowDefinitions.Count - 1);
        Grid.SetColumn(field, 1);
        rows.Children.Add(label);
        rows.Children.Add(field);
    }

    /// A whole-number slider with its value beside it; each step is stored at once.
    private static DockPanel NumberSlider(string key, int min, int max, int value, Action<int> set)
    {
        var shown = new TextBlock { Text = value.ToString(CultureInfo.CurrentCulture), MinWidth = 32, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // Snapping to ticks of 1 from a whole minimum keeps the value on whole steps, so the int
        // casts below drop nothing.
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, IsSnapToTickEnabled = true, TickFrequency = 1, SmallChange = 1, LargeChange = 5, VerticalAlignment = VerticalAlignment.Center };
        slider.SetResourceReference(StyleProperty, "LibSlider");
        slider.SetResourceReference(AutomationProperties.NameProperty, key);
        // Every step is written through set at once, then the number beside the slider is updated.
        slider.ValueChanged += (_, e) => { set((int)e.NewValue); shown.Text = ((int)e.NewValue).ToString(CultureInfo.CurrentCulture); };
        DockPanel.SetDock(shown, Dock.Right);
        return new DockPanel { Margin = new Thickness(0, 2, 0, 2), Children = { shown, slider } };
    }

    /// The next key chord pressed on the button becomes the shortcut; Escape keeps the old one. The tray lets go
    /// of its shortcuts meanwhile, so that the chord reaches the window.
    private void ListenForShortcut(Button button, ShortcutAction action)
    {
        // Suspended here and resumed once a non-modifier key arrives; a window closed
        // mid-recording resumes the tray through Closed.
        _tray?.Suspend();
        button.Content = LocaleManager.Loc("Str_CS_PressKeys");
        void OnKey(object sender, KeyEventArgs e)
        {
            // Keys pressed while focus is elsewhere are ignored, and the listener stays attached.
            if (!button.IsKeyboardFocused) return;
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A lone modifier press is skipped, so the listener waits for the chord's main key.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
                return;
            // Marked handled so the chord does not also trigger the window's own keys.
            e.Handled = true;
            // Detached before acting, so each recording takes exactly one chord.
            _shortcutListeners -= OnKey;
            if (key != Key.Escape)
            {
                // Example: Ctrl+Shift+D5 becomes "Ctrl+Shift+5", since digit keys lose their
                // leading D, and Alt with the Snapshot key becomes "Alt+Print Screen"; OfType
                // drops the null parts before joining.
                string text = string.Join("+", new[]
                {
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl" : null,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? "Alt" : null,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? "Shift" : null,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Windows) ? "Win" : null,
                    key == Key.Snapshot ? "Print Screen" : key is >= Key.D0 and <= Key.D9 ? key.ToString()[1..] : key.ToString(),
                }.OfType<string>());
                // Only text that Shortcut.TryParse accepts is saved; otherwise the old shortcut
                // stays.
                if (Shortcut.TryParse(text, out _)) CaptureSettings.SetShortcutText(action, text);
            }
            // The button shows the stored shortcut again, which is the old one after Escape or a
            // rejected chord.
            button.Content = CaptureSettings.ShortcutText(action);
            _tray?.Resume();
        }
        _shortcutListeners += OnKey;
        button.Focus();
    }

    // ---- Language ----
    private void BuildLanguageMenu()
    {
        foreach (Locale locale in Enum.GetValues<Locale>())
        {
            // Each language is listed under its own native name, title-cased by that culture.
            var culture = System.Globalization.CultureInfo.GetCultureInfo(LocaleManager.CultureName(locale));
            var radio = new RadioButton
            {
                Tag = locale,
                GroupName = "Language",
                Content = culture.TextInfo.ToTitleCase(culture.NativeName),
                IsChecked = locale == LocaleManager.Current,
            };
            radio.SetResourceReference(StyleProperty, "ThemeRadio");
            radio.Click += (_, _) =>
            {
                // Clicking the current language does nothing.
                if (LocaleManager.Current == locale) return;
                LocaleManager.Apply(locale);
                Relocalize();
            };
            LangMenu.Items.Add(radio);
        }
    }

    private void OnLanguage(object sender, RoutedEventArgs e)
    {
        // Check marks are refreshed on every opening, in case the language changed elsewhere.
        foreach (var radio in LangMenu.Items.OfType<RadioButton>()) radio.IsChecked = Equals(radio.Tag, LocaleManager.Current);
        LangMenu.PlacementTarget = LangButton;
        FlyoutPlacement.Attach(LangMenu);
        LangMenu.IsOpen = true;
    }

    /// Texts set from code follow a language change; XAML texts follow through their dynamic resources.
    private void Relocalize()
    {
        AutomationProperties.SetName(DockMenuButton, LocaleManager.Loc("Str_Dock_Menu"));
        CaptureSettingsClose.Content = DialogChrome.CloseGlyph(LocaleManager.Loc("Str_Sys_Close"), CloseOverlays);
        AboutClose.Content = DialogChrome.CloseGlyph(LocaleManager.Loc("Str_Sys_Close"), CloseOverlays);
        VideoSettingsClose.Content = DialogChrome.CloseGlyph(LocaleManager.Loc("Str_Sys_Close"), CloseOverlays);
        // Parts that set texts from code, such as RelocalizeLibrary, run after the window's own
        // texts are redone.
        Relocalized?.Invoke();
        _tray?.Relocalize();
    }

    /// Raised after a language change, for the parts that set texts from code.
    internal event Action? Relocalized;

    internal void TestRelocalize() => Relocalize();

    // ---- Theme ----
    private void OnTheme(object sender, RoutedEventArgs e) => _themePicker.Toggle();

    private void OnThemeChanged()
    {
        SquareCornersIn98SE();
        DwmChrome.SetThemeBorder(this);
        _themePicker.Refresh();
    }

    /// The Width icon's bar is square in 98SE and rounded elsewhere.
    private void SquareCornersIn98SE() => WidthIcon.RadiusX = WidthIcon.RadiusY = ThemeManager.Current == Theme.SE98 ? 0 : 1;

    // ---- Rail ----
    private void OnDockMenu(object sender, RoutedEventArgs e)
    {
        RailMenu.PlacementTarget = DockMenuButton;
        RailMenu.IsOpen = true;
    }

    /// The rail's menu holds the sidebar's options only: which edge it docks to.
    private void OnRailMenuOpened(object sender, RoutedEventArgs e)
    {
        // Cleared first, so items from earlier openings do not pile up.
        RailMenu.Items.Clear();
        foreach (var (side, key) in new[] { (DockSide.Left, "Str_Dock_Left"), (DockSide.Right, "Str_Dock_Right") })
        {
            var item = new MenuItem { Header = LocaleManager.Loc(key), IsCheckable = true, IsChecked = NavigationDock.Side == side };
            item.Click += (_, _) => NavigationDock.DockTo(side);
            RailMenu.Items.Add(item);
        }
    }

    private void OnVideoSettings(object sender, RoutedEventArgs e) => ShowOverlay(VideoSettingsOverlay);
    private void OnLibrarySearch(object sender, RoutedEventArgs e) => LibrarySearchRequested?.Invoke();
    private void OnNewCollection(object sender, RoutedEventArgs e) => NewCollectionRequested?.Invoke();
    private void OnQrReading(object sender, RoutedEventArgs e) => QrReadingRequested?.Invoke();
    private void OnLibrarySettings(object sender, RoutedEventArgs e) => LibrarySettingsRequested?.Invoke();
    private void OnToolbarOverflow(object sender, RoutedEventArgs e) => ToolbarOverflowRequested?.Invoke();

    /// The rail and title-bar buttons whose work belongs to the library, editor and video parts.
    internal event Action? LibrarySearchRequested, NewCollectionRequested, QrReadingRequested,
        LibrarySettingsRequested, ToolbarOverflowRequested;

    internal DockHost TestNavigationDock => NavigationDock;

    /// The dock of the current mode's collection strip: the sidebar over the album, the carousel beside the editor.
    internal DockHost TestStripDock => LibraryShowing ? NavigationDock : StripDock;

    // ---- Keys and window ----
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Alt+Shift+G toggles film grain; Alt makes the key arrive as Key.System, hence SystemKey
        // above.
        if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Shift) && key == Key.G)
        {
            _themePicker.ToggleFilmGrain();
            e.Handled = true;
        }
        else if (key == Key.Escape && (CaptureSettingsOverlay.IsVisible || VideoSettingsOverlay.IsVisible || AboutOverlay.IsVisible))
        {
            // Escape closes the overlays only when one is visible; otherwise it goes on to the
            // docks.
            CloseOverlays();
            e.Handled = true;
        }
        else if (!NavigationDock.HandleKey(e))
        {
            // The carousel dock gets the key only when the sidebar dock did not take it.
            StripDock.HandleKey(e);
        }
    }

    /// The badge explains itself on a click as on hover.
    private void OnPortableBadge(object sender, RoutedEventArgs e) => ((ToolTip)PortableBadge.ToolTip).IsOpen = true;

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximize(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// The close button leaves ZalvoDor unless it is set to keep running in the tray; then it releases the window.
    private void OnCloseButton(object sender, RoutedEventArgs e)
    {
        // With the tray option off, closing the app's editor window exits the whole app instead.
        if (!App.CloseToTray && ReferenceEquals(App.Instance.EditorWindow, this))
        {
            App.Instance.RequestExit();
            return;
        }
        // Marks a real close, so OnClosingWindow lets it through.
        _closing = true;
        Close();
    }

    /// A system close (Alt+F4, the taskbar) hides the app's editor while the tray keeps ZalvoDor running; the close
    /// button, and any other window, really close.
    private void OnClosingWindow(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closing || !ReferenceEquals(App.Instance.EditorWindow, this)) return;
        // Cancelling keeps the window and its state, and Closed with its cleanup handlers does not
        // run; the window is only hidden.
        e.Cancel = true;
        Hide();
    }
}
