using ZalvoDor.Capture;
using ZalvoDor.Services;

namespace ZalvoDor.Tests;

[Collection("Settings")]
public sealed class CaptureSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zd-capture-settings-").FullName;

    public CaptureSettingsTests() => Settings.UseFolder(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AFreshStoreGivesTheDefaults()
    {
        Assert.True(CaptureSettings.SaveToFolder);
        Assert.True(CaptureSettings.CopyToClipboard);
        Assert.False(CaptureSettings.ReviewFirst);
        Assert.Equal(CaptureMode.Region, CaptureSettings.LastMode);
        Assert.Equal("png", CaptureSettings.Format);
        Assert.Equal(90, CaptureSettings.JpegQuality);
        Assert.Equal(10, CaptureSettings.IntervalSeconds);
        Assert.Equal(OutputFiles.DefaultFolder, CaptureSettings.OutputFolder);
        Assert.Equal(CaptureSettings.DefaultFileNamePattern, CaptureSettings.FileNamePattern);
        Assert.Equal("Alt+Print Screen", CaptureSettings.ShortcutText(ShortcutAction.Window));
    }

    [Fact]
    public void NumbersAreClampedOnWriteAndOnRead()
    {
        CaptureSettings.JpegQuality = 5;
        Assert.Equal("10", Settings.Get("JpegQuality"));
        Settings.Set("DelaySeconds", "99");
        Assert.Equal(30, CaptureSettings.DelaySeconds);
        Settings.Set("IntervalSeconds", "0");
        Assert.Equal(1, CaptureSettings.IntervalSeconds);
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
        CaptureSettings.LastMode = CaptureMode.Qr;
        Assert.Equal(CaptureMode.Qr, CaptureSettings.LastMode);
    }
}
