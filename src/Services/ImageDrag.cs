/*
 * Lets the user drag a rendered image out of the app as a PNG file through OLE DoDragDrop, and
 * also exports PNGs for other handoffs. Attach watches mouse input on an element. Once a press
 * travels far enough, it calls Start, which writes the file through CreateTransfer and runs the
 * modal native drag. ImageTransfer then deletes the file unless it was dropped. All files go into
 * one per-process session folder under a temp root. A .session.lock file held open in _owner marks
 * that folder as live. ReclaimAbandoned runs at Initialize and hourly after that, removing other
 * sessions left behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalvoDor.Controls;

namespace ZalvoDor.Services;

internal static class ImageDrag
{
    [DllImport("ole32.dll", EntryPoint = "DoDragDrop")]
    static extern int NativeDoDragDrop(System.Runtime.InteropServices.ComTypes.IDataObject data, IDropSource source, int effects, out int effect);

    [ComImport, Guid("00000121-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDropSource
    {
        [PreserveSig]
        int QueryContinueDrag(bool escapePressed, int keyState);

        [PreserveSig]
        int GiveFeedback(int effect);
    }

    static string ExportRoot = Path.Combine(Path.GetTempPath(), "ZalvoDor-Drag");
    /// <summary>
    /// Session folders are named by a 32-digit "N" GUID, the only folder name DeleteSession will
    /// remove.
    /// </summary>
    static string ExportFolder = Path.Combine(ExportRoot, Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The lock file is opened with FileShare.Read only, so another instance's DeleteSession cannot
    /// open it for writing and leaves this session alone until Cleanup disposes it.
    /// </summary>
    static FileStream? _owner;
    static DispatcherTimer? _cleanupTimer;
    internal static bool Active { get; private set; }

    internal static void Initialize(string? root = null)
    {
        // A custom root also gets a fresh session folder. The timer is created only on the first
        // call, so later calls just reclaim again.
        if (root is not null) { ExportRoot = Path.GetFullPath(root); ExportFolder = Path.Combine(ExportRoot, Guid.NewGuid().ToString("N")); }
        ReclaimAbandoned();
        if (_cleanupTimer is not null) return;
        _cleanupTimer = new() { Interval = TimeSpan.FromHours(1) };
        _cleanupTimer.Tick += (_, _) => ReclaimAbandoned();
        _cleanupTimer.Start();
    }

    // Sessions untouched for 24 hours are removed; one whose files are still held open by a running instance is skipped.
    internal static void ReclaimAbandoned()
    {
        // A missing root or one that is a reparse point is not walked, and any I/O or access error
        // ends the sweep quietly.
        try { if (!Directory.Exists(ExportRoot) || IsLink(ExportRoot)) return; foreach (var session in Directory.EnumerateDirectories(ExportRoot)) DeleteSession(session, DateTime.UtcNow.AddHours(-24)); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Symbolic links and junctions carry the reparse-point attribute, so every deletion step
    /// refuses to follow them.
    /// </summary>
    static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    static void DeleteSession(string session, DateTime cutoff)
    {
        var locks = new List<FileStream>();
        try
        {
            // A session is left alone unless its name is an "N" GUID, it sits directly under the
            // root, neither it nor the root is a link, it is no newer than cutoff and it has no
            // subfolders.
            if (!Guid.TryParseExact(Path.GetFileName(session), "N", out _) ||
                !string.Equals(Path.GetDirectoryName(Path.GetFullPath(session)), Path.GetFullPath(ExportRoot), StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(session) || IsLink(ExportRoot) || IsLink(session) ||
                Directory.GetLastWriteTimeUtc(session) > cutoff || Directory.EnumerateDirectories(session).Any()) return;
            var files = Directory.GetFiles(session);
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                // The slice strips "ZalvoDor " and the last four characters. It then accepts
                // either the GUID names CreateTransfer writes or the timestamp names ExportFile
                // writes.
                bool valid = name.StartsWith("ZalvoDor ", StringComparison.Ordinal) && name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
                    (Guid.TryParseExact(name["ZalvoDor ".Length..^4], "N", out _) || DateTime.TryParseExact(name["ZalvoDor ".Length..^4], "yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
                // A single unexpected name, link or recent file abandons the whole session before
                // anything is deleted.
                if (name is not ".session.lock" && !valid || IsLink(file) ||
                    File.GetLastWriteTimeUtc(file) > cutoff) return;
                // Opening for ReadWrite throws IOException on a lock file a live instance holds,
                // which skips the session. FileShare.Delete lets the deletes below succeed while
                // these handles keep other openers out.
                locks.Add(new(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete));
            }
            foreach (var file in files) { if (IsLink(ExportRoot) || IsLink(session) || IsLink(file)) return; File.Delete(file); }
            foreach (var lockFile in locks) lockFile.Dispose();
            locks.Clear();
            // Locks are released first. The non-recursive delete fails if anything new appeared
            // meanwhile, and that IOException is swallowed.
            if (!IsLink(ExportRoot) && !IsLink(session)) Directory.Delete(session, false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { foreach (var lockFile in locks) lockFile.Dispose(); }
    }

    internal static void Cleanup()
    {
        _cleanupTimer?.Stop();
        // The lock must be released before DeleteSession, whose own open of .session.lock would
        // otherwise fail. DateTime.MaxValue makes age irrelevant for this session.
        _owner?.Dispose();
        _owner = null;
        DeleteSession(ExportFolder, DateTime.MaxValue);
    }

    internal static void Start(BitmapSource image)
    {
        if (Active) return;
        using var transfer = CreateTransfer(image);
        int effect = 0;
        var cursor = Mouse.OverrideCursor;
        try
        {
            Active = true;
            // Drops any WPF mouse capture, such as the one Attach can take, before the native drag
            // loop takes over input.
            Mouse.Capture(null);
            Mouse.OverrideCursor = DragCursors.Closed;
            // Only effect 1 is offered, and the transfer counts as completed only when that effect
            // comes back; otherwise its Dispose deletes the PNG.
            NativeDoDragDrop(transfer.Data, new ImageDropSource(), 1, out effect);
            transfer.Completed = effect == 1;
        }
        finally { Mouse.OverrideCursor = cursor; Active = false; }
    }

    internal static string ExportFile(BitmapSource image)
    {
        _ = Directory.CreateDirectory(ExportRoot);
        if (IsLink(ExportRoot)) throw new IOException("The drag export folder cannot be a link.");
        _ = Directory.CreateDirectory(ExportFolder);
        if (IsLink(ExportFolder)) throw new IOException("The drag session folder cannot be a link.");
        _owner ??= new(Path.Combine(ExportFolder, ".session.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        // Named by local time to the second; a second export within the same second falls back to
        // a GUID name. Both forms pass DeleteSession's name check.
        var path = Path.Combine(ExportFolder, "ZalvoDor " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) + ".png");
        if (File.Exists(path)) path = Path.Combine(ExportFolder, "ZalvoDor " + Guid.NewGuid().ToString("N") + ".png");
        ImageOutput.SavePng(image, path);
        return path;
    }

    internal sealed class ImageTransfer : IDisposable
    {
        readonly string _path;
        readonly DragImage.DragSourceHelper? _helper;
        bool _disposed;
        internal System.Runtime.InteropServices.ComTypes.IDataObject Data { get; }
        internal bool Completed { get; set; }

        internal ImageTransfer(BitmapSource image, string folder)
        {
            _ = Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, "ZalvoDor " + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                ImageOutput.SavePng(image, _path);
                Data = ShellDataObject.Create([_path]) ?? throw new IOException("Windows could not prepare the image for dragging.");
                _helper = DragImage.Attach(Data, image, 112, 0.8);
            }
            catch { try { File.Delete(_path); } catch (IOException) { } throw; }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _helper?.Dispose();
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(Data);
            // Dispose runs only once. A dropped file stays in the session folder and is removed
            // later by session cleanup.
            if (!Completed) try { File.Delete(_path); } catch (IOException) { }
        }
    }

    internal static ImageTransfer CreateTransfer(BitmapSource image)
    {
        _ = Directory.CreateDirectory(ExportRoot);
        if (IsLink(ExportRoot)) throw new IOException("The drag export folder cannot be a link.");
        _ = Directory.CreateDirectory(ExportFolder);
        if (IsLink(ExportFolder)) throw new IOException("The drag session folder cannot be a link.");
        _owner ??= new(Path.Combine(ExportFolder, ".session.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        return new(image, ExportFolder);
    }

    internal static void Attach(FrameworkElement owner, Func<Point, Func<BitmapSource>?> picture, bool? verticalNavigation = null, bool capturePointer = false)
    {
        var press = new Point();
        Func<BitmapSource?>? pending = null;
        // Only a single click arms a drag, and picture returns null where nothing can be dragged.
        // With capturePointer, moves keep arriving after the pointer leaves the element.
        owner.PreviewMouseLeftButtonDown += (_, e) =>
        { pending = e.ClickCount == 1 ? picture(e.GetPosition(owner)) : null; press = e.GetPosition(owner); if (capturePointer && pending is not null) owner.CaptureMouse(); };
        owner.PreviewMouseLeftButtonUp += (_, _) =>
        { pending = null; if (capturePointer && owner.IsMouseCaptured) owner.ReleaseMouseCapture(); };
        owner.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed) { pending = null; return; }
            if (pending is null) return;
            var travel = e.GetPosition(owner) - press;
            double across = Math.Abs(travel.X), along = Math.Abs(travel.Y);
            // A vertically lined-up element opens on a horizontal drag and lets the list scroll on a vertical one.
            bool crossed = verticalNavigation is { } vertical
                ? (vertical ? across >= 12 && across > along * 1.25 : along >= 12 && along > across * 1.25)
                : across >= SystemParameters.MinimumHorizontalDragDistance || along >= SystemParameters.MinimumVerticalDragDistance;
            if (!crossed) return;
            // Clearing pending first means one gesture starts at most one drag, even if rendering
            // or Start throws.
            var create = pending; pending = null;
            e.Handled = true;
            try { if (create() is { } image) Start(image); }
            catch (Exception) { }
        };
    }

    sealed class ImageDropSource : IDropSource
    {
        public int QueryContinueDrag(bool escapePressed, int keyState)
        {
            if (escapePressed) return unchecked((int)0x00040101);
            // Bit 1 of keyState is the left button: while it is held, 0 keeps the drag going.
            // Escape and button release each return their own non-zero code.
            if ((keyState & 1) != 0) return 0;
            return unchecked((int)0x00040100);
        }

        public int GiveFeedback(int effect)
        {
            // An effect of 0 returns a separate code; otherwise the closed-hand cursor is set here
            // and 0 is returned.
            if (effect == 0) return unchecked((int)0x00040102);
            Mouse.SetCursor(DragCursors.Closed);
            return 0;
        }
    }
}
