/*
 * Exposes the carousel to UI Automation as a single-selection list with one item peer per capture.
 * GetChildrenCore keeps peers by capture id between calls and reuses one while the id still maps
 * to the same item object. RaiseSelection and GetSelection look peers up in that cache, and
 * GetSelection refreshes it first through GetChildren.
 */
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace ZalvoDor.Controls;

/// <summary>The carousel as a list with one selected item; each capture is a list item of its own.</summary>
internal sealed class CoverFlowAutomationPeer(CoverFlow owner) : FrameworkElementAutomationPeer(owner), ISelectionProvider
{
    /// <summary>
    /// Item peers keyed by capture id, rebuilt on each GetChildrenCore call so only ids in the
    /// current list remain.
    /// </summary>
    private readonly Dictionary<long, CoverFlowItemAutomationPeer> _items = [];

    internal CoverFlow Flow => owner;

    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.Selection ? this : base.GetPattern(patternInterface);

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;

    protected override string GetClassNameCore() => nameof(CoverFlow);

    protected override List<AutomationPeer> GetChildrenCore()
    {
        var peers = new List<AutomationPeer>(owner.Items.Count);
        var kept = new Dictionary<long, CoverFlowItemAutomationPeer>();
        foreach (var item in owner.Items)
        {
            // A peer is reused only while its Item is the same object; a replaced capture with the
            // same id gets a new peer.
            if (!_items.TryGetValue(item.Id, out var peer) || !ReferenceEquals(peer.Item, item))
                peer = new CoverFlowItemAutomationPeer(this, item);
            kept[item.Id] = peer;
            peers.Add(peer);
        }
        // Rebuilding from kept drops ids that left the list; with duplicate ids, the last peer
        // wins.
        _items.Clear();
        foreach (var (id, peer) in kept) _items[id] = peer;
        return peers;
    }

    internal IRawElementProviderSimple Provider(AutomationPeer peer) => ProviderFromPeer(peer);

    /// <summary>Tells UI Automation the selection moved from one card to another.</summary>
    internal void RaiseSelection(int oldIndex, int newIndex)
    {
        var items = owner.Items;
        // Nothing is raised when the new item has no peer yet, for example before any client asked
        // for children.
        if (newIndex < 0 || newIndex >= items.Count || !_items.TryGetValue(items[newIndex].Id, out var selected)) return;
        if (AutomationPeer.ListenerExists(AutomationEvents.SelectionItemPatternOnElementSelected))
            selected.RaiseAutomationEvent(AutomationEvents.SelectionItemPatternOnElementSelected);
        if (oldIndex >= 0 && oldIndex < items.Count && _items.TryGetValue(items[oldIndex].Id, out var previous))
            previous.RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, true, false);
    }

    bool ISelectionProvider.CanSelectMultiple => false;

    /// <summary>
    /// Matches RemoveFromSelection, which refuses to leave the list with nothing selected.
    /// </summary>
    bool ISelectionProvider.IsSelectionRequired => true;

    IRawElementProviderSimple[] ISelectionProvider.GetSelection()
    {
        if (owner.SelectedItem is not { } item) return [];
        // Refreshes the peer cache, so the selected item's peer exists.
        GetChildren();
        return _items.TryGetValue(item.Id, out var peer) ? [ProviderFromPeer(peer)] : [];
    }
}
