/*
 * Runs an end-to-end check of the QR features through the real main window when the app is started
 * with the self-test flag, keeping all state in a new scratch folder. TryRun spots the flag and
 * starts RunAsync without awaiting it. RunAsync builds an off-screen MainWindow and checks the
 * rail toggle, capture menu, editor badges, themed result cards, Copy/Open rules for sample
 * payloads, the unchanged export, the album QR mark and the OCR link card, saving a PNG snapshot
 * at most steps. It writes PASS or FAIL to qr-ui-report.txt, and its finally block shuts the
 * application down with exit code 0 on success or 1 otherwise. The Buttons, Descendants and
 * TextBlocks helpers walk the visual tree so the checks can find controls inside the cards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell
{
    /// <summary>
    /// Drives the real window, menu, library and editor to prove that QR features are wired
    /// together without uploads. It never sends keys or clicks outside its own test surface.
    /// </summary>
    internal static class SelfTestQrUi
    {
        /// <summary>
        /// Returns false for any other argument list so the caller goes on with normal startup; on
        /// a match the test is started fire-and-forget and true tells the caller the flag was
        /// taken. RunAsync catches its own exceptions and ends the app itself.
        /// </summary>
        internal static bool TryRun(string[] args)
        {
            // The flag must be the first argument and must match exactly, so "--SELFTEST-QR-UI" is
            // not recognised.
            if (args.Length == 0 || args[0] != "--selftest-qr-ui") return false;
            _ = RunAsync(args);
            return true;
        }

        private static async Task RunAsync(string[] args)
        {
            // Stays 1 unless the last step of the try block is reached, so any thrown check yields
            // exit code 1.
            var code = 1;
            // Stays null until the scratch folder exists, so a failure before that point writes no
            // report and shows only as exit code 1.
            string? report = null;
            MainWindow? window = null;
            try
            {
                if (args.Length != 3) throw new ArgumentException("Use --selftest-qr-ui <new-scratch-folder> <fixture.png>.");
                var folder = Path.GetFullPath(args[1]);
                // Refusing an existing folder keeps settings, library entries or snapshots from an
                // earlier run out of this one.
                if (Directory.Exists(folder)) throw new InvalidOperationException("Use a new QR UI test folder.");
                Directory.CreateDirectory(folder);
                report = Path.Combine(folder, "qr-ui-report.txt");
                // Settings and the library are pointed into the scratch folder before the kit,
                // locale and window are set up.
                Settings.UseFolder(Path.Combine(folder, "settings"));
                Settings.Set("LibraryView", "grid");
                CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
                CaptureLibrary.BackgroundWork = false;
                App.InitializeKit();
                LocaleManager.Apply(Locale.EnUS);
                // This first document has ReadQr unset; the forced-decode check below replaces it
                // with one that sets it.
                App.Instance.SetDocument(new EditorDocument(QrImages.Load(File.ReadAllBytes(args[2]))));
                // Placed far off-screen and not activated so the test window takes no focus;
                // Manual startup location makes WPF use the given Left and Top.
                window = new MainWindow
                {
                    ShowActivated = false,
                    Left = -20000,
                    Top = -20000,
                    Width = 980,
                    Height = 700,
                    WindowStartupLocation = WindowStartupLocation.Manual
                };
                var button = window.FindName("QrReadingButton") as Button
                    ?? throw new InvalidOperationException("The QR rail toggle is missing.");
                // Both the library flag and the button's Tag must say off before anything is
                // clicked.
                if (CaptureLibrary.QrReadingEnabled || Equals(button.Tag, "on"))
                    throw new InvalidOperationException("The QR rail toggle must start off.");
                // Compares against en-US text, which holds only because the en-US locale was
                // applied above.
                if (button.Content?.ToString() != "\uED14" || button.ToolTip?.ToString() != "QR code reading")
                    throw new InvalidOperationException("The QR rail glyph or tooltip is wrong.");
                var context = (ContextMenu)window.FindName("CaptureMenu");
                if (!context.Items.OfType<MenuItem>().Any(item => item.Header?.ToString() == "Read QR code"))
                    throw new InvalidOperationException("The capture menu is missing Read QR code.");
                // The menu is never opened, so its template is applied by hand to get a visual
                // root that can be laid out and rendered; opacity and margin are forced so the
                // snapshot shows the menu fully opaque and without offset.
                context.ApplyTemplate();
                var menuRoot = (FrameworkElement)VisualTreeHelper.GetChild(context, 0);
                menuRoot.Opacity = 1;
                menuRoot.Margin = new Thickness(0);
                // Width is capped at 400 and height is unbounded, then the root is arranged at its
                // desired size so ActualWidth and ActualHeight are set for the bitmap.
                menuRoot.Measure(new Size(400, double.PositiveInfinity));
                menuRoot.Arrange(new Rect(menuRoot.DesiredSize));
                menuRoot.UpdateLayout();
                // Sizes are rounded up to whole pixels; at 96 DPI one device-independent unit is
                // one pixel.
                var menuImage = new RenderTargetBitmap((int)Math.Ceiling(menuRoot.ActualWidth),
                    (int)Math.Ceiling(menuRoot.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                menuImage.Render(menuRoot);
                ImageOutput.SavePng(menuImage, Path.Combine(folder, "qr-capture-menu.png"));

                // The window is shown only after the pre-show checks, with a short delay to let it
                // load.
                window.Show();
                await Task.Delay(200);

                // Forced decode with background reading off must still expose Read QR code on
                // the canvas. This is the behaviour that matters when the user deliberately
                // chooses the action from the context menu.
                App.Instance.SetDocument(new EditorDocument(QrImages.Load(File.ReadAllBytes(args[2])))
                {
                    ReadQr = true
                });
                var forcedEditor = (EditorCanvas)window.FindName("Editor");
                // Polls every 20 ms for up to 5 seconds for a badge whose tooltip is the fixture's
                // decoded URL; a timeout falls through to the check below, which then fails.
                var forcedDeadline = DateTime.UtcNow.AddSeconds(5);
                while (!forcedEditor.Children.OfType<Button>().Any(b => b.ToolTip?.ToString() == "https://qr-fixture.example/qr")
                    && DateTime.UtcNow < forcedDeadline)
                    await Task.Delay(20);
                // Also requires that forcing one decode did not switch on the global reading flag.
                if (!forcedEditor.Children.OfType<Button>().Any(b => b.ToolTip?.ToString() == "https://qr-fixture.example/qr")
                    || CaptureLibrary.QrReadingEnabled)
                    throw new InvalidOperationException("Read QR code must work while background reading stays off.");

                // The rail's bit is the one the toolbar command and the editor both read.
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // RaiseEvent with ClickEvent runs the button's Click handlers, so the toggle logic
                // is exercised as a user click would.
                if (!CaptureLibrary.QrReadingEnabled || !Equals(button.Tag, "on"))
                    throw new InvalidOperationException("The rail toggle did not turn reading on.");
                var editor = (EditorCanvas)window.FindName("Editor");
                var deadline = DateTime.UtcNow.AddSeconds(5);
                // Waits for any badge by its automation id prefix, then requires the specific
                // fixture URL among them.
                while (!editor.Children.OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b).StartsWith("QrBadge-"))
                    && DateTime.UtcNow < deadline) await Task.Delay(20);
                if (!editor.Children.OfType<Button>().Any(b => b.ToolTip?.ToString() == "https://qr-fixture.example/qr"))
                    throw new InvalidOperationException("The editor did not mark the decoded QR code.");
                foreach (var theme in new[] { Theme.Black, Theme.Light, Theme.SE98 })
                {
                    ThemeManager.Apply(theme);
                    // Light gets the purple accent and the other themes teal; the delay lets theme
                    // resources apply before layout and capture.
                    ThemeManager.ApplyAccent(theme, theme == Theme.Light ? Accent.Purple : Accent.Teal);
                    await Task.Delay(150);
                    window.UpdateLayout();
                    var root = (FrameworkElement)window.Content!;
                    var image = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth),
                        (int)Math.Ceiling(root.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    image.Render(root);
                    ImageOutput.SavePng(image, Path.Combine(folder, "qr-" + theme + ".png"));

                    // A click — not a direct call — must open the themed card.
                    editor.Children.OfType<Button>().Single(
                        b => b.ToolTip?.ToString() == "https://qr-fixture.example/qr")
                        .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    // The badge lookup above uses Single, so a missing or duplicated badge for the
                    // URL also fails the run; the card is then found by name.
                    var card = window.FindName("QrResultCard") as FrameworkElement
                        ?? throw new InvalidOperationException("Clicking the QR badge did not create a result card.");
                    // The card is measured at 420 wide and arranged by hand so its size and visual
                    // children are ready for the searches and the snapshot.
                    card.Measure(new Size(420, double.PositiveInfinity));
                    card.Arrange(new Rect(card.DesiredSize));
                    card.UpdateLayout();
                    if (!Buttons(card).Any(b => AutomationProperties.GetAutomationId(b) == "QrCopy")
                        || !Buttons(card).Any(b => AutomationProperties.GetAutomationId(b) == "QrOpen"))
                        throw new InvalidOperationException("An allowed web result needs Copy and Open.");
                    if (!TextBlocks(card).Any(t => t.Text == "No issues found")
                        || !TextBlocks(card).Any(t => t.Text == "Local checks only. The destination was not visited."))
                        throw new InvalidOperationException("A web result must state its local scanner result and limits.");
                    // The 12-pixel shift plus 24 extra pixels of bitmap leaves a 12-pixel margin
                    // on every side; the transform is reset afterwards so later layout is
                    // unaffected.
                    card.RenderTransform = new TranslateTransform(12, 12);
                    var capture = new RenderTargetBitmap((int)Math.Ceiling(card.ActualWidth) + 24,
                        (int)Math.Ceiling(card.ActualHeight) + 24, 96, 96, PixelFormats.Pbgra32);
                    capture.Render(card);
                    card.RenderTransform = Transform.Identity;
                    ImageOutput.SavePng(capture, Path.Combine(folder, "qr-card-" + theme + ".png"));
                }

                // Render the same card for every allow, warn and block outcome. The block
                // case has no Open affordance but still refuses the payload with an explanation.
                var actual = QrImages.Read(App.Instance.Document.Image).Single();
                ThemeManager.Apply(Theme.Black);
                ThemeManager.ApplyAccent(Theme.Black, Accent.Teal);
                await Task.Delay(100);
                var payloads = new[] { "javascript:alert(1)", "A note to copy",
                    "http://example.com/path", "WIFI:S:Shop;P:p@ss\\;word;;" };
                for (var i = 0; i < payloads.Length; i++)
                {
                    // Replaces the badges with one carrying the payload, whose tooltip is the
                    // payload text, as the Single lookup needs.
                    editor.SetQrCodes(new[] { actual with { Text = payloads[i] } });
                    editor.Children.OfType<Button>().Single(b => b.ToolTip?.ToString() == payloads[i])
                        .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    var card = (FrameworkElement)window.FindName("QrResultCard");
                    card.Measure(new Size(420, double.PositiveInfinity));
                    card.Arrange(new Rect(card.DesiredSize));
                    card.UpdateLayout();
                    var opens = Buttons(card).Any(b => AutomationProperties.GetAutomationId(b) == "QrOpen");
                    if (opens != payloads[i].StartsWith("http://", StringComparison.Ordinal))
                        throw new InvalidOperationException("The card offered Open for a display-only or blocked payload.");
                    if (!Buttons(card).Any(b => AutomationProperties.GetAutomationId(b) == "QrCopy"))
                        throw new InvalidOperationException("Every payload must offer Copy.");
                    if (payloads[i].StartsWith("WIFI:", StringComparison.Ordinal) && !Buttons(card).Any(
                        b => AutomationProperties.GetAutomationId(b) == "QrCopyPassword"))
                        throw new InvalidOperationException("A Wi-Fi payload must offer Copy password.");
                    // The expected warning comes from the locale table, so rewording the string
                    // does not break the check.
                    if (payloads[i].StartsWith("http://", StringComparison.Ordinal) && !TextBlocks(card).Any(
                        t => t.Text == LocaleManager.Loc("Str_QrWarn_PlainHttp")))
                        throw new InvalidOperationException("The warning card did not explain the HTTP risk.");
                    // Picks the snapshot name by prefix: "javascript:alert(1)" becomes
                    // qr-card-blocked.png, and "A note to copy" matches none so it becomes
                    // qr-card-text.png.
                    var name = payloads[i].StartsWith("WIFI:", StringComparison.Ordinal) ? "wifi"
                        : payloads[i].StartsWith("http://", StringComparison.Ordinal) ? "warning"
                        : payloads[i].StartsWith("javascript:", StringComparison.Ordinal) ? "blocked" : "text";
                    var image = new RenderTargetBitmap((int)Math.Ceiling(card.ActualWidth),
                        (int)Math.Ceiling(card.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    image.Render(card);
                    ImageOutput.SavePng(image, Path.Combine(folder, "qr-card-" + name + ".png"));
                }

                // Render the local scanner's own result for one sample per kind through the
                // same card path and enforce its rule: Open appears exactly when the risk is
                // not block.
                foreach (var sample in new[]
                {
                    ("https://example.com/go?url=https%3A%2F%2Fother.example%2Flogin",
                        "EmbeddedDestination", true),
                    ("https://example.com/invoice.exe.jpg", "DisguisedDownload", true),
                    ("https://example.com/%E2%80%AEgnp.exe", "HiddenCharacters", false)
                })
                {
                    // Each sample holds a URL, the suffix of its warning string key and whether
                    // Open is allowed.
                    editor.SetQrCodes(new[] { actual with { Text = sample.Item1 } });
                    editor.Children.OfType<Button>().Single(b => b.ToolTip?.ToString() == sample.Item1)
                        .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    var card = (FrameworkElement)window.FindName("QrResultCard");
                    card.Measure(new Size(420, double.PositiveInfinity));
                    card.Arrange(new Rect(card.DesiredSize));
                    card.UpdateLayout();
                    var opens = Buttons(card).Any(b => AutomationProperties.GetAutomationId(b) == "QrOpen");
                    // For HiddenCharacters, for example, the flag is false, so the card must offer
                    // no Open, show "Opening blocked" and show the localized
                    // Str_QrWarn_HiddenCharacters text.
                    if (opens != sample.Item3
                        || !TextBlocks(card).Any(t => t.Text == LocaleManager.Loc("Str_QrWarn_" + sample.Item2))
                        || !TextBlocks(card).Any(t => t.Text == (sample.Item3 ? "Review before opening" : "Opening blocked")))
                        throw new InvalidOperationException("The local scanner card did not explain or enforce " + sample.Item2 + ".");
                    var image = new RenderTargetBitmap((int)Math.Ceiling(card.ActualWidth),
                        (int)Math.Ceiling(card.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    image.Render(card);
                    ImageOutput.SavePng(image, Path.Combine(folder, "scanner-" + sample.Item2 + ".png"));
                }

                // The real decoded code is restored so the export check runs with the fixture's
                // own outline on the canvas.
                editor.SetQrCodes(new[] { actual });
                // Both images are converted to Bgra32 so the comparison is byte-for-byte; a
                // 200-pixel-wide image gives a stride of 800 bytes.
                var cleanBefore = new FormatConvertedBitmap(App.Instance.Document.Image,
                    PixelFormats.Bgra32, null, 0);
                var exported = new FormatConvertedBitmap(App.Instance.Document.Render(),
                    PixelFormats.Bgra32, null, 0);
                var stride = cleanBefore.PixelWidth * 4;
                var expected = new byte[stride * cleanBefore.PixelHeight];
                var actualPixels = new byte[expected.Length];
                cleanBefore.CopyPixels(expected, stride, 0);
                exported.CopyPixels(actualPixels, stride, 0);
                // Any differing byte means the render included something beyond the source image,
                // such as the outlines.
                if (!expected.AsSpan().SequenceEqual(actualPixels))
                    throw new InvalidOperationException("QR outlines were burned into the exported image.");

                // Switching reading back off must clear the rail toggle.
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // A second click must clear both the flag and the Tag.
                if (CaptureLibrary.QrReadingEnabled || Equals(button.Tag, "on"))
                    throw new InvalidOperationException("The rail toggle did not turn reading off.");

                if (!CaptureLibrary.OpenAuto())
                    throw new InvalidOperationException("The preview album did not open.");
                // Adds the current image as a library entry and attaches the decoded code to it,
                // so the album card has a QR result to mark.
                var id = CaptureLibrary.AddNow(App.Instance.Document.Image, DateTime.Now, "qr", "QR fixture", "qr-check");
                CaptureLibrary.StoreQr(id, new[] { actual });
                var footer = (StackPanel)window.FindName("FooterLibraryViews");
                // The grid view button is found by its localized automation name and clicked,
                // which needs exactly one match.
                footer.Children.OfType<RadioButton>().Single(b =>
                    AutomationProperties.GetName(b) == LocaleManager.Loc("Str_Lib_ViewGrid"))
                    .RaiseEvent(new RoutedEventArgs(RadioButton.ClickEvent));
                // Two rounds of delay and layout give the library time to build and lay out the
                // album cards before the mark is searched.
                await Task.Delay(350);
                window.UpdateLayout();
                await Task.Delay(350);
                window.UpdateLayout();
                if (!Descendants((FrameworkElement)window.Content!).Any(
                    e => AutomationProperties.GetAutomationId(e) == "QrAlbumMark"))
                    throw new InvalidOperationException("The album card did not show its QR mark.");
                var album = (FrameworkElement)window.Content!;
                var albumImage = new RenderTargetBitmap((int)Math.Ceiling(album.ActualWidth),
                    (int)Math.Ceiling(album.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                albumImage.Render(album);
                ImageOutput.SavePng(albumImage, Path.Combine(folder, "qr-album.png"));
                // Attaches OCR text holding a short link to the same entry; the first item of the
                // links menu is clicked to open the result card.
                CaptureLibrary.StoreOcr(id, "See http://bit.ly/code.");
                var library = (LibraryView)window.FindName("Library");
                var ocrMenu = library.BuildOcrLinksMenu(id, library) ?? throw new InvalidOperationException("OCR links menu is missing.");
                ((MenuItem)ocrMenu.Items[0]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                var ocrCard = (FrameworkElement)window.FindName("QrResultCard");
                ocrCard.Measure(new Size(420, double.PositiveInfinity));
                ocrCard.Arrange(new Rect(ocrCard.DesiredSize));
                ocrCard.UpdateLayout();
                // The shortener warning must appear while Open is still offered.
                if (!TextBlocks(ocrCard).Any(t => t.Text == LocaleManager.Loc("Str_QrWarn_Shortener"))
                    || !Buttons(ocrCard).Any(b => AutomationProperties.GetAutomationId(b) == "QrOpen"))
                    throw new InvalidOperationException("OCR links did not use the checked result card.");
                var ocrImage = new RenderTargetBitmap((int)Math.Ceiling(ocrCard.ActualWidth),
                    (int)Math.Ceiling(ocrCard.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                ocrImage.Render(ocrCard);
                ImageOutput.SavePng(ocrImage, Path.Combine(folder, "ocr-link-card.png"));
                // Reached only after every check above has passed.
                File.WriteAllText(report, "PASS: QR rail, outlines, unchanged export, themed result cards, Copy/Open rules, HTTP warning, Wi-Fi Copy password and album mark.");
                code = 0;
            }
            catch (Exception ex)
            {
                // Only the exception message is recorded.
                if (report != null) File.WriteAllText(report, "FAIL: " + ex.Message);
            }
            finally
            {
                // Runs on both pass and fail: reading is turned off, the library and window are
                // closed, and the app exits with the code.
                CaptureLibrary.QrReadingEnabled = false;
                CaptureLibrary.Close();
                window?.Close();
                Application.Current.Shutdown(code);
            }
        }

        /// <summary>
        /// Depth-first pre-order walk of the visual tree that yields every Button at any depth,
        /// including ones nested in other buttons; it is lazy, so each Any call walks the tree
        /// again, and elements without a template or layout contribute no children.
        /// </summary>
        private static IEnumerable<Button> Buttons(DependencyObject element)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is Button b) yield return b;
                foreach (var button in Buttons(child)) yield return button;
            }
        }

        /// <summary>
        /// Same walk, yielding every FrameworkElement, so any element with an automation id can be
        /// found.
        /// </summary>
        private static IEnumerable<FrameworkElement> Descendants(DependencyObject element)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is FrameworkElement item) yield return item;
                foreach (var descendant in Descendants(child)) yield return descendant;
            }
        }

        /// <summary>
        /// Same walk, yielding every TextBlock, which lets cards be checked by their exact visible
        /// strings.
        /// </summary>
        private static IEnumerable<TextBlock> TextBlocks(DependencyObject element)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is TextBlock text) yield return text;
                foreach (var nested in TextBlocks(child)) yield return nested;
            }
        }
    }
}
