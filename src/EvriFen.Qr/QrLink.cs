/*
 * Sorts text decoded from a QR code into one of four dispositions and attaches warning tags to web
 * links. FindWebLinks pulls http and https links out of free text. Check runs ordered gates that
 * return early: vCards, unparsable text, non-web schemes, hidden characters, then non-web or
 * hostless URIs. Any web link that passes collects warnings from host, path and query checks. Any
 * warning turns SafeWeb into NeedsConfirmation. Decode, DisguisedDownload and the two lookup sets
 * are shared by these checks.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using EvriFen.Qr;

namespace EvriFen.Qr;

public enum QrLinkDisposition
{
    DisplayOnly,
    SafeWeb,
    NeedsConfirmation,
    Blocked
}

public sealed record QrLinkResult(
    QrLinkDisposition Disposition,
    Uri? Url,
    IReadOnlyList<string> Warnings);

public static class QrLink
{
    /// <summary>
    /// Matches "http" or "https" followed by a run of characters that are not whitespace, angle
    /// brackets or quotes; NonBacktracking keeps matching linear in the input length.
    /// </summary>
    private static readonly Regex WebLinks = new(
        """https?://[^\s<>"']+""",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

    public static IReadOnlyList<string> FindWebLinks(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<string> links = [];
        foreach (Match match in WebLinks.Matches(text))
        {
            // Trailing full stops, commas and semicolons are treated as sentence punctuation, not
            // part of the link.
            string link = match.Value.TrimEnd('.', ',', ';');
            while (link.Length > 0 && link[^1] is ')' or ']' or '}')
            {
                char close = link[^1];
                char open = close == ')' ? '(' : close == ']' ? '[' : '{';
                if (link.Count(c => c == open) >= link.Count(c => c == close))
                {
                    break;
                }

                link = link[..^1].TrimEnd('.', ',', ';');
            }

            // Drops duplicates by ordinal comparison and keeps links in order of first appearance.
            if (!links.Contains(link, StringComparer.Ordinal))
            {
                links.Add(link);
            }
        }

        return links;
    }

    /// <summary>
    /// Every early return carries a null Url, so only a result that passes all the gates exposes a
    /// link to open.
    /// </summary>
    public static QrLinkResult Check(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
        {
            return new(QrLinkDisposition.DisplayOnly, null, []);
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri))
        {
            // Text that starts like a web link but cannot be parsed is blocked; any other
            // unparsable text is shown as plain text.
            return new(text.TrimStart().StartsWith("http", StringComparison.OrdinalIgnoreCase)
                          ? QrLinkDisposition.Blocked
                          : QrLinkDisposition.DisplayOnly, null, []);
        }

        // Uri lowercases the scheme, so these comparisons also catch upper-case input. These
        // payloads are shown, never opened, and skip the hidden-character check.
        if (uri.Scheme is "wifi" or "mailto" or "tel" or "sms" or "smsto" or "bitcoin" or "ethereum")
        {
            return new(QrLinkDisposition.DisplayOnly, null, []);
        }

        // The whole text is percent-decoded first, so an encoded control character such as %0A is
        // caught as well as a literal one.
        if (Decode(text).Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format))
        {
            return new(QrLinkDisposition.Blocked, null, ["HiddenCharacters"]);
        }

        if (uri.Scheme is not "https" and not "http" || uri.Host.Length == 0)
        {
            return new(QrLinkDisposition.Blocked, null, []);
        }

        var warnings = new List<string>();
        if (uri.Scheme == "http")
        {
            warnings.Add("PlainHttp");
        }

        if (!uri.IsDefaultPort)
        {
            warnings.Add("UnusualPort");
        }

        // Uri.Host keeps IPv6 literals in square brackets, so the brackets are trimmed before
        // IPAddress can parse them.
        if (IPAddress.TryParse(uri.Host.Trim('[', ']'), out _))
        {
            warnings.Add("RawIp");
        }

        if (uri.UserInfo.Length > 0)
        {
            warnings.Add("UserInfo");
        }

        string unicodeHost;
        try
        {
            // IdnHost is the ASCII (punycode) form of the host; converting it back exposes Unicode
            // labels, and a host that cannot be mapped is blocked.
            unicodeHost = new IdnMapping().GetUnicode(uri.IdnHost);
        }
        catch (ArgumentException)
        {
            return new(QrLinkDisposition.Blocked, null, []);
        }

        if (unicodeHost.Any(c => c > 127) ||
            uri.IdnHost.Contains("xn--", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("InternationalHost");
        }

        foreach (string label in unicodeHost.Split('.'))
        {
            // A label is flagged when it mixes any two of ASCII Latin letters, Cyrillic
            // (U+0400–U+052F) or Greek (U+0370–U+03FF), for example a Latin word with one Cyrillic
            // letter in it. One warning is enough, so the loop stops.
            bool latin = label.Any(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z');
            bool cyrillic = label.Any(c => c is >= '\u0400' and <= '\u052F');
            bool greek = label.Any(c => c is >= '\u0370' and <= '\u03FF');
            if ((latin && (cyrillic || greek)) || (cyrillic && greek))
            {
                warnings.Add("MixedScripts");
                break;
            }
        }

        // Removing the trailing root dot makes "a.b.c.d.e." count as five labels rather than six.
        // Any host with more than four labels is flagged.
        string normalizedHost = uri.IdnHost.TrimEnd('.');
        if (normalizedHost.Split('.').Length > 4)
        {
            warnings.Add("DeepSubdomains");
        }

        // Matches the shortener itself or any subdomain of it; the "." prefix stops "notbit.ly"
        // from matching "bit.ly".
        if (Shorteners.Contains(normalizedHost) ||
            Shorteners.Any(s => normalizedHost.EndsWith("." + s, StringComparison.OrdinalIgnoreCase)))
        {
            warnings.Add("Shortener");
        }

        // The path is decoded and trailing slashes are removed, so "/setup.exe/" is still caught.
        // The extension is taken from the last dot and compared case-insensitively, so ".EXE"
        // matches.
        string path = Decode(uri.AbsolutePath).TrimEnd('/');
        int extension = path.LastIndexOf('.');
        if (extension >= 0 && DownloadExtensions.Contains(path[extension..]))
        {
            warnings.Add("DirectDownload");
        }

        if (DisguisedDownload(path))
        {
            warnings.Add("DisguisedDownload");
        }

        // Each query parameter value gets the same download checks as the path; parameters without
        // "=" have no value and are skipped.
        foreach (string pair in uri.Query.TrimStart('?').Split('&'))
        {
            int equals = pair.IndexOf('=');
            if (equals < 0)
            {
                continue;
            }

            string value = Decode(pair[(equals + 1)..]);
            if (DisguisedDownload(value) && !warnings.Contains("DisguisedDownload"))
            {
                warnings.Add("DisguisedDownload");
            }

            int extensionIndex = value.LastIndexOf('.');
            if (extensionIndex >= 0 &&
                DownloadExtensions.Contains(value[extensionIndex..]) &&
                !warnings.Contains("DirectDownload"))
            {
                warnings.Add("DirectDownload");
            }

            if (value.StartsWith("//", StringComparison.Ordinal))
            {
                // A protocol-relative value such as "//host/page" is given a scheme so that it
                // parses as an absolute URI.
                value = "https:" + value;
            }

            if (Uri.TryCreate(value, UriKind.Absolute, out Uri? destination) &&
                destination.Scheme is "http" or "https" &&
                !warnings.Contains("EmbeddedDestination"))
            {
                warnings.Add("EmbeddedDestination");
            }
        }

        return new(
            warnings.Count == 0 ? QrLinkDisposition.SafeWeb : QrLinkDisposition.NeedsConfirmation,
            uri,
            warnings.ToArray());
    }

    /// <summary>
    /// Percent-decodes at most three times and stops early once a pass changes nothing. For example
    /// "%252E" becomes "%2E" and then "."; any deeper layers stay encoded.
    /// </summary>
    private static string Decode(string value)
    {
        for (int i = 0; i < 3; i++)
        {
            string next = Uri.UnescapeDataString(value);
            if (next == value)
            {
                break;
            }

            value = next;
        }

        return value;
    }

    private static bool DisguisedDownload(string value)
    {
        // Only the inner dot-separated parts of the last path segment are checked; the final
        // extension is DirectDownload's job. "setup.exe.pdf" matches on "exe", while
        // "invoice.pdf.exe" does not match here.
        string[] parts = value[(value.LastIndexOf('/') + 1)..].Split('.');
        for (int i = 1; i < parts.Length - 1; i++)
        {
            if (parts[i].ToLowerInvariant() is
                "exe" or "msi" or "scr" or "bat" or "cmd" or "ps1" or "vbs" or "dll" or "lnk" or "hta" or "js")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Both sets compare case-insensitively, matching how hosts and extensions are looked up above.
    /// </summary>
    private static readonly HashSet<string> Shorteners = new(StringComparer.OrdinalIgnoreCase)
    {
        "bit.ly", "tinyurl.com", "t.co", "goo.gl", "ow.ly", "is.gd", "buff.ly", "rebrand.ly",
        "cutt.ly", "shorturl.at", "rb.gy", "tiny.cc", "lnkd.in", "youtu.be"
    };

    private static readonly HashSet<string> DownloadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle", ".bat", ".cmd", ".ps1", ".vbs",
        ".js", ".scr", ".com", ".dll", ".hta", ".lnk", ".jar", ".reg", ".wsf", ".wsh", ".cpl",
        ".url", ".vbe", ".jse", ".msp", ".pif", ".appinstaller", ".application", ".library-ms",
        ".zip", ".7z", ".rar", ".iso", ".img", ".dmg", ".pkg", ".apk", ".deb", ".rpm",
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx"
    };
}
