/*
 * When turned on for a ToolTip that opens in a mouse placement mode while the pointer is over its
 * placement target, this code moves the tooltip to sit just below the cursor image that is
 * actually visible. It finds the cursor's drawn pixels by rendering the system cursor twice
 * through GDI, once on black and once on white, and converts that screen rectangle into the
 * target's coordinates. The tooltip's original Placement, PlacementRectangle and VerticalOffset
 * are kept in a weak table keyed by the tooltip. They are written back when the tooltip closes or
 * when the property is turned off.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TorriTor.Layout;

public static class CursorTooltipPlacement {
    /// <summary>
    /// Defaults to false. Every change of value runs EnabledChanged, which is where the event
    /// handlers are attached or removed.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(CursorTooltipPlacement),
            new PropertyMetadata(false, EnabledChanged));

    /// <summary>
    /// Entries do not keep tooltips alive. An entry exists only while a tooltip's placement is
    /// overridden, and Opened and Restore use its presence to decide whether to act.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolTip, PlacementState> States = new();

    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);

    /// <summary>
    /// On anything other than a ToolTip the value is stored but has no effect. Turning the property
    /// off also undoes any override that is in effect at that moment.
    /// </summary>
    private static void EnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) {
        if (target is not ToolTip tip) return;
        if ((bool)args.NewValue) {
            tip.Opened += Opened;
            tip.Closed += Closed;
        } else {
            tip.Opened -= Opened;
            tip.Closed -= Closed;
            Restore(tip);
        }
    }

    private static void Opened(object sender, RoutedEventArgs args) {
        ToolTip tip = (ToolTip)sender;
        // An existing entry means the override is already applied. Skipping here stops the
        // overridden values from being captured later as if they were the originals.
        if (States.TryGetValue(tip, out _) || tip.PlacementTarget is not UIElement target)
            return;
        // Only the MousePoint and Mouse modes are adjusted. Any other placement, a pointer outside
        // the target, or a failed cursor measurement leaves the tooltip exactly as it is.
        if (!target.IsMouseOver || (tip.Placement != PlacementMode.MousePoint && tip.Placement != PlacementMode.Mouse) ||
            !TryCursorBounds(out Rect cursor))
            return;

        // Converting all four corners and taking their union gives an axis-aligned box in target
        // space, even when the target is rotated or scaled.
        Rect rect = Rect.Empty;
        try {
            rect.Union(target.PointFromScreen(cursor.TopLeft));
            rect.Union(target.PointFromScreen(cursor.TopRight));
            rect.Union(target.PointFromScreen(cursor.BottomLeft));
            rect.Union(target.PointFromScreen(cursor.BottomRight));
        } catch (InvalidOperationException) {
            return;
        }

        // The snapshot is taken before any value changes, so Restore receives the caller's own
        // settings. SetCurrentValue then changes the effective values without replacing local
        // values or bindings.
        PlacementState state = new(tip);
        States.Add(tip, state);
        tip.SetCurrentValue(ToolTip.PlacementRectangleProperty, rect);
        tip.SetCurrentValue(ToolTip.VerticalOffsetProperty, state.VerticalOffset + 4);
        // With Bottom placement the tooltip is positioned against PlacementRectangle. This puts it
        // under the cursor image, lowered by the original offset plus 4.
        tip.SetCurrentValue(ToolTip.PlacementProperty, PlacementMode.Bottom);
    }

    private static void Closed(object sender, RoutedEventArgs args) => Restore((ToolTip)sender);

    private static void Restore(ToolTip tip) {
        // The entry is removed before the values are written back, so a later Opened captures
        // fresh originals.
        if (!States.TryGetValue(tip, out PlacementState state) || state is null) return;
        States.Remove(tip);
        tip.SetCurrentValue(ToolTip.PlacementProperty, state.Placement);
        tip.SetCurrentValue(ToolTip.PlacementRectangleProperty, state.Rectangle);
        tip.SetCurrentValue(ToolTip.VerticalOffsetProperty, state.VerticalOffset);
    }

    /// <summary>
    /// Returns the cursor's drawn pixels in screen coordinates. Flag 0x1 is CURSOR_SHOWING, so a
    /// hidden cursor yields false.
    /// </summary>
    private static bool TryCursorBounds(out Rect bounds) {
        bounds = Rect.Empty;
        CursorInfo info = new() { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & 0x00000001) == 0 ||
            info.Handle == IntPtr.Zero || !GetIconInfo(info.Handle, out IconInfo icon)) return false;

        try {
            // A cursor without a color bitmap keeps its AND and XOR masks stacked in one mask
            // bitmap. For example, a 32x64 mask gives a 32x32 cursor.
            IntPtr bitmap = icon.Color != IntPtr.Zero ? icon.Color : icon.Mask;
            if (bitmap == IntPtr.Zero ||
                GetObjectInfo(bitmap, Marshal.SizeOf<NativeBitmap>(), out NativeBitmap native) == 0) return false;

            int width = native.Width;
            int height = icon.Color != IntPtr.Zero ? native.Height : native.Height / 2;
            // The 1024 cap limits each render buffer to at most 4 MB.
            if (width < 1 || height < 1 || width > 1024 || height > 1024) return false;

            byte[] black = RenderCursor(info.Handle, width, height, 0);
            byte[] white = RenderCursor(info.Handle, width, height, 255);
            if (black is null || white is null) return false;

            // The extremes start inverted. If no visible pixel is found, right stays below left
            // and the method reports failure.
            int left = width, top = height, right = -1, bottom = -1;
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    int index = (y * width + x) * 4;
                    // Pixels are stored in BGRA order, and alpha is ignored. A fully transparent
                    // pixel stays black on black and white on white, so any other value in either
                    // render marks a visible pixel.
                    if (black[index] != 0 || black[index + 1] != 0 ||
                        black[index + 2] != 0 || white[index] != 255 ||
                        white[index + 1] != 255 || white[index + 2] != 255) {
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        right = Math.Max(right, x);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }

            if (right < left || bottom < top) return false;
            // Subtracting the hotspot from the pointer position gives the image's top-left corner.
            // For example, a position of (500,300) with hotspot (10,5) and left=8, top=2 gives a
            // rectangle starting at (498,297).
            bounds = new Rect(
                info.Position.X - icon.HotX + left,
                info.Position.Y - icon.HotY + top,
                right - left + 1,
                bottom - top + 1);
            return true;
        } finally {
            // GetIconInfo hands ownership of both bitmaps to the caller. They are freed on every
            // path after that call succeeds.
            if (icon.Mask != IntPtr.Zero) DeleteObject(icon.Mask);
            if (icon.Color != IntPtr.Zero) DeleteObject(icon.Color);
        }
    }

    /// <summary>
    /// Draws the cursor over an opaque solid background and returns the resulting BGRA pixels, or
    /// null if any GDI step fails. Flag 0x0003 passed to DrawIconEx is DI_NORMAL. GdiFlush makes
    /// sure drawing has finished before the bits are read.
    /// </summary>
    private static byte[] RenderCursor(IntPtr cursor, int width, int height, byte background) {
        byte[] pixels = new byte[checked(width * height * 4)];
        for (int i = 0; i < pixels.Length; i += 4) {
            pixels[i] = pixels[i + 1] = pixels[i + 2] = background;
            pixels[i + 3] = 255;
        }

        IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
        IntPtr bitmap = IntPtr.Zero;
        IntPtr oldBitmap = IntPtr.Zero;
        if (dc == IntPtr.Zero) return null;
        try {
            // The negative height makes the DIB top-down, so row 0 is the top. This matches the
            // y*width+x indexing in TryCursorBounds.
            DibHeader header = new() {
                Size = (uint)Marshal.SizeOf<DibHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                Bits = 32,
                ImageSize = (uint)pixels.Length
            };
            bitmap = CreateDIBSection(dc, ref header, 0, out IntPtr bits, IntPtr.Zero, 0);
            if (bitmap == IntPtr.Zero || bits == IntPtr.Zero) return null;
            oldBitmap = SelectObject(dc, bitmap);
            // SelectObject signals failure with either null or HGDI_ERROR (-1).
            if (oldBitmap == IntPtr.Zero || oldBitmap == new IntPtr(-1)) return null;

            Marshal.Copy(pixels, 0, bits, pixels.Length);
            if (!DrawIconEx(dc, 0, 0, cursor, width, height, 0, IntPtr.Zero, 0x0003) || !GdiFlush()) return null;
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            return pixels;
        } finally {
            // The original bitmap is selected back before the DIB is deleted, because a bitmap
            // still selected into a DC should not be deleted.
            if (oldBitmap != IntPtr.Zero && oldBitmap != new IntPtr(-1)) SelectObject(dc, oldBitmap);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            DeleteDC(dc);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Field order mirrors CURSORINFO. Size must hold the struct's size before GetCursorInfo is
    /// called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo {
        public int Size;
        public int Flags;
        public IntPtr Handle;
        public NativePoint Position;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo {
        [MarshalAs(UnmanagedType.Bool)]
        public bool Icon;
        public int HotX;
        public int HotY;
        public IntPtr Mask;
        public IntPtr Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeBitmap {
        public int Type;
        public int Width;
        public int Height;
        public int Stride;
        public ushort Planes;
        public ushort Bits;
        public IntPtr Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DibHeader {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort Bits;
        public uint Compression;
        public uint ImageSize;
        public int XPels;
        public int YPels;
        public uint Colors;
        public uint Important;
    }

    /// <summary>
    /// Snapshot of the three properties that Opened overrides. Restore writes them back in full.
    /// </summary>
    private sealed class PlacementState {
        internal readonly PlacementMode Placement;
        internal readonly Rect Rectangle;
        internal readonly double VerticalOffset;

        internal PlacementState(ToolTip tip) {
            Placement = tip.Placement;
            Rectangle = tip.PlacementRectangle;
            VerticalOffset = tip.VerticalOffset;
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetCursorInfo")]
    private static extern bool GetCursorInfo(ref CursorInfo state);
    [DllImport("user32.dll", EntryPoint = "GetIconInfo")]
    private static extern bool GetIconInfo(IntPtr cursor, out IconInfo info);
    [DllImport("user32.dll", EntryPoint = "DrawIconEx")]
    private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr cursor, int width, int height, uint step, IntPtr brush, uint flags);
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    private static extern int GetObjectInfo(IntPtr bitmap, int size, out NativeBitmap info);
    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref DibHeader info, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr value);
    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll", EntryPoint = "GdiFlush")]
    private static extern bool GdiFlush();
}
