/*
 * Runs one named scenario ("device", "part" or "success") in a separate process. It checks that
 * MonitorGrabber gives back the COM references it takes on a Direct3D 11 device and context. Each
 * device request to the grabber adds one reference, and the counts are compared before and after
 * the attempt, once finalizers have run. The outcome goes to report.txt, and the app shuts down
 * with exit code 0 or 1.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ZalvoDor.Capture;
using ZalvoDor.Native;
using Win32 = ZalvoDor.Native.Win32;

namespace ZalvoDor.Shell;

/// <summary>Exercises capture native release paths in a fresh process.</summary>
internal static class SelfTestCaptureLifetime
{
    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(
        nint adapter, int driverType, nint software, uint flags,
        nint featureLevels, uint featureLevelCount, uint sdkVersion,
        out nint device, out int featureLevel, out nint context);

    /// <summary>
    /// Expects exactly the switch, an output folder and a scenario name. Settings are redirected
    /// before the test starts, and the call returns without awaiting it.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (args.Length != 3 || args[0] != "--selftest-capture-lifetime")
        {
            return false;
        }
        var root = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(root);
        Settings.UseFolder(Path.Combine(root, "settings"));
        RunAsync(root, args[2]);
        return true;
    }

    private static async Task RunAsync(string dir, string scenario)
    {
        var log = new StringBuilder();
        var exit = 0;
        try
        {
            // The capture work runs on a thread-pool thread, not the UI thread, and an exception
            // from it sets exit code 1.
            await Task.Run(() => CheckFailedCreation(log, scenario));
            log.AppendLine("result=ok");
        }
        catch (Exception error)
        {
            log.AppendLine("result=error " + error);
            exit = 1;
        }
        File.WriteAllText(Path.Combine(dir, "report.txt"), log.ToString());
        System.Windows.Application.Current.Shutdown(exit);
    }

    /// <summary>
    /// AddRef returns the new count, so one is subtracted to get the count held before the call.
    /// For example, if AddRef returns 3, then 2 references were held. The added reference is
    /// released at once.
    /// </summary>
    private static int References(nint pointer)
    {
        var count = Marshal.AddRef(pointer) - 1;
        Marshal.Release(pointer);
        return count;
    }

    /// <summary>Forces a later monitor to fail after an earlier one succeeds.</summary>
    private static void CheckFailedCreation(StringBuilder log, string scenario)
    {
        if (scenario != "device" && scenario != "part" && scenario != "success")
        {
            throw new ArgumentException("Unknown lifetime scenario.");
        }
        if (!WindowCapture.IsSupported)
        {
            throw new InvalidOperationException("Windows Graphics Capture is unavailable.");
        }
        var monitors = FrozenDesktop.EnumerateMonitors();
        if (monitors.Count == 0)
        {
            throw new InvalidOperationException("No monitor is available for the fixture.");
        }

        // The default source is a 2×2 rectangle 100 px past the rightmost monitor edge. With
        // maxRight 1920 it is (2020, 0, 2022, 2), outside every enumerated monitor, and the
        // "device" scenario uses it.
        var maxRight = monitors.Max(monitor => monitor.Bounds.Right);
        var source = new Win32.RECT(maxRight + 100, 0, maxRight + 102, 2);
        var requestedSecondMonitor = false;
        // These scenarios use a 2×2 rectangle at the top-left corner of the first monitor.
        if (scenario == "part" || scenario == "success")
        {
            source = new Win32.RECT(
                monitors[0].Bounds.Left,
                monitors[0].Bounds.Top,
                monitors[0].Bounds.Left + 2,
                monitors[0].Bounds.Top + 2);
        }

        // Prefer hardware, falling back to WARP.
        var created = D3D11CreateDevice(
            nint.Zero, 1, nint.Zero, 0x20u, nint.Zero, 0,
            7, out var device, out _, out var context);
        // A negative HRESULT means creation failed, so the call is retried with driver type 5, and
        // any remaining failure is thrown by ThrowExceptionForHR.
        if (created < 0)
        {
            created = D3D11CreateDevice(
                nint.Zero, 5, nint.Zero, 0x20u, nint.Zero, 0,
                7, out device, out _, out context);
        }
        Marshal.ThrowExceptionForHR(created);
        try
        {
            var allocations = 0;
            var deviceBefore = References(device);
            var contextBefore = References(context);
            // The flag is set only when the grabber resumes enumeration after the first monitor,
            // meaning it asked for a second one. The second one is a copy of the first with a zero
            // handle.
            IEnumerable<MonitorBounds> PartialMonitors()
            {
                yield return monitors[0];
                requestedSecondMonitor = true;
                // A valid enumerator can return a handle that became
                // unusable before WGC initialization.
                yield return monitors[0] with { Handle = IntPtr.Zero };
            }
            // The factory counts each call and adds one reference to both the device and the
            // context. This makes the grabber the owner of those references, which it must
            // release.
            using var grabber = MonitorGrabber.TryCreate(
                source,
                false,
                () =>
                {
                    allocations++;
                    Marshal.AddRef(device);
                    Marshal.AddRef(context);
                    return (device, context);
                },
                scenario == "part"
                    ? new Func<IEnumerable<MonitorBounds>>(PartialMonitors)
                    : null);
            // A 2×2 Bgra frame needs 2 × 2 × 4 = 16 bytes. A frame is only grabbed in the success
            // scenario.
            var normalFrame = scenario == "success" && grabber?.Grab(new byte[16]) == true;
            if (scenario == "success")
            {
                // Exercise the normal successful-capture cleanup path too.
                grabber?.Dispose();
            }
            // Collecting, waiting for finalizers and collecting again lets any references held by
            // objects that are no longer reachable be released before the counts are read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            var deviceAfter = References(device);
            var contextAfter = References(context);
            log.AppendLine(
                $"fallback_null={grabber == null} allocations={allocations} " +
                $"device_refs={deviceBefore}->{deviceAfter} " +
                $"context_refs={contextBefore}->{contextAfter}");
            if (scenario == "part")
            {
                log.AppendLine($"first_monitor_initialized={requestedSecondMonitor}");
            }
            // The native allocation must otherwise reach creation.
            if (scenario == "part" && !requestedSecondMonitor)
            {
                throw new InvalidOperationException("The fixture failed before its first monitor initialized.");
            }
            if (scenario == "success")
            {
                log.AppendLine($"normal_frame_captured={normalFrame}");
            }
            // To pass, the success scenario needs a frame, and the other scenarios need a null
            // grabber. In every scenario the factory must have run exactly once, and both
            // reference counts must be back to their starting values.
            if ((scenario == "success" ? !normalFrame : grabber != null) ||
                allocations != 1 ||
                deviceBefore != deviceAfter ||
                contextBefore != contextAfter)
            {
                throw new InvalidOperationException("Failed monitor creation retained native COM ownership.");
            }
        }
        finally
        {
            // These releases drop the references created by D3D11CreateDevice itself.
            Marshal.Release(context);
            Marshal.Release(device);
        }
    }
}
