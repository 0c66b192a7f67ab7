using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Services;
using ZalvoDor.Video;
using RECT = ZalvoDor.Native.Win32.RECT;

namespace ZalvoDor.Shell;

/// <summary>
/// The scrolling capture loop: grab the frame at the capture rectangle, stitch the newest frame onto
/// the growing image, and repeat until the stitcher is full or the user finishes or cancels with
/// the buttons or the Enter and Escape keys.
///
/// Runs on the UI thread; the stitching itself is CPU work, so it runs on a thread pool task while
/// the dispatcher keeps pumping; never two stitches at once.
/// </summary>
internal sealed partial class ScrollCaptureSession
{
    /// <summary>
    /// The ids must differ from each other and match the checks in WindowProc.
    /// </summary>
    private const int HotkeyDone = 23569;
    private const int HotkeyCancel = 23570;

    /// <summary>
    /// These are points where the optional checkpoint callback runs, so a failure can be raised
    /// after each setup stage.
    /// </summary>
    internal enum Checkpoint
    {
        GrabberCreated,
        ChromeShown,
        KeysRegistered,
        BeforeAdd,
    }

    public ScrollCaptureSession(RECT rect, Func<IFrameGrabber>? grabberFactory = null, Action<Checkpoint>? checkpoint = null)
    {
        _rect = rect;
        _grabberFactory = grabberFactory;
        _checkpoint = checkpoint;
    }

