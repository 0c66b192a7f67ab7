/*
 * Covers an element with a bitmap of its current rendering in its adorner layer, runs the caller's
 * change beneath it, then fades that cover from opacity 1 to 0 and removes it once the fade
 * completes. Snapshot renders the element at the screen's DPI, and the adorner draws that bitmap
 * at the element's size without taking hit tests.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

/// Changes the look under a snapshot of the old one, which then fades out.
internal static class ThemeTransition
{
    private static readonly TimeSpan FadeTime = TimeSpan.FromMilliseconds(200);

    /// Covers the content with a picture of itself, applies the change, and fades the picture out in 200 ms.
    public static void CrossFade(FrameworkElement content, Action apply)
    {
        // With no adorner layer, or an unloaded or zero-sized element, the change simply runs with
        // no snapshot.
        AdornerLayer? layer = content.IsLoaded && content.ActualWidth >= 1 && content.ActualHeight >= 1
            ? AdornerLayer.GetAdornerLayer(content) : null;
        if (layer is null)
        {
            apply();
            return;
        }
        var cover = new SnapshotAdorner(content, Snapshot(content));
        layer.Add(cover);
        try
        {
            apply();
        }
        finally
        {
            // The fade runs in finally, so the cover still fades and leaves when apply throws; the
            // exception still propagates.
            var fade = new DoubleAnimation(1, 0, FadeTime) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            fade.Completed += (_, _) => layer.Remove(cover);
            cover.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    private static BitmapSource Snapshot(FrameworkElement content)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(content);
        var size = new Rect(0, 0, content.ActualWidth, content.ActualHeight);
        var drawing = new DrawingVisual();
        using (DrawingContext dc = drawing.RenderOpen())
            dc.DrawRectangle(new VisualBrush(content) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, size);
        // Pixel size is DIP size times DPI scale, rounded up: 801.5 DIPs at 1.25 gives 1002
        // pixels.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * dpi.DpiScaleX), (int)Math.Ceiling(size.Height * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        bitmap.Freeze();
        return bitmap;
    }

    /// Draws the snapshot over the content and lets the pointer through.
    private sealed class SnapshotAdorner(UIElement content, BitmapSource snapshot) : Adorner(content)
    {
        /// <summary>
        /// Size is taken once at construction, so the picture keeps the old size if the content
        /// resizes during the fade.
        /// </summary>
        private readonly Size _size = content.RenderSize;

        protected override void OnRender(DrawingContext dc) => dc.DrawImage(snapshot, new Rect(_size));

        protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) => null;
    }
}
