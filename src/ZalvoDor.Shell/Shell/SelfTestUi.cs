/*
 * Runs built-in self-tests chosen by command-line switches, writes a text report into a given
 * folder and then ends the WPF application with exit code 0 on success or 1 on failure. TryRun
 * checks the arguments and starts one of three fire-and-forget tasks: an audio start-up check on
 * fake sources, a check that toolbar icon corners follow live theme switches, or a full UI run.
 * The full UI run checks file naming, editing, undo and video encoding, then screenshots the main
 * window under several themes, locales and overlays. Each task catches its own exceptions, so a
 * failure ends in the report rather than an unhandled error.
 */
using System.IO;
using ZalvoDor.Capture;
using ZalvoDor.Editor;
using ZalvoDor.Services;
using ZalvoDor.Video;
using SW = System.Windows;
using SWM = System.Windows.Media;
using SWMI = System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;

static class SelfTestUi
{
    /// <summary>
    /// Returns true when one of the self-test switches is present, so the caller can skip normal
    /// start-up. The started task later calls Shutdown. The audio and toolbar switches must come
    /// first and need a folder argument. "--selftest-ui" may appear anywhere and falls back to a
    /// temp folder.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (args.Length >= 2 && args[0].Equals("--selftest-audio-start", StringComparison.OrdinalIgnoreCase))
        {
            string directory = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(directory);
            _ = RunAudioStartAsync(directory);
            return true;
        }
        if (args.Length >= 2 && args[0].Equals("--selftest-toolbar-theme", StringComparison.OrdinalIgnoreCase))
        {
            string directory = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(directory);
            // Settings and the capture library are redirected to folders under the test directory
            // before InitializeKit runs, so the test does not work in the normal locations.
            Settings.UseFolder(Path.Combine(directory, "settings"));
            ZalvoDor.Services.CaptureLibrary.UseFolder(Path.Combine(directory, "library"));
            App.InitializeKit();
            _ = RunToolbarThemeAsync(directory);
            return true;
        }
        int index = Array.FindIndex(args, a => a.Equals("--selftest-ui", StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;
        // Whatever argument follows the switch is taken as the output folder, whatever it
        // contains.
        string dir = index + 1 < args.Length ? args[index + 1]
            : Path.Combine(Path.GetTempPath(), "ZalvoDor-selftest-ui");
        Directory.CreateDirectory(dir);
        Settings.UseFolder(Path.Combine(dir, "settings"));
        SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(dir, "native"));
        ZalvoDor.Services.CaptureLibrary.UseFolder(Path.Combine(dir, "library"));
        FolderCaptures.UseFolder(Path.Combine(dir, "Screenshots"), null);
        // Folder captures are pointed at a test folder and then switched off.
        FolderCaptures.Enabled = false;
        App.InitializeKit();
        _ = RunAsync(dir);
        return true;
    }
    private static async Task RunAudioStartAsync(string dir)
    {
        AudioCapture? audio = null;
        int code = 1;
        string result;
        try
        {
            var earlyA = new FakeAudioSource();
            var earlyB = new FakeAudioSource();
            // The clock is kept in a one-element array so the lambda can read the element by
            // reference. Volatile reads and writes keep the value the test sets visible to the
            // capture callback on whatever thread it runs.
            int[] clockMs = [0];
            // RunContinuationsAsynchronously keeps the awaiting test code off the callback's
            // thread. TrySetResult makes later chunks harmless once the first one has been
            // recorded.
            var output = new TaskCompletionSource<short>(TaskCreationOptions.RunContinuationsAsynchronously);
            audio = new AudioCapture(
                [earlyA, earlyB],
                () => TimeSpan.FromMilliseconds(Volatile.Read(ref clockMs[0])),
                () => false,
                (pcm, _) => output.TrySetResult(BitConverter.ToInt16(pcm, 0)));
            // Start makes each fake source queue 1920 samples of 0.7. DiscardBuffered must drop
            // these before the clock reaches zero.
            audio.Start();
            audio.DiscardBuffered();
            earlyA.Append(.1f);
            earlyB.Append(.1f);
            Volatile.Write(ref clockMs[0], 20);
            // Only the first emitted chunk is judged. Its first 16-bit value should reflect the
            // two 0.1 samples that Drain adds into one mix (0.2 of full scale, about 6553), which
            // falls in the 6000–7000 window. A leftover 0.7 in the mix would land outside it.
            short firstLeft = await output.Task.WaitAsync(TimeSpan.FromSeconds(3));
            audio.Stop();
            if (firstLeft is < 6000 or > 7000)
                throw new InvalidOperationException($"Audio captured before time zero was emitted: {firstLeft}.");
            result = "Pre-clock audio is discarded before the first timed PCM chunk: PASS";
            code = 0;
        }
        catch (Exception ex)
        {
            result = ex.ToString();
        }
        finally
        {
            audio?.Dispose();
        }
        File.WriteAllText(Path.Combine(dir, "audio-start-report.txt"), result);
        SW.Application.Current.Shutdown(code);
    }

