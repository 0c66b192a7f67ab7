/*
 * Exposes one annotation to UI Automation clients by forwarding each request to the owning canvas.
 * Selection calls map onto the canvas's selection methods. Move and resize go through the canvas,
 * and the peer then holds the instance the canvas returns, so later name, bounds, id and selection
 * checks refer to the mark as it is now. The canvas peer reuses one of these per mark instance,
 * matching by reference.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using ZalvoDor.Services;

namespace ZalvoDor.Editor;

/// <summary>
/// One mark on the picture for screen readers: named by <see cref="EditorCanvas.Describe"/>, selectable, and moved or
/// resized in screen pixels, each as one undo step.
/// </summary>
internal sealed class EditorMarkAutomationPeer(EditorCanvas owner, EditorCanvasAutomationPeer parent, Annotation mark)
    : AutomationPeer, ISelectionItemProvider, ITransformProvider
{
    /// <summary>The mark as it is now; moving or resizing through this peer follows it to its new instance.</summary>
    public Annotation Mark { get; private set; } = mark;

    protected override string GetNameCore() => EditorCanvas.Describe(Mark);

    protected override string GetAutomationIdCore()
    {
        // The id is the mark's 1-based layer position, found by reference: the third item gets
        // "Mark-3". Reordering changes it, and a mark no longer in the document gets an empty id.
        IReadOnlyList<Annotation> items = owner.Document?.State.Items ?? [];
        for (int i = 0; i < items.Count; i++)
            if (ReferenceEquals(items[i], Mark)) return "Mark-" + (i + 1);
        return "";
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;

    protected override string GetLocalizedControlTypeCore() => LocaleManager.Loc("Str_Mark_ControlType");

    protected override string GetClassNameCore() => Mark.GetType().Name;

    protected override Rect GetBoundingRectangleCore() => owner.ScreenRect(Mark.Bounds);

    protected override Point GetClickablePointCore()
    {
        Rect r = GetBoundingRectangleCore();
        // An empty bounding rectangle gives NaN coordinates. Otherwise the centre is used: a
        // rectangle at (100, 40) sized 20 by 10 gives (110, 45).
        return r.IsEmpty ? new Point(double.NaN, double.NaN) : new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
    }

    /// <summary>
    /// The mark counts as offscreen when the canvas is hidden or its screen rectangle is empty.
    /// </summary>
    protected override bool IsOffscreenCore() => !owner.IsVisible || GetBoundingRectangleCore().IsEmpty;

    protected override List<AutomationPeer>? GetChildrenCore() => null;

    protected override string GetAcceleratorKeyCore() => "";

    protected override string GetAccessKeyCore() => "";

    protected override string GetHelpTextCore() => "";

    protected override string GetItemStatusCore() => owner.IsSelected(Mark) ? LocaleManager.Loc("Str_Mark_Selected") : "";

    protected override string GetItemTypeCore() => "";

    protected override AutomationPeer? GetLabeledByCore() => null;

    protected override AutomationOrientation GetOrientationCore() => AutomationOrientation.None;

    protected override bool HasKeyboardFocusCore() => false;

    protected override bool IsContentElementCore() => true;

    protected override bool IsControlElementCore() => true;

    protected override bool IsEnabledCore() => owner.IsEnabled;

    protected override bool IsKeyboardFocusableCore() => false;

    protected override bool IsPasswordCore() => false;

    protected override bool IsRequiredForFormCore() => false;

    // A mark takes no focus of its own: focusing it focuses the picture with the mark selected.
    protected override void SetFocusCore()
    {
        owner.Focus();
        owner.Select(Mark);
    }

    /// <summary>
    /// Only the selection-item and transform patterns are offered; every other request gets null.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface is PatternInterface.SelectionItem or PatternInterface.Transform ? this : null;

    bool ISelectionItemProvider.IsSelected => owner.IsSelected(Mark);

    /// <summary>
    /// The canvas peer is the container, so clients read the whole multiple selection from its
    /// GetSelection.
    /// </summary>
    IRawElementProviderSimple ISelectionItemProvider.SelectionContainer => parent.Provider(parent);

    void ISelectionItemProvider.Select() => owner.Select(Mark);

    void ISelectionItemProvider.AddToSelection() => owner.AddToSelection(Mark);

    void ISelectionItemProvider.RemoveFromSelection() => owner.RemoveFromSelection(Mark);

    bool ITransformProvider.CanMove => true;

    bool ITransformProvider.CanResize => true;

    bool ITransformProvider.CanRotate => false;

    /// <summary>
    /// Keeping the returned instance matters: the old one has been replaced in the document, so
    /// reference lookups on it would no longer find the mark.
    /// </summary>
    void ITransformProvider.Move(double x, double y) => Mark = owner.MoveMarkTo(Mark, new Point(x, y));

    void ITransformProvider.Resize(double width, double height) => Mark = owner.ResizeMarkTo(Mark, width, height);

    /// <summary>
    /// Rotation is refused with an exception, matching CanRotate being false.
    /// </summary>
    void ITransformProvider.Rotate(double degrees) => throw new InvalidOperationException(LocaleManager.Loc("Str_Mark_NoRotate"));
}
