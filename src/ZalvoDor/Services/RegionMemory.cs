using System.Text.Json;
using ZalvoDor.Capture;
using ZalvoDor.Native;

namespace ZalvoDor.Services;

/// The last captured region with the monitor layout it was taken on, and the saved regions. Both live in
/// Settings, so the app and the command line share them.
internal static class RegionMemory
{
    private const string LastKey = "RegionLast";
    private const string PresetsKey = "RegionPresets";
    private const int MaxPresets = 12;
    private static readonly object Gate = new();

    private sealed record StoredLast(int[] Region, int[][] Layout);
    private sealed record StoredPreset(string Name, int[]? Place, int Width, int Height);

    /// Remembers a region together with every monitor's bounds; the handles are not kept.
    public static void Remember(Win32.RECT region, IReadOnlyList<MonitorBounds> monitors)
    {
        var stored = new StoredLast(Pack(region), [.. monitors.Select(m => Pack(m.Bounds))]);
        lock (Gate) Settings.Set(LastKey, JsonSerializer.Serialize(stored));
    }

    public static bool HasLast => ReadLast() is not null;

    /// The last region, only while the monitors are laid out exactly as they were when it was taken.
    public static bool TryLast(IReadOnlyList<MonitorBounds> monitors, out Win32.RECT region)
    {
        region = default;
        if (ReadLast() is not { } last || Unpack(last.Region) is not { } rect) return false;
        var then = last.Layout.Select(Key).Order();
        var now = monitors.Select(m => Key(Pack(m.Bounds))).Order();
        if (!then.SequenceEqual(now)) return false;
        region = rect;
        return true;
    }

    /// Raised after a saved region is added, replaced or removed in this process.
    public static event Action? PresetsChanged;

    /// The saved regions in the order they were saved.
    public static IReadOnlyList<RegionPreset> Presets
    {
        get { lock (Gate) return ReadPresets(); }
    }

    /// Saves a region; one with the same name in any casing is replaced in its place, taking the new name.
    /// Past the limit the oldest is dropped.
    public static void SavePreset(RegionPreset preset)
    {
        lock (Gate)
        {
            var presets = ReadPresets();
            int at = presets.FindIndex(p => SameName(p.Name, preset.Name));
            if (at >= 0) presets[at] = preset;
            else presets.Add(preset);
            while (presets.Count > MaxPresets) presets.RemoveAt(0);
            WritePresets(presets);
        }
        PresetsChanged?.Invoke();
    }

    public static void RemovePreset(string name)
    {
        lock (Gate)
        {
            var presets = ReadPresets();
            if (presets.RemoveAll(p => SameName(p.Name, name)) == 0) return;
            WritePresets(presets);
        }
        PresetsChanged?.Invoke();
    }

    /// Where a saved region lands now: its place while the monitors still cover it whole, or its size
    /// centred on the pointer and kept inside the monitor under the pointer.
    public static bool Resolve(RegionPreset preset, Win32.POINT pointer, IReadOnlyList<MonitorBounds> monitors, out Win32.RECT region)
    {
        region = default;
        if (preset.Place is { } place)
        {
            long covered = monitors.Sum(m => Win32.RECT.Intersect(place, m.Bounds) is { IsEmpty: false } part
                ? (long)part.Width * part.Height : 0);
            if (place.IsEmpty || covered < (long)place.Width * place.Height) return false;
            region = place;
            return true;
        }
        if (monitors.FirstOrDefault(m => m.Bounds.Contains(pointer)) is not { } monitor) return false;
        var bounds = monitor.Bounds;
        int width = Math.Clamp(preset.Width, 1, bounds.Width), height = Math.Clamp(preset.Height, 1, bounds.Height);
        int left = Math.Clamp(pointer.X - width / 2, bounds.Left, bounds.Right - width);
        int top = Math.Clamp(pointer.Y - height / 2, bounds.Top, bounds.Bottom - height);
        region = new Win32.RECT(left, top, left + width, top + height);
        return true;
    }

    private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);

    private static StoredLast? ReadLast()
    {
        try { return Settings.Get(LastKey) is { Length: > 0 } json ? JsonSerializer.Deserialize<StoredLast>(json) : null; }
        catch (JsonException) { return null; }
    }

    private static List<RegionPreset> ReadPresets()
    {
        StoredPreset[]? stored;
        try { stored = Settings.Get(PresetsKey) is { Length: > 0 } json ? JsonSerializer.Deserialize<StoredPreset[]>(json) : null; }
        catch (JsonException) { stored = null; }
        return [.. (stored ?? []).Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => new RegionPreset(p.Name, Unpack(p.Place), p.Width, p.Height))];
    }

    private static void WritePresets(List<RegionPreset> presets) => Settings.Set(PresetsKey, JsonSerializer.Serialize(
        presets.Select(p => new StoredPreset(p.Name, p.Place is { } place ? Pack(place) : null, p.Width, p.Height)).ToArray()));

    private static int[] Pack(Win32.RECT r) => [r.Left, r.Top, r.Right, r.Bottom];

    private static Win32.RECT? Unpack(int[]? v) => v is [var l, var t, var r, var b] ? new Win32.RECT(l, t, r, b) : null;

    private static string Key(int[] v) => string.Join(",", v);
}
