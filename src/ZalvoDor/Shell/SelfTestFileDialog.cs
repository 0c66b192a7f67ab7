/*
 * Runs a command-line self-test of the file dialog and its folder-tree loading, then writes a
 * pass/fail report and exits with code 0 or 1. TryRun takes over startup only for the
 * "--selftest-file-dialog" flag with a folder argument. It points settings at a subfolder,
 * initializes the kit and starts RunAsync without awaiting it. RunAsync runs four checks in order,
 * records each outcome, writes file-dialog-report.txt and shuts the application down. The checks
 * block fake enumerators and listing readers on ManualResetEventSlim gates, and WaitSignal and
 * WaitUntil cap each wait at three seconds, so a stuck case fails instead of hanging.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoDor.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestFileDialog
{
    internal static bool TryRun(string[] args)
    {
        // Returning false leaves normal startup to the caller; any arguments after the second are
        // ignored.
        if (args.Length < 2 || args[0] != "--selftest-file-dialog") return false;
        var folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        Settings.UseFolder(Path.Combine(folder, "settings"));
        App.InitializeKit();
        // Keeps the application alive when the dialog in CheckNavigation closes, so only the
        // Shutdown call at the end of RunAsync ends the process.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _ = RunAsync(folder);
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var report = new StringBuilder();
        var failures = 0;
        foreach (var (name, check) in new[]
        {
            ("concurrent folder load", (Func<Task>)CheckConcurrentLoad),
            ("failed folder load retry", CheckLoadRetry),
            ("hidden toggle during folder load", CheckHiddenRefresh),
            ("responsive listing and current selection", () => CheckNavigation(folder))
        })
        {
            // A failing check is counted and its full exception text is recorded, and the loop
            // goes on, so later checks still run.
            try { await check(); report.AppendLine(name + ": PASS"); }
            catch (Exception ex)
            {
                failures++;
                report.AppendLine(name + ": FAIL " + ex);
            }
        }
        File.WriteAllText(Path.Combine(folder, "file-dialog-report.txt"), report.ToString(), Encoding.UTF8);
        // The exit code is 0 only when no check failed, otherwise 1.
        Application.Current.Shutdown(failures == 0 ? 0 : 1);
    }

    /// <summary>
    /// Verifies that a second LoadChildrenAsync issued while the first enumeration is blocked waits
    /// for that load instead of completing at once. It also checks that IsLoaded stays false until
    /// the children arrive and that both callers then see the single child.
    /// </summary>
    private static async Task CheckConcurrentLoad()
    {
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var child = new FolderNode("child", "child", false);
        var node = new FolderNode("root", "root", true)
        {
            ChildEnumerator = _ =>
            {
                entered.Set();
                // The timeout makes an unreleased gate fail the load instead of blocking a thread
                // forever.
                if (!release.Wait(TimeSpan.FromSeconds(3))) throw new TimeoutException("Folder load gate timed out.");
                return [child];
            }
        };
        var first = node.LoadChildrenAsync();
        try
        {
            await WaitSignal(entered);
            if (node.IsLoaded) throw new InvalidOperationException("The folder reported loaded before its children arrived.");
            var second = node.LoadChildrenAsync();
            if (second.IsCompleted) throw new InvalidOperationException("A second caller skipped an active folder load.");
            // The finally block sets the gate again, so the blocked enumerator is freed even if an
            // assertion above throws first.
            release.Set();
            await Task.WhenAll(first, second);
            if (!node.IsLoaded || node.Children.Count != 1 || !ReferenceEquals(node.Children[0], child))
                throw new InvalidOperationException("Both callers did not observe the loaded child.");
        }
        finally { release.Set(); }
    }

    /// <summary>
    /// The first enumeration throws and the second succeeds. A failed load must leave the node
    /// unloaded, and a second call must enumerate again, so attempts ends at exactly 2.
    /// </summary>
    private static async Task CheckLoadRetry()
    {
        var attempts = 0;
        var child = new FolderNode("child", "child", false);
        var node = new FolderNode("root", "root", true)
        {
            ChildEnumerator = _ => Interlocked.Increment(ref attempts) == 1
                ? throw new IOException("Simulated folder read failure.")
                : [child]
        };
        // Only the simulated IOException is swallowed. If no exception occurs, IsLoaded is true
        // and the next line fails the check.
        try { await node.LoadChildrenAsync(); }
        catch (IOException ex) when (ex.Message == "Simulated folder read failure.") { }
        if (node.IsLoaded) throw new InvalidOperationException("A failed folder load became permanent.");
        await node.LoadChildrenAsync();
        if (attempts != 2 || !node.IsLoaded || node.Children.Count != 1 || !ReferenceEquals(node.Children[0], child))
            throw new InvalidOperationException("The failed folder load could not be retried.");
    }

    /// <summary>
    /// Turns ShowHidden on while the first read, which returns only the visible child, is blocked.
    /// The refresh started then must cause a second read whose two children become the final list,
    /// rather than the stale first result winning.
    /// </summary>
    private static async Task CheckHiddenRefresh()
    {
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var visible = new FolderNode("visible", "visible", false);
        var hidden = new FolderNode("hidden", "hidden", false);
        var reads = 0;
        var node = new FolderNode("root", "root", true)
        {
            ChildEnumerator = _ =>
            {
                if (Interlocked.Increment(ref reads) == 1)
                {
                    entered.Set();
                    if (!release.Wait(TimeSpan.FromSeconds(3))) throw new TimeoutException("Initial tree load timed out.");
                    return [visible];
                }
                return [visible, hidden];
            }
        };
        // ShowHidden is static, so its original value is restored in the finally block to keep it
        // from leaking into later checks.
        var original = FolderNode.ShowHidden;
        FolderNode.ShowHidden = false;
        var load = node.LoadChildrenAsync();
        try
        {
            await WaitSignal(entered);
            FolderNode.ShowHidden = true;
            // The refresh is started before the gate opens, so it overlaps the still-blocked first
            // read.
            var refresh = node.RefreshAsync();
            release.Set();
            await Task.WhenAll(load, refresh);
            if (reads != 2 || node.Children.Count != 2 || !node.Children.Contains(hidden))
                throw new InvalidOperationException("The hidden-folder toggle was lost during the first tree load.");
        }
        finally
        {
            release.Set();
            FolderNode.ShowHidden = original;
        }
    }

    /// <summary>
    /// Drives a real Open-mode FileDialog over fixture folders A, B and Late by typing paths and
    /// raising Enter. The dialog gets a substituted listing reader: A and Late block on their own
    /// gates, a missing folder returns an empty result with both flags false, B lists current.txt,
    /// and any other folder lists nothing.
    /// </summary>
    private static async Task CheckNavigation(string folder)
    {
        var root = Path.Combine(folder, "fixture");
        var a = Path.Combine(root, "A");
        var b = Path.Combine(root, "B");
        Directory.CreateDirectory(a);
        Directory.CreateDirectory(b);
        using var listingEntered = new ManualResetEventSlim();
        using var listingRelease = new ManualResetEventSlim();
        using var lateEntered = new ManualResetEventSlim();
        using var lateRelease = new ManualResetEventSlim();
        // Manual startup at -20000,-20000 with no taskbar button places the modal window far
        // off-screen while it is driven.
        var dialog = new FileDialog(FileDialogMode.Open)
        {
            InitialDirectory = root,
            Left = -20000,
            Top = -20000,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowInTaskbar = false
        };
        var late = Path.Combine(root, "Late");
        Directory.CreateDirectory(late);
        dialog.DirectoryListingReader = (dir, _, _) =>
        {
            if (dir == a)
            {
                listingEntered.Set();
                if (!listingRelease.Wait(TimeSpan.FromSeconds(3))) throw new TimeoutException("Listing gate timed out.");
                return new([new PickerEntry("old.txt", Path.Combine(a, "old.txt"), false, 1, DateTime.MinValue)], true, true, null);
            }
            if (dir == late)
            {
                lateEntered.Set();
                if (!lateRelease.Wait(TimeSpan.FromSeconds(3))) throw new TimeoutException("Closed dialog listing timed out.");
                return new([new PickerEntry("late.txt", Path.Combine(late, "late.txt"), false, 1, DateTime.MinValue)], true, true, null);
            }
            if (!Directory.Exists(dir)) return new(Array.Empty<PickerEntry>(), false, false, null);
            if (dir != b) return new(Array.Empty<PickerEntry>(), true, true, null);
            return new([new PickerEntry("current.txt", Path.Combine(b, "current.txt"), false, 1, DateTime.MinValue)], true, true, null);
        };
        // Asynchronous continuations keep the code awaiting completion from running inline inside
        // SetResult in the Loaded handler.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The checks run inside Loaded while the dialog is shown, and completion carries their
        // outcome back to the caller.
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                var accept = (Button)dialog.FindName("AcceptButton");
                var up = (Button)dialog.FindName("UpButton");
                var box = (TextBox)dialog.FindName("PathBox");
                // Waits until the initial listing of the fixture root has finished: the path box
                // shows it and Accept is enabled.
                await WaitUntil(() => box.Text == root && accept!.IsEnabled);
                // Opens A's gate after 600 ms even if the UI thread is stuck. If EnterPath read A
                // synchronously, it would return after about 600 ms and the 300 ms check below
                // would report the block instead of a deadlock.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(600);
                    listingRelease.Set();
                });
                var watch = Stopwatch.StartNew();
                EnterPath(box, a);
                watch.Stop();
                await WaitSignal(listingEntered);
                if (watch.ElapsedMilliseconds > 300)
                    throw new InvalidOperationException("A slow directory listing blocked the UI for " + watch.ElapsedMilliseconds + " ms.");
                // While A's listing is pending, both Accept and Up must be disabled.
                if (accept!.IsEnabled || up!.IsEnabled)
                    throw new InvalidOperationException("Accept or Up was enabled while a folder was loading.");
                EnterPath(box, b);
                await WaitUntil(() => dialog.Entries.Any(x => x.Name == "current.txt"));
                if (!up.IsEnabled || !accept.IsEnabled)
                    throw new InvalidOperationException("Accept or Up did not reenable after a valid folder loaded.");
                // Lets A's older listing finish, possibly again. After 100 ms the entries must
                // still be only B's current.txt.
                listingRelease.Set();
                await Task.Delay(100);
                if (dialog.Entries.Count != 1 || dialog.Entries[0].Name != "current.txt")
                    throw new InvalidOperationException("An older directory listing replaced the current folder.");
                // Two missing folders entered back to back must leave the dialog showing B again,
                // with its path in the box and its listing.
                EnterPath(box, Path.Combine(root, "missing-one"));
                EnterPath(box, Path.Combine(root, "missing-two"));
                await WaitUntil(() => box.Text == b && accept.IsEnabled &&
                                     dialog.Entries.Count == 1 && dialog.Entries[0].Name == "current.txt");
                // Late's listing is still blocked when the dialog closes. Once it is released,
                // neither the entries nor the '|'-separated FileDlgRecents setting may contain
                // Late.
                EnterPath(box, late);
                await WaitSignal(lateEntered);
                dialog.Close();
                lateRelease.Set();
                await Task.Delay(150);
                var recentBefore = (ThemeManager.GetSetting("FileDlgRecents") ?? "").Split('|');
                if (dialog.Entries.Any(x => x.Name == "late.txt") || Array.Exists(recentBefore, late.Equals))
                    throw new InvalidOperationException("A closed dialog applied its pending folder listing.");
                completion.SetResult();
            }
            catch (Exception ex) { completion.SetException(ex); }
            finally
            {
                // Opening both gates frees any reader threads still blocked, and closing a visible
                // dialog lets the modal loop end.
                listingRelease.Set();
                lateRelease.Set();
                if (dialog.IsVisible) dialog.Close();
            }
        };
        dialog.ShowDialog(null);
        // Rethrows any failure captured in the Loaded handler once the dialog has returned.
        await completion.Task;
    }

    /// <summary>
    /// Simulates typing a path and pressing Enter by raising a synthetic KeyDown for Enter on the
    /// box. The box must already be rendered into a PresentationSource, or this throws.
    /// </summary>
    private static void EnterPath(TextBox box, string path)
    {
        box.Text = path;
        var source = PresentationSource.FromVisual(box)
            ?? throw new InvalidOperationException("The path box is not rendered.");
        var key = new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, Key.Enter)
        {
            RoutedEvent = Keyboard.KeyDownEvent
        };
        box.RaiseEvent(key);
    }

    /// <summary>
    /// Blocks on a thread-pool thread so the caller's dispatcher keeps running while it waits for
    /// the signal, and throws after 3 s.
    /// </summary>
    private static async Task WaitSignal(ManualResetEventSlim signal)
    {
        if (!await Task.Run(() => signal.Wait(TimeSpan.FromSeconds(3))))
            throw new TimeoutException("The expected background operation did not start.");
    }

    /// <summary>
    /// Polls every 20 ms on the calling context, so the condition can read UI properties, and gives
    /// up after about 3 s.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(3)) throw new TimeoutException("The expected UI state did not appear.");
            await Task.Delay(20);
        }
    }
}
