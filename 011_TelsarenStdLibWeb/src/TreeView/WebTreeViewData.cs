/*
 * Keeps the node tree behind a web tree view control. It gives each node attached to this instance
 * a fresh id, tracks which ids are selected, and enforces limits on node count, text size and
 * encoded snapshot size. Structural edits, setters and selection methods update _roots, _nodesById
 * and _selection together and then call Changed. Changed builds a payload, checks its JSON size,
 * increments Revision and invokes the publish callback. Host callbacks retain and release held
 * Values, raise named events with Value arguments, and turn icon objects into snapshot form.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.TreeView;

internal sealed class WebTreeViewData
{
    /// <summary>
    /// Checked in Attach against NodeCount plus the nodes an insertion would newly add.
    /// </summary>
    public const int MaximumNodes = 5_000;
    /// <summary>
    /// Counted in UTF-8 bytes rather than characters, by ValidateText.
    /// </summary>
    public const int MaximumTextBytes = 16 * 1_024;
    /// <summary>
    /// Compared in Changed against the serialized length of the whole payload.
    /// </summary>
    public const int MaximumSnapshotBytes = 2 * 1_024 * 1_024;

    /// <summary>
    /// Node owners, icons and tags held by the tree are passed to _retain once when they start
    /// being held and to _release once when dropped.
    /// </summary>
    private readonly Action<Value> _retain;
    private readonly Action<Value> _release;
    private readonly Action _publish;
    private readonly Action<string, Value[]> _fireEvent;
    private readonly Func<TelsarenInstance, WebTreeViewIconSnapshot?> _resolveIcon;
    private readonly List<WebTreeViewNodeState> _roots = [];
    /// <summary>
    /// Filled in Attach and emptied in DetachSubtree; Find also checks the node's Tree, so an entry
    /// for a node that has left this tree is never returned.
    /// </summary>
    private readonly Dictionary<long, WebTreeViewNodeState> _nodesById = [];
    /// <summary>
    /// ApplySelection keeps these ids in pre-order position of the tree, not in the order they were
    /// picked.
    /// </summary>
    private readonly List<long> _selection = [];
    private bool _multiple;
    private int _rowHeight;
    private bool _allowDragReorder;
    /// <summary>
    /// Ids start at 1 and are not reused by this instance; a detached node gets id 0, which Find
    /// rejects.
    /// </summary>
    private long _nextId = 1;
    /// <summary>
    /// -1 means no scroll request is pending.
    /// </summary>
    private long _scrollToId = -1;

    public WebTreeViewData(
        Action<Value> retain,
        Action<Value> release,
        Action publish,
        Action<string, Value[]> fireEvent,
        Func<TelsarenInstance, WebTreeViewIconSnapshot?> resolveIcon)
    {
        _retain = retain;
        _release = release;
        _publish = publish;
        _fireEvent = fireEvent;
        _resolveIcon = resolveIcon;
    }

    /// <summary>
    /// Advanced only in Changed, after the snapshot size check passes.
    /// </summary>
    public long Revision { get; private set; } = 1;
    public int NodeCount { get; private set; }
    public bool Multiple => _multiple;
    public int RowHeight => _rowHeight;
    public bool AllowDragReorder => _allowDragReorder;
    public IReadOnlyList<WebTreeViewNodeState> Roots => _roots;
    public IReadOnlyList<long> SelectedIds => _selection;

    public void SetMultiple(bool multiple)
    {
        if (_multiple == multiple)
            return;
        _multiple = multiple;
        // Selection is stored in pre-order, so Take(1) keeps the topmost selected node;
        // ApplySelection then publishes through Changed itself.
        if (!_multiple && _selection.Count > 1)
        {
            ApplySelection(_selection.Take(1), notify: true);
        }
        else
        {
            Changed();
        }
    }

    public void SetRowHeight(int rowHeight)
    {
        if (_rowHeight == rowHeight) return;
        _rowHeight = rowHeight;
        Changed();
    }

    public void SetAllowDragReorder(bool allowed)
    {
        if (_allowDragReorder == allowed) return;
        _allowDragReorder = allowed;
        Changed();
    }

    public void Insert(
        WebTreeViewNodeState node,
        WebTreeViewNodeState? parent,
        long index)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Both checks reject moves that would put a node inside its own subtree and form a cycle.
        if (ReferenceEquals(node, parent))
            throw Invalid("A node cannot become its own child.");
        if (parent is not null && IsDescendantOf(parent, node))
            throw Invalid("A node cannot be inserted beneath its own descendant.");

        // Removing the node from another tree releases that tree's hold and resets its id, so
        // Attach below treats it as new here.
        var sourceTree = node.Tree;
        if (sourceTree is not null && !ReferenceEquals(sourceTree, this))
            sourceTree.Remove(node);

        if (ReferenceEquals(node.Tree, this))
        {
            var oldParent = node.Parent;
            // Moving within the same list discounts the node itself: for children [A,B,C] and
            // moving B under the same parent, available is 2, so valid indexes are 0 to 2 once B
            // is taken out.
            var available = (parent?.Children ?? _roots).Count -
                (ReferenceEquals(oldParent, parent) ? 1 : 0);
            // A node moved within its own list may name the list's full count, which appends.
            if (index == available + 1 && ReferenceEquals(oldParent, parent)) index = available;
            if (index < 0 || index > available)
                throw Invalid($"The insertion index {index} is outside the collection.");
            (oldParent?.Children ?? _roots).Remove(node);
        }
        else
        {
            // A node outside any tree may still record a parent; unlinking it there keeps it
            // listed under only one parent.
            node.Parent?.Children.Remove(node);
        }

        var destination = parent?.Children ?? _roots;
        // For moved nodes the list has already shrunk, so this bound matches available; for new
        // nodes it is the first range check.
        if (index < 0 || index > destination.Count)
            throw Invalid($"The insertion index {index} is outside the collection.");
        Attach(node, parent, checked((int)index));
        Changed();
    }

    public void Remove(WebTreeViewNodeState node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Nodes belonging to another tree or to none are ignored without error.
        if (!ReferenceEquals(node.Tree, this))
            return;
        var parent = node.Parent;
        // If the node is not in the list its Parent names, nothing is detached and nothing is
        // published.
        if (!(parent?.Children ?? _roots).Remove(node))
            return;
        DetachSubtree(node);
        Changed();
    }

    public void RemoveAllRoots()
    {
        if (_roots.Count == 0) return;
        var roots = _roots.ToArray();
        _roots.Clear();
        foreach (var root in roots)
            DetachSubtree(root);
        Changed();
    }

    public WebTreeViewNodeState? Find(long id)
    {
        // Ids below 1 are never issued, so they are rejected before the lookup.
        if (id < 1 || !_nodesById.TryGetValue(id, out var node))
            return null;
        return ReferenceEquals(node.Tree, this) ? node : null;
    }

    /// <summary>
    /// An out-of-range index yields null instead of throwing.
    /// </summary>
    public WebTreeViewNodeState? RootAt(long index) =>
        index < 0 || index >= _roots.Count ? null : _roots[checked((int)index)];

    public List<WebTreeViewNodeState> PreOrder()
    {
        var result = new List<WebTreeViewNodeState>(NodeCount);
        AppendPreOrder(_roots, result);
        return result;
    }

    /// <summary>
    /// Includes children only under expanded nodes, matching the visible rows; SelectIntent uses it
    /// for range selection.
    /// </summary>
    public List<WebTreeViewNodeState> DisplayOrder()
    {
        var result = new List<WebTreeViewNodeState>(NodeCount);
        AppendDisplayOrder(_roots, result);
        return result;
    }

    private static void AppendPreOrder(
        List<WebTreeViewNodeState> nodes,
        List<WebTreeViewNodeState> result)
    {
        foreach (var node in nodes)
        {
            result.Add(node);
            AppendPreOrder(node.Children, result);
        }
    }

    private static void AppendDisplayOrder(
        List<WebTreeViewNodeState> nodes,
        List<WebTreeViewNodeState> result)
    {
        foreach (var node in nodes)
        {
            result.Add(node);
            if (node.IsExpanded)
                AppendDisplayOrder(node.Children, result);
        }
    }

    public void SetText(WebTreeViewNodeState node, string text)
    {
        ValidateText(text);
        // An unchanged text causes no revision or publish.
        if (node.Text == text) return;
        node.Text = text;
        Changed();
    }

    /// <summary>
    /// SameValue compares objects by reference; the new icon is retained before the old one is
    /// released.
    /// </summary>
    public void SetIcon(WebTreeViewNodeState node, Value icon)
    {
        if (SameValue(node.Icon, icon)) return;
        if (!icon.IsNothing)
            _retain(icon);
        var oldIcon = node.Icon;
        node.Icon = icon;
        if (!oldIcon.IsNothing)
            _release(oldIcon);
        Changed();
    }

    public void SetTag(WebTreeViewNodeState node, Value tag)
    {
        // Tags are not part of the snapshot payload, so a tag change does not call Changed.
        if (node.Tag.Equals(tag)) return;
        if (!tag.IsNothing)
            _retain(tag);
        var oldTag = node.Tag;
        node.Tag = tag;
        if (!oldTag.IsNothing)
            _release(oldTag);
    }

    public void SetExpanded(WebTreeViewNodeState node, bool expanded)
    {
        // There is no unchanged-value guard here, so every call raises NodeExpanded or
        // NodeCollapsed and publishes.
        node.IsExpanded = expanded;
        _fireEvent(expanded ? "NodeExpanded" : "NodeCollapsed", [Value.Obj(node.Owner)]);
        Changed();
    }

    public void SetEditable(WebTreeViewNodeState node, bool editable)
    {
        if (node.IsEditable == editable) return;
        node.IsEditable = editable;
        Changed();
    }

    public void ExpandAll()
    {
        // Walks every node, collapsed subtrees included, so a tree of n nodes raises n events and
        // n publishes.
        foreach (var node in PreOrder())
            SetExpanded(node, true);
    }

    public void CollapseAll()
    {
        foreach (var node in PreOrder())
            SetExpanded(node, false);
    }

    /// <summary>
    /// Ids that no longer resolve to a node in this tree are skipped.
    /// </summary>
    public IReadOnlyList<WebTreeViewNodeState> SelectedNodes =>
        _selection.Select(Find).OfType<WebTreeViewNodeState>().ToArray();

    public bool IsSelected(WebTreeViewNodeState node) =>
        _selection.Contains(node.Id);

    public void Select(WebTreeViewNodeState node) =>
        ApplySelection([node.Id], notify: true);

    public void SelectAll()
    {
        // Has no effect in single-selection mode.
        if (!_multiple) return;
        ApplySelection(PreOrder().Select(node => node.Id), notify: true);
    }

    public void DeselectAll() =>
        ApplySelection([], notify: true);

    /// <summary>
    /// Single mode replaces the selection; additive toggles the node; otherwise a valid anchor adds
    /// every visible row between anchor and node, for example order [A,B,C,D], anchor B, node D
    /// adds B, C and D to what is already selected.
    /// </summary>
    public void SelectIntent(
        WebTreeViewNodeState node,
        bool additive,
        long anchorId)
    {
        if (!_multiple)
        {
            ApplySelection([node.Id], notify: true);
            return;
        }

        if (additive)
        {
            ApplySelection(
                _selection.Contains(node.Id)
                    ? _selection.Where(id => id != node.Id)
                    : _selection.Append(node.Id),
                notify: true);
            return;
        }

        if (anchorId >= 1 && Find(anchorId) is { } anchor)
        {
            var order = DisplayOrder();
            var anchorIndex = order.IndexOf(anchor);
            var nodeIndex = order.IndexOf(node);
            // Either node being hidden under a collapsed ancestor drops to the plain single
            // selection below.
            if (anchorIndex >= 0 && nodeIndex >= 0)
            {
                var first = Math.Min(anchorIndex, nodeIndex);
                var last = Math.Max(anchorIndex, nodeIndex);
                var range = order.GetRange(first, last - first + 1);
                ApplySelection(
                    _selection.Concat(range.Select(candidate => candidate.Id)),
                    notify: true);
                return;
            }
        }
        ApplySelection([node.Id], notify: true);
    }

    /// <summary>
    /// Ids are de-duplicated, filtered to live nodes and sorted by pre-order position; for example
    /// [7,3,7], where node 3 comes first in pre-order, becomes [3,7].
    /// </summary>
    private void ApplySelection(IEnumerable<long> ids, bool notify)
    {
        var position = new Dictionary<long, int>(NodeCount);
        var next = 0;
        foreach (var item in PreOrder())
            position[item.Id] = next++;
        var accepted = ids.Distinct()
            .Where(id => Find(id) is not null)
            .OrderBy(id => position.TryGetValue(id, out var at) ? at : int.MaxValue)
            .ToList();
        // Single mode keeps the topmost accepted id.
        if (!_multiple && accepted.Count > 1)
            accepted = [accepted[0]];
        // An identical selection raises no event and does not publish.
        if (_selection.SequenceEqual(accepted)) return;
        _selection.Clear();
        _selection.AddRange(accepted);
        if (notify)
        {
            _fireEvent("SelectionChanged", []);
            Changed();
        }
    }

    public void ScrollToNode(WebTreeViewNodeState node)
    {
        // Ancestors outside this tree are skipped, and the list is copied before SetExpanded runs
        // on each one.
        foreach (var ancestor in node.Ancestors.Where(ancestor => ReferenceEquals(ancestor.Tree, this)).ToArray())
            SetExpanded(ancestor, true);
        _scrollToId = node.Id;
        Select(node);
        // Publishes even when Select found the selection unchanged, so the pending scroll target
        // reaches a snapshot.
        Changed();
    }

    public void Reorder(
        WebTreeViewNodeState source,
        WebTreeViewNodeState target,
        string position)
    {
        if (!_allowDragReorder)
            throw Invalid("Node reordering is disabled.");
        // Rejects drops onto the source itself or its own subtree, which would create a cycle.
        if (ReferenceEquals(source, target) || IsDescendantOf(target, source))
            throw Invalid("A node cannot be dropped onto itself or one of its descendants.");

        // Source is removed before the target index is read: for siblings [A,B,C], dropping A
        // after C finds C at 1 in [B,C], so A goes to index 2.
        var oldParent = source.Parent;
        (oldParent?.Children ?? _roots).Remove(source);

        List<WebTreeViewNodeState> destination;
        int index;
        WebTreeViewNodeState? destinationParent;
        // "onto" appends as the target's last child and expands the target; any other value except
        // "before" places the source after the target.
        if (position == "onto")
        {
            destination = target.Children;
            index = destination.Count;
            destinationParent = target;
            SetExpanded(target, true);
        }
        else
        {
            destination = target.Parent?.Children ?? _roots;
            var targetIndex = destination.IndexOf(target);
            index = position == "before" ? targetIndex : targetIndex + 1;
            destinationParent = target.Parent;
        }

        source.Parent = destinationParent;
        // An index equal to the count appends.
        if (index >= destination.Count)
            destination.Add(source);
        else
            destination.Insert(index, source);
        // Read back after insertion so the event reports the final position.
        var newIndex = destination.IndexOf(source);
        _fireEvent("NodeDragReordered", [
            Value.Obj(source.Owner),
            destinationParent is null ? Value.NothingValue : Value.Obj(destinationParent.Owner),
            Value.Int(newIndex),
        ]);
        Changed();
    }

    /// <summary>
    /// Text is stored even when equal; NodeEdited with the old text and a publish happen only on an
    /// ordinal difference.
    /// </summary>
    public void CommitEdit(WebTreeViewNodeState node, string text)
    {
        if (!node.IsEditable)
            throw Invalid("The node is not editable.");
        ValidateText(text);
        var oldText = node.Text;
        node.Text = text;
        if (!string.Equals(oldText, text, StringComparison.Ordinal))
        {
            _fireEvent("NodeEdited", [Value.Obj(node.Owner), Value.Str(oldText)]);
            Changed();
        }
    }

    public void DoublePressed(WebTreeViewNodeState node) =>
        _fireEvent("NodeDoublePressed", [Value.Obj(node.Owner)]);

    public WebTreeViewSnapshot CreateSnapshot(Guid controlId)
    {
        // The scroll target goes into one snapshot only and is then cleared.
        var scrollToId = _scrollToId;
        _scrollToId = -1;
        return new WebTreeViewSnapshot(controlId, BuildPayload(scrollToId));
    }

    /// <summary>
    /// Ids are cast with checked conversion, so an id above int.MaxValue throws OverflowException;
    /// only object icons are resolved.
    /// </summary>
    private IReadOnlyList<WebTreeViewNodeSnapshot> CreateNodeSnapshots(
        List<WebTreeViewNodeState> nodes) =>
        nodes.Select(node => new WebTreeViewNodeSnapshot(
            checked((int)node.Id),
            node.Text,
            node.Icon.IsObject && node.Icon.AsObject is { } icon
                ? _resolveIcon(icon)
                : null,
            node.IsExpanded,
            node.IsEditable,
            CreateNodeSnapshots(node.Children))).ToArray();

    public void Refresh() => Changed();

    /// <summary>
    /// Unlinks every node and releases owners held by the tree, without raising events or
    /// publishing.
    /// </summary>
    public void Dispose()
    {
        foreach (var root in _roots)
        {
            foreach (var node in PreOrder(root))
            {
                node.Tree = null;
                node.Parent = null;
                node.Id = 0;
                if (node.RetainedByTree)
                {
                    _release(Value.Obj(node.Owner));
                    node.RetainedByTree = false;
                }
            }
        }
        _roots.Clear();
        _nodesById.Clear();
        _selection.Clear();
        NodeCount = 0;
    }

    /// <summary>
    /// Counts the nodes not already in this tree before changing anything: NodeCount 4,990 plus a
    /// 12-node subtree gives 5,002 and throws with the tree untouched.
    /// </summary>
    private void Attach(
        WebTreeViewNodeState node,
        WebTreeViewNodeState? parent,
        int index)
    {
        var added = 0;
        foreach (var candidate in PreOrder(node))
        {
            if (!ReferenceEquals(candidate.Tree, this))
                added++;
        }
        if (NodeCount + added > MaximumNodes)
            throw Invalid($"A Web TreeView may contain at most {MaximumNodes:N0} nodes.");

        node.Parent = parent;
        (parent?.Children ?? _roots).Insert(index, node);
        foreach (var candidate in PreOrder(node))
        {
            if (ReferenceEquals(candidate.Tree, this))
                continue;
            candidate.Tree = this;
            // Ids are handed out in pre-order, parent before children.
            candidate.Id = _nextId++;
            // RetainedByTree keeps an owner from being retained twice.
            if (!candidate.RetainedByTree)
            {
                _retain(Value.Obj(candidate.Owner));
                candidate.RetainedByTree = true;
            }
            _nodesById[candidate.Id] = candidate;
            NodeCount++;
        }
        RemoveStaleSelection();
    }

    /// <summary>
    /// Only nodes in this tree are reset; each node's Children list stays intact, so a detached
    /// subtree keeps its shape for reinsertion.
    /// </summary>
    private void DetachSubtree(WebTreeViewNodeState node)
    {
        foreach (var candidate in PreOrder(node))
        {
            if (!ReferenceEquals(candidate.Tree, this))
                continue;
            _nodesById.Remove(candidate.Id);
            candidate.Tree = null;
            candidate.Parent = null;
            candidate.Id = 0;
            NodeCount--;
            if (candidate.RetainedByTree)
            {
                _release(Value.Obj(candidate.Owner));
                candidate.RetainedByTree = false;
            }
        }
        RemoveStaleSelection();
    }

    private void RemoveStaleSelection()
    {
        // Raises the event but does not publish; the callers publish afterward.
        if (_selection.RemoveAll(id => Find(id) is null) > 0)
            _fireEvent("SelectionChanged", []);
    }

    private static IEnumerable<WebTreeViewNodeState> PreOrder(
        WebTreeViewNodeState node)
    {
        yield return node;
        foreach (var child in node.Children)
        {
            foreach (var descendant in PreOrder(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Follows the Parent chain upward; the candidate itself does not count as its own descendant.
    /// </summary>
    internal static bool IsDescendantOf(
        WebTreeViewNodeState candidate,
        WebTreeViewNodeState ancestor)
    {
        for (var current = candidate.Parent; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, ancestor))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Two non-nothing values match only when both are objects and the same reference.
    /// </summary>
    private static bool SameValue(Value left, Value right)
    {
        if (left.IsNothing || right.IsNothing)
            return left.IsNothing && right.IsNothing;
        return left.IsObject && right.IsObject &&
            ReferenceEquals(left.AsObject, right.AsObject);
    }

    private void Changed()
    {
        // Serializes the full payload with no scroll target on every change; a throw happens
        // before Revision advances or publish runs.
        if (JsonSerializer.SerializeToUtf8Bytes(
                BuildPayload(-1), WebTreeViewProtocol.JsonOptions).Length >
            MaximumSnapshotBytes)
        {
            throw Invalid(
                $"The encoded TreeView snapshot exceeds {MaximumSnapshotBytes / (1_024 * 1_024):N0} MiB. " +
                "Remove nodes or icons.");
        }
        Revision++;
        _publish();
    }

    private WebTreeViewSnapshotPayload BuildPayload(long scrollToId) =>
        new(
            1,
            Revision,
            _rowHeight,
            _multiple,
            _allowDragReorder,
            _selection.ToArray(),
            scrollToId,
            CreateNodeSnapshots(_roots));

    internal static void ValidateText(string text)
    {
        // 16,384 ASCII characters pass, while 6,000 three-byte characters, which encode to 18,000
        // bytes, throw.
        if (Encoding.UTF8.GetByteCount(text) > MaximumTextBytes)
            throw Invalid($"A TreeView node text may contain at most {MaximumTextBytes:N0} bytes.");
    }

    private static RuntimeError Invalid(string message)
    {
        // Errors carry no source location and the general category.
        return new RuntimeError(message, Telsaren.Compiler.SourceLocation.None, ErrorCategory.General);
    }
}
