namespace ZalvoDor.Services;

/// <summary>A modifiers+key pair with the text the settings editor shows for it, eg "Ctrl+Shift+S".</summary>
internal readonly record struct Shortcut(uint Modifiers, uint Key, string Text)
{
    /// <summary>
    /// The MOD_ values are separate bits, so any combination ORs into one Modifiers value, and a
    /// repeated modifier word just sets the same bit again.
    /// </summary>
    private const uint MOD_ALT = 1;
    private const uint MOD_CONTROL = 2;
    private const uint MOD_SHIFT = 4;
    private const uint MOD_WIN = 8;
    private const uint VK_SNAPSHOT = 44;
    private const uint VK_F1 = 112;

    /// <summary>Reads <c>Shift+Ctrl+S</c>-style text. The modifiers may come in any order; the key is a letter, a digit, an F key, or Print Screen.</summary>
    public static bool TryParse(string? text, out Shortcut shortcut)
    {
        shortcut = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        uint modifiers = 0, key = 0;
        foreach (var part in text.Split('+'))
        {
            var word = part.Trim();
            switch (word.ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= MOD_CONTROL; continue;
                case "alt": modifiers |= MOD_ALT; continue;
                case "shift": modifiers |= MOD_SHIFT; continue;
                case "win" or "windows": modifiers |= MOD_WIN; continue;
            }
            // A second non-modifier word fails the whole parse, so "Ctrl+A+B" is rejected.
            if (key != 0) return false; // two keys
            key = KeyFromName(word);
            if (key == 0) return false; // not a key we know
        }
        // Modifiers alone, eg "Ctrl+Shift", leave no key and are rejected. An empty part, as in
        // "Ctrl++S", fails earlier in KeyFromName.
        if (key == 0) return false;

        // Text keeps the user's own spelling, only trimmed.
        shortcut = new Shortcut(modifiers, key, text.Trim());
        return true;
    }

    private static uint KeyFromName(string name)
    {
        // Spaces are dropped so "Print Screen" matches "printscreen".
        var word = name.Replace(" ", "").ToLowerInvariant();
        if (word is "printscreen" or "prtscn" or "prtsc" or "snapshot") return VK_SNAPSHOT;
        // A letter maps to its uppercase character code, eg "s" gives 83. A digit keeps its own
        // code, eg "0" gives 48.
        if (word.Length == 1 && word[0] is >= 'a' and <= 'z') return char.ToUpperInvariant(word[0]);
        if (word.Length == 1 && word[0] is >= '0' and <= '9') return word[0];
        // F keys are consecutive from VK_F1, so "F5" gives 112 + 4 = 116. "F0" and "F25" return 0.
        if (word.Length is 2 or 3 && word[0] == 'f' && int.TryParse(word.AsSpan(1), out var number) && number is >= 1 and <= 24)
            return (uint)(VK_F1 + number - 1);
        return 0;
    }

    /// <summary>The short spelling on buttons and the list, eg PrtScn.</summary>
    public string Short => Text.Replace("Print Screen", "PrtScn");
}
