/*
 * Applies every theme and accent pair in turn, gathers every string key from the application's
 * merged resource dictionaries, and writes one line per key in the form "theme/accent key
 * description" with the value that key resolves to. The output file is UTF-8 with no byte order
 * mark. A failure writes the exception to a side file instead. Either way the application shuts
 * down with 0 or 1 as its exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

// Prints, for every theme and accent, the value each resource key resolves to.
internal static class SelfTestThemeDump
{
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--theme-dump") return false;

        var code = 1;
        try
        {
            // Replacing both setting hooks keeps ThemeManager from reading or storing a choice
            // while all combinations are cycled.
            ThemeManager.GetSetting = _ => null;
            ThemeManager.SetSetting = (_, _) => { };
            var lines = new List<string>();
            foreach (Theme theme in Enum.GetValues<Theme>())
                foreach (Accent accent in Enum.GetValues<Accent>())
                {
                    ThemeManager.ApplyAccent(theme, accent);
                    ThemeManager.Apply(theme);

                    // The ordinal SortedSet drops keys defined in more than one dictionary and
                    // gives a culture-independent order, so two dumps can be compared line by
                    // line.
                    var keys = new SortedSet<string>(StringComparer.Ordinal);
                    // Recurses into nested merged dictionaries; only string keys are kept, so
                    // entries keyed by anything else are left out.
                    void Collect(ResourceDictionary d)
                    {
                        foreach (var k in d.Keys)
                            if (k is string s) keys.Add(s);
                        foreach (var m in d.MergedDictionaries)
                            Collect(m);
                    }
                    foreach (var d in Application.Current.Resources.MergedDictionaries)
                        Collect(d);

                    // TryFindResource uses the application's normal lookup, so a key defined more
                    // than once shows the value the app would actually get.
                    foreach (var k in keys)
                        lines.Add($"{theme}/{accent} {k} {Describe(Application.Current.TryFindResource(k))}");
                }
            File.WriteAllLines(Path.GetFullPath(args[1]), lines, new UTF8Encoding(false));
            code = 0;
        }
        catch (Exception ex)
        {
            // The error file sits beside the requested path with ".error.txt" appended; no dump
            // file is written in this case.
            File.WriteAllText(Path.GetFullPath(args[1]) + ".error.txt", ex.ToString());
        }
        Application.Current.Shutdown(code);
        return true;
    }

    /// <summary>
    /// Common resource types are shown with their key properties, and anything else by its type
    /// name only; newlines in strings are escaped so each entry stays on one line.
    /// </summary>
    private static string Describe(object? value) => value switch
    {
        SolidColorBrush b                          => $"brush {b.Color} o{F(b.Opacity)}",
        GradientBrush gb                           => $"{gb.GetType().Name} {string.Join(",", gb.GradientStops.Select(s => $"{s.Color}@{F(s.Offset)}"))} o{F(gb.Opacity)}",
        Color c                                    => $"color {c}",
        double d                                   => $"double {F(d)}",
        bool b                                     => $"bool {b}",
        Thickness t                                => $"thickness {t}",
        CornerRadius r                             => $"radius {r}",
        GridLength g                               => $"gridlength {g}",
        Visibility v                               => $"visibility {v}",
        DropShadowEffect e                         => $"shadow {e.Color} b{F(e.BlurRadius)} d{F(e.ShadowDepth)} a{F(e.Direction)} o{F(e.Opacity)}",
        TranslateTransform tr                      => $"translate {F(tr.X)},{F(tr.Y)}",
        string s                                   => $"string {s.Replace("\n", "\\n")}",
        FontFamily f                               => $"font {f.Source}",
        null                                       => "null",
        _                                          => value.GetType().Name
    };

    /// <summary>
    /// Up to four decimals in invariant culture, with trailing zeros dropped: 0.5 gives "0.5", 1/3
    /// gives "0.3333", 2.0 gives "2".
    /// </summary>
    private static string F(double d) => d.ToString("0.####", CultureInfo.InvariantCulture);
}
