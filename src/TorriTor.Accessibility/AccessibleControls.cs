using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorriTor.Accessibility;

/// <summary>
/// Ownerless accessibility support:
///   * a visible focus ring on every focusable control that has no focus visual of its own;
///   * string content made only of Private Use Area glyphs is rendered through Glyph;
///   * controls without readable text expose their tooltip as Name.
/// </summary>
internal static class AccessibleControls
{
    private static bool _initialized;
    private static Style? _focusStyle;
    private static Style? _compactFocusStyle;
    private static DataTemplate? _glyphTemplate;
    // Controls narrower or shorter than this get the ring drawn inside their own edge.
    private const double CompactSize = 21;

    // Converts a tooltip or content value into a Name.
    private static readonly IValueConverter TooltipName = new TooltipNameConverter();

    private sealed class TooltipNameConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            ReadText(value);

        /// <summary>
        /// Name is one-way; nothing is written back.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }

    private static readonly IMultiValueConverter RunsName = new RunsNameConverter();

    private sealed class RunsNameConverter : IMultiValueConverter
    {
        /// <summary>
        /// Only string values are joined, so null or unset run values add nothing.
        /// </summary>
        public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
            string.Concat(values.OfType<string>()).Trim();

        public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
            [];
    }

    /// <summary>
    /// Holds the binding this class set on Name, so ownership can be tested by reference.
    /// </summary>
    private static readonly DependencyProperty OwnedNameProperty = DependencyProperty.RegisterAttached(
        "OwnedName", typeof(BindingBase), typeof(AccessibleControls));
    private static readonly DependencyProperty TrackedTooltipProperty = DependencyProperty.RegisterAttached(
        "TrackedTooltip", typeof(bool), typeof(AccessibleControls), new PropertyMetadata(false));
    private static readonly DependencyProperty TrackedLoadProperty = DependencyProperty.RegisterAttached(
        "TrackedLoad", typeof(bool), typeof(AccessibleControls), new PropertyMetadata(false));
    private static readonly DependencyPropertyDescriptor TooltipDescriptor = DependencyPropertyDescriptor.FromProperty(
        FrameworkElement.ToolTipProperty, typeof(Control));

