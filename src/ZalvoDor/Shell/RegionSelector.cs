/*
 * Runs a snipping session over a frozen desktop snapshot. RunAsync builds one RegionOverlay per
 * monitor from cropped snapshot images, shows them, and returns a task that completes with the
 * chosen screen rectangle, or null on cancel. Overlays and the optional CaptureBar call Begin,
 * Move, End, HandleKey, SetMode and CaptureSelection, which share the drag and keyboard state and
 * push _selection to every overlay through RedrawAll. Region and Qr modes build a rectangle from
 * an anchor point, while the other modes pick a whole window or monitor. Finish is the one exit:
 * it closes every window and completes the task.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Services;
using static ZalvoDor.Native.Win32;

namespace ZalvoDor.Shell;

/// <summary>Multi-monitor snipping overlay. Owns one overlay window per monitor and completes once a
/// rectangle is chosen or the selection is cancelled.</summary>
internal sealed class RegionSelector
{
    private readonly FrozenDesktop _frozen;
    private readonly List<RegionOverlay> _overlays = [];
    /// <summary>
    /// Set only inside Finish, through TrySetResult, so a second completion attempt cannot throw.
    /// </summary>
    private readonly TaskCompletionSource<RECT?> _result = new();

    public CaptureMode Mode { get; private set; }
    public bool IsVideo { get; private set; }

    // Drag state, in screen coordinates.
    private POINT? _start;
    private RECT? _selection;
    private WindowBounds? _hover;
    private bool _dragged;
    /// <summary>
    /// Lets Finish run once, so later Cancel or commit calls do nothing after the windows are
    /// closed.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// The moving corner of a keyboard region selection. While it or _keyboardTarget is set, MoveAt
    /// ignores the mouse so the cursor cannot overwrite a keyboard choice.
    /// </summary>
    private POINT? _keyboardPoint;
    private bool _keyboardTarget;
    internal RECT? CurrentSelection => _selection;
    internal Task<RECT?> Result => _result.Task;
    internal string? TargetDescription { get; private set; }

    private readonly bool _showBar;
    private CaptureBar? _bar;

    /// <summary>When the selection was resolved to a window the user picked, its handle; otherwise zero.</summary>
    public nint PickedWindow { get; private set; }

    public RegionSelector(FrozenDesktop frozen, bool windowOnly = false, bool showBar = false,
        CaptureMode? mode = null, bool video = false)
    {
        _frozen = frozen;
        // An explicit mode wins, and windowOnly only chooses the default.
        Mode = mode ?? (windowOnly ? CaptureMode.Window : CaptureMode.Region);
        IsVideo = video;
        _showBar = showBar;
    }

    public Task<RECT?> RunAsync()
    {
        try
        {
            foreach (MonitorBounds mon in _frozen.Monitors)
            {
                // A monitor whose crop is null gets no overlay, and if no monitor gets one the
                // task completes with null at once.
                BitmapSource? crop = _frozen.Crop(mon.Bounds);
                if (crop is not null) _overlays.Add(new RegionOverlay(this, mon.Bounds, crop));
            }
            if (_overlays.Count == 0) { Finish(null); return _result.Task; }
            GetCursorPos(out POINT cursor);
            RegionOverlay? active = null;
            foreach (RegionOverlay overlay in _overlays)
            {
                overlay.Show();
                // The last overlay under the cursor becomes active, or the first overlay if the
                // cursor is over none.
                if (overlay.Monitor.Contains(cursor)) active = overlay;
            }
            active ??= _overlays[0];
            active.Activate();
            active.Focus();
            Keyboard.Focus(active);
            if (_showBar)
            {
                // The bar goes on the primary monitor, or the first one if none is marked primary,
                // and is owned by the active overlay.
                _bar = new CaptureBar(this,
                    _frozen.Monitors.FirstOrDefault(m => m.Primary) ?? _frozen.Monitors[0]) { Owner = active };
                _bar.Show();
                _bar.FocusFirstControl();
            }
            // In window and monitor modes this highlights the target under the cursor before any
            // mouse movement.
            Move();
        }
        catch
        {
            // Closes any overlays already shown and completes the task before rethrowing, so
            // awaiters are not left waiting.
            Finish(null);
            throw;
        }
        return _result.Task;
    }

    public void Begin()
    {
        GetCursorPos(out POINT p);
        BeginAt(p);
    }

    internal void BeginAt(POINT p)
    {
        // A mouse press drops any keyboard selection so the mouse takes over.
        _keyboardTarget = false;
        TargetDescription = null;
        _keyboardPoint = null;
        _start = p;
        _dragged = false;
        if (Mode is CaptureMode.Window or CaptureMode.Monitor) MoveAt(p);
    }

    public void Move()
    {
        GetCursorPos(out POINT p);
        MoveAt(p);
    }

    internal void MoveAt(POINT p)
    {
        if (_keyboardPoint is not null || _keyboardTarget) return;
        // Before a press, region modes show nothing, so any leftover selection is cleared.
        if (_start is null && (Mode == CaptureMode.Region || Mode == CaptureMode.Qr))
        {
            _hover = null;
            if (_selection is not null) { _selection = null; RedrawAll(); }
            return;
        }
        if (_start is { } a && (Mode == CaptureMode.Region || Mode == CaptureMode.Qr))
        {
            // Until the first real drag, movement under 4 px on both axes is ignored, so a click
            // never becomes a tiny region. From (100,100), a move to (103,102) is ignored, but
            // (104,100) starts the drag.
            if (!_dragged && Math.Abs(p.X - a.X) < 4 && Math.Abs(p.Y - a.Y) < 4) return;
            _dragged = true;
            // Right and bottom are exclusive, hence +1. A drag from (10,20) to (5,30) gives
            // RECT(5,20,11,31), 6 by 11.
            _selection = new RECT(Math.Min(a.X, p.X), Math.Min(a.Y, p.Y),
                Math.Max(a.X, p.X) + 1, Math.Max(a.Y, p.Y) + 1);
        }
        else
        {
            // Handle 0 marks a target that is not a window. In Window mode the monitor under the
            // point is used when no window is found.
            WindowBounds? target = Mode switch
            {
                CaptureMode.Monitor => new WindowBounds(0, _frozen.MonitorAt(p).Bounds),
                CaptureMode.AllMonitors => new WindowBounds(0, _frozen.Bounds),
                _ => _frozen.WindowAt(p) ?? new WindowBounds(0, _frozen.MonitorAt(p).Bounds),
            };
            // Skips the redraw when the target has not changed and is already shown.
            if (target == _hover && _selection is not null) return;
            _hover = target;
            _selection = target?.Bounds;
        }
        RedrawAll();
    }

    public void End()
    {
        // Read before the reset so the commit test below still sees it.
        bool dragged = _dragged;
        _start = null;
        _dragged = false;
        // A drag of at least 3 by 3 commits. Otherwise non-region modes commit the hovered target,
        // and a plain click in region modes just clears the selection.
        if (dragged && _selection is { Width: >= 3, Height: >= 3 } p) { Finish(p); return; }
        if (Mode is not CaptureMode.Region and not CaptureMode.Qr && _hover is { } w)
        {
            PickedWindow = w.Handle;
            Finish(w.Bounds);
            return;
        }
        _selection = null;
        RedrawAll();
    }

    public void Cancel() => Finish(null);

    public void SetMode(CaptureMode mode)
    {
        // Qr is not offered while recording video, so it falls back to Region.
        Mode = IsVideo && mode == CaptureMode.Qr ? CaptureMode.Region : mode;
        _keyboardTarget = false;
        TargetDescription = null;
        _keyboardPoint = null;
        _start = null;
        _selection = null;
        _hover = null;
        RedrawAll();
        // Re-evaluates the cursor position under the new mode, then lets the bar reflect it.
        Move();
        _bar?.Sync();
    }

    public void SetVideo(bool video)
    {
        IsVideo = video;
        if (video && Mode == CaptureMode.Qr) SetMode(CaptureMode.Region);
    }

    /// <summary>Keyboard/explicit-control Capture: commits the current selection; without one, region
    /// modes start a keyboard selection instead.</summary>
    public void CaptureSelection()
    {
        // Below 3 by 3 nothing is committed. Region modes start a keyboard selection through the
        // F2 path instead, and other modes return.
        if (_selection is not { Width: >= 3, Height: >= 3 })
        {
            if (Mode is CaptureMode.Region or CaptureMode.Qr) HandleKey(Key.F2, ModifierKeys.None);
            return;
        }
        // Only Window mode records a handle. Other modes leave PickedWindow unchanged.
        if (Mode == CaptureMode.Window) PickedWindow = _hover?.Handle ?? 0;
        Finish(_selection);
    }

    /// <summary>Keys affecting the selection. Esc cancels; in window and monitor modes F2 and the arrows
    /// cycle through the targets; in region modes F2 starts a keyboard selection that the arrows resize
    /// (Shift for larger steps); Enter commits.</summary>
    public bool HandleKey(Key key, ModifierKeys modifiers, RECT? monitor = null)
    {
        if (key == Key.Escape)
        {
            Cancel();
            return true;
        }
        if (Mode is CaptureMode.Window or CaptureMode.Monitor)
        {
            if (key is Key.F2 or Key.Left or Key.Up or Key.Right or Key.Down)
            {
                // Window targets are clipped to the snapshot, and any smaller than 3 by 3 are
                // dropped. If no window is left, Window mode cycles monitors instead.
                WindowBounds[] targets = Mode == CaptureMode.Monitor
                    ? _frozen.Monitors.Select(m => new WindowBounds(0, m.Bounds)).ToArray()
                    : _frozen.Windows.Select(w => w with { Bounds = RECT.Intersect(w.Bounds, _frozen.Bounds) })
                        .Where(w => w.Bounds.Width >= 3 && w.Bounds.Height >= 3).ToArray();
                if (targets.Length == 0 && Mode == CaptureMode.Window)
                    targets = _frozen.Monitors.Select(m => new WindowBounds(0, m.Bounds)).ToArray();
                if (targets.Length == 0) return false;
                // If _hover is not in the list, cycling starts from index 0. F2 keeps the index,
                // while arrows wrap around. With 3 targets, Left from index 0 gives (0+3-1)%3 = 2.
                int current_index = Array.FindIndex(targets, target => target == _hover);
                if (current_index < 0) current_index = 0;
                if (key is Key.Right or Key.Down) current_index = (current_index + 1) % targets.Length;
                else if (key is Key.Left or Key.Up) current_index = (current_index + targets.Length - 1) % targets.Length;
                _keyboardTarget = true;
                _start = null;
                _hover = targets[current_index];
                _selection = _hover.Bounds;
                string title = _hover.Handle == 0 ? "" : Win32.WindowTitle(_hover.Handle);
                // A target with no handle or a blank title is named by its localized mode label.
                if (string.IsNullOrWhiteSpace(title)) title = LocaleManager.Loc(Mode == CaptureMode.Window ? "Str_Mode_Window" : "Str_Mode_Monitor");
                // For example "Editor, 2 / 3, 800 x 600".
                TargetDescription = $"{title}, {current_index + 1} / {targets.Length}, {_selection.Value.Width} x {_selection.Value.Height}";
                // Focus moves to the overlay that holds the target's top-left corner.
                RegionOverlay? focus = _overlays.FirstOrDefault(o => o.Monitor.Contains(
                    new POINT { X = _selection.Value.Left, Y = _selection.Value.Top }));
                focus?.Activate();
                if (focus is not null) Keyboard.Focus(focus);
                RedrawAll();
                return true;
            }
            if (key == Key.Enter)
            {
                CaptureSelection();
                return true;
            }
            return false;
        }
        if (Mode is not CaptureMode.Region and not CaptureMode.Qr) return false;
        if (key == Key.F2)
        {
            // The anchor comes from the caller's monitor, else the primary monitor, else the whole
            // snapshot, centred. For bounds (0,0,1920,1080) it starts at (960,540) with a 1 by 1
            // selection.
            RECT target = monitor ?? _frozen.Monitors.FirstOrDefault(m => m.Primary)?.Bounds ?? _frozen.Bounds;
            // ??= keeps an existing point, so pressing F2 again re-anchors at the current moving
            // corner.
            _keyboardPoint ??= new POINT { X = target.Left + target.Width / 2, Y = target.Top + target.Height / 2 };
            _start = _keyboardPoint;
            _selection = new RECT(_start.Value.X, _start.Value.Y, _start.Value.X + 1, _start.Value.Y + 1);
            _dragged = false;
            RegionOverlay? focus = _overlays.FirstOrDefault(o => o.Monitor.Contains(_keyboardPoint.Value));
            focus?.Activate();
            if (focus is not null) Keyboard.Focus(focus);
            RedrawAll();
            return true;
        }
        // Enter and the arrows act only after F2 has started a keyboard selection.
        if (_keyboardPoint is not { } p || _start is not { } s) return false;
        if (key == Key.Enter)
        {
            CaptureSelection();
            return true;
        }
        // Shift moves 10 px, otherwise 1. The point is clamped to the snapshot, with right and
        // bottom minus 1 because they are exclusive.
        int delta = (modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
        switch (key)
        {
            case Key.Left:  p.X = Math.Max(_frozen.Bounds.Left, p.X - delta); break;
            case Key.Right: p.X = Math.Min(_frozen.Bounds.Right - 1, p.X + delta); break;
            case Key.Up:    p.Y = Math.Max(_frozen.Bounds.Top, p.Y - delta); break;
            case Key.Down:  p.Y = Math.Min(_frozen.Bounds.Bottom - 1, p.Y + delta); break;
            default: return false;
        }
        _keyboardPoint = p;
        // The anchor s stays fixed. From s (960,540), Shift+Left moves p to (950,540), which gives
        // RECT(950,540,961,541).
        _selection = new RECT(Math.Min(s.X, p.X), Math.Min(s.Y, p.Y), Math.Max(s.X, p.X) + 1, Math.Max(s.Y, p.Y) + 1);
        RedrawAll();
        return true;
    }

    private void RedrawAll()
    {
        foreach (RegionOverlay overlay in _overlays) overlay.Redraw(_selection);
    }

    private void Finish(RECT? rect)
    {
        if (_finished) return;
        _finished = true;
        _bar?.Close();
        foreach (RegionOverlay overlay in _overlays)
        {
            // A failing Close is swallowed so the other windows still close and the task still
            // completes.
            try { overlay.Close(); } catch { /* already closed */ }
        }
        _overlays.Clear();
        _result.TrySetResult(rect);
    }
}
