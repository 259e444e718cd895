/*
 * Holds an editable menu bar as a tree of MenuNode objects and answers queries against it. Lookups
 * by Id walk the tree depth-first from the roots and return the first match in pre-order. Path
 * helpers give a node's position either as the chain of nodes from a root or as slash-separated
 * child indexes such as "0/2", which FindNodeByPath reads back. Structural edits act in place on
 * the Children lists, and the name helpers gather every non-blank Name case-insensitively so new
 * names never clash with existing ones.
 */
namespace Telsaren.Studio.Models;

public sealed class MenuBarDocument
{
    public string Name { get; set; } = "";
    public List<MenuNode> Nodes { get; } = [];

    /// <summary>
    /// Deep copy: each root clones its own subtree, so edits to the copy leave this document
    /// untouched.
    /// </summary>
    public MenuBarDocument Clone()
    {
        var clone = new MenuBarDocument { Name = Name };
        foreach (var node in Nodes) clone.Nodes.Add(node.Clone());
        return clone;
    }

    /// <summary>
    /// Seeds the set from the whole tree, so the generated menu and item names skip any name
    /// already used anywhere, compared case-insensitively.
    /// </summary>
    public MenuNode CreateStandardEditMenu()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectNames(Nodes, names);
        return CreateStandardEditMenu(names);
    }

    /// <summary>
    /// Allocate adds every name it returns to the caller's set, so names chosen earlier in this
    /// call also count as taken; the set's own comparer decides what counts as a clash.
    /// </summary>
    internal static MenuNode CreateStandardEditMenu(ISet<string> names)
    {
        string Allocate(string name)
        {
            if (names.Add(name)) return name;
            // Suffixes start at 1: if "editMenu" is taken the menu becomes "editMenu1", then
            // "editMenu2" and so on.
            var i = 1;
            while (true)
            {
                var e = name + i;
                if (names.Add(e)) return e;
                i++;
            }
        }
        var edit = new MenuNode
        {
            Kind = MenuNodeKind.Menu,
            Name = Allocate("editMenu"),
            Text = "Edit",
            LocalisationKey = "Telsaren.System.Menu.Edit"
        };
        // Each tuple gives action, caption and shortcut; an empty action name marks a separator.
        foreach (var (actionName, text, shortcut) in new[]
        {
            ("Undo", "Undo", "Ctrl+Z"),
            ("Redo", "Redo", "Ctrl+Y"),
            ("", "", ""),
            ("Cut", "Cut", "Ctrl+X"),
            ("Copy", "Copy", "Ctrl+C"),
            ("Paste", "Paste", "Ctrl+V"),
            ("", "", ""),
            ("SelectAll", "Select All", "Ctrl+A")
        })
        {
            if (actionName.Length == 0)
            {
                // Separators get no Name, so they never take a name from the set.
                edit.Children.Add(new MenuNode { Kind = MenuNodeKind.Separator });
                continue;
            }
            edit.Children.Add(new MenuNode
            {
                Name = Allocate(char.ToLowerInvariant(actionName[0]) + actionName[1..] + "Item"),
                Text = text,
                LocalisationKey = $"Telsaren.System.Menu.{actionName}",
                Shortcut = shortcut,
                Action = actionName
            });
        }
        return edit;
    }

    public MenuNode? FindNode(string id)
    {
        // Blank ids return null without walking the tree.
        if (string.IsNullOrWhiteSpace(id)) return null;
        return FindNodeRecursive(Nodes, id);
    }

    public MenuNode? FindNodeByPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Empty segments are dropped, so "/0//2/" reads the same as "0/2": root 0, then its child
        // 2.
        var indexes = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        IList<MenuNode> siblings = Nodes;
        MenuNode? current = null;
        foreach (var raw in indexes)
        {
            // A segment that is not a whole number or lies outside the current sibling list ends
            // the lookup with null.
            if (!int.TryParse(raw, out var index) || index < 0 || index >= siblings.Count) return null;
            current = siblings[index];
            siblings = current.Children;
        }
        // Also null when the path held no segments, as with "/".
        return current;
    }

    public string? GetPathString(string id)
    {
        var indices = new List<int>();
        // Produces the index form FindNodeByPath accepts, or null when no node has the id.
        return FindPathIndices(Nodes, id, indices) ? string.Join('/', indices) : null;
    }

    public IReadOnlyList<MenuNode> GetPath(string id)
    {
        var path = new List<MenuNode>();
        // The list runs from the root down to the target itself; an unknown id yields an empty
        // list.
        return FindPathRecursive(Nodes, id, path) ? path : [];
    }

    public MenuNode? FindParent(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Root-level nodes have no parent, so they also give null here.
        return FindParentRecursive(Nodes, id);
    }

    public bool RemoveNode(string id) => RemoveNodeRecursive(Nodes, id);

    public bool MoveNode(string id, int delta)
    {
        if (delta == 0)
            return false;
        // A root node has no parent, so the root list is used; an unknown id also falls back to
        // the roots, where FindIndex then fails.
        var siblings = GetSiblingCollection(id);
        if (siblings == null)
            return false;
        var index = siblings.FindIndex(n => n.Id == id);
        if (index < 0)
            return false;
        // Swaps rather than shifts: in [A, B, C], moving A by 2 gives [C, B, A]. A target beyond
        // either end leaves the list unchanged and returns false.
        var target = index + delta;
        if (target < 0 || target >= siblings.Count)
            return false;
        (siblings[index], siblings[target]) = (siblings[target], siblings[index]);
        return true;
    }

    public bool AddRoot(MenuNode node)
    {
        // The node is not checked, so this always returns true.
        Nodes.Add(node);
        return true;
    }

    public bool AddChild(string parentId, MenuNode node)
    {
        var parent = FindNode(parentId);
        // Only nodes of kind Menu accept children; a missing parent, an item or a separator
        // returns false.
        if (parent is not { IsMenu: true })
            return false;
        parent.Children.Add(node);
        return true;
    }

    /// <summary>
    /// Reports a free name without reserving it, so two calls made before either name is used
    /// return the same answer.
    /// </summary>
    public string GenerateUniqueName(string baseName)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectNames(Nodes, used);
        if (!used.Contains(baseName)) return baseName;
        // For example, "fileMenu" taken gives "fileMenu1", or "fileMenu2" if that is taken too.
        var suffix = 1;
        while (true)
        {
            var candidate = $"{baseName}{suffix}";
            if (!used.Contains(candidate)) return candidate;
            suffix++;
        }
    }

    /// <summary>
    /// Lazily yields bindings in pre-order, a node's own handlers before its children's; changing a
    /// Handlers or Children list during enumeration makes List throw.
    /// </summary>
    public IEnumerable<MenuHandlerBinding> GetHandlers()
    {
        foreach (var node in Nodes)
            foreach (var handler in GetHandlersRecursive(node))
                yield return handler;
    }

    /// <summary>
    /// Same order as GetHandlers, with each binding paired with the node that owns it.
    /// </summary>
    public IEnumerable<(MenuNode Node, MenuHandlerBinding Handler)> GetNodeHandlers()
    {
        foreach (var node in Nodes)
            foreach (var handler in GetNodeHandlersRecursive(node))
                yield return handler;
    }

    private List<MenuNode>? GetSiblingCollection(string id)
    {
        var parent = FindParent(id);
        return parent?.Children ?? Nodes;
    }

    private static void CollectNames(IEnumerable<MenuNode> nodes, HashSet<string> names)
    {
        foreach (var node in nodes)
        {
            // Reserved generated IDs can sit beside user-authored or later-edited names,
            // so collect every identifier currently present in the document.
            if (!string.IsNullOrWhiteSpace(node.Name)) names.Add(node.Name);
            // Recursing collects names at every depth, not only at the roots.
            CollectNames(node.Children, names);
        }
    }

    private static IEnumerable<MenuHandlerBinding> GetHandlersRecursive(MenuNode node)
    {
        foreach (var handler in node.Handlers)
            yield return handler;
        foreach (var child in node.Children)
            foreach (var handler in GetHandlersRecursive(child))
                yield return handler;
    }

    private static IEnumerable<(MenuNode Node, MenuHandlerBinding Handler)> GetNodeHandlersRecursive(MenuNode node)
    {
        foreach (var handler in node.Handlers)
            yield return (node, handler);
        foreach (var child in node.Children)
            foreach (var handler in GetNodeHandlersRecursive(child))
                yield return handler;
    }

    private static MenuNode? FindNodeRecursive(IEnumerable<MenuNode> nodes, string id)
    {
        foreach (var node in nodes)
        {
            if (node.Id == id)
                return node;
            var found = FindNodeRecursive(node.Children, id);
            if (found != null)
                return found;
        }
        return null;
    }

    private static bool FindPathRecursive(IEnumerable<MenuNode> nodes, string id, List<MenuNode> path)
    {
        foreach (var node in nodes)
        {
            // Backtracking: the node is pushed before testing and popped when neither it nor its
            // subtree holds the id, so on success the list is exactly the route.
            path.Add(node);
            if (node.Id == id) return true;
            if (FindPathRecursive(node.Children, id, path)) return true;
            path.RemoveAt(path.Count - 1);
        }
        return false;
    }

    private static bool FindPathIndices(List<MenuNode> nodes, string id, List<int> indices)
    {
        for (var i = 0; i < nodes.Count; i++)
        {
            // Same backtracking as FindPathRecursive, but records positions within each sibling
            // list.
            indices.Add(i);
            if (nodes[i].Id == id) return true;
            if (FindPathIndices(nodes[i].Children, id, indices)) return true;
            indices.RemoveAt(indices.Count - 1);
        }
        return false;
    }

    private static MenuNode? FindParentRecursive(IEnumerable<MenuNode> nodes, string id)
    {
        foreach (var node in nodes)
        {
            // Checks direct children before descending, so the node that directly holds the id is
            // returned.
            if (node.Children.Any(child => child.Id == id))
                return node;
            var found = FindParentRecursive(node.Children, id);
            if (found != null)
                return found;
        }
        return null;
    }

    private static bool RemoveNodeRecursive(List<MenuNode> nodes, string id)
    {
        for (var i = 0; i < nodes.Count; i++)
        {
            if (nodes[i].Id == id)
            {
                // Removes the whole subtree with the node, and only the first match in pre-order.
                nodes.RemoveAt(i);
                return true;
            }
            if (RemoveNodeRecursive(nodes[i].Children, id))
                return true;
        }
        return false;
    }
}