    private static async Task RunToolbarThemeAsync(string dir)
    {
        MainWindow? window = null;
        // Unlike the audio test, the exit code starts at success and is switched to 1 only in the
        // catch block.
        int code = 0;
        string result;
        try
        {
            Services.ThemeManager.Apply(Theme.Dark);
            // The window is placed far off-screen and not activated, so it can be shown and laid
            // out without covering or taking focus from anything.
            window = new MainWindow
            {
                ShowActivated = false,
                WindowStartupLocation = SW.WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000,
            };
            window.Show();
            // Awaiting an empty action at ApplicationIdle priority returns only after the
            // dispatcher has finished higher-priority work such as layout and rendering. The icon
            // can then be inspected in its settled state.
            await SW.Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            System.Windows.Controls.Button widthButton = window.FindName("WidthBtn") as SW.Controls.Button
                ?? throw new InvalidOperationException("The Width toolbar button is missing.");
            SW.DependencyObject? icon = widthButton.Content as SW.DependencyObject
                ?? throw new InvalidOperationException("The Width toolbar icon is missing.");
            // The same Rectangle instance is kept and checked after every theme switch. The test
            // therefore passes only if the existing element updates in place; a rebuilt icon would
            // not count.
            SW.Shapes.Rectangle widthBar = FindWidthBar(icon);
            if (widthBar.RadiusX != 1 || widthBar.RadiusY != 1)
                throw new InvalidOperationException("The modern Width toolbar icon lost its original corners.");

            Services.ThemeManager.Apply(Theme.SE98);
            await SW.Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (widthBar.RadiusX != 0 || widthBar.RadiusY != 0)
                throw new InvalidOperationException("The Width toolbar icon stayed rounded after switching to 98SE.");

            Services.ThemeManager.Apply(Theme.Dark);
            await SW.Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (widthBar.RadiusX != 1 || widthBar.RadiusY != 1)
                throw new InvalidOperationException("The Width toolbar icon did not restore modern corners.");

            result = "Width toolbar corners follow Dark, 98SE, and Dark live theme switches: PASS";
        }
        catch (Exception ex)
        {
            result = ex.ToString();
            code = 1;
        }
        finally
        {
            try { window?.Close(); } catch { }
        }
        File.WriteAllText(Path.Combine(dir, "toolbar-theme-report.txt"), result);
        SW.Application.Current.Shutdown(code);
    }

    /// <summary>
    /// Depth-first search that returns the first Rectangle in the visual tree, starting with root
    /// itself. A child subtree with no rectangle throws, and that exception is swallowed so the
    /// next sibling is tried. Only when every branch fails does the caller see the exception.
    /// </summary>
    private static SW.Shapes.Rectangle FindWidthBar(SW.DependencyObject root)
    {
        if (root is SW.Shapes.Rectangle rectangle)
            return rectangle;
        for (int i = 0; i < SWM.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            try
            {
                return FindWidthBar(SWM.VisualTreeHelper.GetChild(root, i));
            }
            catch (InvalidOperationException)
            {
            }
        }
        throw new InvalidOperationException("The Width toolbar icon has no bar.");
    }

