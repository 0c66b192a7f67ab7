using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ZalvoDor.Controls
{
    // Makes context menus open under the pointer instead of snapping back to their
    // anchor. Call Register() once from the application constructor.
    internal static class PointerMenus
    {
        // The pointer position is read from the system when the menu is placed.
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);

        // The point captured when each menu opened, kept without holding the menu alive.
        private static readonly ConditionalWeakTable<ContextMenu, Click> Taken = new();

        /// <summary>
        /// A class rather than a struct, so the placement callback and OnClosed share one mutable
        /// instance.
        /// </summary>
        private sealed class Click { public Point? Cursor; }
        private struct NativePoint { public int X, Y; }

        public static void Register()
        {
            // Class handlers apply to every ContextMenu, and a second call would add them twice.
            EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler(OnOpened));
            EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.ClosedEvent, new RoutedEventHandler(OnClosed));
        }

        private static void OnOpened(object sender, RoutedEventArgs e)
        {
            // Skips Opened events that reach this menu from nested elements.
            if (sender is not ContextMenu menu || !ReferenceEquals(e.OriginalSource, menu)) return;
            // After the first open Placement stays Custom, so later opens return here and reuse
            // the callback and Click set below; only menus that asked for MousePoint are
            // converted.
            if (menu.Placement != PlacementMode.MousePoint || !Takes(menu)) return;

            var click = Taken.GetOrCreateValue(menu);
            // Nonzero offsets would shift the computed points away from the pointer.
            menu.HorizontalOffset = menu.VerticalOffset = 0;
            menu.CustomPopupPlacementCallback = (popupSize, _, _) => Place(menu, click, popupSize);
            // Switch to custom placement so the callback above positions the popup.
            menu.Placement = PlacementMode.Custom;
        }

        // Only menus whose placement target is shown in a presentation source are handled.
        internal static bool Takes(ContextMenu menu)
        {
            var target = menu.PlacementTarget;
            return target != null && PresentationSource.FromVisual(target) != null;
        }

        private static void OnClosed(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu { } menu && ReferenceEquals(e.OriginalSource, menu) && Taken.TryGetValue(menu, out var click))
                click.Cursor = null;
        }

        // Falls back to the target's origin when the pointer or the target's
        // presentation source is not available.
        private static CustomPopupPlacement[] Place(ContextMenu menu, Click click, Size popupSize)
        {
            // The pointer is read only once per opening, so repeated placement calls keep the menu
            // where it first appeared. OnClosed clears it for the next opening.
            if (!click.Cursor.HasValue && GetCursorPos(out var native))
                click.Cursor = new Point(native.X, native.Y);

            if (click.Cursor is not { } cursor
                || menu.PlacementTarget is not { } target
                || PresentationSource.FromVisual(target)?.CompositionTarget is not { } composition)
                return [new CustomPopupPlacement(new Point(), PopupPrimaryAxis.None)];

            var pointer = cursor - target.PointToScreen(new Point());
            // The margin around the menu's visible part, taken from its template when present.
            var halo = menu.Template?.FindName("MenuRoot", menu) is FrameworkElement root ? root.Margin : new Thickness(22, 18, 22, 26);

            return Candidates(pointer, popupSize, halo, composition.TransformToDevice.M11, composition.TransformToDevice.M22)
                .Select(point => new CustomPopupPlacement(point, PopupPrimaryAxis.None))
                .ToArray();
        }

        // Popup positions around the pointer, in order: right and down, right and
        // up, left and down, left and up. The margin is scaled to device pixels.
        internal static Point[] Candidates(Vector pointer, Size popupSize, Thickness halo, double scaleX, double scaleY)
        {
            // The visible part starts 2 units past the pointer. For example, pointer.X 100,
            // halo.Left 22 and scale 1.5 give right = 100 - 20 * 1.5 = 70.
            double right = pointer.X - (halo.Left - 2) * scaleX, left = pointer.X - popupSize.Width + (halo.Right - 2) * scaleX;
            double down = pointer.Y - (halo.Top - 2) * scaleY, up = pointer.Y - popupSize.Height + (halo.Bottom - 2) * scaleY;
            return [new(right, down), new(right, up), new(left, down), new(left, up)];
        }
    }
}
