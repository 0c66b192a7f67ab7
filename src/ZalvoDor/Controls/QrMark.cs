/*
 * Returns an album picture unchanged, or stacked in a grid under a small bordered badge at its
 * top-right corner when the picture holds a QR code. The badge's colours are dynamic resource
 * references, so a theme change recolours it without rebuilding it. The badge ignores hit testing,
 * so clicks and pointer input still reach the picture beneath it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalvoDor.Controls;

/// <summary>The small QR badge on an album picture that holds a QR code.</summary>
internal static class QrMark
{
    /// <summary>The image itself, or the image under a QR badge; the image keeps its size.</summary>
    public static FrameworkElement Wrap(Image image, bool hasQr)
    {
        if (!hasQr) return image;
        var glyph = new TextBlock
        {
            Text = "\uED14",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var badge = new Border
        {
            Child = glyph,
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        badge.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        badge.SetResourceReference(Border.BorderBrushProperty, "SelectionAccent");
        AutomationProperties.SetAutomationId(badge, "QrAlbumMark");
        AutomationProperties.SetName(badge, "QR");
        // The grid copies the image's Width and Height so the wrapped picture lays out at the same
        // size; an image that never set them passes NaN, and the grid then sizes to its content.
        var host = new Grid { Width = image.Width, Height = image.Height };
        host.Children.Add(image);
        host.Children.Add(badge);
        return host;
    }
}
