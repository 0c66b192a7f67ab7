/*
 * Runs an end-to-end QR and OCR-link check when the process starts with the self-test switch, then
 * shuts the application down with exit code 0 on success or 1 on any failure. It points settings
 * and the album at a new scratch folder, which can first be seeded with the library and key files
 * copied from an existing folder. It then drives CaptureLibrary through adding captures, storing
 * QR and OCR results, searching, background scanning, closing and reopening. Any failed
 * expectation throws, and the catch writes its message to a report file in the scratch folder. The
 * steps depend on order, since background reading is switched on only after the off-state checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalvoDor.Services;
using EvriFen.Qr;

namespace ZalvoDor.Shell;

/// <summary>Command-line self-test of QR results and OCR links in an isolated encrypted album.</summary>
internal static class SelfTestQr
{
    /// <summary>
    /// Returns false when the first argument is not the switch, so normal startup continues;
    /// otherwise returns true after requesting shutdown.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length == 0 || args[0] != "--selftest-qr") return false;
        // Stays 1 unless every check passes, so any thrown exception yields a failing exit code.
        int code = 1;
        // Stays null until the scratch folder exists, so argument errors produce no report file.
        string? report = null;
        try
        {
            if (args.Length is < 3 or > 4)
                throw new ArgumentException(
                    "Use --selftest-qr <new-scratch-folder> <fixture.png> [old-library-folder].");
            string folder = Path.GetFullPath(args[1]);
            // Requiring a folder that does not yet exist keeps the test from writing into existing
            // data.
            if (Directory.Exists(folder))
                throw new InvalidOperationException("The QR self-test needs a new folder.");
            Directory.CreateDirectory(folder);
            report = Path.Combine(folder, "qr-report.txt");
            if (args.Length == 4)
            {
                var library = Path.Combine(folder, "library");
                Directory.CreateDirectory(library);
                // Copying both files lets the test run against an existing album's key material;
                // File.Copy throws if either file is absent from the given folder.
                foreach (var name in new[] { "Library.kshot", "Library.key" })
                    File.Copy(Path.Combine(args[3], name), Path.Combine(library, name));
            }
            Settings.UseFolder(Path.Combine(folder, "settings"));
            CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
            // Background work is off so the first checks see only the effects of direct calls.
            CaptureLibrary.BackgroundWork = false;
            if (CaptureLibrary.QrReadingEnabled) throw new InvalidOperationException("QR reading must start off.");
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("The isolated album did not open.");
            var image = QrImages.Load(File.ReadAllBytes(args[2]));
            // The "qr" capture mode is expected to decode and save one result by itself while the
            // global reading flag stays off.
            long id = CaptureLibrary.AddNow(image, DateTime.Now, "qr", "Synthetic QR fixture", "qr-check");
            if (CaptureLibrary.QrCodes(id).Count != 1 || CaptureLibrary.QrReadingEnabled)
                throw new InvalidOperationException(
                    "Read QR capture mode must save results while background reading stays off.");
            var results = QrImages.Read(image);
            if (results.Count != 1) throw new InvalidOperationException("The independent fixture was not decoded.");
            CaptureLibrary.StoreQr(id, results);
            if (CaptureLibrary.QrCodes(id).Single().Text != "https://zalvodor.example/qr")
                throw new InvalidOperationException("The decoded payload was not stored.");
            if (!CaptureLibrary.Items("zalvodor").Any(item => item.Id == id))
                throw new InvalidOperationException("The decoded payload was not indexed for search.");
            if (!CaptureLibrary.Items(null).Single(item => item.Id == id).HasQr)
                throw new InvalidOperationException("The album did not identify a capture with QR results.");
            long empty = CaptureLibrary.AddNow(image, DateTime.Now, "region", "No results", "qr-check");
            // An empty result list must still leave HasQr false.
            CaptureLibrary.StoreQr(empty, []);
            if (CaptureLibrary.Items(null).Single(item => item.Id == empty).HasQr)
                throw new InvalidOperationException("The album marked an empty QR result as a code.");
            CaptureLibrary.StoreOcr(empty, "See http://bit.ly/code. Or https://example.com/path.");
            // Expects both web links in the order they appear in the text, joined with a bar.
            if (string.Join('|', CaptureLibrary.OcrLinks(empty)) != "http://bit.ly/code|https://example.com/path")
                throw new InvalidOperationException("Web links in OCR text were not available from the encrypted album.");
            if (!CaptureLibrary.Items("example.com").Any(item => item.Id == empty))
                throw new InvalidOperationException("OCR links were not searchable.");
            long backlog = CaptureLibrary.AddNow(image, DateTime.Now, "region", "Backlog fixture", "qr-check");
            // With the worker on but reading still off, a scan must leave the backlog capture
            // unread.
            CaptureLibrary.BackgroundWork = true;
            Task.Run(CaptureLibrary.ScanQrAsync).GetAwaiter().GetResult();
            if (CaptureLibrary.QrCodes(backlog).Count != 0)
                throw new InvalidOperationException("The worker read a capture while off.");
            CaptureLibrary.QrReadingEnabled = true;
            Task.Run(CaptureLibrary.ScanQrAsync).GetAwaiter().GetResult();
            if (CaptureLibrary.QrCodes(backlog).Count != 1)
                throw new InvalidOperationException("Turning QR reading on did not scan the backlog.");
            long fresh = CaptureLibrary.AddNow(image, DateTime.Now, "region", "Fresh fixture", "qr-check");
            var started = DateTime.UtcNow;
            // Polls every 20 ms for up to 10 seconds, because the background worker reads the new
            // capture rather than this call.
            while (CaptureLibrary.QrCodes(fresh).Count == 0 &&
                   DateTime.UtcNow < started.AddSeconds(10)) Thread.Sleep(20);
            if (CaptureLibrary.QrCodes(fresh).Count != 1) throw new InvalidOperationException("A new capture was not read.");
            CaptureLibrary.QrReadingEnabled = false;
            CaptureLibrary.BackgroundWork = false;
            // Closing and reopening checks that the results persist through the encrypted file.
            CaptureLibrary.Close();
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException("The isolated album did not reopen.");
            if (CaptureLibrary.QrCodes(id).Single().Text != "https://zalvodor.example/qr")
                throw new InvalidOperationException("QR results did not survive reopening.");
            var stored = CaptureLibrary.QrCodes(id).Single();
            if (QrLink.Check(stored.Text).Disposition != QrLinkDisposition.SafeWeb || stored.Corners.Count != 4)
                throw new InvalidOperationException("The stored result lost its corners or link assessment.");
            CaptureLibrary.Close();
            var bytes = File.ReadAllBytes(CaptureLibrary.FilePath);
            // Searching the raw file bytes for the UTF-8 payload confirms that it is not stored as
            // plaintext.
            if (System.MemoryExtensions.IndexOf(bytes.AsSpan(), "https://zalvodor.example/qr"u8) >= 0)
                throw new InvalidOperationException("The decoded payload appears as plaintext in the album.");
            File.WriteAllText(report, "PASS: QR payload, corners, encrypted storage, search, reopen, default off, backlog and new-capture worker.");
            code = 0;
        }
        catch (Exception ex)
        {
            if (report is not null) File.WriteAllText(report, "FAIL: " + ex.Message);
        }
        finally
        {
            // Runs on both paths so the album file is released before shutdown.
            CaptureLibrary.Close();
        }
        System.Windows.Application.Current.Shutdown(code);
        return true;
    }
}
