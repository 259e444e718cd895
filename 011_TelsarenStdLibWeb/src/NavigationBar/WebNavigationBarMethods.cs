/*
 * Keeps a native tree of navigation nodes alongside script-visible NavigationBar and
 * NavigationBarItem instances, and registers the VM classes, constructors, properties and methods
 * that read and change it. Item state is created by the constructors and looked up through a weak
 * table, while bar state is created on first use. Structural and content changes go through
 * Mutate. Mutate builds a snapshot of the whole tree with the pending change applied and validates
 * it. Only then does it write the children field, parent links and content, and call Changed to
 * bump the bar's revision and enqueue a snapshot. Native finalizers detach children when an
 * instance is collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.NavigationBar;

internal static class WebNavigationBarMethods
{
    /// <summary>
    /// Mirrors a node's children as a VM array so the VM holds the child instances through Store's
    /// retain and release.
    /// </summary>
    private const string ChildrenField = "$navigationChildren";
    private const string TagField = "$navigationTag";
    /// <summary>
    /// A weak table keyed by instance, so a node lives exactly as long as its script object and the
    /// table itself never keeps an instance alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, WebNavigationNode> States = new();

    /// <summary>
    /// Throws both for non-objects and for objects whose state was never created, such as an item
    /// instance that skipped its constructor.
    /// </summary>
    internal static WebNavigationNode Node(Value value) =>
        value.IsObject && States.TryGetValue(value.AsObject, out WebNavigationNode? node)
            ? node
            : throw Invalid("Expected an initialised NavigationBar or NavigationBarItem.");

    /// <summary>
    /// Creates bar state lazily on first access; if the instance already has a node, that node is
    /// returned unchanged.
    /// </summary>
    internal static WebNavigationNode Bar(TelsarenInstance instance) =>
        States.GetValue(instance, owner => new WebNavigationNode(owner, bar: true, false, false));

    internal static void InitialiseBar(VM.VM vm, TelsarenInstance instance)
    {
        var bar = Bar(instance);
        // The flag keeps repeated initialisation from registering a second finalizer for the same
        // bar.
        if (bar.FinalizerRegistered) return;
        bar.FinalizerRegistered = true;
        vm.RegisterNativeFinalizer(instance, (_, _) => DetachChildren(bar));
    }

    /// <summary>
    /// Clearing parent references lets surviving children pass Insert's detached check and be added
    /// to another container.
    /// </summary>
    private static void DetachChildren(WebNavigationNode node)
    {
        foreach (var child in node.Children) child.ParentReference = null;
        node.Children.Clear();
        node.SelectedId = null;
    }

    private static VM.RuntimeError Invalid(string text) =>
        new(text, SourceLocation.None, ErrorCategory.General);
    /// <summary>
    /// Separator and Action inherit from NavigationBarItem, so every property and method registered
    /// on "NavigationBarItem" also applies to them.
    /// </summary>
    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        vm.TryGetGlobal("Object", out Value objectBase);
        var itemClass = new TelsarenClass("NavigationBarItem");
        itemClass.InheritFrom(objectBase.AsClass);
        itemClass.AddDeclaredField(ChildrenField, Value.NothingValue);
        itemClass.AddDeclaredField(TagField, Value.NothingValue);
        vm.RegisterBuiltInClass(itemClass);
        var separatorClass = new TelsarenClass("NavigationBarSeparator");
        separatorClass.InheritFrom(itemClass);
        vm.RegisterBuiltInClass(separatorClass);
        var actionClass = new TelsarenClass("NavigationBarAction");
        actionClass.InheritFrom(itemClass);
        actionClass.DeclareEvent("Pressed");
        vm.RegisterBuiltInClass(actionClass);
        // Rejects a second initialisation of the same instance, then validates the lone item as a
        // detached one-item snapshot (version 1, revision 1, no selection) before recording any
        // state.
        Value Configure(Value value, bool separator, string text, bool action = false)
        {
            if (States.TryGetValue(value.AsObject, out _))
                throw Invalid("A navigation item is already initialised.");
            var node = new WebNavigationNode(value.AsObject, false, separator, action);
            var content = node.Content with { Text = text };
            Validate(new(1, 1, null, [content]), false);
            node.Content = content;
            States.Add(value.AsObject, node);
            vm.RegisterNativeFinalizer(value.AsObject, (_, _) => DetachChildren(node));
            return value;
        }

        // The getter is always registered; a setter only when set is given, so IsSeparator stays
        // read-only.
        void Mutation(string name, Func<WebNavigationNode, Value> get,
            Func<WebNavigationBarItemSnapshot, Value, WebNavigationBarItemSnapshot>? set = null)
        {
            vm.RegisterNativeProperty("NavigationBarItem", name, (_, args) => get(Node(args[0])));
            if (set is null) return;
            vm.RegisterNativePropertySetter("NavigationBarItem", name, (_, args) =>
            {
                WebNavigationNode node = Node(args[0]);
                WebNavigationBarItemSnapshot content = set(node.Content, args[1]);
                // URL is exclusive with both actions and WebPage; the WebPage setter enforces the
                // reverse order.
                if (node.IsAction && (content.URL.Length != 0 || content.OpenInNewTab))
                    throw Invalid("A NavigationBarAction cannot have a URL or open a new tab.");
                if (content.URL.Length != 0 && node.WebPage.Length != 0)
                    throw Invalid("Clear NavigationBarItem.WebPage before assigning a URL.");
                // Record equality makes an unchanged assignment return early, without a revision
                // bump or enqueued snapshot.
                if (node.Content == content) return args[1];
                Mutate(vm, session, node, content, node.Children);
                return args[1];
            });
        }

        // The child must be an initialised, detached, non-bar item and must not contain the
        // parent. For example, inserting A under its own child B throws because B is among A's
        // descendants.
        void Insert(WebNavigationNode parent, Value candidate, int index)
        {
            if (parent.IsAction) throw Invalid("A NavigationBarAction cannot have children.");
            if (parent.WebPage.Length != 0) throw Invalid("Clear the WebPage destination before adding children.");
            WebNavigationNode child = Node(candidate);
            if (child.IsBar || child.Parent is not null || ReferenceEquals(parent, child) || child.Descendants.Contains(parent))
                throw Invalid("Only a detached item subtree can be added, without cycles or duplicate attachment.");
            // Changes a copy so that if Mutate's validation throws, the live children list is left
            // as it was.
            List<WebNavigationNode> children = parent.Children.ToList();
            children.Insert(index, child);
            Mutate(vm, session, parent, parent.Content, children);
        }

        // Callers pass an index already checked by Index or found by FindIndex, so RemoveAt stays
        // in range.
        void Remove(WebNavigationNode parent, int index)
        {
            List<WebNavigationNode> children = parent.Children.ToList();
            children.RemoveAt(index);
            Mutate(vm, session, parent, parent.Content, children);
        }

        // args[0] is the new instance itself; separators always start with empty text.
        vm.RegisterNativeMethod("NavigationBarItem", "Constructor", 0, (_, args) => Configure(args[0], false, ""));
        vm.RegisterNativeMethod("NavigationBarItem", "Constructor", 1, (_, args)
            => Configure(args[0], false, args[1].AsString));
        vm.RegisterNativeMethod("NavigationBarSeparator", "Constructor", 0, (_, args) => Configure(args[0], true, ""));
        vm.RegisterNativeMethod("NavigationBarAction", "Constructor", 0, (_, args) => Configure(args[0], false, "", true));
        vm.RegisterNativeMethod("NavigationBarAction", "Constructor", 1, (_, args)
            => Configure(args[0], false, args[1].AsString, true));
        Mutation("Name", node => Value.Str(node.Content.Name), (item, value) => item with { Name = value.AsString });
        Mutation("Text", node => Value.Str(node.Content.Text), (item, value) => item with { Text = value.AsString });
        Mutation("URL", node => Value.Str(node.Content.URL), (item, value) => item with { URL = value.AsString });
        vm.RegisterNativeProperty("NavigationBarItem", "WebPage", (_, args) => Value.Str(Node(args[0]).WebPage));
        // This setter bypasses Mutate, so no snapshot is validated, no revision is bumped and
        // nothing is enqueued. The early return compares the raw argument with the stored trimmed
        // value, so " Home" after "Home" is stored again.
        vm.RegisterNativePropertySetter("NavigationBarItem", "WebPage", (vm, args) =>
        {
            WebNavigationNode item = Node(args[0]);
            if (item.Content.URL.Length != 0) throw Invalid("Clear NavigationBarItem.URL before assigning a web page.");
            if (item.WebPage == args[1].AsString) return args[1];
            // The web page is named by its text; the stored path is that name.
            string destination = args[1].AsString.Trim();
            Store(vm, item.Instance, "$webPagePath", Value.Str(destination));
            Store(vm, item.Instance, "$webPagePageObject", Value.NothingValue);
            item.WebPage = destination;
            return args[1];
        });
        Mutation("AccessibleName", node => Value.Str(node.Content.AccessibleName), (item, value) => item with { AccessibleName = value.AsString });
        Mutation("Enabled", node => Value.Bool(node.Content.Enabled), (item, value) => item with { Enabled = value.AsBool });
        Mutation("Visible", node => Value.Bool(node.Content.Visible), (item, value) => item with { Visible = value.AsBool });
        Mutation("OpenInNewTab", node => Value.Bool(node.Content.OpenInNewTab), (item, value) => item with { OpenInNewTab = value.AsBool });
        // The getter maps the stored symbol name back to its integer; Single throws unless exactly
        // one registry entry has that name.
        Mutation("Symbol", node => Value.Int(SystemSymbolRegistry.All.Single(symbol => symbol.Name == node.Content.Symbol).Value), (item, value) =>
        {
            var symbol = SystemSymbolRegistry.All.FirstOrDefault(candidate => candidate.Value == value.AsInt)
                         ?? throw Invalid("Unknown SystemSymbol value.");
            return item with { Symbol = symbol.Name };
        });
        Mutation("IsSeparator", node => Value.Bool(node.Content.Kind == "Separator"));
        vm.RegisterNativeProperty("NavigationBarItem", "Parent", (_, args) =>
        {
            WebNavigationNode? parent = Node(args[0]).Parent;
            return parent is null ? Value.NothingValue : Value.Obj(parent.Instance);
        });
        vm.RegisterNativeProperty("NavigationBarItem", "Owner", (_, args) =>
        {
            WebNavigationNode? bar = Node(args[0]).Bar;
            return bar is null ? Value.NothingValue : Value.Obj(bar.Instance);
        });
        // Top-level items report their position in the bar, because a bar node is their parent;
        // only an unattached item gives -1.
        vm.RegisterNativeProperty("NavigationBarItem", "Index", (_, args)
            => Value.Int(Node(args[0]).Parent?.Children.IndexOf(Node(args[0])) ?? -1));
        // Tags live only in an instance field and are never part of a snapshot.
        vm.RegisterNativeProperty("NavigationBarItem", "Tag", (_, args) =>
            Node(args[0]).Instance.TryGetField(TagField, out Value value) ? value : Value.NothingValue);
        vm.RegisterNativePropertySetter("NavigationBarItem", "Tag", (_, args) =>
        {
            Store(vm, Node(args[0]).Instance, TagField, args[1]);
            return args[1];
        });

        // Bars and items share these collection members; each foreach iteration gets its own type,
        // so each closure resolves its container correctly.
        string[] containers = ["NavigationBar", "NavigationBarItem"];
        foreach (string type in containers)
        {
            // Bars go through Bar, which creates state if missing, while items must already be
            // initialised.
            WebNavigationNode Container(Value value) => type == "NavigationBar" ? Bar(value.AsObject) : Node(value);
            vm.RegisterNativeProperty(type, "ItemCount", (_, args) => Value.Int(Container(args[0]).Children.Count));
            // Index is checked against the current count with append off, so it must be below the
            // count.
            vm.RegisterNativeMethod(type, "ItemAt", 1, (_, args)
                => Value.Obj(Container(args[0]).Children[Index(args[1], Container(args[0]).Children.Count, false)].Instance));
            vm.RegisterNativeMethod(type, "AddItem", 1, (_, args)
                => { Insert(Container(args[0]), args[1], Container(args[0]).Children.Count); return Value.NothingValue; });
            // The index comes before the item in the arguments, and the index may equal the count
            // to append.
            vm.RegisterNativeMethod(type, "AddItemAt", 2, (_, args)
                => { Insert(Container(args[0]), args[2], Index(args[1], Container(args[0]).Children.Count, true)); return Value.NothingValue; });
            vm.RegisterNativeMethod(type, "RemoveItem", 1, (_, args) =>
            {
                WebNavigationNode parent = Container(args[0]);
                Value candidate = args[1];
                // A non-object or an item that is not a direct child gives -1, and nothing
                // happens.
                int index = parent.Children.FindIndex(child => candidate.IsObject && ReferenceEquals(child.Instance, candidate.AsObject));
                if (index >= 0) Remove(parent, index);
                return Value.NothingValue;
            });
            vm.RegisterNativeMethod(type, "RemoveItemAt", 1, (_, args) =>
            {
                WebNavigationNode parent = Container(args[0]);
                Remove(parent, Index(args[1], parent.Children.Count, false));
                return Value.NothingValue;
            });
            vm.RegisterNativeMethod(type, "RemoveAllItems", 0, (_, args) =>
            {
                WebNavigationNode parent = Container(args[0]);
                // An already empty container skips Mutate, so no revision is bumped.
                if (parent.Children.Count != 0) Mutate(vm, session, parent, parent.Content, []);
                return Value.NothingValue;
            });
        }
        // Registers FindItem and FindItemByTag from one body; both return the first match in the
        // bar's descendant order. Name search ignores case and never matches an empty needle; tag
        // search uses Value.Equals, with untagged items reading as nothing.
        foreach (bool byTag in new[] { false, true })
            vm.RegisterNativeMethod("NavigationBar", byTag ? "FindItemByTag" : "FindItem", 1, (_, args) =>
            {
                WebNavigationNode bar = Bar(args[0].AsObject);
                Value needle = args[1];
                WebNavigationNode? found = bar.Descendants.FirstOrDefault(node => byTag
                    ? (node.Instance.TryGetField(TagField, out Value tag) ? tag : Value.NothingValue).Equals(needle)
                    : needle.AsString.Length != 0 && node.Content.Name.Equals(needle.AsString, StringComparison.OrdinalIgnoreCase));
                return found is null ? Value.NothingValue : Value.Obj(found.Instance);
            });
        // A stored id that no longer matches any descendant reads as nothing.
        vm.RegisterNativeProperty("NavigationBar", "SelectedItem", (_, args) =>
        {
            WebNavigationNode bar = Bar(args[0].AsObject);
            WebNavigationNode? item = bar.Descendants.FirstOrDefault(node => bar.SelectedId is Guid selected
                                                                            && node.Content.Id == selected);
            return item is null ? Value.NothingValue : Value.Obj(item.Instance);
        });
        // Clones the live tree and requires some item with the given id, of Kind "Item", that has
        // a URL or no children. For example, a group item with two children and no URL is refused.
        // Assigning nothing clears the selection and skips this check.
        vm.RegisterNativePropertySetter("NavigationBar", "SelectedItem", (vm, args) =>
        {
            WebNavigationBarItemSnapshot Clone(WebNavigationNode node) =>
                node.Content with { Children = node.Children.Select(Clone).ToArray() };
            WebNavigationNode bar = Bar(args[0].AsObject);
            Guid? selected = args[1].IsNothing ? null : Node(args[1]).Content.Id;
            WebNavigationBarItemSnapshot[] items = bar.Children.Select(Clone).ToArray();
            if (selected is not null && WebNavigationBarValidation.Flatten(items).All(item
                    => item.Id != selected || item.Kind != "Item" || item.URL.Length == 0 && item.Children.Count != 0))
                throw Invalid("Only an enabled leaf item or leaf web page item can be selected.");
            WebNavigationBarSnapshot snapshot = new(1, bar.Revision + 1, selected, items);
            Validate(snapshot, true);
            bar.SelectedId = selected;
            Changed(session, bar);
            return args[1];
        });
        // Sticky is only stored in a field; no snapshot is enqueued here.
        vm.RegisterNativePropertySetter("NavigationBar", "Sticky", (vm, args) =>
        {
            Store(vm, Bar(args[0].AsObject).Instance, "$navigationSticky", args[1]);
            return args[1];
        });
        // The bar's colours follow the theme until one is assigned; resetting returns both to it.
        foreach (string name in new[] { "BackgroundColour", "TextColour" })
            vm.RegisterNativeProperty("NavigationBar", "Has" + name, (vm, args)
                => Value.Bool(session.GetOrCreateState(args[0].AsObject).HasExplicitProperty(name)));
        // Each colour goes back to its default, and the resulting value is queued as a patch for
        // the client.
        vm.RegisterNativeMethod("NavigationBar", "ResetColourOverrides", 0, (vm, args) =>
        {
            var state = session.GetOrCreateState(args[0].AsObject);
            foreach (string name in new[] { "BackgroundColour", "TextColour" })
            {
                state.ResetPropertyToDefault(name);
                session.EnqueuePropertyPatchForActiveControl(args[0].AsObject, name, state.GetProperty(name));
            }
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// With count 3, reading and removing accept 0 to 2, and appending accepts 0 to 3; non-integers
    /// always throw.
    /// </summary>
    private static int Index(Value index, int count, bool append)
    {
        if (!index.IsInt || index.AsInt < 0 || index.AsInt > count || (!append && index.AsInt == count))
            throw Invalid("NavigationBar item index is outside its direct collection.");
        return (int)index.AsInt;
    }

    /// <summary>
    /// Turns validation's ArgumentException into a VM runtime error that scripts receive.
    /// </summary>
    private static void Validate(WebNavigationBarSnapshot snapshot, bool attached)
    {
        try
        {
            WebNavigationBarValidation.Validate(snapshot, attached, false);
        }
        catch (ArgumentException exception)
        {
            throw Invalid(exception.Message);
        }
    }

    /// <summary>
    /// Clone substitutes the pending content and children for the target node only, so the
    /// validated snapshot shows the change while the live tree is untouched. A detached subtree is
    /// validated as its root alone, with revision 1.
    /// </summary>
    private static void Mutate(VM.VM vm, WebRuntimeSession session, WebNavigationNode target,
        WebNavigationBarItemSnapshot content, IReadOnlyList<WebNavigationNode> children)
    {
        WebNavigationBarItemSnapshot Clone(WebNavigationNode node)
        {
            WebNavigationBarItemSnapshot copy = ReferenceEquals(node, target) ? content : node.Content;
            return copy with { Children = (ReferenceEquals(node, target) ? children : node.Children).Select(Clone).ToArray() };
        }

        // Copies first, because callers such as property setters pass target.Children itself,
        // which the Clear below would otherwise empty before AddRange.
        children = children.ToArray();
        WebNavigationNode bar = target.Root;
        EnsureRevision(bar);
        WebNavigationBarItemSnapshot[] rootChildren = bar.IsBar
            ? (ReferenceEquals(bar, target) ? children : bar.Children).Select(Clone).ToArray()
            : [Clone(bar)];
        Guid? selected = bar.SelectedId;
        // Drops the selection if the change removes the selected item or makes it unselectable;
        // for example, adding a child to a selected leaf without a URL clears it.
        if (selected is not null && !WebNavigationBarValidation.Flatten(rootChildren)
                .Any(item => item.Id == selected && item.Kind == "Item"
                                                  && (item.URL.Length != 0 || item.Children.Count == 0)))
            selected = null;
        // Validation runs before any state is written, so a failing change leaves the tree, fields
        // and selection unchanged.
        Validate(new(1, bar.IsBar ? bar.Revision + 1 : 1, selected, rootChildren), bar.IsBar);
        Value childCollection = vm.CreateArray(children.Select(child => Value.Obj(child.Instance)).ToList());
        Store(vm, target.Instance, ChildrenField, childCollection);
        // Removed children get a null parent so they can be inserted elsewhere.
        foreach (WebNavigationNode replaced in target.Children.Except(children)) replaced.ParentReference = null;
        target.Children.Clear();
        target.Children.AddRange(children);
        // Weak parent links keep a child from holding its parent alive.
        foreach (WebNavigationNode child in children)
            child.ParentReference = new WeakReference<WebNavigationNode>(target);
        target.Content = content;
        bar.SelectedId = selected;
        Changed(session, bar);
    }

    /// <summary>
    /// Retaining the new value before releasing the old one keeps a value that is reassigned to the
    /// same field from being released while still stored.
    /// </summary>
    private static void Store(VM.VM vm, TelsarenInstance instance, string field, Value value)
    {
        Value old = instance.TryGetField(field, out Value current) ? current : Value.NothingValue;
        vm.RetainValueForNativeStorage(value);
        instance.SetField(field, value);
        vm.ReleaseValueFromNativeStorage(old);
    }

    private static void EnsureRevision(WebNavigationNode root)
    {
        // Checked before Changed increments the revision, so the bar throws instead of passing
        // this cap; detached items are never checked.
        if (root.IsBar && root.Revision >= 9007199254740991L)
            throw Invalid("NavigationBar revision capacity is exhausted.");
    }

    private static void Changed(WebRuntimeSession session, WebNavigationNode root)
    {
        // Detached subtrees have no bar to send, so they get no revision or snapshot.
        if (!root.IsBar) return;
        root.Revision++;
        session.EnqueueNavigationBarSnapshotForActiveControl(root.Instance);
    }
}
