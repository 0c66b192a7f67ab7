using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows;
using ZalvoDor.Capture;
using ZalvoDor.Controls;
using ZalvoDor.Native;
using static ZalvoDor.Native.Win32;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal sealed class CaptureController
{
    private readonly TrayHost _tray;
    private readonly VideoController? _video;
    private bool _busy;

    /// True while a capture flow is already on screen. Hotkeys are global,
    /// so pressing Print again must not start a second overlay on top.
    internal bool IsBusy => _busy;

    // Gets the editor out of the way before the screen is captured, so it is
    // not grabbed along with the screen. Returns what puts it back.
    // Null where there is nothing on screen.
    public Func<Task<Action>>? HideEditor { get; set; }

    private static string Loc(string key) => LocaleManager.Loc(key);

    public BitmapSource? Last { get; private set; }

    /// A screenshot finished. The bool is true when it came from the QR mode.
    public event Action<BitmapSource, DateTime, string?, bool>? Captured;

    /// Path of the most recent file we wrote, if any.
    public string? LastSavedPath { get; private set; }

    public CaptureController(TrayHost tray, VideoController? video = null)
    {
        _tray = tray;
        _video = video;
        _tray.CaptureRequested += (action, mode, fg) =>
        {
            // The video shortcut records, if there is a recorder.
            if (action == ShortcutAction.Video)
            { App.Instance.Video?.Toggle(fromShortcut: true); return; }
            // Repeats whatever was cut last, where it last was. No overlay, no
            // search, nothing to line back up.
            if (action == ShortcutAction.RepeatRegion)
            { _ = RepeatRegion(fromShortcut: true); return; }
            // Toggles. No overlay; the ticks come from a timer.
            if (action == ShortcutAction.Interval)
            { ToggleInterval(); return; }
            // Any other action takes the shortcut route.
            if (action is not null)
                _ = StartFromShortcut((ShortcutAction)action, fg);
            else
                _ = RunAsync(null, mode, fg);
        };
        _tray.SaveLastRequested += SaveLast;
        _tray.PrintLastRequested += PrintLast;
        // Read each time the tray asks, so it follows Last without being kept in sync.
        _tray.HasLastCapture = () => Last is not null;
        // Opened fresh each time, so what is last and what is saved are current.
        _tray.RegionItems = RegionMenuItems;
    }

    /// Captures with an explicit mode, for menu items and hotkeys.
    public Task Start(CaptureMode mode)
        => RunAsync(action: null, requested: mode, foreground: default);

    /// A capture starting from a shortcut: it carries both what the user chose
    /// (a region, a window, a monitor) and what the key does on its own.
    public Task StartFromShortcut(ShortcutAction action, nint foreground = default)
        => RunAsync(action, requested: null, foreground);

    /// Starts a screen recording on the same selection the screen grabs use.
    public Task StartVideo(bool fromShortcut) => RunAsync(
        fromShortcut ? ShortcutAction.Video : null,
        CaptureMode.Region, video: true);

    // A shortcut can ask for one specific thing regardless of the saved mode:
    // the window key means the window, the monitor key the screen under the
    // cursor. Everything else works in whatever mode was last used.
    internal static CaptureMode Resolve(ShortcutAction? action, CaptureMode? mode)
        => mode ?? (action switch
        {
            ShortcutAction.Window => CaptureMode.Window,
            ShortcutAction.Monitor => CaptureMode.Monitor,
            ShortcutAction.AllMonitors => CaptureMode.AllMonitors,
            _ => CaptureMode.Region,
        });

    private async Task RunAsync(ShortcutAction? action, CaptureMode? requested,
                                nint foreground = default, bool video = false,
                                RECT? fixedRegion = null, bool interval = false)
    {
        // A recording is a session, not a capture: a second Print press during
        // it must not start overlay selection on top.
        if (_busy || (_video ?? App.Instance.Video)?.IsRecording == true) return;
        // Set before the first await. Everything here runs on the UI thread, so nothing else can
        // pass the check above until finally clears it. The recording check also covers interval
        // ticks and repeats, so none of them can start during a recording.
        _busy = true;
        // Puts the editor back once the capture is done.
        System.Action? restore = null;

        try
        {
            // An explicit mode wins over the key: Resolve(Window, Region) is Region, and
            // Resolve(null, null) falls back to Region. Only the shortcut path passes an action,
            // so menu captures with a fixed region still hide the editor.
            var mode = Resolve(action, requested);

            // A shortcut with a known target has nothing to search for, so
            // there is no editor to get out of the way.
            if (action is null && !interval && HideEditor != null)
                restore = await HideEditor();

            // Interval shots ignore the start delay. Other captures wait in whole seconds, so 3
            // becomes 3000 ms.
            int delay = interval ? 0 : CaptureSettings.DelaySeconds;
            if (delay > 0)
                await Task.Delay(delay * 1000);

            // Grab the desktop before the selector opens so the screenshot never
            // includes the selector itself.
            var frozen = FrozenDesktop.Capture(CaptureSettings.IncludeCursor);

            nint sourceWindow = nint.Zero;
            BitmapSource? result;

            if (fixedRegion is RECT fixedRect)
            {
                var clipped = RECT.Intersect(fixedRect, frozen.Bounds);
                // A remembered region entirely off the current desktop gives nothing; the finally
                // block still runs.
                if (clipped.IsEmpty) return;
                mode = CaptureMode.Region;
                result = frozen.Crop(clipped);
                sourceWindow = frozen.WindowAt(Center(clipped))?.Handle ?? nint.Zero;
            }
            else if (video || action == ShortcutAction.LastMode || mode is CaptureMode.Region or CaptureMode.Qr
                     || (mode == CaptureMode.Window && (CaptureSettings.PickWindow || foreground == nint.Zero)))
            {
                // Recording always gets a region. The keys that act on
                // something particular (a window, a monitor) also let you
                // choose once instead of doing whatever was last used.
                var selector = new RegionSelector(frozen, showBar: true, mode: mode, video: video);
                // Null means the selection was cancelled.
                var chosen = await selector.RunAsync();
                if (chosen is null) return;
                // The selector bar can switch modes, so the mode it ends in replaces the one it
                // opened with.
                mode = selector.Mode;
                if (selector.IsVideo)
                {
                    // A recording is its own session: it keeps its own
                    // editor restore (fired once capture actually begins)
                    // instead of sharing the screenshot cleanup.
                    var videoController = _video ?? App.Instance.Video;
                    if (videoController != null)
                    { var fire = restore; restore = null; await videoController.StartAsync(chosen.Value, fire, mode); }
                    return;
                }
                var picked = selector.PickedWindow != nint.Zero
                    ? selector.PickedWindow
                    : frozen.WindowAt(Center(chosen.Value))?.Handle ?? nint.Zero;
                sourceWindow = picked;

                // Only a window the selector reported is captured as a window. With none, the
                // chosen rectangle is cropped even in Window mode, and the window under its centre
                // still names the source.
                if (mode == CaptureMode.Window && WindowCapture.CapturableRoot(selector.PickedWindow) is var root && root != nint.Zero)
                {
                    var window = await WindowCapture.CaptureAsync(
                        root,
                        frozenDesktop: frozen
                    );
                    result = window.Image;
                    if (!window.UsedWindowSurface && result != null)
                        WarnWindowFallback();
                    sourceWindow = root;
                }
                else
                {
                    result = frozen.Crop(chosen.Value);
                    // Where it was cut from, so a repeat with Last mode lands
                    // on the same patch. Only when that is what was captured:
                    // a window boundary is not a wish about a region.
                    if (mode == CaptureMode.Region) RegionMemory.Remember(chosen.Value, frozen.Monitors);
                }
            }
            else
            {
                switch (mode)
                {
                    case CaptureMode.Window:
                        var root = WindowCapture.CapturableRoot(foreground);
                        // Nothing capturable in front: fall back to the monitor under the cursor,
                        // with no source window recorded.
                        if (root == nint.Zero)
                        {
                            GetCursorPos(out var cursor);
                            result = frozen.Crop(frozen.MonitorAt(cursor).Bounds);
                            break;
                        }

                        var window = await WindowCapture.CaptureAsync(
                            root,
                            frozenDesktop: frozen
                        );
                        result = window.Image;
                        if (!window.UsedWindowSurface && result != null)
                            WarnWindowFallback();
                        sourceWindow = root;
                        break;

                    case CaptureMode.Monitor:
                        GetCursorPos(out var pt);
                        result = frozen.Crop(frozen.MonitorAt(pt).Bounds);
                        sourceWindow = frozen.WindowAt(pt)?.Handle ?? nint.Zero;
                        break;

                    default:
                        // AllMonitors and any other mode take the whole frozen desktop.
                        result = frozen.Crop(frozen.Bounds);
                        sourceWindow = foreground;
                        break;
                }
            }

            if (result is not null) Deliver(result, mode, sourceWindow, interval);
        }
        catch (Exception ex)
        {
            // Callers discard this task, so any failure has to end here as a toast rather than
            // escape unobserved.
            _tray.ShowWarning(Loc("Str_Tray_FailedTitle"), ex.Message);
        }
        finally
        {
            // Runs on every exit, including the early returns for a cancelled selection or an
            // empty region, so a bail-out never leaves the controller stuck busy.
            _busy = false;
            restore?.Invoke();
        }
    }

    private void Deliver(BitmapSource result, CaptureMode mode, nint source, bool interval)
    {
        if (CaptureSettings.PlaySound) ShutterSound.Play();
        CaptureSettings.LastMode = mode;
        // Every shot is filed, none of these will prompt. Taken before Publish
        // so one thought about a capture is one thought. A full queue says so
        // rather than failing without a word.
        var takenAt = DateTime.Now;
        if (!CaptureLibrary.Add(result, takenAt, ModeKey(mode),
                source != nint.Zero ? Win32.WindowTitle(source) : null,
                Win32.ProcessName(source)))
            _tray.ShowWarning(Loc("Str_Lib_PendingFullTitle"),
                string.Format(Loc("Str_Lib_PendingFull"), CaptureLibrary.PendingCount));

        // Deferred shots skip Publish here; the editor calls it back after review. Interval shots
        // never wait for review.
        if (CaptureSettings.ReviewFirst && !interval)
            ReviewRequested?.Invoke(result, takenAt, mode);
        else
            Publish(result, takenAt, mode, interval);
    }

    /// Scrolling capture: frozen view behind the region, drag down, release
    /// the wheel. One image for the whole page.
    public async Task ScrollingCapture()
    {
        if (_busy || (_video ?? App.Instance.Video)?.IsRecording == true) return;
        _busy = true;
        System.Action? restore = null;
        try
        {
            if (HideEditor != null)
                restore = await HideEditor();

            var frozen = FrozenDesktop.Capture(includeCursor: false);

            var region = await new RegionSelector(frozen)
                .RunAsync();
            // A cancelled selection, or one under 8 pixels on either side, ends the flow.
            if (region is not { Width: >= 8, Height: >= 8 } saved) return;

            // Read from the frozen view before the scrolling session starts.
            var root = frozen.WindowAt(Center(saved))?.Handle ?? nint.Zero;

            _tray.ShowInfo(Loc("Str_Scroll_Title"), Loc("Str_Scroll_Start"));
            var image = await new ScrollCaptureSession(saved).RunAsync();
            if (image is not null) Deliver(image, CaptureMode.Region, root, interval: false);
        }
        catch (Exception ex)
        {
            _tray.ShowWarning(Loc("Str_Tray_FailedTitle"), ex.Message);
        }
        finally
        {
            _busy = false;
            restore?.Invoke();
        }
    }

    /// A finished capture waits to be reviewed before it is published.
    public event Action<BitmapSource, DateTime, CaptureMode>? ReviewRequested;

    /// Puts a finished capture where it belongs. The editor calls this back
    /// once a shot has been kept or rejected, so deferred captures do exactly
    /// what immediate ones do.
    public string? Publish(BitmapSource result, DateTime taken, CaptureMode mode,
                           bool interval = false, bool openEditor = true)
    {
        // Set before saving, so Print last and Save last still work when the folder save fails.
        Last = result;

        bool wantCopy = CaptureSettings.CopyToClipboard && !interval;
        bool copied = false;
        string? copyError = null;
        string? saved = null;

        if (CaptureSettings.SaveToFolder)
        {
            try
            {
                var format = CaptureSettings.Format;
                var name = OutputFiles.FileName(
                    CaptureSettings.FileNamePattern, taken, mode,
                    result.PixelWidth, result.PixelHeight, format);
                saved = ImageOutput.SaveUnique(result, CaptureSettings.OutputFolder, name,
                    CaptureSettings.JpegQuality);
                LastSavedPath = saved;
            }
            catch (Exception ex)
            {
                saved = null;        // never hand off a file that was not written
                _tray.ShowWarning(Loc("Str_Tray_SaveFailedTitle"), ex.Message);
            }
        }

        // Interval shots stop after the folder save: no dialog, clipboard, hand-off, editor or
        // toast. With folder saving off, such a shot lives only in the library entry made by
        // Deliver and in Last.
        if (interval)
        {
            IntervalCaptured();
            return saved;
        }

        if (CaptureSettings.AskToSave)
        {
            // Cancelling the dialog keeps the folder path, if there is one.
            var chosen = AskAndSave(result, taken, mode);
            if (chosen is not null) saved = chosen;
        }

        // With CopyFilePath on, the saved path goes along with the bitmap; that path may be null.
        if (wantCopy)
            copied = ImageOutput.TryCopy(result,
                CaptureSettings.CopyFilePath ? saved : null, out copyError);

        HandOn(result, saved);

        if (openEditor) Captured?.Invoke(result, taken, saved, mode == CaptureMode.Qr);

        // Copy failing is the one outcome that says something: the user asked
        // for the clipboard and did not get it, and no other toast means why.
        // When we cannot say that, say how it went: a capture that writes
        // nothing and copies nothing is otherwise indistinguishable from one
        // that did not happen.
        if (wantCopy && !copied)
            _tray.ShowWarning(Loc("Str_Tray_ClipboardBusyTitle"),
                string.Format(Loc("Str_Tray_ClipboardBusy"), copyError));
        else if (CaptureSettings.Notify && (copied || saved is not null))
        {
            // The dimensions, and the file name when there is one.
            var body = string.Format(Loc("Str_Tray_Copied"), result.PixelWidth, result.PixelHeight);
            if (saved is not null)
                body = body + "\n" + Path.GetFileName(saved);
            var heading = copied && saved is not null
                ? Loc("Str_Tray_CopiedSavedTitle")
                : copied ? Loc("Str_Tray_CopiedTitle") : Loc("Str_Tray_SavedTitle");
            _tray.ShowInfo(heading, body);
        }

        return saved;
    }

    private void HandOn(BitmapSource result, string? saved)
    {
        // Opening needs at least one configured app. With neither route wanted, no file is made.
        bool open = CaptureSettings.OpenWithApps && Handoff.Apps.Count > 0;
        bool mail = CaptureSettings.EmailCapture;
        if (!open && !mail) return;

        string file;
        try { file = Handoff.FileFor(result, saved); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Every hand-off needs a file, clipboard only needs a bitmap, so
            // this is the one route that can fail without the copy failing.
            _tray.ShowWarning(Loc("Str_Handoff_Title"), ex.Message);
            return;
        }

        if (open)
            foreach (var exe in Handoff.Apps)
            {
                var error = Handoff.OpenWith(exe, file);
                if (error is not null) _tray.ShowWarning(Loc("Str_Handoff_Title"), error);
            }

        if (mail)
            // Off the toast's back so a slow or modal mail client cannot stall the
            // tray, which is the hinge everything else here turns on.
            Handoff.EmailAsync(file).ContinueWith(t =>
            {
                // The continuation runs on the UI context captured when it was scheduled, so the
                // warning is raised on the UI thread.
                var error = t.Result;
                if (error is not null) _tray.ShowWarning(Loc("Str_Handoff_Title"), error);
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Integer division: Left 100 and Width 301 give X 250.
    /// </summary>
    private static POINT Center(RECT r) => new POINT
    {
        X = r.Left + r.Width / 2,
        Y = r.Top + r.Height / 2,
    };

    private void WarnWindowFallback()
    {
        _tray.ShowWarning(
            Loc("Str_Mode_Window"),
            Loc("Str_Tray_WindowFallback"));
    }

    /// <summary>
    /// Anything not listed, including AllMonitors, is filed as "all".
    /// </summary>
    internal static string ModeKey(CaptureMode mode) => mode switch
    {
        CaptureMode.Region => "region",
        CaptureMode.Window => "window",
        CaptureMode.Monitor => "monitor",
        CaptureMode.Qr => "qr",
        _ => "all",
    };

    private string? AskAndSave(BitmapSource bmp, DateTime taken, CaptureMode mode)
    {
        // FilterIndex is 1-based: "jpg" picks the second entry, any other format the first.
        var d = new FileDialog(FileDialogMode.Save)
        {
            Title = Loc("Str_Dlg_SaveTitle"),
            Filter = Loc("Str_Dlg_ImageFilter"),
            FilterIndex = CaptureSettings.Format == "jpg" ? 2 : 1,
            DefaultExt = "." + CaptureSettings.Format,
            FileName = OutputFiles.FileName(CaptureSettings.FileNamePattern, taken, mode,
                bmp.PixelWidth, bmp.PixelHeight, CaptureSettings.Format),
            InitialDirectory = CaptureSettings.OutputFolder,
        };

        if (d.ShowDialog() != true) return null;
        try
        {
            ImageOutput.Save(bmp, d.FileName, CaptureSettings.JpegQuality, overwrite: true);
            // Replaces a path the folder save may have set a moment earlier.
            LastSavedPath = d.FileName;
            return d.FileName;
        }
        catch (Exception ex)
        {
            _tray.ShowWarning(Loc("Str_Tray_SaveFailedTitle"), ex.Message);
            return null;
        }
    }

    public void PrintLast()
    {
        if (Last is null) return;
        try { PrintOutput.Print(Last, "ZalvoDor"); }
        catch (Exception ex) { _tray.ShowWarning(Loc("Str_Tray_PrintFailedTitle"), ex.Message); }
    }

    private void SaveLast()
    {
        var bmp = Last;
        if (bmp == null) return;

        // Always PNG in Pictures at quality 95, whatever the capture settings say.
        var d = new FileDialog(FileDialogMode.Save)
        {
            Title = Loc("Str_Dlg_SaveTitle"),
            Filter = Loc("Str_Dlg_ImageFilter"),
            DefaultExt = ".png",
            FileName = $"ZalvoDor {DateTime.Now:yyyy-MM-dd HHmmss}.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (d.ShowDialog() != true) return;

        try
        {
            ImageOutput.Save(bmp, d.FileName, quality: 95, overwrite: true);
            _tray.ShowInfo(Loc("Str_Tray_SavedTitle"), d.FileName);
        }
        catch (Exception ex)
        {
            _tray.ShowWarning(Loc("Str_Tray_SaveFailedTitle"), ex.Message);
        }
    }

    // ---------- presets, repeat, and interval ----------

    /// The same rectangle again, on the screen it is on, without an overlay
    /// or a click.
    public Task RepeatRegion(bool fromShortcut = false)
    {
        if (RegionMemory.TryLast(FrozenDesktop.EnumerateMonitors(), out var region))
            return RunAsync(fromShortcut ? ShortcutAction.RepeatRegion : null,
                            CaptureMode.Region, fixedRegion: region);

        // Changed the coordinates, unplugged the monitor, same thing: the spot
        // is gone, and it is not a guess at the nearest one.
        if (RegionMemory.HasLast)
            _tray.ShowInfo(Loc("Str_Region_Repeat"), Loc("Str_Region_LayoutChanged"));

        // Nothing to repeat: fall back to asking.
        return RunAsync(fromShortcut ? ShortcutAction.LastMode : null, CaptureMode.Region);
    }

    /// One of the saved regions, placed with the help of the cursor. Off every
    /// monitor: says so, not a guess at the nearest one.
    public Task CapturePreset(RegionPreset preset)
    {
        GetCursorPos(out var at);
        var monitors = FrozenDesktop.EnumerateMonitors();
        if (!RegionMemory.Resolve(preset, at, monitors, out var region))
        {
            _tray.ShowWarning(preset.Name, Loc("Str_Region_Offscreen"));
            return Task.CompletedTask;
        }
        return RunAsync(null, CaptureMode.Region, fixedRegion: region);
    }

    public bool IntervalRunning => _interval is not null;
    public int IntervalTaken => _intervalTaken;
    public event Action? IntervalChanged;

    /// Captures the last region every `seconds`. With a `count` above zero it
    /// stops after that many shots.
    public bool StartInterval(int seconds, int count = 0)
    {
        // Clears any running series first, so two timers never run at once. This also shows the
        // stopped toast for the old series.
        StopInterval();
        if (!RegionMemory.TryLast(FrozenDesktop.EnumerateMonitors(), out _intervalRegion))
        {
            _tray.ShowInfo(Loc("Str_Region_Interval"),
                Loc(RegionMemory.HasLast ? "Str_Region_LayoutChanged" : "Str_Region_NeedRegion"));
            return false;
        }
        _intervalTaken = 0;
        // A negative count becomes 0, which means no limit.
        _intervalLimit = Math.Max(0, count);
        // The setting keeps the value as given; only the timer period is clamped.
        CaptureSettings.IntervalSeconds = seconds;
        // Assigned before the immediate tick below, because IntervalTick returns at once while
        // _interval is null. The period is clamped: 0 seconds ticks every second, 7200 every 3600.
        _interval = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(Math.Clamp(seconds, 1, 3600)),
            System.Windows.Threading.DispatcherPriority.Normal,
            (_, _) => IntervalTick(),
            System.Windows.Threading.Dispatcher.CurrentDispatcher);
        _interval.Start();
        _tray.ShowInfo(Loc("Str_Region_Interval"), string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc("Str_Region_IntervalStarted"), seconds));
        IntervalChanged?.Invoke();
        IntervalTick();   // the first one now, not a whole period from now
        return true;
    }

    public void StopInterval()
    {
        if (_interval is null) return;
        _interval.Stop();
        // Cleared so IntervalRunning turns false and any tick already queued returns at once.
        _interval = null;
        _tray.ShowInfo(Loc("Str_Region_Interval"), string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc("Str_Region_IntervalStopped"), _intervalTaken));
        IntervalChanged?.Invoke();
    }

    public void ToggleInterval()
    {
        if (IntervalRunning) StopInterval();
        else StartInterval(CaptureSettings.IntervalSeconds);
    }

    private void IntervalTick()
    {
        if (_interval is null || _busy) return;          // busy ⇒ drop this tick, never stack
        // Only a remembered region that differs from the one this run started with stops it.
        // Interval shots take the fixed-region path, which never calls Remember, so the series
        // cannot stop itself this way. Cutting a new region or changing the monitor layout does
        // stop it.
        if (!RegionMemory.TryLast(FrozenDesktop.EnumerateMonitors(), out var r)
            || !r.Equals(_intervalRegion))
        { _tray.ShowInfo(Loc("Str_Region_Interval"), Loc("Str_Region_LayoutChanged")); StopInterval(); return; }
        // Counting happens in Publish through IntervalCaptured. A tick whose region clips to
        // nothing, or whose capture fails, does not count toward the limit.
        _ = RunAsync(null, CaptureMode.Region, fixedRegion: _intervalRegion, interval: true);
    }

    private System.Windows.Threading.DispatcherTimer? _interval;
    private int _intervalTaken;
    private int _intervalLimit;
    private RECT _intervalRegion;
    private void IntervalCaptured()
    {
        _intervalTaken++;
        IntervalChanged?.Invoke();
        // With a limit of 3, the third published shot stops the series.
        if (_intervalLimit > 0 && _intervalTaken >= _intervalLimit) StopInterval();
    }

    // ---------- tray menu entries ----------

    /// The region entries of the tray menu, built fresh each time it opens.
    public IEnumerable<object?> RegionMenuItems(System.Func<ShortcutAction, string?> gesture)
    {
        // The repeat and scroll entries are deferred so the menu has closed before the screen is
        // frozen; otherwise the menu could appear in the shot.
        yield return new System.Windows.Controls.MenuItem
        {
            Header = Loc("Str_Region_Repeat"),
            InputGestureText = gesture(ShortcutAction.RepeatRegion),
            IsEnabled = RegionMemory.HasLast,
        }.Also(m => m.Click += (_, _) => Defer(() => _ = RepeatRegion()));

        yield return new System.Windows.Controls.MenuItem
        {
            Header = Loc("Str_Scroll_Title"),
        }.Also(m => m.Click += (_, _) => Defer(() => _ = ScrollingCapture()));

        var sizes = new System.Windows.Controls.MenuItem { Header = Loc("Str_Region_Saved") };
        foreach (var preset in RegionMemory.Presets)
        {
            // Presets that are not fixed-size are read as always carrying a Place.
            string loc = preset.IsFixedSize
                ? $"{preset.Width} x {preset.Height}"
                : $"{preset.Width} x {preset.Height} @ {preset.Place!.Value.Left}, {preset.Place.Value.Top}";
            sizes.Items.Add(new System.Windows.Controls.MenuItem
            {
                Header = preset.Name, InputGestureText = loc,
            }.Also(m => m.Click += (_, _) => Defer(() => _ = CapturePreset(preset))));
        }
        // The separator only appears when there are presets above it.
        if (sizes.Items.Count > 0) sizes.Items.Add(new System.Windows.Controls.Separator());
        sizes.Items.Add(new System.Windows.Controls.MenuItem
        {
            Header = Loc("Str_Region_SaveLast"), IsEnabled = RegionMemory.HasLast,
        }.Also(m => m.Click += (_, _) => SaveLastRegion()));
        sizes.Items.Add(new System.Windows.Controls.MenuItem { Header = Loc("Str_Region_AddSize") }
            .Also(m => m.Click += (_, _) => AddFixedSize()));
        if (RegionMemory.Presets.Count > 0)
        {
            var remove = new System.Windows.Controls.MenuItem { Header = Loc("Str_Region_Remove") };
            foreach (var p in RegionMemory.Presets)
            {
                string name = p.Name;
                remove.Items.Add(new System.Windows.Controls.MenuItem { Header = name }
                    .Also(m => m.Click += (_, _) => RegionMemory.RemovePreset(name)));
            }
            sizes.Items.Add(remove);
        }
        yield return sizes;

        var every = new System.Windows.Controls.MenuItem
        {
            Header = Loc("Str_Region_Interval"),
            InputGestureText = gesture(ShortcutAction.Interval),
        };
        if (IntervalRunning)
        {
            every.Items.Add(new System.Windows.Controls.MenuItem
            {
                Header = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Loc("Str_Region_IntervalStop"), _intervalTaken),
            }.Also(m => m.Click += (_, _) => StopInterval()));
        }
        else
        {
            foreach (var s in new[] { 5, 10, 30, 60, 300 })
            {
                var sec = s;
                // Ticked for the seconds last used, which ToggleInterval also starts with.
                // Disabled without a remembered region, since StartInterval would only refuse.
                every.Items.Add(new System.Windows.Controls.MenuItem
                {
                    Header = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Loc("Str_Region_Every"), sec),
                    IsCheckable = true,
                    IsChecked = CaptureSettings.IntervalSeconds == sec,
                    IsEnabled = RegionMemory.HasLast,
                }.Also(m => m.Click += (_, _) => StartInterval(sec)));
            }
        }
        yield return every;
    }

    /// Runs `action` once the tray menu has finished closing.
    private static void Defer(Action action)
    {
        // One-shot: the timer stops itself on its first tick, 250 ms after the click.
        var timer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }

    // Saves the last region, with its place, under a name the user gives.
    private void SaveLastRegion()
    {
        if (!RegionMemory.TryLast(FrozenDesktop.EnumerateMonitors(), out var r)) return;

        var prompt = new PromptDialog(
            Loc("Str_Region_SaveLast"),
            $"{r.Width} x {r.Height} @ {r.Left}, {r.Top}",
            Loc("Str_Lib_Save"),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                          Loc("Str_Region_DefaultName"), r.Width, r.Height));
        if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Text)) return;

        // The place is kept along with the size, and the name is trimmed. A blank name was already
        // turned away above.
        RegionMemory.SavePreset(new RegionPreset(prompt.Text.Trim(), r, r.Width, r.Height));
    }

    private void AddFixedSize()
    {
        var p = new PromptDialog(Loc("Str_Region_AddSize"), Loc("Str_Region_AddSizeDetail"),
            Loc("Str_Lib_Save"), "1280 x 720");
        if (p.ShowDialog() != true) return;

        // Whichever separator people type it with.
        var m = System.Text.RegularExpressions.Regex.Match(p.Text.Trim(),
            @"^(\d{1,5})\s*[xX×*,]\s*(\d{1,5})$");
        // The pattern above takes one to five digits on each side, with x, X, ×, * or a comma
        // between them and spaces allowed around it. Both "1920x1080" and "1920 , 1080" match.
        // Five digits keep int.Parse in range.
        int width = 0, height = 0;
        // Either side under 8 is rejected, the same minimum the scrolling capture uses. The height
        // is parsed only if the width passed.
        if (!m.Success
            || (width = int.Parse(m.Groups[1].Value,
                                  System.Globalization.CultureInfo.InvariantCulture)) < 8
            || (height = int.Parse(m.Groups[2].Value,
                                   System.Globalization.CultureInfo.InvariantCulture)) < 8)
        { _tray.ShowWarning(Loc("Str_Region_AddSize"), Loc("Str_Img_Invalid")); return; }

        // A fixed size has no place and is named after its dimensions.
        RegionMemory.SavePreset(new RegionPreset($"{width} x {height}", null, width, height));
    }
}

internal static class CaptureControllerExtensions
{
    internal static T Also<T>(this T value, System.Action<T> configure) { configure(value); return value; }
}
