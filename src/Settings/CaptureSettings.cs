/*
 * Typed properties over the key/value Settings store for capture shortcuts, after-capture actions,
 * file output, printing and notifications. Each getter reads its key on every call and each setter
 * writes straight through, with no caching here. Numbers are clamped both when written and when
 * read, so out-of-range stored values fall to the nearest limit and unparseable or missing ones
 * fall to a fixed default.
 */
using ZalvoDor.Capture;
using System.Globalization;

namespace ZalvoDor.Services;

internal static class CaptureSettings
{
    /// <summary>
    /// The indexer throws KeyNotFoundException for any ShortcutAction not listed here, and
    /// ShortcutText relies on this map when nothing is stored.
    /// </summary>
    public static readonly IReadOnlyDictionary<ShortcutAction, string> Defaults =
        new Dictionary<ShortcutAction, string>
        {
            [ShortcutAction.LastMode] = "Print Screen",
            [ShortcutAction.Window] = "Alt+Print Screen",
            [ShortcutAction.Monitor] = "Ctrl+Print Screen",
            [ShortcutAction.AllMonitors] = "Shift+Print Screen",
            [ShortcutAction.Video] = "Ctrl+Shift+Print Screen",
            [ShortcutAction.RepeatRegion] = "Ctrl+Alt+Print Screen",
            [ShortcutAction.Interval] = ""
        };

    public static bool ReviewFirst
    {
        get => Settings.GetBool("ReviewFirst", false);
        set => Settings.SetBool("ReviewFirst", value);
    }

    public static bool CopyFilePath
    {
        get => Settings.GetBool("CopyFilePath", false);
        set => Settings.SetBool("CopyFilePath", value);
    }

    public static bool OpenWithApps
    {
        get => Settings.GetBool("OpenWithApps", false);
        set => Settings.SetBool("OpenWithApps", value);
    }

    public static bool EmailCapture
    {
        get => Settings.GetBool("EmailCapture", false);
        set => Settings.SetBool("EmailCapture", value);
    }

    /// <summary>
    /// For example, a stored "0" reads as 1, "7200" as 3600, and a missing or non-numeric value as
    /// 10.
    /// </summary>
    public static int IntervalSeconds
    {
        get => int.TryParse(Settings.Get("IntervalSeconds"), out var v)
            ? Math.Clamp(v, 1, 3600) : 10;
        set => Settings.Set("IntervalSeconds",
            Math.Clamp(value, 1, 3600).ToString(CultureInfo.InvariantCulture));
    }

    public static CaptureMode LastMode
    {
        // A missing or unrecognised stored value falls back to Region. The setter stores the enum
        // name, which TryParse reads back.
        get => Enum.TryParse<CaptureMode>(Settings.Get("LastMode"), out var m) ? m : CaptureMode.Region;
        set => Settings.Set("LastMode", value.ToString());
    }

    /// <summary>
    /// Only null falls back to the default. A stored empty string is returned as is, so a cleared
    /// shortcut stays cleared.
    /// </summary>
    public static string ShortcutText(ShortcutAction action) =>
        Settings.Get("Shortcut." + action) ?? Defaults[action];

    public static void SetShortcutText(ShortcutAction action, string text) =>
        Settings.Set("Shortcut." + action, text);

    // ---- หลังจับเสร็จ ----

    public static bool OpenEditorAfterCapture
    {
        get => Settings.GetBool("OpenEditorAfterCapture", false);
        set => Settings.SetBool("OpenEditorAfterCapture", value);
    }

    public static bool CopyToClipboard
    {
        // Defaults to true, unlike most toggles here; SaveToFolder, PrintShrink, PrintRotate and
        // Notify do the same.
        get => Settings.GetBool("CopyToClipboard", true);
        set => Settings.SetBool("CopyToClipboard", value);
    }

    public static bool SaveToFolder
    {
        get => Settings.GetBool("SaveToFolder", true);
        set => Settings.SetBool("SaveToFolder", value);
    }

    public static string OutputFolder
    {
        // An empty stored value reads as the default folder, so the folder cannot be read back as
        // empty.
        get => Settings.Get("OutputFolder") is { Length: > 0 } v ? v : OutputFiles.DefaultFolder;
        set => Settings.Set("OutputFolder", value);
    }

    public const string DefaultFileNamePattern = "ZalvoDor {yyyy}-{MM}-{dd} {HH}{mm}{ss}";

    public static string FileNamePattern
    {
        get => Settings.Get("FileNamePattern") is { Length: > 0 } v ? v : DefaultFileNamePattern;
        set => Settings.Set("FileNamePattern", value);
    }

    public static string Format
    {
        // Anything other than exactly "jpg", including "JPG" or "jpeg", reads as "png". The setter
        // normalises in the same way, so only these two strings are ever stored.
        get => Settings.Get("Format") == "jpg" ? "jpg" : "png";
        set => Settings.Set("Format", value == "jpg" ? "jpg" : "png");
    }

    public static int JpegQuality
    {
        // For example, 5 reads as 10, 150 as 100, and a missing value as 90.
        get => int.TryParse(Settings.Get("JpegQuality"), out var v)
            ? Math.Clamp(v, 10, 100) : 90;
        set => Settings.Set("JpegQuality",
            Math.Clamp(value, 10, 100).ToString(CultureInfo.InvariantCulture));
    }

    public static int DelaySeconds
    {
        // For example, a stored 45 reads as 30, and a missing value reads as 0.
        get => int.TryParse(Settings.Get("DelaySeconds"), out var v)
            ? Math.Clamp(v, 0, 30) : 0;
        set => Settings.Set("DelaySeconds",
            Math.Clamp(value, 0, 30).ToString(CultureInfo.InvariantCulture));
    }

    // ---- ชั้นลบ + หน้าพิมพ์ ----

    public static bool AskToSave
    {
        get => Settings.GetBool("AskToSave", false);
        set => Settings.SetBool("AskToSave", value);
    }

    public static bool IncludeCursor
    {
        get => Settings.GetBool("IncludeCursor", false);
        set => Settings.SetBool("IncludeCursor", value);
    }

    // ---- อื่น ๆ ----

    /// <summary>เสียงตอนจับเสร็จ</summary>
    public static bool PlaySound
    {
        get => Settings.GetBool("PlaySound", false);
        set => Settings.SetBool("PlaySound", value);
    }

    public static bool PickWindow
    {
        get => Settings.GetBool("PickWindow", false);
        set => Settings.SetBool("PickWindow", value);
    }

    public static bool PrintShrink
    {
        get => Settings.GetBool("PrintShrink", true);
        set => Settings.SetBool("PrintShrink", value);
    }

    public static bool PrintEnlarge
    {
        get => Settings.GetBool("PrintEnlarge", false);
        set => Settings.SetBool("PrintEnlarge", value);
    }

    public static bool PrintRotate
    {
        get => Settings.GetBool("PrintRotate", true);
        set => Settings.SetBool("PrintRotate", value);
    }

    public static bool Notify
    {
        // The property name and its key differ, so renaming the key would change which stored
        // value is read.
        get => Settings.GetBool("NotifyAfterCapture", true);
        set => Settings.SetBool("NotifyAfterCapture", value);
    }
}
