/*
 * Runs a command-line self-test that drives a Recorder with a scripted frame grabber and a
 * counting video sink. It checks how the recorder handles failed grabs, capture exceptions, a
 * stalled sink, pause and resume, and stop. TryRun recognises the switch and starts RunAsync
 * without awaiting it. RunAsync runs the permanent-failure check, then Controls, then
 * QueuedCaptureFailure, one after another. It writes each PASS line, or the exception text, to
 * failed-frames-report.txt and shuts the app down with exit code 0 only if every phase passed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalvoDor.Capture;
using ZalvoDor.Native;
using ZalvoDor.Video;

namespace ZalvoDor.Shell
{
    internal static class SelfTestFailedFrames
    {
        internal static bool TryRun(string[] args)
        {
            // Takes exactly two arguments, the switch and then a folder; any other shape returns
            // false so the caller can continue its normal startup.
            if (args.Length != 2 || args[0] != "--selftest-failed-frames") return false;
            // The returned task is not awaited, so the outcome surfaces only through the report
            // file and the shutdown exit code.
            RunAsync(Path.GetFullPath(args[1]));
            return true;
        }

        private static async Task RunAsync(string folder)
        {
            Directory.CreateDirectory(folder);
            var report = new List<string>();
            // Stays 1 unless every phase below completes without throwing.
            int exit = 1;
            // With no callback, Grab returns true only on call 1, so every later grab fails.
            var grabber = new Frames();
            var sink = new Sink();
            var recorder = new Recorder(new Win32.RECT(0, 0, 2, 2), sink, 30, false,
                SoundSource.None, null, () => grabber);
            try
            {
                await recorder.StartAsync();
                // Polls for up to about 2 seconds (200 × 10 ms) until 12 grab attempts have
                // happened.
                for (int i = 0; i < 200 && grabber.Calls < 12; i++) await Task.Delay(10);
                report.Add($"calls={grabber.Calls}; distinct_buffers={grabber.DistinctBuffers}; encoded_frames={sink.Count}; failed={recorder.HasFailed}");
                // Only one grab ever succeeds, so at most two distinct arrays are expected. More
                // than two means failed grabs were given fresh buffers instead of reusing one.
                if (grabber.Calls < 12 || grabber.DistinctBuffers > 2)
                {
                    throw new InvalidOperationException("Failed frame grabs lost reusable buffers.");
                }
                // Gives the recorder up to another 2 seconds to flag the endless failures.
                for (int i = 0; i < 200 && !recorder.HasFailed; i++) await Task.Delay(10);
                if (!recorder.HasFailed)
                {
                    throw new InvalidOperationException("Permanent no-frame capture never reported failure.");
                }
                bool reported = false;
                // StopAsync must report the failure by throwing InvalidOperationException;
                // returning normally counts as a test failure.
                try { await recorder.StopAsync(); }
                catch (InvalidOperationException) { reported = true; }
                // Exactly one encoded frame (the single successful grab) and exactly one
                // FinishAsync call are required.
                if (!reported || !recorder.IsFinalized || sink.Count != 1 || sink.Finished != 1)
                {
                    throw new InvalidOperationException("Capture failure lost valid content or reported a successful full recording.");
                }
                report.Add("permanent false returns reuse buffers, report failure and finalize partial video once PASS");
                await Controls(report);
                await QueuedCaptureFailure(report);
                exit = 0;
            }
            catch (Exception ex) { report.Add(ex.ToString()); }
            finally
            {
                // Stops the recorder if an assertion threw before it was stopped. Errors are
                // swallowed so the report is still written and the app still shuts down.
                if (!recorder.IsFinalized)
                {
                    try { await recorder.StopAsync(); }
                    catch { /* best-effort hermetic cleanup */ }
                }
                File.WriteAllLines(Path.Combine(folder, "failed-frames-report.txt"), report);
                App.Instance.Shutdown(exit);
            }
        }

        /// <summary>
        /// Runs three scenarios, each with its own grabber, sink and 60 fps recorder, and checks
        /// buffer bounds, the outcome, pause/resume and stop.
        /// </summary>
        private static async Task Controls(List<string> report)
        {
            foreach (var scenario in new[] { "transient", "exception", "full-queue" })
            {
                // Starts set for transient and exception, so AddFrame never blocks. For full-queue
                // it starts unset, so AddFrame blocks, the queue fills and the recorder has to
                // drop frames.
                using var release = new ManualResetEventSlim(scenario != "full-queue");
                // transient: call 1 succeeds, calls 2–12 fail, and calls from 13 on succeed.
                // exception: call 1 succeeds and call 2 throws IOException. full-queue: every call
                // succeeds.
                var frames = new Frames(call => scenario switch
                {
                    "transient" => call == 1 || call >= 13,
                    "exception" => call == 1 ? true
                        : throw new IOException("Synthetic capture error"),
                    _ => true,
                });
                var sink = new Sink(release);
                var recorder = new Recorder(new Win32.RECT(0, 0, 2, 2), sink, 60, false,
                    SoundSource.None, null, () => frames);
                try
                {
                    await recorder.StartAsync();
                    // Waits up to 300 × 5 ms for either a failure or 20 grab attempts.
                    for (int i = 0; i < 300 && !recorder.HasFailed &&
                                    frames.Calls < 20; i++)
                        await Task.Delay(5);
                    if (scenario == "exception")
                    {
                        bool failed = false;
                        try { await recorder.StopAsync(); }
                        catch (InvalidOperationException ex) when (ex.InnerException is IOException) { failed = true; }
                        // A single early failure must still end in one finalisation and no more
                        // than two buffers.
                        if (!failed || !recorder.IsFinalized || sink.Finished != 1 ||
                            frames.DistinctBuffers > 2)
                            throw new InvalidOperationException(
                                "Capture exception did not preserve ownership and report failure.");
                    }
                    else
                    {
                        // Recovering scenarios must not fail and must stay within 8 distinct
                        // buffers while running at least 20 grabs.
                        if (recorder.HasFailed || frames.Calls < 20 || frames.DistinctBuffers > 8)
                        {
                            throw new InvalidOperationException("Transient or queued recording lost bounded frame ownership.");
                        }
                        if (scenario == "full-queue" && recorder.Dropped == 0)
                        {
                            throw new InvalidOperationException("Full-queue fixture did not drop frames.");
                        }
                        recorder.Pause();
                        // The first delay lets any in-flight grab finish before the call count is
                        // sampled. The count must then stay still for another 60 ms.
                        await Task.Delay(40);
                        int calls = frames.Calls;
                        await Task.Delay(60);
                        if (frames.Calls != calls) throw new InvalidOperationException("Paused recorder kept grabbing.");
                        recorder.Resume();
                        // Polls up to about 500 ms for at least one new grab after Resume.
                        for (int i = 0; i < 100 && frames.Calls == calls; i++) await Task.Delay(5);
                        if (frames.Calls == calls) throw new InvalidOperationException("Recorder did not resume.");
                        // Must come before StopAsync. Otherwise each blocked AddFrame would wait 5
                        // seconds and then throw TimeoutException.
                        release.Set();
                        await recorder.StopAsync();
                        // At least two frames must reach the sink, covering frames grabbed after
                        // recovery or after the queue was released.
                        if (!recorder.IsFinalized || sink.Finished != 1 || sink.Count < 2)
                        {
                            throw new InvalidOperationException("Recovered or queued video was not finalized.");
                        }
                    }
                    report.Add(scenario + " bounded buffers, outcome, pause/resume and stop PASS");
                }
                finally
                {
                    // Set again so the sink never blocks the cleanup stop when an assertion
                    // aborted the scenario early.
                    release.Set();
                    if (!recorder.IsFinalized)
                    {
                        try { await recorder.StopAsync(); }
                        catch { /* best-effort drain if an assertion aborted before the outcome */ }
                    }
                }
            }
        }

        /// <summary>
        /// The sink is blocked from the start, so the six successful grabs pile up in the queue,
        /// and the seventh grab throws.
        /// </summary>
        private static async Task QueuedCaptureFailure(List<string> report)
        {
            using var release = new ManualResetEventSlim(false);
            var frames = new Frames(call =>
                call <= 6 ? true : throw new IOException("Synthetic capture error with queued frames"));
            var sink = new Sink(release);
            var recorder = new Recorder(new Win32.RECT(0, 0, 2, 2), sink, 60, false,
                SoundSource.None, null, () => frames);
            try
            {
                await recorder.StartAsync();
                for (int i = 0; i < 400 && !recorder.HasFailed; i++)
                    await Task.Delay(5);
                // Frames must equal 6, matching the six grabs that return true.
                if (!recorder.HasFailed || recorder.Frames != 6)
                    throw new InvalidOperationException("Queued capture-failure fixture did not reach its required schedule.");
                // Released only after the failure is seen, so the valid frames are still queued
                // when the capture error happens.
                release.Set();
                bool reported = false;
                try { await recorder.StopAsync(); }
                catch (InvalidOperationException ex) when (ex.InnerException is IOException) { reported = true; }
                // Every queued frame must be encoded, so Count equals Frames, while StopAsync
                // still reports the IOException as the inner cause.
                if (!reported || !recorder.IsFinalized || sink.Finished != 1 || sink.Count != recorder.Frames)
                    throw new InvalidOperationException($"Capture failure discarded queued valid frames: captured={recorder.Frames}, encoded={sink.Count}.");
                report.Add("capture exception drains all queued valid frames and reports partial failure PASS");
            }
            finally
            {
                release.Set();
                if (!recorder.IsFinalized)
                {
                    try { await recorder.StopAsync(); }
                    catch { /* primary fixture failure is reported by the caller path */ }
                }
            }
        }

        /// <summary>
        /// Scripted grabber that records every distinct buffer array it is given, so the tests can
        /// check buffer reuse.
        /// </summary>
        private sealed class Frames : IFrameGrabber
        {
            private readonly Func<int, bool>? _grab;
            private int _calls;
            /// <summary>
            /// HashSet&lt;byte[]&gt; compares by reference, so it counts distinct arrays, not
            /// distinct contents. It is locked because Grab and DistinctBuffers can run on
            /// different threads.
            /// </summary>
            private readonly HashSet<byte[]> _buffers = new();
            public Frames(Func<int, bool>? grab = null) => _grab = grab;
            public int Width => 2;
            public int Height => 2;
            public int Calls => Volatile.Read(ref _calls);
            public int DistinctBuffers { get { lock (_buffers) return _buffers.Count; } }
            public bool Grab(byte[] buffer)
            {
                lock (_buffers) _buffers.Add(buffer);
                // Produces a 1-based call number that the scripted callback uses to decide
                // success, failure or an exception.
                int call = Interlocked.Increment(ref _calls);
                return _grab?.Invoke(call) ?? call == 1;
            }
            public void Dispose() { }
        }

        private sealed class Sink : IVideoSink
        {
            private readonly ManualResetEventSlim? _release;
            private int _count;
            public Sink(ManualResetEventSlim? release = null) => _release = release;
            public int Count => Volatile.Read(ref _count);
            public int Finished { get; private set; }
            public Task StartAsync(int width, int height, int fps) => Task.CompletedTask;
            public void AddFrame(byte[] frame, TimeSpan timestamp)
            {
                // When a release event is given, each frame waits up to 5 seconds for it. A
                // timeout throws instead of counting the frame.
                if (_release != null && !_release.Wait(TimeSpan.FromSeconds(5)))
                    throw new TimeoutException("Synthetic sink was not released.");
                Interlocked.Increment(ref _count);
            }
            public Task FinishAsync(TimeSpan duration) { Finished++; return Task.CompletedTask; }
            public void Dispose() { }
        }
    }
}
