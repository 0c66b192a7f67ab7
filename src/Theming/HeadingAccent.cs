/*
 * Gives a TextBlock the AccentLogo resource as its foreground and an effect computed from that
 * foreground, switched by the attached Enabled property. The TextBlock's Effect is bound to its
 * own Foreground through HeadingBevelConverter. The converter receives the TextBlock itself as its
 * parameter and returns Bevel.For with the font size. Loaded and SizeChanged make the binding
 * evaluate again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TorriTor.Theming;

public static class HeadingAccent
	{
	public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
		"Enabled",
		typeof(bool),
		typeof(HeadingAccent),
		new PropertyMetadata(false, OnEnabledChanged));

	public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

	public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

	private static readonly IValueConverter Converter = new HeadingBevelConverter();

	private static void OnEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
		{
		// Elements other than TextBlock are ignored, so setting the property on them does nothing.
		if(element is not TextBlock text)
			{
			return;
			}
		// Handlers are detached first, so setting true twice does not attach them twice.
		text.Loaded -= RefreshBevel;
		text.SizeChanged -= RefreshBevel;
		if(!(bool)args.NewValue)
			{
			// Turning it off clears only local values, which lets styles or inherited values apply
			// again.
			text.ClearValue(TextBlock.ForegroundProperty);
			text.ClearValue(UIElement.EffectProperty);
			return;
			}
		text.SetResourceReference(TextBlock.ForegroundProperty, "AccentLogo");
		text.SetBinding(UIElement.EffectProperty, new Binding("Foreground")
			{
			RelativeSource = RelativeSource.Self,
			Converter = Converter,
			ConverterParameter = text
			});
		text.Loaded += RefreshBevel;
		text.SizeChanged += RefreshBevel;
		}

	private static void RefreshBevel(object sender, RoutedEventArgs args)
		{
		var text = (TextBlock)sender;
		// UpdateTarget runs the converter again, so size changes reach the effect even when
		// Foreground itself did not change.
		text.GetBindingExpression(UIElement.EffectProperty)?.UpdateTarget();
		}

	private sealed class HeadingBevelConverter : IValueConverter
		{
		/// <summary>
		/// Returns null, which leaves no effect, under high contrast, for a brush that is not
		/// solid, or when the parameter is not a TextBlock.
		/// </summary>
		public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
			=> SystemParameters.HighContrast
				|| value is not SolidColorBrush
				|| parameter is not TextBlock text
				? null
				: Bevel.For(text, text.FontSize);

		public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
			=> Binding.DoNothing;
		}
	}
