/*
 * Represents one capture to UI Automation, with SelectionItem and Invoke patterns that both act
 * through the owning CoverFlow. The peer keeps its capture and finds its current index by id on
 * every call, so its name, offscreen state and selection follow the list as it changes. An index
 * of -1 means the capture has left the list. Select and Invoke first check that the carousel is
 * enabled and still holds the capture.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using ZalvoDor.Services;

namespace ZalvoDor.Controls;

/// <summary>One capture of a CoverFlow: selectable (brings it to the front) and invokable (opens it).</summary>
internal sealed class CoverFlowItemAutomationPeer(CoverFlowAutomationPeer list, CaptureItem item)
    : AutomationPeer, ISelectionItemProvider, IInvokeProvider
{
    internal CaptureItem Item => item;

    private CoverFlow Flow => list.Flow;

    /// <summary>
    /// Looked up by id on every use; -1 once the capture is gone.
    /// </summary>
    private int Index => Flow.IndexOf(item.Id);

    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface is PatternInterface.SelectionItem or PatternInterface.Invoke ? this : null;

    protected override string GetAcceleratorKeyCore() => "";

    protected override string GetAccessKeyCore() => "";

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ListItem;

    protected override string GetAutomationIdCore() => "Capture" + item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// An on-screen item reports the whole carousel's rectangle, not its card's.
    /// </summary>
    protected override Rect GetBoundingRectangleCore() => IsOffscreenCore() ? Rect.Empty : list.GetBoundingRectangle();

    protected override List<AutomationPeer>? GetChildrenCore() => null;

    protected override string GetClassNameCore() => "CoverFlowItem";

    /// <summary>
    /// The carousel's own clickable point is used for every item.
    /// </summary>
    protected override Point GetClickablePointCore() => list.GetClickablePoint();

    protected override string GetHelpTextCore() => "";

    protected override string GetItemStatusCore() => "";

    protected override string GetItemTypeCore() => "";

    protected override AutomationPeer? GetLabeledByCore() => null;

    /// <summary>
    /// A removed capture has an empty name.
    /// </summary>
    protected override string GetNameCore() => Index is var index and >= 0 ? Flow.NameOf(index) : "";

    protected override AutomationOrientation GetOrientationCore() => AutomationOrientation.None;

    /// <summary>
    /// Only the selected item reports focus, and only while the carousel holds keyboard focus.
    /// </summary>
    protected override bool HasKeyboardFocusCore() => Flow.IsKeyboardFocused && IsSelected;

    protected override bool IsContentElementCore() => true;

    protected override bool IsControlElementCore() => true;

    protected override bool IsEnabledCore() => Flow.IsEnabled;

    protected override bool IsKeyboardFocusableCore() => Flow.Focusable;

    /// <summary>
    /// A capture not in the list counts as offscreen.
    /// </summary>
    protected override bool IsOffscreenCore() => Index is var index and >= 0 ? Flow.IsOffscreen(index) : true;

    protected override bool IsPasswordCore() => false;

    protected override bool IsRequiredForFormCore() => false;

    protected override void SetFocusCore()
    {
        // Focusing an item selects it, then focuses the carousel itself.
        Select();
        Flow.Focus();
    }

    public bool IsSelected => Flow.SelectedItem?.Id == item.Id;

    public IRawElementProviderSimple SelectionContainer => list.Provider(list);

    public void AddToSelection() => Select();

    public void RemoveFromSelection()
    {
        // For any item other than the selected one, this does nothing.
        if (IsSelected) throw new InvalidOperationException("The carousel always keeps one capture selected.");
    }

    public void Select()
    {
        Check();
        // Check has made sure Index is not -1, and the carousel's coercion clamps the value
        // anyway.
        Flow.SelectedIndex = Index;
    }

    public void Invoke()
    {
        Check();
        Flow.Activate(item);
    }

    private void Check()
    {
        // Enabled state is checked before availability, so a disabled carousel reports that first.
        if (!Flow.IsEnabled) throw new ElementNotEnabledException();
        if (Index < 0) throw new ElementNotAvailableException();
    }
}
