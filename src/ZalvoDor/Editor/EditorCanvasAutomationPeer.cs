using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace ZalvoDor.Editor;

/// <summary>
/// The picture as screen readers see it: one child per mark, in layer order, with a multiple selection; the name
/// and help follow the crop or region rectangle, announced politely as it moves.
/// </summary>
internal sealed class EditorCanvasAutomationPeer(EditorCanvas owner) : FrameworkElementAutomationPeer(owner), ISelectionProvider
{
    private List<EditorMarkAutomationPeer> _marks = [];

    protected override string GetClassNameCore() => nameof(EditorCanvas);

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;

    protected override string GetNameCore() => owner.AutomationName;

    protected override string GetHelpTextCore() => owner.AutomationHelp;

    protected override AutomationLiveSetting GetLiveSettingCore() => AutomationLiveSetting.Polite;

    // Peers are kept per mark instance, so a client holding one keeps talking to the same mark.
    protected override List<AutomationPeer> GetChildrenCore()
    {
        IReadOnlyList<Annotation> items = owner.Document?.State.Items ?? [];
        var marks = new List<EditorMarkAutomationPeer>(items.Count);
        foreach (Annotation mark in items)
            marks.Add(_marks.FirstOrDefault(p => ReferenceEquals(p.Mark, mark) && !marks.Contains(p))
                ?? new EditorMarkAutomationPeer(owner, this, mark));
        _marks = marks;
        var children = new List<AutomationPeer>(marks);
        if (base.GetChildrenCore() is { } rest) children.AddRange(rest);
        return children;
    }

    public override object GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.Selection ? this : base.GetPattern(patternInterface);

    internal IRawElementProviderSimple Provider(AutomationPeer peer) => ProviderFromPeer(peer);

    bool ISelectionProvider.CanSelectMultiple => true;

    bool ISelectionProvider.IsSelectionRequired => false;

    IRawElementProviderSimple[] ISelectionProvider.GetSelection()
    {
        GetChildren();
        return owner.SelectedMarks
            .Select(mark => _marks.FirstOrDefault(p => ReferenceEquals(p.Mark, mark)))
            .OfType<EditorMarkAutomationPeer>()
            .Select(ProviderFromPeer)
            .ToArray();
    }
}
