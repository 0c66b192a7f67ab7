using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Editor;

/// <summary>
/// One screenshot being edited: its state plus bounded undo/redo. Each successful edit is an
/// immutable <see cref="EditorState"/> swap; history is capped at <see cref="UndoLimit"/> so
/// a long editing session can't grow without bound. <see cref="Changed"/> tells the view to redraw.
/// </summary>
public sealed partial class EditorDocument
{
    public const int UndoLimit = 50;

    public EditorState State { get; private set; }

    public string? FilePath { get; set; }
    public DateTime Taken { get; }
    public bool Dirty { get; private set; }
    public bool ReadQr { get; init; }
    public AlbumRecovery? Recovery { get; init; }

    public event Action? Changed;

    // Storing annotations with the snapshot they were drawn on means undo restores the two
    // together; re-projecting across an image change is the explicit job of Transform, not an
    // accident of two histories drifting apart.
    private readonly Stack<EditorState> _undo = new();
    private readonly Stack<EditorState> _redo = new();

    public EditorDocument(BitmapSource image, string? path = null, DateTime? taken = null)
    {
        // Freezing makes the snapshot immutable, which the shared undo history relies on; a bitmap
        // that cannot be frozen is kept as is.
        if (!image.IsFrozen && image.CanFreeze) image.Freeze();
        State = new(image, ImmutableList<Annotation>.Empty);
        Original = image;
        FilePath = path;
        Taken = taken ?? DateTime.Now;
    }

    // Rebuilding a document from a saved project: same invariants as the ctor, but the state
    // comes with its log already in it (annotations live on the snapshot, not on the document).
    public static EditorDocument Restore(BitmapSource original, EditorState restored, DateTime taken)
    {
        if (!restored.Image.IsFrozen && restored.Image.CanFreeze) restored.Image.Freeze();
        // The restored document starts with empty undo and redo stacks and is not Dirty.
        return new(original, taken: taken) { State = restored };
    }

    // The capture as taken. Edits compose from the current snapshot, so the original never
    // mutates and resetting is one assignment inside one undoable Apply.
    public BitmapSource Original { get; }
    public BitmapSource Image => State.Image;
    public int PixelWidth => State.Image.PixelWidth;
    public int PixelHeight => State.Image.PixelHeight;
    public bool CanUndo => _undo.Count > 0;
    internal int UndoCount => _undo.Count; // test seam: pins the trim-depth cap
    public bool CanRedo => _redo.Count > 0;

    public void Apply(EditorState next)
    {
        // Re-applying the current state would push a duplicate undo entry.
        if (ReferenceEquals(next, State)) return;
        _undo.Push(State);
        // Trim runs after the push so the cap counts the entry just added.
        Trim(_undo);
        // A new edit starts a new branch, so the old redo entries no longer apply.
        _redo.Clear();
        State = next;
        Dirty = true;
        Changed?.Invoke();
    }

    // Annotation convenience over Apply: each derives the next state from the current one,
    // so every change lands as one undo step.
    public void Add(Annotation a) => Apply(State with { Items = State.Items.Add(a) });

    public void Replace(Annotation old, Annotation now)
    {
        // Matching is by reference, so two annotations with equal values are never confused; an
        // unknown annotation is a no-op with no history entry.
        int i = State.Items.FindIndex(a => ReferenceEquals(a, old));
        if (i >= 0) Apply(State with { Items = State.Items.SetItem(i, now) });
    }

    public void Remove(Annotation a)
    {
        int i = State.Items.FindIndex(m => ReferenceEquals(m, a));
        if (i >= 0) Apply(State with { Items = State.Items.RemoveAt(i) });
    }
}
