/*
 * Runs the recording self-tests chosen on the command line. Each test drives VideoController,
 * Recorder, Mp4Encoder or AudioDownmix with scriptable test doubles: synthetic frame grabbers,
 * sinks that block or fail on cue, and audio devices that gate or fail their Stop. It then checks
 * how many times restore callbacks, warnings, finishes and disposals happened and whether output
 * files are left. Every test writes a report file into the test directory and shuts the
 * application down with exit code 0 if it passed and 1 if it did not. VideoSettings is shared
 * static state, so a setting made by one sub-test stays in effect for the next one unless it is
 * set again.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Capture;
using static ZalvoDor.Native.Win32;
using ZalvoDor.Services;
using ZalvoDor.Video;

namespace ZalvoDor.Shell;

static class SelfTestRecordingSafety
{
   /// <summary>
   /// SendMessageW is synchronous: it returns only after the tray window has handled the message.
   /// Because of this, the context menu already exists when the search for it runs right after the
   /// call.
   /// </summary>
   [DllImport("user32.dll", EntryPoint = "SendMessageW")]
   private static extern nint SendTrayMessage(nint window, int message, nint wParam, nint lParam);

   /// <summary>
   /// Returns false when the arguments are not a self-test switch, and true once a test has been
   /// started. The chosen test runs as a discarded task and ends by calling Shutdown itself, so the
   /// return value only reports that the arguments were used.
   /// </summary>
   public static bool TryRun(string[] args)
   {
      if (SelfTestMp4Timing.TryRun(args))
         return true;
      // At least two arguments are required: the switch and a directory. For example,
      // "--selftest-audio-downmix out" passes this check, while a lone switch with no directory
      // returns false. "--selftest-recording-safety" has no branch of its own and reaches RunAsync
      // through the final else.
      if (args.Length < 2 || args[0] is not ("--selftest-recording-safety" or "--selftest-recording-fault" or "--selftest-recording-restore")
         and not ("--selftest-audio-downmix" or "--selftest-recording-commands" or "--selftest-audio-fault" or "--selftest-recording-countdown")
         and not "--selftest-mp4-fault")
         return false;
      // The directory is resolved to a full path once, so every later Path.Combine and report
      // write uses the same absolute location.
      var dir = Path.GetFullPath(args[1]);
      Directory.CreateDirectory(dir);
      // Settings is pointed at a settings subfolder of the test directory before the kit is
      // initialized.
      Settings.UseFolder(Path.Combine(dir, "settings"));
      App.InitializeKit();
      if (args[0] is "--selftest-recording-fault")
         _=RunFaultAsync(dir);
      else if (args[0] is "--selftest-recording-restore")
         _=RunRestoreAsync(dir);
      else if (args[0] is "--selftest-audio-downmix")
         _=RunDownmixAsync(dir);
      else if (args[0] is "--selftest-recording-commands")
         _=RunCommandsAsync(dir);
      else if (args[0] is "--selftest-audio-fault")
         _=RunAudioFaultAsync(dir);
      else if (args[0] is "--selftest-recording-countdown")
         _=RunCountdownAsync(dir);
      else if (args[0] is "--selftest-mp4-fault")
         _=RunMp4FaultAsync(dir);
      else
         _=RunAsync(dir);
      return true;
   }

   /// <summary>
   /// Runs the same scenario twice, first with recording active and then paused. The MP4 transcode
   /// task is completed with an injected IOException. Without any Stop call, the recording must end
   /// within 1.5 s, report that message as its only warning, dispose the frame grabber once, run
   /// the restore callback once, and leave no new window or output file. The test then goes on to
   /// the queue-saturation check.
   /// </summary>
   private static async Task RunMp4FaultAsync(string dir)
   {
      int code=1;
      List<string> report=[];
      try
      {
         // With Countdown off, StartAsync goes straight into recording. With no sound, no audio
         // source feeds the encoder.
         VideoSettings.Format="mp4";
         VideoSettings.Sound=SoundSource.None;
         VideoSettings.Notify=VideoSettings.CopyFile=VideoSettings.Countdown=false;
         foreach (var paused in new[] { false, true })
         {
            Mp4Encoder? sink=null;
            // RunContinuationsAsynchronously keeps the encoder's continuations from running inline
            // on this thread when SetException is called.
            var transcode=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var frames=new SyntheticVideoFrames();
            List<string> warnings=[];
            int restores=0;
            // Each pass gets its own output folder, so the file check sees only this pass's
            // output.
            VideoSettings.OutputFolder=Path.Combine(dir, paused ? "paused" : "active");
            // This window snapshot is later compared by set difference to find any capture window
            // the fault left open.
            var originalWindows=Application.Current.Windows.Cast<Window>().ToHashSet();
            using var tray=new TrayHost();
            // The factory stores the encoder it creates so that finally can dispose it. Each
            // warning message is collected so the test can check it is reported exactly once.
            var controller=new VideoController(tray, null, path=>sink=new Mp4Encoder(path, .1, 0, ()=>transcode.Task),
               ()=>frames, (_, message)=>warnings.Add(message));
            try
            {
               await controller.StartAsync(new RECT(100, 100, 164, 164), ()=>restores++);
               // Waiting for three grabs shows the capture loop is running before the fault is
               // injected.
               await frames.ThreeFrames.Task.WaitAsync(TimeSpan.FromSeconds(2));
               if (paused)
                  controller.TogglePause();
               var error=new IOException("Injected asynchronous MP4 failure.");
               var elapsed=Stopwatch.StartNew();
               transcode.SetException(error);
               // Polls every 10 ms and gives up after 1500 ms. The recorded elapsed time is how
               // long the controller took to notice the fault.
               while (controller.IsRecording && elapsed.ElapsedMilliseconds<1500)
                  await Task.Delay(10);
               report.Add($"MP4 async fault paused={paused}: active={controller.IsRecording}, elapsed={elapsed.ElapsedMilliseconds} ms, warnings={warnings.Count}, disposals={frames.Disposals}");
               if (controller.IsRecording)
                  throw new InvalidOperationException("The MP4 transcoder fault stayed hidden until manual Stop.");
               // The warning must be exactly the injected message. The grabber must have been
               // disposed exactly once and the restore callback run once, and no video path may be
               // set.
               if (!warnings.SequenceEqual([error.Message]) || frames.Disposals!=1 || restores!=1 || controller.LastVideoPath is not null)
                  throw new InvalidOperationException("The MP4 fault did not preserve its error, release capture, or restore the editor exactly once.");
               if (Application.Current.Windows.Cast<Window>().Except(originalWindows).Any()
                  || Directory.EnumerateFiles(VideoSettings.OutputFolder, "*", SearchOption.AllDirectories).Any())
                  throw new InvalidOperationException("MP4 failure left capture chrome or a published output.");
               // A manual Stop after the fault must not report the warning again or restore a
               // second time.
               await controller.StopAsync(false);
               if (warnings.Count!=1 || restores!=1)
                  throw new InvalidOperationException("Repeated Stop repeated fault reporting or editor restoration.");
            }
            finally
            {
               // TrySetResult does nothing if the task is already faulted. If the test failed
               // before the fault was injected, it completes the transcode so nothing stays
               // waiting on it. Only then are the sink disposed and the controller
               // discard-stopped.
               transcode.TrySetResult();
               sink?.Dispose();
               await controller.StopAsync(true);
            }
         }
         report.Add("Asynchronous MP4 failure stops active and paused recording without manual Stop: PASS");
         await Mp4QueueFaultAsync(dir, report);
         code=0;
      }
      catch (Exception ex)
      {
         report.Add(ex.ToString());
      }
      // The report is written whether the test passed or failed. The exit code stays 1 unless
      // every step before code=0 completed.
      File.WriteAllLines(Path.Combine(dir, "mp4-fault-report.txt"), report);
      App.Instance.Shutdown(code);
   }

   /// <summary>
   /// Drives a 2x2 Mp4Encoder directly. Nine frames must produce exactly one dropped frame and no
   /// error, and then extra audio chunks are queued. Two thread-pool producers then make one more
   /// video call and one more audio call, which must still be blocked 50 ms later. A transcode
   /// fault must release both blocked calls within 750 ms with that same exception instance,
   /// without counting another dropped frame.
   /// </summary>
   private static async Task Mp4QueueFaultAsync(string dir, List<string> report)
   {
      var transcode=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      using var sink=new Mp4Encoder(Path.Combine(dir, "queue.mp4"), .1, 128000, ()=>transcode.Task);
      await sink.StartAsync(2, 2, 30);
      // 2*2*4 = 16 bytes is one BGRA frame of 2x2 pixels. The same all-zero buffer is reused for
      // every frame.
      var frame=new byte[2*2*4];
      // The timestamps are 0, 34, …, 272 ms. The check after this loop expects exactly one of
      // these nine frames to be dropped.
      for (int i=0; i<9; i++)
         sink.AddFrame(frame, TimeSpan.FromMilliseconds(i*34));
      if (sink.Dropped!=1 || sink.Error is not null)
         throw new InvalidOperationException("Ordinary queue saturation was mistaken for an encoder fault.");
      for (int i=0; i<400; i++)
         sink.AddAudio(new byte[4], TimeSpan.FromMilliseconds(i));
      var enteredVideo=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      var enteredAudio=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      var video=Task.Run(()=>Enter(()=>sink.AddFrame(frame, TimeSpan.FromSeconds(1)), enteredVideo));
      var audio=Task.Run(()=>Enter(()=>sink.AddAudio(new byte[4], TimeSpan.FromSeconds(1)), enteredAudio));
      try
      {
         // WaitAsync throws TimeoutException if either producer has not reached its call within 2
         // s.
         await Task.WhenAll(enteredVideo.Task, enteredAudio.Task).WaitAsync(TimeSpan.FromSeconds(2));
         // Enter signals just before it calls add. The 50 ms pause gives both calls time to block
         // before IsCompleted is checked.
         await Task.Delay(50);
         if (video.IsCompleted || audio.IsCompleted)
            throw new InvalidOperationException("The fault fixture did not fill both input queues.");
         var error=new IOException("Injected fault while both MP4 input queues are full.");
         var elapsed=Stopwatch.StartNew();
         transcode.SetException(error);
         // WhenAll yields each producer's returned Exception?. The != test compares references, so
         // it rejects both a null (the call returned normally) and any exception other than the
         // injected one.
         if ((await Task.WhenAll(video, audio).WaitAsync(TimeSpan.FromMilliseconds(750))).Any(failure=>failure!=error)
            || sink.Error!=error || sink.Dropped!=1)
            throw new InvalidOperationException("A failed MP4 producer lost the original error or counted failure as a dropped frame.");
         report.Add($"Full MP4 video/audio queues release both writers with the original failure in {elapsed.ElapsedMilliseconds} ms; ordinary saturation drops one frame: PASS");
      }
      finally
      {
         // Completes the transcode if it is still pending and disposes the sink, then waits for
         // both producers so neither outlives the test. Enter catches its own exception, so this
         // await does not throw.
         transcode.TrySetResult();
         sink.Dispose();
         await Task.WhenAll(video, audio);
      }
      // Signals that the thread has arrived, then returns the exception instead of throwing it.
      // This lets the caller compare exception instances.
      static Exception? Enter(Action add, TaskCompletionSource entered)
      {
         entered.TrySetResult();
         try
         {
            add();
            return null;
         }
         catch (Exception ex)
         {
            return ex;
         }
      }
   }

   /// <summary>
   /// The encoder factory always throws and counts attempts, so any real recording startup would
   /// show up as attempts above 0. For each countdown value 3, 2 and 1, the test clicks the
   /// countdown's Stop button. Startup must finish with no attempt, no open countdown window and no
   /// output file, and with one more restore each time. Last, Toggle(true) during startup must skip
   /// the countdown, making exactly one attempt that fails and restores.
   /// </summary>
   private static async Task RunCountdownAsync(string dir)
   {
      int code=1;
      List<string> report=[];
      var originalWindows=Application.Current.Windows.Cast<Window>().ToHashSet();
      using var tray=new TrayHost();
      int attempts=0, restores=0;
      var controller=new VideoController(tray, null, _=>
      { attempts++; throw new IOException("The countdown test refuses any recording startup."); });
      try
      {
         VideoSettings.OutputFolder=Path.Combine(dir, "videos");
         VideoSettings.Format="gif";
         VideoSettings.Countdown=true;
         VideoSettings.Notify=VideoSettings.CopyFile=false;
         Action done=()=>restores++;
         // Lists the windows created since the snapshot, meaning the countdown UI if it is
         // showing.
         Func<Window[]> countdown=()=>Application.Current.Windows.Cast<Window>().Except(originalWindows).ToArray();
         foreach (int seconds in new[] { 3, 2, 1 })
         {
            var startup=controller.StartAsync(new RECT(100, 100, 164, 164), done);
            // The expected text is the localized template formatted with the current value, so the
            // wait matches only that exact number.
            var text=string.Format(LocaleManager.Loc("Str_Rec_Starting"), seconds);
            var wait=Stopwatch.StartNew();
            // Walks the visual trees of the new windows every 10 ms until a TextBlock shows the
            // expected text, and fails after 4 s.
            while (!countdown().SelectMany(Visuals).OfType<TextBlock>().Any(t=>t.Text==text))
            {
               if (wait.Elapsed>TimeSpan.FromSeconds(4))
                  throw new TimeoutException("Countdown value did not appear: "+seconds);
               await Task.Delay(10);
            }
            // Single throws unless there is exactly one localized Stop button. RaiseEvent fires
            // its Click directly, without real mouse input.
            countdown().SelectMany(Visuals).OfType<Button>()
               .Single(b=>Equals(b.Content, LocaleManager.Loc("Str_Rec_Stop"))).RaiseEvent(new(ButtonBase.ClickEvent));
            await startup.WaitAsync(TimeSpan.FromSeconds(2));
            bool saved=Directory.Exists(VideoSettings.OutputFolder)
               && Directory.EnumerateFiles(VideoSettings.OutputFolder, "*", SearchOption.AllDirectories).Any();
            report.Add($"Stop at {seconds}: encoder attempts={attempts}, active={controller.IsRecording}, restores={restores}, windows={countdown().Count()}, output files={saved}");
            // Each canceled countdown restores once. After the values 3, 2 and 1 that makes
            // restores 1, 2 and 3, which equals 4 − seconds.
            if (attempts!=0 || controller.IsRecording || restores!=4-seconds || countdown().Any() || saved
               || controller.LastVideoPath is not null)
               throw new InvalidOperationException("Countdown Stop attempted recording instead of canceling startup.");
         }
         var shortcutStart=controller.StartAsync(new RECT(100, 100, 164, 164), done);
         // Toggle(true) is called while the countdown is running. The factory still throws, so
         // attempts rises to 1, the failed start restores a fourth time, and the controller does
         // not end up recording.
         controller.Toggle(true);
         await shortcutStart.WaitAsync(TimeSpan.FromSeconds(2));
         if (attempts!=1 || restores!=4 || controller.IsRecording || countdown().Any())
            throw new InvalidOperationException("The explicit recording shortcut no longer skips the countdown.");
         report.Add("Stop cancels at every countdown value; the shortcut still attempts immediate startup: PASS");
         code=0;
      }
      catch (Exception ex)
      {
         report.Add(ex.ToString());
      }
      finally
      {
         // Runs on every path, so a recording left active by a failed check is discarded before
         // the report is written and the application shuts down.
         await controller.StopAsync(true);
         File.WriteAllLines(Path.Combine(dir, "recording-countdown-report.txt"), report);
         App.Instance.Shutdown(code);
      }
   }

   /// <summary>
   /// Starts a GIF recording, then clicks Pause, Resume and the localized Cancel entry through the
   /// tray icon's context menu. Each entry must exist and show a shortcut text. After Cancel, the
   /// controller has up to 2 s (100 × 20 ms) to stop recording with no video path.
   /// </summary>
   private static async Task RunCommandsAsync(string dir)
   {
      int code=1;
      List<string> report=[];
      using TrayHost tray=new();
      var controller=new VideoController(tray);
      try
      {
         VideoSettings.OutputFolder=Path.Combine(dir, "videos");
         VideoSettings.Format="gif";
         VideoSettings.Notify=VideoSettings.CopyFile=VideoSettings.Countdown=false;
         await controller.StartAsync(new RECT(0, 0, 64, 64));
         void Click(string key)
         {
            // Sends the tray host's callback message with WM_CONTEXTMENU as lParam, which makes
            // the host open its context menu.
            SendTrayMessage(tray.Handle, TrayHost.CallbackMessage, 0, WM_CONTEXTMENU);
            // A ContextMenu opens in its own popup presentation source, so every current source is
            // searched instead of Application.Windows. Single requires exactly one open menu.
            var menu=PresentationSource.CurrentSources.Cast<PresentationSource>().Where(s=>s.RootVisual is not null)
               .SelectMany(s=>Visuals(s.RootVisual!)).OfType<ContextMenu>()
               .Single(m=>m.IsOpen);
            try
            {
               var item=menu.Items.OfType<MenuItem>().SingleOrDefault(i=>Equals(i.Header, LocaleManager.Loc(key)))
                  ?? throw new InvalidOperationException("Recording keyboard menu is missing "+key);
               if (string.IsNullOrEmpty(item.InputGestureText))
                  throw new InvalidOperationException("Recording action has no discoverable shortcut.");
               item.RaiseEvent(new(MenuItem.ClickEvent));
            }
            finally { menu.IsOpen=false; }
         }
         Click("Str_Rec_Pause");
         await Task.Delay(100);
         Click("Str_Rec_Resume");
         await Task.Delay(100);
         Click("Str_Rec_Cancel");
         for (int i=0; i<100 && controller.IsRecording; i++)
            await Task.Delay(20);
         if (controller.IsRecording || controller.LastVideoPath is not null)
            throw new InvalidOperationException("Keyboard-reachable Discard did not discard recording.");
         report.Add("Keyboard notification menu exposes Pause, Resume and Discard throughout a recording: PASS");
         code=0;
      }
      catch (Exception ex)
      {
         report.Add(ex.ToString());
      }
      finally
      {
         await controller.StopAsync(true);
         File.WriteAllLines(Path.Combine(dir, "recording-commands-report.txt"), report);
         Application.Current.Shutdown(code);
      }
   }

   /// <summary>
   /// Runs synchronously and returns a completed task. Each case pins one frame of float samples,
   /// passes it to AudioDownmix.Frame with the given channel mask, and requires both outputs to be
   /// within 1e-5 of the expected values.
   /// </summary>
   private static Task RunDownmixAsync(string dir)
   {
      void Check(float[] samples, uint mask, float left, float right, string name)
      {
         // Pinning keeps the array from moving while AudioDownmix.Frame reads it through a raw
         // address. The handle is freed in finally.
         var pin=GCHandle.Alloc(samples, GCHandleType.Pinned);
         try
         {
            var frame=AudioDownmix.Frame(pin.AddrOfPinnedObject(), 0, samples.Length, 32, true, mask);
            if (Math.Abs(frame.left-left)>1e-5 || Math.Abs(frame.right-right)>1e-5)
               throw new InvalidOperationException($"{name}: expected {left},{right}; got {frame.left},{frame.right}.");
         }
         finally { pin.Free(); }
      }
      List<string> report=[];
      int code=1;
      try
      {
         // 0x3F sets the six lowest mask bits. 0x63F sets those six plus 0x200 and 0x400.
         const uint FRONT_6=0x3F, FRONT_8=0x63F;
         // A center value of 1 must come out as √0.5 ≈ 0.7071 on both sides. A single rear or side
         // channel at 1 must give 0.7071 on its own side only.
         Check([0,0,1,0,0,0], FRONT_6, MathF.Sqrt(.5f), MathF.Sqrt(.5f), "5.1 center");
         Check([0,0,0,0,1,0], FRONT_6, MathF.Sqrt(.5f), 0, "5.1 rear left");
         Check([0,0,0,0,0,1], FRONT_6, 0, MathF.Sqrt(.5f), "5.1 rear right");
         Check([0,0,0,0,0,0,1,0], FRONT_8, MathF.Sqrt(.5f), 0, "7.1 side left");
         Check([0,0,0,0,0,0,0,1], FRONT_8, 0, MathF.Sqrt(.5f), "7.1 side right");
         // With mask 0, one sample of 0.5 goes to both sides. Mask 0b11 passes the two samples
         // through unchanged, including the negative right value.
         Check([.5f], 0, .5f, .5f, "mono");
         Check([.25f, -.5f], 0b11, .25f, -.5f, "stereo");
         // The fourth channel (LFE) at 1 must give 0.5 on each side. With all six channels at 1,
         // the output must be exactly 1 on both sides and no higher.
         Check([0,0,0,1,0,0], FRONT_6, .5f, .5f, "LFE");
         Check([1,1,1,1,1,1], FRONT_6, 1f, 1f, "clipping control");
         report.Add("Mono, stereo, 5.1 center/rear/LFE, 7.1 sides and clipping retain expected stereo samples: PASS");
         code=0;
      }
      catch (Exception ex)
      {
         report.Add(ex.ToString());
      }
         // The report is written and the application shut down before the completed task is
         // returned.
         File.WriteAllLines(Path.Combine(dir, "audio-downmix-report.txt"), report);
         Application.Current.Shutdown(code);
      return Task.CompletedTask;
   }

   /// <summary>
   /// Counts calls to restore callbacks on every way a recording can end. Through the capture
   /// picker, the editor's restore must not run while recording and must run once after two Stops.
   /// Discard, a canceled countdown and a failed startup must each add exactly one more call,
   /// bringing the total to 2, 3 and 4.
   /// </summary>
   private static async Task RunRestoreAsync(string dir)
   {
      int code=1;
      List<string> report=[];
      using TrayHost tray=new();
      var controller=new VideoController(tray);
      try
      {
         VideoSettings.OutputFolder=Path.Combine(dir, "videos");
         VideoSettings.Format="gif";
         VideoSettings.Notify=VideoSettings.CopyFile=VideoSettings.Countdown=false;
         // A zero delay lets the picker start recording as soon as Capture is clicked.
         CaptureSettings.DelaySeconds=0;
         int restored=0;
         // HideEditor returns the restore action. The checks below require that it stays uncalled
         // until the recording started from the picker has stopped.
         var capture=new CaptureController(tray, controller)
         {
            HideEditor=()=>Task.FromResult(new Action(()=>restored++)),
         };

         var picking=capture.StartVideo(false);
         // Waits up to 2 s (100 × 20 ms) for the capture bar to appear.
         for (int i=0; i<100 && !Application.Current.Windows.OfType<CaptureBar>().Any(); i++)
            await Task.Delay(20);
         var bar=Application.Current.Windows.OfType<CaptureBar>().Single();
         var combo=Visuals(bar).OfType<ComboBox>().Single();
         // Picks the monitor mode by its Tag, so the test does not depend on localized item text.
         combo.SelectedItem=combo.Items.OfType<ComboBoxItem>().Single(i=>Equals(i.Tag, CaptureMode.Monitor));
         Visuals(bar).OfType<Button>()
            .Single(b=>AutomationProperties.GetName(b)==LocaleManager.Loc("Str_Btn_Capture"))
            .RaiseEvent(new(ButtonBase.ClickEvent));
         await picking.WaitAsync(TimeSpan.FromSeconds(5));
         if (!controller.IsRecording || restored!=0)
            throw new InvalidOperationException("The editor restore callback ran while its subject was still recording.");
         await Task.Delay(150);
         // Two Stops in a row are used to prove the restore runs only once.
         await controller.StopAsync(false);
         await controller.StopAsync(false);
         if (restored!=1 || controller.IsRecording)
            throw new InvalidOperationException("Recording completion did not restore exactly once.");
         report.Add("Capture picker transfers editor restoration until recording completion, repeated Stop restores once: PASS");

         await controller.StartAsync(new RECT(0, 0, 64, 64), ()=>restored++);
         await Task.Delay(100);
         await controller.StopAsync(true);
         if (restored!=2)
            throw new InvalidOperationException("Discard did not restore once.");

         VideoSettings.Countdown=true;
         // Startup is not awaited here. The discard Stop arrives during the countdown, and then
         // startup is awaited until its cleanup has finished.
         var countdown=controller.StartAsync(new RECT(0, 0, 64, 64), ()=>restored++);
         await controller.StopAsync(true);
         await countdown;
         if (restored!=3)
            throw new InvalidOperationException("Countdown cancellation did not restore once.");
         VideoSettings.Countdown=false;

         // A separate controller whose encoder factory throws, so StartAsync takes the
         // startup-failure path.
         var failed=new VideoController(tray, null, _=>throw new IOException("Injected startup failure."));
         await failed.StartAsync(new RECT(0, 0, 64, 64), ()=>restored++);
         if (restored!=4 || failed.IsRecording)
            throw new InvalidOperationException("Startup failure did not restore once.");
         report.Add("Discard, canceled countdown and startup failure each restore exactly once: PASS");
         code=0;
      }
      catch (Exception ex)
      {
         report.Add(ex.ToString());
      }
      finally
      {
         // Closes any capture bar still open after a failed check before the controller is
         // stopped.
         foreach (var window in Application.Current.Windows.OfType<CaptureBar>().ToArray())
            window.Close();
         await controller.StopAsync(true);
         File.WriteAllLines(Path.Combine(dir, "recording-restore-report.txt"), report);
         Application.Current.Shutdown(code);
      }
   }

   /// <summary>
   /// Lazily walks a visual tree depth-first, yielding the root before its children. The child
   /// count is read again on each loop pass.
   /// </summary>
   private static IEnumerable<DependencyObject> Visuals(DependencyObject root)
   {
      yield return root;
      for (int i=0; i<VisualTreeHelper.GetChildrenCount(root); i++)
      foreach (var child in Visuals(VisualTreeHelper.GetChild(root, i)))
         yield return child;
   }

   /// <summary>
   /// FaultSink throws on the third frame. The controller must leave the recording state on its own
   /// and keep a GIF that decodes to at least one frame, finishing the sink exactly once. A Stop
   /// and PrepareForExitAsync started together afterwards must not finish the sink again.
   /// </summary>
   private static async Task RunFaultAsync(string dir)
   {
      int code=1;
      List<string> report=[];
      using TrayHost tray=new();
      FaultSink? sink=null;
      VideoSettings.OutputFolder=Path.Combine(dir, "videos");
      VideoSettings.Format="gif";
      VideoSettings.Notify=VideoSettings.CopyFile=VideoSettings.Countdown=false;
      // The factory stores the sink it creates, and the null check afterwards proves recording
      // went through this factory.
      var controller=new VideoController(tray, null, path => sink=new FaultSink(path));
      try
      {
         await controller.StartAsync(new RECT(0, 0, 64, 64));
         if (sink is null)
            throw new InvalidOperationException("Recording did not start through the sink boundary.");
         await sink.Failed.Task.WaitAsync(TimeSpan.FromSeconds(3));
         // Gives the controller up to 2 s to notice the fault.
         for (int i=0; i<100 && controller.IsRecording; i++)
            await Task.Delay(20);
         if (controller.IsRecording)
            throw new InvalidOperationException("Controller still appears active after a terminal encoder I/O failure.");
         string? path=controller.LastVideoPath;
         if (path is null || !File.Exists(path))
            throw new InvalidOperationException("The valid recording prefix was discarded.");
         using var stream=File.OpenRead(path);
         // OnLoad decodes the whole file immediately, so an unreadable prefix fails here.
         var decoder=BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
         if (decoder.Frames.Count<1 || sink.Finishes!=1)
            throw new InvalidOperationException("Fault recovery did not finalize a playable prefix exactly once.");
         var stops=new[] { controller.StopAsync(false), controller.PrepareForExitAsync() };
         await Task.WhenAll(stops);
         if (sink.Finishes!=1)
            throw new InvalidOperationException("Repeated stop finalized the sink again.");
         report.Add("Started recording reaches injected encoder I/O fault, leaves active state, retains decodable GIF, and finalizes once: PASS");
         code=0;
      }
      catch (Exception ex)
      {
         report.Add(ex.ToString());
      }
      finally
      {
         await controller.StopAsync(true);
         File.WriteAllLines(Path.Combine(dir, "recording-fault-report.txt"), report);
         Application.Current.Shutdown(code);
      }
   }

   /// <summary>
   /// Runs the sub-tests in order, and the first one to throw skips the rest.
   /// DiscardStillRemovesVideoAsync, ConcurrentStopWaitsAsync and ExitDuringCountdownAsync set only
   /// the output folder and countdown. They rely on the MP4 format, microphone sound, file name
   /// pattern and disabled notify/copy left by AudioFailureKeepsVideoAsync.
   /// </summary>
   private static async Task RunAsync(string dir)
   {
      List<string> report=[];
      int code=1;
      try
      {
         await StopCutsOffAudioAsync(report);
         await StopCutsOffAudioAsync(report, true);
         await AudioFailureKeepsVideoAsync(dir, report);
         await DiscardStillRemovesVideoAsync(dir, report);
         await ConcurrentStopWaitsAsync(dir, report);
         await ExitDuringCountdownAsync(dir, report);
         await FailedFinalizationStaysFailedAsync(report);
         code=0;
      }
      catch (Exception ex)
      {
         report.Add(ex.ToString());
      }
      File.WriteAllLines(Path.Combine(dir, "recording-safety-report.txt"), report);
      Application.Current.Shutdown(code);
   }

   /// <summary>
   /// Drives a Recorder directly with an encoder released from the start, so frames flow freely.
   /// After the first audio arrives, the test device is failed. HasFailed must turn true within 250
   /// ms; polling goes on to 2 s only to report the real delay. StopAsync must then throw while
   /// still finalizing the recorded prefix.
   /// </summary>
   private static async Task RunAudioFaultAsync(string dir)
   {
      int code=1;
      List<string> report=[];
      try
      {
         using var sink=new DelayedEncoder();
         sink.Release.Set();
         TestAudioDevice audio=new();
         var recorder=new Recorder(new RECT(0, 0, 64, 64), sink, 30, false, SoundSource.None,
            [audio]);
         await recorder.StartAsync();
         await sink.FirstAudio.Task.WaitAsync(TimeSpan.FromSeconds(3));
         if (recorder.HasFailed)
            throw new InvalidOperationException("The recording failed before the audio fault.");
         // Fail only sets the device's Error and calls nothing in the recorder. The 250 ms bound
         // therefore measures how soon the recorder reads that state.
         audio.Fail();
         var seen=Stopwatch.StartNew();
         while (!recorder.HasFailed && seen.ElapsedMilliseconds<2000)
            await Task.Delay(10);
         report.Add($"Audio fault visible after {seen.ElapsedMilliseconds} ms; failed={recorder.HasFailed}.");
         if (!recorder.HasFailed || seen.ElapsedMilliseconds>250)
            throw new InvalidOperationException("An audio device failure stayed hidden while recording continued.");
         Exception? failure=null;
         try { await recorder.StopAsync(); }
         catch (Exception ex) { failure=ex; }
         if (failure is null || !recorder.IsFinalized)
            throw new InvalidOperationException("The audio fault was not reported, or the recorded prefix was not finalized.");
         report.Add("Audio fault stops promptly and keeps the recorded part: PASS");
         code=0;
      }
      catch (Exception ex)
      {
         report.Add(ex.ToString());
      }
      File.WriteAllLines(Path.Combine(dir, "audio-fault-report.txt"), report);
      Application.Current.Shutdown(code);
   }

   /// <summary>
   /// DelayedEncoder blocks inside AddFrame until Release is set, so after the first frame the
   /// encoder cannot drain. Stop is started while it is blocked. 350 ms later the audio device must
   /// already be stopped and Elapsed must be frozen at its value when Stop was called. After the
   /// encoder is released, no recorded audio may end more than 1 ms past that cutoff. The paused
   /// variant pauses for 50 ms before stopping.
   /// </summary>
   private static async Task StopCutsOffAudioAsync(List<string> report, bool paused=false)
   {
      using var sink=new DelayedEncoder();
      TestAudioDevice audio=new();
      var recorder=new Recorder(new RECT(0, 0, 64, 64), sink, 30, false, SoundSource.None,
         [audio]);
      await recorder.StartAsync();
      Task? stop=null;
      try
      {
         await sink.FirstFrame.Task.WaitAsync(TimeSpan.FromSeconds(3));
         await sink.FirstAudio.Task.WaitAsync(TimeSpan.FromSeconds(3));
         if (paused)
         {
            recorder.Pause();
            await Task.Delay(50);
         }
         stop=recorder.StopAsync();
         // Read right after StopAsync is called, this value is the cutoff that the later audio and
         // clock checks compare against.
         var cutoff=recorder.Elapsed;
         await Task.Delay(350);
         var stoppedWhileDraining=audio.Stopped;
         var drainingElapsed=recorder.Elapsed;
         sink.Release.Set();
         await stop.WaitAsync(TimeSpan.FromSeconds(5));
         // FirstAudio was awaited, so at least one end time exists. DefaultIfEmpty only keeps Max
         // from throwing on an empty queue.
         var end=sink.AudioEnds.DefaultIfEmpty().Max();
         report.Add($"Stop cutoff {cutoff.TotalMilliseconds:F1} ms; last audio {end.TotalMilliseconds:F1} ms; draining clock {drainingElapsed.TotalMilliseconds:F1} ms; paused {paused}.");
         if (end>cutoff+TimeSpan.FromMilliseconds(1))
            throw new InvalidOperationException("Audio continued past Stop while the encoder drained.");
         if (!stoppedWhileDraining)
            throw new InvalidOperationException("The audio device stayed active while the encoder drained.");
         if (drainingElapsed!=cutoff)
            throw new InvalidOperationException("The recording clock continued after Stop.");
         report.Add("Stop freezes recording time and stops the audio device before encoder drain: PASS");
      }
      finally
      {
         // Unblocks the encoder on every path. If a check failed before Stop was started,
         // StopAsync is called here. Otherwise the pending stop is awaited so the recorder is not
         // left running.
         sink.Release.Set();
         if (stop is null)
            await recorder.StopAsync();
         else
            await stop;
      }
   }

   /// <summary>
   /// The audio device reports an error when stopped. A normal Stop must still publish the MP4, and
   /// the file must probe as 320x240 with a positive duration. The finally discards the recording
   /// only if it is still active.
   /// </summary>
   private static async Task AudioFailureKeepsVideoAsync(string dir, List<string> report)
   {
      VideoSettings.OutputFolder=Path.Combine(dir, "videos");
      VideoSettings.FileNamePattern="audio-failure";
      VideoSettings.Format="mp4";
      VideoSettings.Sound=SoundSource.Microphone;
      VideoSettings.Countdown=false;
      VideoSettings.Notify=false;
      VideoSettings.CopyFile=false;
      using TrayHost tray=new();
      TestAudioDevice audio=new() { FailOnStop=true };
      var controller=new VideoController(tray, [audio]);
      try
      {
         await controller.StartAsync(new RECT(0, 0, 320, 240));
         if (!controller.IsRecording)
            throw new InvalidOperationException("The test recording did not start.");
         await Task.Delay(350);
         await controller.StopAsync(false);
         string? path=controller.LastVideoPath;
         if (path is null || !File.Exists(path))
            throw new InvalidOperationException("An audio source error discarded the finalized recording.");
         var probe=SelfTestMp4Probe.Read(path, TimeSpan.Zero);
         if (probe.Width!=320 || probe.Height!=240 || probe.Duration<=TimeSpan.Zero)
            throw new InvalidOperationException("The retained recording could not be decoded.");
         report.Add($"Audio source failure retains a playable MP4: PASS ({new FileInfo(path).Length} bytes, {probe.Duration.TotalMilliseconds:F1} ms)");
      }
      finally
      {
         if (controller.IsRecording)
            await controller.StopAsync(true);
      }
   }

   /// <summary>
   /// Uses the same stop-time audio error, but with discard. No path may be set and the output
   /// folder must contain no file.
   /// </summary>
   private static async Task DiscardStillRemovesVideoAsync(string dir, List<string> report)
   {
      VideoSettings.OutputFolder=Path.Combine(dir, "discarded");
      using TrayHost tray=new();
      var controller=new VideoController(tray, [new TestAudioDevice() { FailOnStop=true }]);
      await controller.StartAsync(new RECT(0, 0, 320, 240));
      if (!controller.IsRecording)
         throw new InvalidOperationException("The discard test recording did not start.");
      await Task.Delay(350);
      await controller.StopAsync(true);
      if (controller.LastVideoPath is not null || Directory.EnumerateFiles(VideoSettings.OutputFolder, "*",
         SearchOption.AllDirectories).Any())
         throw new InvalidOperationException("Explicitly discarded video was retained after an audio error.");
      report.Add("Explicit discard still removes finalized video after an audio error: PASS");
   }

   /// <summary>
   /// The audio device signals when its Stop begins and then blocks on a gate, which parks the
   /// first StopAsync in the middle of finalization. A second StopAsync and PrepareForExitAsync
   /// started at that moment must not complete. After the gate opens, all three must finish within
   /// 10 s, exit must report true, and the video must exist at LastVideoPath.
   /// </summary>
   private static async Task ConcurrentStopWaitsAsync(string dir, List<string> report)
   {
      VideoSettings.OutputFolder=Path.Combine(dir, "concurrent-stop");
      using TrayHost tray=new();
      using ManualResetEventSlim gate=new();
      var entered=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      var controller=new VideoController(tray, [new TestAudioDevice() { StopGate=gate, StopEntered=entered }]);
      await controller.StartAsync(new RECT(0, 0, 320, 240));
      await Task.Delay(150);
      var first=controller.StopAsync(false);
      try
      {
         await entered.Task.WaitAsync(TimeSpan.FromSeconds(3));
         var second=controller.StopAsync(false);
         var exit=controller.PrepareForExitAsync();
         if (second.IsCompleted || exit.IsCompleted)
            throw new InvalidOperationException("A second Stop returned before finalization and publication completed.");
         gate.Set();
         await Task.WhenAll(first, second, exit).WaitAsync(TimeSpan.FromSeconds(10));
         if (!await exit)
            throw new InvalidOperationException("Successful publication blocked exit.");
         if (controller.IsRecording || controller.LastVideoPath is null || !File.Exists(controller.LastVideoPath))
            throw new InvalidOperationException("Stop completed without publishing the finalized video.");
         report.Add("Concurrent Stop waits for finalization and publication: PASS");
      }
      finally
      {
         // Opening the gate twice is harmless. Awaiting the first Stop keeps it from being still
         // blocked when the tray and gate are disposed at the end of the scope.
         gate.Set();
         await first;
      }
   }

   /// <summary>
   /// PrepareForExitAsync is called while startup is still counting down. It must wait until the
   /// countdown is canceled and startup has finished cleaning up, with no recording or video path
   /// left behind. Countdown is reset afterwards so the next sub-test starts immediately.
   /// </summary>
   private static async Task ExitDuringCountdownAsync(string dir, List<string> report)
   {
      VideoSettings.OutputFolder=Path.Combine(dir, "countdown-exit");
      VideoSettings.Countdown=true;
      using TrayHost tray=new();
      var controller=new VideoController(tray);
      var startup=controller.StartAsync(new RECT(0, 0, 320, 240));
      var ready=await controller.PrepareForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
      if (!ready || !startup.IsCompleted || controller.IsRecording || controller.LastVideoPath is not null)
         throw new InvalidOperationException($"Exit did not await countdown cancellation and startup cleanup: ready={ready}, startup={startup.Status}, recording={controller.IsRecording}, path={controller.LastVideoPath}.");
      await startup;
      VideoSettings.Countdown=false;
      report.Add("Exit during countdown waits for startup cleanup: PASS");
   }

   /// <summary>
   /// The encoder's FinishAsync returns a faulted task. StopAsync must throw, and the recorder must
   /// not report IsFinalized.
   /// </summary>
   private static async Task FailedFinalizationStaysFailedAsync(List<string> report)
   {
      using DelayedEncoder sink=new() { FailFinalization=true };
      sink.Release.Set();
      var recorder=new Recorder(new RECT(0, 0, 64, 64), sink, 30, false, SoundSource.None);
      await recorder.StartAsync();
      await sink.FirstFrame.Task.WaitAsync(TimeSpan.FromSeconds(3));
      Exception? failure=null;
      try { await recorder.StopAsync(); } catch (Exception ex) { failure=ex; }
      if (failure is null || recorder.IsFinalized)
         throw new InvalidOperationException("A failed encoder finalization was treated as a completed recording.");
      report.Add("Encoder finalization failure is not marked completed: PASS");
   }

   /// <summary>
   /// A 64x64 grabber that fills each buffer with 0xFF bytes and signals after its third grab. It
   /// throws ObjectDisposedException on any grab after Dispose. Dispose only increments a counter,
   /// so the test can check it was called exactly once.
   /// </summary>
   private sealed class SyntheticVideoFrames : IFrameGrabber
   {
      private int _grabs;
      private int _disposals;
      public int Width => 64;
      public int Height => 64;
      public int Disposals => Volatile.Read(ref _disposals);
      public TaskCompletionSource ThreeFrames { get; }=new(TaskCreationOptions.RunContinuationsAsynchronously);
      public bool Grab(byte[] bgra)
      {
         ObjectDisposedException.ThrowIf(Disposals!=0, this);
         Array.Fill(bgra, (byte)0xFF);
         // The count equals 3 on exactly one call. TrySetResult also tolerates a signal that has
         // already been set.
         if (Interlocked.Increment(ref _grabs)==3)
            ThreeFrames.TrySetResult();
         return true;
      }
      public void Dispose() => Interlocked.Increment(ref _disposals);
   }

   /// <summary>
   /// A sink that passes frames to a real GifEncoder. On the third frame it signals Failed and
   /// throws instead of writing, so the file keeps a two-frame prefix. Frames after that are
   /// written again. Audio is ignored, and Finishes counts FinishAsync calls.
   /// </summary>
   private sealed class FaultSink : IVideoSink
   {
      private readonly GifEncoder _inner;
      private int _frames;
      public FaultSink(string path)
      {
         _inner=new(path, 16, 1, false);
         Failed=new(TaskCreationOptions.RunContinuationsAsynchronously);
      }
      public int Finishes { get; private set; }
      public TaskCompletionSource Failed { get; }
      public Task StartAsync(int width, int height, int fps) => _inner.StartAsync(width, height, fps);
      public void AddFrame(byte[] bgra, TimeSpan timestamp)
      {
         if (++_frames==3)
         {
            Failed.TrySetResult();
            throw new IOException("Injected recording sink write failure.");
         }
         _inner.AddFrame(bgra, timestamp);
      }
      public void AddAudio(byte[] pcm, TimeSpan timestamp)
      {
      }
      public Task FinishAsync(TimeSpan duration)
      {
         Finishes++;
         return _inner.FinishAsync(duration);
      }
      public void Dispose() => _inner.Dispose();
   }

   /// <summary>
   /// An audio source whose Start and Drain do nothing, so the mix buffer is left untouched. Stop
   /// can signal that it was entered, block on a gate, mark the device stopped, and set a
   /// disconnect error when FailOnStop is set. Fail sets Error only if none is set yet, and Dispose
   /// runs Stop.
   /// </summary>
   private sealed class TestAudioDevice : IAudioCaptureSource
   {
      private bool _stopped;
      public bool Stopped => Volatile.Read(ref _stopped);
      public bool FailOnStop { get; init; }
      public ManualResetEventSlim? StopGate { get; init; }
      public TaskCompletionSource? StopEntered { get; init; }
      public Exception? Error { get; private set; }
      public void Start()
      {
      }
      public void Stop()
      {
         StopEntered?.TrySetResult();
         // A gate that is never opened still releases Stop after 15 s, because Wait with a timeout
         // returns false instead of throwing.
         StopGate?.Wait(TimeSpan.FromSeconds(15));
         Volatile.Write(ref _stopped, true);
         if (FailOnStop && Error is null)
            Error=new IOException("The synthetic audio device disconnected.");
      }
      public void Drain(int frames, float[] mix) { }
      public void Fail()
      {
         if (Error is null)
            Error=new IOException("The synthetic audio device was unplugged.");
      }
      public void Dispose() => Stop();
   }

   /// <summary>
   /// A sink whose AddFrame signals the first frame and then blocks until Release is set, throwing
   /// after 8 s. AddAudio records the end time of each chunk. FinishAsync either succeeds at once
   /// or fails, depending on FailFinalization.
   /// </summary>
   private sealed class DelayedEncoder : IVideoSink
   {
      public readonly TaskCompletionSource FirstFrame=new(TaskCreationOptions.RunContinuationsAsynchronously);
      public readonly TaskCompletionSource FirstAudio=new(TaskCreationOptions.RunContinuationsAsynchronously);
      public readonly ManualResetEventSlim Release=new();
      public readonly ConcurrentQueue<TimeSpan> AudioEnds=new();
      public bool FailFinalization { get; init; }
      public Task StartAsync(int width, int height, int fps) => Task.CompletedTask;
      public void AddFrame(byte[] bgra, TimeSpan timestamp)
      {
         FirstFrame.TrySetResult();
         if (!Release.Wait(TimeSpan.FromSeconds(8)))
            throw new TimeoutException("The test encoder was not released.");
      }
      public void AddAudio(byte[] pcm, TimeSpan timestamp)
      {
         // The chunk length is converted to time at 192000 bytes per second. For example, a 4-byte
         // chunk at 1 s ends at 1 s + about 20.8 µs.
         AudioEnds.Enqueue(timestamp+TimeSpan.FromSeconds(pcm.Length/192000.0));
         FirstAudio.TrySetResult();
      }
      public Task FinishAsync(TimeSpan duration) => FailFinalization
         ? Task.FromException(new IOException("The synthetic encoder could not finalize its output."))
         : Task.CompletedTask;
      public void Dispose() { }
   }
}
