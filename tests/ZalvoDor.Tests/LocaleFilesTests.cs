using System.Text.RegularExpressions;
using ZalvoDor.Services;

namespace ZalvoDor.Tests;

/// The translations LocaleManager ships: each reads strictly, and the colour picker's R, G, B and Hex fields keep distinct names.
public sealed class LocaleFilesTests
{
    private static readonly string Strings = FindStrings();

    private static string FindStrings()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "ZalvoDor.csproj"))) return Path.Combine(dir.FullName, "src", "ZalvoDor", "Strings");
        throw new DirectoryNotFoundException("src/ZalvoDor.csproj");
    }

    public static TheoryData<string> Translations() => [.. Directory.EnumerateFiles(Strings, "*.xaml")
        .Select(Path.GetFileName).Where(name => name != "en-US.xaml").Cast<string>()];

    [Theory]
    [MemberData(nameof(Translations))]
    public void EachTranslationReadsStrictlyWithDistinctColorFieldNames(string file)
    {
        var english = Regex.Matches(File.ReadAllText(Path.Combine(Strings, "en-US.xaml")), "x:Key=\"([^\"]+)\"")
            .ToDictionary(m => m.Groups[1].Value, _ => (object)"");
        using var stream = File.OpenRead(Path.Combine(Strings, file));
        var texts = TranslationFileReader.Read(stream, english.Keys);
        var fields = new[] { "Str_Color_Red", "Str_Color_Green", "Str_Color_Blue", "Str_Color_Hex" }
            .Select(key => texts.TryGetValue(key, out var text) && text is string { Length: > 0 } s ? s : key).ToList();
        Assert.Equal(4, fields.Distinct().Count());
    }
}
