/*
 * Parses a XAML ResourceDictionary stream into a map from key to string or double. Anything
 * outside a narrow shape throws FormatException: the root may carry only xmlns declarations, and
 * each child must be a String or Double from a System namespace with an x:Key. Each key must be
 * one of the caller's known keys and may appear only once. Read walks the entries and hands each
 * non-empty one to ReadText, which leaves the reader on the next sibling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace ZalvoDor.Services;

/// <summary>
/// Strictly reads a deliberately small set of localization resources.
/// </summary>
internal static class TranslationFileReader
{
    internal const long MaximumFileBytes = 8L * 1024 * 1024;
    private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
    private const string XmlNamespace = "http://www.w3.org/XML/1998/namespace";

    internal static Dictionary<string, object> Read(Stream stream, ICollection<string> knownKeys)
    {
        // Only seekable streams can be size-checked up front. For other streams,
        // MaxCharactersInDocument caps the parse, counting characters rather than bytes.
        if (stream.CanSeek && stream.Length > MaximumFileBytes)
            throw new FormatException("The translation file is too large.");
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = true,
            MaxCharactersInDocument = MaximumFileBytes
        };
        var resources = new Dictionary<string, object>(StringComparer.Ordinal);
        using var reader = XmlReader.Create(stream, settings);
        // Skips the XML declaration and other leading ignorable nodes so the reader sits on the
        // root element.
        reader.MoveToContent();
        if (reader.LocalName != "ResourceDictionary" || reader.NamespaceURI != PresentationNamespace)
            throw new FormatException("The root element must be a ResourceDictionary.");
        bool hasAttribute = reader.MoveToFirstAttribute();
        while (hasAttribute)
        {
            // Only namespace declarations, prefixed or default, are accepted on the root.
            if (reader.Prefix != "xmlns" && reader.Name != "xmlns")
                throw new FormatException($"The ResourceDictionary attribute {reader.Name} is not allowed.");
            hasAttribute = reader.MoveToNextAttribute();
        }
        reader.MoveToElement();
        if (reader.IsEmptyElement) return resources;
        reader.Read();
        // The loop stops at the root's end tag. Whitespace between entries is dropped by the
        // settings, so any other non-element node is rejected.
        while (reader.NodeType != XmlNodeType.EndElement)
        {
            if (reader.NodeType != XmlNodeType.Element)
                throw new FormatException("Only keyed string and number entries are allowed.");
            bool isText = reader.LocalName == "String";
            bool isNumber = reader.LocalName == "Double";
            if ((!isText && !isNumber) || !IsSystemNamespace(reader.NamespaceURI))
                throw new FormatException($"The element {reader.Name} is not allowed.");
            string? key = null;
            hasAttribute = reader.MoveToFirstAttribute();
            while (hasAttribute)
            {
                if (reader.LocalName == "Key" && reader.NamespaceURI == XamlNamespace)
                    key = reader.Value;
                else if (reader.LocalName != "space" || reader.NamespaceURI != XmlNamespace)
                    throw new FormatException($"The attribute {reader.Name} is not allowed.");
                hasAttribute = reader.MoveToNextAttribute();
            }
            reader.MoveToElement();
            if (key is null || key.Length == 0)
                throw new FormatException("Every entry needs an x:Key.");
            if (!knownKeys.Contains(key))
                throw new FormatException($"The key {key} is not in the English strings.");
            if (resources.ContainsKey(key))
                throw new FormatException($"The key {key} appears twice.");
            string value;
            // A self-closing entry yields an empty string. For a Double, that empty text then
            // fails parsing and throws.
            if (reader.IsEmptyElement)
            {
                value = string.Empty;
                reader.Read();
            }
            else value = ReadText(reader, key);
            // Doubles are parsed with invariant culture and NumberStyles.Float, so "1.5e2" becomes
            // 150 but "1,5" throws. NaN and infinities parse successfully but are rejected here.
            resources[key] = isText ? value : double.TryParse(
                value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                && !double.IsNaN(number) && !double.IsInfinity(number)
                    ? number
                    : throw new FormatException($"The entry {key} is not a number.");
        }
        return resources;
    }

    private static string ReadText(XmlReader reader, string key)
    {
        // Moves past the start tag and joins text, CDATA and whitespace pieces, so
        // "a<![CDATA[b]]>" reads as "ab". A nested element throws.
        reader.Read();
        string text = string.Empty;
        while (reader.NodeType != XmlNodeType.EndElement)
        {
            if (reader.NodeType is not (XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace))
                throw new FormatException($"The entry {key} may contain only text.");
            text += reader.Value;
            reader.Read();
        }
        // Steps past this entry's end tag so Read's loop sees the next sibling or the root's end.
        reader.Read();
        return text;
    }

    /// <summary>
    /// Accepts only the exact prefix followed by one of three bare assembly names. Any version or
    /// culture suffix after the name fails.
    /// </summary>
    private static bool IsSystemNamespace(string uri) =>
        uri.StartsWith("clr-namespace:System;assembly=", StringComparison.Ordinal)
        && uri["clr-namespace:System;assembly=".Length..] is "mscorlib" or "System.Runtime" or "netstandard";
}
