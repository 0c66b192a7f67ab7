using System.Text.RegularExpressions;

namespace ZalvoDor.Services;

internal static partial class CaptureLibrary
{
    /// <summary>Stores a capture's recognised text ("" = read, nothing found) and makes it searchable.</summary>
    public static void StoreOcr(long id, string text)
    {
        var store = Current(null);
        store.StoreOcr(id, text);
        Committed(store);
    }

    /// <summary>The http(s) links in a capture's recognised text, in order, without trailing punctuation.</summary>
    public static IReadOnlyList<string> OcrLinks(long id) =>
        Store(out _)?.Ocr(id) is { } text
            ? Regex.Matches(text, @"https?://\S+", RegexOptions.IgnoreCase).Select(match => match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '"', '\'')).ToArray()
            : [];
}
