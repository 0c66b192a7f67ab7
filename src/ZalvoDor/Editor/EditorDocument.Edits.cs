using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Services;
using WinPoint = System.Windows.Point;
using WinSize = System.Windows.Size;

namespace ZalvoDor.Editor;

/// <summary>
/// The pixel-editing verbs (crop/rotate/flip/scale/margin/auto-crop) plus the single undoable
/// snapshot swap all of them go through. The other part of EditorDocument is the state
/// container (undo/redo stacks, Image/Original, Apply/Add/Replace/Remove); this part holds
/// the image-transforming half.
/// </summary>
public sealed partial class EditorDocument
{
    /// <summary>
    /// Clamps the rectangle to the image first, so a drag that runs past an edge still crops. It
    /// returns false, with no history entry, when nothing is left or the rectangle is the whole
    /// image.
    /// </summary>
    public bool Crop(Int32Rect r)
    {
        BitmapSource source = State.Image;
        int x = Math.Clamp(r.X, 0, source.PixelWidth), y = Math.Clamp(r.Y, 0, source.PixelHeight);
        int w = Math.Clamp(r.Width, 0, source.PixelWidth - x), h = Math.Clamp(r.Height, 0, source.PixelHeight - y);
        if (w < 1 || h < 1 || (w == source.PixelWidth && h == source.PixelHeight)) return false;
        BitmapSource cropped = new CroppedBitmap(source, new(x, y, w, h));
        var px = new byte[w * h * 4];
        // Bgr32 and Pbgra32 are already 4 bytes per pixel, so the w * 4 stride holds for them;
        // every other format is converted to Bgra32 first.
        BitmapSource bgra = cropped.Format == PixelFormats.Bgra32 || cropped.Format == PixelFormats.Bgr32
            || cropped.Format == PixelFormats.Pbgra32
            ? cropped : new FormatConvertedBitmap(cropped, PixelFormats.Bgra32, null, 0);
        bgra.CopyPixels(px, w * 4, 0);
        // The pixels are copied into a standalone bitmap instead of keeping the CroppedBitmap over
        // the previous snapshot.
        var img = BitmapSource.Create(w, h, 96, 96, bgra.Format, null, px, w * 4);
        img.Freeze();
        // Annotations shift by the crop origin so they stay over the same pixels. For example, a
        // crop at (10, 20) moves a point at (15, 25) to (5, 5).
        var shift = new Vector(-x, -y);
        Apply(new(img, State.Items.Select(a => a.Offset(shift)).ToImmutableList()));
        return true;
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(State);
        State = _undo.Pop();
        Dirty = true;
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(State);
        State = _redo.Pop();
        Dirty = true;
        Changed?.Invoke();
    }

	public void MarkSaved() => Dirty = false;

    // Keeping unlimited history is pointless memory growth; the cap is well beyond any realistic
    // undo depth, so it never bites normal use.
    private static void Trim(Stack<EditorState> s)
    {
        // A Stack enumerates newest first, so Take keeps the newest UndoLimit entries. Reverse
        // makes the re-push leave the newest on top again; with 51 entries, only the oldest is
        // dropped.
        if (s.Count <= UndoLimit) return;
        var kept = s.Take(UndoLimit).Reverse().ToList();
        s.Clear();
        foreach (var st in kept) s.Push(st);
    }

