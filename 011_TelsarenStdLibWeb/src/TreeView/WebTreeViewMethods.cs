/*
 * Connects the script classes TreeViewNode and TreeView to native state. Each node's state is
 * stored in a weak table keyed by its script instance. Each TreeView owns one WebTreeViewData,
 * made by its constructor or later on demand by GetData. Node members first check whether the node
 * belongs to a tree: if it does, the change goes to that tree's data, and if not, the node's own
 * fields and child list are edited directly. Icon and tag values are retained for native storage
 * while a node holds them and are released when replaced or when the node is finalized. Most
 * native entries run inside Guard, which turns host argument, operation and overflow exceptions
 * into script RuntimeErrors.
 */
using System.Runtime.CompilerServices;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.TreeView;

internal static class WebTreeViewMethods
{
    /// <summary>
    /// Maps each script instance to its node state and lets the state live only as long as the
    /// instance. Node() uses this table to decide whether a value is a TreeViewNode, so any object
    /// without an entry is rejected.
    /// </summary>
    internal static readonly ConditionalWeakTable<TelsarenInstance, WebTreeViewNodeState> NodeStates = new();

    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        RegisterNodeClass(vm, session);
        RegisterTreeClass(vm, session);
    }

    private static void RegisterNodeClass(VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterBuiltInClass(new TelsarenClass("TreeViewNode", null));
        // With arity 1, args[0] is the receiver and args[1] the text. The text is validated before
        // anything is stored, and AddOrUpdate replaces any state the instance already had.
        vm.RegisterNativeMethod("TreeViewNode", "Constructor", 1, static (v, args) =>
        {
            var owner = args[0].AsObject;
            WebTreeViewData.ValidateText(args[1].AsString);
            NodeStates.AddOrUpdate(owner, new WebTreeViewNodeState { Owner = owner, Text = args[1].AsString });
            return Value.NothingValue;
        });
        // Stores the state first and then sets the icon through the detached path, which accepts
        // only a Picture or Nothing. The finalizer is registered only after the icon is accepted,
        // and it releases whatever tag and icon the node still holds.
        vm.RegisterNativeMethod("TreeViewNode", "Constructor", 2, (v, args) =>
        {
            var owner = args[0].AsObject;
            var text = args[1];
            var icon = args[2];
            return Guard(() =>
            {
                WebTreeViewData.ValidateText(text.AsString);
                var state = new WebTreeViewNodeState { Owner = owner, Text = text.AsString };
                NodeStates.AddOrUpdate(owner, state);
                DetachedSetIcon(v, session, state, icon);
                v.RegisterNativeFinalizer(owner, (finalizerVm, _) => ReleaseNode(finalizerVm, state));
                return Value.NothingValue;
            });
        });

        // Attached nodes send the new text through their tree's SetText. Detached nodes validate
        // the text here and then assign it directly.
        Property("Text",
            state => Value.Str(state.Text),
            (_, state, value) =>
            {
                if (DataOf(state) is { } data) data.SetText(state, value.AsString);
                else
                {
                    WebTreeViewData.ValidateText(value.AsString);
                    state.Text = value.AsString;
                }
            });
        // The getter returns the stored Value as it is. The setter either hands the value to the
        // owning tree or retains it through DetachedSetIcon.
        Property("Icon", state => state.Icon, (v, state, value) =>
        {
            if (DataOf(state) is { } data) data.SetIcon(state, value);
            else DetachedSetIcon(v, session, state, value);
        });
        Property("Tag", state => state.Tag, (v, state, value) =>
        {
            if (DataOf(state) is { } data) data.SetTag(state, value);
            else DetachedSetTag(v, state, value);
        });
        Property("IsExpanded", state => Value.Bool(state.IsExpanded), (_, state, value) =>
        {
            if (DataOf(state) is { } data) data.SetExpanded(state, value.AsBool);
            else state.IsExpanded = value.AsBool;
        });
        Property("IsEditable", state => Value.Bool(state.IsEditable), (_, state, value) =>
        {
            if (DataOf(state) is { } data) data.SetEditable(state, value.AsBool);
            else state.IsEditable = value.AsBool;
        });
        // These three properties are read-only because no setter is passed to Property. Depth is
        // the number of entries in state.Ancestors.
        Property("ChildCount", state => Value.Int(state.Children.Count));
        Property("Parent", state => state.Parent is { } parent ? Value.Obj(parent.Owner) : Value.NothingValue);
        Property("Depth", state => Value.Int(state.Ancestors.Count()));

        // A string argument creates a new node with that text and no icon. Any other argument must
        // already be a node, which is moved to the end of this node's children.
        vm.RegisterNativeMethod("TreeViewNode", "AddNode", 1, (v, args) =>
        {
            var receiver = args[0];
            var candidate = args[1];
            return Guard(() =>
            {
                var parent = Node(receiver);
                if (candidate.IsString)
                    return AddTextChild(v, session, parent, candidate.AsString, Value.NothingValue, parent.Children.Count);
                var child = Node(candidate);
                InsertChild(v, session, parent, child, parent.Children.Count);
                return Value.Obj(child.Owner);
            });
        });
        // The meaning of the second argument depends on the first. After a string, it is the new
        // node's icon; after a node, it is the insertion index, which IndexArg checks against
        // 0..Count.
        vm.RegisterNativeMethod("TreeViewNode", "AddNode", 2, (v, args) =>
        {
            var receiver = args[0];
            var candidate = args[1];
            var second = args[2];
            return Guard(() =>
            {
                var parent = Node(receiver);
                if (candidate.IsString)
                    return AddTextChild(v, session, parent, candidate.AsString, second, parent.Children.Count);
                var child = Node(candidate);
                InsertChild(v, session, parent, child, IndexArg(second, parent.Children.Count));
                return Value.Obj(child.Owner);
            });
        });
        // The index is checked before the candidate is examined, so a bad index fails even when
        // the candidate is text.
        vm.RegisterNativeMethod("TreeViewNode", "InsertNode", 2, (v, args) =>
        {
            var receiver = args[0];
            var indexValue = args[1];
            var candidate = args[2];
            return Guard(() =>
            {
                var parent = Node(receiver);
                var index = IndexArg(indexValue, parent.Children.Count);
                if (candidate.IsString)
                    return AddTextChild(v, session, parent, candidate.AsString, Value.NothingValue, index);
                var child = Node(candidate);
                InsertChild(v, session, parent, child, index);
                return Value.Obj(child.Owner);
            });
        });
        // An object argument is removed only if it is a direct child of this node. An integer
        // outside 0..Count-1 is ignored, while one too large for int throws OverflowException,
        // which Guard converts. Removal always goes to the parent's tree, so when the parent is
        // detached the ?. makes the call do nothing.
        vm.RegisterNativeMethod("TreeViewNode", "RemoveNode", 1, (_, args) =>
        {
            var receiver = args[0];
            var candidate = args[1];
            return Guard(() =>
            {
                var parent = Node(receiver);
                if (candidate.IsObject)
                {
                    var child = Node(candidate);
                    if (ReferenceEquals(child.Parent, parent)) DataOf(parent)?.Remove(child);
                }
                else
                {
                    var index = checked((int)candidate.AsInt);
                    if (index >= 0 && index < parent.Children.Count) DataOf(parent)?.Remove(parent.Children[index]);
                }
                return Value.NothingValue;
            });
        });
        vm.RegisterNativeMethod("TreeViewNode", "RemoveAllNodes", 0, (_, args) =>
        {
            var receiver = args[0];
            return Guard(() =>
            {
                var node = Node(receiver);
                // Children is copied first because each Remove changes that list during the loop.
                foreach (var child in node.Children.ToArray()) DataOf(node)?.Remove(child);
                return Value.NothingValue;
            });
        });
        vm.RegisterNativeMethod("TreeViewNode", "ChildAt", 1, (_, args) =>
        {
            var receiver = args[0];
            var indexValue = args[1];
            return Guard(() =>
            {
                var parent = Node(receiver);
                var index = checked((int)indexValue.AsInt);
                // Returns Nothing for an out-of-range index instead of raising an error.
                return index < 0 || index >= parent.Children.Count ? Value.NothingValue : Value.Obj(parent.Children[index].Owner);
            });
        });
        vm.RegisterNativeMethod("TreeViewNode", "Children", 0, (v, args) =>
        {
            var receiver = args[0];
            return Guard(() => ToNodeArray(v, Node(receiver).Children));
        });
        vm.RegisterNativeMethod("TreeViewNode", "IndexOf", 1, (_, args) =>
        {
            var receiver = args[0];
            var childValue = args[1];
            return Guard(() =>
            {
                var parent = Node(receiver);
                var child = Node(childValue);
                // List IndexOf returns -1 when the child is a node but not a direct child of this
                // one.
                return Value.Int(parent.Children.IndexOf(child));
            });
        });

        // Shared helper for node properties. The getter resolves the receiver inside Guard. The
        // setter, when one is given, returns the assigned value as the result of the assignment.
        void Property(
            string name,
            Func<WebTreeViewNodeState, Value> get,
            Action<VM.VM, WebTreeViewNodeState, Value>? set = null)
        {
            vm.RegisterNativeProperty("TreeViewNode", name, (_, args) =>
            {
                var receiver = args[0];
                return Guard(() => get(Node(receiver)));
            });
            if (set is null) return;
            vm.RegisterNativePropertySetter("TreeViewNode", name, (v, args) =>
            {
                var receiver = args[0];
                var value = args[1];
                // Resolving the receiver outside Guard is harmless, because Node() itself throws a
                // RuntimeError.
                var state = Node(receiver);
                Guard(() => set(v, state, value));
                return value;
            });
        }
    }

    /// <summary>
    /// Creates a node with the given text and icon, links it under the parent at the index, and
    /// returns the node's script value.
    /// </summary>
    private static Value AddTextChild(
        VM.VM vm,
        WebRuntimeSession session,
        WebTreeViewNodeState parent,
        string text,
        Value icon,
        long index)
    {
        var node = CreateNode(vm, session, text, icon);
        InsertChild(vm, session, parent, Node(node), index);
        return node;
    }

    /// <summary>
    /// Attached parents hand the whole insertion to their tree's Insert. Detached parents are
    /// handled here: cycles are rejected, the child is unlinked from wherever it was, and it is
    /// then inserted into the parent's list.
    /// </summary>
    private static void InsertChild(
        VM.VM vm,
        WebRuntimeSession session,
        WebTreeViewNodeState parent,
        WebTreeViewNodeState child,
        long index)
    {
        if (DataOf(parent) is { } data)
        {
            data.Insert(child, parent, index);
            return;
        }

        if (ReferenceEquals(child, parent) || WebTreeViewData.IsDescendantOf(parent, child))
            throw new RuntimeError("A node cannot become its own descendant.", SourceLocation.None, ErrorCategory.General);
        // Unlinking a child from this same parent shortens the list by one. Example: with 3
        // children including this one and index 3 (append), removal leaves 2, so the index becomes
        // 2 and the child lands at the end.
        if (ReferenceEquals(child.Parent, parent) && index == parent.Children.Count) index--;
        // A child that belongs to a tree is detached through that tree. A detached child is only
        // dropped from its old parent's list.
        if (child.Tree is { } originalData) originalData.Remove(child);
        else child.Parent?.Children.Remove(child);
        child.Parent = parent;
        parent.Children.Insert(checked((int)index), child);
    }

    /// <summary>
    /// Looks up the TreeViewNode class through the VM globals at call time and throws if it is
    /// missing. The instance is tracked by the VM before its state is added. Text is validated
    /// before the table insert, so invalid text leaves no entry behind.
    /// </summary>
    private static Value CreateNode(VM.VM vm, WebRuntimeSession session, string text, Value icon)
    {
        if (!vm.TryGetGlobal("TreeViewNode", out var classValue) || !classValue.IsClass)
            throw new InvalidOperationException("TreeViewNode is unavailable.");
        var instance = new TelsarenInstance(classValue.AsClass);
        vm.TrackInstance(instance);
        var state = new WebTreeViewNodeState { Owner = instance, Text = text };
        WebTreeViewData.ValidateText(text);
        NodeStates.AddOrUpdate(instance, state);
        DetachedSetIcon(vm, session, state, icon);
        vm.RegisterNativeFinalizer(instance, (finalizerVm, _) => ReleaseNode(finalizerVm, state));
        return Value.Obj(instance);
    }

    /// <summary>
    /// Each field is cleared before its value is released, so a second call finds Nothing and
    /// releases nothing again.
    /// </summary>
    private static void ReleaseNode(VM.VM vm, WebTreeViewNodeState state)
    {
        if (!state.Tag.IsNothing)
        {
            var tag = state.Tag;
            state.Tag = Value.NothingValue;
            vm.ReleaseValueFromNativeStorage(tag);
        }
        if (!state.Icon.IsNothing)
        {
            var icon = state.Icon;
            state.Icon = Value.NothingValue;
            vm.ReleaseValueFromNativeStorage(icon);
        }
    }

    /// <summary>
    /// The new icon is retained before the old one is released. This keeps the value held the whole
    /// time when the same picture is assigned again.
    /// </summary>
    private static void DetachedSetIcon(VM.VM vm, WebRuntimeSession session, WebTreeViewNodeState state, Value icon)
    {
        RequirePictureOrNothing(session, icon, "TreeViewNode.Icon");
        if (!icon.IsNothing) vm.RetainValueForNativeStorage(icon);
        var old = state.Icon;
        state.Icon = icon;
        if (!old.IsNothing) vm.ReleaseValueFromNativeStorage(old);
    }

    /// <summary>
    /// Same retain-then-release order as the icon setter, but any value is accepted as a tag.
    /// </summary>
    private static void DetachedSetTag(VM.VM vm, WebTreeViewNodeState state, Value tag)
    {
        if (!tag.IsNothing) vm.RetainValueForNativeStorage(tag);
        var old = state.Tag;
        state.Tag = tag;
        if (!old.IsNothing) vm.ReleaseValueFromNativeStorage(old);
    }

    private static void RegisterTreeClass(VM.VM vm, WebRuntimeSession session)
    {
        // The ??= keeps a WebTreeViewData that GetData may already have created for this instance.
        // The callbacks passed in are retain, release, snapshot queueing, event queueing and the
        // icon resolver.
        vm.RegisterNativeMethod("TreeView", "Constructor", 0, (v, a) =>
        {
            var instance = a[0].AsObject;
            var state = session.GetOrCreateState(instance);
            state.Initialise("TreeView");
            state.TreeViewData ??= new WebTreeViewData(
                value => vm.RetainValueForNativeStorage(value),
                value => vm.ReleaseValueFromNativeStorage(value),
                () => session.EnqueueTreeViewSnapshotForActiveControl(instance),
                (name, args) => session.EnqueueControlEvent(instance, "TreeView", name, args),
                ResolveIcon(session));
            // Reads state.TreeViewData when the finalizer runs, so it disposes whatever data is
            // attached at that point.
            vm.RegisterNativeFinalizer(instance, (_, __) => state.TreeViewData?.Dispose());
            return Value.NothingValue;
        });

        // Reads back as 0 for single selection and 1 for multiple. The setter accepts the string
        // "Multiple" in any case (any other string means single) or the integer 0 or 1. Any other
        // integer throws, and Guard reports it as a RuntimeError.
        PropertyWithSetter("SelectionMode",
            data => Value.Int(data.Multiple ? 1 : 0),
            (data, value) =>
            {
                if (value.IsString) data.SetMultiple(value.AsString.Equals("Multiple", StringComparison.OrdinalIgnoreCase));
                else if (value.AsInt is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(value));
                else data.SetMultiple(value.AsInt == 1);
            });
        PropertyWithSetter("RowHeight",
            data => Value.Int(data.RowHeight),
            (data, value) =>
            {
                // After this range check the checked cast to int cannot overflow.
                if (value.AsInt is < 0 or > 512)
                    throw new ArgumentOutOfRangeException(nameof(value), "TreeView.RowHeight must be between 0 and 512.");
                data.SetRowHeight(checked((int)value.AsInt));
            });
        Property("RootNodeCount", data => Value.Int(data.Roots.Count));
        PropertyWithSetter("AllowDragReorder",
            data => Value.Bool(data.AllowDragReorder),
            (data, value) => data.SetAllowDragReorder(value.AsBool));
        // The getter returns the first selected node, or Nothing when none is selected. In the
        // setter, Nothing clears the selection, and a node from another tree or no tree is ignored
        // without error.
        PropertyWithSetter("SelectedNode", data =>
        {
            var selected = data.SelectedNodes;
            return selected.Count == 0 ? Value.NothingValue : Value.Obj(selected[0].Owner);
        }, (data, value) =>
        {
            if (value.IsNothing) data.DeselectAll();
            else
            {
                var node = Node(value);
                if (ReferenceEquals(node.Tree, data)) data.Select(node);
            }
        });
        Property("SelectedNodes", data => ToNodeArray(vm, data.SelectedNodes));

        // A null parent in Insert means the root list, and the new root is appended after the
        // existing roots.
        Function("AddNode", 1, args =>
        {
            var data = GetData(vm, session, args[0].AsObject);
            if (args[1].IsString)
            {
                var created = CreateNode(vm, session, args[1].AsString, Value.NothingValue);
                data.Insert(Node(created), null, data.Roots.Count);
                return created;
            }
            var node = Node(args[1]);
            data.Insert(node, null, data.Roots.Count);
            return Value.Obj(node.Owner);
        });
        // As with node AddNode, the second argument is the icon after a string and the insertion
        // index after a node.
        Function("AddNode", 2, args =>
        {
            var data = GetData(vm, session, args[0].AsObject);
            if (args[1].IsString)
            {
                var created = CreateNode(vm, session, args[1].AsString, args[2]);
                data.Insert(Node(created), null, data.Roots.Count);
                return created;
            }
            var node = Node(args[1]);
            data.Insert(node, null, IndexArg(args[2], data.Roots.Count));
            return Value.Obj(node.Owner);
        });
        Function("InsertNode", 2, args =>
        {
            var data = GetData(vm, session, args[0].AsObject);
            // The index is checked against Roots.Count, so Roots.Count itself means append.
            var index = IndexArg(args[1], data.Roots.Count);
            if (args[2].IsString)
            {
                var created = CreateNode(vm, session, args[2].AsString, Value.NothingValue);
                data.Insert(Node(created), null, index);
                return created;
            }
            var node = Node(args[2]);
            data.Insert(node, null, index);
            return Value.Obj(node.Owner);
        });
        // Only nodes that are roots of this same tree are removed. For an integer, RootAt returns
        // null when no root exists there, and then nothing happens.
        Method("RemoveNode", 1, args =>
        {
            var data = GetData(vm, session, args[0].AsObject);
            if (args[1].IsObject)
            {
                var node = Node(args[1]);
                if (node.Parent is null && ReferenceEquals(node.Tree, data)) data.Remove(node);
                return;
            }
            if (data.RootAt(args[1].AsInt) is { } root) data.Remove(root);
        });
        Method("RemoveAllNodes", 0, args => GetData(vm, session, args[0].AsObject).RemoveAllRoots());
        Function("RootNodeAt", 1, args =>
        {
            var root = GetData(vm, session, args[0].AsObject).RootAt(args[1].AsInt);
            return root is null ? Value.NothingValue : Value.Obj(root.Owner);
        });
        Function("RootNodes", 0, args => ToNodeArray(vm, GetData(vm, session, args[0].AsObject).Roots));
        // Lists every node of the tree in the order that PreOrder returns.
        Function("AllNodes", 0, args => ToNodeArray(vm, GetData(vm, session, args[0].AsObject).PreOrder()));
        Method("ExpandAll", 0, args => GetData(vm, session, args[0].AsObject).ExpandAll());
        Method("CollapseAll", 0, args => GetData(vm, session, args[0].AsObject).CollapseAll());
        // Nodes that do not belong to this tree are ignored.
        Method("ScrollToNode", 1, args =>
        {
            var data = GetData(vm, session, args[0].AsObject);
            var node = Node(args[1]);
            if (ReferenceEquals(node.Tree, data)) data.ScrollToNode(node);
        });
        Method("SelectAll", 0, args => GetData(vm, session, args[0].AsObject).SelectAll());
        Method("DeselectAll", 0, args => GetData(vm, session, args[0].AsObject).DeselectAll());
        Method("Refresh", 0, args => GetData(vm, session, args[0].AsObject).Refresh());
        // When the node belongs to this tree, the whole tree is refreshed.
        Method("RefreshNode", 1, args =>
        {
            var data = GetData(vm, session, args[0].AsObject);
            if (ReferenceEquals(Node(args[1]).Tree, data)) data.Refresh();
        });
        Method("RefreshNodes", 1, args =>
        {
            var data = GetData(vm, session, args[0].AsObject);
            // Any stops at the first node in this tree. An element checked before that point that
            // is not a node makes Node() throw.
            if (args[1].AsArray.Any(value => ReferenceEquals(Node(value).Tree, data)))
                data.Refresh();
        });

        // Every TreeView accessor gets its data through GetData, which creates the data if it does
        // not exist yet.
        void Property(string name, Func<WebTreeViewData, Value> get)
        {
            vm.RegisterNativeProperty("TreeView", name, (_, a) =>
            {
                var receiver = a[0];
                return Guard(() => get(GetData(vm, session, receiver.AsObject)));
            });
        }
        void PropertyWithSetter(string name, Func<WebTreeViewData, Value> get, Action<WebTreeViewData, Value> set)
        {
            Property(name, get);
            vm.RegisterNativePropertySetter("TreeView", name, (_, a) =>
            {
                var receiver = a[0];
                var value = a[1];
                Guard(() => set(GetData(vm, session, receiver.AsObject), value));
                return value;
            });
        }
        // The body receives a copy of the argument array rather than the array the VM passed in.
        void Method(string name, int count, Action<Value[]> body)
        {
            vm.RegisterNativeMethod("TreeView", name, count, (_, a) =>
            {
                var copy = a.ToArray();
                Guard(() => body(copy));
                return Value.NothingValue;
            });
        }
        void Function(string name, int count, Func<Value[], Value> body)
        {
            vm.RegisterNativeMethod("TreeView", name, count, (_, a) =>
            {
                var copy = a.ToArray();
                return Guard(() => body(copy));
            });
        }
    }

    /// <summary>
    /// Returns the instance's tree data and creates it on first use. The data gets the same
    /// callbacks as the constructor builds and a finalizer that disposes exactly this data object.
    /// </summary>
    internal static WebTreeViewData GetData(VM.VM vm, WebRuntimeSession session, TelsarenInstance instance)
    {
        var state = session.GetOrCreateState(instance);
        if (state.TreeViewData is not null) return state.TreeViewData;
        if (!state.IsTreeView) state.Initialise("TreeView");
        var data = new WebTreeViewData(
            value => vm.RetainValueForNativeStorage(value),
            value => vm.ReleaseValueFromNativeStorage(value),
            () => session.EnqueueTreeViewSnapshotForActiveControl(instance),
            (name, args) => session.EnqueueControlEvent(instance, "TreeView", name, args),
            ResolveIcon(session));
        state.TreeViewData = data;
        vm.RegisterNativeFinalizer(instance, (_, __) => data.Dispose());
        return data;
    }

    /// <summary>
    /// A picture with a known asset name is sent by that name. Any other picture is encoded as PNG
    /// bytes.
    /// </summary>
    private static Func<TelsarenInstance, WebTreeViewIconSnapshot> ResolveIcon(WebRuntimeSession session) =>
        iconInstance =>
        {
            var assetName = session.Pictures.TryGetAssetName(iconInstance);
            return assetName is not null
                ? new WebTreeViewIconSnapshot(assetName, null)
                : new WebTreeViewIconSnapshot(null, session.Pictures.EncodePng(iconInstance));
        };

    private static WebTreeViewNodeState Node(Value value)
    {
        if (value.IsObject && NodeStates.TryGetValue(value.AsObject, out var state)) return state;
        throw new RuntimeError("The value is not a TreeViewNode.", SourceLocation.None, ErrorCategory.TypeMismatch);
    }

    /// <summary>
    /// A null result means the node is detached and edits go to its own fields.
    /// </summary>
    private static WebTreeViewData? DataOf(WebTreeViewNodeState node) => node.Tree;

    /// <summary>
    /// Accepts 0 through maximum inclusive, where maximum means append. Example: with 3 children, 3
    /// is accepted and 4 throws.
    /// </summary>
    private static long IndexArg(Value value, long maximum)
    {
        var index = value.AsInt;
        if (index < 0 || index > maximum)
            throw new ArgumentOutOfRangeException(nameof(value), $"The insertion index {index} is outside the collection.");
        return index;
    }

    private static Value ToNodeArray(VM.VM vm, IReadOnlyList<WebTreeViewNodeState> nodes) =>
        vm.CreateArray(nodes.Select(node => Value.Obj(node.Owner)).ToList());

    /// <summary>
    /// Nothing passes. Anything else must be an object that the session's picture store recognises.
    /// </summary>
    private static void RequirePictureOrNothing(WebRuntimeSession session, Value value, string member)
    {
        if (value.IsNothing) return;
        if (!value.IsObject || !session.Pictures.IsPicture(value))
            throw new InvalidOperationException($"{member} requires a Picture or Nothing.");
    }

    private static void Guard(Action action) => Guard(() => { action(); return Value.NothingValue; });
    /// <summary>
    /// RuntimeErrors pass through unchanged. Argument, invalid-operation and overflow exceptions
    /// become RuntimeErrors with the same message, and invalid-operation errors also keep their
    /// exception name.
    /// </summary>
    private static Value Guard(Func<Value> action)
    {
        try { return action(); }
        catch (RuntimeError) { throw; }
        catch (ArgumentException ex) { throw new RuntimeError(ex.Message, SourceLocation.None, ErrorCategory.General); }
        catch (InvalidOperationException ex) { throw new RuntimeError(ex.Message, SourceLocation.None, ErrorCategory.General, "InvalidOperationException"); }
        catch (OverflowException ex) { throw new RuntimeError(ex.Message, SourceLocation.None, ErrorCategory.General); }
    }
}
