using System.Collections.Immutable;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Editor;

/// <summary>
/// One undo step of a document: the bitmap and the marks drawn on it. Every edit makes a new instance, so
/// history and the QR/OCR caches tell states apart by reference.
/// </summary>
public sealed record EditorState(BitmapSource Image, ImmutableList<Annotation> Items);
