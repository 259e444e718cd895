/*
 * Holds one node of an editable navigation bar tree, with ordered children, and derives from it a
 * snapshot, a deep copy and a structural equality check. VisibleEntries turns a list of siblings
 * into the entries shown: hidden items and redundant separators are dropped, and when expandedTop
 * is set, Right-placed entries move after the rest. SelfAndDescendants, Snapshot, DeepClone and
 * ContentEquals all recurse over Children in pre-order.
 */
using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.Studio.Models.WebLayout;

/// <summary>
/// One node in the visual NavigationBar layout. Structure lives on the page and
/// compiles to WebNavigationBarItem values; runtime behaviour never executes.
/// </summary>
public sealed class WebNavigationBarItemModel
{
    /// <summary>
    /// Each new node gets a fresh Id. DeepClone copies it, so a clone keeps its source's identity.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public bool IsSeparator { get; set; }
    public bool IsAction { get; set; }
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public string URL { get; set; } = "";
    public string TargetWebPageSourceId { get; set; } = "";
    public string TargetWebPageClass { get; set; } = "";
    public string Symbol { get; set; } = "None";
    public WebNavigationBarItemPlacement Placement { get; set; }
    public bool OpenInNewTab { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public string AccessibleName { get; set; } = "";
    public string Tag { get; set; } = "";
    /// <summary>
    /// Get-only, so the tree is edited by changing this list in place. Its order is the display
    /// order, and ContentEquals compares it.
    /// </summary>
    public List<WebNavigationBarItemModel> Children { get; } = [];

    /// <summary>The authored runtime item type for this node.</summary>
    public string Type => IsSeparator ? "NavigationBarSeparator" :
        IsAction ? "NavigationBarAction" : "NavigationBarItem";

    /// <summary>Immutable compile and protocol snapshot for this exact subtree.</summary>
    public WebNavigationBarItemSnapshot Snapshot() => new(
        Id, IsSeparator ? "Separator" : "Item", Name, Text, URL, Symbol,
        OpenInNewTab, Enabled, Visible, AccessibleName,
        [.. Children.Select(child => child.Snapshot())]);

    internal static IReadOnlyList<WebNavigationBarItemModel> VisibleEntries(
        IEnumerable<WebNavigationBarItemModel> items, bool expandedTop = false)
    {
        var visible = new List<WebNavigationBarItemModel>();
        // A separator is kept only when it directly follows a kept non-separator, so leading
        // separators and runs of separators collapse. For example, [Sep, A, Sep, Sep, B] becomes
        // [A, Sep, B].
        foreach (var item in items)
            if (item.Visible && (!item.IsSeparator ||
                                 visible.Count > 0 && !visible[^1].IsSeparator))
                visible.Add(item);
        // Dropping a trailing separator means every kept separator has kept entries on both sides.
        // This keeps the i - 1 and i + 1 lookups below in range.
        if (visible.Count > 0 && visible[^1].IsSeparator)
            visible.RemoveAt(visible.Count - 1);
        if (!expandedTop) return visible;

        var top = new List<WebNavigationBarItemModel>();
        var bottom = new List<WebNavigationBarItemModel>();
        for (var i = 0; i < visible.Count; i++)
        {
            var entry = visible[i];
            var placement = entry.Placement;
            // A separator takes the placement of the entry before it and is dropped when the entry
            // after it differs. For example, [A Left, Sep, B Right] gives top [A] and bottom [B].
            if (entry.IsSeparator)
            {
                placement = visible[i - 1].Placement;
                if (placement != visible[i + 1].Placement) continue;
            }
            (placement == WebNavigationBarItemPlacement.Right ? bottom : top).Add(entry);
        }
        // Right-placed entries come after all the others, and each group keeps its relative order.
        top.AddRange(bottom);
        return top;
    }

    /// <summary>Self and descendants in deterministic pre-order.</summary>
    public IEnumerable<WebNavigationBarItemModel> SelfAndDescendants()
    {
        yield return this;
        foreach (var child in Children)
            foreach (var item in child.SelfAndDescendants()) yield return item;
    }

    public WebNavigationBarItemModel DeepClone()
    {
        var copy = new WebNavigationBarItemModel
        {
            Id = Id, IsSeparator = IsSeparator, IsAction = IsAction,
            Name = Name, Text = Text, URL = URL, Symbol = Symbol,
            TargetWebPageSourceId = TargetWebPageSourceId,
            TargetWebPageClass = TargetWebPageClass,
            Placement = Placement, OpenInNewTab = OpenInNewTab,
            Enabled = Enabled, Visible = Visible,
            AccessibleName = AccessibleName, Tag = Tag
        };
        copy.Children.AddRange(Children.Select(child => child.DeepClone()));
        return copy;
    }

    /// <summary>
    /// Compares Id and every authored field, then the children pairwise in order. Reordered
    /// children therefore make two nodes unequal.
    /// </summary>
    public bool ContentEquals(WebNavigationBarItemModel other) =>
        Id == other.Id && IsSeparator == other.IsSeparator &&
        IsAction == other.IsAction && Name == other.Name && Text == other.Text &&
        URL == other.URL && TargetWebPageSourceId == other.TargetWebPageSourceId &&
        TargetWebPageClass == other.TargetWebPageClass &&
        Symbol == other.Symbol && Placement == other.Placement &&
        OpenInNewTab == other.OpenInNewTab && Enabled == other.Enabled &&
        Visible == other.Visible && AccessibleName == other.AccessibleName &&
        Tag == other.Tag && Children.Count == other.Children.Count &&
        Children.Zip(other.Children)
            .All(pair => pair.First.ContentEquals(pair.Second));
}
