/*
 * Runs command-line self-tests of the capture UI: the region selector, its overlays, the capture
 * bar, the window picker and the capture controller. Some tests use a synthetic FrozenDesktop and
 * others the real screen, and each writes a text report into the given folder. TryRun picks a
 * runner from the first argument and discards its task, so the runner reports only through its
 * report file and the exit code passed to Shutdown. Every runner starts with exit code 1 and sets
 * 0 only after its last check passes. A failed check throws InvalidOperationException, whose text
 * goes into the report. The helpers Visuals, Pixel and Press find controls in visual trees, sample
 * one BGRA pixel and inject key presses.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Input;
using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Services;
using Path = System.IO.Path;

namespace ZalvoDor.Shell;

internal static class SelfTestCaptureMenus
{
    /// <summary>
    /// Moves the real mouse pointer to physical screen coordinates and returns false on failure,
    /// which the callers turn into test failures. The mouse events raised later are built without
    /// any coordinates, so the pointer is placed before each one.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
    private static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// Returns true when the arguments name a self-test, which has then been started, and false so
    /// normal startup can continue. The folder is made absolute against the current directory. The
    /// two selector tests need exactly two arguments, while region-gesture and capture-menus accept
    /// extra ones; capture-menus looks for "--show" anywhere in the list.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length == 2 && args[0] == "--selftest-selector-keyboard")
        {
            _ = RunSelectorKeyboard(Path.GetFullPath(args[1]));
            return true;
        }
        if (args.Length == 2 && args[0] == "--selftest-selector-close")
        {
            _ = RunSelectorClose(Path.GetFullPath(args[1]));
            return true;
        }
        if (args.Length >= 2 && args[0] == "--selftest-region-gesture")
        {
            _ = RunRegionGesture(Path.GetFullPath(args[1]));
            return true;
        }
        // The specific flags are tested first. Anything left with fewer than two arguments, or
        // with another first argument, is not a self-test.
        if (args.Length < 2 || args[0] != "--selftest-capture-menus") return false;
        _ = RunAsync(Path.GetFullPath(args[1]), args.Contains("--show"));
        return true;
    }

    /// <summary>
    /// Checks keyboard-only selection on a synthetic desktop that spans -100..100 on both axes. The
    /// primary monitor is the negative top-left quadrant and a second monitor is the positive
    /// bottom-right one. Region and Qr modes must return a physical rectangle with negative
    /// coordinates. A selector built with a true fifth argument, which the report calls accelerated
    /// recording selection, must set an anchor from the capture bar's F2, clamp Shift-arrow growth
    /// at the desktop edge and return null on Escape.
    /// </summary>
    private static async Task RunSelectorKeyboard(string folder)
    {
        Directory.CreateDirectory(folder);
        // Only the last line of the try block sets 0, so any throw or timeout leaves the process
        // exiting with 1.
        var exit = 1;
        var report = new List<string>();
        RegionSelector? selector = null;
        try
        {
            Settings.UseFolder(Path.Combine(folder, "settings"));
            App.InitializeKit();
            // The desktop is 200 by 200 pixels with four bytes each, hence 200 * 200 * 4, and its
            // origin is (-100,-100).
            var bounds = new Native.Win32.RECT(-100, -100, 100, 100);
            var desktop = new FrozenDesktop(
                bounds,
                new byte[200 * 200 * 4],
                [new MonitorBounds(default, new(-100, -100, 0, 0), true),
                    new MonitorBounds(default, new Native.Win32.RECT(0, 0, 100, 100), false)],
                []);
            foreach (var mode in new[] { CaptureMode.Region, CaptureMode.Qr })
            {
                // A new selector is built for each mode because Enter completes the previous one.
                selector = new(desktop, false, true, mode);
                var wait = selector.RunAsync();
                // Single picks the overlay of the primary monitor, whose left edge is -100. It
                // throws, and so fails the test, if that overlay is missing or duplicated.
                var overlay = Application.Current.Windows.OfType<RegionOverlay>().Single(w => w.Monitor.Left == -100);
                // The check after the await expects a 6 by 6 rectangle with its top-left at
                // (-50,-50), the centre of the primary monitor. The negative origin must therefore
                // survive F2, five Right presses, five Down presses and Enter.
                Press(overlay, Key.F2);
                for (var i = 0; i < 5; i++) Press(overlay, Key.Right);
                for (var i = 0; i < 5; i++) Press(overlay, Key.Down);
                Press(overlay, Key.Enter);
                // The one-second limit turns a selector that never completes into a
                // TimeoutException, which is caught and reported.
                var result = await wait.WaitAsync(TimeSpan.FromSeconds(1));
                if (result is not { Left: -50, Top: -50, Right: -44, Bottom: -44 })
                    throw new InvalidOperationException("Keyboard selection did not preserve physical negative desktop coordinates.");
                report.Add($"{mode} keyboard corner/arrows/Enter returns the selected physical rectangle: PASS");
            }
            // Here F2 goes to the capture bar window, not to an overlay, and the anchor must exist
            // right after that press.
            selector = new(desktop, false, true, null, true);
            var accelerated = selector.RunAsync();
            Press(Application.Current.Windows.OfType<CaptureBar>().Single(), Key.F2);
            var anchor = selector.CurrentSelection;
            if (anchor is null)
                throw new InvalidOperationException("F2 from the capture bar did not establish an anchor.");
            // Fifty Shift steps each way are far more than the distance to the edge. The right and
            // bottom edges must stop exactly at the desktop edge (100) while the anchor stays at
            // -50.
            for (var i = 0; i < 50; i++)
            {
                selector.HandleKey(Key.Right, ModifierKeys.Shift);
                selector.HandleKey(Key.Down, ModifierKeys.Shift);
            }
            var edge = selector.CurrentSelection;
            if (edge is not { Left: -50, Top: -50, Right: 100, Bottom: 100 })
                throw new InvalidOperationException("Accelerated recording selection did not stop at desktop edges.");
            // Escape must resolve the pending task with null, not with a rectangle.
            selector.HandleKey(Key.Escape, ModifierKeys.None);
            var canceled = await accelerated;
            if (canceled is not null)
                throw new InvalidOperationException("Escape produced an output.");
            report.Add("F2 from the capture bar, accelerated recording selection, edge clamps and Escape: PASS");
            exit = 0;
        }
        catch (Exception error)
        {
            report.Add(error.ToString());
        }
        finally
        {
            // Cancel closes whichever selector was created last, so no overlay outlives the test.
            // The report is written before Shutdown so it exists even on failure.
            selector?.Cancel();
            File.WriteAllLines(Path.Combine(folder, "selector-keyboard-report.txt"), report);
            Application.Current.Shutdown(exit);
        }
    }

    /// <summary>
    /// Checks that closing one monitor overlay from outside the selector counts as cancellation.
    /// The desktop is 200 by 100 with two side-by-side monitors, 0..100 and 100..200. The result
    /// must be null and the sibling overlay must close as well, in both Region and Qr modes.
    /// </summary>
    private static async Task RunSelectorClose(string folder)
    {
        Directory.CreateDirectory(folder);
        var exit = 1;
        var report = new List<string>();
        RegionSelector? selector = null;
        try
        {
            var bounds = new Native.Win32.RECT(0, 0, 200, 100);
            var desktop = new FrozenDesktop(
                bounds,
                new byte[200 * 100 * 4],
                [new MonitorBounds(default, new(0, 0, 100, 100), true),
                    new MonitorBounds(default, new(100, 0, 200, 100), false)],
                []);
            foreach (var mode in new[] { CaptureMode.Region, CaptureMode.Qr })
            {
                selector = new(desktop, false, false, mode);
                var wait = selector.RunAsync();
                var overlays = Application.Current.Windows.OfType<RegionOverlay>().ToArray();
                // Each synthetic monitor gets its own overlay, so anything other than two means
                // the monitor list was not honoured.
                if (overlays.Length != 2) throw new InvalidOperationException("Expected two synthetic monitor overlays.");
                // Closing the window directly takes neither Escape nor Cancel, so the selector
                // must notice the close itself.
                overlays[0].Close();
                var result = await wait.WaitAsync(TimeSpan.FromSeconds(1));
                if (result is not null)
                    throw new InvalidOperationException("Closing an overlay returned a capture instead of cancellation.");
                if (Application.Current.Windows.OfType<RegionOverlay>().Any())
                    throw new InvalidOperationException("A sibling overlay survived cancellation.");
                // Cancel comes after the selection has already ended; it must not throw before the
                // next mode starts.
                selector.Cancel();
                report.Add($"{mode} external close cancels once and closes both overlays: PASS");
            }
            exit = 0;
        }
        catch (Exception error)
        {
            report.Add(error.ToString());
        }
        finally
        {
            selector?.Cancel();
            File.WriteAllLines(Path.Combine(folder, "selector-close-report.txt"), report);
            Application.Current.Shutdown(exit);
        }
    }

    /// <summary>
    /// Drives selector gestures directly through MoveAt, BeginAt and End on a synthetic 200 by 200
    /// desktop with one window (handle 123) at 10..150. It first checks that the LastMode shortcut
    /// resolves to Region even after a Window capture. It then checks that Region ignores hovers
    /// and bare clicks but returns dragged rectangles, and that Window mode still picks by click. A
    /// third selector is actually shown so that a mode switch can be seen to hide the hover
    /// outline.
    /// </summary>
    private static async Task RunRegionGesture(string folder)
    {
        var exit = 1;
        var report = "";
        RegionSelector? modeSelector = null;
        try
        {
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            // A stored last mode of Window is set first, so Resolve has to ignore it and still
            // return Region.
            CaptureSettings.LastMode = CaptureMode.Window;
            if (CaptureController.Resolve(ShortcutAction.LastMode, null) != CaptureMode.Region)
                throw new InvalidOperationException("Print Screen must start in Region even after a Window capture.");

            var bounds = new Native.Win32.RECT(0, 0, 200, 200);
            var window = new Native.Win32.RECT(10, 10, 150, 150);
            var desktop = new FrozenDesktop(
                bounds,
                new byte[bounds.Width * bounds.Height * 4],
                [new MonitorBounds(default, bounds, true)],
                [new WindowBounds(123, window)]);
            // Both points lie inside the fake window, so selecting that window would be the wrong
            // outcome for Region mode.
            var start = new Native.Win32.POINT { X = 30, Y = 40 };
            var end = new Native.Win32.POINT { X = 65, Y = 70 };

            // Rectangle mode is deliberately click-through for an ordinary
            // rectangle gesture: a click does not pick the window below.
            var region = new RegionSelector(desktop, false, false);
            if (region.Mode != CaptureMode.Region)
                throw new InvalidOperationException("Rectangle region must be the default capture mode.");
            // A hover over the window must leave CurrentSelection null in Region mode.
            region.MoveAt(start);
            if (region.CurrentSelection is not null)
                throw new InvalidOperationException("Region hover highlighted a window before a rectangle drag.");
            region.BeginAt(start);
            // A press and release at the same point is a click, and Result must stay incomplete.
            region.End();
            if (region.Result.IsCompleted)
                throw new InvalidOperationException("A click without a drag captured a window in Region mode.");
            region.BeginAt(start);
            region.MoveAt(end);
            region.End();
            // The drag's End must already have completed Result, because it is read synchronously
            // here. The expected 30,40,66,71 includes the end pixel: (65,70) becomes right 66 and
            // bottom 71, a 36 by 31 area.
            var gestureResult = region.Result.GetAwaiter().GetResult();
            // A PickedWindow of zero means the rectangle was not taken from a window.
            if (gestureResult is not { Left: 30, Top: 40, Right: 66, Bottom: 71 } || region.PickedWindow != 0)
                throw new InvalidOperationException("Region drag did not return the selected rectangle.");

            // In Window mode the same click at (30,40) must return the full window bounds
            // 10,10,150,150 and handle 123.
            var picker = new RegionSelector(desktop, false, false, CaptureMode.Window);
            picker.MoveAt(start);
            picker.BeginAt(start);
            picker.End();
            var pickerResult = picker.Result.GetAwaiter().GetResult();
            if (pickerResult is not { Left: 10, Top: 10, Right: 150, Bottom: 150 } || picker.PickedWindow != 123)
                throw new InvalidOperationException("Window mode must keep click-to-pick.");

            // A mode switch must clear the Window hover preview on the
            // already-open selector.
            modeSelector = new(desktop, false, false, CaptureMode.Window);
            // The task is discarded because the selector is cancelled in finally. The
            // ApplicationIdle wait lets the overlay load and lay out before its visual tree is
            // searched.
            modeSelector.RunAsync();
            await Application.Current.Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            modeSelector.MoveAt(start);
            // The outline is the only Rectangle with a stroke of 1 in the overlay, and Single
            // fails if that stops being true.
            var highlight = Visuals(Application.Current.Windows.OfType<RegionOverlay>().Single())
                .OfType<Rectangle>().Single(r => r.StrokeThickness == 1);
            if (highlight.Visibility != Visibility.Visible)
                throw new InvalidOperationException("Window mode did not draw a selection outline.");
            modeSelector.SetMode(CaptureMode.Region);
            if (highlight.Visibility != Visibility.Collapsed)
                throw new InvalidOperationException("Switching to Region left the Window selection outline visible.");
            report = "Print Screen default, Region hover, click, drag, Window click, and mode switch: PASS";
            exit = 0;
        }
        catch (Exception error)
        {
            report = error.ToString();
        }
        finally
        {
            // Only this selector is still open. The first two completed through their gestures.
            modeSelector?.Cancel();
        }
        // The folder is created again here because the earlier call lies inside the try block that
        // may have failed.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "region-gesture-report.txt"), report);
        App.Instance.Shutdown(exit);
    }

    /// <summary>
    /// The capture-menus test runs on the real desktop in a new folder, in stages. First, a
    /// shortcut capture must keep an open context menu in both the pixels and on screen. Next, the
    /// capture bar must appear at once with the right colour, position, tab order and Photo/Video
    /// behaviour; Cancel and Capture are checked on it. Then an external window partly covered by
    /// the test window is set up. The window picker must take that window's own surface, while a
    /// region drag over it must keep the visible desktop pixels. With --show, a last selector waits
    /// for manual use.
    /// </summary>
    private static async Task RunAsync(string folder, bool show)
    {
        Window? fixture = null;
        Process? process = null;
        RegionSelector? selector = null;
        var exit = 1;
        var contextResult = new List<string>();
        try
        {
            // An existing folder is refused so the settings and library start empty.
            if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new capture-menu test folder.");
            Directory.CreateDirectory(folder);
            Settings.UseFolder(Path.Combine(folder, "settings"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            // Prompts, notifications, folder saving and clipboard copying are turned off, so a
            // capture stays in controller.Last without side effects outside the test folder.
            CaptureLibrary.BackgroundWork = false;
            CaptureLibrary.OpenAuto();
            CaptureSettings.AskToSave = CaptureSettings.Notify = CaptureSettings.SaveToFolder = CaptureSettings.CopyToClipboard = false;
            App.InitializeKit();
            // The red accent on the dark theme is what the frame colour check below expects
            // (EA524C).
            ThemeManager.Apply(Theme.Dark);
            ThemeManager.ApplyAccent(Theme.Dark, Accent.Red);

            var content = new Border { Background = Brushes.DarkBlue };
            // Topmost keeps this fixture above other windows during the pixel checks.
            fixture = new Window
            {
                Title = "ZalvoDor capture check", Width = 500, Height = 300, Left = 150, Top = 100,
                WindowStartupLocation = WindowStartupLocation.Manual, Content = content, Topmost = true
            };
            fixture.Show();
            fixture.Activate();
            var target = new Border
            {
                Width = 160, Height = 48, Background = Brushes.Lime
            };
            // The menu is centred on the fixture and its only item shows the lime target, which
            // makes it easy to find in pixels.
            var menu = new ContextMenu
            {
                PlacementTarget = content,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Center
            };
            menu.Items.Add(new MenuItem { Header = target });
            menu.IsOpen = true;
            // The wait gives the menu time to open and render before the baseline pixel is read.
            await Task.Delay(350);
            // (80,24) is the centre of the 160 by 48 target, converted to screen coordinates.
            var clientPoint = target.PointToScreen(new Point(80, 24));
            // This rectangle is given as left, top, right, bottom, so it is 1 by 1 pixel. Byte 1
            // must be bright and bytes 0 and 2 dark, which a lime pixel satisfies in either BGRA
            // or RGBA order.
            var baseline = FrozenDesktop.Capture().CopyPixels(new(
                (int)clientPoint.X, (int)clientPoint.Y, (int)clientPoint.X + 1, (int)clientPoint.Y + 1)).Pixels;
            if (baseline[1] < 180 || baseline[0] > 60 || baseline[2] > 60)
                throw new InvalidOperationException("The test menu must be visible before capture starts.");

            using var host = new TrayHost();
            var hidden = false;
            // HideEditor records whether the controller tried to hide anything, so the test can
            // later prove that a shortcut did not.
            var controller = new CaptureController(host, null)
            {
                // A keyboard shortcut is intentionally not a static-menu dismissal.
                HideEditor = () => { hidden = true; fixture.Hide(); return Task.FromResult<Action?>(null); }
            };
            // The captured image starts at the virtual screen's top-left, so the screen point is
            // shifted by that origin. For example, with the virtual screen starting at x = -1920,
            // screen x = 400 becomes image x = 2320.
            await controller.StartFromShortcut(ShortcutAction.AllMonitors);
            var image = controller.Last ?? throw new InvalidOperationException("The shortcut produced no image.");
            var vx = (int)clientPoint.X - Native.Win32.GetSystemMetrics(Native.Win32.SM_XVIRTUALSCREEN);
            var vy = (int)clientPoint.Y - Native.Win32.GetSystemMetrics(Native.Win32.SM_YVIRTUALSCREEN);
            var pixel = new byte[4];
            // This Int32Rect is x, y, width, height, unlike the left/top/right/bottom rectangle
            // above. A channel that differs from the baseline by more than 12 means the menu was
            // gone from the capture.
            image.CopyPixels(new(vx, vy, 1, 1), pixel, 4, 0);
            if (Enumerable.Range(0, 3).Any(i => Math.Abs(pixel[i] - baseline[i]) > 12))
                throw new InvalidOperationException("The open context menu disappeared before the shortcut copied the desktop.");
            // Both the hook flag and the live menu state are checked, because the pixels alone
            // cannot show that the menu stayed open after the capture.
            if (hidden || !menu.IsOpen)
                throw new InvalidOperationException("An instant shortcut must leave the open context menu in place.");
            contextResult.Add("Shortcut capture: open context menu remains visible in the pixels and on screen PASS");

            // A keyboard rectangle with the mouse inside the frozen bounds must
            // give that movable bar keyboard focus immediately.
            var frozen = FrozenDesktop.Capture();
            // The primary monitor's bounds are the reference for the capture bar position and for
            // placing the window fixtures.
            var primary = frozen.Monitors.Single(m => m.Primary).Bounds;
            var fixtureMonitor = frozen.Monitors.FirstOrDefault(m => !m.Primary) ?? frozen.Monitors[0];
            // The pointer is parked at the centre of a secondary monitor when one exists. The bar
            // must still appear on the primary monitor, so its position does not simply follow the
            // pointer.
            SetCursorPos(fixtureMonitor.Bounds.Left + fixtureMonitor.Bounds.Width / 2,
                fixtureMonitor.Bounds.Top + fixtureMonitor.Bounds.Height / 2);
            selector = new RegionSelector(frozen, false, true);
            var autoSelection = selector.RunAsync();
            await Task.Delay(250);
            var focusBar = Application.Current.Windows.OfType<CaptureBar>().SingleOrDefault();
            if (focusBar is not { IsVisible: true })
                throw new InvalidOperationException("Region mode must immediately display the movable capture bar.");
            // The frame is the first Border with a thickness of 3 in any overlay, and its brush
            // must be the accent colour set above.
            var frame = Application.Current.Windows.OfType<RegionOverlay>().SelectMany(Visuals)
                .OfType<Border>().First(b => b.BorderThickness == new Thickness(3))
                .BorderBrush as SolidColorBrush;
            if (frame is null || frame.Color != Color.FromRgb(0xEA, 0x52, 0x4C))
                throw new InvalidOperationException("The capture frame must use the deeper Dark Red accent.");
            var position = focusBar.PointToScreen(new Point(0, 0));
            var focusDpi = VisualTreeHelper.GetDpi(focusBar);
            contextResult.Add($"Capture bar physical position={position.X},{position.Y}; " +
                $"logical size={focusBar.ActualWidth}x{focusBar.ActualHeight}; " +
                $"DPI={focusDpi.DpiScaleX},{focusDpi.DpiScaleY}; primary={primary.Left},{primary.Top},{primary.Right},{primary.Bottom}.");
            // position is physical while ActualWidth is logical, so the width is scaled by the DPI
            // factor before halving. For example, on a primary monitor spanning 0..1920 at scale
            // 1.5, a 400-unit bar is 600 pixels wide and should start near x = 660. Its top must
            // be within 3 pixels of 12 below the primary top.
            if (Math.Abs(position.X + focusBar.ActualWidth * focusDpi.DpiScaleX / 2 - (primary.Left + primary.Width / 2.0)) > 3 ||
                Math.Abs(position.Y - primary.Top - 12) > 3)
                throw new InvalidOperationException("The capture bar must default near the top center of the primary monitor.");
            // The buttons are found by automation names taken from the same localized strings, so
            // the lookup works in any UI language.
            var photo = Visuals(focusBar).OfType<System.Windows.Controls.Primitives.ToggleButton>()
                .Single(b => AutomationProperties.GetName(b) == LocaleManager.Loc("Str_Capture_Photo"));
            var video = Visuals(focusBar).OfType<System.Windows.Controls.Primitives.ToggleButton>()
                .Single(b => AutomationProperties.GetName(b) == LocaleManager.Loc("Str_Capture_Video"));
            var modeCombo = Visuals(focusBar).OfType<ComboBox>().Single();
            if (!focusBar.IsActive || !photo.IsKeyboardFocused)
                throw new InvalidOperationException("The visible capture bar must begin with keyboard focus on Photo.");
            // MoveFocus with Next and Previous stands in for Tab and Shift+Tab without sending
            // real key input.
            if (!photo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)) || !video.IsKeyboardFocused)
                throw new InvalidOperationException("Tab must move from Photo to Video.");
            if (!video.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)) || !modeCombo.IsKeyboardFocused)
                throw new InvalidOperationException("Tab must move from Video to capture mode.");
            if (!modeCombo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous)) || !video.IsKeyboardFocused)
                throw new InvalidOperationException("Shift+Tab must return from capture mode to Video.");
            var folderButton = Visuals(focusBar).OfType<Button>()
                .Single(b => AutomationProperties.GetName(b) == LocaleManager.Loc("Str_CS_Folder"));
            var captureButton = Visuals(focusBar).OfType<Button>()
                .Single(b => AutomationProperties.GetName(b) == LocaleManager.Loc("Str_Btn_Capture"));
            var cancelButton = Visuals(focusBar).OfType<Button>()
                .Single(b => AutomationProperties.GetName(b) == LocaleManager.Loc("Str_Btn_Cancel"));
            // Each neighbouring pair in this chain must be reachable by one Next move, which fixes
            // the tab order from Video to Cancel.
            var controlChain = new UIElement[] { video, modeCombo, folderButton, captureButton, cancelButton };
            for (var i = 1; i < controlChain.Length; i++)
                if (!controlChain[i - 1].MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)) || !controlChain[i].IsKeyboardFocused)
                    throw new InvalidOperationException("Tab must reach every capture bar control.");
            if (!cancelButton.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous)) || !captureButton.IsKeyboardFocused)
                throw new InvalidOperationException("Shift+Tab must return from Cancel to Capture.");

            // Raising ClickEvent runs the button's click handling without the mouse.
            video.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (!selector.IsVideo || video.IsChecked != true || photo.IsChecked != false)
                throw new InvalidOperationException("Video must select recording in the same capture picker.");
            // The QR entry must be disabled while recording is selected.
            if (modeCombo.Items.Cast<ComboBoxItem>().Single(i => Equals(i.Tag, CaptureMode.Qr)).IsEnabled)
                throw new InvalidOperationException("QR reading is a photo mode.");
            photo.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (selector.IsVideo || photo.IsChecked != true)
                throw new InvalidOperationException("Photo must switch back without a second selector.");
            // The bar is rendered at 96 DPI from its logical size, rounded up, and saved as a PNG
            // for visual inspection.
            var focusBarImage = new RenderTargetBitmap((int)Math.Ceiling(focusBar.ActualWidth),
                (int)Math.Ceiling(focusBar.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            focusBarImage.Render((System.Windows.Media.Visual)focusBar.Content);
            ImageOutput.SavePng(focusBarImage, Path.Combine(folder, "capture-bar.png"));
            Visuals(focusBar).OfType<Button>()
                .Single(b => AutomationProperties.GetName(b) == LocaleManager.Loc("Str_Btn_Cancel"))
                .RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // Cancel must complete the selection with null and hide the bar.
            if (await autoSelection is not null || focusBar.IsVisible)
                throw new InvalidOperationException("Cancel must close the bar and produce no capture.");
            contextResult.Add("Region capture: capture bar is visible immediately and Cancel produces no image PASS");

            // The direct Capture button remains immediate and captures the currently chosen area.
            selector = new RegionSelector(frozen, false, true);
            var directSelection = selector.RunAsync();
            await Task.Delay(200);
            // The bar, and so its combo box, belong to the new selector and must be looked up
            // again.
            focusBar = Application.Current.Windows.OfType<CaptureBar>().Single();
            modeCombo = Visuals(focusBar).OfType<ComboBox>().Single();
            modeCombo.SelectedItem = modeCombo.Items.Cast<ComboBoxItem>().Single(
                i => Equals(i.Tag, CaptureMode.AllMonitors));
            Visuals(focusBar).OfType<Button>()
                .Single(b => AutomationProperties.GetName(b) == LocaleManager.Loc("Str_Btn_Capture"))
                .RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var directResult = await directSelection;
            // If the result is null, the null-conditional comparison is already unequal, so the
            // throw happens before Value is read.
            if (directResult?.Width != frozen.Bounds.Width || directResult.Value.Height != frozen.Bounds.Height)
                throw new InvalidOperationException("The capture bar must capture the chosen all-monitors area.");
            contextResult.Add("Capture bar: primary-monitor position, Photo/Video, mode switching and Capture PASS");
            menu.IsOpen = false;

            // The covered window runs in a separate PowerShell process, so the picker has to
            // capture a window that belongs to another process.
            var windowScript = Path.Combine(folder, "window-fixture.ps1");
            File.WriteAllText(windowScript, """
                Add-Type -AssemblyName System.Windows.Forms
                $form = New-Object System.Windows.Forms.Form
                $form.Text = 'ZalvoDor window fixture'
                $form.BackColor = [System.Drawing.Color]::Lime
                $form.StartPosition = 'Manual'
                $form.Location = New-Object System.Drawing.Point(100, 100)
                $form.Size = New-Object System.Drawing.Size(600, 400)
                [System.Windows.Forms.Application]::Run($form)
                """);
            // -STA is needed by Windows Forms, and CreateNoWindow keeps the PowerShell console
            // hidden.
            var startInfo = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-STA");
            startInfo.ArgumentList.Add("-File");
            startInfo.ArgumentList.Add(windowScript);
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("The external window fixture did not start.");
            // This polls for up to 40 times 100 ms. Refresh is needed because Process caches
            // MainWindowHandle.
            for (var attempt = 0; attempt < 40 && process.MainWindowHandle == 0; attempt++)
            {
                await Task.Delay(100);
                process.Refresh();
            }
            nint fixtureWindow = process.MainWindowHandle;
            if (fixtureWindow == 0)
                throw new InvalidOperationException("The external fixture did not show a window for capture.");
            // Relative to the primary monitor, the external window spans 150..750 by 100..500. The
            // test window is placed after it at 300..600 by 220..400, so it covers the external
            // window's centre at (450,300).
            Native.Win32.SetWindowPos(fixtureWindow, Native.Win32.HWND_TOPMOST,
                primary.Left + 150, primary.Top + 100, 600, 400);
            Native.Win32.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(fixture).Handle,
                Native.Win32.HWND_TOPMOST, primary.Left + 300, primary.Top + 220, 300, 180);
            await Task.Delay(350);
            var covered = WindowCapture.FrameBounds(fixtureWindow)
                ?? throw new InvalidOperationException("The external fixture has no capture bounds.");
            // (35,18) from the frame's top-left lies in the part of the external window left
            // exposed by the test window.
            var pickX = covered.Left + 35;
            var pickY = covered.Top + 18;
            if (!SetCursorPos(pickX, pickY))
                throw new InvalidOperationException("Could not point to the exposed window.");
            var beforeCapture = FrozenDesktop.Capture();
            // WindowAt on a fresh frozen desktop must report the external window at the pick
            // point, or the picker would select something else.
            if (beforeCapture.WindowAt(new Native.Win32.POINT { X = pickX, Y = pickY })?.Handle != fixtureWindow)
                throw new InvalidOperationException("The external fixture must be the topmost capturable window at the pick point.");
            var visibleExpected = await WindowCapture.CaptureAsync(fixtureWindow, beforeCapture, 1500);
            if (visibleExpected.Image is null || !visibleExpected.UsedWindowSurface)
                throw new InvalidOperationException("Windows Graphics Capture is needed for the covered-window check.");
            // The centre of the window surface is compared with the same spot in a desktop crop of
            // the window frame. Min keeps the sample inside the crop if it is smaller than the
            // window image.
            var imageCenterX = visibleExpected.Image.PixelWidth / 2;
            var imageCenterY = visibleExpected.Image.PixelHeight / 2;
            var coveredCenter = beforeCapture.Crop(covered) ?? throw new InvalidOperationException("The covered window is outside the desktop.");
            byte[] expectedPixel = Pixel(visibleExpected.Image, imageCenterX, imageCenterY);
            byte[] coveredPixel = Pixel(coveredCenter,
                Math.Min(imageCenterX, coveredCenter.PixelWidth - 1), Math.Min(imageCenterY, coveredCenter.PixelHeight - 1));
            contextResult.Add($"Expected HWND={fixtureWindow.ToInt64():X}; bounds={covered.Left},{covered.Top},{covered.Right},{covered.Bottom}; " +
                $"pick={pickX},{pickY}; WGC={visibleExpected.UsedWindowSurface}; image={visibleExpected.Image.PixelWidth}x{visibleExpected.Image.PixelHeight}; " +
                $"center={imageCenterX},{imageCenterY}; expected BGRA={string.Join(',', expectedPixel)}; covered BGRA={string.Join(',', coveredPixel)}.");
            // If all three channels are close, the test window is not really covering the centre,
            // so the later comparisons would prove nothing.
            if (Enumerable.Range(0, 3).All(i => Math.Abs(expectedPixel[i] - coveredPixel[i]) < 40))
                throw new InvalidOperationException("The fixture must visibly cover the selected window.");

            // The hook is cleared so the picker and region runs below go through the controller
            // without it.
            controller.HideEditor = null;
            var picker = controller.Start(CaptureMode.Window);
            await Task.Delay(200);
            // The overlay whose monitor contains the pick point is the one that should receive the
            // simulated mouse input.
            var pickerOverlay = Application.Current.Windows.OfType<RegionOverlay>().First(
                o => o.Monitor.Contains(new Native.Win32.POINT { X = pickX, Y = pickY }));
            if (!SetCursorPos(pickX, pickY))
                throw new InvalidOperationException("Could not point to the exposed window.");
            pickerOverlay.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount)
            { RoutedEvent = Mouse.MouseMoveEvent });
            pickerOverlay.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            { RoutedEvent = UIElement.MouseLeftButtonDownEvent });
            pickerOverlay.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            await picker.WaitAsync(TimeSpan.FromSeconds(5));
            var picked = controller.Last ?? throw new InvalidOperationException("The window picker produced no image.");
            var pickedPixel = Pixel(picked, picked.PixelWidth / 2, picked.PixelHeight / 2);
            contextResult.Add($"Picked image={picked.PixelWidth}x{picked.PixelHeight}; center={picked.PixelWidth / 2},{picked.PixelHeight / 2}; " +
                $"BGRA={string.Join(',', pickedPixel)}.");
            // A picked centre close to the window surface, and not to the covered desktop pixel,
            // proves that the picker used the window's own image.
            if (Enumerable.Range(0, 3).Any(i => Math.Abs(pickedPixel[i] - expectedPixel[i]) > 25))
                throw new InvalidOperationException("The picker captured covered desktop pixels instead of the selected window surface.");
            contextResult.Add("Window picker: the covered part comes from the selected window PASS");

            var regions = controller.Start(CaptureMode.Region);
            await Task.Delay(200);
            var regionOverlay = Application.Current.Windows.OfType<RegionOverlay>().First(
                o => o.Monitor.Contains(new Native.Win32.POINT { X = pickX, Y = pickY }));
            var regionHighlight = Visuals(regionOverlay).OfType<Rectangle>()
                .Single(r => r.StrokeThickness == 1);
            if (regionHighlight.Visibility != Visibility.Collapsed)
                throw new InvalidOperationException("Region mode must not highlight a window before a rectangle drag.");
            // The drag runs from the frame's top-left to its last pixel, so the region covers the
            // same area as the picked window.
            if (!SetCursorPos(covered.Left, covered.Top))
                throw new InvalidOperationException("Could not point to the region start.");
            regionOverlay.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            { RoutedEvent = UIElement.MouseLeftButtonDownEvent });
            if (!SetCursorPos(covered.Right - 1, covered.Bottom - 1))
                throw new InvalidOperationException("Could not point to the region end.");
            regionOverlay.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount)
            { RoutedEvent = Mouse.MouseMoveEvent });
            regionOverlay.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            await regions.WaitAsync(TimeSpan.FromSeconds(5));
            var region = controller.Last ?? throw new InvalidOperationException("The region picker produced no image.");
            var regionPixel = Pixel(region, region.PixelWidth / 2, region.PixelHeight / 2);
            // Region capture must keep what the desktop showed, which is the test window covering
            // the centre.
            if (Enumerable.Range(0, 3).Any(i => Math.Abs(regionPixel[i] - coveredPixel[i]) > 25))
                throw new InvalidOperationException("Region mode did not retain the visible desktop overlap.");
            contextResult.Add("Region picker: the visible desktop overlap remains in the capture PASS");
            if (show)
            {
                // With --show, a live selector is left for manual use. Its bar is unowned and
                // shown in the taskbar so it can be found, and the test waits until the user
                // finishes.
                var displayedFrozen = FrozenDesktop.Capture();
                selector = new RegionSelector(displayedFrozen, false, true);
                var displayedSelection = selector.RunAsync();
                var displayedBar = Application.Current.Windows.OfType<CaptureBar>().Single();
                displayedBar.Owner = null;
                displayedBar.ShowInTaskbar = true;
                var result = await displayedSelection;
                contextResult.Add(result is { } r
                    ? $"Displayed region released: {r.Width} x {r.Height}"
                    : "Displayed capture canceled");
            }
            exit = 0;
        }
        catch (Exception error)
        {
            contextResult.Add(error.ToString());
        }
        finally
        {
            // Cleanup cancels the selector, closes the test window and kills the external fixture
            // if it is still running. The report is written only if the folder exists.
            selector?.Cancel();
            fixture?.Close();
            if (process is { HasExited: false }) process.Kill();
            process?.Dispose();
            if (Directory.Exists(folder))
                File.WriteAllLines(Path.Combine(folder, "capture-menu-report.txt"), contextResult);
            App.Instance.Shutdown(exit);
        }
    }

    /// <summary>
    /// Yields the root and then every visual descendant, depth first. Only visual children are
    /// walked, so elements outside this tree are not found.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> Visuals(System.Windows.DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Visuals(VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    /// <summary>
    /// Converting to Bgra32 fixes the byte order to B, G, R, A, whatever the source format. The
    /// point must lie inside the bitmap.
    /// </summary>
    private static byte[] Pixel(BitmapSource bitmap, int x, int y)
    {
        var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var pixel = new byte[4];
        converted.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        return pixel;
    }

    /// <summary>
    /// Raises only PreviewKeyDown with a timestamp of 0 and no KeyDown or KeyUp, so only handlers
    /// on the preview event see these presses.
    /// </summary>
    internal static void Press(Window window, Key key)
    {
        window.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window), 0, key)
        { RoutedEvent = Keyboard.PreviewKeyDownEvent });
    }
}
