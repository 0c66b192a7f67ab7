/*
 * Passes image paths from a newly launched process to a running one through a folder of request
 * files. SendAsync publishes a request, signals a named wake event and polls for a matching .ack
 * file. On the other side, Drain takes requests in name order, writes the ack, opens the path and
 * then deletes the request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoDor.Services;

internal sealed class ImageOpenRequests(string folder)
{
    public bool IsDraining { get; private set; }
    public bool HasPending => Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.request").Any();

    public string Publish(string path)
    {
        _ = Directory.CreateDirectory(folder);
        // Ticks padded to 19 digits make ordinal name order match publish order, and the GUID
        // separates requests made within the same tick.
        var request = Path.Combine(folder, $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}.request");
        OutputFiles.WriteAtomic(request, false, stream => stream.Write(Encoding.UTF8.GetBytes(path)));
        return request;
    }

    public void Drain(Action<string> open)
    {
        if (IsDraining || !Directory.Exists(folder)) return;
        IsDraining = true;
        try
        {
            // At most 64 requests are handled per call. IsDraining stops a call made from inside
            // open from re-entering the loop.
            for (int n = 0; n < 64; ++n)
            {
                var request = Directory.EnumerateFiles(folder, "*.request").Order(StringComparer.Ordinal).FirstOrDefault();
                if (request is null) return;
                var path = File.ReadAllText(request);
                // Writing the complete ACK before deleting its input lets the sender see that the request was accepted.
                OutputFiles.WriteAtomic(request + ".ack", true, stream => stream.Write("delivered"u8));
                open(path);
                // The request is deleted only after open returns, so a request whose open throws
                // stays queued.
                File.Delete(request);
            }
        }
        finally { IsDraining = false; }
    }

    public async Task SendAsync(string path, string wakeName, TimeSpan timeout)
    {
        var request = Publish(path); var clock = Stopwatch.StartNew();
        while (clock.Elapsed < timeout)
        {
            if (File.Exists(request + ".ack")) { File.Delete(request + ".ack"); return; }
            try { using var wake = EventWaitHandle.OpenExisting(wakeName); wake.Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
            await Task.Delay(50);
        }

        // The request file is not removed on timeout, so a later Drain can still deliver it.
        throw new TimeoutException("The image request remains queued, but the running ZalvoDor did not confirm delivery in time.");
    }
}
