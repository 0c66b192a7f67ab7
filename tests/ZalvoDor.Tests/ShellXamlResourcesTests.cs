using System.Text.RegularExpressions;

namespace ZalvoDor.Tests;

/// The XAML read as text: each resource it names resolves the way WPF loads it.
public sealed class ShellXamlResourcesTests
{
    /// A StaticResource resolves once, at load: only a key of its own file (defined above it) or of the shared
    /// styles App.xaml merges; a theme key would keep the first theme's value after a switch. A grid track takes
    /// a GridLength, never a number, or the window throws as it loads.
    [Fact]
    public void StaticResourcesResolveAtLoadAndGridTracksTakeGridLengths()
    {
        string src = SourceTree.Src;
        string stylesFile = Path.Combine(src, "ZalvoDor", "Themes", "Styles.xaml");
        var styles = Regex.Matches(File.ReadAllText(stylesFile), "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToHashSet();
        var files = Directory.EnumerateFiles(src, "*.xaml", SearchOption.AllDirectories)
            .Where(f => !Regex.IsMatch(f, @"[\\/](obj|bin|Strings)[\\/]")).ToList();
        string everything = string.Concat(files.Select(File.ReadAllText));
        var faults = new List<string>();
        foreach (string file in files)
        {
            string text = File.ReadAllText(file);
            foreach (Match use in Regex.Matches(text, @"\{StaticResource (\w+)\}"))
            {
                string key = use.Groups[1].Value;
                // A key passes if its own file defines it earlier in the text. Outside Styles.xaml
                // it also passes if Styles.xaml defines it anywhere.
                if (!text[..use.Index].Contains($"x:Key=\"{key}\"") && (file == stylesFile || !styles.Contains(key)))
                    faults.Add($"{Path.GetFileName(file)}: StaticResource {key}");
            }
            // This matches a Row or Column definition whose Height or Width is a resource
            // reference of either kind. That key must be declared as a GridLength in some XAML
            // file.
            foreach (Match track in Regex.Matches(text, @"<(?:Row|Column)Definition\b[^>]*?(?:Height|Width)=""\{\w+ (\w+)\}"))
                if (!everything.Contains($"<GridLength x:Key=\"{track.Groups[1].Value}\""))
                    faults.Add($"{Path.GetFileName(file)}: grid track {track.Groups[1].Value}");
        }
        Assert.Empty(faults);
    }
}