    /// <summary>
    /// Setup failures complete the returned task with the exception rather than throwing to the
    /// caller, so a failing setup only cancels this one capture.
    /// </summary>
    public Task<BitmapSource?> RunAsync()
    {
        try
        {
            _grabber = _grabberFactory?.Invoke() ?? new ScreenGrabber(_rect, includeCursor: false);
            _checkpoint?.Invoke(Checkpoint.GrabberCreated);
            // Four bytes per pixel; an 800 x 600 rectangle needs 1,920,000 bytes.
            _buffer = new byte[_rect.Width * _rect.Height * 4];
            _stitcher = new ScrollStitcher(_rect.Width, _rect.Height, 100_000_000L);
            ShowChrome();
            _checkpoint?.Invoke(Checkpoint.ChromeShown);
            RegisterKeys();
            _checkpoint?.Invoke(Checkpoint.KeysRegistered);
            // The first frame is grabbed immediately rather than one timer interval later.
            Tick();
            // Tick may already have finished (a frame that fails outright); starting the timer
            // then would keep ticking and overwrite this result.
            if (_finished) return _result.Task;
            // The timer runs on the current dispatcher, so Tick always runs on the UI thread.
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(110),
                DispatcherPriority.Normal, (_, _) => Tick(), Dispatcher.CurrentDispatcher);
            _timer.Start();
        }
        catch (Exception ex)
        {
            Finish(false, ex);
        }
        return _result.Task;
    }

    private void Tick()
    {
        // Once a finish is pending, no new frames are grabbed while the last stitch completes.
        if (_finished || _finishRequested is not null || _grabber is null || _stitcher is null || _buffer is null)
            return;
        // This also protects the single shared buffer: the next Grab cannot overwrite it while a
        // stitch is still reading it.
        if (_adding is not null && !_adding.IsCompleted) return; // never queue two stitch tasks
        try
        {
            // A failed grab skips only this tick; the next tick tries again.
            if (!_grabber.Grab(_buffer)) return;

            // Locals pin the instances the task works on, whatever later happens to the fields.
            var stitcher = _stitcher;
            byte[] frame = _buffer;
            _adding = Task.Run(() =>
            {
                _checkpoint?.Invoke(Checkpoint.BeforeAdd);
                stitcher.Add(frame);
            });
            // The continuation runs on the UI context, so AfterAdd may touch the status text and
            // the session fields.
            _adding.ContinueWith(AfterAdd, TaskScheduler.FromCurrentSynchronizationContext());
        }
        catch (Exception ex)
        {
            Finish(false, ex);
        }
    }

    private void AfterAdd(Task added)
    {
        if (_finished || _stitcher is null) return;
        if (added.Exception is { } ex)
        {
            // The AggregateException is unwrapped so the caller sees the stitcher's own exception.
            Finish(false, ex.InnerException ?? ex);
            return;
        }
        // A finish that arrived while the stitch was running is applied now, with its keep flag,
        // once the frame is in.
        if (_finishRequested is { } keep)
        {
            Finish(keep, null);
            return;
        }
        if (_stitcher.Full)
        {
            SetStatus(Loc("Str_Scroll_Full"));
            Finish(true, null);
            return;
        }
        // Order matters: losing track is reported before the not-yet-moved and progress messages.
        SetStatus(_stitcher.LostTrack ? Loc("Str_Scroll_Lost")
            : !_stitcher.Moved ? Loc("Str_Scroll_Start")
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc("Str_Scroll_Progress"), _stitcher.Added));
    }

    private void SetStatus(string text)
    {
        // An unchanged status raises no live-region event, so the reader is not told the same
        // thing every tick.
        if (_status is null || _status.Text == text) return;
        _status.Text = text;
        // The live announcement uses the AutomationProperties.LiveSetting="Polite" set at
        // creation; the change event is raised here.
        var peer = UIElementAutomationPeer.FromElement(_status) ?? UIElementAutomationPeer.CreatePeerForElement(_status);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void ShowChrome()
    {
        _status = new TextBlock
        {
            MinWidth = 220,
            MaxWidth = 380,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);

        var done = CaptureChromeWindows.Button(Loc("Str_Scroll_Done"), () => Finish(true, null));
        done.ToolTip = Loc("Str_Scroll_Done") + " (Enter)";
        var cancel = CaptureChromeWindows.Button(Loc("Str_Btn_Cancel"), () => Finish(false, null));
        cancel.ToolTip = Loc("Str_Btn_Cancel") + " (Esc)";
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(12, 6, 8, 6),
        };
        panel.Children.Add(_status);
        panel.Children.Add(done);
        panel.Children.Add(cancel);
        _frame = CaptureChromeWindows.Frame(_rect);
        _bar = CaptureChromeWindows.Bar(panel, _rect);
        _frame.Show();
        _bar.Show();
    }

    private void RegisterKeys()
    {
        // HWND_MESSAGE keeps this window off every screen, so it can never be captured.
        _keys = new HwndSource(new HwndSourceParameters("ZalvoDor scrolling capture")
        {
            ParentWindow = new IntPtr(-3),
            Width = 0,
            Height = 0,
        });
        _keys.AddHook(WindowProc);
        // Hotkeys work without focus on the bar. MOD_NOREPEAT makes holding a key fire only once.
        Win32.RegisterHotKey(_keys.Handle, HotkeyDone, Win32.MOD_NOREPEAT, Win32.VK_RETURN);
        Win32.RegisterHotKey(_keys.Handle, HotkeyCancel, Win32.MOD_NOREPEAT, Win32.VK_ESCAPE);
    }

    internal void TestFinish(bool keep) => Finish(keep, null);

    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // For WM_HOTKEY, wParam carries the id given to RegisterHotKey.
        if (msg == Win32.WM_HOTKEY && wParam.ToInt32() is HotkeyDone or HotkeyCancel)
        {
            Finish(wParam.ToInt32() == HotkeyDone, null);
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Best-effort teardown: the first failure is kept, and finishing the loop is what matters
    /// once one piece has gone wrong.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { _failure ??= ex; }
    }

    private void UnregisterHotKeyDone() => Win32.UnregisterHotKey(_keys!.Handle, HotkeyDone);
    private void UnregisterHotKeyCancel() => Win32.UnregisterHotKey(_keys!.Handle, HotkeyCancel);
    private void CloseFrame() => _frame?.Close();
    private void CloseBar() => _bar?.Close();
    private void DisposeGrabber() => _grabber?.Dispose();
    private static string Loc(string key) => LocaleManager.Loc(key);

    private readonly RECT _rect;
    private readonly Func<IFrameGrabber>? _grabberFactory;
    private readonly Action<Checkpoint>? _checkpoint;
    private ScrollStitcher? _stitcher;
    private IFrameGrabber? _grabber;
    private byte[]? _buffer;
    private DispatcherTimer? _timer;
    private Window? _frame;
    private Window? _bar;
    private TextBlock? _status;
    private HwndSource? _keys;
    private Task? _adding;
    private bool? _finishRequested;
    private bool _finished;
    private Exception? _failure;
    /// <summary>
    /// Continuations do not run inline inside whatever call completes the result.
    /// </summary>
    private readonly TaskCompletionSource<BitmapSource?> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
