using System.Text.RegularExpressions;
using ZalvoDor.Services;
using ZalvoDor.Shell;

namespace ZalvoDor.Tests;

/// The resource dictionaries read as text: every key the code asks for exists, and every theme file ThemeManager loads is there.
public sealed class ThemeAndStringResourcesTests
{
    private static readonly string Src = FindSrc();
    private static readonly string Themes = Path.Combine(Src, "ZalvoDor", "Themes");

    private static string FindSrc()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "ZalvoDor.csproj"))) return Path.Combine(dir.FullName, "src");
        throw new DirectoryNotFoundException("src/ZalvoDor.csproj");
    }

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
        Assert.DoesNotMatch(@"<sys:String x:Key=""[^""]+""\s*/>|<sys:String x:Key=""[^""]+"">\s*</sys:String>", File.ReadAllText(Path.Combine(Src, "ZalvoDor", "Strings", "en-US.xaml")));

        var used = SourceFiles().SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\bStr_\w*[A-Za-z0-9]\b").Select(m => m.Value)).ToHashSet();
        string qrLink = File.ReadAllText(Path.Combine(Src, "EvriFen.Core", "Qr", "QrLink.cs"));
        var warnings = Regex.Matches(qrLink, @"warnings\.Add\(""(\w+)""\)|\[""(\w+)""\]").Select(m => m.Groups[1].Value + m.Groups[2].Value);
        used.UnionWith(warnings.Select(w => "Str_QrWarn_" + w));
        used.UnionWith(Enum.GetNames<Theme>().Select(t => "Str_Theme_" + (t == nameof(Theme.SE98) ? "98SE" : t)));
        used.UnionWith(Enum.GetNames<Accent>().Select(a => "Str_Color_" + a));
        used.UnionWith(Enum.GetNames<SidebarSide>().Select(s => "Str_Sidebar_" + s));

        Assert.Contains("Str_QrWarn_HiddenCharacters", used);
        Assert.Empty(used.Except(english).Order());
    }

    [Fact]
    public void EveryThemeAndAccentFileExistsAndDefinesTheKeysTheCodeReads()
    {
        string[] read =
        [
            "TextBrush", "MutedTextBrush", "BackgroundBrush", "PaneBrush", "PaneBorderBrush", "SurfaceBrush", "ContentPaneBrush",
            "CardBorderBrush", "MenuBorderBrush", "PrimaryBrush", "SelectionAccent", "SelectionBg", "AccentLogo",
            "ControlDisabledBrush", "DangerBrush", "GrainOpacity", "BarShadowOpacity",
        ];
        var styles = Keys(Path.Combine(Themes, "Styles.xaml"));
        foreach (Theme theme in Enum.GetValues<Theme>())
        {
            var keys = Keys(Path.Combine(Themes, theme + ".xaml"));
            Assert.Empty(read.Except(keys));
            Assert.Empty(keys.Intersect(styles).Except(["ControlCornerRadius", "UiFont", "HeadingFont"]));
            // The style dictionary reaches theme keys by DynamicResource only.
            foreach (string key in keys)
                Assert.DoesNotContain("{StaticResource " + key + "}", File.ReadAllText(Path.Combine(Themes, "Styles.xaml")));
            if (theme is not (Theme.Dark or Theme.Light or Theme.Black or Theme.SE98)) continue;
            foreach (Accent accent in Enum.GetValues<Accent>().Where(a => a != Accent.Green))
            {
                var accentKeys = Keys(Path.Combine(Themes, "Accents", theme.ToString(), accent + ".xaml"));
                Assert.Contains("SelectionBg", accentKeys);
                Assert.Empty(accentKeys.Except(keys));
            }
        }
        Assert.Equal(4 * 7, Directory.GetFiles(Path.Combine(Themes, "Accents"), "*.xaml", SearchOption.AllDirectories).Length);
    }
}
