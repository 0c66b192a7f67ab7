/*
 * Runs UI Automation self-tests when the program is started with "--selftest-carousel-automation"
 * and a folder. First, collection header rows built by LibraryView, in both grid and timeline
 * form, must be named invokable buttons. Invoking one must open a context menu with at least three
 * items, and Invoke must be refused once the header is disabled or its window is closed.
 * Automation focus must visibly change the header's pixels. Then the CoverFlow peer must expose 80
 * named list items with one selection, bring an offscreen item forward when it is selected, raise
 * ItemActivated on Invoke, and keep its selection across a change of items. Results go to
 * carousel-automation-report.txt, and the exit code is 0 only on full success.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestCarouselAutomation
{
    internal static bool TryRun(string[] args)
    {
        if (args.Length != 2 || args[0] != "--selftest-carousel-automation") return false;
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        // Settings are redirected into the test folder, and the kit and en-US locale are set up
        // before any view is built, so the name checks below run against one fixed locale.
        Settings.UseFolder(Path.Combine(folder, "settings"));
        App.InitializeKit();
        LocaleManager.Apply(Locale.EnUS);
        var code = 1;
        var report = new List<string>();
        Window? window = null;
        try
        {
            var view = new LibraryView();
            // The same header checks run twice, first for the grid row and then for the timeline
            // row.
            foreach (var timeline in new[] { false, true })
            {
                var grouped = view.BuildRow(new LibraryRow
                {
                    Kind = LibraryRowKind.Header,
                    Title = "Tickets",
                    Detail = "3 captures",
                    IsCollection = true,
                    CollectionId = 7,
                    Timeline = timeline
                });
                // Only a timeline row that comes back as a Panel uses its last child as the
                // header; otherwise the returned element itself is checked.
                var header = grouped is System.Windows.Controls.Panel panel && timeline
                    ? panel.Children.OfType<FrameworkElement>().Last()
                    : grouped;
                window = new Window
                {
                    Content = grouped,
                    Width = 450,
                    Height = 120,
                    Left = -20000,
                    Top = -20000,
                    ShowActivated = false
                };
                // Gives the window the app's pane background, so the screenshots show the header
                // over the same colour it normally sits on.
                window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ContentPaneBrush");
                window.Show();
                var peer = UIElementAutomationPeer.CreatePeerForElement(header);
                var pattern = peer?.GetPattern(PatternInterface.Invoke);
                // Needs the Invoke pattern, the Button control type and a name containing the
                // title; if pattern is non-null, peer is non-null, which the ! relies on.
                if (pattern is not IInvokeProvider invoke
                    || peer!.GetAutomationControlType() != AutomationControlType.Button
                    || !peer.GetName().Contains("Tickets", StringComparison.Ordinal))
                    throw new InvalidOperationException("Collection header is not a named invokable control.");
                invoke.Invoke();
                await Task.Delay(100);
                if (header.ContextMenu?.IsOpen != true
                    || header.ContextMenu.Items.OfType<MenuItem>().Count() < 3)
                    throw new InvalidOperationException("Invoking the collection header did not open management actions.");
                header.ContextMenu.IsOpen = false;
                // A disabled header must throw ElementNotEnabledException; the throw inside the
                // try is not caught here and fails the test.
                header.IsEnabled = false;
                try
                {
                    invoke.Invoke();
                    throw new InvalidOperationException("Disabled header accepted Invoke.");
                }
                catch (ElementNotEnabledException) { }
                header.IsEnabled = true;
                // Making the header briefly unfocusable keeps it from taking focus when the window
                // is focused, so the first screenshot shows it without focus.
                header.Focusable = false;
                window.Activate();
                Keyboard.Focus(window);
                header.Focusable = true;
                var unfocused = Capture("header-unfocused-" + timeline, window, folder);
                peer.SetFocus();
                await Task.Delay(50);
                // Focus must be reported and the two screenshots must differ in at least one byte.
                if (!peer.HasKeyboardFocus()
                    || unfocused.SequenceEqual(Capture("header-focused-" + timeline, window, folder)))
                    throw new InvalidOperationException("Header automation focus has no visible indicator.");
                window.Close();
                // Once the window is closed, the header's peer must reject Invoke with
                // ElementNotAvailableException.
                try
                {
                    invoke.Invoke();
                    throw new InvalidOperationException("Detached header accepted Invoke.");
                }
                catch (ElementNotAvailableException) { }
                window = null;
            }
            report.Add("collection headers expose named buttons and invoke management actions in grid and timeline PASS");

            var items = Enumerable.Range(0, 80)
                .Select(i => new CaptureItem(i, DateTime.Today, 320, 200, "window", "Picture " + i))
                .ToArray();
            var flow = new CoverFlow { Describe = i => i.Window ?? "" };
            window = new Window
            {
                Content = flow,
                Width = 900,
                Height = 400,
                Left = -20000,
                Top = -20000,
                ShowActivated = false,
                WindowStyle = WindowStyle.None
            };
            window.Show();
            // Loops over a single carousel; the cast throws if the control does not implement
            // ICaptureCarousel.
            foreach (FrameworkElement carousel in new FrameworkElement[] { flow })
            {
                var controls = (ICaptureCarousel)carousel;
                CaptureItem? opened = null;
                if (carousel is CoverFlow cover)
                {
                    cover.Items = items;
                    // Records the item reported by activation, so the Invoke check can see which
                    // item opened.
                    cover.ItemActivated += item => opened = item;
                }
                await Task.Delay(100);
                var kind = carousel.GetType().Name;
                var peer = UIElementAutomationPeer.CreatePeerForElement(carousel);
                var children = peer.GetChildren() ?? [];
                // Each name must be unique, and item 5's must start with its title, then its
                // 1-based position over the count.
                if (children.Count != 80 || children.Select(c => c.GetName()).Distinct().Count() != 80
                    || !children[5].GetName().StartsWith("Picture 5, 6 / 80", StringComparison.Ordinal))
                    throw new InvalidOperationException(kind + ": captures are not exposed as 80 named items.");
                if (children.Any(c => c.GetAutomationControlType() != AutomationControlType.ListItem))
                    throw new InvalidOperationException(kind + ": items are not list items.");
                if (((ISelectionProvider)peer.GetPattern(PatternInterface.Selection)).GetSelection().Length != 1)
                    throw new InvalidOperationException(kind + ": no selected item is reported.");

                // Child 60 must first be reported offscreen, then selecting it through
                // SelectionItem must make it index 60, on screen and selected.
                var offscreen = children[60];
                if (!offscreen.IsOffscreen())
                    throw new InvalidOperationException(kind + ": an offscreen capture claims to be on screen.");
                ((ISelectionItemProvider)offscreen.GetPattern(PatternInterface.SelectionItem)).Select();
                if (controls.SelectedIndex != 60 || offscreen.IsOffscreen()
                    || !((ISelectionItemProvider)offscreen.GetPattern(PatternInterface.SelectionItem)).IsSelected)
                    throw new InvalidOperationException(kind + ": selecting an offscreen capture did not bring it to the front.");
                ((IInvokeProvider)children[10].GetPattern(PatternInterface.Invoke)).Invoke();
                if (opened?.Id != 10 || controls.SelectedIndex != 10)
                    throw new InvalidOperationException(kind + ": invoking a capture did not open it.");

                // Keeps the even ids in reverse order (78, 76, ..., 0), 40 items, so item 10 moves
                // to index (78 - 10) / 2 = 34, and the selection must follow it there.
                var changed = items.Where(i => i.Id % 2 == 0).Reverse().ToArray();
                flow.Items = changed;
                await Task.Delay(50);
                children = peer.GetChildren() ?? [];
                var selectedChild = children[controls.SelectedIndex];
                if (children.Count != 40 || !selectedChild.GetName().StartsWith("Picture 10,", StringComparison.Ordinal))
                    throw new InvalidOperationException(kind + ": the item list or selection did not follow the collection change.");
                report.Add(kind + ": 80 named items, selection, offscreen select, invoke and collection change PASS");
            }
            code = 0;
        }
        catch (Exception exception)
        {
            report.Add(exception.ToString());
        }
        finally
        {
            window?.Close();
            File.WriteAllLines(Path.Combine(folder, "carousel-automation-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }

    /// <summary>
    /// Renders the window at its size rounded up, saves it as name.png in the folder and returns
    /// the raw Pbgra32 bytes, four per pixel with no row padding, so two captures can be compared
    /// byte by byte.
    /// </summary>
    private static byte[] Capture(string name, Window window, string folder)
    {
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth),
            (int)Math.Ceiling(window.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(file);
        return pixels;
    }
}
