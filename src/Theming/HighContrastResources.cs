/*
 * Swaps a set of the application's theme resources for system colour brushes while Windows high
 * contrast is on, and puts them back when it is off. Refresh builds one overlay dictionary that
 * maps theme keys to the window, window text, highlight and highlight text brushes, plus zero
 * thicknesses and opacities. Publish writes that overlay into Application.Resources and remembers
 * each key's earlier value. Restore undoes only the keys that still hold the overlay's objects.
 * Initialize follows system parameter changes after its first call. The inherited IsActive flag
 * marks windows while the overlay is live, and PrepareCaption adds triggers that read it to the
 * two chrome button styles.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TorriTor.Accessibility;

public static class HighContrastResources
	{
	/// <summary>
	/// The flag inherits, so setting it on a Window reaches every element below it, and the caption
	/// style triggers test it there.
	/// </summary>
	public static readonly DependencyProperty IsActiveProperty = DependencyProperty.RegisterAttached(
		"IsActive",
		typeof(bool),
		typeof(HighContrastResources),
		new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

	public static bool GetIsActive(DependencyObject element) => (bool)element.GetValue(IsActiveProperty);

	public static void SetIsActive(DependencyObject element, bool value) => element.SetValue(IsActiveProperty, value);

	/// <summary>
	/// Maps each chrome base style to its derived style; every control using the same base shares
	/// one derived style.
	/// </summary>
	private static readonly Dictionary<Style, Style> CaptionStyles = [];
	/// <summary>
	/// Holds the derived styles, so a control already switched to one is left alone on later calls.
	/// </summary>
	private static readonly HashSet<Style> PreparedStyles = [];
	/// <summary>
	/// Holds the value each overlaid key had before the first Publish, or UnsetValue when the key
	/// did not exist.
	/// </summary>
	private static readonly Dictionary<string, object> Originals = [];
	private static bool _initialized;
	private static ResourceDictionary? _overlay;
	/// <summary>
	/// The dictionary the overlay was written into; it is compared by reference to notice that
	/// Application.Resources has been replaced.
	/// </summary>
	private static ResourceDictionary? _owner;

	internal static void Initialize()
		{
		// The guard stops repeated calls from subscribing the handler again, while every call
		// still refreshes.
		if(!_initialized)
			{
			_initialized = true;
			SystemParameters.StaticPropertyChanged += OnSystemColorsChanged;
			}
		Refresh();
		}

	internal static void PrepareCaption(Control control)
		{
		var style = control.Style;
		if(style is null || PreparedStyles.Contains(style))
			{
			return;
			}
		var application = Application.Current;
		if(application is null)
			{
			return;
			}
		var standard = application.TryFindResource("ChromeButton");
		// Only a style that is exactly the ChromeButton or ChromeCloseButton resource is changed;
		// other styles, including ones based on these, are left as they are.
		if(!ReferenceEquals(style, standard) && !ReferenceEquals(style, application.TryFindResource("ChromeCloseButton")))
			{
			return;
			}
		if(!CaptionStyles.TryGetValue(style, out var captionStyle))
			{
			// The new style is based on the original, so its setters and triggers remain and only
			// the added triggers change behaviour.
			captionStyle = new Style(style.TargetType, style);
			var triggerProperties = new List<DependencyProperty>
				{
				UIElement.IsMouseOverProperty,
				ButtonBase.IsPressedProperty
				};
			// The type and its fields are looked up by name; if either is absent, only the
			// mouse-over and pressed triggers are added.
			var snapLayouts = typeof(HighContrastResources).Assembly.GetType("TorriTor.Windowing.SnapLayouts");
			foreach(var name in new[] { "IsHoveredProperty", "IsPressedProperty", })
				{
				if(snapLayouts?.GetField(name)?.GetValue(null) is DependencyProperty property)
					{
					triggerProperties.Add(property);
					}
				}
			foreach(var property in triggerProperties)
				{
				// Each trigger needs IsActive and one state together. For example, IsActive true
				// with IsMouseOver true sets Foreground to the system highlight text brush, which
				// is looked up dynamically so later colour changes reach it.
				var trigger = new MultiTrigger();
				trigger.Conditions.Add(new Condition(IsActiveProperty, true));
				trigger.Conditions.Add(new Condition(property, true));
				trigger.Setters.Add(new Setter(
					Control.ForegroundProperty,
					new DynamicResourceExtension(SystemColors.HighlightTextBrushKey)));
				captionStyle.Triggers.Add(trigger);
				}
			CaptionStyles.Add(style, captionStyle);
			PreparedStyles.Add(captionStyle);
			}
		control.Style = captionStyle;
		}

	private static void OnSystemColorsChanged(object? sender, PropertyChangedEventArgs args)
		{
		var application = Application.Current;
		if(application is null || application.Dispatcher.HasShutdownStarted)
			{
			return;
			}
		// Deferred to the dispatcher and run as Restore then Refresh. Restore drops the cached
		// overlay, so Refresh builds a new one from the current system brushes instead of
		// publishing the old one again.
		application.Dispatcher.BeginInvoke(new Action(() =>
			{
			Restore();
			Refresh();
			}));
		}

	private static void Refresh()
		{
		if(Application.Current is null)
			{
			return;
			}
		Refresh(
			SystemParameters.HighContrast,
			SystemColors.WindowBrush,
			SystemColors.WindowTextBrush,
			SystemColors.HighlightBrush,
			SystemColors.HighlightTextBrush);
		}

	internal static void Refresh(
		bool highContrast,
		Brush windowBrush,
		Brush windowTextBrush,
		Brush highlightBrush,
		Brush highlightTextBrush)
		{
		var application = Application.Current;
		if(application is null)
			{
			return;
			}
		// When the application's resource dictionary has been replaced, the old one is restored
		// first and the new one becomes the target.
		if(!ReferenceEquals(_owner, application.Resources))
			{
			Restore();
			_owner = application.Resources;
			}
		if(!highContrast)
			{
			Restore();
			return;
			}
		// An existing overlay is published again instead of rebuilt, and the brushes passed in are
		// then not used. This marks windows opened since and rewrites keys that others changed.
		if(_overlay is not null)
			{
			Publish();
			return;
			}

		var dictionary = new ResourceDictionary();
		// Writes through the indexer, so a key listed twice keeps the last brush instead of
		// throwing.
		void Add(Brush brush, params string[] keys)
			{
			foreach(var key in keys)
				{
				dictionary[key] = brush;
				}
			}

		Add(
			windowBrush,
			"BackgroundBrush",
			"SurfaceBrush",
			"PaneBrush",
			"ContentPaneBrush",
			"ScanContentPaneBrush",
			"TableHeaderBrush",
			"TitleBarBrush",
			"FooterBackgroundBrush",
			"OverlayWindowBrush",
			"MenuBackgroundBrush",
			"BgFlyout",
			"SidebarPaneBrush",
			"FileDialogPaneBrush",
			"ComboFieldBrush",
			"ComboFieldHoverBrush",
			"ComboPopupBrush",
			"ComboButtonBrush",
			"ComboButtonHoverBrush",
			"DropdownArrowBrush",
			"DialogTitleBarBrush",
			"RowAltBrush",
			"RowHoverBrush",
			"SurfaceHoverBrush",
			"OutlinePressedBrush");
		Add(
			windowBrush,
			"AboutPanelBrush",
			"EditorPaneBrush",
			"InputFieldBrush",
			"KeyCapBrush",
			"CalendarEvenColumnBrush",
			"CalendarOddColumnBrush",
			"CalendarEvenHeaderBrush",
			"CalendarOddHeaderBrush",
			"CalendarOutsideMonthBrush",
			"CalendarWeekendBrush",
			"CalendarWeekendHeaderBrush",
			"CalendarDayHoverBrush",
			"CalendarWeekendHoverBrush",
			"GraphCanvasBrush",
			"ListPaneBrush",
			"OutlineFaceBrush",
			"TextFieldBrush",
			"SearchFieldBrush",
			"ScrollTrackBrush",
			"RadioWellBrush",
			"ChipFaceBrush",
			"ChipHoverBrush",
			"ChipBrush",
			"ConsoleSurfaceBrush",
			"ReportCardBrush",
			"WatchLogBrush",
			"TableRowBrush",
			"TopologyNodeBrush",
			"TopologyNodeHoverBrush",
			"EditorBackgroundBrush",
			"TerminalBackgroundBrush",
			"ToolContentBrush",
			"ToolTreeBrush",
			"SolidBackgroundBrush",
			"TabInactiveBrush",
			"TabSeamPatchBrush",
			"SidebarRailBrush",
			"ComparisonBarBrush",
			"ComparisonBarHoverBrush",
			"AnnotationBarBrush",
			"KeyboardKeyBrush",
			"TabActiveBrush",
			"BgCanvas",
			"BgRecentPanel",
			"BgDragHandle",
			"FooterZoomSurfaceBrush",
			"FooterZoomClosedBrush",
			"SortButtonBrush",
			"MonitorCellBrush",
			"MonitorHoverBrush");
		Add(
			windowTextBrush,
			"TextBrush",
			"MutedTextBrush",
			"DimTextBrush",
			"ChromeTextBrush",
			"MenuTextBrush",
			"TextFooter",
			"FilenameBrush",
			"CaptionTextBrush",
			"DialogCaptionTextBrush",
			"OverlayCloseBrush",
			"CaptionGlyphBrush",
			"ComboTextBrush",
			"OutlineRestBrush",
			"OutlineBtnBrush",
			"RadioAccent",
			"RadioHoverFgBrush",
			"ScrollThumbBrush",
			"ScrollThumbHoverBrush",
			"AccentLogo",
			"HeaderLineBrush",
			"CardBorderBrush",
			"PaneBorderBrush",
			"AppBorderBrush",
			"OverlayEdgeBrush",
			"OverlayRuleBrush",
			"InputBorderBrush",
			"InputHoverBrush",
			"MenuBorderBrush",
			"MenuSeparatorBrush",
			"ButtonEdgeBrush",
			"WindowEdgeBrush",
			"DialogFrameBrush",
			"SurfaceButtonEdgeBrush",
			"KsCatFile",
			"KsCatTools",
			"KsCatEdit",
			"KsCatNav",
			"KsCatView",
			"KsCatSearch",
			"KsCatHelp",
			"KsCatOcr",
			"KsCatAppt",
			"KsCatTabs");
		Add(
			windowTextBrush,
			"CaptionCloseBrush",
			"AboutCloseFg",
			"OutlineTextBrush",
			"TitleMetaBrush",
			"DatabaseActiveTextBrush",
			"DatabaseMetadataBrush",
			"InputEdgeBrush",
			"PaneEdgeBrush",
			"BarEdgeBrush",
			"BarSepBrush",
			"ChipEdgeBrush",
			"AboutPanelEdgeBrush",
			"ConsoleTextBrush",
			"ConsoleBorderBrush",
			"ReportMetricBrush",
			"TreeLineBrush",
			"TopologyNodeTextBrush",
			"TopologyNodeBorderBrush",
			"TopologyNodeHoverTextBrush",
			"TerminalForegroundBrush",
			"MonitorTextBrush",
			"MonitorMutedBrush",
			"ComparisonBarForegroundBrush",
			"AnnotationBarBorderBrush",
			"WindowFrameBrush",
			"FooterAccentBrush",
			"DropBorder");
		Add(
			highlightBrush,
			"PrimaryBrush",
			"PrimaryHoverBrush",
			"PrimaryPressedBrush",
			"PrimaryFillBaseBrush",
			"PrimaryFillBrush",
			"SelectionBg",
			"RowSelectedBrush",
			"SelectionAccent",
			"OutlineHoverBrush",
			"OutlineHoverFillBrush",
			"CaptionHoverBrush",
			"CaptionCloseHoverBrush",
			"CalendarViewSelectedBrush",
			"MenuHoverBrush");
		Add(
			highlightBrush,
			"DatabaseSelectionBrush",
			"TextSelectionBrush",
			"TabActiveRingBrush",
			"CheckBoxCheckedBackgroundBrush",
			"CheckBoxCheckedBrush",
			"FocusedPaneBrush",
			"SettingsOpenRowBg");
		Add(
			highlightTextBrush,
			"OnPrimaryBrush",
			"SelectionFg",
			"OutlineHoverTextBrush",
			"ComboHighlightTextBrush",
			"CaptionHoverTextBrush",
			"CaptionCloseHoverTextBrush",
			"MenuHoverTextBrush");
		Add(
			highlightTextBrush,
			"CaptionCloseHoverFgBrush",
			"AboutCloseHoverFg",
			"CaptionPressedTextBrush",
			"DatabaseSelectionTextBrush",
			"TextSelectionTextBrush",
			"GridSelectedTextBrush",
			"CheckMarkBrush",
			"CheckBoxCheckBrush",
			"OnOutlineBtnBrush");
		Add(Brushes.Transparent, "CaptionButtonBrush");
		// The window frame becomes a one pixel border and padding, and the margin and layered
		// frame thicknesses become zero.
		dictionary["WindowFrameThickness"] = new Thickness(1);
		dictionary["WindowFramePadding"] = new Thickness(1);
		foreach(var key in new[]
			{
			"WindowFrameMargin",
			"FrameOuterLightThickness",
			"FrameOuterDarkThickness",
			"FrameInnerLightThickness",
			"FrameInnerDarkThickness"
			})
			{
			dictionary[key] = new Thickness(0);
			}
		foreach(var key in new[]
			{
			"GrainOpacity",
			"PaneShadowOpacity",
			"BarShadowOpacity",
			"FlyoutShadowOpacity",
			"ShortcutShadowOpacity",
			"WordmarkShadowOpacity",
			"WordmarkEmbossOpacity",
			"WordmarkAccentShadowOpacity",
			"IconShadowOpacity",
			"AboutShadowOpacity",
			"SelectedTileShadowOpacity"
			})
			{
			// Stored as the double 0.0, so readers of these keys get a double rather than an int.
			dictionary[key] = 0.0;
			}
		_overlay = dictionary;
		Publish();
		}

	private static void Publish()
		{
		if(_owner is null || _overlay is null)
			{
			return;
			}
		// Only windows open at this moment are marked; a window created later is marked on the
		// next Publish.
		foreach(Window window in Application.Current.Windows)
			{
			SetIsActive(window, true);
			}
		// Keys are copied first because the indexer returns null both for an absent key and for a
		// stored null, and the saved state must tell these apart.
		var existing = new HashSet<object>();
		foreach(var key in _owner.Keys)
			{
			existing.Add(key);
			}
		foreach(string key in _overlay.Keys)
			{
			// Only the first value is saved, so a second Publish does not record the overlay's own
			// brushes as originals.
			if(!Originals.ContainsKey(key))
				{
				Originals[key] = existing.Contains(key) ? _owner[key] : DependencyProperty.UnsetValue;
				}
			_owner[key] = _overlay[key];
			}
		}

	private static void Restore()
		{
		if(Application.Current is not null)
			{
			foreach(Window window in Application.Current.Windows)
				{
				SetIsActive(window, false);
				}
			}
		if(_owner is not null && _overlay is not null)
			{
			foreach(var original in Originals)
				{
				// A key is reverted only while it still holds the overlay's object; a value set by
				// other code in the meantime is kept.
				if(ReferenceEquals(_owner[original.Key], _overlay[original.Key]))
					{
					// Keys that did not exist before are removed rather than set to UnsetValue.
					if(original.Value == DependencyProperty.UnsetValue)
						{
						_owner.Remove(original.Key);
						}
					else
						{
						_owner[original.Key] = original.Value;
						}
					}
				}
			}
		Originals.Clear();
		_overlay = null;
		}
	}
