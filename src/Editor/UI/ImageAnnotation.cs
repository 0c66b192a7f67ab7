using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Editor;

/// <summary>
/// A placed image annotation, drawn into its own <see cref="Box"/>.
/// Selection is the rectangle itself.
/// </summary>
public sealed record ImageAnnotation(BitmapSource Image, Rect Box) : Annotation(default, 0)
{
    public override void Render(DrawingContext dc)
    {
        // Drawn through a group so the image is scaled with high quality.
        var surface = new DrawingGroup();
        // The scaling mode is attached to the group, since DrawingContext has no setting for it.
        RenderOptions.SetBitmapScalingMode(surface, BitmapScalingMode.HighQuality);
        using (var over = surface.Open())
            over.DrawImage(Image, Box);
        dc.DrawDrawing(surface);
    }

    public override Rect Bounds => Box;

    public override Annotation Offset(Vector v)
        => this with { Box = new Rect(Box.TopLeft + v, Box.Size) };

    public override Annotation Resize(Vector d)
    {
        // A zero-height box falls back to a 1:1 ratio.
        var ratio = Box.Height > 0 ? Box.Width / Box.Height : 1;
        // Whichever axis moves the width more wins, keeping the aspect: 200×100 dragged by (10,
        // 30) becomes 260×130.
        var width = System.Math.Max(4, Box.Width + (System.Math.Abs(d.X) >= System.Math.Abs(d.Y * ratio) ? d.X : d.Y * ratio));
        return this with { Box = new Rect(Box.TopLeft, new Size(width, System.Math.Max(4, width / ratio))) };
    }

    // The box follows the matrix; a mirroring matrix also mirrors the image,
    // composed onto any earlier mirroring rather than stacked on top of it.
    public override Annotation Transform(Matrix m, double scale)
    {
        // Built from two corners so a mirroring matrix still yields a positive size.
        var box = new Rect(m.Transform(Box.TopLeft), m.Transform(Box.BottomRight));
        var sign = new Matrix(System.Math.Sign(m.M11), System.Math.Sign(m.M12),
                              System.Math.Sign(m.M21), System.Math.Sign(m.M22), 0, 0);
        var image = Image;
        if (!sign.IsIdentity)
        {
            var source = Image; var flip = sign;
            // Compose onto the earlier flip's source, so flipping twice restores the image instead
            // of nesting bitmaps.
            if (Image is TransformedBitmap { Source: { } prior, Transform: { } priorT })
            { source = prior; flip = priorT.Value * sign; }
            var mirrored = new TransformedBitmap(source, new MatrixTransform(flip));
            mirrored.Freeze();
            image = mirrored;
        }
        return this with { Image = image, Box = box };
    }

    public override bool Hit(Point p, double tolerance) => Inflate(Box, tolerance).Contains(p);
}