    /// <summary>
    /// Installs the class handlers once; they also cover controls created later.
    /// </summary>
    internal static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        HighContrastResources.Initialize();
        // SizeChanged reaches every control once it is first laid out.
        EventManager.RegisterClassHandler(typeof(Control), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(OnControlSizeChanged), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(Hyperlink), Keyboard.PreviewGotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnHyperlinkPreviewGotFocus));
        // Text blocks and repeat buttons report offscreen state from their clip.
        foreach (Type type in new[] { typeof(TextBlock), typeof(RepeatButton) })
        {
            // A type that already has overridden metadata for this property throws; the exception
            // is swallowed and the type keeps its existing behaviour.
            try
            {
                AutomationProperties.IsOffscreenBehaviorProperty.OverrideMetadata(type,
                    new FrameworkPropertyMetadata(IsOffscreenBehavior.FromClip));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
        }
    }

    // A Hyperlink whose hosting element is not visible traps keyboard focus. Such a move is
    // cancelled and focus moves on in the same direction once the current focus change is done.
    private static void OnHyperlinkPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs args)
    {
        // Only acts when the hyperlink itself receives focus, not an element inside it.
        if (sender is not Hyperlink link || !ReferenceEquals(args.NewFocus, link)) return;
        DependencyObject? root = link.Parent;
        while (root is FrameworkContentElement content) root = content.Parent;
        if (root is not UIElement host || host.IsVisible) return;
        args.Handled = true;
        // Shift held means the move came from Shift+Tab, so navigation continues backwards.
        var direction = (Keyboard.Modifiers & ModifierKeys.Shift) != 0
            ? FocusNavigationDirection.Previous
            : FocusNavigationDirection.Next;
        // Input priority runs the move after the cancelled focus change has finished.
        link.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            link.MoveFocus(new TraversalRequest(direction))));
    }

    // Keyboard focus entering a radio group from outside lands on the checked option rather than
    // on an unchecked one.
    private static void OnRadioGroupPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs args)
    {
        if (sender is not Panel group || args.NewFocus is not RadioButton target || target.IsChecked == true) return;
        // Movement inside the group keeps its native behaviour.
        if (args.OldFocus is Visual oldFocus && group.IsAncestorOf(oldFocus)) return;
        // Mouse clicks on an unchecked option must still focus that option.
        if (InputManager.Current.MostRecentInputDevice is not KeyboardDevice) return;
        // The checked option must be enabled and visible to take focus; otherwise native behaviour
        // is kept.
        RadioButton? selected = group.Children.OfType<RadioButton>().FirstOrDefault(option =>
            option.IsChecked == true && option.IsEnabled && option.IsVisible);
        if (selected is null) return;
        args.Handled = true;
        // Keyboard focus is still in transition when the preview event fires, so the corrective
        // focus request is queued.
        selected.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => selected.Focus()));
    }

    // Prepares the control on its first layout and subscribes once to its Loaded event.
    private static void OnControlSizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (sender is not Control control) return;
        // The Loaded flag is never reset, so the handler is attached exactly once per control.
        if (!(bool)control.GetValue(TrackedLoadProperty))
        {
            control.Loaded += OnControlLoaded;
            control.SetValue(TrackedLoadProperty, true);
        }
        // SizeChanged fires on every resize, so Prepare runs repeatedly.
        Prepare(control);
    }

    private static void OnControlLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is not Control control) return;
        Prepare(control);
        if (control is Window window)
            window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => AccessibilityAudit.Record(window)));
    }

    // Preparation is cheap and idempotent: a control may be prepared more than once.
    internal static void Prepare(Control control)
    {
        if (control is Window) HighContrastResources.Initialize();
        else HighContrastResources.PrepareCaption(control);
        // Once a ring style is set FocusVisualStyle is no longer null, so the compact or normal
        // choice made on first layout is kept through later resizes.
        if (control is not Window && control.Focusable && control.FocusVisualStyle is null)
            control.SetCurrentValue(FrameworkElement.FocusVisualStyleProperty,
                IsCompact(control) ? CompactFocusStyle : FocusStyle);
        // A panel holding only radio buttons of one group becomes a single tab stop with cycling
        // arrow navigation, unless its tab navigation is already set locally.
        if (control is RadioButton radio && VisualTreeHelper.GetParent(radio) is Panel group &&
            PresentationSource.FromVisual(radio)?.RootVisual is Window &&
            group.Children.Count > 1 && group.ReadLocalValue(KeyboardNavigation.TabNavigationProperty) == DependencyProperty.UnsetValue &&
            group.Children.Cast<UIElement>().All(child => child is RadioButton other && other.GroupName == radio.GroupName))
        {
            // Setting TabNavigation locally makes the unset check fail on later calls, so the
            // focus handler is added only once per group.
            KeyboardNavigation.SetTabNavigation(group, KeyboardNavigationMode.Once);
            KeyboardNavigation.SetDirectionalNavigation(group, KeyboardNavigationMode.Cycle);
            group.PreviewGotKeyboardFocus += OnRadioGroupPreviewGotFocus;
        }
        // String content made only of glyphs is rendered through a Glyph when the control has no
        // template of its own.
        if (control is ContentControl face && face.Content is string glyph && IsGlyph(glyph) &&
            face.ContentTemplate is null && face.ContentTemplateSelector is null)
            face.SetCurrentValue(ContentControl.ContentTemplateSelectorProperty, GlyphTemplates);
        UpdateName(control);
    }

    /// <summary>Exposes a control's visible text, or else its tooltip, as its Name.</summary>
    private static void UpdateName(Control control)
    {
        // Only a Name binding this class set is replaced. A readable Name from any other source is
        // left untouched.
        BindingBase? existing = BindingOperations.GetBindingBase(control, AutomationProperties.NameProperty);
        bool owned = existing != null && ReferenceEquals(existing, control.GetValue(OwnedNameProperty));
        if (!owned && IsReadable(AutomationProperties.GetName(control))) return;
        object? contentValue = control is HeaderedContentControl hcc ? hcc.Header
            : control is ContentControl cc ? cc.Content
            : control is HeaderedItemsControl hic ? hic.Header
            : null;
        // Watch the tooltip once per control so the name follows later changes.
        if (!(bool)control.GetValue(TrackedTooltipProperty))
        {
            // The descriptor keeps a reference to the control until RemoveValueChanged, so the
            // subscription is dropped on Unloaded and rebuilt on the next preparation.
            TooltipDescriptor.AddValueChanged(control, OnTooltipChanged);
            control.Unloaded += OnControlUnloaded;
            control.SetValue(TrackedTooltipProperty, true);
        }
        if (IsReadable(ReadText(contentValue)))
        {
            // With a non-string tooltip the name is bound to the visible content.
            if (control.ToolTip is not null and not string)
            {
                // Plain content controls bind Content; headered content and items controls bind
                // Header, resolved by name.
                var extended = new Binding(control is ContentControl and not HeaderedContentControl ? nameof(ContentControl.Content) : nameof(HeaderedItemsControl.Header))
                {
                    Source = control,
                    Converter = TooltipName
                };
                BindingOperations.SetBinding(control, AutomationProperties.NameProperty, extended);
                // Recording the exact binding lets a later call recognise it as owned by
                // reference.
                control.SetValue(OwnedNameProperty, extended);
            }
            else
            {
                // A Name binding from elsewhere is never cleared, only one this class set.
                if (owned) BindingOperations.ClearBinding(control, AutomationProperties.NameProperty);
                control.ClearValue(OwnedNameProperty);
            }
            return;
        }
        if (!IsReadable(ReadText(control.ToolTip)))
        {
            if (owned) BindingOperations.ClearBinding(control, AutomationProperties.NameProperty);
            control.ClearValue(OwnedNameProperty);
            return;
        }
        // Prefer the tooltip's text block, bound live; a block built from runs is bound run by run.
        TextBlock? helpText = FindTextBlock(control.ToolTip);
        BindingBase nameBinding;
        // TextBlock.Text stays empty while Inlines are used, so each Run's Text is bound and
        // joined by RunsName.
        if (helpText is not null && string.IsNullOrWhiteSpace(helpText.Text) && RunsOf(helpText.Inlines).Any())
        {
            var runsBinding = new MultiBinding { Converter = RunsName };
            foreach (Run run in RunsOf(helpText.Inlines))
                runsBinding.Bindings.Add(new Binding(nameof(Run.Text)) { Source = run });
            nameBinding = runsBinding;
        }
        else if (helpText is not null) nameBinding = new Binding(nameof(TextBlock.Text)) { Source = helpText };
        else nameBinding = new Binding(nameof(FrameworkElement.ToolTip)) { Source = control, Converter = TooltipName };
        BindingOperations.SetBinding(control, AutomationProperties.NameProperty, nameBinding);
        control.SetValue(OwnedNameProperty, nameBinding);
    }

    private static TextBlock? FindTextBlock(object? value)
    {
        // A text block without readable text ends the search for that branch.
        if (value is TextBlock block && IsReadable(BlockText(block))) return block;
        if (value is ContentControl content) return FindTextBlock(content.Content);
        if (value is Panel panel) foreach (object child in panel.Children)
            if (FindTextBlock(child) is TextBlock found) return found;
        return null;
    }

    private static void OnTooltipChanged(object? sender, EventArgs args)
    {
        if (sender is Control control) UpdateName(control);
    }

    private static void OnControlUnloaded(object sender, RoutedEventArgs args)
    {
        if (sender is not Control control) return;
        TooltipDescriptor.RemoveValueChanged(control, OnTooltipChanged);
        control.Unloaded -= OnControlUnloaded;
        control.SetValue(TrackedTooltipProperty, false);
    }

    // Text may be a plain string, a text block or text nested in a content control or panel.
    // TextBlock.Text is empty whenever Inlines is in use, so runs are read as well.
    internal static string ReadText(object? value)
    {
        // A panel yields the first readable child text, not a concatenation.
        if (value is string text) return text.Trim();
        if (value is TextBlock block) return BlockText(block).Trim();
        if (value is ContentControl content) return ReadText(content.Content);
        if (value is Panel panel)
            foreach (object child in panel.Children)
            {
                string inner = ReadText(child);
                if (IsReadable(inner)) return inner;
            }
        return string.Empty;
    }

    private static string BlockText(TextBlock block)
    {
        return !string.IsNullOrWhiteSpace(block.Text) ? block.Text : string.Concat(RunsOf(block.Inlines).Select(static run => run.Text));
    }

    private static System.Collections.Generic.IEnumerable<Run> RunsOf(InlineCollection inlines)
    {
        foreach (Inline inline in inlines)
        {
            if (inline is Run run) yield return run;
            else if (inline is Span span) foreach (Run inner in RunsOf(span.Inlines)) yield return inner;
        }
    }

    // Keep UIA Name free of type names and all-PUA glyph runs.
    private static bool IsReadable(string text)
    {
        // Rejects ToString output of objects without text, for example
        // "System.Windows.Controls.Image". At least one non-PUA letter or digit is needed: "OK"
        // passes, a lone icon glyph does not.
        if (string.IsNullOrWhiteSpace(text) || text.StartsWith("System.Windows.", StringComparison.Ordinal)) return false;
        foreach (char c in text)
            if (char.IsLetterOrDigit(c) && char.GetUnicodeCategory(c) != UnicodeCategory.PrivateUse) return true;
        return false;
    }

    // True when the string carries nothing but whitespace and Private Use Area codes - the shape
    // of a bare icon font glyph.
    private static bool IsGlyph(string text)
    {
        // Empty or whitespace-only text is not a glyph. Only Basic Multilingual Plane private-use
        // codes count; supplementary-plane ones are surrogate pairs with category Surrogate.
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (char c in text)
            if (!char.IsWhiteSpace(c) && char.GetUnicodeCategory(c) != UnicodeCategory.PrivateUse) return false;
        return true;
    }

    private static DataTemplate GlyphTemplate => _glyphTemplate ??= BuildGlyphTemplate();

    private static DataTemplate BuildGlyphTemplate()
    {
        var glyph = new FrameworkElementFactory(typeof(Glyph));
        // An empty Binding binds Text to the DataContext, which is the string content itself.
        glyph.SetBinding(TextBlock.TextProperty, new Binding());
        var template = new DataTemplate { VisualTree = glyph };
        // A sealed template cannot be modified and is shared by all controls.
        template.Seal();
        return template;
    }

    // Picks the Glyph template for glyph-only strings and leaves all other content to the default.
    private sealed class GlyphTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Returning null falls back to the default content presentation.
        /// </summary>
        public override DataTemplate? SelectTemplate(object item, DependencyObject container) =>
            item is string text && IsGlyph(text) ? GlyphTemplate : null;
    }

    private static readonly DataTemplateSelector GlyphTemplates = new GlyphTemplateSelector();

    /// <summary>The ring drawn 2 px outside the control's edge.</summary>
    private static Style FocusStyle => _focusStyle ??= BuildFocusStyle(-2);

    /// <summary>The ring drawn just inside a compact control's own edge.</summary>
    private static Style CompactFocusStyle => _compactFocusStyle ??= BuildFocusStyle(3);

    // ActualWidth is zero until the control is laid out; such a control is not treated as compact.
    private static bool IsCompact(FrameworkElement control) =>
        control.ActualWidth > 0 && control.ActualHeight > 0 &&
        (control.ActualWidth < CompactSize || control.ActualHeight < CompactSize);

    internal static Style FocusStyleFor(FrameworkElement element) =>
        IsCompact(element) ? CompactFocusStyle : FocusStyle;

    private static Style BuildFocusStyle(double inset)
    {
        var ring = new FrameworkElementFactory(typeof(FocusRing));
        // The margin moves the ring in or out by the inset; the ring also receives the inset to
        // shrink its corner radius accordingly.
        ring.SetValue(FrameworkElement.MarginProperty, new Thickness(inset));
        ring.SetValue(FocusRing.InsetProperty, inset);
        var template = new ControlTemplate(typeof(Control)) { VisualTree = ring };
        var style = new Style(typeof(Control));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Seal();
        return style;
    }
}

