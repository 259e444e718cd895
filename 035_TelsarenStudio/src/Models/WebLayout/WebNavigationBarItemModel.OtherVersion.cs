using Telsaren.StdLib.Web.NavigationBar;

namespace Telsaren.Studio.Models.WebLayout;

/// <summary>Mutable layout element for one Web navigation item, separator, or action.</summary>
public sealed class WebNavigationBarItemModel
{
    /// <summary>
    /// A fresh identifier is assigned on construction; DeepClone copies it instead, so clones keep
    /// the same Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Separators are visual spacers; Actions invoke a client-side hook.</summary>
    public bool IsSeparator { get; set; }

    /// <summary>True for client-side action items. False means navigation link.</summary>
    public bool IsAction { get; set; }

    public string Name { get; set; } = "";

    public string Text { get; set; } = "";

    /// <summary>Target URL for a navigation item.</summary>
    public string URL { get; set; } = "";

    /// <summary>Selected WebPage source identifier; blank uses escaped URL text.</summary>
    public string TargetWebPageSourceId { get; set; } = "";

    /// <summary>Generated target WebPage class name; blank uses URL text.</summary>
    public string TargetWebPageClass { get; set; }

    /// <summary>Default symbol name. None means no symbol shown.</summary>
    public string Symbol { get; set; } = nameof(WebNavigationBarSymbol.None);

    /// <summary>Open navigation target in a new tab or window.</summary>
    public bool OpenInNewTab { get; set; }

    public bool Enabled { get; set; } = true;

    public bool Visible { get; set; } = true;

    public string AccessibleName { get; set; } = "";

    /// <summary>
    /// No initializer is given, so this can be null and is copied and compared as null.
    /// </summary>
    public string Tag { get; set; }

    /// <summary>Type identifier of the corresponding navigation bar element.</summary>
    public string Type => IsSeparator ? "NavigationBarSeparator" : IsAction ? "NavigationBarAction" : "NavigationBarItem";

    /// <summary>Nested items. Separators do not use children.</summary>
    public List<WebNavigationBarItemModel> Children { get; } = new();

    /// <summary>Creates an immutable snapshot for artifact generation.</summary>
    public WebNavigationBarItemSnapshot Snapshot() => new(
        Id,
        IsSeparator ? "Separator" : "Item",
        Name,
        Text,
        URL,
        Symbol,
        OpenInNewTab,
        Enabled,
        Visible,
        AccessibleName,
        Children.Select(child => child.Snapshot()).ToArray());

    /// <summary>This item and descendants in pre-order.</summary>
    public IEnumerable<WebNavigationBarItemModel> SelfAndDescendants()
    {
        yield return this;
        foreach (var child in Children)
        {
            // Nested yield recursion walks each subtree separately, so deep trees cost time in
            // proportion to depth for every element.
            foreach (var descendant in child.SelfAndDescendants()) yield return descendant;
        }
    }

    /// <summary>Deep, independent copy preserving stable item identifiers.</summary>
    public WebNavigationBarItemModel DeepClone()
    {
        var result = new WebNavigationBarItemModel
        {
            Id = Id,
            IsSeparator = IsSeparator,
            IsAction = IsAction,
            Name = Name,
            Text = Text,
            URL = URL,
            Symbol = Symbol,
            TargetWebPageSourceId = TargetWebPageSourceId,
            TargetWebPageClass = TargetWebPageClass,
            OpenInNewTab = OpenInNewTab,
            Enabled = Enabled,
            Visible = Visible,
            AccessibleName = AccessibleName,
            Tag = Tag
        };
        // Children are cloned recursively so edits to the copy never reach the source tree.
        result.Children.AddRange(Children.Select(child => child.DeepClone()));
        return result;
    }

    /// <summary>Structural equality independent of object references.</summary>
    public bool ContentEquals(WebNavigationBarItemModel other)
    {
        // TargetWebPageClass is not compared, so items that differ only in it count as equal.
        if (Id != other.Id || IsSeparator != other.IsSeparator || IsAction != other.IsAction ||
            Name != other.Name ||
            Text != other.Text ||
            URL != other.URL || TargetWebPageSourceId != other.TargetWebPageSourceId || Symbol != other.Symbol ||
            OpenInNewTab != other.OpenInNewTab ||
            Enabled != other.Enabled || Visible != other.Visible ||
            AccessibleName != other.AccessibleName || Tag != other.Tag ||
            Children.Count != other.Children.Count)
        {
            return false;
        }

        // Children are compared pairwise in order; reordered children count as different.
        return Children.Zip(other.Children).All(pair => pair.First.ContentEquals(pair.Second));
    }
}