public sealed class MenuHandlerBinding
{
    public string EventName { get; set; } = "";
    public MenuHandlerOwnerKind OwnerKind { get; set; }
    public string OwnerName { get; set; } = "";
    public string MethodName { get; set; } = "";

    /// <summary>
    /// Copies each of the four fields into a new, independent binding.
    /// </summary>
    public MenuHandlerBinding Clone() => new()
    {
        EventName = EventName,
        OwnerKind = OwnerKind,
        OwnerName = OwnerName,
        MethodName = MethodName
    };
}

public sealed class MenuNode
{
    /// <summary>
    /// Each new node gets a fresh 32-hex-digit GUID; Clone copies it, so a clone carries the same
    /// Id as its source.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public MenuNodeKind Kind { get; set; } = MenuNodeKind.MenuItem;
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public string LocalisationKey { get; set; } = "";
    public string Action { get; set; } = "None";
    public string Tag { get; set; } = "";
    public string Shortcut { get; set; } = "";
    public string Role { get; set; } = "";
    public string Symbol { get; set; } = "None";
    public bool Checked { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public List<MenuHandlerBinding> Handlers { get; } = [];
    public List<MenuNode> Children { get; } = [];

    public bool IsMenu => Kind == MenuNodeKind.Menu;
    public bool IsSeparator => Kind == MenuNodeKind.Separator;
    public bool IsLeafItem => Kind == MenuNodeKind.MenuItem;
    /// <summary>
    /// Separators always show "Separator"; other nodes fall back to "(Untitled)" when Text is
    /// blank.
    /// </summary>
    public string DisplayText => Kind == MenuNodeKind.Separator
        ? "Separator"
        : (string.IsNullOrWhiteSpace(Text) ? "(Untitled)" : Text);

    public MenuNode Clone()
    {
        var clone = new MenuNode
        {
            Id = Id, Kind = Kind,
            Name = Name, Text = Text, LocalisationKey = LocalisationKey,
            Action = Action, Tag = Tag,
            Shortcut = Shortcut, Role = Role, Symbol = Symbol,
            Checked = Checked, Enabled = Enabled, Visible = Visible
        };
        // Handlers and children are copied recursively, so the clone shares no lists with the
        // original.
        foreach (var handler in Handlers) clone.Handlers.Add(handler.Clone());
        foreach (var child in Children) clone.Children.Add(child.Clone());
        return clone;
    }
}
