using System.Text.RegularExpressions;
using ZalvoDor.Services;

namespace ZalvoDor.Tests;

/// Every translation LocaleManager loads is read as it will be: strictly, with exactly the English keys and placeholders,
/// and with distinct names for the colour picker's fields.
public sealed class TranslationFilesTests
{
    private static readonly string Strings = Path.Combine(SourceTree.Src, "ZalvoDor", "Strings");

    private static Dictionary<string, object> Read(string file, ICollection<string> keys)
    {
        using var stream = File.OpenRead(Path.Combine(Strings, file));
        return TranslationFileReader.Read(stream, keys);
    }

    /// The {n} and {n:format} items in order of number, and whether any brace stands outside them.
    private static string Placeholders(string text)
    {
        // The ordinal sort makes word order free: "{1} of {0}" and "{0} of {1}" compare equal.
        var items = Regex.Matches(text, @"\{\d+(?::[^{}]*)?\}").Select(m => m.Value).Order(StringComparer.Ordinal);
        // A brace left after the items are removed must appear in both the English and the
        // translation.
        bool stray = Regex.Replace(text, @"\{\d+(?::[^{}]*)?\}", "").IndexOfAny(['{', '}']) >= 0;
        return string.Join(" ", items) + (stray ? " +stray brace" : "");
    }

    public static TheoryData<string> Translations()
    {
        var data = new TheoryData<string>();
        foreach (string file in Directory.GetFiles(Strings, "*.xaml").Select(Path.GetFileName).Order(StringComparer.Ordinal))
            if (file != "en-US.xaml") data.Add(file!);
        return data;
    }

    [Theory]
    [MemberData(nameof(Translations))]
    public void TranslationHasEveryEnglishKeyWithItsPlaceholders(string file)
    {
        // English is read with its own keys, so the reader's strict checks apply to it as well.
        var english = Read("en-US.xaml", new HashSet<string>(Regex.Matches(File.ReadAllText(Path.Combine(Strings, "en-US.xaml")),
            "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value)));
        // Read against the English keys, an extra key is refused. The next line catches missing
        // ones.
        var translated = Read(file, english.Keys);

        Assert.Empty(english.Keys.Except(translated.Keys).Order());
        // The colour picker names its R, G, B and Hex boxes from these; they must stay apart in every language.
        Assert.Equal(4, new[] { "Str_Color_Red", "Str_Color_Green", "Str_Color_Blue", "Str_Color_Hex" }.Select(key => translated[key]).Distinct().Count());
        // Blank text or a different set of placeholders fails. Non-string values are not compared.
        Assert.Empty(translated.Where(t => t.Value is string text && (text.Trim().Length == 0
            || Placeholders(text) != Placeholders((string)english[t.Key]))).Select(t => $"{t.Key}: {t.Value}"));
    }

    /// The languages are LocaleManager's CultureNames, read from its source; the first, English, is compiled in.
    [Fact]
    public void EveryLanguageOfTheMenuButEnglishHasItsFile()
    {
        string manager = File.ReadAllText(Path.Combine(SourceTree.Src, "ZalvoDor", "Services", "LocaleManager.cs"));
        // Takes the quoted names inside the CultureNames = [...] initializer, in order.
        var cultures = Regex.Matches(Regex.Match(manager, @"CultureNames =\s*\[([^\]]*)\]").Groups[1].Value, "\"([^\"]+)\"")
            .Select(m => m.Groups[1].Value).ToList();
        Assert.Equal("en-US", cultures[0]);
        Assert.Empty(cultures.Skip(1).Where(c => !File.Exists(Path.Combine(Strings, c + ".xaml"))));
    }
}
