using System;
using ZalvoDor.Video;
using System.Runtime.InteropServices;

namespace ZalvoDor.Services;

/// <summary>The video tab's prefs, in the shared settings store: MP4 and GIF quality/frame-rate
/// presets, the sound source/bitrate, and the capture options.</summary>
internal static class VideoSettings {
    /// <summary>The only frame rates / GIF scales offered, so a hand-crafted setting can't mean
    /// an arbitrarily large capture or GIF.</summary>
    public static readonly int[] Mp4FpsChoices  = { 15, 24, 30, 60 };
    public static readonly int[] GifFpsChoices  = { 5, 8, 10, 15, 20, 25 };
    public static readonly int[] GifColorChoices = { 256, 128, 64, 32 };
    /// <summary>Result width as a percentage of the capture, kept to scales that stay readable.</summary>
    public static readonly int[] GifSizeChoices = {  100, 75, 50 };
    /// <summary>The only MP4 audio bitrates offered, so a hand-crafted setting can't mean an
    /// arbitrarily large track.</summary>
    public static readonly int[] AudioKbpsChoices = { 96, 128, 160, 192 };

    /// <summary>
    /// A stored value that doesn't parse, or isn't in the allowed list, reads as the fallback.
    /// </summary>
    static int GetInt(string key, int fallback, int[] allowed) {
        if (!int.TryParse(Settings.Get(key), out var n) || Array.IndexOf(allowed, n) < 0)
            return fallback;
        return n;
    }
    /// <summary>
    /// Writes don't validate, so a value outside the list is stored but still reads back as the
    /// fallback.
    /// </summary>
    static void SetInt(string key, int v) => Settings.Set(key, v.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Any stored value other than "gif", including none, means MP4.
    /// </summary>
    public static string Format { get => Settings.Get("VideoFormat") == "gif" ? "gif" : "mp4"; set => Settings.Set("VideoFormat", value == "gif" ? "gif" : "mp4"); }
    public static int Mp4Fps { get => GetInt("VideoMp4Fps", 30, Mp4FpsChoices); set => SetInt("VideoMp4Fps", value); }
    /// <summary>0 = smaller file, 1 = balanced, 2 = higher quality.</summary>
    public static int Mp4Quality { get => int.TryParse(Settings.Get("VideoMp4Quality"), out var q) ? Math.Clamp(q, 0, 2) : 1; set => SetInt("VideoMp4Quality", Math.Clamp(value, 0, 2)); }
    /// <summary>
    /// Mp4Quality clamps to 0–2, so a stored 7 reads as 2 and -3 as 0. A non-numeric value reads as
    /// 1. Anything but 0 or 2 maps to the balanced rate.
    /// </summary>
    public static double Mp4BitsPerPixel => Mp4Quality switch { 0 => 0.04, 2 => 0.20, _ => 0.09 };
    public static int GifFps { get => GetInt("VideoGifFps", 10, GifFpsChoices); set => SetInt("VideoGifFps", value); }
    public static int GifColors { get => GetInt("VideoGifColors", 256, GifColorChoices); set => SetInt("VideoGifColors", value); }
    public static int GifSize { get => GetInt("VideoGifSize", 100, GifSizeChoices); set => SetInt("VideoGifSize", value); }
    /// <summary>
    /// Enum.TryParse also accepts numbers, so IsDefined is what turns a number naming no member
    /// into None.
    /// </summary>
    public static SoundSource Sound { get => Enum.TryParse<SoundSource>(Settings.Get("VideoSound"), out var s) && Enum.IsDefined(s) ? s : SoundSource.None; set => Settings.Set("VideoSound", value.ToString()); }
    public static int AudioKbps { get => GetInt("VideoAudioKbps", 128, AudioKbpsChoices); set => SetInt("VideoAudioKbps", value); }
    public static bool GifLoop { get => Settings.GetBool("VideoGifLoop", true); set => Settings.SetBool("VideoGifLoop", value); }
    public static bool IncludeCursor { get => Settings.GetBool("VideoCursor", true); set => Settings.SetBool("VideoCursor", value); }
    public static bool Countdown { get => Settings.GetBool("VideoCountdown", true); set => Settings.SetBool("VideoCountdown", value); }
    public static bool CopyFile { get => Settings.GetBool("VideoCopyFile", false); set => Settings.SetBool("VideoCopyFile", value); }
    public static bool Notify { get => Settings.GetBool("VideoNotify", true); set => Settings.SetBool("VideoNotify", value); }
    /// <summary>
    /// Both null and empty stored values fall back to the default.
    /// </summary>
    public static string OutputFolder { get => Settings.Get("VideoFolder") is { Length: > 0 } v ? v : DefaultFolder; set => Settings.Set("VideoFolder", value); }
    public static string FileNamePattern {
        // Same fallback rule as OutputFolder.
        get => Settings.Get("VideoFileNamePattern") is { Length: > 0 } pattern ? pattern : "ZalvoDor {yyyy}-{MM}-{dd} {HH}{mm}{ss}";
        set => Settings.Set("VideoFileNamePattern", value);
    }

    /// <summary>The known-folder identifier behind %USERPROFILE%\Videos: unlike Environment.
    /// SpecialFolder.MyVideos (a fixed compat fallback), SHGetKnownFolderPath reports a folder
    /// the user has moved.</summary>
    static readonly Guid VideosFolderId = new("18989b1d-99b5-455b-841c-ab7c74e4ddfc");

    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>
    /// Starts from the SpecialFolder path and keeps it when the call fails or returns an empty
    /// string. Appends "Screen Recordings" without creating it.
    /// </summary>
    public static string DefaultFolder {
        get {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // Any exception from the native call, such as a missing entry point, leaves the
            // SpecialFolder path in place.
            try {
                if (SHGetKnownFolderPath(VideosFolderId, 0, IntPtr.Zero, out var p) == 0) {
                    // The shell allocates the string with the COM allocator, so it is freed with
                    // FreeCoTaskMem, even if copying it throws.
                    try {
                        var v = Marshal.PtrToStringUni(p);
                        if (!string.IsNullOrEmpty(v)) folder = v;
                    } finally { Marshal.FreeCoTaskMem(p); }
                }
            } catch { }
            return System.IO.Path.Combine(folder, "Screen Recordings");
        }
    }
}