/// <summary>
/// The visible focus indicator: a dashed outline of device-pixel dashes along the element's edges.
/// Colour comes from the PrimaryBrush theme token when it reaches 3:1 against every background
/// and pane surface, otherwise from TextBrush, and finally SystemColors.WindowTextBrush. In high
/// contrast mode SystemColors.HighlightBrush is used.
/// </summary>
internal sealed class FocusRing : FrameworkElement
{
    internal static readonly DependencyProperty InsetProperty =
        DependencyProperty.Register(nameof(Inset), typeof(double), typeof(FocusRing), new PropertyMetadata(0d));

    // WCAG SC 1.4.11 non-text contrast.
    private const double MinimumContrast = 3;

    internal double Inset { get => (double)GetValue(InsetProperty); set => SetValue(InsetProperty, value); }
    internal Brush? Stroke { get; private set; }
    internal double StrokeThickness => 1;

    // One dash on, one off.
    internal DoubleCollection DashArray { get; } = [1, 1];

    public FocusRing()
    {
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        // The ring never takes mouse input away from the control beneath it.
        IsHitTestVisible = false;
        // Theme resources resolve through the element tree only once the ring is loaded.
        Loaded += (_, _) => Apply();
    }

    private double _radius;

    private void Apply()
    {
        Stroke = RingBrush();
        double radius = TryFindResource("ControlCornerRadius") is CornerRadius corner ? corner.TopLeft : 0;
        // The ring's radius is the theme radius less the inset: radius 4 with inset -2 gives 6
        // outside the edge, inset 3 gives 1, and radius 2 with inset 3 clamps to 0.
        _radius = radius > 0 ? Math.Max(0, radius - Inset) : 0;
        InvalidateVisual();
    }

