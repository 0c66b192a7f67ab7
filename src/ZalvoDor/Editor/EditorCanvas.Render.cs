/*
 * Lays out and paints the editor canvas. Measure sizes it to the picture at the current Scale, and
 * a DPI change re-runs that measure. OnRender first paints the picture and its marks in image
 * pixels under a scale transform, with any move or resize preview applied through Shown. It then
 * draws the overlays in layout units: QR outlines, the callout guide, selection boxes, the resize
 * handle, and the crop or region shading. Every overlay point goes through ToDips.
 * PositionChildren uses the same scale to place the text box and the QR badges.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvriFen.Qr;

namespace ZalvoDor.Editor;

internal sealed partial class EditorCanvas
{
    private const double HandleSize = 8;

    /// <summary>Layout units (DIPs) per image pixel: the zoom over the monitor's scale, so 100 % is pixel for pixel.</summary>
    private double Scale => _zoom / Math.Max(0.1, VisualTreeHelper.GetDpi(this).DpiScaleX);

    /// <summary>
    /// The desired size is the pixel size times Scale. For example, a 1920-pixel-wide picture at
    /// zoom 1 on a 150 % monitor measures 1920 / 1.5 = 1280 DIPs, which the monitor shows as 1920
    /// device pixels. With no document the canvas asks for no space.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        // The base result is dropped, because the canvas's own size follows the picture alone.
        base.MeasureOverride(constraint);
        return _document is { } doc ? new Size(doc.PixelWidth * Scale, doc.PixelHeight * Scale) : new Size();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Scale divides by the monitor's DPI scale, so moving to another monitor changes the size
        // the canvas needs.
        InvalidateMeasure();
        Refresh();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (_document is not { } doc) return;
        double scale = Scale;
        EditorState state = doc.State;
        var page = new Rect(0, 0, doc.PixelWidth, doc.PixelHeight);

        // The image and marks are drawn in image-pixel coordinates, and the clip stops marks that
        // overhang the picture from painting outside it. The two Pops below remove the clip and
        // then the transform, so every later drawing call works in DIPs.
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.PushClip(new RectangleGeometry(page));
        dc.DrawImage(state.Image, page);
        foreach (Annotation mark in Shown(state.Items))
            if (!ReferenceEquals(mark, _edit?.Existing)) mark.Render(dc);
        if (_gesture is { Kind: GestureKind.Draw } drawing && DrawnMark(drawing) is { } drawn) drawn.Render(dc);
        dc.Pop();
        dc.Pop();

        Brush accent = TryFindResource("SelectionAccent") as Brush ?? Brushes.DodgerBlue;
        var thin = new Pen(accent, 1);
        var dashed = new Pen(accent, 1) { DashStyle = DashStyles.Dash };

        foreach (QrResult code in _qrCodes)
        {
            // A closed outline needs at least three corners; the figure is closed back to the
            // first corner.
            if (code.Corners.Count < 3) continue;
            var outline = new StreamGeometry();
            using (StreamGeometryContext ctx = outline.Open())
            {
                ctx.BeginFigure(ToDips(code.Corners[0]), false, true);
                foreach (QrPoint corner in code.Corners.Skip(1)) ctx.LineTo(ToDips(corner), true, true);
            }
            dc.DrawGeometry(null, new Pen(accent, 2), outline);
        }

        if (_gesture is { Kind: GestureKind.Draw } callout && _tool == ToolKind.Callout)
            dc.DrawLine(dashed, ToDips(callout.Start), ToDips(callout.Current));

        IReadOnlyList<Annotation> selected = Shown(_selection);
        foreach (Annotation mark in selected)
        {
            if (ReferenceEquals(mark, _edit?.Existing)) continue;
            Rect box = ToDips(mark.Bounds);
            // The box grows by 2 DIPs on each side so the dashes sit just outside the mark's edge.
            box.Inflate(2, 2);
            dc.DrawRectangle(null, dashed, box);
        }
        // A single resize handle is shown only for a one-mark selection while no text box is open.
        // It is 8 DIPs square and centred on the bottom-right corner.
        if (selected.Count == 1 && _edit is null)
        {
            Point corner = ToDips(selected[0].Bounds.BottomRight);
            dc.DrawRectangle(accent, new Pen(Brushes.White, 1),
                new Rect(corner.X - HandleSize / 2, corner.Y - HandleSize / 2, HandleSize, HandleSize));
        }

        // A rectangle being dragged takes priority over a pending crop or region.
        Rect? area = _gesture is { Kind: GestureKind.Rectangle } dragging && DraggedRectangle(dragging) is { } dragged
            ? ToRect(dragged) : _pending is { } pending ? ToRect(pending) : null;
        if (area is { } chosen)
        {
            Rect shown = ToDips(chosen);
            // The page minus the chosen area is shaded with half-transparent black; the area
            // itself keeps full brightness.
            var outside = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(ToDips(page)), new RectangleGeometry(shown));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)), null, outside);
            dc.DrawRectangle(null, new Pen(Brushes.White, 1), shown);
            // The dashed accent line is drawn over a solid white one, so the gaps between dashes
            // show white.
            dc.DrawRectangle(null, dashed, shown);
        }
        else if (_gesture is null && _regionDone is not null)
        {
            // Once a region is done and no gesture is running, a thin outline frames the whole
            // picture.
            dc.DrawRectangle(null, thin, ToDips(page));
        }
    }

    /// <summary>The marks as a move or resize drag shows them before it is applied.</summary>
    private IReadOnlyList<Annotation> Shown(IReadOnlyList<Annotation> marks)
    {
        // Only move and resize drags change the list. Each dragged mark is swapped for a copy that
        // is offset or resized by the drag so far, while the marks themselves stay unchanged until
        // the drag is applied.
        if (_gesture is not { Kind: GestureKind.Move or GestureKind.Resize } gesture) return marks;
        return marks.Select(mark => !gesture.Marks.Any(m => ReferenceEquals(m, mark)) ? mark
            : gesture.Kind == GestureKind.Move ? mark.Offset(MoveBy(gesture)) : mark.Resize(gesture.Current - gesture.Start)).ToList();
    }

    /// <summary>Puts the text box over its mark and each QR badge on its code's top-left corner.</summary>
    private void PositionChildren()
    {
        double scale = Scale;
        if (_edit is { } edit)
        {
            bool callout = edit.Tip is not null;
            double inset = callout ? CalloutPad(edit.Size) : 0;
            edit.Box.FontSize = Math.Max(1, edit.Size * scale);
            SetLeft(edit.Box, (edit.Origin.X + inset) * scale - 3);
            SetTop(edit.Box, (edit.Origin.Y + inset) * scale - 1);
        }
        var badges = Children.OfType<Button>().ToList();
        // Badges are matched to codes by position, the i-th Button child to the i-th code, and the
        // loop stops at whichever list is shorter. A badge sits 12 DIPs up and to the left of its
        // code's top-left corner, clamped at 0; for example, corners starting at (30, 40) at scale
        // 0.5 give (3, 8).
        for (int i = 0; i < badges.Count && i < _qrCodes.Count; i++)
        {
            IReadOnlyList<QrPoint> corners = _qrCodes[i].Corners;
            if (corners.Count == 0) continue;
            SetLeft(badges[i], Math.Max(0, corners.Min(c => c.X) * scale - 12));
            SetTop(badges[i], Math.Max(0, corners.Min(c => c.Y) * scale - 12));
        }
    }

    /// <summary>The part of the picture in view, in image pixels (the whole picture when nothing is laid out yet).</summary>
    private Rect VisibleImageRect()
    {
        if (_document is not { } doc) return Rect.Empty;
        var page = new Rect(0, 0, doc.PixelWidth, doc.PixelHeight);
        var seen = new Rect(0, 0, ActualWidth, ActualHeight);
        // The viewport of the nearest enclosing ScrollViewer that has a real size is mapped into
        // canvas coordinates. Without one, the canvas's whole laid-out area counts as seen.
        for (DependencyObject? parent = VisualTreeHelper.GetParent(this); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is not ScrollViewer { ViewportWidth: > 0, ViewportHeight: > 0 } scroller) continue;
            seen = scroller.TransformToDescendant(this).TransformBounds(new Rect(0, 0, scroller.ViewportWidth, scroller.ViewportHeight));
            break;
        }
        double scale = Scale;
        var view = new Rect(seen.X / scale, seen.Y / scale, seen.Width / scale, seen.Height / scale);
        view.Intersect(page);
        // The result is converted to image pixels and cut to the page; at scale 2, a seen area of
        // (100, 50, 400, 300) becomes (50, 25, 200, 150). A view smaller than one pixel falls back
        // to the whole page.
        return view.IsEmpty || view.Width < 1 || view.Height < 1 ? page : view;
    }

    private Point ToDips(Point image) => new(image.X * Scale, image.Y * Scale);

    private Point ToDips(QrPoint image) => new(image.X * Scale, image.Y * Scale);

    private Rect ToDips(Rect image) => new(image.X * Scale, image.Y * Scale, image.Width * Scale, image.Height * Scale);

    private static Rect ToRect(Int32Rect r) => new(r.X, r.Y, r.Width, r.Height);
}
