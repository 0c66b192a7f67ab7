namespace ZalvoDor.Controls;

/// <summary>The WPF-free geometry of the CoverFlow: which cards are in view, where each stands, what it is called.</summary>
internal static class CoverFlowMath
{
    /// <summary>"{description}, {position} / {count}": the accessible name and tooltip of a card.</summary>
    public static string ItemName(string description, int index, int count) =>
        description + ", " + (index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture)
        + " / " + count.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The index the selection keeps after the list changes: the same capture by id, else the old index clamped.</summary>
    public static int KeptIndex(IReadOnlyList<long> ids, long? selectedId, int oldIndex)
    {
        if (selectedId is { } id)
            for (var i = 0; i < ids.Count; i++)
                if (ids[i] == id) return i;
        return Math.Clamp(oldIndex, 0, Math.Max(0, ids.Count - 1));
    }

    /// <summary>Horizontal field of view (what WPF's camera takes) for a vertical one at this aspect ratio.</summary>
    public static double HorizontalFieldOfView(double verticalDegrees, double aspect) =>
        2 * Math.Atan(Math.Tan(verticalDegrees / 2 * Math.PI / 180) * aspect) * 180 / Math.PI;

    /// <summary>Cards each side of the front one that reach into the view, one more so the edge is never bare.</summary>
    public static int SideCount(double depth, double verticalDegrees, double aspect, double frontGap, double spacing)
    {
        var halfWidth = depth * Math.Tan(verticalDegrees / 2 * Math.PI / 180) * aspect;
        return Math.Max(1, (int)Math.Ceiling(Math.Max(0, halfWidth - frontGap) / spacing) + 2);
    }

    /// <summary>The first and last index to build around a (possibly fractional) position.</summary>
    public static (int First, int Last) VisibleRange(double position, int side, int count) =>
        (Math.Max(0, (int)Math.Floor(position) - side), Math.Min(count - 1, (int)Math.Ceiling(position) + side));

    /// <summary>Where a card stands at an offset from the front: x, depth and turn about the vertical axis.</summary>
    public static (double X, double Z, double Angle) Placement(double offset, double frontGap, double spacing,
        double sideAngle, double sideDepth, double zoom)
    {
        var distance = Math.Abs(offset);
        var sign = Math.Sign(offset);
        if (distance < 1)
            return (offset * frontGap, sideDepth * distance + zoom * (1 - distance), -sign * sideAngle * distance);
        return (sign * (frontGap + (distance - 1) * spacing), sideDepth, -sign * sideAngle);
    }

    /// <summary>A card's width and height inside the unit square, keeping the picture's shape and a visible sliver.</summary>
    public static (double Width, double Height) CardSize(double ratio)
    {
        if (!(ratio > 0) || double.IsInfinity(ratio)) ratio = 1.5;
        return ratio >= 1 ? (1, Math.Max(0.02, 1 / ratio)) : (Math.Max(0.02, ratio), 1);
    }
}
