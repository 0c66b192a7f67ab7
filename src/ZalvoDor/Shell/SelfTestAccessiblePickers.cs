/*
 * Runs a headless accessibility self-test of the colour picker, the dialog close glyph and the
 * theme accent picker when the program is started with the matching two-argument command line,
 * then exits the app with a pass/fail code. TryRun recognises the arguments and starts RunAsync,
 * which applies a theme, opens test windows far off-screen and runs each check in turn. The checks
 * drive controls only through their UI Automation peers, found with Descendants and validated with
 * RequirePeer. The checks share global theme, accent, locale and saved-swatch state, so their
 * order matters. PNG screenshots and a text report are written to the given folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Controls;
using ZalvoDor.Services;
using System.Windows.Controls;

namespace ZalvoDor.Shell;

/// <summary>
/// Build-time UI Automation checks for DialogChrome's close glyph, the theme
/// accent picker and the colour picker's keyboard/accessibility state. Launch with
/// --selftest-accessible-pickers &lt;folder&gt;.</summary>
internal static class SelfTestAccessiblePickers
{
    public static bool TryRun(string[] args)
    {
        // Another self-test mode is tried first; if it takes the arguments, this one does nothing
        // and still reports them as handled.
        if (SelfTestFlyoutScroll.TryRun(args)) return true;
        if (args.Length != 2 || args[0] != "--selftest-accessible-pickers") return false;
        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        // Settings are pointed at a subfolder of the output folder before the kit starts.
        Settings.UseFolder(Path.Combine(folder, "settings"));
        App.InitializeKit();
        LocaleManager.Apply(Locale.EnUS);
        // Not awaited: TryRun returns true at once, and RunAsync's finally block ends the app once
        // the checks complete.
        _ = RunAsync(folder);
        return true;
    }

    static async Task RunAsync(string folder)
    {
        // Stays 1 unless every check below finishes without throwing, so any exception produces a
        // non-zero exit code.
        int code = 1;
        var report = new List<string>();
        try
        {
            // Only renders the picker in both themes to saved-colors-Black.png and
            // saved-colors-SE98.png; the swatch behaviour itself is verified afterwards.
            foreach (var theme in new[] { Theme.Black, Theme.SE98 })
            {
                ThemeManager.Apply(theme);
                ThemeManager.ApplyAccent(theme, Accent.Teal);
                var dialog = ShowColorPicker();
                await Task.Delay(250);
                Render((FrameworkElement)dialog.Content,
                    Path.Combine(folder, $"saved-colors-{theme}.png"));
                dialog.Close();
            }
            await CheckSavedColors();
            report.Add("Saved colors, Replace and Reset expose keyboard and " +
                "automation operations PASS");
            await CheckCloseGlyph();
            report.Add("Dialog Close responds to automation and honors the window " +
                "closing guard PASS");
            await CheckThemeAccents(folder);
            report.Add("All eight theme accents expose named keyboard " +
                "selection and selected state in Black and 98SE PASS");
            CheckColorFieldNames();
            report.Add("Red, Green, Blue and Hex color fields have distinct " +
                "names with value editing in every app language PASS");
            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        finally
        {
            // Snapshots the window list first, because closing a window removes it from
            // Application.Windows while it is being enumerated.
            foreach (Window window in Application.Current.Windows.Cast<Window>().ToArray()) window.Close();
            // Written on success and failure alike: the PASS lines reached so far, followed by the
            // exception text if a check threw.
            File.WriteAllLines(Path.Combine(folder, "accessible-pickers-report.txt"), report);
            App.Instance.Shutdown(code);
        }
    }

    /// <summary>Each field of the similarly-labelled hex/R/G/B row must carry
    /// its own accessible name read in the current app language rather than an
    /// English literal that speaks over it in any other one.</summary>
    static void CheckColorFieldNames()
    {
        try
        {
            foreach (Locale locale in Enum.GetValues<Locale>())
            {
                // Applied before the dialog is created so the field names come from this locale's
                // strings.
                LocaleManager.Apply(locale);
                var dialog = ShowColorPicker();
                dialog.UpdateLayout();
                // Descendants walks in visual order, so the boxes are expected to appear as Red,
                // Green, Blue, Hex.
                var fields = Descendants<TextBox>(dialog).ToArray();
                var names = fields.Select(b => UIElementAutomationPeer.CreatePeerForElement(b).GetName()).ToArray();
                string[] expected = new[] { "Str_Color_Red", "Str_Color_Green", "Str_Color_Blue", "Str_Color_Hex" }
                    .Select(LocaleManager.Loc).ToArray();
                // SequenceEqual also requires exactly four text boxes; the Distinct test fails if
                // two localised names coincide.
                if (!names.SequenceEqual(expected) || names.Distinct().Count() != 4 || names.Any(string.IsNullOrWhiteSpace))
                    throw new InvalidOperationException($"{locale}: color fields are named [{string.Join(", ", names)}].");
                if (UIElementAutomationPeer.CreatePeerForElement(fields[0]).GetPattern(PatternInterface.Value) is not IValueProvider value)
                    throw new InvalidOperationException("The Red field cannot be edited through automation.");
                // Only confirms a Value pattern can be set; the resulting colour is not checked.
                value.SetValue("200");
                dialog.Close();
            }
        }
        finally { LocaleManager.Apply(Locale.EnUS); }
    }

    static ColorPickerDialog ShowColorPicker()
    {
        // Opens off-screen and without activation so the test never takes focus; Cyan is the
        // starting colour that the replace step expects to store.
        var dialog = new ColorPickerDialog(null, Colors.Cyan) { Left = -20000, Top = -20000,
            ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual };
        dialog.Show();
        return dialog;
    }

    static async Task CheckSavedColors()
    {
        ThemeManager.Apply(Theme.Black);
        var dialog = ShowColorPicker();
        await Task.Delay(100);

        var replace = Descendants<FrameworkElement>(dialog)
            .Single(e => e.ToolTip?.ToString() == LocaleManager.Loc("Str_TT_ReplaceSwatch"));
        var replaceState = RequirePeer(replace, "Replace").GetPattern(PatternInterface.Toggle) as IToggleProvider
            ?? throw new InvalidOperationException("Replace does not expose its armed state as a toggle.");
        // Arms replacement through the toggle pattern; the 30 ms await yields to the dispatcher so
        // the state can update before it is read.
        replaceState.Toggle();
        await Task.Delay(30);
        if (replaceState.ToggleState != ToggleState.On)
            throw new InvalidOperationException("Replace did not enter replacement mode.");
        ISelectionItemProvider? firstSelect =
            RequirePeer(SavedSwatches(dialog).First(), "Saved color").GetPattern(PatternInterface.SelectionItem)
            as ISelectionItemProvider ?? throw new InvalidOperationException("Saved colors have no selection operation.");
        // With Replace armed, selecting the first swatch should overwrite it with the current
        // colour (Cyan) and disarm Replace.
        firstSelect.Select();
        await Task.Delay(30);
        if (ColorPickerDialog.UserSwatches()[0] != Colors.Cyan || replaceState.ToggleState != ToggleState.Off)
            throw new InvalidOperationException("Replacing a saved color through automation did not persist Cyan and exit replacement mode.");

        Color? observed = null;
        // Records the colour the dialog reports, to prove that selecting a swatch outside replace
        // mode applies that swatch's colour.
        dialog.ColorChanged += c => observed = c;
        var secondColor = SavedSwatches(dialog).Skip(1).First();
        ISelectionItemProvider secondSelect =
            (ISelectionItemProvider)RequirePeer(secondColor, "Saved color").GetPattern(PatternInterface.SelectionItem);
        secondSelect.Select();
        await Task.Delay(30);
        // The second default swatch must report 0xE8962C and also show as selected.
        if (observed != Color.FromRgb(0xE8, 0x96, 0x2C) || !secondSelect.IsSelected)
            throw new InvalidOperationException("Selecting the second saved color did not select Orange and expose its selected state.");

        var reset = Descendants<FrameworkElement>(dialog)
            .Single(e => e.ToolTip?.ToString() == LocaleManager.Loc("Str_TT_ResetSwatches"));
        var invoke = RequirePeer(reset, "Reset").GetPattern(PatternInterface.Invoke) as IInvokeProvider
            ?? throw new InvalidOperationException("Reset has no invoke operation.");
        invoke.Invoke();
        await Task.Delay(30);
        // After Reset, the first swatch must be back at its default, 0xDD504B, which also undoes
        // the Cyan written above.
        if (ColorPickerDialog.UserSwatches()[0] != Color.FromRgb(0xDD, 0x50, 0x4B))
            throw new InvalidOperationException("Reset did not restore the default saved colors.");
        dialog.Close();
    }

    /// <summary>
    /// Accepts either swatch tooltip, so the lookup does not depend on which of the two tooltips a
    /// swatch currently shows.
    /// </summary>
    static IEnumerable<FrameworkElement> SavedSwatches(DependencyObject root) => Descendants<FrameworkElement>(root)
        .Where(e => e.ToolTip?.ToString() is { } tip &&
            (tip == LocaleManager.Loc("Str_TT_SwatchUse") || tip == LocaleManager.Loc("Str_TT_SwatchReplace")));

    static async Task CheckCloseGlyph()
    {
        var window = new Window { Width = 320, Height = 100, Left = -20000, Top = -20000,
            ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual };
        bool closed = false, allowClose = true;
        window.Closed += (_, _) => closed = true;
        // The Closing handler cancels whenever allowClose is false, acting as the guard the glyph
        // must respect.
        window.Closing += (_, e) => e.Cancel = !allowClose;
        FrameworkElement close = DialogChrome.CloseGlyph(LocaleManager.Loc("Str_Sys_Close"), window.Close);
        window.Content = new Grid { Children = { close } };
        window.Show();
        IInvokeProvider invoke =
            RequirePeer(close, "Dialog Close").GetPattern(PatternInterface.Invoke) as IInvokeProvider
            ?? throw new InvalidOperationException("Dialog Close has no invoke operation.");
        // The guarded invoke comes first because a window cannot be reopened after a successful
        // close.
        allowClose = false;
        invoke.Invoke();
        await Task.Delay(30);
        if (closed) throw new InvalidOperationException("Dialog Close bypassed the window closing guard.");
        allowClose = true;
        invoke.Invoke();
        await Task.Delay(30);
        if (!closed) throw new InvalidOperationException("Dialog Close ignores automation invocation.");
    }

    static async Task CheckThemeAccents(string folder)
    {
        // Keeps only the first failure and still runs the other theme, so both screenshots are
        // attempted before the error is rethrown.
        Exception? failure = null;
        foreach (Theme theme in new[] { Theme.Black, Theme.SE98 })
        {
            ThemeManager.Apply(theme);
            ThemeManager.ApplyAccent(theme, Accent.Teal);
            var anchor = new Button { Content = "Theme" };
            var window = new Window { Width = 210, Height = 520, Left = -20000, Top = -20000,
                ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual,
                Content = anchor };
            window.Show();
            var menu = new ContextMenu
            {
                ItemContainerStyle = (Style)Application.Current.FindResource("PanelMenuItem"),
            };
            // The button is passed as both anchor arguments; Toggle fills the menu with the picker
            // panel.
            var picker = new ThemePicker(window, menu, anchor, anchor);
            try
            {
                picker.Toggle();
                menu.IsOpen = false;
                Grid panel = (Grid)menu.Items[0];
                // Clearing the menu detaches the panel so it can become the window's content,
                // since an element cannot have two parents.
                menu.Items.Clear();
                window.Content = panel;
                await Task.Delay(250);
                Render(panel, Path.Combine(folder, $"theme-accents-{theme}.png"));

                var options = Descendants<FrameworkElement>(panel)
                    .Where(e => e.Tag is Accent).ToArray();
                // Exactly eight elements tagged with an Accent value are required; options are
                // matched by Tag, not by name.
                if (options.Length != 8)
                    throw new InvalidOperationException("The theme picker must offer all eight accents.");
                foreach (FrameworkElement option in options)
                {
                    ISelectionItemProvider selection =
                        RequirePeer(option, $"{theme} accent {option.Tag}")
                        .GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider
                        ?? throw new InvalidOperationException("Theme accents have no selection operation.");
                    selection.Select();
                    // Waits 220 ms per accent before reading the palette and selection state back.
                    await Task.Delay(220);
                    if (ThemeManager.AccentChoiceFor(theme) != (Accent)option.Tag! || !selection.IsSelected)
                        throw new InvalidOperationException("Selecting the accent did not update the palette and selected state.");
                    // After each selection, exactly one of the eight options may report
                    // IsSelected.
                    if (options.Count(e => ((ISelectionItemProvider)RequirePeer(e, "Accent")
                        .GetPattern(PatternInterface.SelectionItem)).IsSelected) != 1)
                        throw new InvalidOperationException("Exactly one theme accent must be selected.");
                }
            }
            catch (Exception ex) { failure ??= ex; }
            finally
            {
                menu.IsOpen = false;
                window.Close();
            }
        }
        if (failure != null) throw failure;
    }

    static AutomationPeer RequirePeer(FrameworkElement element, string description)
    {
        // Any element that cannot be focused or reached with Tab fails here, so every automation
        // check also enforces keyboard access.
        if (element is not Control control || !element.Focusable || !control.IsTabStop)
            throw new InvalidOperationException($"{description} is not a keyboard-operable control.");
        AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(control);
        if (peer == null) throw new InvalidOperationException($"{description} has no automation peer.");
        // A blank name fails, as well as a missing peer.
        if (string.IsNullOrWhiteSpace(peer.GetName()))
            throw new InvalidOperationException($"{description} has no accessible name.");
        return peer;
    }

    static void Render(FrameworkElement root, string path)
    {
        // Forces layout so ActualWidth and ActualHeight are current; rounding them up keeps the
        // bitmap from clipping a partial pixel.
        root.UpdateLayout();
        var image = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth),
            (int)Math.Ceiling(root.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        image.Render(root);
        ImageOutput.SavePng(image, path);
    }

    static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first and lazy, yielding each parent before its children; First, Skip(1) and the
        // text-box order above rely on this.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed) yield return typed;
            foreach (T nested in Descendants<T>(child)) yield return nested;
        }
    }
}
