using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ZalvoDor.Controls;

/// Opens flyouts inside a pane: the visible face of a menu or popup (inside its shadow margin) lands
/// 8 px in from the pane's top-left or top-right corner, at any layout scale and DPI.
internal static class FlyoutPlacement
{
    private const double Inset = 8;
    private static readonly Thickness DefaultHalo = new(22, 18, 22, 26);
    private static WeakReference<FrameworkElement>? _pane, _anchor;

    /// The pane flyouts open inside, and the element they are anchored to when no other is given (the pane itself by default).
    public static void UsePane(FrameworkElement pane, FrameworkElement? anchor = null)
    {
        _pane = new(pane);
        _anchor = anchor is null ? null : new(anchor);
    }

    /// Places a menu inside the current pane, on the side of the pane its anchor sits in.
    public static void Attach(ContextMenu menu, FrameworkElement? anchor = null)
    {
        FrameworkElement? target = anchor ?? menu.PlacementTarget as FrameworkElement ?? Get(_anchor) ?? Get(_pane);
        if (target is null) return;
        AttachInsidePane(menu, target, IsOnRight(target));
    }

    public static void AttachInsidePane(ContextMenu menu, FrameworkElement? anchor, bool right)
    {
        anchor ??= Get(_anchor) ?? Get(_pane);
        if (anchor is null) return;
        menu.PlacementTarget = anchor;
        menu.HorizontalOffset = menu.VerticalOffset = 0;
        menu.CustomPopupPlacementCallback = (size, _, _) => Place(anchor, size, right, MenuHalo(menu));
        menu.Placement = PlacementMode.Custom;
        menu.MaxHeight = FitHeight(anchor, MenuHalo(menu));
    }

    public static void AttachInsidePane(Popup popup, FrameworkElement? anchor, bool right)
    {
        anchor ??= Get(_anchor) ?? Get(_pane);
        if (anchor is null) return;
        popup.PlacementTarget = anchor;
        popup.HorizontalOffset = popup.VerticalOffset = 0;
        popup.CustomPopupPlacementCallback = (size, _, _) => Place(anchor, size, right, popup.Child is FrameworkElement face ? face.Margin : default);
        popup.Placement = PlacementMode.Custom;
    }

    /// The menu's shadow margin: its template's MenuRoot margin.
    private static Thickness MenuHalo(ContextMenu menu)
        => menu.Template?.FindName("MenuRoot", menu) is FrameworkElement root ? root.Margin : DefaultHalo;

    /// Popup callbacks work in device pixels relative to the anchor's top-left corner on screen; the
    /// popup takes the anchor's scale, so the halo is scaled by the anchor's own transform to the screen.
    private static CustomPopupPlacement[] Place(FrameworkElement anchor, Size popupSize, bool right, Thickness halo)
    {
        FrameworkElement pane = PaneFor(anchor);
        if (PresentationSource.FromVisual(anchor) is null || PresentationSource.FromVisual(pane) is null)
            return [new CustomPopupPlacement(new Point(), PopupPrimaryAxis.None)];
        Point origin = anchor.PointToScreen(new Point());
        double scaleX = (anchor.PointToScreen(new Point(1, 0)) - origin).Length;
        double scaleY = (anchor.PointToScreen(new Point(0, 1)) - origin).Length;
        Point corner = pane.PointToScreen(new Point(right ? pane.ActualWidth - Inset : Inset, Inset));
        double x = right ? corner.X - popupSize.Width + halo.Right * scaleX : corner.X - halo.Left * scaleX;
        double y = corner.Y - halo.Top * scaleY;
        return [new CustomPopupPlacement(new Point(x - origin.X, y - origin.Y), PopupPrimaryAxis.None)];
    }

    /// The tallest the menu may be for its face to keep the inset clear of the pane's bottom as of its top;
    /// past it the menu scrolls. Measured on screen, in the anchor's scale, as the popup is.
    private static double FitHeight(FrameworkElement anchor, Thickness halo)
    {
        FrameworkElement pane = PaneFor(anchor);
        if (pane.ActualHeight <= 0 || PresentationSource.FromVisual(anchor) is null || PresentationSource.FromVisual(pane) is null)
            return double.PositiveInfinity;
        double scaleY = (anchor.PointToScreen(new Point(0, 1)) - anchor.PointToScreen(new Point())).Length;
        double paneHeight = (pane.PointToScreen(new Point(0, pane.ActualHeight)) - pane.PointToScreen(new Point())).Length;
        return scaleY > 0 ? Math.Max(0, paneHeight / scaleY - 2 * Inset + halo.Top + halo.Bottom) : double.PositiveInfinity;
    }

    /// The pane set by UsePane when it is shown beside the anchor, else the anchor's window content.
    private static FrameworkElement PaneFor(FrameworkElement anchor)
    {
        if (Get(_pane) is { } pane && PresentationSource.FromVisual(pane) is { } source
            && ReferenceEquals(source, PresentationSource.FromVisual(anchor)))
            return pane;
        return Window.GetWindow(anchor)?.Content as FrameworkElement ?? anchor;
    }

    private static bool IsOnRight(FrameworkElement anchor)
    {
        FrameworkElement pane = PaneFor(anchor);
        if (ReferenceEquals(pane, anchor) || !pane.IsAncestorOf(anchor)) return false;
        Point centre = anchor.TransformToAncestor(pane).Transform(new Point(anchor.ActualWidth / 2, anchor.ActualHeight / 2));
        return centre.X > pane.ActualWidth / 2;
    }

    private static FrameworkElement? Get(WeakReference<FrameworkElement>? reference)
        => reference is not null && reference.TryGetTarget(out var element) ? element : null;
}
