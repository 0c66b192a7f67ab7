namespace EvriFen.Qr;

/// <summary>
/// Where a symbol of <paramref name="Dimension"/> modules lies in the image. Module coordinates map through
/// <paramref name="Transform"/>, or, when <paramref name="Fit"/> is set, through the bilinear patch spanned by the
/// three finder centres with <paramref name="Fit"/> as its cross term (taken from the alignment pattern).
/// </summary>
internal sealed record Placement(Perspective Transform, int Dimension, Finder TopLeft, Finder TopRight,
                                 Finder BottomLeft, QrPoint? Fit)
{
    public QrPoint Map(double x, double y)
    {
        if (Fit is not { } fit) return Transform.Map(x, y);
        double span = Dimension - 7;
        double u = (x - 3.5) / span, v = (y - 3.5) / span;
        return new QrPoint(
            TopLeft.X + u * (TopRight.X - TopLeft.X) + v * (BottomLeft.X - TopLeft.X) + u * v * fit.X,
            TopLeft.Y + u * (TopRight.Y - TopLeft.Y) + v * (BottomLeft.Y - TopLeft.Y) + u * v * fit.Y);
    }
}
