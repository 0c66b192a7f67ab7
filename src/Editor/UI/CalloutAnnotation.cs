using System.Windows;
using System.Windows.Media;

namespace ZalvoDor.Editor;

/// <summary>
/// A callout: a speech-bubble frame — a rounded rectangle joined to its
/// target by a tapered wedge whose point is the <see cref="Tip"/>.
/// <see cref="Origin"/> is the bubble's top-left.
/// </summary>
/// <param name="Tip">Where the wedge's point lives.</param>
/// <param name="Origin">The bubble's top-left corner.</param>
public sealed record CalloutAnnotation(Point Tip, Point Origin, string Text, Color Color,
                                       double Width) : Annotation(Color, Width)
{
    // The frozen outline shared by rendering and hit-testing, cached per record
    // instance; `with` edits create a new instance, so they never see a stale shape.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CalloutAnnotation, Geometry>
        Shapes = new();

    /// <summary>
    /// Width doubles as the font size; the text is always dark grey, and Color only tints the
    /// outline.
    /// </summary>
    private FormattedText Format() => new(Text,
        System.Globalization.CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight, TextAnnotation.Face, Width,
        new SolidColorBrush(Color.FromRgb(26, 26, 26)), 1);

    /// <summary>
    /// Inset around the text, never under 6: Width 20 gives 9, Width 10 gives 6.
    /// </summary>
    private double Pad => System.Math.Max(6, Width * 0.45);

    public Rect BubbleRect
    {
        get
        {
            var text = Format();
            // Empty text still yields a bubble at least 1 + 2·Pad wide.
            return new Rect(Origin, new Size(System.Math.Max(1, text.WidthIncludingTrailingWhitespace) + Pad * 2,
                                             text.Height + Pad * 2));
        }
    }

    private Geometry Shape() => Shapes.GetValue(this, mark => mark.BuildShape());

    // The tail is a triangle from the bubble's centre to the tip, unioned with the rounded box.
    private Geometry BuildShape()
    {
        var box = BubbleRect;
        // Radius is capped at half the shorter side so opposite corners never overlap.
        var radius = System.Math.Min(Pad, System.Math.Min(box.Width, box.Height) / 2);
        Geometry shape = new RectangleGeometry(box, radius, radius);
        var center = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        var toTip = Tip - center;
        // A tip inside the bubble needs no tail; the box already covers it.
        if (!box.Contains(Tip) && toTip.Length > 0.5)
        {
            var normal = new Vector(-toTip.Y, toTip.X);
            normal.Normalize();
            // Half the tail's base: a 68×40 bubble gives 40·0.18 + 2 = 9.2.
            var halfBase = System.Math.Min(box.Width, box.Height) * 0.18 + 2;
            var tail = new StreamGeometry();
            using (var ctx = tail.Open())
            {
                ctx.BeginFigure(center + normal * halfBase, true, true);
                ctx.LineTo(Tip, true, true);
                ctx.LineTo(center - normal * halfBase, true, true);
            }
            shape = new CombinedGeometry(GeometryCombineMode.Union, shape, tail);
        }
        shape.Freeze();
        return shape;
    }

    public override void Render(DrawingContext dc)
    {
        dc.DrawGeometry(Frozen(new SolidColorBrush(Colors.White)),
                        MakePen(Color, System.Math.Max(2, Width / 8), PenLineCap.Round), Shape());
        var rect = BubbleRect;
        dc.DrawText(Format(), new Point(rect.X + Pad, rect.Y + Pad));
    }

    public override Rect Bounds {
        get {
            var box = BubbleRect;
            box.Union(Tip);
            // Grown by the outline pen's thickness so the stroke stays within the bounds.
            return Inflate(box, System.Math.Max(2, Width / 8));
        }
    }

    public override Annotation Offset(Vector v)
        => this with { Tip = Tip + v, Origin = Origin + v };

    // Uniform, because the bubble wraps the text: the width scales, and the
    // resized bubble is re-centred where the transformed old bubble lands.
    public override Annotation Transform(Matrix m, double scale)
    {
        var next = this with { Width = Width * scale };
        // Measured on the scaled copy, since the bubble's size follows the font size.
        var size = next.BubbleRect.Size;
        return next with { Tip = m.Transform(Tip), Origin = (Point)CenterShift(m, BubbleRect, size) };
    }

    public override Annotation Resize(Vector d)
    {
        // Dragging a handle changes the bubble's height; the font and inset scale with it.
        var height = BubbleRect.Height;
        // Also rejects NaN. Height 40 dragged by 20 scales Width by 60/40; the new height is at
        // least 2.
        if (!(height <= 0))
            return this with { Width = System.Math.Max(6, Width * System.Math.Max(2, height + d.Y) / height) };
        return this;
    }

    /// <summary>
    /// Only the bubble gets the tolerance margin; the tail must be hit exactly.
    /// </summary>
    public override bool Hit(Point p, double tolerance)
        => Shape().FillContains(p) || Inflate(BubbleRect, tolerance).Contains(p);
}
