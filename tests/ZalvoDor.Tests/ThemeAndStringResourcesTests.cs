using System.Text.RegularExpressions;
using ZalvoDor.Services;
using ZalvoDor.Shell;

namespace ZalvoDor.Tests;

/// The resource dictionaries read as text: every key the code asks for exists, and every theme file ThemeManager loads is there.
public sealed class ThemeAndStringResourcesTests
{
    private static readonly string Src = SourceTree.Src;
    private static readonly string Themes = Path.Combine(Src, "ZalvoDor", "Themes");

    private static List<string> Keys(string file) => Regex.Matches(File.ReadAllText(file), "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();

    private static IEnumerable<string> SourceFiles() => Directory.EnumerateFiles(Src, "*.*", SearchOption.AllDirectories)
        .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
            && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}")
            && !f.Contains($"{Path.DirectorySeparatorChar}Strings{Path.DirectorySeparatorChar}"));

    [Fact]
    public void EnglishHasEveryKeyTheCodeUsesOnceWithText()
    {
        var english = Keys(Path.Combine(Src, "ZalvoDor", "Strings", "en-US.xaml"));
        Assert.Empty(english.GroupBy(k => k).Where(g => g.Count() > 1).Select(g => g.Key));
        // A key without text, whether self-closed or holding only white space, fails.
        Assert.DoesNotMatch(@"<sys:String x:Key=""[^""]+""\s*/>|<sys:String x:Key=""[^""]+"">\s*</sys:String>", File.ReadAllText(Path.Combine(Src, "ZalvoDor", "Strings", "en-US.xaml")));

        // Any Str_ name in code or XAML counts as used. The final letter or digit skips prefixes
        // such as "Str_QrWarn_" that code completes at run time.
        var used = SourceFiles().SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\bStr_\w*[A-Za-z0-9]\b").Select(m => m.Value)).ToHashSet();
        string qrLink = File.ReadAllText(Path.Combine(Src, "EvriFen.Qr", "QrLink.cs"));
        // Warning names come from QrLink's warnings.Add calls and ["Name"] entries, and are
        // prefixed as the code does.
        var warnings = Regex.Matches(qrLink, @"warnings\.Add\(""(\w+)""\)|\[""(\w+)""\]").Select(m => m.Groups[1].Value + m.Groups[2].Value);
        used.UnionWith(warnings.Select(w => "Str_QrWarn_" + w));
        // Theme, accent and sidebar names form keys at run time. SE98 maps to Str_Theme_98SE.
        used.UnionWith(Enum.GetNames<Theme>().Select(t => "Str_Theme_" + (t == nameof(Theme.SE98) ? "98SE" : t)));
        used.UnionWith(Enum.GetNames<Accent>().Select(a => "Str_Color_" + a));
        used.UnionWith(Enum.GetNames<SidebarSide>().Select(s => "Str_Sidebar_" + s));

        // This guards the warning pattern: if it stopped matching, the check below would pass with
        // nothing to check.
        Assert.Contains("Str_QrWarn_HiddenCharacters", used);
        Assert.Empty(used.Except(english).Order());
    }

    /// The keys the code reads: theme keys that the code or Styles.xaml names and Styles.xaml does not define for all.
    /// The themes with accent files, and the accent without one, come from ThemeManager's rule.
    [Fact]
    public void EveryThemeAndAccentFileExistsAndDefinesTheKeysTheCodeReads()
    {
        string stylesFile = Path.Combine(Themes, "Styles.xaml");
        var styles = Keys(stylesFile);
        var themeKeys = Enum.GetValues<Theme>().ToDictionary(theme => theme, theme => Keys(Path.Combine(Themes, theme + ".xaml")));
        // The code searched is every source file outside Themes, plus Styles.xaml.
        string code = string.Concat(SourceFiles().Where(f => f == stylesFile || !f.StartsWith(Themes)).Select(File.ReadAllText));
        // A theme key counts as read when the code quotes it or names it as a resource and
        // Styles.xaml does not define it.
        var read = themeKeys.Values.SelectMany(keys => keys).Distinct().Except(styles)
            .Where(key => code.Contains($"\"{key}\"") || code.Contains($"Resource {key}}}")).ToList();
        Assert.Contains("SelectionBg", read);
        var rule = Regex.Match(File.ReadAllText(Path.Combine(Src, "ZalvoDor", "Services", "ThemeManager.cs")),
            @"hasFiles = Current is ([^&]+)&& accent != Accent\.(\w+);");
        var accented = Regex.Matches(rule.Groups[1].Value, @"Theme\.(\w+)").Select(m => Enum.Parse<Theme>(m.Groups[1].Value)).ToList();
        var own = Enum.Parse<Accent>(rule.Groups[2].Value);
        Assert.NotEmpty(accented);
        foreach (var (theme, keys) in themeKeys)
        {
            Assert.Empty(read.Except(keys));
            // Only these three keys may be in both a theme and Styles.xaml.
            Assert.Empty(keys.Intersect(styles).Except(["ControlCornerRadius", "UiFont", "HeadingFont"]));
            // The style dictionary reaches theme keys by DynamicResource only.
            foreach (string key in keys)
                Assert.DoesNotContain("{StaticResource " + key + "}", File.ReadAllText(Path.Combine(Themes, "Styles.xaml")));
            if (!accented.Contains(theme)) continue;
            foreach (Accent accent in Enum.GetValues<Accent>().Where(a => a != own))
            {
                var accentKeys = Keys(Path.Combine(Themes, "Accents", theme.ToString(), accent + ".xaml"));
                Assert.Contains("SelectionBg", accentKeys);
                // An accent file may only override keys its theme already defines.
                Assert.Empty(accentKeys.Except(keys));
            }
        }
        // Each accented theme has one file per accent but its own, and there are no others. For
        // example, 2 themes and 5 accents give 8 files.
        Assert.Equal(accented.Count * (Enum.GetValues<Accent>().Length - 1), Directory.GetFiles(Path.Combine(Themes, "Accents"), "*.xaml", SearchOption.AllDirectories).Length);
    }
}
