using System;
using System.Windows;
using System.Windows.Media;

namespace ZalvoDor.Editor;

/// <summary>
/// An immutable editable object, drawn as a vector over the committed bitmap. Selection, hit-testing
/// and movement are exact because these are live objects, not painted pixels.
/// </summary>
public abstract record Annotation(Color Color, double Width)
{
    public abstract void Render(DrawingContext dc);

    /// <summary>The annotation's bounds in image pixels.</summary>
    public abstract Rect Bounds { get; }

    /// <summary>A copy moved by <paramref name="v"/> (image pixels).</summary>
    public abstract Annotation Offset(Vector v);

    /// <summary>A copy resized by <paramref name="d"/>, interpreted in the annotation's own metric.</summary>
    public abstract Annotation Resize(Vector d);

    /// <summary>
    /// A copy mapped through <paramref name="m"/>. <paramref name="scale"/> is the transform's
    /// mean linear scale, applied to widths.
    /// </summary>
    public abstract Annotation Transform(Matrix m, double scale);

    /// <summary>Geometry hit test used for selection.</summary>
    public virtual bool Hit(Point p, double tolerance) => Inflate(Bounds, tolerance).Contains(p);

    /// <summary>
    /// WPF throws when inflating Rect.Empty, so an empty rect is returned as is; it contains no
    /// point, so an empty annotation never hits.
    /// </summary>
    protected static Rect Inflate(Rect r, double by) { if (r.IsEmpty) return r; r.Inflate(by, by); return r; }

    /// <summary>
    /// Brushes that are bound or animated cannot freeze, so only freezable ones are frozen; the
    /// brush is returned either way.
    /// </summary>
    protected static Brush Frozen(Brush b) { if (b.CanFreeze) b.Freeze(); return b; }

    protected static Pen MakePen(Color c, double w, PenLineCap cap = PenLineCap.Round)
    {
        var p = new Pen(new SolidColorBrush(c), w) { StartLineCap = cap, EndLineCap = cap, LineJoin = PenLineJoin.Round };
        // A frozen pen is immutable and cheaper to render than a changeable one.
        p.Freeze();
        return p;
    }

    /// <summary>
    /// The offset that centres a box of scaledSize on the transformed centre of bounds. With bounds
    /// (0,0,10,10), the identity matrix and size 20x20, the centre is (5,5) and the result is
    /// (-5,-5).
    /// </summary>
    protected System.Windows.Vector CenterShift(Matrix m, Rect bounds, Size scaledSize)
    {
        var c = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        var tc = m.Transform(c);
        return new System.Windows.Vector(tc.X - scaledSize.Width / 2, tc.Y - scaledSize.Height / 2);
    }
}
