using ZalvoDor.Video;

namespace ZalvoDor.Shell;

internal partial class App
{
    /// The screen recorder, built at start with the app's tray; null until then (and in self-tests).
    public VideoController? Video { get; private set; }

    /// Builds the recorder on the app's tray; <paramref name="pickRegion"/> opens the region
    /// picker for a recording (CaptureController.StartVideo).
    internal void StartVideo(TrayHost tray, Func<bool, Task> pickRegion, IEnumerable<IAudioCaptureSource>? audioSources = null)
        => Video = new VideoController(tray, audioSources) { PickRegion = pickRegion };

    /// Hands a record-pause|resume|stop|cancel command from another copy to the recorder; false for other commands.
    internal bool RunVideoCommand(string command)
    {
        if (!command.StartsWith("record-", StringComparison.Ordinal)) return false;
        Video?.RunCommand(command);
        return true;
    }

    /// What an exit waits for: a recording stopped and published, or a countdown cleaned up.
    internal Task<bool> PrepareVideoForExitAsync() => Video?.PrepareForExitAsync() ?? Task.FromResult(true);
}
