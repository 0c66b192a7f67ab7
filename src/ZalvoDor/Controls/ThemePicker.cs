/*
 * Builds and toggles a context-menu flyout for choosing the app theme, an accent color for themes
 * that have accents, and the film grain overlay. Right-clicking the attached button toggles the
 * menu, and each opening rebuilds its content from ThemeManager's current state. A theme or accent
 * choice runs through an optional transition delegate, or a cross-fade of the window content, then
 * updates the window border and raises ThemeApplied. `_applying` is set during that work so a
 * Refresh call made meanwhile does not rebuild the menu. After a theme switch the accent strip is
 * replaced and slides in, and its dot brushes are cached per theme and accent.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using ZalvoDor.Services;
using Theme = ZalvoDor.Services.Theme;
using Point = System.Windows.Point;
using MediaColor = System.Windows.Media.Color;

namespace ZalvoDor.Controls;

/// <summary>
/// Flyout theme picker: a theme radio list plus an accent strip that slides out when
/// the active theme has color variants, and a film grain checkbox. Toggled by
/// right-clicking the button it is attached to.
/// </summary>
internal sealed class ThemePicker
{
    /// <summary>
    /// The order of this array is the top-to-bottom order of the theme radio buttons in the flyout.
    /// </summary>
    private static readonly Theme[] Themes =
    {
        Theme.Dark, Theme.Light, Theme.Black, Theme.SE98,
        Theme.Blood, Theme.Greed, Theme.Cyanotic, Theme.Ectoplasm, Theme.Decay,
        Theme.Malaise, Theme.Sepulchre, Theme.Delirium, Theme.Mourning,
    };

    /// <summary>
    /// Cache de brushes para os dots do strip de accents, por tema e accent. Congelados após criação.
    /// </summary>
    private static readonly Dictionary<(Theme Family, Accent Accent), Brush> AccentStripBrushes = new();
    /// <summary>
    /// Final width of the accent column; the slide-in animation grows the strip host from 0 to this
    /// value.
    /// </summary>
    private const double AccentStripWidth = 39;
    /// <summary>
    /// Duration, in milliseconds, of the accent strip's slide-in width animation.
    /// </summary>
    private const double AccentSlideMs = 170;
    private readonly Window _window;
    private readonly ContextMenu _menu;
    private readonly FrameworkElement _button;
    /// <summary>
    /// Passed to FlyoutPlacement.UsePane every time the menu opens.
    /// </summary>
    private readonly FrameworkElement _pane;
    // Delegates de transição do switch de tema/accent. null = fallback CrossFade
    // do conteúdo (interface principal).
    internal Action<Action>? ThemeChangeTransition { get; set; }
    internal Action<Action>? AccentChangeTransition { get; set; }
    // Chamado após aplicar o tema ou o accent.
    internal Action? ThemeApplied { get; set; }

    /// <summary>
    /// Radio buttons of the strip currently shown. The list is cleared whenever the strip is
    /// rebuilt or removed, so RingAccentStrip only updates live dots.
    /// </summary>
    private readonly List<RadioButton> _accentDots = new();
    /// <summary>
    /// Column-1 container of the accent strip; null while the current theme has no accents.
    /// </summary>
    private Grid? _accentHost;
    /// <summary>
    /// The checkbox from the latest Build, kept so ToggleFilmGrain can sync it when film grain is
    /// switched from outside the flyout.
    /// </summary>
    private CheckBox? _filmGrainCheck;
    /// <summary>
    /// True only while a theme or accent change is being applied; Refresh skips rebuilding while it
    /// is set.
    /// </summary>
    private bool _applying;

    internal ThemePicker(Window window, ContextMenu menu, FrameworkElement button, FrameworkElement contentPane)
    {
        _window = window;
        _menu = menu;
        _button = button;
        _pane = contentPane;
        // Without a button nothing opens the flyout on right-click; only direct Toggle calls do.
        if (_button is not null)
        {
            _button.ContextMenuOpening += (_, e) =>
            {
                // Marking the event handled cancels WPF's default context-menu opening, so Toggle
                // alone controls open, close and the fade-in.
                e.Handled = true;
                Toggle();
            };
        }
    }

    /// <summary>
    /// A supplied transition receives the apply action and is expected to invoke it. Otherwise the
    /// window content is cross-faded, which requires Window.Content to be a FrameworkElement or the
    /// cast throws.
    /// </summary>
    private void RunTransition(Action<Action>? transition, Action apply)
    {
        if (transition is not null) { transition(apply); return; }
        ThemeTransition.CrossFade((FrameworkElement)_window.Content, apply);
    }

    internal void Toggle()
    {
        if (_menu.IsOpen)
        {
            _menu.IsOpen = false;
            return;
        }
        // Rebuilt before opening so the checked theme, accent and film grain state match the
        // current settings.
        Build();
        FlyoutPlacement.UsePane(_pane, null);
        FlyoutPlacement.Attach(_menu, null);
        _menu.IsOpen = true;
        _menu.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }

    internal void ToggleFilmGrain()
    {
        // Flips the setting first, then mirrors the new value onto the checkbox if the flyout has
        // been built.
        FilmGrain.Set(!FilmGrain.Enabled);
        var cb = _filmGrainCheck;
        if (cb is null) { return; }
        cb.IsChecked = FilmGrain.Enabled;
    }

    internal void Refresh()
    {
        // Sem reabrir: o flyout fica aberto enquanto troca o tema
        if (_menu.IsOpen && !_applying) { Build(); }
    }

    private void Build()
    {
        // Clearing drops the previous panel, so the old strip host and dot list are reset with it.
        _menu.Items.Clear();
        _accentHost = null;
        _accentDots.Clear();

        // Column 0 holds the theme list and column 1 the accent strip; row 1 is the footer
        // spanning both columns.
        var panel = new Grid { Margin = new Thickness(12, 10, 2, 10) };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var col = new StackPanel();
        Grid.SetColumn(col, 0);
        panel.Children.Add(col);
        foreach (var theme in Themes)
        {
            var item = new RadioButton();
            item.Content = ThemeLabel(theme);
            item.Tag = theme;
            item.GroupName = "ThemeGroup";
            item.Style = (Style)_window.FindResource("ThemeRadio");
            // IsChecked is set before the Checked handler is attached, so marking the current
            // theme does not trigger a theme change.
            item.IsChecked = ThemeManager.Current == theme;
            // The handler captures this build's panel, so ReplaceAccentStrip swaps the strip
            // inside the flyout being shown.
            item.Checked += (_, _) => Theme_Checked(panel, theme);
            col.Children.Add(item);
        }

        if (HasAccents(ThemeManager.Current))
        {
            _accentHost = BuildAccentStrip(ThemeManager.Current);
            panel.Children.Add(_accentHost);
        }

        // Rodapé: separador com bordas esmaecidas e o checkbox de Film Grain.
        var footer = new StackPanel();
        Grid.SetRow(footer, 1);
        Grid.SetColumnSpan(footer, 2);
        var footerSep = new Border
        {
            Height = 1, Margin = new Thickness(0, 0, 9, 8), Opacity = 0.18,
            IsHitTestVisible = false,
            OpacityMask = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                GradientStops =
                {
                    new GradientStop(Colors.Transparent, 0),
                    new GradientStop(Colors.Black, 0.15),
                    new GradientStop(Colors.Black, 0.85),
                    new GradientStop(Colors.Transparent, 1),
                },
            },
        };
        // A resource reference rather than a fixed brush keeps the footer line in step with later
        // theme changes without a rebuild.
        footerSep.SetResourceReference(Border.BackgroundProperty, "TextBrush");
        footer.Children.Add(footerSep);

        var filmGrain = new CheckBox
        {
            Style = (Style)_window.FindResource("ThemeCheck"),
            IsChecked = FilmGrain.Enabled,
            Margin = new Thickness(0),
        };
        filmGrain.SetResourceReference(ContentControl.ContentProperty, "Str_Theme_FilmGrain");
        // Click, not Checked, is used so that setting IsChecked from ToggleFilmGrain does not call
        // FilmGrain.Set a second time.
        filmGrain.Click += (_, _) => FilmGrain.Set(filmGrain.IsChecked.GetValueOrDefault());
        // The tooltip is fixed at build time; if the string resource is missing, the null
        // concatenates as empty and only the shortcut text remains.
        filmGrain.ToolTip = (_window.TryFindResource("Str_Theme_FilmGrain") as string) + " (Alt+Shift+G)";
        _filmGrainCheck = filmGrain;
        footer.Children.Add(filmGrain);
        panel.Children.Add(footer);

        _menu.Items.Add(panel);
    }

    private void Theme_Checked(Grid panel, Theme theme)
    {
        // Re-checking the theme that is already active does nothing, so no transition or strip
        // rebuild occurs.
        if (theme == ThemeManager.Current) { return; }
        // The flag is cleared in finally, so an exception thrown by the apply action cannot leave
        // Refresh permanently disabled.
        _applying = true;
        try
        {
            RunTransition(ThemeChangeTransition, () => { ThemeManager.Apply(theme); DwmChrome.SetThemeBorder(_window); ThemeApplied?.Invoke(); });
        }
        finally
        {
            _applying = false;
        }

        // Runs after the transition call returns and replaces the strip with the new theme's
        // accents, or removes it if the theme has none.
        ReplaceAccentStrip(panel, theme, animate: true);
    }

    private void ReplaceAccentStrip(Grid panel, Theme family, bool animate)
    {
        // The old strip is always removed before checking the new family, so switching to a theme
        // without accents leaves column 1 empty.
        if (_accentHost is not null) { panel.Children.Remove(_accentHost); }
        _accentHost = null;
        _accentDots.Clear();
        if (!HasAccents(family)) { return; }
        _accentHost = BuildAccentStrip(family);
        panel.Children.Add(_accentHost);
        if (!animate) { return; }
        // Slides it out sideways (width 0 → stripWidth).
        {
            // The host starts at width 0 with clipping, so the dots are revealed gradually as the
            // width grows rather than overflowing.
            _accentHost.Width = 0;
            _accentHost.ClipToBounds = true;
            var anim = new DoubleAnimation(0, AccentStripWidth, TimeSpan.FromMilliseconds(AccentSlideMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            // On completion the animation is removed and a local Width is set, because an active
            // animation would otherwise hold the value. The null check covers the case where a
            // later switch has already removed the strip.
            anim.Completed += (_, _) =>
            {
                if (_accentHost is null) { return; }
                _accentHost.BeginAnimation(FrameworkElement.WidthProperty, null);
                _accentHost.Width = AccentStripWidth;
            };
            _accentHost.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }
    }

    private Grid BuildAccentStrip(Theme family)
    {
        // The host holds a left-edge separator line and the grid of accent radio buttons.
        var host = new Grid { Width = AccentStripWidth };
        Grid.SetColumn(host, 1);

        var separator = new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 6) };
        separator.SetResourceReference(Border.BackgroundProperty, "MenuBorderBrush");
        host.Children.Add(separator);

        var strip = new Grid { Margin = new Thickness(7, 6, 2, 6) };
        // Tab keeps focus inside the strip, and arrow keys cycle from the last dot back to the
        // first.
        KeyboardNavigation.SetTabNavigation(strip, KeyboardNavigationMode.Contained);
        KeyboardNavigation.SetDirectionalNavigation(strip, KeyboardNavigationMode.Cycle);

        var colors = StripColors(family);
        for (int i = 0; i < colors.Length; i++)
        {
            // Star rows split the strip's height equally, so the eight dots stretch to match the
            // height of the theme list beside them.
            strip.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var (accent, flatHex) = colors[i];
            var dot = new Border
            {
                Style = (Style)_window.FindResource("AccentDot"),
                Margin = new Thickness(0),
                Width = 26,
                // Stretch vertical (sem Height fixo): enche a slot da Grid; as Star-rows
                // mantêm o espaçamento.
                Height = double.NaN,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = AccentStripBrush(family, accent, flatHex),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(),
            };
            // The dot for the family's stored accent starts with a ring; RingAccentStrip later
            // recomputes rings for all dots.
            if (ThemeManager.AccentChoiceFor(family) == accent)
                dot.BorderBrush = _window.TryFindResource("TextBrush") as Brush;

            // Template keeps the native RadioButton's "checked" keyboard selection/focus.
            var dotPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            dotPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            dotPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            // The template is just a stretched ContentPresenter, so the radio button draws only
            // its dot while keeping radio grouping, checking and focus.
            var option = new RadioButton
            {
                Tag = accent,
                GroupName = "ThemeAccentGroup",
                Content = dot,
                Width = 26,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, i == colors.Length - 1 ? 0 : 8),
                IsChecked = ThemeManager.AccentChoiceFor(family) == accent,
                FocusVisualStyle = null,
                Template = new ControlTemplate(typeof(RadioButton)) { VisualTree = dotPresenter },
            };
            // The screen-reader name comes from a Str_Color_ resource, for example Str_Color_Red,
            // falling back to the enum name.
            AutomationProperties.SetName(option, _window.TryFindResource("Str_Color_" + accent.ToString()) as string ?? accent.ToString());
            // Hover and focus changes re-evaluate every dot, not only this one, so rings and
            // scaling stay consistent across the strip.
            option.MouseEnter += (_, _) => RingAccentStrip(family);
            option.MouseLeave += (_, _) => RingAccentStrip(family);
            option.GotKeyboardFocus += (_, _) => RingAccentStrip(family);
            option.LostKeyboardFocus += (_, _) => RingAccentStrip(family);
            option.Checked += (_, _) =>
            {
                // Skips the change when IsChecked is set to an accent that is already active, for
                // example by RingAccentStrip.
                if (ThemeManager.AccentChoiceFor(family) == accent) { return; }
                _applying = true;
                try
                {
                    RunTransition(AccentChangeTransition, () => { ThemeManager.ApplyAccent(family, accent); DwmChrome.SetThemeBorder(_window); ThemeApplied?.Invoke(); });
                }
                finally
                {
                    _applying = false;
                }
                // Called after the apply so the ring follows the newly stored accent.
                RingAccentStrip(family);
            };

            _accentDots.Add(option);
            Grid.SetRow(option, i);
            strip.Children.Add(option);
        }

        host.Children.Add(strip);
        return host;
    }

    /// <summary>
    /// Only these four themes get an accent strip; every other theme shows the theme list alone.
    /// </summary>
    private static bool HasAccents(Theme theme)
        => theme is Theme.Dark or Theme.Light or Theme.Black or Theme.SE98;

    /// <summary>
    /// SE98 uses the resource key Str_Theme_98SE and the fallback text "98SE"; other themes use
    /// Str_Theme_ plus the enum name, or the bare name.
    /// </summary>
    private object ThemeLabel(Theme theme)
        => _window.TryFindResource(theme == Theme.SE98 ? "Str_Theme_98SE" : "Str_Theme_" + theme.ToString()) ?? (theme == Theme.SE98 ? "98SE" : theme.ToString());

    private void RingAccentStrip(Theme family)
    {
        // The stored accent decides which dot is checked; hover and focus only add a ring, not a
        // selection.
        var active = ThemeManager.AccentChoiceFor(family);
        var textBrush = _window.TryFindResource("TextBrush") as Brush;
        foreach (var item in _accentDots)
        {
            var dot = (Border)item.Content;
            bool on = item.Tag is Accent a && a == active;
            item.IsChecked = on;
            // A dot is ringed when hovered, focused, or active, and is transparent otherwise.
            dot.BorderBrush = (item.IsMouseOver || item.IsKeyboardFocusWithin) || on ? textBrush : Brushes.Transparent;
            // Hover scaling and shadow are off for SE98, so its dots only change their ring.
            bool hover = item.IsMouseOver && family != Theme.SE98;
            if (dot.RenderTransform is ScaleTransform scale)
            {
                // Hover grows the dot by 6% horizontally and 3% vertically over 100 ms, and
                // animates back to 1 from wherever the scale currently is.
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(hover ? 1.06 : 1, TimeSpan.FromMilliseconds(100)));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(hover ? 1.03 : 1, TimeSpan.FromMilliseconds(100)));
            }
            dot.Effect = hover ? new DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 4, ShadowDepth = 1, Opacity = 0.25 } : null;
        }
    }

    private static Brush AccentStripBrush(Theme family, Accent accent, string flatHex)
    {
        // Brushes are built once per theme and accent pair and reused across every later rebuild
        // of the strip.
        if (AccentStripBrushes.TryGetValue((family, accent), out var cached)) { return cached; }
        Brush brush = new SolidColorBrush((MediaColor)ColorConverter.ConvertFromString(flatHex));
        // O accent padrão usa o .xaml do próprio tema; os demais, o .xaml do accent. SE98 fica no hex flat.
        if (family != Theme.SE98)
        {
            // For example, the default accent on Dark reads Themes/Dark.xaml, while Red on Light
            // reads Themes/Accents/Light/Red.xaml.
            var file = accent == default(Accent) ? $"Themes/{family}.xaml" : $"Themes/Accents/{family}/{accent}.xaml";
            try
            {
                // The SelectionBg brush from that dictionary replaces the flat hex. If the entry
                // is missing, not a Brush, or loading throws, the flat hex is kept.
                if (new ResourceDictionary { Source = new Uri("pack://application:,,,/ZalvoDor/" + file) }["SelectionBg"] is Brush tb)
                {
                    // The dictionary's brush is cloned so that freezing affects only the copy used
                    // for the dot.
                    brush = tb.CloneCurrentValue();
                }
            }
            catch
            {
            }
        }
        // Freezing allows one cached brush to be shared by every strip built later.
        brush.Freeze();
        AccentStripBrushes[(family, accent)] = brush;
        return brush;
    }

    /// <summary>
    /// Each family has eight accent and hex pairs in the same order, and that order is the dots'
    /// top-to-bottom order. Any theme not listed, including Dark, gets the default set. The hex is
    /// the fallback color, and for SE98 it is the only color used.
    /// </summary>
    private static (Accent Accent, string Hex)[] StripColors(Theme family)
    {
        switch (family)
        {
            case Theme.Light:
                return [(Accent.Red, "#931A1A"), (Accent.Orange, "#C7710F"), (Accent.Yellow, "#EAD900"),
                        (Accent.Green, "#1B5E20"), (Accent.Teal, "#0D827E"), (Accent.Blue, "#18608E"),
                        (Accent.Purple, "#5A1690"), (Accent.Magenta, "#A60070")];
            case Theme.Black:
                return [(Accent.Red, "#FF2929"), (Accent.Orange, "#FF910A"), (Accent.Yellow, "#FFEB00"),
                        (Accent.Green, "#00FF66"), (Accent.Teal, "#0AFFE7"), (Accent.Blue, "#298DFF"),
                        (Accent.Purple, "#B829FF"), (Accent.Magenta, "#FF2BBD")];
            case Theme.SE98:
                return [(Accent.Red, "#800000"), (Accent.Orange, "#A05000"), (Accent.Yellow, "#EAD900"),
                        (Accent.Green, "#006000"), (Accent.Teal, "#008080"), (Accent.Blue, "#000080"),
                        (Accent.Purple, "#5A376E"), (Accent.Magenta, "#750052")];
            default:
                return [(Accent.Red, "#DD504B"), (Accent.Orange, "#E8962C"), (Accent.Yellow, "#EAD900"),
                        (Accent.Green, "#1EA54C"), (Accent.Teal, "#1FB8A8"), (Accent.Blue, "#4580D9"),
                        (Accent.Purple, "#B982E3"), (Accent.Magenta, "#FF52C9")];
        }
    }
}
