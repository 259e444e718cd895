/*
 * Maps script TreeView and TreeViewNode objects to native state kept in two weak tables, so each
 * script instance finds its Avalonia view or node data without that data keeping the instance
 * alive. Registration declares both classes and then native members that look the state up through
 * RequireTree or RequireNode. Nodes sit either in a tree's RootNodes or in a parent's Children,
 * and the Avalonia TreeView reads those collections through its item template. Every change to
 * those collections or to a bound node value runs on the UI thread. User selection, expansion and
 * drag reordering come back to the script as queued events.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;
using AvaloniaTreeView = Avalonia.Controls.TreeView;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The TreeView control and its TreeViewNode: nodes added in code show in an Avalonia TreeView,
/// and the user's selection and expansion reach the app's handlers.
/// </summary>
internal static class TreeViewMethods
{
    /// <summary>
    /// Filled by the TreeView constructor; RequireTree throws for any instance that has no entry
    /// here.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, TreeViewState> Trees = new();
    /// <summary>
    /// Filled by the TreeViewNode constructor and by NodeFor for nodes made from a string.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, TreeViewNodeState> Nodes = new();

    internal static void Register(VM.VM vm)
    {
        var node = new TelsarenClass("TreeViewNode");
        // TreeViewNode inherits Object only when the VM has that global.
        if (vm.TryGetGlobal("Object", out var objectClass)) node.InheritFrom(objectClass.AsClass);
        vm.RegisterBuiltInClass(node);
        var tree = new TelsarenClass("TreeView");
        vm.TryGetGlobal("Control", out var control);
        tree.InheritFrom(control.AsClass);
        // These are the names the handlers below queue; NodeDragReordered carries the node, its
        // new parent and its new index.
        foreach (var eventName in new[] { "SelectionChanged", "NodeExpanded", "NodeCollapsed", "NodeDragReordered" })
            tree.DeclareEvent(eventName);
        vm.RegisterBuiltInClass(tree);
        RegisterNode(vm);

        vm.RegisterNativeMethod("TreeView", "Constructor", 0, (v, args) =>
        {
            // The Avalonia view is built on the UI thread, and only after that is the state stored
            // in Trees and the control attached with its events.
            var instance = args[0].AsObject;
            var state = new TreeViewState { Vm = v, Instance = instance };
            var controlState = Dispatcher.UIThread.Invoke(() =>
            {
                // ItemsSource is the RootNodes collection itself, so Attach and RemoveAllNodes
                // change what is shown; the template shows each node's Text and takes its Children
                // as the next level.
                var view = new AvaloniaTreeView
                {
                    Width = 200, Height = 200, ItemsSource = state.RootNodes,
                    ItemTemplate = new FuncTreeDataTemplate<TreeViewNodeState>(
                        (_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(TreeViewNodeState.Text)) },
                        n => n.Children),
                };
                ControlMethods.AllowExplicitSize(view);
                // RowHeight is read when a row's container is prepared, so a new value reaches
                // only rows prepared after it. The two-way IsExpanded binding lets a script
                // assignment open a row and lets a user's click update the node.
                view.ContainerPrepared += (_, e) =>
                {
                    if (e.Container is not TreeViewItem item) return;
                    item.MinHeight = state.RowHeight;
                    item.Bind(TreeViewItem.IsExpandedProperty, new Binding(nameof(TreeViewNodeState.IsExpanded)) { Mode = BindingMode.TwoWay });
                };
                view.SelectionChanged += (_, _) => ControlMethods.QueueEvent(v, instance, "SelectionChanged");
                // Expanded and Collapsed bubble up from nested rows; QueueNodeEvent turns the row
                // that raised them into its node.
                view.AddHandler(TreeViewItem.ExpandedEvent, (_, e) => QueueNodeEvent(v, instance, "NodeExpanded", e.Source));
                view.AddHandler(TreeViewItem.CollapsedEvent, (_, e) => QueueNodeEvent(v, instance, "NodeCollapsed", e.Source));
                // Set before WireDragReorder, which reads state.TreeView.
                state.TreeView = view;
                WireDragReorder(state);
                return new ControlState { AvaloniaControl = view };
            });
            Trees.AddOrUpdate(instance, state);
            ControlMethods.AttachWithEvents(v, instance, controlState);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("TreeView", "AddNode", 1, (v, args) =>
        {
            var state = RequireTree(args[0]);
            // Takes an existing node, which is moved from wherever it was, or a string for a new
            // node; the node is appended as a root and returned.
            var added = NodeFor(v, args[1]);
            Attach(added, null, state);
            return Value.Obj(added.Instance);
        });
        vm.RegisterNativeMethod("TreeView", "RemoveAllNodes", 0, (_, args) =>
        {
            var state = RequireTree(args[0]);
            Dispatcher.UIThread.Invoke(() =>
            {
                // SetTree clears the tree reference through each root's whole subtree before the
                // roots leave the collection; the roots keep their own children.
                foreach (var root in state.RootNodes) SetTree(root, null);
                state.RootNodes.Clear();
            });
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("TreeView", "RootNodeCount", (_, args) => Value.Int(RequireTree(args[0]).RootNodes.Count));
        vm.RegisterNativeMethod("TreeView", "RootNodeAt", 1, (_, args) =>
        {
            var roots = RequireTree(args[0]).RootNodes;
            var index = args[1].AsInt;
            // A negative index or one past the end gives Nothing rather than an error; the int
            // cast happens only after the range check.
            return index >= 0 && index < roots.Count ? Value.Obj(roots[(int)index].Instance) : Value.NothingValue;
        });
        vm.RegisterNativeProperty("TreeView", "SelectedNode", (_, args) =>
        {
            var view = RequireTree(args[0]).TreeView;
            // SelectedItem is read on the UI thread; no selection, or anything that is not a node,
            // gives Nothing.
            return Dispatcher.UIThread.Invoke(() => view.SelectedItem) is TreeViewNodeState selected ? Value.Obj(selected.Instance) : Value.NothingValue;
        });
        vm.RegisterNativePropertySetter("TreeView", "SelectedNode", (_, args) =>
        {
            var view = RequireTree(args[0]).TreeView;
            // A non-object value, or an object with no node state, becomes null and clears the
            // selection.
            var selected = args[1].IsObject && Nodes.TryGetValue(args[1].AsObject, out var found) ? found : null;
            Dispatcher.UIThread.Invoke(() => view.SelectedItem = selected);
            return args[1];
        });
        // The designer writes Text as it does for a ListBox: the selected node's text; assigning selects the first node with it.
        TreeProperty(vm, "Text", state => Value.Str((state.TreeView.SelectedItem as TreeViewNodeState)?.Text ?? ""), (state, value) =>
        {
            var text = ControlMethods.RequireStringPropertyValue(value, "TreeView", "Text");
            // Flatten visits depth-first with each node before its children, so with roots A
            // (child A1) and B, a text shared by A1 and B selects A1. An empty string, or a text
            // no node has, leaves nothing selected.
            state.TreeView.SelectedItem = text.Length == 0 ? null : Flatten(state.RootNodes).FirstOrDefault(node => node.Text == text);
        });
        TreeProperty(vm, "RowHeight", state => Value.Int(state.RowHeight),
            (state, value) => state.RowHeight = (int)ControlMethods.RequireIntPropertyValue(value, "TreeView", "RowHeight") is > 0 and var height ? height : TreeViewState.DefaultRowHeight);
        TreeProperty(vm, "AllowDragReorder", state => Value.Bool(state.AllowDragReorder),
            (state, value) => state.AllowDragReorder = ControlMethods.RequireBoolPropertyValue(value, "TreeView", "AllowDragReorder"));
        TreeProperty(vm, "SelectionMode", state => DesktopEnumMethods.ValueOf("SelectionMode",
            state.TreeView.SelectionMode.HasFlag(SelectionMode.Multiple) ? "Multiple" : "Single"), (state, value) =>
        {
            // The designer writes the name; code assigns the SelectionMode value (Single 0, Multiple 1).
            var multiple = value.IsString ? value.AsString.Equals("Multiple", StringComparison.OrdinalIgnoreCase) : value.IsInt && value.AsInt == 1;
            // Any other string or number, such as 2, sets Single.
            state.TreeView.SelectionMode = multiple ? SelectionMode.Multiple : SelectionMode.Single;
        });
    }

    private static void RegisterNode(VM.VM vm)
    {
        // The constructor's one argument is read as a string; the node starts with no parent and
        // in no tree.
        vm.RegisterNativeMethod("TreeViewNode", "Constructor", 1, (_, args) =>
        {
            Nodes.AddOrUpdate(args[0].AsObject, new TreeViewNodeState(args[0].AsObject) { Text = args[1].AsString });
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("TreeViewNode", "Text", (_, args) => Value.Str(RequireNode(args[0]).Text));
        vm.RegisterNativePropertySetter("TreeViewNode", "Text", (_, args) =>
        {
            var node = RequireNode(args[0]);
            var text = ControlMethods.RequireStringPropertyValue(args[1], "TreeViewNode", "Text");
            // Text is bound by the row template, so it is assigned on the UI thread.
            Dispatcher.UIThread.Invoke(() => node.Text = text);
            return args[1];
        });
        vm.RegisterNativeProperty("TreeViewNode", "IsExpanded", (_, args) => Value.Bool(RequireNode(args[0]).IsExpanded));
        vm.RegisterNativePropertySetter("TreeViewNode", "IsExpanded", (_, args) =>
        {
            var node = RequireNode(args[0]);
            var expanded = ControlMethods.RequireBoolPropertyValue(args[1], "TreeViewNode", "IsExpanded");
            // IsExpanded is two-way bound to a shown row, so writing it on the UI thread opens or
            // closes that row.
            Dispatcher.UIThread.Invoke(() => node.IsExpanded = expanded);
            return args[1];
        });
        vm.RegisterNativeProperty("TreeViewNode", "Tag", (_, args) => RequireNode(args[0]).Tag);
        vm.RegisterNativePropertySetter("TreeViewNode", "Tag", (v, args) =>
        {
            var node = RequireNode(args[0]);
            // The new value is retained before the old one is released, so assigning the Tag its
            // own current value cannot release it in between.
            v.RetainValueForNativeStorage(args[1]);
            v.ReleaseValueFromNativeStorage(node.Tag);
            node.Tag = args[1];
            return args[1];
        });
        vm.RegisterNativeProperty("TreeViewNode", "ChildCount", (_, args) => Value.Int(RequireNode(args[0]).Children.Count));
        vm.RegisterNativeProperty("TreeViewNode", "Parent", (_, args) =>
            RequireNode(args[0]).Parent is { } parent ? Value.Obj(parent.Instance) : Value.NothingValue);
        vm.RegisterNativeMethod("TreeViewNode", "AddNode", 1, (v, args) =>
        {
            var parent = RequireNode(args[0]);
            var added = NodeFor(v, args[1]);
            // The child takes the parent's tree, which is null when the parent is in none; such a
            // child shows in no view until its parent is attached.
            Attach(added, parent, parent.Tree);
            return Value.Obj(added.Instance);
        });
        vm.RegisterNativeMethod("TreeViewNode", "ChildAt", 1, (_, args) =>
        {
            var children = RequireNode(args[0]).Children;
            var index = args[1].AsInt;
            return index >= 0 && index < children.Count ? Value.Obj(children[(int)index].Instance) : Value.NothingValue;
        });
    }

    /// <summary>The node an AddNode argument names: the given node, or a new one with the given text.</summary>
    private static TreeViewNodeState NodeFor(VM.VM vm, Value argument)
    {
        // An object argument must already have node state; it is returned as is, and the caller
        // moves it.
        if (argument.IsObject) return RequireNode(argument);
        if (!vm.TryGetGlobal("TreeViewNode", out var nodeClass) || !nodeClass.IsClass)
            throw new RuntimeError("TreeViewNode class is not available.", SourceLocation.None);
        // The new instance is registered with the VM through TrackInstance before its state is
        // stored.
        var instance = new TelsarenInstance(nodeClass.AsClass);
        vm.TrackInstance(instance);
        var node = new TreeViewNodeState(instance) { Text = ControlMethods.RequireStringPropertyValue(argument, "TreeViewNode", "Text") };
        Nodes.AddOrUpdate(instance, node);
        return node;
    }

    /// <summary>Moves a node under a parent, or among a tree's roots when the parent is null, last or at the index.</summary>
    private static void Attach(TreeViewNodeState node, TreeViewNodeState? parent, TreeViewState? tree, int index = -1) =>
        Dispatcher.UIThread.Invoke(() =>
        {
            // The node is unlinked from its old place first, and a node with no parent is looked
            // for among its own tree's roots, so a move within one list never leaves it there
            // twice.
            if (node.Parent is { } oldParent) oldParent.Children.Remove(node);
            else node.Tree?.RootNodes.Remove(node);
            node.Parent = parent;
            // With neither a parent nor a tree, the node is only detached.
            var siblings = parent?.Children ?? tree?.RootNodes;
            // An index of -1, or one past the end, appends: index 5 among 3 siblings becomes 3.
            if (siblings != null) siblings.Insert(index < 0 || index > siblings.Count ? siblings.Count : index, node);
            // The node's whole subtree follows it into the new tree.
            SetTree(node, tree);
        });

    /// <summary>
    /// While AllowDragReorder is set, a node dragged onto another row moves before it, after it or
    /// (over its middle) into it as its last child; NodeDragReordered reports where it went.
    /// </summary>
    private static void WireDragReorder(TreeViewState state)
    {
        var view = state.TreeView;
        // Tunnel handlers with handledEventsToo see the pointer before the row's own handling, and
        // still see it when that handling marks the event handled.
        view.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Only a left press on a row while AllowDragReorder is set arms a drag; otherwise
            // DragSource is null and the release is ignored.
            state.DragSource = state.AllowDragReorder && e.GetCurrentPoint(view).Properties.IsLeftButtonPressed ? ItemAt(view, e.GetPosition(view))?.DataContext as TreeViewNodeState : null;
            state.DragStartPoint = e.GetPosition(view);
            state.IsDragging = false;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        view.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            var moved = e.GetPosition(view) - state.DragStartPoint;
            // A drag starts once the pointer has moved more than 4 units in X plus Y, so 3 across
            // and 2 down (5) counts; a plain click stays a click.
            if (state.DragSource != null && Math.Abs(moved.X) + Math.Abs(moved.Y) > 4) state.IsDragging = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        view.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            var source = state.DragSource;
            var dragging = state.IsDragging;
            // The gesture state is cleared before any early return, so every release ends the
            // gesture.
            state.DragSource = null;
            state.IsDragging = false;
            if (source == null || !dragging || ItemAt(view, e.GetPosition(view)) is not { DataContext: TreeViewNodeState target } item) return;
            // A drop onto the dragged node itself or onto one of its descendants would make the
            // node its own ancestor, so such drops do nothing.
            for (var ancestor = target; ancestor != null; ancestor = ancestor.Parent)
                if (ancestor == source) return;
            // The row height comes from the PART_Header part, because an expanded item's bounds
            // also include its children's rows; without that part, the item's whole height is
            // used.
            var row = item.GetTemplateChildren().OfType<Control>().FirstOrDefault(part => part.Name == "PART_Header")?.Bounds.Height ?? item.Bounds.Height;
            var y = e.GetPosition(item).Y;
            // The moved node stays selected if it was.
            var wasSelected = view.SelectedItem == source;
            state.CurrentDropTarget = target;
            // With a 24-unit row, y under 6 drops before the target, y over 18 drops after it, and
            // anything between drops onto it.
            state.CurrentDropPosition = y < row / 4 ? DropPosition.Before : y > row * 3 / 4 ? DropPosition.After : DropPosition.Onto;
            if (state.CurrentDropPosition == DropPosition.Onto)
            {
                Attach(source, target, state);
                // Opening the target shows the node just moved into it; this handler already runs
                // on the UI thread.
                target.IsExpanded = true;
            }
            else
            {
                var siblings = target.Parent?.Children ?? state.RootNodes;
                var index = siblings.IndexOf(target) + (state.CurrentDropPosition == DropPosition.After ? 1 : 0);
                // Removing the source shifts later siblings down by one. With siblings [S, A, B]
                // and a drop after B, the index is 3; S sits at 0, so the index becomes 2, and
                // after removal [A, B] the insert gives [A, B, S].
                if (source.Parent == target.Parent && siblings.IndexOf(source) < index) index--;
                Attach(source, target.Parent, state, index);
            }
            if (wasSelected) view.SelectedItem = source;
            var parent = source.Parent is { } newParent ? Value.Obj(newParent.Instance) : Value.NothingValue;
            // The index is read after the move, among the node's new siblings; a root reports
            // Nothing as its parent.
            var newIndex = (source.Parent?.Children ?? state.RootNodes).IndexOf(source);
            ControlMethods.QueueEvent(state.Vm, state.Instance, "NodeDragReordered", Value.Obj(source.Instance), parent, Value.Int(newIndex));
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// Hit-tests the point and climbs to the nearest enclosing row, which for nested rows is the
    /// innermost one under the point.
    /// </summary>
    private static TreeViewItem? ItemAt(AvaloniaTreeView view, Point point) =>
        (view.InputHitTest(point) as Visual)?.FindAncestorOfType<TreeViewItem>(includeSelf: true);

    private static void SetTree(TreeViewNodeState node, TreeViewState? tree)
    {
        node.Tree = tree;
        foreach (var child in node.Children) SetTree(child, tree);
    }

    /// <summary>
    /// Lazily yields each node followed by all of its descendants, before moving to its next
    /// sibling.
    /// </summary>
    private static IEnumerable<TreeViewNodeState> Flatten(IEnumerable<TreeViewNodeState> nodes) =>
        nodes.SelectMany(node => Flatten(node.Children).Prepend(node));

    private static void QueueNodeEvent(VM.VM vm, TelsarenInstance instance, string eventName, object? source)
    {
        // Only events raised by a row bound to a node are queued; all others are dropped.
        if (source is TreeViewItem { DataContext: TreeViewNodeState node })
            ControlMethods.QueueEvent(vm, instance, eventName, Value.Obj(node.Instance));
    }

    private static void TreeProperty(VM.VM vm, string name, Func<TreeViewState, Value> get, Action<TreeViewState, Value> set)
    {
        // Both accessors run on the UI thread because they touch the Avalonia view; the setter
        // returns the assigned value as its result.
        vm.RegisterNativeProperty("TreeView", name, (_, args) =>
        {
            var state = RequireTree(args[0]);
            return Dispatcher.UIThread.Invoke(() => get(state));
        });
        vm.RegisterNativePropertySetter("TreeView", name, (_, args) =>
        {
            var state = RequireTree(args[0]);
            var value = args[1];
            Dispatcher.UIThread.Invoke(() => set(state, value));
            return value;
        });
    }

    private static TreeViewState RequireTree(Value receiver) =>
        receiver.IsObject && Trees.TryGetValue(receiver.AsObject, out var state)
            ? state
            : throw new RuntimeError("The TreeView has not been initialised.", SourceLocation.None);

    private static TreeViewNodeState RequireNode(Value receiver) =>
        receiver.IsObject && Nodes.TryGetValue(receiver.AsObject, out var node)
            ? node
            : throw new RuntimeError("The TreeViewNode has not been initialised.", SourceLocation.None);
}