    private sealed class FakeAudioSource : IAudioCaptureSource
    {
        /// <summary>
        /// Holds interleaved stereo samples. Each Append adds 1920 values, which Drain treats as
        /// 960 frames.
        /// </summary>
        private readonly Queue<float> _samples = [];
        private readonly object _gate = new();

        public Exception? Error => null;
        public void Start() => Append(.7f);
        public void Stop() { }
        public void Dispose() { }

        public void Append(float sample)
        {
            lock (_gate)
                for (int i = 0; i < 1920; i++)
                    _samples.Enqueue(sample);
        }

        public void Drain(int frames, float[]? mix)
        {
            // The lock guards the queue against concurrent Append calls from the test thread.
            lock (_gate)
            {
                // Rounds down to whole stereo frames and never takes more than requested. With
                // 1920 values queued and frames = 960, all 1920 are taken; with 3 values queued,
                // only 2 are taken. When mix is null the samples are still dequeued and simply
                // discarded.
                int samples = Math.Min(_samples.Count / 2, frames) * 2;
                for (int i = 0; i < samples; i++)
                {
                    float sample = _samples.Dequeue();
                    if (mix != null)
                        mix[i] += sample;
                }
            }
        }
    }

    async static Task RunAsync(string dir)
    {
        var log = new System.Text.StringBuilder();
        int code = 0;
        try
        {
            // The 960×600 pattern serves both the model checks and the annotated document exported
            // below.
            var pattern = TestPattern(960, 600);
            CheckModel(pattern, log);
            await CheckVideo(dir, log);
            var doc = new EditorDocument(pattern, null, new DateTime(2026, 10, 13, 9, 30, 0));
            doc.Add(new StrokeAnnotation(
                [new(80, 420), new(140, 380), new(220, 430), new(300, 370)],
                SWM.Color.FromRgb(229, 57, 53), 6));
            doc.Add(new StrokeAnnotation(
                [new(80, 120), new(380, 120)],
                SWM.Color.FromRgb(253, 216, 53), 24, true));
            doc.Add(new ShapeAnnotation(ShapeKind.Arrow, new(520, 380), new(700, 250),
                SWM.Color.FromRgb(229, 57, 53), 6));
            doc.Add(new ShapeAnnotation(ShapeKind.Rectangle, new(600, 80), new(860, 200),
                SWM.Color.FromRgb(46, 196, 182), 4));
            doc.Add(new ShapeAnnotation(ShapeKind.Ellipse, new(380, 300), new(500, 380),
                SWM.Color.FromRgb(30, 136, 229), 4));
            doc.Add(new ShapeAnnotation(ShapeKind.Redact, new(620, 440), new(880, 500),
                SWM.Colors.Black, 4));
            doc.Add(new TextAnnotation(new(90, 220), "ZalvoDor", SWM.Colors.White, 40));
            // The fully annotated document is exported first, so export.png covers every
            // annotation kind.
            ImageOutput.SavePng(doc.Render(), Path.Combine(dir, "export.png"));
            log.AppendLine($"export={doc.Render().PixelWidth}x{doc.Render().PixelHeight}");

            // The document is set on the app before the window is created.
            App.Instance.SetDocument(doc);
            var w = new MainWindow
            {
                ShowActivated = false,
                WindowStartupLocation = SW.WindowStartupLocation.Manual,
                Left = -20000, Top = -20000, Width = 1280, Height = 820,
            };
            w.Show();
            // The longer initial wait gives the first load time to finish before any theme or
            // locale is applied.
            await Wait(700);
            ThemeManager.Apply(Theme.Black);
            ThemeManager.ApplyAccent(Theme.Black, Accent.Teal);
            LocaleManager.Apply(Locale.EnUS);
            // TestRelocalize follows each locale change so the window's texts are refreshed before
            // the screenshot.
            w.TestRelocalize();
            await Shot("editor-black-teal");

            w.TestShowShortcuts(advanced: false);
            await Shot("shortcuts-list");
            w.TestShowShortcuts(advanced: true);
            await Shot("shortcuts-map");
            w.TestCloseOverlays();

            w.TestShowAbout();
            await Shot("about");
            w.TestCloseOverlays();

            w.TestShowCaptureSettings();
            await Shot("capture-settings");
            w.TestCloseOverlays();

            w.TestShowVideoSettings();
            await Shot("video-settings");
            w.TestCloseOverlays();

            w.TestSetLabels(true);
            await Shot("toolbar-labels");
            w.TestSetLabels(false);

            foreach (var theme in new[] { Theme.Dark, Theme.Light, Theme.SE98, Theme.Blood, Theme.Delirium, Theme.Malaise })
            {
                ThemeManager.Apply(theme);
                await Shot("theme-" + theme);
            }
            // Black is restored so the locale screenshots below use the same theme as the first
            // shot.
            ThemeManager.Apply(Theme.Black);

            foreach (var lang in new[] { Locale.De, Locale.JaJP, Locale.RuRU })
            {
                LocaleManager.Apply(lang);
                w.TestRelocalize();
                // The capture settings overlay is opened for each locale, so each locale
                // screenshot shows translated settings text.
                w.TestShowCaptureSettings();
                await Shot("locale-" + lang);
                w.TestCloseOverlays();
            }
            LocaleManager.Apply(Locale.EnUS);
            w.TestRelocalize();

            // The document is marked saved before it is cleared, so it no longer counts as having
            // unsaved changes when the empty state is shown.
            doc.MarkSaved();
            App.Instance.SetDocument(null);
            await Shot("empty");
            w.Close();
            log.AppendLine("result=ok");

            // Captures the window's content at device pixels. At a 1.5 scale, 1000 DIPs of width
            // become 1500 pixels, and the bitmap is created at 144 dpi so its logical size still
            // matches the element. UpdateLayout runs first so pending layout after the wait is
            // applied before rendering.
            async Task Shot(string name)
            {
                await Wait(450);
                w.UpdateLayout();
                var root = (SW.FrameworkElement)w.Content!;
                var dpi = SWM.VisualTreeHelper.GetDpi(w);
                int pixelWidth = (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX);
                int pixelHeight = (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY);
                var rtb = new SWMI.RenderTargetBitmap(pixelWidth, pixelHeight,
                    96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, SWM.PixelFormats.Pbgra32);
                rtb.Render(root);
                ImageOutput.SavePng(rtb, Path.Combine(dir, name + ".png"));
                log.AppendLine($"shot {name} {rtb.PixelWidth}x{rtb.PixelHeight}");
            }
        }
        catch (Exception ex)
        {
            log.AppendLine("result=error " + ex);
            code = 1;
        }
        // Writing the report is wrapped so a write failure still reaches Shutdown and the process
        // exits.
        try { File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString()); } catch { }
        SW.Application.Current.Shutdown(code);
    }

    static Task Wait(int ms) => Task.Delay(ms);

    async static Task CheckVideo(string dir, System.Text.StringBuilder log)
    {
        string gifPath = Path.Combine(dir, "synthetic.gif");
        // Twenty 320×240 frames, 100 ms apart at 10 fps, should decode back to exactly 20 GIF
        // frames.
        var gif = new GifEncoder(gifPath);
        await gif.StartAsync(320, 240, 10);
        for (int i = 0; i < 20; i++)
            gif.AddFrame(SyntheticFrame(i), TimeSpan.FromMilliseconds(i * 100));
        await gif.FinishAsync(TimeSpan.FromSeconds(2));
        var gifDecoder = new SWMI.GifBitmapDecoder(new Uri(gifPath), SWMI.BitmapCreateOptions.None,
            SWMI.BitmapCacheOption.OnLoad);
        log.AppendLine($"gif_frames={gifDecoder.Frames.Count} bytes={new FileInfo(gifPath).Length}");
        if (gifDecoder.Frames.Count != 20) throw new InvalidOperationException("GIF frame count is wrong.");

        string mp4Path = Path.Combine(dir, "synthetic.mp4");
        var mp4 = new Mp4Encoder(mp4Path, 0.2, 128_000);
        await mp4.StartAsync(320, 240, 10);
        int audioFrames = 960;
        // Each of the 100 iterations adds 960 stereo frames, for 96000 frames in total: 2 seconds
        // at the 48000 Hz used by the sine formula. Each chunk is stamped 20 ms after the previous
        // one.
        for (int i = 0; i < 100; i++)                 // 2 seconds of per-frame audio
        {
            // Four bytes per frame: a little-endian 16-bit sample for the left channel followed by
            // the same sample for the right.
            var pcm = new byte[audioFrames * 4];
            for (int j = 0; j < audioFrames; j++)
            {
                // A 440 Hz tone at amplitude 8000. The phase uses the running frame index, so the
                // wave continues smoothly across chunk boundaries.
                var v = (short)(Math.Sin(2 * Math.PI * 440 * (i * audioFrames + j) / 48000.0) * 8000);
                pcm[j * 4] = (byte)v; pcm[j * 4 + 1] = (byte)(v >> 8);      // Left channel
                pcm[j * 4 + 2] = (byte)v; pcm[j * 4 + 3] = (byte)(v >> 8);
            }
            mp4.AddAudio(pcm, TimeSpan.FromMilliseconds(i * 20));
            // A video frame is added every fifth chunk, that is every 100 ms, giving 20 frames at
            // 10 fps. SyntheticFrame(i / 5) moves the bar 10 px per frame.
            if (i % 5 == 0)
                mp4.AddFrame(SyntheticFrame(i / 5), TimeSpan.FromMilliseconds(i * 20));
        }
        await mp4.FinishAsync(TimeSpan.FromSeconds(2));
        long mp4Size = new FileInfo(mp4Path).Length;
        var t = SelfTestMp4Probe.Read(mp4Path, TimeSpan.FromMilliseconds(500));
        // The sampled point lies in the upper area of the frame, which SyntheticFrame paints red.
        // A red reading means the frames are upright; a vertically flipped frame would read blue
        // there.
        var pixel = SelfTestMp4Probe.PixelAt(t.Rgb, t.Width, t.Height, 1.0 / 16.0, 1.0 / 12.0);
        bool upright = pixel.R > 150 && pixel.B < 100;
        log.AppendLine($"mp4_audio_tracks={t.AudioTracks}");
        if (t.AudioTracks != 1) throw new InvalidOperationException("MP4 has no sound track.");
        log.AppendLine($"mp4_bytes={mp4Size} duration={t.Duration.TotalSeconds:F1}s " +
                       $"top_pixel_bgr={pixel.B},{pixel.G},{pixel.R} upright={upright}");
        if (mp4Size < 1000) throw new InvalidOperationException("MP4 is empty.");
        if (!upright) throw new InvalidOperationException("MP4 frames are upside down.");

        // Records a 320×240 region at the screen's top-left for one second through the real
        // Recorder: a silent GIF at 10 fps and an MP4 at 30 fps with microphone sound.
        var rect = new Native.Win32.RECT(0, 0, 320, 240);
        foreach (string name in new[] { "gif", "mp4" })
        {
            string path = Path.Combine(dir, "recorded." + name);
            IVideoSink sink = name == "gif" ? new GifEncoder(path) : new Mp4Encoder(path, 0.09, 128_000);
            var rec = new Recorder(rect, sink, name == "gif" ? 10 : 30, true,
                name == "gif" ? SoundSource.None : SoundSource.Microphone);
            await rec.StartAsync();
            await Task.Delay(1000);
            await rec.StopAsync();
            log.AppendLine($"recorded_{name} frames={rec.Frames} dropped={rec.Dropped} " +
                           $"bytes={new FileInfo(path).Length} graphics_capture={rec.UsesGraphicsCapture}");
            if (rec.Frames < 5 || new FileInfo(path).Length < 500)
                throw new InvalidOperationException("Recording produced no video.");
            // When Windows Graphics Capture is available, the recorder must have used it rather
            // than the GDI path.
            if (WindowCapture.IsSupported && !rec.UsesGraphicsCapture)
                throw new InvalidOperationException("Recording fell back to GDI although Windows Graphics Capture is available.");
        }
    }

    static void CheckModel(SWMI.BitmapSource pattern, System.Text.StringBuilder log)
    {
        var stamp = new DateTime(2026, 10, 13, 9, 5, 7);
        // Tokens expand from the timestamp, the mode (lower-cased), the size and the extension.
        // The test expects the colon, which is invalid in file names, to come out as an
        // underscore.
        string name = OutputFiles.FileName("Shot {yyyy}-{MM}-{dd} {HH}{mm}{ss} {mode} {width}x{height} a:b",
            stamp, ZalvoDor.Capture.CaptureMode.Window, 800, 600, "png");
        log.AppendLine($"file_name={name}");
        if (name != "Shot 2026-10-13 090507 window 800x600 a_b.png")
            throw new InvalidOperationException("File name pattern expanded wrongly.");

        string folder = Path.Combine(Path.GetTempPath(), "ZalvoDor-selftest-names");
        Directory.CreateDirectory(folder);
        // The folder is emptied first, so a.png is the only existing file and the next free name
        // must be "a (2).png".
        foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
        File.WriteAllText(Path.Combine(folder, "a.png"), "");
        string collision = OutputFiles.NextPath(folder, "a.png");
        log.AppendLine($"collision_path={Path.GetFileName(collision)}");
        if (Path.GetFileName(collision) != "a (2).png")
            throw new InvalidOperationException("Existing file would be overwritten.");
        log.AppendLine($"default_folder={OutputFiles.DefaultFolder}");

        var unedited = new EditorDocument(pattern, null, null);
        // With no edits, Render must return the very same bitmap object rather than a re-encoded
        // copy.
        bool same = ReferenceEquals(unedited.Render(), pattern);
        log.AppendLine($"unedited_export_is_capture={same}");
        if (!same) throw new InvalidOperationException("Unedited export is not the captured bitmap.");

        unedited.Add(new ShapeAnnotation(ShapeKind.Redact, new(10, 10), new(60, 40),
            SWM.Colors.Black, 1));
        var redacted = unedited.Render();
        var pixel = new byte[4];
        // CopyPixels reads one 4-byte pixel. (20, 20) lies inside the redaction box from (10, 10)
        // to (60, 40) and must be black. (100, 100) lies outside it and must match the source
        // bytes.
        redacted.CopyPixels(new SW.Int32Rect(20, 20, 1, 1), pixel, 4, 0);
        bool opaque = pixel[0] == 0 && pixel[1] == 0 && pixel[2] == 0;
        var outside = new byte[4];
        redacted.CopyPixels(new SW.Int32Rect(100, 100, 1, 1), outside, 4, 0);
        var original = new byte[4];
        pattern.CopyPixels(new SW.Int32Rect(100, 100, 1, 1), original, 4, 0);
        bool untouched = outside[0] == original[0] && outside[1] == original[1] && outside[2] == original[2];
        log.AppendLine($"redact_opaque={opaque} outside_untouched={untouched} size={redacted.PixelWidth}x{redacted.PixelHeight}");
        if (!opaque || !untouched || redacted.PixelWidth != pattern.PixelWidth)
            throw new InvalidOperationException("Redaction export check failed.");

        bool cropped = unedited.Crop(new SW.Int32Rect(5, 5, 300, 200));
        // The crop is 300×200 at (5, 5). The log shows where the redaction's first corner ends up
        // after the crop.
        log.AppendLine($"crop={cropped} size={unedited.PixelWidth}x{unedited.PixelHeight} marks_moved={((ShapeAnnotation)unedited.State.Items[0]).A}");
        unedited.Undo();
        log.AppendLine($"undo size={unedited.PixelWidth}x{unedited.PixelHeight} can_redo={unedited.CanRedo}");
        if (unedited.PixelWidth != pattern.PixelWidth) throw new InvalidOperationException("Undo did not restore the crop.");
        unedited.Redo();
        // Redo must reapply the crop after Undo restored the full 960-pixel width.
        if (unedited.PixelWidth != 300) throw new InvalidOperationException("Redo did not reapply the crop.");

        // After the redaction, the crop and 60 text additions, history holds more than 50 steps.
        // Undoing until CanUndo is false must stop at exactly 50, which proves older steps were
        // dropped.
        for (int i = 0; i < 60; i++)
            unedited.Add(new TextAnnotation(new(1, 1), "x", SWM.Colors.Red, 10));
        int undone = 0;
        while (unedited.CanUndo) { unedited.Undo(); undone++; }
        log.AppendLine($"undo_bounded={undone}");
        if (undone != 50) throw new InvalidOperationException("Undo history is not bounded.");
    }

    static SWMI.BitmapSource TestPattern(int w, int h)
    {
        // Four bytes per pixel, with the last byte set to 255 so every pixel is opaque. The first
        // three bytes carry a gradient; at x = 480 of 960 the first byte is 60 + 120·480/960 =
        // 120.
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int o = (y * w + x) * 4;
                // Grid lines fall every 40 pixels. A checkerboard of 2-pixel squares fills the
                // bottom-right 120×120 corner and overrides the grid, which overrides the
                // gradient.
                bool grid = x % 40 == 0 || y % 40 == 0;
                bool text = (x / 2 + y / 2) % 2 == 0 && x > w - 120 && y > h - 120;
                byte r = (byte)(60 + 120 * x / w);
                byte g = (byte)(50 + 100 * y / h);
                byte b = (byte)(70 + 60 * (x + y) / (w + h));
                if (grid)
                {
                    r = 200;
                    g = 200;
                    b = 200;
                }
                if (text)
                {
                    r = 255;
                    g = 255;
                    b = 255;
                }
                px[o] = r;
                px[o + 1] = g;
                px[o + 2] = b;
                px[o + 3] = 255;
            }
        var bmp = SWMI.BitmapSource.Create(w, h, 96, 96, SWM.PixelFormats.Bgra32, null, px, w * 4);
        // The bitmap is frozen, which makes it read-only and usable from any thread.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Moving white bar on a red/blue image for the video check.</summary>
    internal static byte[] SyntheticFrame(int t)
    {
        // Each frame is 320×240 BGRA. The bar is 30 px wide, spans rows 101–139 across the
        // red/blue boundary at row 120, and starts at x = t·10; at t = 19 it covers x 190–219.
        var px = new byte[320 * 240 * 4];
        for (int y = 0; y < 240; y++)
            for (int x = 0; x < 320; x++)
            {
                int o = (y * 320 + x) * 4;
                bool top = y < 120;
                px[o] = top ? (byte)0 : (byte)255;           // Red above, blue below.
                px[o + 1] = 0;
                px[o + 2] = top ? (byte)255 : (byte)0;
                px[o + 3] = 255;
                if (x >= t * 10 && x < t * 10 + 30 && y > 100 && y < 140)
                {
                    px[o] = 255; px[o + 1] = 255; px[o + 2] = 255;
                }
            }
        return px;
    }
}
