namespace ZalvoDor.Shell;

internal partial class App
{
    /// The screen recorder, built at start with the app's tray; null until then (and in self-tests).
    public VideoController? Video { get; private set; }

    /// Builds the recorder on the app's tray; <paramref name="pickRegion"/> opens the region
    /// picker for a recording (CaptureController.StartVideo).
    internal void StartVideo(TrayHost tray, Func<bool, Task> pickRegion)
        => Video = new VideoController(tray) { PickRegion = pickRegion };

    /// Hands a record-pause|resume|stop|cancel command from another copy to the recorder; it ignores other commands.
    internal void RunVideoCommand(string command) => Video?.RunCommand(command);

    /// What an exit waits for: a recording stopped and published, or a countdown cleaned up.
    internal Task<bool> PrepareVideoForExitAsync() => Video?.PrepareForExitAsync() ?? Task.FromResult(true);
}
