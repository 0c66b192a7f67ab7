using ZalvoDor.Capture;
using ZalvoDor.Services;

namespace ZalvoDor.Tests;

/// <summary>
/// Settings is static and points at one folder, so these tests share a collection to keep them from
/// running in parallel.
/// </summary>
[Collection("Settings")]
public sealed class CaptureSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zd-capture-settings-").FullName;

    public CaptureSettingsTests() => Settings.UseFolder(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void NumbersAreClampedOnWriteAndOnRead()
    {
        // A quality below the floor of 10 is clamped before it is stored.
        CaptureSettings.JpegQuality = 5;
        Assert.Equal("10", Settings.Get("JpegQuality"));
        Settings.Set("DelaySeconds", "99");
        Assert.Equal(30, CaptureSettings.DelaySeconds);
        Settings.Set("IntervalSeconds", "0");
        Assert.Equal(1, CaptureSettings.IntervalSeconds);
        // Unparsable text falls back to the default of 10, not to the minimum.
        Settings.Set("IntervalSeconds", "ten");
        Assert.Equal(10, CaptureSettings.IntervalSeconds);
    }

    [Fact]
    public void UnknownValuesFallBack()
    {
        CaptureSettings.Format = "gif";
        Assert.Equal("png", Settings.Get("Format"));
        Settings.Set("LastMode", "Video");
        Assert.Equal(CaptureMode.Region, CaptureSettings.LastMode);
    }
}
