/*
 * Runs a command-line self-test that opens the real editor window off-screen against a throwaway
 * folder. It checks the context menus, the menu placement arithmetic, the capture bar height, the
 * sidebar's minimize slide and close-to-tray behaviour. TryRun recognises the switch and starts
 * RunAsync without awaiting it. RunAsync then goes through the checks in a fixed order, and each
 * Check throws at the first failure. Private fields are read or set through reflection, and
 * evidence lines pile up into a report file. The application then shuts down with exit code 0 only
 * when every check passed, and 1 otherwise.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorriTor.Layout;
using TorriTor.Shell;
using ZalvoDor.Capture;
using ZalvoDor.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Checks the menus against the real controls: the sidebar, the carousel and the
/// content each have their own menu, the dock options read plainly, and switching
/// collections to minimized actually collapses their previews.
/// </summary>
internal static class SelfTestContextMenus
{
    public static bool TryRun(string[] args)
    {
        // The list pattern needs exactly two arguments with the switch first, so
        // ["--selftest-context-menus", "out"] matches, while one argument or three return false
        // and normal startup goes on.
        if (args is not [var flag, var folderArg] || flag != "--selftest-context-menus")
            return false;
        // The task is discarded because RunAsync catches its own exceptions, writes its report and
        // shuts the application down itself. The folder is made absolute here, against the current
        // directory.
        _ = RunAsync(Path.GetFullPath(folderArg));
        return true;
    }

    /// <summary>Raises the opening event a right-click would raise on the target
    /// and reports whether the menu refused to open.</summary>
    private sealed class ContextMenuEventArgsProbe
    {
        public ContextMenuEventArgsProbe(FrameworkElement target)
        {
            // ContextMenuEventArgs has no public constructor, so a non-public instance constructor
            // is called by reflection, with the target as source and true as the second argument.
            var args = (ContextMenuEventArgs)Activator.CreateInstance(
                typeof(ContextMenuEventArgs), BindingFlags.NonPublic | BindingFlags.Instance,
                binder: null, args: [target, true], culture: null)!;
            args.RoutedEvent = FrameworkElement.ContextMenuOpeningEvent;
            target.RaiseEvent(args);
            // A ContextMenuOpening handler cancels the menu by marking the event Handled, so
            // Handled after raising is read as "the menu would not open".
            Cancelled = args.Handled;
        }

        public bool Cancelled { get; }
    }

    private static BitmapSource BitmapSourceOf(int width, int height)
    {
        // Bgra32 stores four bytes per pixel with alpha last, so starting at index 3 and stepping
        // by 4 sets only alpha to 255 and leaves an opaque black image. For example, 64×48 gives
        // 12288 bytes and 3072 alpha bytes.
        var pixels = new byte[width * height * 4];
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
    }

    private static bool IsInside(DependencyObject element, DependencyObject container)
    {
        // Walks upward, preferring the logical parent and falling back to the visual one, so
        // elements inside templates still reach their container. The element itself counts as
        // inside when it is the container.
        for (var parent = (DependencyObject?)element; parent is not null;
             parent = LogicalTreeHelper.GetParent(parent) ?? VisualTreeHelper.GetParent(parent))
            if (ReferenceEquals(parent, container)) return true;
        return false;
    }

    private static IEnumerable<MenuItem> Visible(ItemsControl menu)
    {
        // Depth-first with each item before its submenu. Items that are not Visible are skipped
        // together with everything under them, and non-MenuItem entries such as separators are
        // ignored.
        foreach (var item in menu.Items.OfType<MenuItem>().Where(item => item.Visibility == Visibility.Visible))
        {
            yield return item;
            foreach (var nested in Visible(item)) yield return nested;
        }
    }

    private static object? Field(object owner, string name)
    {
        // Climbs the base types because GetField with NonPublic does not return private fields
        // declared on a base class. A missing field and a field holding null both come back as
        // null.
        for (var type = owner.GetType(); type is not null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field is not null) return field.GetValue(owner);
        }
        return null;
    }

    private static void Check(bool condition, string message)
    {
        // Throwing ends the run at the first failed check; the catch in RunAsync puts the message
        // into the report.
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Queues an empty action at ApplicationIdle priority, so the task completes only after the
    /// dispatcher has worked through higher-priority work such as layout and rendering.
    /// </summary>
    private static Task Idle() => Application.Current.Dispatcher
        .InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task;

    internal static string[] VisibleHeaders(FrameworkElement owner)
    {
        var menu = owner.ContextMenu!;
        // Raises Opened by hand so the handlers that show or hide items for the current state run
        // without the menu ever being displayed. Only top-level items are read, and each header is
        // cast to string.
        menu.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent, menu));
        return menu.Items.OfType<MenuItem>().Where(item => item.Visibility == Visibility.Visible)
            .Select(item => (string)item.Header).ToArray();
    }

    /// <summary>
    /// Checks compare against the localized text the menus display, not against resource keys.
    /// </summary>
    internal static string Text(string key) => LocaleManager.Loc(key);

    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var evidence = new List<string>();
        // Stays 1 unless every step succeeds and the last line of the try sets it to 0.
        int exit = 1;
        MainWindow? editor = null;
        try
        {
            // Settings, the native cache, the library and screenshots are each pointed at a
            // subfolder of the given folder before the kit is initialised and the library is
            // opened.
            Settings.UseFolder(Path.Combine(folder, "settings"));
            SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"));
            App.InitializeKit();
            // A library that cannot open stops the run, with its LoadError as the report message.
            if (!CaptureLibrary.OpenAuto())
                throw new InvalidOperationException(CaptureLibrary.LoadError);

            // Placed far off-screen, not activated and kept out of the taskbar, with a fixed size
            // so the layout does not depend on the screen.
            editor = new MainWindow { ShowActivated = false, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000,
                Width = 1280, Height = 820 };
            editor.Show();
            await Idle();

            // One menu per thing, and no menu that turns the other one off.
            var navigationStrip = (CollectionStrip)Field(editor, "_navigationStrip")!;
            // The null-forgiving casts throw if a field or named element is missing, which the
            // catch records as a failure.
            var strip = (CollectionStrip)Field(editor, "_strip")!;
            var library = (FrameworkElement)editor.FindName("Library")!;

            // The sidebar menu must offer its own dock sides, compact mode and preview toggle, and
            // nothing belonging to the carousel, the content or the title bar.
            var sidebar = VisibleHeaders(navigationStrip);
            evidence.Add("sidebar=" + string.Join(" | ", sidebar));
            Check(
                sidebar.Contains(Text("Str_Dock_Left")) && sidebar.Contains(Text("Str_Dock_Right"))
                && sidebar.Contains(Text("Str_Sidebar_Compact")) && sidebar.Contains(Text("Str_CollectionPreview")),
                "The sidebar menu must hold the sidebar's sides, previews and Minimize.");
            Check(
                !sidebar.Contains(Text("Str_Dock_Top")) && !sidebar.Contains(Text("Str_Lib_ViewGrid"))
                && !sidebar.Contains(Text("Str_Rail_Reverse")) && !sidebar.Contains(Text("Str_Btn_Library")),
                "The sidebar menu must not hold carousel, content or title-bar options.");

            var carousel = VisibleHeaders(strip);
            evidence.Add("carousel=" + string.Join(" | ", carousel));
            Check(
                carousel.Contains(Text("Str_Dock_Top")) && carousel.Contains(Text("Str_Dock_Bottom"))
                && !carousel.Contains(Text("Str_Dock_Left")) && !carousel.Contains(Text("Str_Lib_ViewGrid")),
                "The carousel menu must hold the carousel's positions only.");

            var content = VisibleHeaders(library);
            evidence.Add("content=" + string.Join(" | ", content));
            Check(
                content.Contains(Text("Str_Lib_ViewGrid")) && content.Contains(Text("Str_Lib_ViewTimeline"))
                && !content.Any(row => row == Text("Str_Dock_Left") || row == Text("Str_Dock_Top")
                    || row == Text("Str_Sidebar_Compact")),
                "The content menu must hold the views and nothing from the sidebar or carousel.");

            // Compares against literal English, so this check holds only when the active locale
            // produces these strings.
            Check(Text("Str_Dock_Left") == "Sidebar on the left" && Text("Str_Dock_Top") == "Carousel at the top",
                "The dock options must name what they move.");
            evidence.Add("menus belong to where the click lands, with plain names: PASS");

            // Minimize means one line per collection: the previews collapse.
            navigationStrip.Compact = true;
            await Idle();
            var browser = (ListBox)Field(navigationStrip, "_browser")!;
            var choices = browser.Items.OfType<CollectionChoice>().ToArray();
            // choices.Length > 0 is needed because All over an empty list is true and would pass
            // with no collections at all.
            Check(
                choices.Length > 0 && choices.All(choice => choice.Style == "rows" && choice.Preview.Count == 0),
                "Minimize collections must show every collection as one line without photos.");
            navigationStrip.Compact = false;
            await Idle();
            Check(browser.Items.OfType<CollectionChoice>().All(choice => choice.Style != "rows"),
                "Turning Minimize off must bring the previews back.");
            evidence.Add("Minimize collections shows one line each and turns back: PASS");

            var stage = (FrameworkElement)editor.FindName("EditorStage")!;
            var editorMenu = stage.ContextMenu!;

            // Nothing open, nothing to show: the card must not open at all.
            var blankClick = new ContextMenuEventArgsProbe(stage);
            Check(blankClick.Cancelled, "With no picture open, the picture menu must not open as an empty card.");

            var picture = BitmapSourceOf(64, 48);
            // Adds a 64×48 capture and opens the library item with that id; Single throws if no
            // item or more than one item matches.
            var id = CaptureLibrary.AddNow(picture, DateTime.Now, "region",
                "Menu sample");
            App.Instance.OpenLibraryCapture(CaptureLibrary.Items(null)
                .Single(item => item.Id == id));
            await Idle();

            var opened = new ContextMenuEventArgsProbe(stage);
            Check(!opened.Cancelled, "With a picture open, the picture menu must open.");

            // A menu with nothing to offer stays closed; one with something
            // never shows its options greyed out.
            var greyed = Visible(editorMenu).Where(item => !item.IsEnabled)
                .Select(item => (string)item.Header).ToArray();
            Check(greyed.Length == 0,
                "The picture menu shows greyed-out items: " + string.Join(", ", greyed));
            // Unlike Visible, this keeps separators, since separator placement is checked next.
            var visibleRows = editorMenu.Items.OfType<FrameworkElement>()
                .Where(element => element.Visibility == Visibility.Visible).ToArray();
            evidence.Add("picture_menu=" + string.Join(" | ", visibleRows.Select(element =>
                element is MenuItem menuEntry ? menuEntry.Header?.ToString() : "---")));
            // Zip pairs each row with the one after it; rows [Copy, ---, ---, Save] yield the pair
            // (---, ---) and fail.
            Check(
                visibleRows.Length > 0
                && visibleRows[0] is not Separator
                && visibleRows[^1] is not Separator
                && !visibleRows.Zip(visibleRows.Skip(1)).Any(pair =>
                    pair.First is Separator && pair.Second is Separator),
                "Hidden items must not leave separators at the ends or side by side.");
            // The menu items are told apart by their Tag strings: "deletecapture" removes the
            // album capture, and "delete" acts on a selected mark.
            Check(
                visibleRows.OfType<MenuItem>().Any(item => Equals(item.Tag, "deletecapture")
                    && (string)item.Header == Text("Str_Lib_Delete")),
                "The picture menu must offer Delete for an album capture.");
            Check(
                !visibleRows.OfType<MenuItem>().Any(item => Equals(item.Tag, "delete")),
                "Delete the selected mark must be hidden with no mark selected.");
            evidence.Add("picture menu: Delete for the capture, nothing greyed, no stray separators, no empty card: PASS");

            // Every card must open against the pointer at any scale: its corner
            // or edge sits two device pixels away, the card having its own
            // margin around its background.
            var margin = new Thickness(22, 18, 22, 26);
            foreach (var scale in new[] { 1.0, 1.5 })
            {
                // Candidate 0 is below-right, 1 is above and 2 is to the left. At scale 1, laid[0]
                // must be (480, 584), because 480 + 22 = 502 = 500 + 2. laid[1].Y must be 224,
                // because 224 + 400 − 26 = 598. laid[2].X must be 220, because 220 + 300 − 22 =
                // 498. At 1.5 every margin, size and gap is scaled, so laid[0].X = 503 − 33 = 470.
                var pointer = new Vector(500, 600);
                var laid = PointerMenus.Candidates(pointer, new Size(300 * scale, 400 * scale),
                    margin, scale, scale);
                Check(Math.Abs(laid[0].X + margin.Left * scale - (pointer.X + 2 * scale)) < 0.01
                    && Math.Abs(laid[0].Y + margin.Top * scale - (pointer.Y + 2 * scale)) < 0.01,
                    "Below right, the card's corner must touch the pointer.");
                Check(Math.Abs(laid[1].Y + 400 * scale - margin.Bottom * scale - (pointer.Y - 2 * scale)) < 0.01,
                    "Above, the card's bottom must touch the pointer, not sit 30px over it.");
                Check(Math.Abs(laid[2].X + 300 * scale - margin.Right * scale - (pointer.X - 2 * scale)) < 0.01,
                    "To the left, the card's right edge must touch the pointer.");
            }
            evidence.Add("menu cards open against the pointer in every direction, at 100% and 150%: PASS");

            // A menu that aims at a control is placed at the pointer; a menu
            // with no target keeps its own placement.
            Check(!PointerMenus.Takes(new ContextMenu()),
                "A menu with no target, like the tray menu, must not be taken over.");
            Check(PointerMenus.Takes(new ContextMenu { PlacementTarget = library }),
                "A menu on an on-screen element must be placed at the pointer.");
            evidence.Add("the tray menu keeps its own placement at the pointer: PASS");

            // After the first open and close, the test sets MousePoint and the offsets −17 and −13
            // between opens. The second open must put Custom placement and zero offsets back.
            var reusable = new ContextMenu { PlacementTarget = library };
            reusable.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent, reusable));
            Check(reusable.Placement == PlacementMode.Custom,
                "A menu must be taken over on its first open.");
            reusable.RaiseEvent(new RoutedEventArgs(ContextMenu.ClosedEvent, reusable));
            reusable.Placement = PlacementMode.MousePoint;
            reusable.HorizontalOffset = -17;
            reusable.VerticalOffset = -13;
            reusable.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent, reusable));
            Check(reusable.Placement == PlacementMode.Custom
                && reusable.HorizontalOffset == 0 && reusable.VerticalOffset == 0,
                "A reused menu must be placed at the pointer on its second open too.");
            evidence.Add("a reused menu is placed at the pointer every time: PASS");

            // The tray menu opens from the pointer upward at any height: its
            // card's bottom-left corner, margin aside, sits next to the pointer.
            foreach (var height in new[] { 120.0, 400.0 })
            {
                // The card's bottom-left, margin aside, must sit 2 px right of and 2 px above the
                // pointer. For height 120 that gives X = 1502 − 22 = 1480 and Y = 1398 − 120 + 26
                // = 1304; for 400, Y = 1024.
                var laid = CloseToTray.Candidates(new Point(1500, 1400),
                    new Size(240, height), margin, scale: 1);
                var point = laid[0].Point;
                Check(Math.Abs(point.X + margin.Left - (1500 + 2)) < 0.01
                    && Math.Abs(point.Y + height - margin.Bottom - (1400 - 2)) < 0.01,
                    $"A {height}px tray menu must open with its card's bottom-left at the pointer.");
            }
            evidence.Add("tray menus open from the pointer upward at any height: PASS");

            // The capture bar is as high as the title bar, measured without its
            // margin.
            var bounds = new MonitorBounds(IntPtr.Zero,
                new Native.Win32.RECT { Left = 0, Top = 0, Right = 1920, Bottom = 1080 }, true);
            var box = new CaptureBar(new RegionSelector(
                new FrozenDesktop(bounds.Bounds, new byte[1920 * 1080 * 4], new[] { bounds },
                    Array.Empty<ZalvoDor.Capture.WindowBounds>()), windowOnly: false),
                bounds);
            var frame = (FrameworkElement)box.Content!;
            // The bar is never shown, so measure, arrange and layout are run by hand before its
            // size is read.
            frame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            frame.Arrange(new Rect(frame.DesiredSize));
            frame.UpdateLayout();
            // Falls back to 32 when the resource is missing or not a double.
            var titleBarHeight = editor.TryFindResource("TitleBarHeight") is double resourceHeight
                ? resourceHeight : 32;
            // Margins are subtracted, so a desired height of 52 with 10 above and 10 below counts
            // as 32.
            var visible = frame.DesiredSize.Height - frame.Margin.Top - frame.Margin.Bottom;
            // The bitmap includes the margins, so the saved PNG shows the whole frame together
            // with its surroundings.
            var rendered = new RenderTargetBitmap(
                (int)Math.Ceiling(frame.ActualWidth + frame.Margin.Left + frame.Margin.Right),
                (int)Math.Ceiling(frame.ActualHeight + frame.Margin.Top + frame.Margin.Bottom),
                96, 96, PixelFormats.Pbgra32);
            rendered.Render(frame);
            ImageOutput.SavePng(rendered, Path.Combine(folder, "capture-bar.png"));
            evidence.Add($"capture_bar_visible_height={visible:F0} title_bar={titleBarHeight:F0}");
            Check(Math.Abs(visible - titleBarHeight) <= 1, "The capture bar must be title-bar height.");
            box.Close();
            evidence.Add("capture bar is title-bar height: PASS");

            // Minimizing slides the sidebar closed, and restoring slides it back
            // to the width you had.
            var navDock = (DockHost)editor.FindName("NavigationDock")!;
            var navDockWidth = navDock.PaneWidth;
            navDock.Minimize();
            // Sampled 70 ms into the slide. A missing track gives −1, which fails the midway check
            // below.
            await Task.Delay(70);
            var paneTrack = (ColumnDefinition?)Field(navDock, "_paneTrack");
            var midSlide = paneTrack?.ActualWidth ?? -1;

            // About 470 ms in all, so the slide has finished before the end state is checked.
            await Task.Delay(400);
            await Idle();
            Check(midSlide > 1 && midSlide < navDockWidth - 1,
                $"Minimizing must slide the sidebar, not jump (midway {midSlide:F0} of {navDockWidth:F0}).");
            Check(navDock.IsMinimized, "The sidebar must end minimized after the slide.");

            navDock.Restore();
            await Task.Delay(500);
            await Idle();
            var paneTrackAfter = (ColumnDefinition?)Field(navDock, "_paneTrack");
            // The restored width is compared with the larger of MinPaneSize and the earlier width,
            // since the pane is expected back no narrower than its minimum.
            Check(!navDock.IsMinimized && paneTrackAfter is not null
                && Math.Abs(paneTrackAfter.ActualWidth - Math.Max(navDock.MinPaneSize, navDockWidth)) < 2,
                "Restoring must slide the sidebar back to its width.");
            evidence.Add($"sidebar slides closed and open (midway {midSlide:F0} of {navDockWidth:F0} px): PASS");

            // A click during the slide must win, and must never save the
            // half-closed width as the sidebar's when it closes the app.
            navDock.Minimize();
            await Task.Delay(50);
            navDock.Toggle();
            await Task.Delay(500);
            await Idle();
            var afterToggleSlide = (ColumnDefinition?)Field(navDock, "_paneTrack");
            Check(!navDock.IsMinimized && Math.Abs(navDock.PaneWidth - navDockWidth) < 1
                && afterToggleSlide is not null && Math.Abs(afterToggleSlide.ActualWidth - navDockWidth) < 2,
                $"A toggle during the minimize slide must bring the sidebar back at {navDockWidth:F0} px (width {navDock.PaneWidth:F0}).");

            // A second minimize 40 ms into the first must neither shrink the saved width nor leave
            // the sidebar open.
            navDock.Minimize();
            await Task.Delay(40);
            navDock.Minimize();
            await Task.Delay(500);
            await Idle();
            Check(navDock.IsMinimized && Math.Abs(navDock.PaneWidth - navDockWidth) < 1,
                $"Two quick minimizes must keep the width {navDockWidth:F0} (now {navDock.PaneWidth:F0}).");

            navDock.Restore();
            await Task.Delay(500);
            await Idle();
            var afterRestoreSlide = (ColumnDefinition?)Field(navDock, "_paneTrack");
            Check(afterRestoreSlide is not null && Math.Abs(afterRestoreSlide.ActualWidth - navDockWidth) < 2,
                "The sidebar must reopen at its own width.");
            evidence.Add("toggling during a slide reverses it and never shrinks the saved width: PASS");

            // The Print Screen switch belongs with the capture section in About.
            var printScreen = (CheckBox?)editor.FindName("PrintScreenKeyToggle");
            // The switch must exist and must not sit anywhere under the Capture settings overlay,
            // judged by the logical and visual parent chain.
            Check(printScreen is not null
                && !IsInside(printScreen, (FrameworkElement)editor.FindName("CaptureSettingsOverlay")!),
                "The Print Screen switch must be in About, not Capture settings.");
            evidence.Add("Print Screen switch is in About: PASS");

            // Closing the editor hides it; Open from the tray shows the same one.
            var slot = typeof(App).GetField("_editor", BindingFlags.Instance | BindingFlags.NonPublic)!;
            slot.SetValue(App.Instance, editor);
            var closed = false;
            // The flag turns true only if the window really closes, not when it is merely hidden.
            editor.Closed += (_, _) => closed = true;
            editor.Close();
            await Task.Delay(500);
            Check(!closed && !editor.IsVisible, "Closing to the tray must hide the window, not close it.");
            App.Instance.ShowEditor();
            await Idle();
            Check(!closed && editor.IsVisible && ReferenceEquals(App.Instance.EditorWindow, editor),
                "Open from the tray must show the same window again.");
            evidence.Add("closing to the tray hides the editor and Open shows the same window: PASS");

            // Opening it again while the hide fade is still running must win.
            editor.Close();
            await Task.Delay(40);
            App.Instance.ShowEditor();
            await Task.Delay(500);
            await Idle();
            Check(!closed && editor.IsVisible, "Opening the editor during its hide fade must keep it shown.");
            evidence.Add("reopening during the hide fade keeps the window shown: PASS");

            slot.SetValue(App.Instance, null);
            exit = 0;
        }
        catch (Exception ex)
        {
            // The exception text, including a failed check's message, goes into the report, and
            // exit stays 1.
            evidence.Add(ex.ToString());
        }
        finally
        {
            // Errors from closing are swallowed so the report is still written and the application
            // still shuts down.
            try { editor?.Close(); } catch { }
        }

        // The report is written whether the run passed or failed, then the exit code tells the two
        // apart.
        File.WriteAllLines(Path.Combine(folder, "context-menus-report.txt"), evidence);
        Application.Current.Shutdown(exit);
    }
}
