/*
 * Keeps the native state of toolbar items and toolbars and turns it into an Avalonia CommandBar.
 * ToolbarItemState holds each item's settings in a weak table keyed by its script instance.
 * ToolbarItemMethods registers the item class hierarchy and its properties, and each property
 * setter ends by raising ToolbarMethods.Changed. ToolbarMethods keeps each toolbar's ordered item
 * list, retains items while they are listed and bumps their AttachmentRevision on every insert or
 * remove. Listeners use Concerns to judge whether a change touches a toolbar, then call Fill on
 * the UI thread to rebuild its command bar from scratch.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The native side of one toolbar item: what it shows (text, icon or symbol, tooltip), its
/// state (enabled, visible, pressed), its overflow rule and width, its menu, and the content
/// items' own state (segments, search field). A change is announced so the toolbar rebuilds.
/// </summary>
internal sealed class ToolbarItemState
{
    internal ToolbarItemState(VM.VM vm, TelsarenInstance instance, ToolbarItemKind kind)
    {
        Vm = vm;
        Instance = instance;
        Kind = kind;
    }

    internal VM.VM Vm { get; }
    internal TelsarenInstance Instance { get; }
    internal ToolbarItemKind Kind { get; }
    internal string Name { get; set; } = "";
    internal string Text { get; set; } = "";
    internal string Tooltip { get; set; } = "";
    internal bool Visible { get; set; } = true;
    internal bool Enabled { get; set; } = true;
    internal bool Pressed { get; set; }
    /// <summary>
    /// Starts as Nothing; the Tag setter retains the new value before it releases the old one.
    /// </summary>
    internal Value Tag { get; set; } = Value.NothingValue;
    /// <summary>
    /// Icon and Symbol exclude each other: setting either one clears the other, and a Symbol of 0
    /// means no symbol.
    /// </summary>
    internal TelsarenInstance? Icon { get; set; }
    internal long Symbol { get; set; }
    internal TelsarenInstance? Menu { get; set; }
    /// <summary>
    /// Normalised by ToolbarItemOverflowMethods; Fill sends an item whose value equals Always to
    /// the secondary commands.
    /// </summary>
    internal int Overflow { get; set; }
    internal double OverflowPriority { get; set; }
    /// <summary>
    /// Set from a float and stored whole: 120.7 becomes 120, and a negative becomes 0.
    /// </summary>
    internal int Width { get; set; }
    internal ToolbarSegmentSnapshot? Segments { get; set; }
    internal ToolbarSearchFieldState? Search { get; set; }
    internal bool NativeStorageReleased { get; set; }

    /// <summary>Counts the toolbar attachments the item has had; events queued for an earlier one are dropped.</summary>
    internal long AttachmentRevision { get; set; }

    /// <summary>
    /// Raises the change event only; the rebuild is left to whoever listens for it.
    /// </summary>
    internal void NotifyChanged() => ToolbarMethods.RaiseChanged(Instance);
}

/// <summary>
/// The toolbar item classes: ToolbarItem's shared members, the action items (button, toggle,
/// menu and split buttons with their icon, symbol and overflow), the separator and spaces.
/// ToolbarContentMethods adds the label, search field and segmented button.
/// </summary>
internal static class ToolbarItemMethods
{
    /// <summary>
    /// Keyed weakly by the script instance, so an item's native state lasts as long as that
    /// instance.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, ToolbarItemState> States = new();

    internal static ToolbarItemState? GetState(TelsarenInstance instance) => States.TryGetValue(instance, out var state) ? state : null;

    /// <summary>
    /// AddOrUpdate means a second Initialise replaces the earlier state instead of failing.
    /// </summary>
    internal static void Initialise(VM.VM vm, Value receiver, ToolbarItemKind kind, string text) =>
        States.AddOrUpdate(receiver.AsObject, new ToolbarItemState(vm, receiver.AsObject, kind) { Text = text });

    /// <summary>
    /// Throws when the receiver is not an object or has no state, for example an instance whose
    /// constructor never called Initialise.
    /// </summary>
    private static ToolbarItemState Require(Value receiver) =>
        receiver.IsObject && GetState(receiver.AsObject) is { } state
            ? state
            : throw new RuntimeError("The toolbar item has not been initialised.", SourceLocation.None);

    internal static void Register(VM.VM vm)
    {
        vm.TryGetGlobal("Object", out var objectClass);
        // ToolbarItem and ToolbarActionItem are abstract bases; the concrete kinds below inherit
        // from one of them.
        var item = Class(vm, "ToolbarItem", objectClass.AsClass, isAbstract: true);
        var action = Class(vm, "ToolbarActionItem", item, isAbstract: true);
        // Each row gives the class name, its item kind, its parent and its event; a null event
        // means the class declares none.
        foreach (var (name, kind, parent, eventName) in new (string, ToolbarItemKind, TelsarenClass, string?)[]
        {
            ("ToolbarButton", ToolbarItemKind.Button, action, "Pressed"),
            ("ToolbarToggleButton", ToolbarItemKind.ToggleButton, action, "PressedChanged"),
            ("ToolbarMenuButton", ToolbarItemKind.MenuButton, action, null),
            ("ToolbarSplitButton", ToolbarItemKind.SplitButton, action, "Pressed"),
            ("ToolbarSeparator", ToolbarItemKind.Separator, item, null),
            ("ToolbarFixedSpace", ToolbarItemKind.FixedSpace, item, null),
            ("ToolbarFlexibleSpace", ToolbarItemKind.FlexibleSpace, item, null),
        })
        {
            var klass = Class(vm, name, parent, isAbstract: false);
            if (eventName != null) klass.DeclareEvent(eventName);
            vm.RegisterNativeMethod(name, "Constructor", 0, (v, args) =>
            {
                Initialise(v, args[0], kind, "");
                return Value.NothingValue;
            });
            // Only action items also get a one-argument constructor that takes the text.
            if (parent == action)
                vm.RegisterNativeMethod(name, "Constructor", 1, (v, args) =>
                {
                    Initialise(v, args[0], kind, ControlMethods.RequireStringPropertyValue(args[1], name, "Text"));
                    return Value.NothingValue;
                });
        }
        // The label and search field are only declared as classes here, with no constructor in
        // this file.
        foreach (var name in new[] { "ToolbarLabel", "ToolbarSearchField" })
            Class(vm, name, item, isAbstract: false);
        var segmented = Class(vm, "ToolbarSegmentedButton", item, isAbstract: false);
        segmented.AddDeclaredField(SegmentedButtonNatives.TagsField, Value.NothingValue);
        segmented.AddDeclaredField(SegmentedButtonNatives.IconsField, Value.NothingValue);
        segmented.DeclareEvent("SelectionChanged");
        // The search field class is fetched by name because the loop above registered it without
        // keeping a reference.
        foreach (var name in new[] { "ToolbarSearchField" })
            foreach (var eventName in new[] { "TextChanged", "Pressed", "Cleared" })
                GlobalClass(vm, name).DeclareEvent(eventName);

        Text(vm, "Name", s => s.Name, (s, v) => s.Name = v);
        // An item with a search field reads that field's text; the setter writes both copies so
        // they stay equal.
        Text(vm, "Text", s => s.Search?.Text ?? s.Text, (s, v) =>
        {
            if (s.Search != null) s.Search.SetText(v);
            s.Text = v;
        });
        Text(vm, "Tooltip", s => s.Tooltip, (s, v) => s.Tooltip = v);
        Flag(vm, "Visible", s => s.Visible, (s, v) => s.Visible = v);
        Flag(vm, "Enabled", s => s.Enabled, (s, v) => s.Enabled = v);
        vm.RegisterNativeProperty("ToolbarItem", "Tag", (_, args) => Require(args[0]).Tag);
        vm.RegisterNativePropertySetter("ToolbarItem", "Tag", (v, args) =>
        {
            var state = Require(args[0]);
            // Retaining before releasing keeps the count above zero when the same value is set
            // twice.
            v.RetainValueForNativeStorage(args[1]);
            v.ReleaseValueFromNativeStorage(state.Tag);
            state.Tag = args[1];
            return args[1];
        });
        vm.RegisterNativeProperty("ToolbarActionItem", "Icon", (_, args) => Require(args[0]).Icon is { } icon ? Value.Obj(icon) : Value.NothingValue);
        vm.RegisterNativePropertySetter("ToolbarActionItem", "Icon", (v, args) =>
        {
            var state = Require(args[0]);
            // Held accepts only a Picture or Nothing and keeps its retain count balanced.
            state.Icon = Held(v, state.Icon, args[1], value => PictureMethods.GetState(value) != null, "ToolbarActionItem.Icon requires a Picture.");
            if (state.Icon != null) state.Symbol = 0;
            state.NotifyChanged();
            return args[1];
        });
        vm.RegisterNativeProperty("ToolbarActionItem", "Symbol", (_, args) => Value.Int(Require(args[0]).Symbol));
        vm.RegisterNativePropertySetter("ToolbarActionItem", "Symbol", (_, args) =>
        {
            var state = Require(args[0]);
            state.Symbol = ControlMethods.RequireIntPropertyValue(args[1], "ToolbarActionItem", "Symbol");
            if (state.Symbol != 0) state.Icon = null;
            state.NotifyChanged();
            return args[1];
        });
        vm.RegisterNativeProperty("ToolbarActionItem", "Overflow", (_, args) => Value.Int(Require(args[0]).Overflow));
        vm.RegisterNativePropertySetter("ToolbarActionItem", "Overflow", (_, args) =>
        {
            var state = Require(args[0]);
            state.Overflow = ToolbarItemOverflowMethods.Normalise((int)ControlMethods.RequireIntPropertyValue(args[1], "ToolbarActionItem", "Overflow"));
            state.NotifyChanged();
            return args[1];
        });
        // Stored as a double but set and read as an integer; the getter truncates it.
        vm.RegisterNativeProperty("ToolbarActionItem", "OverflowPriority", (_, args) => Value.Int((long)Require(args[0]).OverflowPriority));
        vm.RegisterNativePropertySetter("ToolbarActionItem", "OverflowPriority", (_, args) =>
        {
            var state = Require(args[0]);
            state.OverflowPriority = ControlMethods.RequireIntPropertyValue(args[1], "ToolbarActionItem", "OverflowPriority");
            state.NotifyChanged();
            return args[1];
        });
        vm.RegisterNativeProperty("ToolbarToggleButton", "Pressed", (_, args) => Value.Bool(Require(args[0]).Pressed));
        vm.RegisterNativePropertySetter("ToolbarToggleButton", "Pressed", (v, args) =>
        {
            var state = Require(args[0]);
            var pressed = ControlMethods.RequireBoolPropertyValue(args[1], "ToolbarToggleButton", "Pressed");
            // Setting the current value changes nothing and fires no event.
            if (state.Pressed == pressed) return args[1];
            state.Pressed = pressed;
            state.NotifyChanged();
            // A change made by script also fires PressedChanged, just as a user toggle does
            // through the command bar.
            ControlMethods.FireEvent(v, state.Instance, "PressedChanged");
            return args[1];
        });
        foreach (var name in new[] { "ToolbarMenuButton", "ToolbarSplitButton" })
        {
            vm.RegisterNativeProperty(name, "Menu", (_, args) => Require(args[0]).Menu is { } menu ? Value.Obj(menu) : Value.NothingValue);
            vm.RegisterNativePropertySetter(name, "Menu", (v, args) =>
            {
                var state = Require(args[0]);
                // Nothing is accepted here and clears the menu.
                state.Menu = Held(v, state.Menu, args[1], value => MenuMethods.GetState(value) != null, $"{name}.Menu requires a Menu or Nothing.");
                state.NotifyChanged();
                return args[1];
            });
        }
        foreach (var name in new[] { "ToolbarFixedSpace", "ToolbarMenuButton", "ToolbarSplitButton" })
        {
            vm.RegisterNativeProperty(name, "Width", (_, args) => Value.Dbl(Require(args[0]).Width));
            vm.RegisterNativePropertySetter(name, "Width", (_, args) =>
            {
                var state = Require(args[0]);
                // Negative widths become 0 and fractions are dropped.
                state.Width = (int)Math.Max(0, ControlMethods.RequireFloatPropertyValue(args[1], name, "Width"));
                state.NotifyChanged();
                return args[1];
            });
        }
        ToolbarDensityMethods.Register(vm);
        ToolbarItemOverflowMethods.Register(vm);
        ToolbarContentMethods.Register(vm);
    }

    /// <summary>Retains a picture or menu a toolbar item holds and releases the one it replaces.</summary>
    private static TelsarenInstance? Held(VM.VM vm, TelsarenInstance? old, Value value, Func<TelsarenInstance, bool> accepts, string error)
    {
        // Nothing gives null; an object the predicate accepts is held; anything else throws a type
        // mismatch.
        var held = value.IsNothing ? null
            : value.IsObject && accepts(value.AsObject) ? value.AsObject
            : throw new RuntimeError(error, SourceLocation.None, ErrorCategory.TypeMismatch);
        // The new value is retained before the old one is released, so setting the same picture
        // again leaves its count unchanged.
        if (held != null) vm.RetainValueForNativeStorage(value);
        if (old != null) vm.ReleaseValueFromNativeStorage(Value.Obj(old));
        return held;
    }

    private static TelsarenClass Class(VM.VM vm, string name, TelsarenClass parent, bool isAbstract)
    {
        var klass = new TelsarenClass(name) { IsAbstract = isAbstract };
        klass.InheritFrom(parent);
        vm.RegisterBuiltInClass(klass);
        return klass;
    }

    private static TelsarenClass GlobalClass(VM.VM vm, string name)
    {
        // Looks up a class registered earlier by its global name.
        vm.TryGetGlobal(name, out var klass);
        return klass.AsClass;
    }

    /// <summary>
    /// Registered on ToolbarItem so every subclass inherits it; every set announces the change.
    /// </summary>
    private static void Text(VM.VM vm, string name, Func<ToolbarItemState, string> get, Action<ToolbarItemState, string> set)
    {
        vm.RegisterNativeProperty("ToolbarItem", name, (_, args) => Value.Str(get(Require(args[0]))));
        vm.RegisterNativePropertySetter("ToolbarItem", name, (_, args) =>
        {
            var state = Require(args[0]);
            set(state, ControlMethods.RequireStringPropertyValue(args[1], "ToolbarItem", name));
            state.NotifyChanged();
            return args[1];
        });
    }

    private static void Flag(VM.VM vm, string name, Func<ToolbarItemState, bool> get, Action<ToolbarItemState, bool> set)
    {
        vm.RegisterNativeProperty("ToolbarItem", name, (_, args) => Value.Bool(get(Require(args[0]))));
        vm.RegisterNativePropertySetter("ToolbarItem", name, (_, args) =>
        {
            var state = Require(args[0]);
            set(state, ControlMethods.RequireBoolPropertyValue(args[1], "ToolbarItem", name));
            state.NotifyChanged();
            return args[1];
        });
    }
}

/// <summary>
/// The Toolbar class: its items, lookups, density, label position and overflow button, and the
/// command bar a window shows for it (under its menu), rebuilt whenever the toolbar or an item
/// changes.
/// </summary>
internal static class ToolbarMethods
{
    /// <summary>
    /// Items is in display order; Density, LabelPosition and OverflowButtonVisibility hold the
    /// integer values that Fill maps.
    /// </summary>
    internal sealed class ToolbarState
    {
        internal readonly List<TelsarenInstance> Items = [];
        internal bool Visible = true;
        internal int Density, LabelPosition, OverflowButtonVisibility;
        internal bool Opened;
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, ToolbarState> States = new();

    /// <summary>Raised with the toolbar or item that changed.</summary>
    internal static event Action<TelsarenInstance>? Changed;

    internal static void RaiseChanged(TelsarenInstance instance) => Changed?.Invoke(instance);

    internal static ToolbarState? GetState(TelsarenInstance instance) => States.TryGetValue(instance, out var state) ? state : null;

    private static ToolbarState Require(Value receiver) =>
        receiver.IsObject && GetState(receiver.AsObject) is { } state
            ? state
            : throw new RuntimeError("The toolbar has not been initialised.", SourceLocation.None);

    internal static void Register(VM.VM vm)
    {
        // The item classes are registered before the Toolbar class itself.
        ToolbarItemMethods.Register(vm);
        var toolbar = new TelsarenClass("Toolbar");
        if (vm.TryGetGlobal("Object", out var objectClass)) toolbar.InheritFrom(objectClass.AsClass);
        toolbar.DeclareEvent("Opening");
        toolbar.DeclareEvent("OverflowOpening");
        vm.RegisterBuiltInClass(toolbar);
        vm.RegisterNativeMethod("Toolbar", "Constructor", 0, (_, args) =>
        {
            States.AddOrUpdate(args[0].AsObject, new ToolbarState());
            return Value.NothingValue;
        });
        Setting(vm, "Visible", s => Value.Bool(s.Visible), (s, v) => s.Visible = ControlMethods.RequireBoolPropertyValue(v, "Toolbar", "Visible"));
        Setting(vm, "Density", s => Value.Int(s.Density), (s, v) => s.Density = ToolbarDensityMethods.Normalise((int)ControlMethods.RequireIntPropertyValue(v, "Toolbar", "Density")));
        Setting(vm, "LabelPosition", s => Value.Int(s.LabelPosition),
            (s, v) => s.LabelPosition = DesktopEnumMethods.NameOf("ToolbarLabelPosition", v).Length > 0 ? (int)v.AsInt : 0);
        Setting(vm, "OverflowButtonVisibility", s => Value.Int(s.OverflowButtonVisibility),
            (s, v) => s.OverflowButtonVisibility = DesktopEnumMethods.NameOf("ToolbarOverflowButtonVisibility", v).Length > 0 ? (int)v.AsInt : 0);
        vm.RegisterNativeProperty("Toolbar", "ItemCount", (_, args) => Value.Int(Require(args[0]).Items.Count));
        // AddItem inserts at index Count, which appends.
        vm.RegisterNativeMethod("Toolbar", "AddItem", 1, (v, args) => Insert(v, args[0], Require(args[0]).Items.Count, args[1]));
        vm.RegisterNativeMethod("Toolbar", "AddItemAt", 2, (v, args) => Insert(v, args[0], (int)ControlMethods.RequireIntPropertyValue(args[1], "Toolbar", "index"), args[2]));
        vm.RegisterNativeMethod("Toolbar", "ItemAt", 1, (_, args) => Value.Obj(Require(args[0]).Items[Index(args[0], args[1])]));
        vm.RegisterNativeMethod("Toolbar", "FindItem", 1, (_, args) =>
        {
            var name = ControlMethods.RequireStringPropertyValue(args[1], "Toolbar", "name");
            // Matches names ignoring case and returns the first match, or Nothing when none
            // matches.
            return Require(args[0]).Items.FirstOrDefault(item => ToolbarItemMethods.GetState(item)?.Name.Equals(name, StringComparison.OrdinalIgnoreCase) == true) is { } found
                ? Value.Obj(found) : Value.NothingValue;
        });
        vm.RegisterNativeMethod("Toolbar", "FindItemByTag", 1, (_, args) =>
        {
            var tag = args[1];
            // A Nothing tag never matches, so FindItemByTag(Nothing) always returns Nothing.
            return !tag.IsNothing && Require(args[0]).Items.FirstOrDefault(item => ToolbarItemMethods.GetState(item)?.Tag.Equals(tag) == true) is { } found
                ? Value.Obj(found) : Value.NothingValue;
        });
        vm.RegisterNativeMethod("Toolbar", "RemoveItem", 1, (v, args) =>
        {
            var items = Require(args[0]).Items;
            // A value that is not an object or not listed is ignored without error.
            var index = args[1].IsObject ? items.IndexOf(args[1].AsObject) : -1;
            if (index >= 0) Remove(v, args[0], index);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Toolbar", "RemoveItemAt", 1, (v, args) => Remove(v, args[0], Index(args[0], args[1])));
        vm.RegisterNativeMethod("Toolbar", "RemoveAllItems", 0, (v, args) =>
        {
            while (Require(args[0]).Items.Count > 0) Remove(v, args[0], 0);
            return Value.NothingValue;
        });
        // Builds a new toolbar with the same settings and clones of the items, each retained as
        // Insert would retain it; no change is raised, and event handlers are not copied.
        vm.RegisterNativeMethod("Toolbar", "Clone", 0, (v, args) =>
        {
            var source = Require(args[0]);
            vm.TryGetGlobal("Toolbar", out var klass);
            var copy = new TelsarenInstance(klass.AsClass);
            v.TrackInstance(copy);
            var state = new ToolbarState { Visible = source.Visible, Density = source.Density, LabelPosition = source.LabelPosition, OverflowButtonVisibility = source.OverflowButtonVisibility };
            States.AddOrUpdate(copy, state);
            foreach (var item in source.Items)
            {
                var cloned = CloneItem(v, item);
                v.RetainValueForNativeStorage(Value.Obj(cloned));
                state.Items.Add(cloned);
            }
            return Value.Obj(copy);
        });
    }

    private static Value Insert(VM.VM vm, Value toolbar, int index, Value item)
    {
        var items = Require(toolbar).Items;
        if (!item.IsObject || ToolbarItemMethods.GetState(item.AsObject) is not { } state)
            throw new RuntimeError("Toolbar.AddItem requires a toolbar item.", SourceLocation.None, ErrorCategory.TypeMismatch);
        // An index equal to Count is allowed and appends; anything outside 0 through Count throws.
        if (index < 0 || index > items.Count)
            throw new RuntimeError($"Toolbar item index {index} is out of range.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
        // This retain is balanced by the release in Remove.
        vm.RetainValueForNativeStorage(item);
        items.Insert(index, item.AsObject);
        // Bumping the revision makes events queued for an earlier attachment of this item get
        // dropped.
        state.AttachmentRevision++;
        RaiseChanged(toolbar.AsObject);
        return Value.NothingValue;
    }

    private static Value Remove(VM.VM vm, Value toolbar, int index)
    {
        var items = Require(toolbar).Items;
        var item = items[index];
        items.RemoveAt(index);
        if (ToolbarItemMethods.GetState(item) is { } state) state.AttachmentRevision++;
        vm.ReleaseValueFromNativeStorage(Value.Obj(item));
        RaiseChanged(toolbar.AsObject);
        return Value.NothingValue;
    }

    private static int Index(Value toolbar, Value index)
    {
        var count = Require(toolbar).Items.Count;
        // A non-integer or out-of-range index throws; a non-integer is shown as -1 in the message.
        return index.IsInt && index.AsInt >= 0 && index.AsInt < count
            ? (int)index.AsInt
            : throw new RuntimeError($"Toolbar item index {(index.IsInt ? index.AsInt : -1)} is out of range.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
    }

    /// <summary>A copy of an item's settings (not its handlers), the content items' state included.</summary>
    private static TelsarenInstance CloneItem(VM.VM vm, TelsarenInstance item)
    {
        // Insert accepts only items that have state, so every listed item has some.
        var source = ToolbarItemMethods.GetState(item)!;
        var copy = new TelsarenInstance(item.Class);
        vm.TrackInstance(copy);
        ToolbarItemMethods.Initialise(vm, Value.Obj(copy), source.Kind, source.Text);
        var state = ToolbarItemMethods.GetState(copy)!;
        state.Name = source.Name; state.Tooltip = source.Tooltip; state.Visible = source.Visible; state.Enabled = source.Enabled;
        state.Pressed = source.Pressed; state.Symbol = source.Symbol; state.Overflow = source.Overflow;
        state.OverflowPriority = source.OverflowPriority; state.Width = source.Width; state.Segments = source.Segments;
        // The copy holds its own reference, so the picture and the menu are retained once more to
        // balance a later release by the copy's setters; Tag is not copied and stays Nothing.
        if (source.Icon != null) { vm.RetainValueForNativeStorage(Value.Obj(source.Icon)); state.Icon = source.Icon; }
        if (source.Menu != null) { vm.RetainValueForNativeStorage(Value.Obj(source.Menu)); state.Menu = source.Menu; }
        if (source.Search != null)
        {
            // The copy gets a fresh search state tied to its own item state, filled from the
            // source.
            state.Search = new ToolbarSearchFieldState(vm, state);
            state.Search.CopyFrom(source.Search);
        }
        return copy;
    }

    private static void Setting(VM.VM vm, string name, Func<ToolbarState, Value> get, Action<ToolbarState, Value> set)
    {
        vm.RegisterNativeProperty("Toolbar", name, (_, args) => get(Require(args[0])));
        vm.RegisterNativePropertySetter("Toolbar", name, (_, args) =>
        {
            set(Require(args[0]), args[1]);
            // Every toolbar setting announces a change of the toolbar itself.
            RaiseChanged(args[0].AsObject);
            return args[1];
        });
    }

    /// <summary>Whether a change to the instance (the toolbar, an item or a menu of one) concerns the toolbar.</summary>
    internal static bool Concerns(TelsarenInstance toolbar, TelsarenInstance changed) =>
        ReferenceEquals(toolbar, changed) || GetState(toolbar)?.Items.Any(item => ReferenceEquals(item, changed)
            || ToolbarItemMethods.GetState(item)?.Menu is { } menu && (ReferenceEquals(menu, changed) || MenuMethods.Find([menu], "", false, state => ReferenceEquals(MenuItemMethods.GetState(changed), state)) != null)) == true;

    /// <summary>
    /// Fills a window's command bar from the toolbar: each action item as a command-bar button
    /// (toggle, or with its menu as a flyout), each content item in its own element, spaces as
    /// gaps; items that always overflow go to the secondary commands. On the UI thread.
    /// </summary>
    internal static void Fill(VM.VM vm, CommandBar bar, TelsarenInstance? toolbar)
    {
        // Both command lists are cleared each time, so every call is a full rebuild.
        bar.PrimaryCommands.Clear();
        bar.SecondaryCommands.Clear();
        // A missing toolbar, one without state, or one set hidden leaves the bar hidden and empty.
        if (toolbar == null || GetState(toolbar) is not { } state || !state.Visible)
        {
            bar.IsVisible = false;
            return;
        }
        bar.IsVisible = true;
        // 2 maps to Right and 3 to Collapsed; any other value falls back to Bottom.
        bar.DefaultLabelPosition = state.LabelPosition switch
        {
            2 => CommandBarDefaultLabelPosition.Right,
            3 => CommandBarDefaultLabelPosition.Collapsed,
            _ => CommandBarDefaultLabelPosition.Bottom,
        };
        // 1 maps to Visible and 2 to Collapsed; any other value falls back to Auto.
        bar.OverflowButtonVisibility = state.OverflowButtonVisibility switch
        {
            1 => CommandBarOverflowButtonVisibility.Visible,
            2 => CommandBarOverflowButtonVisibility.Collapsed,
            _ => CommandBarOverflowButtonVisibility.Auto,
        };
        foreach (var instance in state.Items)
        {
            // Hidden items are skipped, and so are kinds for which Element returns null.
            if (ToolbarItemMethods.GetState(instance) is not { Visible: true } item) continue;
            if (Element(vm, item, state.Density) is not { } element) continue;
            if (item.Overflow == ToolbarItemOverflowMethods.Always) bar.SecondaryCommands.Add(element);
            else bar.PrimaryCommands.Add(element);
        }
    }

    private static ICommandBarElement? Element(VM.VM vm, ToolbarItemState item, int density)
    {
        switch (item.Kind)
        {
            case ToolbarItemKind.Separator:
                return new CommandBarSeparator();
            case ToolbarItemKind.FixedSpace or ToolbarItemKind.FlexibleSpace:
                // A fixed space uses the item's Width, while a flexible space always gets a width
                // of 24.
                return new ToolbarContentCommandElement(new Border { Width = item.Kind == ToolbarItemKind.FixedSpace ? item.Width : 24 });
            case ToolbarItemKind.Label:
                var label = new ToolbarContentCommandElement(new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
                label.Update(item.Text, item.Name, item.Tooltip, item.Enabled, ToolbarContentMetrics.LabelWidth(item.Text, item.Width), density);
                return label;
            case ToolbarItemKind.SearchField when item.Search != null:
                // The search view is detached from its previous panel before it is wrapped again,
                // because an Avalonia control can have only one parent.
                if (item.Search.View.Parent is Panel previous) previous.Children.Remove(item.Search.View);
                var search = new ToolbarContentCommandElement(item.Search.View);
                // The search field's width is kept between 96 and 600.
                search.Update(null, item.Name, item.Tooltip, item.Enabled, Math.Clamp(item.Width, 96, 600), density);
                item.Search.SetPresented(true);
                return search;
            case ToolbarItemKind.SegmentedButton when item.Segments is { } segments:
                var view = new SegmentedButtonView();
                view.Update(segments.Rows, segments.Multiple, segments.EqualWidths, segments.Revision,
                    segments.Rows.Select(row => row.Icon is TelsarenInstance icon ? PictureMethods.GetState(icon)?.GetImage() : null).ToArray());
                // The click is handled later on the VM; a stale revision, a segment id that is
                // gone or a disabled segment makes it do nothing.
                view.Activated = (id, revision) => vm.EnqueueCallback(_ =>
                {
                    var model = SegmentedButtonNatives.GetModel(item.Instance);
                    var index = model.Rows.ToList().FindIndex(row => row.Id == id);
                    if (revision == model.Revision && index >= 0 && model.Rows[index].Enabled) model.Activate(index);
                });
                var group = new ToolbarContentCommandElement(view);
                group.Update(item.Text, item.Name, item.Tooltip, item.Enabled, ToolbarContentMetrics.SegmentWidth(segments.Rows, segments.EqualWidths), density);
                return group;
            case ToolbarItemKind.ToggleButton:
                var toggle = new CommandBarToggleButton { Label = item.Text, IsChecked = item.Pressed, IsEnabled = item.Enabled, Icon = Icon(item) };
                ToolTip.SetTip(toggle, item.Tooltip.Length > 0 ? item.Tooltip : null);
                // The new state is carried to the VM, and the event fires only if it differs from
                // the stored state, so a bar rebuilt with the same state fires nothing.
                toggle.IsCheckedChanged += (_, _) =>
                {
                    var pressed = toggle.IsChecked == true;
                    vm.EnqueueCallback(v =>
                    {
                        if (item.Pressed == pressed) return;
                        item.Pressed = pressed;
                        ControlMethods.FireEvent(v, item.Instance, "PressedChanged");
                    });
                };
                return toggle;
            case ToolbarItemKind.Button or ToolbarItemKind.MenuButton or ToolbarItemKind.SplitButton:
                // MinWidth applies only to menu and split buttons; a plain button gets 0.
                var button = new CommandBarButton { Label = item.Text, IsEnabled = item.Enabled, Icon = Icon(item), MinWidth = item.Kind == ToolbarItemKind.Button ? 0 : item.Width };
                ToolTip.SetTip(button, item.Tooltip.Length > 0 ? item.Tooltip : null);
                // A menu button raises no Pressed event; its click opens its flyout instead.
                if (item.Kind != ToolbarItemKind.MenuButton)
                    button.Click += (_, _) => ControlMethods.QueueEvent(vm, item.Instance, "Pressed");
                if (item.Menu is { } menu)
                {
                    var flyout = new MenuFlyout();
                    // The flyout is built from a snapshot of the menu taken at fill time; a later
                    // menu change reaches it only through another rebuild.
                    foreach (var node in DesktopMenuGraphBuilder.BuildNodeSnapshot(menu).Children)
                        flyout.Items.Add(MenuMethods.CreateMenuItem(vm, node));
                    flyout.Opening += (_, _) => ControlMethods.QueueEvent(vm, menu, "MenuOpening");
                    // A menu button opens the flyout on click, while a split button shows it as
                    // its context flyout.
                    if (item.Kind == ToolbarItemKind.MenuButton) button.Flyout = flyout;
                    else button.ContextFlyout = flyout;
                }
                return button;
            default:
                return null;
        }
    }

    /// <summary>
    /// A picture with an image wins, then a non-zero symbol; otherwise there is no icon. Either
    /// kind is sized to 20.
    /// </summary>
    private static Control? Icon(ToolbarItemState item) =>
        item.Icon != null && PictureMethods.GetState(item.Icon)?.GetImage() is { } image
            ? new Image { Source = image, Width = 20, Height = 20 }
            : item.Symbol != 0 ? SystemSymbolCatalog.CreateIcon((int)item.Symbol, 20) : null;
}
