/*
 * Command-line self-tests, each started by its own argument. Every test mode writes a text report
 * into the folder it is given and shuts the application down with exit code 0 on success or 1 on
 * failure. Each TryRun returns false when the arguments are not its own, so the caller can try the
 * next one. The MP4 checks encode sparse frames and a live recorder run, then read the files back
 * through Media Foundation. The open-request checks use an in-process queue and then launch copies
 * of this executable as senders. The output-file checks cover path reservation, atomic writes,
 * unique names and in-place image saving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZalvoDor.Native;

namespace ZalvoDor.Shell;

internal static partial class SelfTestMp4Probe
{
    /// <summary>
    /// Media Foundation and COM entry points imported by exact name, so the loader does not probe
    /// for A/W-suffixed variants.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFShutdown();
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateAttributes(out nint attributes, int initialSize);
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(out nint mediaType);
    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern unsafe int PropVariantClear(PropVariant* value);
    [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MFCreateSourceReaderFromURL(string url, nint attributes, out nint reader);

    private static readonly Guid MF_PD_DURATION = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    private static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    /// <summary>
    /// Unsigned reinterpretations of -4 and -1, which read as 0xFFFFFFFC and 0xFFFFFFFF when passed
    /// where a stream index is expected.
    /// </summary>
    private const uint FirstVideoStream = unchecked((uint)-4);
    private const uint MediaSource = unchecked((uint)-1);
    private const uint EndOfStream = 0x00000002;

    /// <summary>
    /// Only the type tag at offset 0 and an 8-byte payload at offset 8 are exposed; the rest of the
    /// 24 bytes is left for native code to fill, and PropVariantClear takes a pointer to it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct PropVariant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public long Value;
    }

    /// <summary>
    /// Treats com as an object whose first field is its vtable pointer and returns that table's
    /// entry at index; for example, index 3 yields the fourth function pointer. Nothing is checked,
    /// so the pointer must be live and the index must match that interface.
    /// </summary>
    private static unsafe void* Slot(nint com, int index) =>
        *((void**)*(void**)com + index);
    /// <summary>
    /// Turns a failing HRESULT into a managed exception; Marshal.ThrowExceptionForHR returns
    /// quietly for success codes (zero or positive).
    /// </summary>
    private static void Check(int hr) => Marshal.ThrowExceptionForHR(hr);

    /// <summary>
    /// Maps fractional coordinates to a pixel in a tightly packed 4-bytes-per-pixel buffer and
    /// returns its first three bytes as B, G, R.
    /// </summary>
    public static (byte B, byte G, byte R) PixelAt(byte[] pixels, int width, int height, double fx, double fy)
    {
        // Clamping keeps fx = 1.0 inside the image: with width 320 it gives 320, which is clamped
        // to 319. Negative fractions are clamped to 0.
        int x = Math.Clamp((int)(fx * width), 0, width - 1);
        int y = Math.Clamp((int)(fy * height), 0, height - 1);
        // Row-major with a stride of exactly width * 4. For example, width 320, height 240 and fx
        // = fy = .5 give x = 160 and y = 120, so offset = (120*320+160)*4 = 154240.
        int offset = (y * width + x) * 4;
        return (pixels[offset], pixels[offset + 1], pixels[offset + 2]);
    }
}

/// <summary>
/// Checks that MP4 output keeps the time between the last frame and the stop time, for a hand-fed
/// encoder and for the live recorder.
/// </summary>
internal static class SelfTestMp4Timing
{
    internal static bool TryRun(string[] args)
    {
        if (args is not { Length: 2 } || args[0] != "--selftest-mp4-timing")
        {
            return false;
        }
        // Started without awaiting: RunAsync records its own failures and shuts the application
        // down, so the caller only needs true.
        _ = RunAsync(Path.GetFullPath(args[1]));
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        List<string> report = [];
        // Stays 1 unless every check reaches the end of the try block.
        int exit = 1;
        try
        {
            string sparse = Path.Combine(folder, "sparse.mp4");
            // Scoped so the encoder is disposed before the file is opened for reading.
            using (Video.Mp4Encoder encoder = new(sparse, 0.2))
            {
                await encoder.StartAsync(320, 240, 30);
                // Three frames at 0, 100 and 200 ms, then nothing until the finish at 1250 ms, so
                // the last frame must be held for 1050 ms.
                foreach (int offset in new[] { 0, 100, 200 })
                {
                    byte[] frame = new byte[320 * 240 * 4];
                    for (int i = 0; i < frame.Length; i += 4)
                    {
                        // The first two frames are red (B 20, R 240) and the last one is blue (B
                        // 240, R 20); green stays 0 and alpha is 255.
                        frame[i] = (byte)(offset == 200 ? 240 : 20);
                        frame[i + 2] = (byte)(offset == 200 ? 20 : 240);
                        frame[i + 3] = 255;
                    }
                    encoder.AddFrame(frame, TimeSpan.FromMilliseconds(offset));
                }
                // The 20 s cap turns a hung finalization into a TimeoutException, which fails the
                // run through the catch below.
                await encoder.FinishAsync(TimeSpan.FromMilliseconds(1250)).WaitAsync(TimeSpan.FromSeconds(20));
            }
            // Reads at 1100 ms, inside the held tail, returning the decoded duration and that
            // frame's pixels.
            var (duration, _, pixels, width, height) = SelfTestMp4Probe.Read(sparse, TimeSpan.FromMilliseconds(1100));
            report.Add($"Requested 1250 ms, decoded duration {duration.TotalMilliseconds:F1} ms");
            // Allows 110 ms of slack; a file that ended at the last frame's timestamp (about 200
            // ms) would miss by over a second.
            if (Math.Abs(duration.TotalMilliseconds - 1250) > 110)
            {
                throw new InvalidOperationException("The MP4 lost the final held frame duration.");
            }
            var tail = SelfTestMp4Probe.PixelAt(pixels, width, height, .5, .5);
            // The center pixel must still be blue (B at least 180, R at most 80); a red center
            // means the tail showed an earlier frame.
            if (tail.B < 180 || tail.R > 80)
            {
                throw new InvalidOperationException("The MP4 tail does not retain the last blue frame.");
            }
            report.Add("Sparse recording retains its final frame through Stop: PASS");

            await CheckRecorderAsync(folder, report, paused: false);
            await CheckRecorderAsync(folder, report, paused: true);
            exit = 0;
        }
        catch (Exception ex)
        {
            // Failures are written into the report rather than rethrown, so the report file is
            // always produced.
            report.Add(ex.ToString());
        }
        File.WriteAllLines(Path.Combine(folder, "mp4-timing-report.txt"), report);
        App.Instance.Shutdown(exit);
    }

    /// <summary>
    /// Records with a live Recorder, stops it and compares its Elapsed clock with the decoded file
    /// duration.
    /// </summary>
    private static async Task CheckRecorderAsync(string folder, List<string> report, bool paused)
    {
        string path = Path.Combine(folder, paused ? "paused.mp4" : "continuous.mp4");
        using Video.Mp4Encoder encoder = new(path, .2);
        // The paused run also uses a grabber that stops producing after three frames.
        Frames frames = new(paused);
        // A 320x240 region at the origin, 30 fps, no sound; the factory returns the same grabber
        // every time.
        Video.Recorder recorder = new(new(0, 0, 320, 240), encoder, 30, false,
            Video.SoundSource.None, null, () => frames);
        await recorder.StartAsync();
        try
        {
            // Waits up to 3 s for the third grabbed frame, so the 550 ms below measures real
            // capture rather than startup.
            await frames.Ready.Task.WaitAsync(TimeSpan.FromSeconds(3));
            // The paused run adds 300 ms while paused; that time must not show up in either
            // duration.
            await Task.Delay(550);
            if (paused)
            {
                recorder.Pause();
                await Task.Delay(300);
            }
        }
        finally
        {
            // Runs in finally so the file is finalized even when a wait above times out.
            await recorder.StopAsync().WaitAsync(TimeSpan.FromSeconds(20));
        }
        double logical = recorder.Elapsed.TotalMilliseconds;
        double decoded = SelfTestMp4Probe.Read(path, TimeSpan.Zero).Duration.TotalMilliseconds;
        report.Add($"Recorder paused={paused}: stopped {logical:F1} ms, decoded {decoded:F1} ms");
        // Passes only if the recorder finalized, logged at least 500 ms, and the decoded length is
        // within 110 ms of Elapsed. For example, an Elapsed of 560 ms accepts 450 to 670 ms, while
        // a file that kept the 300 ms pause would decode near 860 ms.
        if (!recorder.IsFinalized || logical < 500 || Math.Abs(decoded - logical) > 110)
        {
            throw new InvalidOperationException("The finalized Recorder duration does not match its clock with pauses removed.");
        }
        report.Add($"Recorder paused={paused}: duration PASS");
    }

    /// <summary>
    /// Grabber that fills every frame with solid blue and signals Ready once capture is under way.
    /// </summary>
    private sealed class Frames : Capture.IFrameGrabber
    {
        private readonly bool _sparse;
        private int _frames;
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test code from resuming inline on the
        /// thread that calls Grab.
        /// </summary>
        public Frames(bool sparse) { _sparse = sparse; Ready = new(TaskCreationOptions.RunContinuationsAsynchronously); }
        public int Width => 320;
        public int Height => 240;
        public TaskCompletionSource Ready { get; }

        public bool Grab(byte[] bgra)
        {
            // The count is taken atomically, so it stays exact even if calls overlap.
            int index = Interlocked.Increment(ref _frames);
            // In sparse mode, the fourth and later calls return false and leave the buffer
            // untouched.
            if (_sparse && index > 3)
            {
                return false;
            }
            // Writes B 240, G 20, R 20, A 255 per 4-byte pixel; the buffer length is expected to
            // be a multiple of 4.
            for (int offset = 0; offset < bgra.Length; offset += 4)
            {
                bgra[offset] = 240;
                bgra[offset + 1] = 20;
                bgra[offset + 2] = 20;
                bgra[offset + 3] = 255;
            }
            // Only one call can receive index 3, so Ready completes exactly once.
            if (index == 3)
            {
                Ready.TrySetResult();
            }
            return true;
        }

        public void Dispose() { }
    }
}

/// <summary>
/// Checks ordering, reentrancy, cross-process waiting and timeouts of the image-open request queue.
/// </summary>
internal static class SelfTestOpenRequests
{
    internal static bool TryRun(string[] args)
    {
        // The list pattern requires exactly four arguments; this sender mode is what
        // CheckProcessesAsync launches in child processes.
        if (args is [_, string queue, string wake, string sentPath] && args[0] == "--selftest-open-request-send")
        {
            _ = SendAsync(queue, wake, sentPath);
            return true;
        }
        if (args is not { Length: 2 } || args[0] != "--selftest-open-requests")
        {
            return false;
        }
        _ = RunAsync(args[1]);
        return true;
    }

    /// <summary>
    /// Sends one request with a 5 s limit. On failure, the exception text goes into the queue
    /// folder and the exit code becomes 1, which the parent reads.
    /// </summary>
    private static async Task SendAsync(string queue, string wake, string path)
    {
        int code = 0;
        try
        {
            await new Services.ImageOpenRequests(queue).SendAsync(path, wake, TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            code = 1;
            // The error file is named after the request, for example child-A.png.error.
            File.WriteAllText(Path.Combine(queue, path + ".error"), ex.ToString());
        }
        Application.Current.Shutdown(code);
    }

    private static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        int code = 1;
        List<string> report = [];
        try
        {
            Services.ImageOpenRequests requests = new(Path.Combine(folder, "queue"));
            requests.Publish("A.png");
            requests.Publish("B.png");
            List<string> delivered = [];
            // Drain hands every pending request to the callback; they must arrive in publish
            // order.
            requests.Drain(delivered.Add);
            if (!delivered.SequenceEqual(["A.png", "B.png"]))
            {
                throw new InvalidOperationException("Concurrent pending image opens lost or reordered a request: " + string.Join(",", delivered));
            }
            report.Add("All pending image opens are delivered in order: PASS");

            // Nested case: the callback publishes again and calls Drain from inside a Drain. The
            // inner call must not invoke its handler (which throws), and the outer call must go on
            // to deliver nested.png after outer.png.
            requests.Publish("outer.png");
            requests.Drain(path =>
            {
                delivered.Add(path);
                if (path == "outer.png")
                {
                    requests.Publish("nested.png");
                    requests.Drain(_ => throw new InvalidOperationException("A nested wake reentered document replacement."));
                }
            });
            // TakeLast(2) because A.png and B.png are still at the front of the list.
            if (!delivered.TakeLast(2).SequenceEqual(["outer.png", "nested.png"]))
            {
                throw new InvalidOperationException("Nested wakes did not preserve request ordering.");
            }
            report.Add("Nested modal wakes serialize replacement prompts and deliver later requests: PASS");

            await CheckProcessesAsync(folder, report);
            bool timedOut = false;
            try
            {
                // Uses a queue with no listener and a random wake name that nothing created, with
                // a 150 ms limit. Only TimeoutException counts as a pass; any other exception
                // reaches the outer catch and fails the run.
                await new Services.ImageOpenRequests(Path.Combine(folder, "unavailable")).SendAsync(
                    "queued.png", $@"Local\ZalvoDor-test-missing-{Guid.NewGuid():N}",
                    TimeSpan.FromMilliseconds(150));
            }
            catch (TimeoutException)
            {
                timedOut = true;
            }
            if (!timedOut)
            {
                throw new InvalidOperationException("Unavailable receiver reported delivery success.");
            }
            report.Add("Unavailable receiver returns a bounded explicit delivery failure: PASS");
            code = 0;
        }
        catch (Exception ex)
        {
            report.Add(ex.ToString());
        }
        File.WriteAllLines(Path.Combine(folder, "open-requests-report.txt"), report);
        Application.Current.Shutdown(code);
    }

    /// <summary>
    /// Launches two sender processes before any listener exists. Both must block until the listener
    /// delivers their requests in launch order.
    /// </summary>
    private static async Task CheckProcessesAsync(string folder, List<string> report)
    {
        string queue = Path.Combine(folder, "process-queue");
        // Local\ places the named event in the session namespace; the GUID keeps it unique per
        // run.
        string wakeName = $@"Local\ZalvoDor-test-{Guid.NewGuid():N}";
        Services.ImageOpenRequests requests = new(queue);
        List<string> delivered = [];

        // Relaunches this executable in sender mode. ArgumentList passes each value as a separate
        // argument, so paths containing spaces stay intact.
        Process Start(string path)
        {
            ProcessStartInfo info = new(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (string value in new[] { "--selftest-open-request-send", queue, wakeName, path })
            {
                info.ArgumentList.Add(value);
            }
            return Process.Start(info) ?? throw new InvalidOperationException("Sender process failed to launch.");
        }

        // Polls up to 100 times, 20 ms apart (about 2 s), for at least count .request files. A
        // sender that exits first fails the check, because it should still be waiting for
        // acknowledgment.
        async Task WaitForRequestsAsync(int count, Process sender)
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                if (sender.HasExited)
                {
                    throw new InvalidOperationException("Sender exited before its atomic request was published: " + sender.ExitCode);
                }
                if (Directory.Exists(queue) && Directory.EnumerateFiles(queue, "*.request").Count() >= count)
                {
                    return;
                }
                await Task.Delay(20);
            }
            throw new TimeoutException("Sender did not publish its request.");
        }

        using Process first = Start("child-A.png");
        // Starting B only after A's file is visible fixes the queue order as A then B.
        await WaitForRequestsAsync(1, first);
        using Process second = Start("child-B.png");
        await WaitForRequestsAsync(2, second);
        // Both senders must still be running here, since nothing has acknowledged them yet.
        if (first.HasExited || second.HasExited)
        {
            throw new InvalidOperationException("A sender reported delivery before listener startup.");
        }

        using EventWaitHandle wake = new(false, EventResetMode.AutoReset, wakeName);
        // Each wake posts a Drain to the dispatcher, so delivery runs on the dispatcher thread
        // rather than inside the thread-pool callback.
        Action deliver = () => Application.Current.Dispatcher.BeginInvoke(() => requests.Drain(delivered.Add));
        // A repeating registration with no timeout: the callback fires on every signal until it is
        // unregistered.
        RegisteredWaitHandle listener = ThreadPool.RegisterWaitForSingleObject(
            wake, (_, _) => deliver(), null, Timeout.Infinite, false);
        try
        {
            // Picks up the requests queued before the wait was registered, which may never produce
            // a wake the listener sees.
            requests.Drain(delivered.Add);
            Task[] exits = [first.WaitForExitAsync(), second.WaitForExitAsync()];
            await Task.WhenAll(exits).WaitAsync(TimeSpan.FromSeconds(6));
            // Zero exit codes mean each sender received its acknowledgment; the delivered list
            // must also be exactly A then B.
            if (first.ExitCode != 0 || second.ExitCode != 0 || !delivered.SequenceEqual(["child-A.png", "child-B.png"]))
            {
                throw new InvalidOperationException("Delayed listener lost or reordered isolated-process image requests.");
            }
        }
        finally
        {
            // Unregistering stops further wake callbacks from touching this test's list.
            _ = listener.Unregister(null);
        }
        report.Add("Two isolated senders wait through delayed listener startup, receive delivery acknowledgments and retain FIFO order: PASS");
    }
}

/// <summary>
/// Runs synchronously, unlike the other self-tests, and returns true only after requesting
/// shutdown.
/// </summary>
internal static class SelfTestOutputFiles
{
    internal static bool TryRun(string[] args)
    {
        if (args.Length < 2 || args[0] != "--selftest-output-files")
        {
            return false;
        }

        // A fresh run folder keeps files from earlier runs out of the name and staging checks.
        string folder = Path.Combine(Path.GetFullPath(args[1]), $"run-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        int exit = 1;
        string report;
        try
        {
            // Two reservations of the same name must give different paths, and both files must
            // already exist on disk.
            string firstMovie = Services.OutputFiles.NextPath(folder, "capture.mp4");
            string secondMovie = Services.OutputFiles.NextPath(folder, "capture.mp4");
            if (firstMovie == secondMovie)
            {
                throw new InvalidOperationException("Two simultaneous outputs received the same path.");
            }
            if (!File.Exists(firstMovie) || !File.Exists(secondMovie))
            {
                throw new InvalidOperationException("The recording paths were not reserved on disk.");
            }

            string existingImage = Path.Combine(folder, "existing.png");
            File.WriteAllText(existingImage, "original");
            try
            {
                // The writer throws after one byte. The catch filter swallows only this simulated
                // message, and the original text must survive.
                Services.OutputFiles.WriteAtomic(existingImage, true, stream =>
                {
                    stream.WriteByte(1);
                    throw new IOException("Simulated interrupted write.");
                });
                // Reached only if WriteAtomic returned normally; this is not an IOException, so it
                // escapes to the outer catch.
                throw new InvalidOperationException("The interrupted write unexpectedly succeeded.");
            }
            catch (IOException failure) when (failure.Message == "Simulated interrupted write.")
            {
            }
            if (File.ReadAllText(existingImage) != "original")
            {
                throw new InvalidOperationException("An interrupted write changed the existing image.");
            }

            try
            {
                // With replace set to false, an existing target must cause an IOException. The
                // filter also requires unchanged content, otherwise the exception escapes and
                // fails the run.
                Services.OutputFiles.WriteAtomic(existingImage, false, stream => stream.WriteByte(2));
                throw new InvalidOperationException("A new-only write replaced an existing image.");
            }
            catch (IOException) when (File.ReadAllText(existingImage) == "original")
            {
            }

            Services.OutputFiles.WriteAtomic(existingImage, true, stream => stream.WriteByte(3));
            byte[] replace = File.ReadAllBytes(existingImage);
            // The list pattern requires the file to be exactly one byte, equal to 3.
            if (replace is not [3])
            {
                throw new InvalidOperationException("An explicit replacement did not publish its new content.");
            }

            // 24 parallel writes under one base name, each storing its index as the only byte. The
            // paths are compared case-insensitively, and 24 distinct first bytes show that no two
            // writes shared a file.
            System.Collections.Concurrent.ConcurrentBag<string> paths = [];
            Parallel.For(0, 24, index => paths.Add(Services.OutputFiles.WriteUnique(
                folder, "parallel.png", stream => stream.WriteByte((byte)index))));
            if (paths.Count != 24 || paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 24)
            {
                throw new InvalidOperationException("Concurrent image writes reused a path.");
            }
            if (paths.Select(path => File.ReadAllBytes(path)[0]).Distinct().Count() != 24)
            {
                throw new InvalidOperationException("Concurrent image writes lost content.");
            }

            string priorVideo = Path.Combine(folder, "video.mp4");
            File.WriteAllText(priorVideo, "prior");
            string recordingStage = Path.Combine(folder, "recording-stage");
            string completeRecording = Services.OutputFiles.NextPath(recordingStage, "recording.mp4");
            File.WriteAllText(completeRecording, "complete");
            // Publishing must leave the earlier video.mp4 alone, give the recording a new name
            // with its staged content, and remove the staged file.
            string publishedVideo = Services.OutputFiles.PublishUnique(
                completeRecording, folder, "video.mp4");
            if (publishedVideo == priorVideo || File.ReadAllText(priorVideo) != "prior" ||
                File.ReadAllText(publishedVideo) != "complete" || File.Exists(completeRecording))
            {
                throw new InvalidOperationException("A recording publication replaced an earlier video or left its staging file.");
            }
            // A non-recursive delete throws if anything is left in the stage folder, which fails
            // the run.
            Directory.Delete(recordingStage);

            // A 1x1 Bgra32 pixel with bytes B 0, G 0, R 255, A 255 and stride 4; Freeze makes it
            // immutable.
            System.Windows.Media.Imaging.BitmapSource image =
                System.Windows.Media.Imaging.BitmapSource.Create(
                    1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                    new byte[] { 0, 0, 255, 255 }, 4);
            image.Freeze();
            // For each extension, Save must throw NotSupportedException and leave the bytes 1, 2,
            // 3, 4 unchanged.
            foreach (string extension in new[] { ".gif", ".tif", ".tiff", ".bmp", ".webp" })
            {
                string unsupported = Path.Combine(folder, "preserve" + extension);
                byte[] original = [1, 2, 3, 4];
                File.WriteAllBytes(unsupported, original);
                bool rejected = false;
                try
                {
                    Services.ImageOutput.Save(image, unsupported, 95);
                }
                catch (NotSupportedException)
                {
                    rejected = true;
                }
                if (!rejected || !File.ReadAllBytes(unsupported).SequenceEqual(original))
                {
                    throw new InvalidOperationException("Unsupported image save changed the original: " + extension);
                }
            }

            string firstImage = Services.ImageOutput.SaveUnique(image, folder, "image.png", 95);
            string secondImage = Services.ImageOutput.SaveUnique(image, folder, "image.png", 95);
            if (firstImage == secondImage || !File.Exists(firstImage) || !File.Exists(secondImage))
            {
                throw new InvalidOperationException("Image saves did not use unique names.");
            }
            // Single-frame PNG and JPEG files must allow in-place saving.
            if (!Services.ImageOutput.CanSaveInPlace(firstImage))
            {
                throw new InvalidOperationException("A single-frame PNG cannot be saved in place.");
            }
            string jpeg = Path.Combine(folder, "image.jpg");
            Services.ImageOutput.Save(image, jpeg, 95);
            if (!Services.ImageOutput.CanSaveInPlace(jpeg))
            {
                throw new InvalidOperationException("A single-frame JPEG cannot be saved in place.");
            }
            // JPEG bytes under a .png name must be refused, so the decision cannot rest on the
            // extension alone.
            string mismatchedExtension = Path.Combine(folder, "mismatch.png");
            File.Copy(jpeg, mismatchedExtension);
            if (Services.ImageOutput.CanSaveInPlace(mismatchedExtension))
            {
                throw new InvalidOperationException("A JPEG with a PNG extension allows in-place saving.");
            }
            // A two-page TIFF written with the WPF encoder must be refused both under .tif and
            // under .png.
            string tiff = Path.Combine(folder, "two-pages.tif");
            System.Windows.Media.Imaging.TiffBitmapEncoder encoder = new();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using (FileStream writer = File.Create(tiff))
            {
                encoder.Save(writer);
            }
            byte[] originalTiff = File.ReadAllBytes(tiff);
            if (Services.ImageOutput.CanSaveInPlace(tiff))
            {
                throw new InvalidOperationException("A two-page TIFF allows in-place saving.");
            }
            string tiffNamedPng = Path.Combine(folder, "two-pages.png");
            File.Copy(tiff, tiffNamedPng);
            if (Services.ImageOutput.CanSaveInPlace(tiffNamedPng))
            {
                throw new InvalidOperationException("A two-page TIFF with a PNG extension allows in-place saving.");
            }
            // Loading the TIFF and exporting it to PNG must not alter the source file's bytes.
            Services.ImageOutput.Save(
                Services.ImageOutput.Load(tiff),
                Path.Combine(folder, "export.png"), 95);
            if (!File.ReadAllBytes(tiff).SequenceEqual(originalTiff))
            {
                throw new InvalidOperationException("Exporting a TIFF changed its source.");
            }

            // Any leftover staging file means a completed or failed write did not clean up.
            if (Directory.EnumerateFiles(folder, ".ZalvoDor-*.tmp").Any())
            {
                throw new InvalidOperationException("A completed or failed write left a staging file.");
            }
            report = "Output reservations, atomic replacement, concurrent unique writes, video publication, and image saves: PASS";
            exit = 0;
        }
        catch (Exception ex)
        {
            report = ex.ToString();
        }
        File.WriteAllText(Path.Combine(folder, "output-files-report.txt"), report, System.Text.Encoding.UTF8);
        Application.Current.Shutdown(exit);
        // Returning true tells the caller the arguments were handled, even though shutdown has
        // only been requested.
        return true;
    }
}
