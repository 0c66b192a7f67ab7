using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace ZalvoDor.Services;

/// <summary>
/// The film-grain texture can be switched off in one click, and it is always
/// hidden while Windows high-contrast colours are active.
/// </summary>
static class FilmGrain {
    internal static bool Enabled { get; private set; } = true;

    /// <summary>
    /// Reads the stored preference and follows system parameter changes so a
    /// high-contrast switch while running re-publishes the grain state.
    /// </summary>
    internal static void Initialize() {
        // Any stored value other than "0" enables the grain.
        Enabled = ThemeManager.GetSetting("FilmGrain") != "0";
        // Removing first keeps repeated calls from subscribing twice.
        SystemParameters.StaticPropertyChanged -= OnSystemColorsChanged;
        SystemParameters.StaticPropertyChanged += OnSystemColorsChanged;
        Publish();
    }

    /// <summary>
    /// Hands the change to the application's dispatcher unless it is shutting down.
    /// </summary>
    static void OnSystemColorsChanged(object? sender, PropertyChangedEventArgs args) {
        Application? app = Application.Current;
        if (app is null || app.Dispatcher.HasShutdownStarted) return;
        // Publishing writes application resources, so it runs on the dispatcher.
        app.Dispatcher.BeginInvoke(Publish);
    }

    internal static void Set(bool enabled) {
        // An unchanged value skips storing the setting and reapplying the theme.
        if (enabled == Enabled) return;
        Enabled = enabled;
        ThemeManager.SetSetting("FilmGrain", enabled ? "1" : "0");
        Publish();
        ThemeManager.Apply(ThemeManager.Current);  // nodes referencing the grain
    }

    /// <summary>
    /// When the grain is visible the opacity override is removed; otherwise the
    /// opacity is forced to zero. Visibility is published separately.
    /// </summary>
    static void Publish() {
        ResourceDictionary? app = Application.Current?.Resources;
        if (app is null) return;
        bool visible = Enabled && !SystemParameters.HighContrast;
        // Removing the override lets the lookup fall back to any other definition of GrainOpacity.
        if (visible) app.Remove("GrainOpacity");
        else app["GrainOpacity"] = 0d;
        app["FilmGrainVisibility"] = visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
