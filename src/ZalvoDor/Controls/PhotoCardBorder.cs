using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalvoDor.Controls;

/// <summary>A photo card's frame: the outer half of the border in BorderBrush, the inner half a shade darker, so the
/// edge reads as a mount against any card colour.</summary>
internal sealed class PhotoCardBorder : Border
{
    private static readonly Brush Shade = Frozen(new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var thickness = BorderThickness;
        var band = Math.Min(Math.Min(thickness.Left, thickness.Right), Math.Min(thickness.Top, thickness.Bottom)) / 2;
        if (band <= 0 || BorderBrush is null) return;
        var inset = band * 1.5;
        var inner = new Rect(inset, inset, RenderSize.Width - 2 * inset, RenderSize.Height - 2 * inset);
        if (inner.Width <= 0 || inner.Height <= 0) return;
        var radius = Math.Max(0, CornerRadius.TopLeft - inset);
        drawingContext.DrawRoundedRectangle(null, new Pen(Shade, band), inner, radius, radius);
    }

    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
