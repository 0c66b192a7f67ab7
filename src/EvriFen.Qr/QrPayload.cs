using System.Text;

namespace EvriFen.Qr;

/// <summary>Recognises common QR payload formats that look like commands rather than web links.</summary>
public static class QrPayload
{
    /// <summary>
    /// Extracts the password from a <c>WIFI:</c> payload, or <c>null</c> when the text is not one.
    /// Per the de-facto format (`WIFI:T:WPA;S:name;P:password;H:false;;`), <c>;</c> <c>,</c> <c>:</c>
    /// and <c>\</c> may appear inside a value only when escaped with <c>\</c>. An open network may
    /// omit <c>P</c>, in which case the result is also <c>null</c>.
    /// </summary>
    public static string? WifiPassword(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!text.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var token = new StringBuilder();
        string? password = null;
        bool seenPassword = false;
        // Runs one past the end and treats that position as ';', so a final field without a
        // terminator is still read.
        for (int i = 5; i <= text.Length; i++)
        {
            char c = i < text.Length ? text[i] : ';';
            // A backslash escapes the next character only when that is \ ; , : or a double quote.
            // Any other backslash is kept as written.
            if (c == '\\' && i + 1 < text.Length && "\\;,:\"".Contains(text[i + 1], StringComparison.Ordinal))
            {
                token.Append(text[++i]);
            }
            else if (c == ';')
            {
                string value = token.ToString();
                token.Clear();
                if (value.StartsWith("P:", StringComparison.OrdinalIgnoreCase))
                {
                    // A second P field makes the password ambiguous, so nothing is returned.
                    if (seenPassword)
                    {
                        return null;
                    }

                    // "P:;" yields an empty string, not null.
                    password = value[2..];
                    seenPassword = true;
                }
            }
            else
            {
                token.Append(c);
            }
        }

        return password;
    }
}
