using System.Windows;
using System.Windows.Media;

namespace ZalvoDor.Editor;

/// <summary>
/// A run of text anchored at its top-left corner. Width scales the glyphs directly, so picking a bigger marker makes bigger text.
/// </summary>
public sealed record TextAnnotation(Point Origin, string Text, Color Color, double Width) : Annotation(Color, Width)
{
    // Weight, not size, is what makes text hard to miss over a screenshot, so every text on a capture is set in SemiBold.
    public static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>
    /// Width is the em size, so it scales the glyphs directly.
    /// </summary>
    public FormattedText Format() => new(Text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, Width, new SolidColorBrush(Color), 1.0)
    {
        TextAlignment = TextAlignment.Left,
    };

    public override void Render(DrawingContext dc)
    {
        var text = Format();

        // Ink fill alone reads as a blot on a dark capture and washes out on a light one, so the colour itself decides whether the
        // halo is dark or pale: each colour gets an outline on its own opposite and the text stays legible on any capture.
        var halo = Color.R * 0.299 + Color.G * 0.587 + Color.B * 0.114 > 140
            ? Color.FromArgb(176, 0, 0, 0)
            : Color.FromArgb(176, 0xFF, 0xFF, 0xFF);
        // The halo goes down first so the fill covers its inner half; its pen is never thinner
        // than 2.
        dc.DrawGeometry(null, MakePen(halo, Math.Max(2, Width / 8), PenLineCap.Round), text.BuildGeometry(Origin));
        dc.DrawText(text, Origin);
    }

    public override Rect Bounds
    {
        get
        {
            var text = Format();
            // Trailing spaces count toward the width, and the width never falls below 1.
            return new Rect(Origin, new Size(Math.Max(1, text.WidthIncludingTrailingWhitespace), text.Height));
        }
    }

    public override Annotation Offset(Vector v) => this with { Origin = Origin + v };

    public override Annotation Transform(Matrix m, double scale)
    {
        // Width is scaled first so the new size comes from measuring the text again at the new em
        // size.
        var scaled = this with { Width = Width * scale };
        return scaled with { Origin = (Point)CenterShift(m, Bounds, scaled.Bounds.Size) };
    }

    public override Annotation Resize(Vector d)
    {
        var height = Bounds.Height;
        // Em size follows the height ratio of a vertical drag: height 20, drag 10 and Width 16
        // give 24; never below 6.
        return height <= 0 ? this : this with { Width = Math.Max(6, Width * Math.Max(2, height + d.Y) / height) };
    }
}