    /// <summary>
    /// The image with every annotation burned in at its own vector quality — the artifact that
    /// actually gets saved/copied/uploaded. Annotations are still resolution-independent at rest;
    /// rasterizing them only here is what keeps edits crisp where a screen capture's upscaled
    /// pixels could not.
    /// </summary>
    public BitmapSource Render()
    {
        EditorState s = State;
        // With no annotations, the snapshot bitmap itself is returned rather than a copy.
        if (s.Items.IsEmpty) return s.Image;
        int w = s.Image.PixelWidth, h = s.Image.PixelHeight;
        var dv = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.NearestNeighbor);
        TextOptions.SetTextFormattingMode(dv, TextFormattingMode.Ideal);
        using (var dc = dv.RenderOpen())
        {
            // Annotations that reach past the edge are clipped to the image rectangle.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
            dc.DrawImage(s.Image, new Rect(0, 0, w, h));
            foreach (var a in s.Items) a.Render(dc);
            dc.Pop();
        }
        var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        target.Render(dv);
        // RenderTargetBitmap is premultiplied; converting gives straight Bgra32, which matches the
        // rest of the pixel code.
        var flat = new FormatConvertedBitmap(target, PixelFormats.Bgra32, null, 0);
        flat.Freeze();
        return flat;
    }

    /// <summary>Rotate the image a quarter turn (pixel data), keeping annotations anchored.</summary>
    public bool Rotate(bool clockwise)
    {
        (byte[] px, int w, int h) = Pixels(State.Image);
        var dst = new byte[px.Length];
        var src = MemoryMarshal.Cast<byte, uint>((ReadOnlySpan<byte>)px);
        var out_ = MemoryMarshal.Cast<byte, uint>(dst.AsSpan());
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            // The pixel at (x, y) moves to (h-1-y, x) clockwise, or to (y, w-1-x)
            // counter-clockwise, in an image h wide. The index is therefore newY * h + newX.
            int nx = clockwise ? h - 1 - y : y;
            for (int x = 0; x < w; x++)
                out_[(clockwise ? x : w - 1 - x) * h + nx] = src[row + x];
        }
        // The matrices use h - y and w - x rather than h-1-y, because annotation coordinates sit
        // on pixel edges, not pixel indices.
        Matrix m = clockwise ? new(0, 1, -1, 0, h, 0) : new(0, -1, 1, 0, 0, w);
        // Width and height swap here: the rotated bitmap is h wide and w tall.
        return Replace(Bitmap(dst, h, w), m, 1);
    }

    /// <summary>Mirror the image (pixel data); annotations follow the flip.</summary>
    public bool Flip(bool horizontal)
    {
        (byte[] px, int w, int h) = Pixels(State.Image);
        var dst = new byte[px.Length];
        if (horizontal)
        {
            var sp = MemoryMarshal.Cast<byte, uint>((ReadOnlySpan<byte>)px);
            var dp = MemoryMarshal.Cast<byte, uint>(dst.AsSpan());
            for (int y = 0; y < h; y++)
            {
                sp.Slice(y * w, w).CopyTo(dp.Slice(y * w, w));
                dp.Slice(y * w, w).Reverse();
            }
        }
        else
        {
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(px, y * w * 4, dst, (h - 1 - y) * w * 4, w * 4);
        }
        // Mirroring about w (or h), not w-1, for the same edge-based reason as Rotate.
        Matrix m = horizontal ? new(-1, 0, 0, 1, w, 0) : new(1, 0, 0, -1, 0, h);
        return Replace(Bitmap(dst, w, h), m, 1);
    }

    public bool Scale(int width, int height)
    {
        int w0 = PixelWidth, h0 = PixelHeight;
        if (width < 1 || height < 1) return false;
        if (width == w0 && height == h0) return false;
        // The product is computed as long so huge sizes are caught before the int multiply.
        // Anything over 100,000,000 pixels throws instead of allocating.
        if ((long)width * height > 100_000_000L) throw new ImageTooLargeException(width, height, 100_000_000L);

        // Redactions are pixel-exact source data. A vector shape cannot enlarge captured pixels:
        // it only re-covers the area it sees. Keep those commands as a raster base instead, then
        // resample the vector stack above them. Resampling still mixes edge pixels with
        // adjacent plaintext, so redaction boxes are snapped to the editor's exclusive pixel grid.
        BitmapSource source = State.Image;
        List<ShapeAnnotation> redactions = State.Items.OfType<ShapeAnnotation>()
            .Where(s => s.Kind == ShapeKind.Redact).ToList();
        if (redactions.Count > 0)
        {
            var baked = new DrawingVisual();
            // Nearest-neighbour at 1:1 keeps the black redaction cells exact before the
            // high-quality resample below.
            RenderOptions.SetBitmapScalingMode(baked, BitmapScalingMode.NearestNeighbor);
            using (var dc = baked.RenderOpen())
            {
                dc.DrawImage(State.Image, new(0, 0, w0, h0));
                foreach (ShapeAnnotation cover in redactions) dc.DrawRectangle(Brushes.Black, null, cover.PixelCells);
            }
            var target = new RenderTargetBitmap(w0, h0, 96, 96, PixelFormats.Pbgra32);
            target.Render(baked);
            target.Freeze();
            source = target;
        }

        var dv = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
        using (var dc = dv.RenderOpen())
            dc.DrawImage(source, new(0, 0, width, height));
        var image = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        image.Render(dv);
        (byte[] px, _, _) = Pixels(new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0));
        double sx = (double)width / w0, sy = (double)height / h0;
        var m = new Matrix(sx, 0, 0, sy, 0, 0);
        // For example, sx = 2 and sy = 0.5 give uniform = 1.
        double uniform = Math.Sqrt(sx * sy); // strokes/text follow the mean scale, per Transform's contract
        ImmutableList<Annotation>.Builder items = State.Items.ToBuilder();
        var redactionBoxes = new List<Rect>();
        // Walking from the end means each image sees only the redactions stored after it in the
        // list. Both the boxes and the image's Box are still in pre-scale coordinates here,
        // because Transform runs after the cover.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            Annotation old = items[i];
            if (old is ShapeAnnotation redaction && redaction.Kind == ShapeKind.Redact) redactionBoxes.Add(redaction.PixelCells);
            else if (old is ImageAnnotation picture) old = CoverImageForResize(picture, redactionBoxes);
            items[i] = old.Transform(m, uniform);
        }
        Apply(new(Bitmap(px, width, height), items.ToImmutable()));
        return true;
    }

    // Source content under a vector redaction can never protect its raster image, whether
    // the image is currently above or below that redaction.
    private static ImageAnnotation CoverImageForResize(ImageAnnotation picture, IReadOnlyList<Rect> covers)
    {
        Rect destination = picture.Box;
        // A zero-size box maps to no source pixels and would divide by zero below.
        if (destination.Width <= 0 || destination.Height <= 0) return picture;
        int sourceWidth = picture.Image.PixelWidth, sourceHeight = picture.Image.PixelHeight;
        byte[]? pixels = null;
        foreach (Rect cover in covers)
        {
            Rect overlap = Rect.Intersect(destination, cover);
            if (overlap.IsEmpty || overlap.Width <= 0 || overlap.Height <= 0) continue;
            // Floor on the start edge and Ceiling on the end edge blacken every partly covered
            // source pixel. For a 50-px image shown 100 wide, an overlap from 10 to 31 blackens
            // columns 5 to 15.
            int left = Math.Clamp((int)Math.Floor((overlap.Left - destination.Left) * sourceWidth / destination.Width), 0, sourceWidth);
            int top = Math.Clamp((int)Math.Floor((overlap.Top - destination.Top) * sourceHeight / destination.Height), 0, sourceHeight);
            int right = Math.Clamp((int)Math.Ceiling((overlap.Right - destination.Left) * sourceWidth / destination.Width), 0, sourceWidth);
            int bottom = Math.Clamp((int)Math.Ceiling((overlap.Bottom - destination.Top) * sourceHeight / destination.Height), 0, sourceHeight);
            // Pixels are read only once some cover actually overlaps; with no overlap, the same
            // instance is returned.
            pixels ??= Pixels(picture.Image).px;
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    int p = (y * sourceWidth + x) * 4;
                    // Opaque black in BGRA order.
                    pixels[p] = pixels[p + 1] = pixels[p + 2] = 0;
                    pixels[p + 3] = 255;
                }
        }
        if (pixels is null) return picture;
        return picture with { Image = Bitmap(pixels, sourceWidth, sourceHeight) };
    }

    /// <summary>Append a solid-colour margin of <paramref name="size"/> px around the whole image.</summary>
    public bool AddMargin(int size, System.Windows.Media.Color color)
    {
        if (size < 1) return false;
        (byte[] px, int w, int h) = Pixels(State.Image);
        int nw = w + size * 2, nh = h + size * 2;
        if ((long)nw * nh > 100_000_000L) throw new ImageTooLargeException(nw, nh, 100_000_000L);
        var dst = new byte[nw * nh * 4];
        // Fill everything with the margin colour, then copy the original rows into the centre. For
        // example, 800×600 with size 10 becomes 820×620, and annotations shift by (10, 10).
        for (int i = 0; i < dst.Length; i += 4)
        {
            dst[i] = color.B; dst[i + 1] = color.G; dst[i + 2] = color.R; dst[i + 3] = color.A;
        }
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(px, y * w * 4, dst, ((y + size) * nw + size) * 4, w * 4);
        Matrix m = new(1, 0, 0, 1, size, size);
        return Replace(Bitmap(dst, nw, nh), m, 1);
    }

    /// <summary>
    /// Crop away a uniform-colour margin matching the top-left pixel within
    /// <paramref name="tolerance"/>; returns false when the image is already all margin.
    /// </summary>
    public bool AutoCrop(int tolerance = 12)
    {
        (byte[] px, int w, int h) = Pixels(State.Image);
        // The reference colour is the top-left pixel, compared per channel, alpha included.
        byte b0 = px[0], g0 = px[1], r0 = px[2], a0 = px[3];
        bool Plain(int x, int y)
        {
            int p = (y * w + x) * 4;
            return Math.Abs(px[p] - b0) <= tolerance && Math.Abs(px[p + 1] - g0) <= tolerance
                && Math.Abs(px[p + 2] - r0) <= tolerance && Math.Abs(px[p + 3] - a0) <= tolerance;
        }

        bool RowPlain(int y)
        {
            for (int i = 0; i < w; i++)
                if (!Plain(i, y)) return false;

            return true;
        }

        bool ColumnPlain(int x, int top, int bottom)
        {
            for (int j = top; j <= bottom; j++)
                if (!Plain(x, j)) return false;

            return true;
        }

        int top = 0, bottom = h - 1;
        while (top <= bottom && RowPlain(top)) top++;
        // Every row matches, so there is nothing to keep.
        if (top > bottom) return false;
        while (RowPlain(bottom)) bottom--;
        int left = 0, right = w - 1;
        while (ColumnPlain(left, top, bottom)) left++;
        while (ColumnPlain(right, top, bottom)) right--;
        // Crop returns false when no margin was found, since the rectangle is then the full image.
        return Crop(new(left, top, right - left + 1, bottom - top + 1));
    }

    // One history entry: the new image plus every annotation carried through the same transform.
    private bool Replace(BitmapSource image, Matrix m, double scale)
    {
        // Rotate, flip and margin keep lengths unchanged, so callers pass scale 1.
        Apply(new(image,
            State.Items.Select(a => a.Transform(m, scale)).ToImmutableList()));
        return true;
    }

    // Reads pixels as BGRA32; any other format is converted once, then edited as BGRA.
    private static (byte[] px, int w, int h) Pixels(BitmapSource source)
    {
        BitmapSource s = source.Format == PixelFormats.Bgra32 ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = s.PixelWidth, h = s.PixelHeight;
        // The buffer size is computed as long so that w * h * 4 cannot overflow int before
        // allocation.
        var px = new byte[(long)w * h * 4];
        s.CopyPixels(px, w * 4, 0);
        return (px, w, h);
    }

    private static BitmapSource Bitmap(byte[] px, int w, int h)
    {
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        // Frozen so the snapshot cannot change under the undo history.
        bmp.Freeze();
        return bmp;
    }
}