    private Brush RingBrush()
    {
        if (SystemParameters.HighContrast) return SystemColors.HighlightBrush;
        // TryFindResource returns null rather than throwing when a key is missing.
        var text = TryFindResource("TextBrush") as Brush;
        // When neither surface key yields a colour, the list is empty and All is true, so the
        // accent is used. Only a solid accent is considered, blended over each surface before the
        // check.
        if (TryFindResource("PrimaryBrush") is SolidColorBrush accent &&
            new[] { "BackgroundBrush", "PaneBrush" }
                .SelectMany(key => SurfaceColors(TryFindResource(key) as Brush))
                .ToList()
                .All(surface => Contrast(Over(accent.Color, surface), surface) >= MinimumContrast))
            return accent;
        return text ?? SystemColors.WindowTextBrush;
    }

    // Solid brushes give their colour, gradients every stop colour.
    private static IEnumerable<System.Windows.Media.Color> SurfaceColors(Brush? brush) =>
        brush is SolidColorBrush solid ? [solid.Color] :
        brush is GradientBrush gradient ? [..gradient.GradientStops.Select(stop => stop.Color)] : [];

    private static System.Windows.Media.Color Over(System.Windows.Media.Color top, System.Windows.Media.Color bottom)
    {
        double alpha = top.A / 255.0;
        // Standard alpha blend per channel: an accent with A = 128 (alpha about 0.502) over black
        // turns channel 255 into round(128.0) = 128.
        byte Mix(byte a, byte b) => (byte)Math.Round((a * alpha) + (b * (1 - alpha)));
        return System.Windows.Media.Color.FromRgb(Mix(top.R, bottom.R), Mix(top.G, bottom.G), Mix(top.B, bottom.B));
    }

