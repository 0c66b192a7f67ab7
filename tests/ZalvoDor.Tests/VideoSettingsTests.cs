using ZalvoDor.Services;
using ZalvoDor.Video;

namespace ZalvoDor.Tests;

[Collection("Settings")]
public sealed class VideoSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zd-video-settings-").FullName;

    public VideoSettingsTests() => Settings.UseFolder(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ValuesOutsideTheChoicesAreRejected()
    {
        Settings.Set("VideoMp4Fps", "31");
        Settings.Set("VideoSound", "7");
        Settings.Set("VideoFormat", "avi");
        Settings.Set("VideoMp4Quality", "9");
        // Every stored value lies outside its choices, so each property falls back: mp4, 30 fps,
        // no sound, 0.20 bits per pixel.
        Assert.Equal(("mp4", 30, SoundSource.None, .20),
            (VideoSettings.Format, VideoSettings.Mp4Fps, VideoSettings.Sound, VideoSettings.Mp4BitsPerPixel));
    }
}
