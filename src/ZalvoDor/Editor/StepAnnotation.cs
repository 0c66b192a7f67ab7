using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ZalvoDor.Editor;

/// <summary>
/// Numbered callout. Hits anywhere inside its circle so clicks on the number glyph do not fall through to anything else.
/// </summary>
public sealed record StepAnnotation(Point Center, int Number, Color Color, double Width) : Annotation(Color, Width)
{
    public static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    public override void Render(DrawingContext dc)
    {
        // Width is the badge diameter.
        var radius = Width / 2;
        dc.DrawEllipse(Frozen(new SolidColorBrush(Color)), MakePen(Color.FromArgb(192, 0xFF, 0xFF, 0xFF), Math.Max(1, Width / 16), PenLineCap.Round), Center, radius, radius);
        // Weighted brightness above 150 of 255 means a pale badge, so the number turns black.
        var bright = Color.R * 0.299 + Color.G * 0.587 + Color.B * 0.114 > 150;
        // Two-digit numbers use 0.46 of the diameter instead of 0.58 to fit: 14.72 against 18.56
        // on a 32 badge.
        var label = new FormattedText(Number.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, Width * (Number < 10 ? 0.58 : 0.46), new SolidColorBrush(bright ? Colors.Black : Colors.White), 1.0);
        dc.DrawText(label, new Point(Center.X - (label.Width / 2), Center.Y - (label.Height / 2)));
    }

    public override Rect Bounds => new(Center.X - (Width / 2), Center.Y - (Width / 2), Width, Width);
    public override Annotation Offset(Vector v) => this with { Center = Center + v };

    // Stretching a number has no meaning: it is a circle, so the handle drag just means "a bigger badge", anchored on its
    // top-left corner.
    public override Annotation Resize(Vector d)
    {
        // Horizontal drag wins, vertical counts only when X is zero; the diameter never drops
        // below 12.
        var diameter = Math.Max(12, Width + (d.X != 0 ? d.X : d.Y));
        var bounds = Bounds;
        // Keeps the top-left fixed: diameter 20 to 30 at centre (50,50) moves the centre to
        // (55,55).
        return this with { Width = diameter, Center = new Point(bounds.X + (diameter / 2), bounds.Y + (diameter / 2)) };
    }

    public override bool Hit(Point p, double tolerance) => (p - Center).Length <= Width / 2 + tolerance;
    public override Annotation Transform(Matrix m, double scale) => this with { Center = m.Transform(Center), Width = Width * scale };

    /// <summary>
    /// Highest existing number plus one, and 1 when there is none; gaps are never refilled.
    /// </summary>
    public static int Next(IEnumerable<Annotation> items) => items.OfType<StepAnnotation>().Select(static s => s.Number).DefaultIfEmpty(0).Max() + 1;
}
