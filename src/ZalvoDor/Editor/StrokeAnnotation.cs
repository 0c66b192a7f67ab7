/*
 * Keeps a freehand stroke as a point list and draws it through a frozen polyline geometry that is
 * built once and then cached. Offset, Transform and Resize return with-copies that clear the
 * cache, so each copy rebuilds its geometry from its new points.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ZalvoDor.Editor;

/// <summary>A pen or highlighter stroke: immutable points + width + colour.</summary>
public sealed record StrokeAnnotation(ImmutableArray<Point> Points, Color Color, double Width, bool Highlighter = false)
    : Annotation(Color, Width)
{
    /// <summary>
    /// A with-copy copies this field too, so any copy with changed points must set it back to null.
    /// </summary>
    private Geometry? _geometry;

    public Geometry Geometry => _geometry ??= Build();

    private Geometry Build()
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            if (Points.Length > 0)
            {
                ctx.BeginFigure(Points[0], false, false);
                // A single point gets a tiny segment so that the pen's caps still draw a dot.
                if (Points.Length == 1) ctx.LineTo(Points[0] + new Vector(0.01, 0), true, true);
                for (int i = 1; i < Points.Length; i++) ctx.LineTo(Points[i], true, true);
            }
        }
        g.Freeze();
        return g;
    }

    private Pen StrokePen => Highlighter
        ? MakePen(Color.FromArgb(0x70, Color.R, Color.G, Color.B), Width, PenLineCap.Square)
        : MakePen(Color, Width);

    public override void Render(DrawingContext dc) => dc.DrawGeometry(null, StrokePen, Geometry);

    public override Rect Bounds => Geometry.GetRenderBounds(StrokePen);

    public override Annotation Offset(Vector v)
    {
        return this with
        {
            Points = Points.Select(p => p + v).ToImmutableArray(),
            _geometry = null
        };
    }

    public override Annotation Transform(Matrix m, double scale)
    {
        return this with
        {
            Points = Points.Select(m.Transform).ToImmutableArray(),
            Width = Width * scale,
            _geometry = null
        };
    }

    public override Annotation Resize(Vector d)
    {
        Rect b = Geometry.Bounds;
        // Scales about the geometry's top-left corner and keeps at least 2 pixels. For example, a
        // width of 10 with d.X = -20 gives Math.Max(2, -10) / 10 = 0.2, and a zero width keeps a
        // scale of 1.
        double sx = b.Width > 0 ? Math.Max(2, b.Width + d.X) / b.Width : 1;
        double sy = b.Height > 0 ? Math.Max(2, b.Height + d.Y) / b.Height : 1;
        return this with
        {
            Points = Points.Select(p => new Point(b.X + (p.X - b.X) * sx, b.Y + (p.Y - b.Y) * sy)).ToImmutableArray(),
            _geometry = null
        };
    }

    /// <summary>
    /// Widens the pen by the tolerance on each side, so a point near the line still hits.
    /// </summary>
    public override bool Hit(Point p, double tolerance) =>
        Geometry.StrokeContains(MakePen(System.Windows.Media.Colors.Black, Width + tolerance * 2, PenLineCap.Round), p);
}
