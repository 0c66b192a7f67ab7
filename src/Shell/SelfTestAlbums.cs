/*
 * Runs an album test when the program is started with the album self-test flag and one folder.
 * TryRun points the native cache, the settings and the capture library at subfolders of that
 * folder, then starts RunAsync without awaiting it. RunAsync runs the checks in a fixed order, and
 * each check relies on the album and password state the previous one left behind. It appends one
 * key=value line per passed check. The first failure is logged as result=error with the exception,
 * and the exit code becomes 1. The report is written after the library closes, and the application
 * then shuts down with that exit code.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// <c>--selftest-albums &lt;folder&gt;</c>: creates and switches albums in a scratch library (ids per album, the active
/// album remembered, album settings kept apart, a protected album opened only with its password, the current album
/// writable while a switch waits for the destination) and writes <c>albums-report.txt</c> ending <c>result=ok</c>.
/// </summary>
internal static class SelfTestAlbums
{
    public static bool TryRun(string[] args)
    {
        // Any other argument list returns false without touching settings or the library.
        if (args.Length != 2 || args[0] != "--selftest-albums") return false;

        var folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        // These redirections must come before RunAsync opens anything, so that every album,
        // setting and native file lands under the test folder.
        SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
        Settings.UseFolder(Path.Combine(folder, "settings"));
        CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
        CaptureLibrary.BackgroundWork = false;

        // The task is discarded; RunAsync catches its own failures and reports them in the file.
        _ = RunAsync(folder);
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var log = new StringBuilder();
        var exit = 0;
        try
        {
            if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
            var first = CaptureLibrary.FilePath;
            var firstId = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "First album capture");

            var second = CaptureLibrary.CreateAlbum("Second");
            if (!File.Exists(second) || CaptureLibrary.FilePath != first || CaptureLibrary.Count != 1)
                throw new InvalidOperationException("Creating an album changed the current one.");
            log.AppendLine("create_keeps_current=True");

            if (!CaptureLibrary.TrySwitchAlbum(second, null, out var error))
                throw new InvalidOperationException("The new album did not open: " + error);
            var secondId = CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "Second album capture");
            // An equal id shows that each album numbers its captures on its own. ActiveAlbum holds
            // only the album's file name.
            if (Settings.Get("ActiveAlbum") != Path.GetFileName(second) || CaptureLibrary.Count != 1 || secondId != firstId)
                throw new InvalidOperationException("The switched album is not active, not empty, or did not start its ids at 1.");
            log.AppendLine($"switch_remembered_ids_per_album=True id={secondId}");

            CaptureLibrary.SetAlbumSetting("CollectionColor.1", "#123456");
            // A colour set in the second album must be absent in the first, which must still hold
            // exactly its one capture.
            if (!CaptureLibrary.TrySwitchAlbum(first, null, out error) || CaptureLibrary.GetAlbumSetting("CollectionColor.1") != null
                || CaptureLibrary.Items().Single().Window != "First album capture")
                throw new InvalidOperationException("Album settings or captures crossed between albums: " + error);
            log.AppendLine("album_settings_apart=True");

            if (!CaptureLibrary.TrySwitchAlbum(second, null, out error)) throw new InvalidOperationException(error);
            CaptureLibrary.SetPassword("album password");
            if (!CaptureLibrary.TrySwitchAlbum(first, null, out error)) throw new InvalidOperationException(error);
            // Because && short-circuits, both attempts must fail and report an error, and the
            // first album must stay current and open. The differently cased password shows that
            // the comparison is exact.
            var refused = !CaptureLibrary.TrySwitchAlbum(second, null, out var noPassword)
                && !CaptureLibrary.TrySwitchAlbum(second, "Album password", out var wrongCase)
                && noPassword != null && wrongCase != null && CaptureLibrary.FilePath == first && CaptureLibrary.IsOpen;
            if (!refused) throw new InvalidOperationException("A protected album opened without its exact password.");
            if (!CaptureLibrary.TrySwitchAlbum(second, "album password", out error)
                || CaptureLibrary.Items().Single().Window != "Second album capture" || !CaptureLibrary.CheckPassword("album password"))
                throw new InvalidOperationException("The protected album did not open with its password: " + error);
            log.AppendLine("protected_switch_needs_exact_password=True");

            if (!CaptureLibrary.TrySwitchAlbum(first, null, out error)) throw new InvalidOperationException(error);
            // An exclusive lock on the second album's ".open.lock" path forces the switch started
            // next to wait.
            var held = new FileStream(Path.ChangeExtension(second, ".open.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var switching = Task.Run(() => CaptureLibrary.TrySwitchAlbum(second, "album password", out _));
            // The delay gives the worker time to start waiting before the add on the current album
            // is timed.
            await Task.Delay(100);
            var timer = Stopwatch.StartNew();
            CaptureLibrary.AddNow(Pixel(), DateTime.Now, "region", "While switching");
            timer.Stop();
            // This is read before the lock is released, so it shows whether the switch was still
            // blocked during the add.
            var waited = !switching.IsCompleted;
            held.Dispose();
            // WaitAsync throws TimeoutException after 10 seconds, and the catch below logs that as
            // a failure.
            var switched = await switching.WaitAsync(TimeSpan.FromSeconds(10));
            log.AppendLine($"add_while_switch_waits_ms={timer.ElapsedMilliseconds} switch_waited={waited} switched={switched}");
            // An add taking 250 ms or more counts as blocked by the pending switch.
            if (timer.ElapsedMilliseconds >= 250 || !waited || !switched || CaptureLibrary.FilePath != second)
                throw new InvalidOperationException("A switch waiting for the destination blocked the current album or did not finish.");

            log.AppendLine("result=ok");
        }
        catch (Exception error)
        {
            log.AppendLine($"result=error {error}");
            exit = 1;
        }
        finally { CaptureLibrary.Close(); }

        // The report is written only after CaptureLibrary.Close, so it reflects a closed library
        // whether the test passed or failed.
        File.WriteAllText(Path.Combine(folder, "albums-report.txt"), log.ToString());
        // The exit code is 0 when every check passed, or 1 after the first failure.
        Application.Current.Shutdown(exit);
    }

    private static BitmapSource Pixel()
    {
        // The bytes are in BGRA order with alpha 255, so this is one opaque pixel with a 4-byte
        // stride. Freezing it lets any thread read it.
        var pixel = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0, 128, 255, 255 }, 4);
        pixel.Freeze();
        return pixel;
    }
}
