using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Drives the capture bar's own "READ TEXT IN PICTURE" path, not the word
/// search: a typed search reads pixels too, so a test built on it would pass
/// with the recognizer unplugged. Asks for the language installed here, so the
/// check needs no particular Windows and says "skipped" where there is none.
/// </summary>
internal static class SelfTestTextRecognition
{
    internal static bool TryRun(string[] args)
    {
        // Anything but exactly the flag plus one folder path leaves startup to go on as normal.
        if (args.Length != 2 || args[0] != "--selftest-text-recognition") return false;

        // Not awaited: TryRun returns at the first await, and the run ends itself by shutting the
        // application down with its exit code.
        RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    /// <summary>Two lines of plain type, large and dark on white, the kind a
    /// document or a chat bubble carries; crisp, so the check exercises the
    /// recognizer rather than the quality of its own test picture.</summary>
    private static BitmapSource TextPicture()
    {
        var visual = new DrawingVisual();
        using (var d = visual.RenderOpen())
        {
            d.DrawRectangle(Brushes.White, null, new Rect(0, 0, 900, 260));
            var face = new Typeface("Segoe UI");
            d.DrawText(new(
                    "INVOICE 4417", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, 56,
                    Brushes.Black, 1.0
                ),
                new(40, 30));
            d.DrawText(new(
                    "PAYMENT OVERDUE", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, 56,
                    Brushes.Black, 1.0
                ),
                new(40, 150));
        }

        var bitmap = new RenderTargetBitmap(900, 260, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static async Task RunAsync(string folder)
    {
        // Starts as failure, so any exception or unexpected exit reports 1; only the two passing
        // paths set 0.
        var code = 1;
        var report = new System.Collections.Generic.List<string>();
        MainWindow? window = null;
        try
        {
            // A fresh folder keeps settings and a library from an earlier run out of this one.
            if (Directory.Exists(folder))
                throw new InvalidOperationException("Use a new text-recognition test folder.");
            Directory.CreateDirectory(folder);

            Settings.UseFolder(Path.Combine(folder, "settings"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            CaptureLibrary.BackgroundWork = false;
            App.InitializeKit();
            LocaleManager.Apply(Locale.EnUS);
            if (!CaptureLibrary.OpenAuto())
                throw new InvalidOperationException("The scratch library did not open.");

            App.Instance.SetDocument(new(TextPicture(), null, null));
            window = new();
            window.ShowActivated = false;
            // Far off screen and not activated, so the window neither covers the desktop nor takes
            // focus while it runs.
            window.Left = -20000;
            window.Top = -20000;
            window.Width = 1100;
            window.Height = 760;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Show();
            await Task.Delay(300);

            // No language installed: the words must say so rather than go silent.
            if (TextRecognition.CreateRecognizer() == null)
            {
                await window.ReadPictureTextAsync();
                if (window.TestTextStatus != LocaleManager.Loc("Str_Ocr_Unavailable"))
                    throw new InvalidOperationException(
                        "No recognition language, but no explanation was shown.");
                report.Add("no recognition language installed: explained PASS " +
                           "(recognition itself SKIPPED on this machine)");
                code = 0;
                // Returning inside try still runs finally, so the report is written and the exit
                // code 0 reaches Shutdown.
                return;
            }
            report.Add("languages: " + string.Join(", ",
                TextRecognition.Languages.Select(l => l.Item1)));

            // The whole picture, through the capture bar itself.
            await window.ReadPictureTextAsync();
            var whole = window.TestRecognizedText;
            report.Add("whole picture: " + whole.Replace("\n", " | "));
            // Only the first and last lines are checked, so extra lines read between them do not
            // fail the test.
            var wholeLines = whole.Split('\n');
            if (wholeLines.Length < 2 ||
                !wholeLines[0].Contains("4417") ||
                !wholeLines[^1].Contains("OVERDUE", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The picture's two lines were not read as two lines.");

            // A region of it: the second line only, so nothing of the first.
            await window.ReadPictureTextAsync(new Int32Rect(0, 130, 900, 130));
            var regional = window.TestRecognizedText;
            report.Add("region: " + regional);
            if (!regional.Contains("OVERDUE", StringComparison.OrdinalIgnoreCase) ||
                regional.Contains("4417"))
                throw new InvalidOperationException("Reading a region read text outside it.");

            report.Add("reads lines and a region locally PASS");
            code = 0;
        }
        catch (Exception ex)
        {
            report.Add(ex.ToString());
        }
        finally
        {
            // Written before shutdown on every path, so a failure leaves its exception text in the
            // report.
            File.WriteAllLines(
                Path.Combine(folder, "text-recognition-report.txt"),
                report);
            window?.Close();
            CaptureLibrary.Close();
            App.Instance.Shutdown(code);
        }
    }
}
