using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Services;

namespace ZalvoDor.Tests;

/// <summary>
/// Settings is one static store, so this class joins the serial collection that the other settings
/// tests use.
/// </summary>
[Collection("Settings")]
public sealed class RegionMemoryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zd-regions-").FullName;
    /// <summary>
    /// Left is the primary 1920x1080 monitor at the origin. Right sits beside it, from x 1920 to
    /// 3840.
    /// </summary>
    private static readonly MonitorBounds Left = new(1, new Win32.RECT(0, 0, 1920, 1080), true);
    private static readonly MonitorBounds Right = new(2, new Win32.RECT(1920, 0, 3840, 1080), false);

    public RegionMemoryTests() => Settings.UseFolder(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void LastRegionRepeatsOnlyOnTheLayoutItWasTakenOn()
    {
        Assert.False(RegionMemory.HasLast);
        var region = new Win32.RECT(1800, 100, 2100, 300);
        RegionMemory.Remember(region, [Left, Right]);
        Settings.UseFolder(_dir);   // read back from the file, as the command line does

        Assert.True(RegionMemory.HasLast);
        // The layout is matched by bounds and primary flag, not by handle or order. A new handle
        // and a swapped order still repeat the region.
        Assert.True(RegionMemory.TryLast([Right with { Handle = 9 }, Left], out var repeated));
        Assert.Equal(region, repeated);
        // If a monitor is gone, or one is resized (here to 2560x1440), the region is not repeated.
        Assert.False(RegionMemory.TryLast([Left], out _));
        Assert.False(RegionMemory.TryLast([Left, Right with { Bounds = new Win32.RECT(1920, 0, 4480, 1440) }], out _));
    }

    [Fact]
    public void UnreadableStoredRegionIsNoRegion()
    {
        Settings.Set("RegionLast", "{not json");
        Settings.Set("RegionPresets", "[1,2");
        Assert.False(RegionMemory.HasLast);
        Assert.False(RegionMemory.TryLast([Left], out _));
        Assert.Empty(RegionMemory.Presets);
    }

    [Fact]
    public void PresetsReplaceByNameInPlaceKeepTheNewestTwelveAndRemove()
    {
        RegionMemory.SavePreset(new RegionPreset("Ticket", new Win32.RECT(0, 0, 300, 200), 300, 200));
        RegionMemory.SavePreset(new RegionPreset("Square", null, 400, 400));
        // "ticket" matches "Ticket" regardless of case. It takes Ticket's place in the list, and
        // its own name and rectangle win.
        RegionMemory.SavePreset(new RegionPreset("ticket", new Win32.RECT(10, 10, 110, 60), 100, 50));
        Settings.UseFolder(_dir);

        Assert.Equal(["ticket", "Square"], RegionMemory.Presets.Select(p => p.Name));
        Assert.Equal(new Win32.RECT(10, 10, 110, 60), RegionMemory.Presets[0].Place);
        Assert.True(RegionMemory.Presets[1].IsFixedSize);

        // Fifteen more presets make seventeen. The five oldest (ticket, Square, P0, P1, P2) drop,
        // so P3 comes first.
        for (int i = 0; i < 15; i++) RegionMemory.SavePreset(new RegionPreset("P" + i, null, 100 + i, 100));
        Assert.Equal(12, RegionMemory.Presets.Count);
        Assert.Equal("P3", RegionMemory.Presets[0].Name);
        // Removal also matches the name regardless of case.
        RegionMemory.RemovePreset("p14");
        Assert.DoesNotContain(RegionMemory.Presets, p => p.Name == "P14");
        Assert.Equal(11, RegionMemory.Presets.Count);
    }

    [Fact]
    public void EveryChangeOfTheSavedRegionsIsAnnouncedForTheAltKeys()
    {
        int changes = 0;
        Action count = () => changes++;
        RegionMemory.PresetsChanged += count;
        try
        {
            RegionMemory.SavePreset(new RegionPreset("Ticket", null, 300, 200));
            // Removing a name that is not there raises no event. The count of two is the save and
            // the real removal.
            RegionMemory.RemovePreset("Nothing");
            RegionMemory.RemovePreset("ticket");
            Assert.Equal(2, changes);
        }
        finally { RegionMemory.PresetsChanged -= count; }
    }

    [Fact]
    public void FixedSizeIsCentredOnThePointerAndKeptOnItsMonitor()
    {
        var square = new RegionPreset("Square", null, 400, 400);
        // Centred on (3830, 5), the square would cross the top and right edges. It is pushed back
        // inside Right: 3440..3840, 0..400.
        Assert.True(RegionMemory.Resolve(square, new Win32.POINT { X = 3830, Y = 5 }, [Left, Right], out var clamped));
        Assert.Equal(new Win32.RECT(3440, 0, 3840, 400), clamped);
        Assert.True(RegionMemory.Resolve(square, new Win32.POINT { X = 1000, Y = 500 }, [Left, Right], out var centred));
        // Centred on (1000, 500), a 400x400 square spans 800..1200 and 300..700.
        Assert.Equal(new Win32.RECT(800, 300, 1200, 700), centred);
        // A size larger than the monitor shrinks to the whole monitor.
        Assert.True(RegionMemory.Resolve(new RegionPreset("Huge", null, 5000, 5000), new Win32.POINT { X = 10, Y = 10 }, [Left], out var shrunk));
        Assert.Equal(Left.Bounds, shrunk);
        // The right edge, x 3840, is exclusive. A pointer there is on no monitor, so nothing
        // resolves.
        Assert.False(RegionMemory.Resolve(square, new Win32.POINT { X = 3840, Y = 5 }, [Left, Right], out _));
    }

    [Fact]
    public void SavedPlaceMustStillBeWhollyOnTheMonitors()
    {
        var spanning = new RegionPreset("Span", new Win32.RECT(1800, 100, 2100, 300), 300, 200);
        // A saved place ignores the pointer. It resolves only while it lies wholly on the
        // monitors.
        Assert.True(RegionMemory.Resolve(spanning, default, [Left, Right], out var place));
        Assert.Equal(spanning.Place, place);
        Assert.False(RegionMemory.Resolve(spanning, default, [Left], out _));
    }
}
