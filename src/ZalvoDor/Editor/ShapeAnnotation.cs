using System.Windows;
using System.Windows.Media;

namespace ZalvoDor.Editor;

/// <summary>
/// Rectangle, ellipse, straight line, arrow or opaque redaction block from the drag point to the release point. The arrow head grows
/// with the stroke so it reads at thumbnail scale. A redaction ignores stroke width entirely and covers whole source cells, because
/// its whole point is that nothing of what's under it survives.
/// </summary>
public sealed record ShapeAnnotation(ShapeKind Kind, Point A, Point B, Color Color, double Width, bool Filled = false) : Annotation(Color, Width)
{
    /// <summary>
    /// Rect normalises the two corners, so A and B may lie in any order and the box never has
    /// negative size.
    /// </summary>
    public Rect Box => new(A, B);

    /// <summary>The cells a redaction area covers, on the source-pixel grid. Anything less than a full cell can show part of what
    /// it's meant to hide, so the edges round out; they never round in.</summary>
    public Rect PixelCells
    {
        get
        {
            var box = Box;
            var left = Math.Floor(box.Left);
            var top = Math.Floor(box.Top);
            // Rounds outward on every side: Left 2.3 and Right 5.1 give X 2 and width 4, covering
            // whole cells 2 to 5.
            return new Rect(left, top, Math.Ceiling(box.Right) - left, Math.Ceiling(box.Bottom) - top);
        }
    }

    public override void Render(DrawingContext dc)
    {
        switch (Kind)
        {
            case ShapeKind.Rectangle:
                dc.DrawRectangle(Filled ? Frozen(new SolidColorBrush(Color)) : null, MakePen(Color, Width, PenLineCap.Square), Box);
                break;
            case ShapeKind.Ellipse:
                var box = Box;
                dc.DrawEllipse(Filled ? Frozen(new SolidColorBrush(Color)) : null, MakePen(Color, Width, PenLineCap.Round), new Point(box.X + (box.Width / 2), box.Y + (box.Height / 2)), box.Width / 2, box.Height / 2);
                break;
            case ShapeKind.Line:
                dc.DrawLine(MakePen(Color, Width, PenLineCap.Round), A, B);
                break;
            case ShapeKind.Redact:
                // Redaction ignores Color and Width: always opaque black, with no pen, so it never
                // spreads past the whole cells.
                dc.DrawRectangle(Frozen(new SolidColorBrush(Colors.Black)), null, PixelCells);
                break;
            default:
                // Arrow takes the default branch; the filled brush solidly fills the closed head
                // triangle.
                dc.DrawGeometry(Frozen(new SolidColorBrush(Color)), MakePen(Color, Width, PenLineCap.Round), ArrowGeometry());
                break;
        }
    }

    private Geometry ArrowGeometry()
    {
        var geometry = new StreamGeometry();
        var vector = B - A;
        var length = vector.Length;
        using (var context = geometry.Open())
        {
            // Below half a pixel there is no direction to divide by, so a tiny stroke stands in
            // and the round caps still show a dot.
            if (length < 0.5)
            {
                context.BeginFigure(A, false, false);
                context.LineTo(A + new Vector(0.01, 0), true, true);
            }
            else
            {
                vector /= length;
                // Head is at least 10, else four times the stroke, but never longer than the
                // arrow: width 3 and length 100 give head 12, spread 5.4 each side.
                var head = Math.Min(length, Math.Max(10, Width * 4));
                var normal = new Vector(-vector.Y, vector.X);
                var neck = B - (vector * head);
                // The shaft stops at the neck as an open, unfilled figure; the head is a separate
                // closed, filled figure starting at the tip.
                context.BeginFigure(A, false, false);
                context.LineTo(neck, true, true);
                context.BeginFigure(B, true, true);
                context.LineTo(neck + (normal * head * 0.45), true, true);
                context.LineTo(neck - (normal * head * 0.45), true, true);
            }
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Arrow padding uses the largest head length, which exceeds the head's 0.45 side spread plus
    /// half the pen.
    /// </summary>
    public override Rect Bounds => Kind == ShapeKind.Redact ? PixelCells : Inflate(Box, Kind == ShapeKind.Arrow ? Math.Max(10, Width * 4) : Width / 2);
    public override Annotation Offset(Vector v) => this with { A = A + v, B = B + v };

    public override Annotation Transform(Matrix m, double scale)
    {
        // A rotated box is no longer a box, so only the endpoints of the two kinds defined by one are carried through; a rectangle
        // or ellipse stays an axis-aligned rectangle by taking the transformed corners' extent instead.
        var a = m.Transform(A);
        var b = m.Transform(B);
        // Lines and arrows keep A as tail and B as tip, so direction survives the transform.
        if (Kind is ShapeKind.Arrow or ShapeKind.Line)
            return this with { A = a, B = b, Width = Width * scale };
        var box = new Rect(a, b);
        return this with { A = box.TopLeft, B = box.BottomRight, Width = Width * scale };
    }

    /// <summary>
    /// Lines and arrows move only the tip; boxes re-anchor on their normalised top-left and never
    /// shrink below 2, so they cannot flip.
    /// </summary>
    public override Annotation Resize(Vector d) => Kind is ShapeKind.Arrow or ShapeKind.Line
        ? this with { B = B + d }
        : this with { A = Box.TopLeft, B = new Point(Box.X + Math.Max(2, Box.Width + d.X), Box.Y + Math.Max(2, Box.Height + d.Y)) };

    public override bool Hit(Point p, double tolerance)
    {
        if (Kind == ShapeKind.Redact)
            return Inflate(PixelCells, tolerance).Contains(p);
        if (Kind == ShapeKind.Line)
            return new LineGeometry(A, B).StrokeContains(MakePen(Colors.Black, Width + (tolerance * 2), PenLineCap.Round), p);
        if (Kind == ShapeKind.Arrow)
            return ArrowGeometry().StrokeContains(MakePen(Colors.Black, Width + (tolerance * 2), PenLineCap.Round), p) || ArrowGeometry().FillContains(p);

        // Pad is half the stroke plus tolerance; a filled shape hits anywhere inside it.
        var pad = (Width / 2) + tolerance;
        if (Filled)
        {
            var filled = Inflate(Box, pad);
            return Kind == ShapeKind.Rectangle ? filled.Contains(p) : InEllipse(filled, p);
        }
        var outer = Inflate(Box, pad);
        // A box thinner than twice the pad has no hollow, so an empty or zero-sized inner rect
        // makes the whole outer area hit.
        var inner = Inflate(Box, -pad);
        return Kind == ShapeKind.Rectangle
            ? outer.Contains(p) && (inner.IsEmpty || !inner.Contains(p))
            : InEllipse(outer, p) && (inner.IsEmpty || inner.Width <= 0 || inner.Height <= 0 || !InEllipse(inner, p));
    }

    private static bool InEllipse(Rect r, Point p)
    {
        // A flat ellipse is never hit, which also keeps the divisions below off zero.
        if (r.Width <= 0 || r.Height <= 0) return false;
        var rx = r.Width / 2;
        var ry = r.Height / 2;
        var dx = (p.X - r.X - rx) / rx;
        var dy = (p.Y - r.Y - ry) / ry;
        return (dx * dx) + (dy * dy) <= 1;
    }
}
