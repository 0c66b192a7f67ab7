using System.Windows;

namespace ZalvoDor.Services;

/// Swaps the theme and accent dictionaries inside App's merged dictionaries and remembers the choice.
internal static class ThemeManager
{
    private const string ThemeSetting = "Theme";
    private static ResourceDictionary? _theme, _accent;
    /// Accents chosen while running: they hold even when the settings are stubbed out (the theme dump).
    private static readonly Dictionary<Theme, Accent> Chosen = [];

    /// Settings access; the theme dump replaces these so that it leaves the user's settings alone.
    public static Func<string, string?> GetSetting { get; set; } = Settings.Get;
    public static Action<string, string?> SetSetting { get; set; } = Settings.Set;

    public static Theme Current { get; private set; } = Theme.Dark;

    public static event Action? ThemeChanged;

    /// Applies the saved theme and its accent, without writing the settings.
    public static void Initialize()
        => Apply(Enum.TryParse(GetSetting(ThemeSetting), out Theme saved) && Enum.IsDefined(saved) ? saved : Theme.Dark, save: false);

    public static void Apply(Theme theme) => Apply(theme, save: true);

    private static void Apply(Theme theme, bool save)
    {
        Current = theme;
        _theme = Swap(_theme, new ResourceDictionary { Source = Pack($"Themes/{theme}.xaml") });
        ApplyAccentDictionary();
        if (save) SetSetting(ThemeSetting, theme.ToString());
        ThemeChanged?.Invoke();
    }

    /// Stores the accent for a theme family and shows it at once when that family is current.
    public static void ApplyAccent(Theme family, Accent accent)
    {
        Chosen[family] = accent;
        SetSetting(AccentSetting(family), accent.ToString());
        if (family == Current && _theme is not null)
        {
            ApplyAccentDictionary();
            ThemeChanged?.Invoke();
        }
    }

    public static Accent AccentChoiceFor(Theme family)
        => Chosen.TryGetValue(family, out Accent chosen) ? chosen
            : Enum.TryParse(GetSetting(AccentSetting(family)), out Accent accent) && Enum.IsDefined(accent) ? accent : Accent.Green;

    private static string AccentSetting(Theme family) => "Accent." + family;

    /// Green is each theme's own colour; the other accents overlay the theme with their own file.
    private static void ApplyAccentDictionary()
    {
        Accent accent = AccentChoiceFor(Current);
        bool hasFiles = Current is Theme.Dark or Theme.Light or Theme.Black or Theme.SE98 && accent != Accent.Green;
        _accent = Swap(_accent, hasFiles ? new ResourceDictionary { Source = Pack($"Themes/Accents/{Current}/{accent}.xaml") } : null);
    }

    private static ResourceDictionary? Swap(ResourceDictionary? old, ResourceDictionary? next)
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        int at = old is null ? -1 : merged.IndexOf(old);
        if (at >= 0) merged.RemoveAt(at);
        if (next is not null)
        {
            if (at < 0) at = old == _accent && _theme is not null ? merged.IndexOf(_theme) + 1 : merged.Count;
            merged.Insert(Math.Clamp(at, 0, merged.Count), next);
        }
        return next;
    }

    private static Uri Pack(string path) => new($"pack://application:,,,/ZalvoDor;component/ZalvoDor/{path}", UriKind.Absolute);
}
