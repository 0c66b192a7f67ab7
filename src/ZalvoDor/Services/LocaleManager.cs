using System.Globalization;
using System.Windows;

namespace ZalvoDor.Services;

/// The program's texts: English defines every key; the chosen language overlays it, switching live.
internal static class LocaleManager
{
    private const string LanguageSetting = "Language";
    private static readonly object Gate = new();
    private static ResourceDictionary? _english, _translation;

    public static Locale Current { get; private set; } = Locale.EnUS;

    private static readonly string[] CultureNames =
    [
        "en-US", "bn", "cs-CZ", "de", "es", "fr", "hu-HU", "it-IT", "ja-JP", "kk-KZ", "pl-PL", "ru-RU",
        "nb-NO", "pt-BR", "tr-TR", "uk-UA", "vi-VN", "zh-CN", "zh-TW", "sl-SI",
    ];

    public static string CultureName(Locale locale) => CultureNames[(int)locale];

    /// The current language's text for a key, else the English one, else the key itself: never blank.
    public static string Loc(string key)
    {
        if (Application.Current?.TryFindResource(key) is string text && text.Length > 0) return text;
        return English()[key] is string english && english.Length > 0 ? english : key;
    }

    /// Applies the saved language (English when none is saved).
    public static void Initialize()
    {
        Apply(Enum.TryParse(Settings.Get(LanguageSetting), out Locale saved) && Enum.IsDefined(saved) ? saved : Locale.EnUS, save: false);
    }

    public static void Apply(Locale locale) => Apply(locale, save: true);

    private static void Apply(Locale locale, bool save)
    {
        ResourceDictionary english = English();
        var merged = Application.Current.Resources.MergedDictionaries;
        if (!merged.Contains(english)) merged.Insert(0, english);
        ResourceDictionary? next = locale == Locale.EnUS ? null : Translation(locale, english);
        if (_translation is not null) merged.Remove(_translation);
        if (next is not null) merged.Insert(merged.IndexOf(english) + 1, next);
        _translation = next;
        Current = locale;
        CultureInfo culture = CultureInfo.GetCultureInfo(CultureName(locale));
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        if (save) Settings.Set(LanguageSetting, locale.ToString());
    }

    private static ResourceDictionary English()
    {
        lock (Gate)
            return _english ??= new ResourceDictionary { Source = new Uri("pack://application:,,,/ZalvoDor;component/ZalvoDor/Strings/en-US.xaml", UriKind.Absolute) };
    }

    /// Reads a translation strictly: only keys that English has; a missing text falls back to English per key.
    private static ResourceDictionary? Translation(Locale locale, ResourceDictionary english)
    {
        System.Windows.Resources.StreamResourceInfo? info;
        // A language without a file of its own throws rather than returning null; it reads as English.
        try { info = Application.GetResourceStream(new Uri($"ZalvoDor/Strings/{CultureName(locale)}.xaml", UriKind.Relative)); }
        catch (IOException) { return null; }
        if (info is null) return null;
        using Stream stream = info.Stream;
        HashSet<string> keys = english.Keys.OfType<string>().ToHashSet(StringComparer.Ordinal);
        ResourceDictionary dictionary = new();
        foreach (var (key, value) in TranslationFileReader.Read(stream, keys))
            if (value is not string text || text.Length > 0) dictionary[key] = value;
        return dictionary;
    }
}
