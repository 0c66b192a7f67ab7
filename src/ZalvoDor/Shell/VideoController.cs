/*
 * Drives one screen recording through its phases: Starting shows the chrome, registers hotkeys,
 * runs an optional three-second countdown and opens the Recorder; Recording refreshes the chrome
 * on a 200 ms timer and watches for recorder failure; Stopping stops, then publishes or deletes.
 * Tray, chrome, hotkeys and RunCommand all go through Toggle, StopAsync and TogglePause, which
 * read _phase to cancel a start, begin a stop or join one underway. Output is written to a hidden
 * staging folder and moved out under its final name only when kept; End runs last, resetting the
 * tray and running the caller's restore action once.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Services;
using ZalvoDor.Video;

namespace ZalvoDor.Shell;

/// Runs one screen recording at a time: countdown, recorder, chrome, tray state, the recording
/// keys, and publishing the file. UI thread only.
internal sealed class VideoController
{
    /// <summary>
    /// Starting spans the countdown and the opening of the recorder; Stopping lasts from StopAsync
    /// until FinishAsync returns.
    /// </summary>
    private enum Phase { Idle, Starting, Recording, Stopping }

    /// <summary>
    /// Hotkey ids registered on the message-only window; KeyProc maps them back to actions.
    /// </summary>
    private const int HotkeyPause = 0x7201, HotkeyStop = 0x7202, HotkeyDiscard = 0x7203;

    private readonly TrayHost _tray;
    private readonly IEnumerable<IAudioCaptureSource>? _audioSources;
    private readonly Func<string, IVideoSink>? _sinkFactory;
    private readonly Func<IFrameGrabber>? _grabberFactory;
    private readonly Action<string, string> _warn;
    private Phase _phase;
    private CancellationTokenSource? _cancelStart;
    /// <summary>
    /// Completed by a shortcut press during the countdown to skip its remaining seconds.
    /// </summary>
    private TaskCompletionSource? _startNow;
    /// <summary>
    /// These hold the running start and finish so later callers await the same task; they begin
    /// completed, so awaiting them while idle returns at once.
    /// </summary>
    private Task _starting = Task.CompletedTask;
    private Task<bool> _stopping = Task.FromResult(true);
    private Action? _restore;
    private RecordingChrome? _chrome;
    private HwndSource? _keys;
    private DispatcherTimer? _timer;
    private Recorder? _recorder;
    /// <summary>
    /// _stage is the hidden staging folder and _staged the file written inside it; DeleteStage
    /// clears both.
    /// </summary>
    private string? _stage, _staged, _folder, _extension;
    private DateTime _startedAt;
    private int _width, _height;
    private CaptureMode _mode;

    /// Opens the region picker for a recording (CaptureController.StartVideo); App sets it.
    public Func<bool, Task>? PickRegion { get; set; }

    /// True from the start of a countdown until the recording is published or deleted and
    /// everything around it is put back.
    public bool IsRecording => _phase != Phase.Idle;

    /// <summary>
    /// Only true in Recording; during Starting or Stopping the state reads as not paused.
    /// </summary>
    public bool IsPaused => _phase == Phase.Recording && _recorder?.IsPaused == true;

    /// The file the last recording was published as; null after a discard or a failure.
    public string? LastVideoPath { get; private set; }

    private static string Loc(string key) => LocaleManager.Loc(key);

    public VideoController(TrayHost tray, IEnumerable<IAudioCaptureSource>? audioSources = null,
        Func<string, IVideoSink>? sinkFactory = null, Func<IFrameGrabber>? grabberFactory = null,
        Action<string, string>? warn = null)
    {
        _tray = tray;
        _audioSources = audioSources;
        _sinkFactory = sinkFactory;
        _grabberFactory = grabberFactory;
        // Warnings go to the tray balloon unless another handler is passed in.
        _warn = warn ?? tray.ShowWarning;
        _tray.RecordRequested += () => Toggle(false);
        _tray.PauseRecordingRequested += TogglePause;
        _tray.DiscardRecordingRequested += () => _ = StopAsync(true);
        // The tray calls this whenever it needs the current pause state.
        _tray.RecordingPaused = () => IsPaused;
    }

    /// Records <paramref name="region"/>; <paramref name="restore"/> runs once when it is over,
    /// however it ends. Failures are warned about, never thrown.
    public Task StartAsync(Win32.RECT region, Action? restore = null, CaptureMode mode = CaptureMode.Region)
    {
        // A second start while busy is refused, but its restore action still runs so the caller's
        // state is put back.
        if (_phase != Phase.Idle)
        {
            restore?.Invoke();
            return Task.CompletedTask;
        }
        _phase = Phase.Starting;
        _restore = restore;
        _mode = mode;
        LastVideoPath = null;
        _cancelStart = new CancellationTokenSource();
        // RunContinuationsAsynchronously keeps the countdown's continuation off the stack of
        // whoever calls TrySetResult.
        _startNow = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _starting = RunStartAsync(region, _cancelStart.Token, _startNow.Task);
        return _starting;
    }

    private async Task RunStartAsync(Win32.RECT region, CancellationToken cancel, Task startNow)
    {
        Recorder? recorder = null;
        try
        {
            // Chrome and hotkeys are live during the countdown too, so Stop or Discard then
            // cancels the start.
            _chrome = new RecordingChrome(region);
            _chrome.PauseClicked += TogglePause;
            _chrome.StopClicked += () => _ = StopAsync(false);
            _chrome.DiscardClicked += () => _ = StopAsync(true);
            _chrome.Show();
            RegisterKeys();
            if (VideoSettings.Countdown)
                for (int seconds = 3; seconds >= 1 && !startNow.IsCompleted; seconds--)
                {
                    _chrome.SetCountdown(seconds);
                    // Waits one second or until startNow completes; a cancelled Delay does not
                    // make WhenAny throw, so the next line turns cancellation into an exception.
                    // E.g. a cancel at 1.5 s ends the second wait early and then throws.
                    await Task.WhenAny(Task.Delay(1000, cancel), startNow);
                    cancel.ThrowIfCancellationRequested();
                }
            // Covers cancellation when the countdown is off or was cut short by startNow.
            cancel.ThrowIfCancellationRequested();

            bool gif = VideoSettings.Format == "gif";
            if (!gif)
            {
                // For MP4 the region keeps its top-left corner and takes the size EvenSize
                // returns.
                var (width, height) = Mp4Encoder.EvenSize(region.Width, region.Height);
                region = new Win32.RECT(region.Left, region.Top, region.Left + width, region.Top + height);
            }
            // GIF recordings carry no sound: both the sound setting and the injected audio sources
            // are dropped.
            var sound = gif ? SoundSource.None : VideoSettings.Sound;
            var sources = gif ? null : _audioSources;
            bool hasAudio = sources is not null || sound != SoundSource.None;
            _extension = gif ? "gif" : "mp4";
            _width = region.Width;
            _height = region.Height;
            _folder = VideoSettings.OutputFolder;
            Directory.CreateDirectory(_folder);
            // A GUID-named folder per recording inside the output folder keeps unfinished files
            // apart from published ones; failing to hide it is ignored.
            _stage = Path.Combine(_folder, $".ZalvoDor-staging-{Guid.NewGuid():N}");
            Directory.CreateDirectory(_stage);
            try { File.SetAttributes(_stage, File.GetAttributes(_stage) | FileAttributes.Hidden); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            _staged = OutputFiles.NextPath(_stage, "recording." + _extension);

            // An injected sink factory wins over the built-in encoders. A GIF colour setting of
            // 256 or more is passed as 255, and GifSize is a percentage (50 gives scale 0.5). MP4
            // audio bitrate is AudioKbps×1000 (128 gives 128000), or 0 without audio.
            var sink = _sinkFactory?.Invoke(_staged) ?? (gif
                ? new GifEncoder(_staged, colors: VideoSettings.GifColors >= 256 ? 255 : VideoSettings.GifColors,
                    scale: VideoSettings.GifSize / 100.0, loop: VideoSettings.GifLoop)
                : new Mp4Encoder(_staged, VideoSettings.Mp4BitsPerPixel,
                    hasAudio ? VideoSettings.AudioKbps * 1000 : 0));
            recorder = new Recorder(region, sink, gif ? VideoSettings.GifFps : VideoSettings.Mp4Fps,
                VideoSettings.IncludeCursor, sound, sources, _grabberFactory);
            // Taken before the recorder starts; FinishAsync uses it to build the file name.
            _startedAt = DateTime.Now;
            await recorder.StartAsync();
            // A cancel that arrived while StartAsync was running is handled here.
            if (cancel.IsCancellationRequested)
            {
                // Cancelled while the pipeline opened: nothing of it is kept.
                try { await recorder.StopAsync(); } catch { }
                throw new OperationCanceledException(cancel);
            }
        }
        catch (Exception ex)
        {
            // Every failed or cancelled start ends here: stage folder and chrome are removed, a
            // warning is shown unless it was a cancellation, then End restores and goes idle.
            DeleteStage();
            CloseChrome();
            if (ex is not OperationCanceledException)
                _warn(Loc("Str_Rec_FailedTitle"), ex.Message);
            End();
            return;
        }

        // Only a recorder that started without being cancelled is stored, so FinishAsync can rely
        // on _recorder being set in Recording.
        _recorder = recorder;
        _phase = Phase.Recording;
        _tray.SetRecording(true);
        _chrome!.SetRecording(TimeSpan.Zero, false);
        _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    /// Refreshes the chrome, and keeps what was recorded once the recorder has failed.
    private void Tick()
    {
        // Ticks that arrive once stopping has begun are ignored.
        if (_phase != Phase.Recording || _recorder is null) return;
        if (_recorder.HasFailed)
        {
            // On recorder failure the recording is stopped with discard false, so a finalized file
            // is still published.
            _ = StopAsync(false);
            return;
        }
        _chrome?.SetRecording(_recorder.Elapsed, _recorder.IsPaused);
    }

    /// Ends the recording (keeps it, or deletes it when <paramref name="discard"/>); during the
    /// countdown it cancels the start. Later callers wait for the same ending.
    public Task StopAsync(bool discard)
    {
        switch (_phase)
        {
            case Phase.Starting:
                // Cancelling the start and returning RunStartAsync's task means the caller resumes
                // after its cleanup; discard has no effect here since nothing is kept yet.
                _cancelStart?.Cancel();
                return _starting;
            case Phase.Recording:
                // The phase changes before FinishAsync runs, so repeated calls take the Stopping
                // branch and share one task.
                _phase = Phase.Stopping;
                _stopping = FinishAsync(discard);
                return _stopping;
            case Phase.Stopping:
                return _stopping;
            default:
                return Task.CompletedTask;
        }
    }

    /// Lets an exit wait for the recording to be kept (or a countdown to be cleaned up).
    /// False when a recording that should have been kept could not be.
    public async Task<bool> PrepareForExitAsync()
    {
        switch (_phase)
        {
            case Phase.Starting:
                _cancelStart?.Cancel();
                await _starting;
                return true;
            case Phase.Recording:
            case Phase.Stopping:
                // In Stopping this just returns the existing task; in Recording it starts a
                // keeping stop. Either way the result says whether the recording was kept.
                _ = StopAsync(false);
                return await _stopping;
            default:
                return true;
        }
    }

    private async Task<bool> FinishAsync(bool discard)
    {
        var recorder = _recorder!;
        // The timer stops first so Tick cannot start another stop while this one runs.
        _timer?.Stop();
        _timer = null;
        try { _chrome?.SetSaving(); } catch { }
        Exception? error = null;
        // A stop error is remembered but does not prevent publishing a finalized file; only the
        // first error is warned about.
        try { await recorder.StopAsync(); }
        catch (Exception ex) { error = ex; }

        string? published = null;
        // A discard counts as success; otherwise kept stays false unless publishing succeeds.
        bool kept = discard;
        if (!discard && recorder.IsFinalized)
        {
            try
            {
                var name = OutputFiles.FileName(VideoSettings.FileNamePattern, _startedAt, _mode,
                    _width, _height, _extension!);
                published = OutputFiles.PublishUnique(_staged!, _folder!, name);
                kept = true;
            }
            catch (Exception ex) { error ??= ex; }
        }
        // The staging folder is deleted in every case, taking a discarded or unpublished recording
        // with it.
        DeleteStage();
        LastVideoPath = published;
        _recorder = null;
        if (error is not null)
            _warn(Loc("Str_Rec_FailedTitle"), error.Message);
        if (published is not null)
            Announce(published);
        // Chrome and hotkeys go after the warning and announcement; End then resets the tray,
        // restores and goes idle.
        CloseChrome();
        End();
        return kept;
    }

    /// The file drop copy and the balloon, as the video settings ask.
    private void Announce(string path)
    {
        if (VideoSettings.CopyFile)
        {
            try { Clipboard.SetFileDropList(new StringCollection { path }); }
            catch (ExternalException ex)
            {
                // A busy clipboard raises ExternalException; the recording stays published and
                // only a warning is shown.
                _tray.ShowWarning(Loc("Str_Tray_ClipboardBusyTitle"), string.Format(Loc("Str_Tray_ClipboardBusy"), ex.Message));
            }
        }
        if (VideoSettings.Notify)
            _tray.ShowInfo(Loc("Str_Rec_SavedTitle"), Path.GetFileName(path), () =>
            {
                // Clicking the balloon opens the file with its associated program; any failure to
                // open it is ignored.
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
            });
    }

    public void Pause()
    {
        if (_phase != Phase.Recording) return;
        _recorder?.Pause();
        // Refreshes the chrome at once instead of waiting up to 200 ms for the timer.
        Tick();
    }

    public void Resume()
    {
        if (_phase != Phase.Recording) return;
        _recorder?.Resume();
        Tick();
    }

    public void TogglePause()
    {
        if (IsPaused) Resume();
        else Pause();
    }

    /// The record command: starts (through the picker) when idle, stops when recording; during
    /// the countdown a shortcut starts at once and anything else cancels.
    public void Toggle(bool fromShortcut)
    {
        switch (_phase)
        {
            // A shortcut during the countdown skips the rest of it; any other record command
            // cancels the start, in Recording it stops and keeps, and in Stopping nothing happens.
            case Phase.Starting when fromShortcut:
                _startNow?.TrySetResult();
                break;
            case Phase.Starting:
            case Phase.Recording:
                _ = StopAsync(false);
                break;
            case Phase.Idle:
                // fromShortcut is passed on to the picker.
                _ = PickRegion?.Invoke(fromShortcut);
                break;
        }
    }

    /// The record-pause|resume|stop|cancel commands another copy sends; nothing when idle.
    public void RunCommand(string command)
    {
        // Unknown commands are ignored, and each one does nothing outside the phase it applies to.
        switch (command)
        {
            case "record-pause": Pause(); break;
            case "record-resume": Resume(); break;
            case "record-stop": _ = StopAsync(false); break;
            case "record-cancel": _ = StopAsync(true); break;
        }
    }

    /// Pause, Stop and Discard keys while the session lasts, on a message-only window (never on screen).
    private void RegisterKeys()
    {
        _keys = new HwndSource(new HwndSourceParameters("ZalvoDor recording keys")
        {
            ParentWindow = new IntPtr(-3),
            Width = 0,
            Height = 0,
        });
        _keys.AddHook(KeyProc);
        // Ctrl+Shift+R toggles pause, Ctrl+R stops and keeps, Ctrl+Shift+D discards; MOD_NOREPEAT
        // makes a held key fire once.
        uint r = (uint)KeyInterop.VirtualKeyFromKey(Key.R), d = (uint)KeyInterop.VirtualKeyFromKey(Key.D);
        Win32.RegisterHotKey(_keys.Handle, HotkeyPause, Win32.MOD_CONTROL | Win32.MOD_SHIFT | Win32.MOD_NOREPEAT, r);
        Win32.RegisterHotKey(_keys.Handle, HotkeyStop, Win32.MOD_CONTROL | Win32.MOD_NOREPEAT, r);
        Win32.RegisterHotKey(_keys.Handle, HotkeyDiscard, Win32.MOD_CONTROL | Win32.MOD_SHIFT | Win32.MOD_NOREPEAT, d);
    }

    private IntPtr KeyProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != Win32.WM_HOTKEY) return IntPtr.Zero;
        switch (wParam.ToInt32())
        {
            case HotkeyPause: TogglePause(); handled = true; break;
            case HotkeyStop: _ = StopAsync(false); handled = true; break;
            case HotkeyDiscard: _ = StopAsync(true); handled = true; break;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Can run more than once: the chrome and key window are null-checked and cleared.
    /// </summary>
    private void CloseChrome()
    {
        _chrome?.Close();
        _chrome = null;
        if (_keys is null) return;
        foreach (var id in new[] { HotkeyPause, HotkeyStop, HotkeyDiscard })
            Win32.UnregisterHotKey(_keys.Handle, id);
        _keys.Dispose();
        _keys = null;
    }

    private void DeleteStage()
    {
        if (_stage is not null)
            try { Directory.Delete(_stage, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        _stage = _staged = null;
    }

    /// Resets the tray, puts the editor back once, and goes idle.
    private void End()
    {
        _tray.SetRecording(false);
        // _restore is cleared before it is invoked so it runs only once; the finally sets Idle
        // even if restore throws.
        var restore = _restore;
        _restore = null;
        _cancelStart?.Dispose();
        _cancelStart = null;
        _startNow = null;
        try { restore?.Invoke(); }
        finally { _phase = Phase.Idle; }
    }
}
