/*
 * Holds one node of a navigation tree whose root may be a bar, and turns the tree into immutable
 * snapshots by recursing through Children. Parents are held through weak references, so Root and
 * Bar climb only as far as the parents that are still alive. Snapshot copies this node's Content
 * with its children's snapshots filled in, and SnapshotBar wraps this node's children with the
 * current Revision and SelectedId.
 */
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;
namespace Telsaren.StdLib.Web.NavigationBar;

internal sealed class WebNavigationNode(TelsarenInstance instance, bool bar, bool separator, bool action = false) {
    public TelsarenInstance Instance { get; } = instance;
    public bool IsBar { get; } = bar;
    public bool IsAction { get; } = action;
    public WebNavigationBarItemSnapshot Content { get; set; }
        = new(Guid.NewGuid(), separator ? "Separator" : "Item", "", "", "", "None", false, true, true, "", Array.Empty<WebNavigationBarItemSnapshot>());
    public List<WebNavigationNode> Children { get; } = [];
    public WeakReference<WebNavigationNode>? ParentReference { get; set; }
    public WebNavigationNode? Parent => ParentReference is not null && ParentReference.TryGetTarget(out var value) ? value : null;
    public WebNavigationNode Root => Parent is null ? this : Parent.Root;
    public WebNavigationNode? Bar => Root.IsBar ? Root : null;
    public bool DesignerIdentityBound { get; set; }
    public bool FinalizerRegistered { get; set; }
    public Guid? SelectedId { get; set; }
    public long Revision { get; set; } = 1;
    public string WebPage { get; set; } = "";
    /// <summary>
    /// Pre-order and lazy: each child is yielded before its own descendants, and the tree is walked
    /// again on every enumeration.
    /// </summary>
    public IEnumerable<WebNavigationNode> Descendants => Children.SelectMany(child => Enumerable.Concat([child], child.Descendants));
    public WebNavigationBarItemSnapshot Snapshot()
        => Content with { Children = Children.Select(child => child.Snapshot()).ToArray() };
    public WebNavigationBarSnapshot SnapshotBar()
        => new(1, Revision, SelectedId, Children.Select(child => child.Snapshot()).ToArray());
}
