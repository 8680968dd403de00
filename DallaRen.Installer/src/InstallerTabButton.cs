/*
 * A Button subclass that UI Automation sees as a tab item supporting the SelectionItem pattern.
 * SetSelected stores the state and, if an automation peer already exists, raises the IsSelected
 * property change through it. The peer computes its position and set size from the tab siblings in
 * the parent panel. Its Select goes through the button's own invoke path, gated by
 * PartsPolicy.TabSelectionClicks.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

// A page-navigation tab: not a subtle command — it is announced as a tab item with the
// SelectionItem pattern, names its one-of-N place, and setting it raises the selection change.
internal sealed class InstallerTabButton : Button
{
    public bool IsSelected { get; private set; }

    protected override AutomationPeer OnCreateAutomationPeer() => new InstallerTabPeer(this);

    public void SetSelected(bool selected)
    {
        // An unchanged state returns early, so no duplicate IsSelected event is raised.
        if (selected == IsSelected)
        {
            return;
        }
        bool before = IsSelected;
        IsSelected = selected;
        // FromElement only finds a peer that was already created; if automation has not asked for
        // one yet, the state changes silently.
        if (FrameworkElementAutomationPeer.FromElement(this) is InstallerTabPeer peer)
        {
            peer.Raise(before, selected);
        }
    }

    // Position within the host panel's visible tab siblings for SetSize/PositionInSet.
    internal (int Position, int Size) Place()
    {
        // A tab without a Panel parent reports itself as 1 of 1.
        if (VisualTreeHelperParent() is not Panel panel)
        {
            return (1, 1);
        }
        var tabs = panel.Children.OfType<InstallerTabButton>().ToList();
        // Each tab sibling is passed with its visibility so PartsPolicy can leave hidden ones out,
        // while IndexOf counts this tab among all siblings.
        return PartsPolicy.TabPlace(tabs.Select(tab => tab.Visibility == Visibility.Visible).ToList(), tabs.IndexOf(this));
    }

    private DependencyObject? VisualTreeHelperParent() => Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(this);
}

internal sealed class InstallerTabPeer(InstallerTabButton owner)
    : ButtonAutomationPeer(owner), Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider
{
    private readonly InstallerTabButton tab = owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.TabItem;

    protected override string GetClassNameCore() => "InstallerTabButton";

    protected override object? GetPatternCore(PatternInterface pattern) =>
        pattern == PatternInterface.SelectionItem ? this : base.GetPatternCore(pattern);

    protected override int GetPositionInSetCore() => tab.Place().Position;

    protected override int GetSizeOfSetCore() => tab.Place().Size;

    public bool IsSelected => tab.IsSelected;

    public Microsoft.UI.Xaml.Automation.Provider.IRawElementProviderSimple? SelectionContainer => null;

    public void Select()
    {
        // Selecting invokes the button like a click, so automation selection reaches the same
        // Click handlers as a pointer press.
        if (PartsPolicy.TabSelectionClicks(tab.IsSelected, tab.IsEnabled))
        {
            ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)this).Invoke();
        }
    }

    public void AddToSelection() => Select();

    public void RemoveFromSelection()
    {
        // Tabs require exactly one selected item; there is nothing to remove from.
    }

    internal void Raise(bool before, bool after) =>
        RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, before, after);
}
