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
    public void DefaultsApplyAndValuesOutsideTheChoicesAreRejected()
    {
        Assert.Equal(("mp4", 30, 10, 256, 100, 128, SoundSource.None, .09), (VideoSettings.Format, VideoSettings.Mp4Fps,
            VideoSettings.GifFps, VideoSettings.GifColors, VideoSettings.GifSize, VideoSettings.AudioKbps, VideoSettings.Sound, VideoSettings.Mp4BitsPerPixel));
        Assert.EndsWith("Screen Recordings", VideoSettings.OutputFolder);

        foreach (var key in new[] { "VideoMp4Fps", "VideoGifFps", "VideoGifColors", "VideoGifSize", "VideoAudioKbps" })
            Settings.Set(key, "31");
        Settings.Set("VideoSound", "7");
        Settings.Set("VideoFormat", "avi");
        Settings.Set("VideoMp4Quality", "9");
        Assert.Equal(("mp4", 30, 10, 256, 100, 128, SoundSource.None, .20), (VideoSettings.Format, VideoSettings.Mp4Fps,
            VideoSettings.GifFps, VideoSettings.GifColors, VideoSettings.GifSize, VideoSettings.AudioKbps, VideoSettings.Sound, VideoSettings.Mp4BitsPerPixel));
    }

    [Fact]
    public void ValuesAreStoredUnderTheirKeys()
    {
        VideoSettings.Sound = SoundSource.Both;
        VideoSettings.GifFps = 25;
        VideoSettings.Format = "gif";
        VideoSettings.GifLoop = false;
        Assert.Equal(("Both", "25", "gif", "0"), (Settings.Get("VideoSound"), Settings.Get("VideoGifFps"), Settings.Get("VideoFormat"), Settings.Get("VideoGifLoop")));
        Assert.Equal((SoundSource.Both, 25, "gif", false), (VideoSettings.Sound, VideoSettings.GifFps, VideoSettings.Format, VideoSettings.GifLoop));
    }
}