    private static double Contrast(System.Windows.Media.Color a, System.Windows.Media.Color b)
    {
        double la = Luminance(a);
        double lb = Luminance(b);
        // Ratio ranges from 1 to 21; white against black gives (1 + 0.05) / (0 + 0.05) = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    // WCAG 2.x relative luminance; alpha is ignored.
    private static double Luminance(System.Windows.Media.Color color)
    {
        double Channel(byte value)
        {
            double c = value / 255.0;
            // sRGB linearisation; channel values at or below the threshold lie on the linear
            // segment.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return (0.2126 * Channel(color.R)) + (0.7152 * Channel(color.G)) + (0.0722 * Channel(color.B));
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Stroke is null) return;
        // One device pixel per dash cell, expressed in DIPs.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double w = StrokeThickness / dpi.DpiScaleX;
        double h = StrokeThickness / dpi.DpiScaleY;
        // At 150 % scaling DpiScaleX is 1.5, so a cell is about 0.667 DIP wide and a 30 DIP wide
        // ring holds round(30 / 0.667) = 45 columns.
        int cols = (int)Math.Round(ActualWidth / w);
        int rows = (int)Math.Round(ActualHeight / h);
        // Fewer than three cells leaves no room for side runs between the top and bottom rows, so
        // nothing is drawn.
        if (cols < 3 || rows < 3) return;
        int corner = _radius > 0 ? 1 : 0; // rounded themes leave the corner cells empty
        // With the dash array [1, 1] the period is 2 cells; fractional dash lengths are truncated
        // by the cast.
        int step = (int)(DashArray[0] + DashArray[1]); // one dash period
        for (int i = corner; i < cols - corner; i += step)
        {
            dc.DrawRectangle(Stroke, null, new Rect(i * w, 0, w, h));
            dc.DrawRectangle(Stroke, null, new Rect(i * w, (rows - 1) * h, w, h));
        }
        // The side columns start below the top row and stop above the bottom row, which the
        // horizontal pass already fills.
        for (int j = 1 + corner + 1; j < rows - 1 - corner; j += step)
        {
            dc.DrawRectangle(Stroke, null, new Rect(0, j * h, w, h));
            dc.DrawRectangle(Stroke, null, new Rect((cols - 1) * w, j * h, w, h));
        }
    }
}

/// <summary>
/// Text block for toolbar and caption glyphs. It takes the implicit TextBlock style when no style
/// is set locally and it is not part of a template, and it is hidden from the UIA control and
/// content views so the hosting control's Name speaks for it.
/// </summary>
public sealed class Glyph : TextBlock
{
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Implicit styles are keyed by exact type, so a Glyph would not pick up the TextBlock
        // style without this reference.
        if (TemplatedParent is null &&
            ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
            SetResourceReference(FrameworkElement.StyleProperty, typeof(TextBlock));
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
        new GlyphAutomationPeer(this);

    private sealed class GlyphAutomationPeer : System.Windows.Automation.Peers.TextBlockAutomationPeer
    {
        internal GlyphAutomationPeer(TextBlock owner) : base(owner) { }
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
    }
}
