using Telsaren.VM;

namespace Telsaren.StdLib.Web.TreeView;

/// <summary>
/// One TreeViewNode's state, kept beside its script object. While the node belongs to a
/// <see cref="WebTreeViewData"/>, Tree, Parent and Id say where; a detached node has Id 0.
/// </summary>
internal sealed class WebTreeViewNodeState
{
    public required TelsarenInstance Owner { get; init; }
    public string Text { get; set; } = "";
    public Value Icon { get; set; } = Value.NothingValue;
    public Value Tag { get; set; } = Value.NothingValue;
    public bool IsExpanded { get; set; }
    public bool IsEditable { get; set; }
    public long Id { get; set; }
    public WebTreeViewData? Tree { get; set; }
    public WebTreeViewNodeState? Parent { get; set; }
    public List<WebTreeViewNodeState> Children { get; } = [];

    /// <summary>Whether the tree holds a retain on <see cref="Owner"/>; it takes at most one.</summary>
    public bool RetainedByTree { get; set; }

    /// <summary>The parent, its parent, and so on up to the root.</summary>
    public IEnumerable<WebTreeViewNodeState> Ancestors
    {
        get
        {
            for (var current = Parent; current is not null; current = current.Parent)
                yield return current;
        }
    }
}
