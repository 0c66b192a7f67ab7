/*
 * Runs the editor-safety self-test for "--selftest-editor-safety", after first giving four other
 * self-tests the chance to claim the arguments. It points the encrypted library, settings, capture
 * library and screenshot folder into the report folder, then runs four checks in order. Two checks
 * cover image saving and reloading: current pixels, alpha, dimensions and DPI. Two cover the
 * collection strip: superseded delayed selections are dropped, and a disposed strip stops reacting
 * and can be collected. Each passed check appends a line to "editor-safety-report.txt", and the
 * exit code is 0 only if all four passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;

using TorriTor.Layout;
using ZalvoDor.Controls;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Proves that the editor saves and reloads the current image, and that
/// collection navigation ignores stale and delayed selection callbacks.
/// </summary>
internal static class SelfTestEditorSafety
{
    public static bool TryRun(string[] args)
    {
        // Each of these runners returns true when the arguments are its own. The first match wins,
        // and this test is tried last.
        if (SelfTestPrintWorkArea.TryRun(args)) return true;
        if (SelfTestOpenRequests.TryRun(args)) return true;
        if (SelfTestSaveSafety.TryRun(args)) return true;
        if (SelfTestCarouselPerspective.TryRun(args)) return true;
        if (args.Length != 2 || args[0] != "--selftest-editor-safety") return false;
        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder, "native"));
        Settings.UseFolder(Path.Combine(folder, "settings"));
        CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
        // Background work is turned off, so library changes made by the checks are not racing
        // separate background processing.
        CaptureLibrary.BackgroundWork = false;
        FolderCaptures.UseFolder(Path.Combine(folder, "screenshots"));
        App.InitializeKit();
        // Not awaited: the test continues on the WPF event loop and ends by shutting the app down
        // itself.
        _ = RunAsync(folder);
        return true;
    }

    private static async Task RunAsync(string folder)
    {
        var report = new List<string>();
        int code = 1;
        try
        {
            CheckImageReload(folder);
            report.Add("Loading an overwritten image reads current pixels and preserves alpha, dimensions and normalized DPI PASS");
            CheckAlpha(folder);
            report.Add("Annotated PNG preserves transparent, semitransparent and opaque pixels PASS");
            await CheckDelayedSelection();
            report.Add("Collection strip cancels superseded selections and opens the settled selection PASS");
            await CheckStripLifetime();
            report.Add("Disposed collection strip ignores queued updates and is collectible; active strip updates once PASS");
            code = 0;
        }
        catch (Exception ex) { report.Add(ex.ToString()); }
        // The catch above swallows every exception, so the library is always closed and the report
        // always written before shutdown.
        CaptureLibrary.Close();
        File.WriteAllLines(Path.Combine(folder, "editor-safety-report.txt"), report);
        App.Instance.Shutdown(code);
    }

    private static async Task CheckDelayedSelection()
    {
        if (!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
        // A one-pixel image with a stride of 4 bytes is enough to create library items. Only their
        // ids and order matter here.
        var pixels = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 255 },
            4);
        long aId = CaptureLibrary.AddNow(pixels, DateTime.Today, "region", "First");
        // Adds the second item one second later, giving the two items distinct capture times.
        long bId = CaptureLibrary.AddNow(pixels, DateTime.Today.AddSeconds(1), "region", "Second");
        var first = CaptureLibrary.Items().Single(i => i.Id == aId);
        var second = CaptureLibrary.Items().Single(i => i.Id == bId);
        var host = new DockHost { Side = DockSide.Top };
        var strip = new CollectionStrip(
            host, new Style(typeof(Slider)));
        host.Pane = strip;
        strip.Follow(first);
        // A manual measure and arrange at 700×300 builds the visual tree, so the CoverFlow inside
        // the strip can be found.
        host.Measure(new Size(700, 300)); host.Arrange(new Rect(0, 0, 700, 300));
        var flow = Descendants<CoverFlow>(strip).Single();
        var opened = new List<long>();
        strip.OpenRequested += i => opened.Add(i.Id);
        try
        {
            int FindIndex(CaptureItem item) =>
                flow.Items.ToList().FindIndex(i => i.Id == item.Id);

            // 1, A -> 2, B -> 3, A supersedes the unsettled B request.
            flow.SelectedIndex = FindIndex(second);
            // B is selected and then A at once, before B's delayed open can settle. After 350 ms
            // nothing may have opened, because A was already the current item.
            flow.SelectedIndex = FindIndex(first);
            await Task.Delay(350);
            if (opened.Count != 0) throw new InvalidOperationException("Returning from B to current A still opened B.");

            // 4, B -> 5 waits for stable current-task selection, then 6 opens.
            flow.SelectedIndex = FindIndex(second);
            // Selecting B alone and waiting must raise OpenRequested exactly once, with B's id.
            await Task.Delay(350);
            if (!opened.SequenceEqual(new[] { bId })) throw new InvalidOperationException("The settled selection did not open exactly once.");
        }
        finally
        {
            // Disposal and detaching run even when a check throws, so this strip does not react to
            // library changes made by later checks.
            if (strip is IDisposable disposable) disposable.Dispose();
            host.Pane = null;
        }
    }

    /// <summary>
    /// Walks the visual tree depth-first and lazily. A match's own descendants are still searched,
    /// so nested matches are also returned.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) yield return match;
            foreach (var nested in Descendants<T>(child)) yield return nested;
        }
    }

    private static async Task CheckStripLifetime()
    {
        var activeHost = new DockHost { Side = DockSide.Left };
        var active = new CollectionStrip(activeHost, new Style(typeof(Slider)));
        activeHost.Pane = active;
        int activeReloads = 0, retiredReloads = 0;
        active.SourceChanged += () => activeReloads++;
        // Builds, subscribes and disposes a second strip inside a separate method. Only a weak
        // reference to it is returned.
        var retired = RetireStrip(() => retiredReloads++);
        CaptureLibrary.CreateCollection("After closing");
        await Task.Delay(250);
        if (retiredReloads != 0) throw new InvalidOperationException($"The disposed strip reloaded {retiredReloads} times after closing.");
        // Two collections are created in total, one inside RetireStrip and one just above, so the
        // live strip must reload exactly twice. The disposed strip must not reload at all, not
        // even for the change queued before it was disposed.
        if (activeReloads != 2) throw new InvalidOperationException($"The active strip reloaded {activeReloads} times for two album changes.");

        // Changing the card colour and the folder-captures setting triggers more publisher
        // updates, which must not keep the disposed strip alive.
        CardColors.SetCard(Colors.DarkCyan);
        FolderCaptures.Enabled = false;
        // Up to three full collections, each with a 100 ms pause, give the strip a chance to be
        // reclaimed before it is declared retained.
        for (int attempt = 0; attempt < 3 && retired.IsAlive; attempt++)
        {
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            await Task.Delay(100);
        }
        if (retired.IsAlive) throw new InvalidOperationException("The disposed strip remains retained after publisher updates and collection.");
        if (active is IDisposable activeDisposable) activeDisposable.Dispose();
        activeHost.Pane = null;
    }

    /// <summary>
    /// NoInlining keeps the strip's local variables in this method's own stack frame, so the caller
    /// holds nothing but the weak reference.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference RetireStrip(Action reloaded)
    {
        var host = new DockHost { Side = DockSide.Left };
        var strip = new CollectionStrip(host, new Style(typeof(Slider)));
        host.Pane = strip;
        strip.SourceChanged += reloaded;
        CaptureLibrary.CreateCollection("Queued before closing");
        // Disposing twice checks that a repeated Dispose does not throw.
        if (strip is IDisposable disposable) { disposable.Dispose(); disposable.Dispose(); }
        host.Pane = null;
        return new WeakReference(strip);
    }

    private static void CheckImageReload(string folder)
    {
        string path = Path.Combine(folder, "reloaded.png");
        // Saved at 144 DPI. The reload below must report 96 DPI on both axes with the same 2×1
        // size.
        ImageOutput.SavePng(BitmapSource.Create(2, 1, 144, 144, PixelFormats.Bgra32, null,
            new byte[] { 255, 255, 255, 255, 0, 0, 255, 128 }, 8), path);
        AssertPixel(ImageOutput.Load(path), 0, 0, 255, 255, 255, 255, "Original image");
        // Overwrites the same path with a different first pixel. The reload must show the new
        // pixel, not the earlier result.
        ImageOutput.SavePng(BitmapSource.Create(2, 1, 144, 144, PixelFormats.Bgra32, null,
            new byte[] { 0, 0, 0, 255, 0, 0, 255, 128 }, 8), path);
        var reloaded = ImageOutput.Load(path);
        AssertPixel(reloaded, 0, 0, 0, 0, 0, 255, "Overwritten image");
        AssertPixel(reloaded, 1, 0, 0, 0, 255, 128, "Reloaded semitransparent pixel");
        if (reloaded.PixelWidth != 2 || reloaded.PixelHeight != 1 || reloaded.DpiX != 96 || reloaded.DpiY != 96)
            throw new InvalidOperationException("Reloading changed the image's pixel dimensions or normalized DPI.");
    }

    private static void CheckAlpha(string folder)
    {
        // Columns 0–3 stay transparent, columns 4–7 get alpha 128 and columns 8–11 alpha 255, each
        // with red at 255. For example, pixel (5,9) starts at byte (9×12+5)×4 = 452.
        var source = new byte[12 * 12 * 4];
        for (int y = 0; y < 12; y++)
            for (int x = 4; x < 12; x++)
            {
                int i = (y * 12 + x) * 4;
                source[i + 2] = 255; source[i + 3] = (byte)(x < 8 ? 128 : 255);
            }
        var image = BitmapSource.Create(12, 12, 96, 96, PixelFormats.Bgra32, null, source, 12 * 4);
        string path = Path.Combine(folder, "annotated-alpha.png");
        ImageOutput.SavePng(image, path);
        var document = new EditorDocument(ImageOutput.Load(path), path);
        // The redaction covers (1,1)–(11,4), so row 9 stays outside it, while (2,2) falls inside a
        // transparent column.
        document.Add(new ShapeAnnotation(ShapeKind.Redact, new Point(1, 1), new Point(11, 4), Colors.Black, 1, false));
        ImageOutput.SavePng(document.Render(), path);
        using var stream = File.OpenRead(path);
        // The file is decoded in its stored format and then converted to Bgra32, so AssertPixel
        // reads 4-byte BGRA whatever format the PNG was written in.
        var reread = new FormatConvertedBitmap(BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0],
            PixelFormats.Bgra32, null, 0);
        AssertPixel(reread, 2, 9, 0, 0, 0, 0, "Untouched transparent pixel");
        AssertPixel(reread, 5, 9, 0, 0, 255, 128, "Untouched semitransparent pixel");
        AssertPixel(reread, 9, 9, 0, 0, 255, 255, "Untouched opaque pixel");
        AssertPixel(reread, 2, 2, 0, 0, 0, 255, "Redaction over transparency");

        // A document whose source happens to be opaque still exports fully
        // opaque: preserving elsewhere must not pin alpha on.
        var opaque = new byte[12 * 12 * 4];
        for (int i = 0; i < opaque.Length; i += 4) { opaque[i + 1] = 255; opaque[i + 3] = 255; }
        // The source is Bgr32, and its pixel (9,9) lies outside the (1,1)–(4,4) redaction. That
        // pixel must come back with alpha 255.
        var opaqueDocument = new EditorDocument(BitmapSource.Create(12, 12, 96, 96, PixelFormats.Bgr32, null,
            opaque, 12 * 4), null);
        opaqueDocument.Add(new ShapeAnnotation(ShapeKind.Redact, new Point(1, 1), new Point(4, 4),
            Colors.Black, 1, false));
        string opaquePath = Path.Combine(folder, "annotated-opaque.png");
        ImageOutput.SavePng(opaqueDocument.Render(), opaquePath);
        AssertPixel(ImageOutput.Load(opaquePath), 9, 9, 0, 255, 0, 255, "Opaque capture export");
    }

    /// <summary>
    /// Copies the single pixel at (x,y) with a 4-byte stride. This requires a 4-byte-per-pixel
    /// format. On a mismatch it throws with both the expected and the actual bytes.
    /// </summary>
    private static void AssertPixel(BitmapSource image, int x, int y, byte b, byte g, byte r, byte a,
        string description)
    {
        var pixel = new byte[4];
        image.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        if (!((ReadOnlySpan<byte>)pixel).SequenceEqual(new[] { b, g, r, a }))
            throw new InvalidOperationException(
                $"{description}: expected BGRA {b},{g},{r},{a}; got {string.Join(',', pixel)}.");
    }
}
