/*
 * Holds the native state of the Telsaren menu classes (MenuItem, MenuSeparator, Menu and MenuBar)
 * in weak tables keyed by their VM instances. It also turns menu nodes into Avalonia menu items
 * for windows and tray icons. Every setter or list change that alters what a menu shows calls
 * MenuMethods.RaiseChanged, so subscribers can rebuild their menus. Instances stored in native
 * lists or fields are retained in the VM and released when replaced or removed, and the new value
 * is retained before the old one is released. A press by pointer, tray or key binding goes through
 * Press, which queues Pressed to the VM or falls back to a standard text action or to quitting.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;
using AvaloniaMenuItem = Avalonia.Controls.MenuItem;

namespace Telsaren.StdLib.Desktop;

/// <summary>The native side of a MenuItem, Menu or MenuSeparator: what DesktopMenuGraphBuilder reads.</summary>
internal sealed class MenuItemState
{
    internal string Name = "";
    internal string Text = "";
    internal bool Enabled = true;
    internal bool Visible = true;
    internal bool Checked;
    internal string Shortcut = "";
    /// <summary>
    /// The MenuItemRole name as text; Press acts on "Quit".
    /// </summary>
    internal string Role = "None";
    /// <summary>
    /// Zero means no symbol. The setters never leave a nonzero symbol and an Icon set together.
    /// </summary>
    internal long Symbol;
    /// <summary>
    /// Retained in the VM while it is stored here.
    /// </summary>
    internal TelsarenInstance? Icon;
    internal StandardMenuItemAction StandardAction;
    internal string LocalisationKey = "";
    /// <summary>
    /// Any VM value, retained while stored; FindItemByTag compares against it.
    /// </summary>
    internal Value Tag = Value.NothingValue;
}

/// <summary>A Menu's items, in order.</summary>
internal sealed class MenuState
{
    /// <summary>
    /// Each entry is retained when inserted and released when removed.
    /// </summary>
    internal readonly List<TelsarenInstance> Items = [];
}

/// <summary>A MenuBar's top-level menus, in order.</summary>
internal sealed class MenuBarState
{
    /// <summary>
    /// Retained on insert and released on removal, like a Menu's items.
    /// </summary>
    internal readonly List<TelsarenInstance> Menus = [];
}

/// <summary>One menu, item or separator as a window or tray icon shows it.</summary>
internal sealed record DesktopMenuNode(
    DesktopMenuNodeKind Kind,
    TelsarenInstance Instance,
    TelsarenInstance? SecondaryInstance,
    string Name,
    string Text,
    bool Enabled,
    bool Visible,
    bool Checked,
    string Shortcut,
    string Role,
    long Symbol,
    TelsarenInstance? Icon,
    StandardMenuItemAction StandardAction,
    bool HasMenuOpeningHandlers,
    bool HasPressedHandlers,
    IReadOnlyList<DesktopMenuNode> Children);

/// <summary>A MenuBar's menus as nodes; AppMenuBar is the application bar merged in on macOS.</summary>
internal sealed record DesktopMenuGraph(TelsarenInstance MenuBar, IReadOnlyList<DesktopMenuNode> Roots, TelsarenInstance? AppMenuBar);

/// <summary>The MenuItem class: its caption, shortcut, role, standard action and the Pressed event.</summary>
internal static class MenuItemMethods
{
    /// <summary>
    /// Weak, so an item's state goes away when its instance is collected. A missing entry means the
    /// constructor never ran.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, MenuItemState> States = new();

    internal static MenuItemState? GetState(TelsarenInstance instance) => States.TryGetValue(instance, out var state) ? state : null;

    /// <summary>
    /// Throws a RuntimeError rather than returning null, so every accessor fails the same way on an
    /// item that was never constructed.
    /// </summary>
    internal static MenuItemState RequireState(Value receiver) =>
        receiver.IsObject && GetState(receiver.AsObject) is { } state
            ? state
            : throw new RuntimeError("The menu item has not been initialised.", SourceLocation.None);

    internal static void Register(VM.VM vm)
    {
        var item = new TelsarenClass("MenuItem");
        if (vm.TryGetGlobal("Object", out var objectClass)) item.InheritFrom(objectClass.AsClass);
        item.DeclareEvent("Pressed");
        vm.RegisterBuiltInClass(item);
        vm.RegisterNativeMethod("MenuItem", "Constructor", 0, (_, args) => Construct(args[0], ""));
        vm.RegisterNativeMethod("MenuItem", "Constructor", 1, (_, args) =>
            Construct(args[0], ControlMethods.RequireStringPropertyValue(args[1], "MenuItem", "Text")));

        String(vm, "Name", s => s.Name, (s, v) => s.Name = v);
        String(vm, "Text", s => s.Text, (s, v) => s.Text = v);
        String(vm, "Shortcut", s => s.Shortcut, (s, v) => s.Shortcut = v);
        String(vm, "LocalisationKey", s => s.LocalisationKey, (s, v) => s.LocalisationKey = v);
        Flag(vm, "Enabled", s => s.Enabled, (s, v) => s.Enabled = v);
        Flag(vm, "Visible", s => s.Visible, (s, v) => s.Visible = v);
        Flag(vm, "Checked", s => s.Checked, (s, v) => s.Checked = v);
        // Role is stored as the enum member's name and turned back into an enum value when read.
        vm.RegisterNativeProperty("MenuItem", "Role", (_, args) => DesktopEnumMethods.ValueOf("MenuItemRole", RequireState(args[0]).Role));
        vm.RegisterNativePropertySetter("MenuItem", "Role", (_, args) =>
        {
            RequireState(args[0]).Role = DesktopEnumMethods.RequireName("MenuItemRole", args[1], "MenuItem", "Role");
            Changed(args[0]);
            return args[1];
        });
        vm.RegisterNativeProperty("MenuItem", "Action", (_, args) => DesktopEnumMethods.ValueOf("MenuItemAction", RequireState(args[0]).StandardAction.ToString()));
        vm.RegisterNativePropertySetter("MenuItem", "Action", (_, args) =>
        {
            // The VM enum name is parsed into StandardMenuItemAction, so the MenuItemAction names
            // must match its members.
            RequireState(args[0]).StandardAction = Enum.Parse<StandardMenuItemAction>(DesktopEnumMethods.RequireName("MenuItemAction", args[1], "MenuItem", "Action"));
            Changed(args[0]);
            return args[1];
        });
        vm.RegisterNativeProperty("MenuItem", "Symbol", (_, args) => Value.Int(RequireState(args[0]).Symbol));
        vm.RegisterNativePropertySetter("MenuItem", "Symbol", (_, args) =>
        {
            var state = RequireState(args[0]);
            // Only an integer is accepted. A nonzero symbol removes any Icon.
            state.Symbol = args[1].IsInt ? args[1].AsInt : throw new RuntimeError("MenuItem.Symbol requires a SystemSymbol value.", SourceLocation.None);
            if (state.Symbol != 0) state.Icon = null;
            Changed(args[0]);
            return args[1];
        });
        vm.RegisterNativeProperty("MenuItem", "Icon", (_, args) => RequireState(args[0]).Icon is { } icon ? Value.Obj(icon) : Value.NothingValue);
        vm.RegisterNativePropertySetter("MenuItem", "Icon", (v, args) =>
        {
            var state = RequireState(args[0]);
            var icon = args[1].IsNothing ? null
                : args[1].IsObject && PictureMethods.GetState(args[1].AsObject) != null ? args[1].AsObject
                : throw new RuntimeError("MenuItem.Icon requires a Picture.", SourceLocation.None);
            // The new picture is retained before the old one is released. Assigning the same
            // picture again therefore goes from one to two and back to one, never through zero. A
            // picture also clears Symbol.
            if (icon != null) { v.RetainValueForNativeStorage(args[1]); state.Symbol = 0; }
            if (state.Icon != null) v.ReleaseValueFromNativeStorage(Value.Obj(state.Icon));
            state.Icon = icon;
            Changed(args[0]);
            return args[1];
        });
        vm.RegisterNativeProperty("MenuItem", "Tag", (_, args) => RequireState(args[0]).Tag);
        vm.RegisterNativePropertySetter("MenuItem", "Tag", (v, args) =>
        {
            var state = RequireState(args[0]);
            // Uses the same retain-then-release order as Icon. Tag changes nothing that is shown,
            // so no Changed is raised.
            v.RetainValueForNativeStorage(args[1]);
            v.ReleaseValueFromNativeStorage(state.Tag);
            state.Tag = args[1];
            return args[1];
        });

        // A separator is a MenuItem subclass with the same state and properties; only its class
        // tells it apart.
        var separator = new TelsarenClass("MenuSeparator");
        separator.InheritFrom(item);
        vm.RegisterBuiltInClass(separator);
        vm.RegisterNativeMethod("MenuSeparator", "Constructor", 0, (_, args) => Construct(args[0], ""));
    }

    internal static Value Construct(Value receiver, string text)
    {
        // AddOrUpdate replaces any earlier state, so running a constructor again resets every
        // field.
        States.AddOrUpdate(receiver.AsObject, new MenuItemState { Text = text });
        return Value.NothingValue;
    }

    private static void Changed(Value receiver) => MenuMethods.RaiseChanged(receiver.AsObject);

    /// <summary>
    /// Registers a string property. The setter validates the value, stores it, raises Changed and
    /// returns the value as the result of the assignment.
    /// </summary>
    private static void String(VM.VM vm, string name, Func<MenuItemState, string> get, Action<MenuItemState, string> set)
    {
        vm.RegisterNativeProperty("MenuItem", name, (_, args) => Value.Str(get(RequireState(args[0]))));
        vm.RegisterNativePropertySetter("MenuItem", name, (_, args) =>
        {
            set(RequireState(args[0]), ControlMethods.RequireStringPropertyValue(args[1], "MenuItem", name));
            Changed(args[0]);
            return args[1];
        });
    }

    /// <summary>
    /// Works the same way as String, for bool properties.
    /// </summary>
    private static void Flag(VM.VM vm, string name, Func<MenuItemState, bool> get, Action<MenuItemState, bool> set)
    {
        vm.RegisterNativeProperty("MenuItem", name, (_, args) => Value.Bool(get(RequireState(args[0]))));
        vm.RegisterNativePropertySetter("MenuItem", name, (_, args) =>
        {
            set(RequireState(args[0]), ControlMethods.RequireBoolPropertyValue(args[1], "MenuItem", name));
            Changed(args[0]);
            return args[1];
        });
    }
}

/// <summary>
/// The Menu class (a MenuItem that holds items) and the Avalonia menus built from menu nodes. A
/// change to any menu is announced through Changed, so the windows and tray icons that show it
/// rebuild.
/// </summary>
internal static class MenuMethods
{
    /// <summary>
    /// A Menu instance has both this state and a MenuItemMethods state; having this one is what
    /// marks an entry as a menu.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, MenuState> States = new();

    /// <summary>Raised on the VM thread with the menu, item or separator that changed.</summary>
    internal static event Action<TelsarenInstance>? Changed;

    internal static MenuState? GetState(TelsarenInstance instance) => States.TryGetValue(instance, out var state) ? state : null;

    internal static void RaiseChanged(TelsarenInstance instance) => Changed?.Invoke(instance);

    /// <summary>
    /// Used by cloning, which sets up the item state separately.
    /// </summary>
    internal static void AttachState(TelsarenInstance instance) => States.AddOrUpdate(instance, new MenuState());

    private static MenuState RequireState(Value receiver) =>
        receiver.IsObject && GetState(receiver.AsObject) is { } state
            ? state
            : throw new RuntimeError("The menu has not been initialised.", SourceLocation.None);

    internal static void Register(VM.VM vm)
    {
        vm.TryGetGlobal("MenuItem", out var item);
        var menu = new TelsarenClass("Menu");
        menu.InheritFrom(item.AsClass);
        menu.DeclareEvent("MenuOpening");
        vm.RegisterBuiltInClass(menu);
        // There is one registration per arity, and each lambda captures its own arity, so the
        // zero-argument constructor leaves Text empty.
        foreach (var arity in new[] { 0, 1 })
            vm.RegisterNativeMethod("Menu", "Constructor", arity, (v, args) =>
            {
                MenuItemMethods.Construct(args[0], arity == 0 ? "" : ControlMethods.RequireStringPropertyValue(args[1], "Menu", "Text"));
                // Both states are attached: the item state carries the caption and flags, and the
                // menu state holds the child list.
                States.AddOrUpdate(args[0].AsObject, new MenuState());
                return Value.NothingValue;
            });
        // AddItem inserts at the current count, which appends.
        vm.RegisterNativeMethod("Menu", "AddItem", 1, (v, args) => Insert(v, args[0], RequireState(args[0]).Items.Count, args[1]));
        // The index is passed on as given and is checked in Insert.
        vm.RegisterNativeMethod("Menu", "AddItemAt", 2, (v, args) => Insert(v, args[0], (int)args[1].AsInt, args[2]));
        vm.RegisterNativeMethod("Menu", "ItemAt", 1, (_, args) => Value.Obj(RequireState(args[0]).Items[Index(args[0], args[1], false)]));
        vm.RegisterNativeProperty("Menu", "ItemCount", (_, args) => Value.Int(RequireState(args[0]).Items.Count));
        vm.RegisterNativeMethod("Menu", "RemoveItemAt", 1, (v, args) =>
        {
            var items = RequireState(args[0]).Items;
            var index = Index(args[0], args[1], false);
            // The removed child is released before it leaves the list.
            v.ReleaseValueFromNativeStorage(Value.Obj(items[index]));
            items.RemoveAt(index);
            RaiseChanged(args[0].AsObject);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Menu", "RemoveAllItems", 0, (v, args) =>
        {
            var items = RequireState(args[0]).Items;
            // Every child is released before the list is cleared.
            foreach (var child in items) v.ReleaseValueFromNativeStorage(Value.Obj(child));
            items.Clear();
            RaiseChanged(args[0].AsObject);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Menu", "FindItem", 1, (_, args) =>
            Find(RequireState(args[0]).Items, args[1].AsString, menus: false) is { } found ? Value.Obj(found) : Value.NothingValue);
    }

    /// <summary>
    /// Accepts an index from 0 to Count inclusive: with three items, 3 appends and 4 throws. Any
    /// object with item state passes, so a Menu or MenuSeparator can be nested. The item is
    /// retained before insertion, and Changed is raised for this menu.
    /// </summary>
    private static Value Insert(VM.VM vm, Value menu, int index, Value item)
    {
        var items = RequireState(menu).Items;
        if (!item.IsObject || MenuItemMethods.GetState(item.AsObject) == null)
            throw new RuntimeError("Menu.AddItem requires a MenuItem, Menu or MenuSeparator.", SourceLocation.None);
        if (index < 0 || index > items.Count)
            throw new RuntimeError($"Menu item index {index} is out of range.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
        vm.RetainValueForNativeStorage(item);
        items.Insert(index, item.AsObject);
        RaiseChanged(menu.AsObject);
        return Value.NothingValue;
    }

    private static int Index(Value menu, Value index, bool end)
    {
        var count = RequireState(menu).Items.Count;
        // A non-integer index becomes -1, so the error reports -1. With end set, Count itself is
        // also accepted: with three items the valid range is 0 to 2, or 0 to 3 with end.
        var value = index.IsInt ? index.AsInt : -1;
        return value >= 0 && value < count + (end ? 1 : 0)
            ? (int)value
            : throw new RuntimeError($"Menu item index {value} is out of range.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
    }

    /// <summary>The first item (or menu) of that name, ignoring case, searching submenus depth first.</summary>
    internal static TelsarenInstance? Find(IEnumerable<TelsarenInstance> items, string name, bool menus, Func<MenuItemState, bool>? match = null)
    {
        // Each entry is tested before its own submenu is searched, so a matching menu wins over
        // its children. With menus false, items and menus both match; with menus true, only
        // entries with menu state match.
        foreach (var item in items)
        {
            var state = MenuItemMethods.GetState(item);
            var isMenu = GetState(item) != null;
            // A match function, when given, replaces the case-insensitive name test.
            if (state != null && (!menus || isMenu) &&
                (match?.Invoke(state) ?? state.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return item;
            // The submenu is searched even when its entry did not match, and the first hit in
            // depth-first order is returned.
            if (GetState(item) is { } submenu && Find(submenu.Items, name, menus, match) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>An Avalonia menu item for a node: its submenu, shortcut and what pressing it does.</summary>
    internal static AvaloniaMenuItem CreateMenuItem(VM.VM vm, DesktopMenuNode node)
    {
        // Avalonia draws a MenuItem whose header is "-" as a separator. It is disabled so it
        // cannot be pressed.
        if (node.Kind == DesktopMenuNodeKind.Separator)
            return new AvaloniaMenuItem { Header = "-", IsVisible = node.Visible, IsEnabled = false };
        var item = new AvaloniaMenuItem
        {
            Header = node.Text,
            IsEnabled = node.Enabled,
            IsVisible = node.Visible,
            InputGesture = ParseShortcut(node.Shortcut),
        };
        // Only checked items switch to the check-box toggle type; IsChecked is set either way.
        if (node.Checked) item.ToggleType = MenuItemToggleType.CheckBox;
        item.IsChecked = node.Checked;
        item.Name = node.Name;
        // A menu has its children built recursively and raises MenuOpening when opened. Any other
        // node is a leaf whose click goes to Press, with the item itself as the source for finding
        // the focused TextBox.
        if (node.Kind == DesktopMenuNodeKind.Menu)
        {
            foreach (var child in node.Children) item.Items.Add(CreateMenuItem(vm, child));
            item.SubmenuOpened += (_, _) => ControlMethods.QueueEvent(vm, node.Instance, "MenuOpening");
        }
        else
            item.Click += (_, _) => Press(vm, node, item);
        return item;
    }

    /// <summary>A native menu item (a tray icon's menu) for a node.</summary>
    internal static NativeMenuItemBase CreateNativeMenuItem(VM.VM vm, DesktopMenuNode node)
    {
        // Tray menus use Avalonia's native menu types, which have their own separator class.
        if (node.Kind == DesktopMenuNodeKind.Separator) return new NativeMenuItemSeparator();
        var item = new NativeMenuItem(node.Text)
        {
            IsEnabled = node.Enabled,
            IsVisible = node.Visible,
            IsChecked = node.Checked,
            Gesture = ParseShortcut(node.Shortcut),
        };
        if (node.Checked) item.ToggleType = MenuItemToggleType.CheckBox;
        // Leaf clicks here pass no source control, so Press finds no focused TextBox and standard
        // editing actions never run from a tray menu. Pressed handlers and the Quit role still
        // work.
        if (node.Kind == DesktopMenuNodeKind.Menu)
        {
            var submenu = new NativeMenu();
            foreach (var child in node.Children) submenu.Items.Add(CreateNativeMenuItem(vm, child));
            submenu.Opening += (_, _) => ControlMethods.QueueEvent(vm, node.Instance, "MenuOpening");
            item.Menu = submenu;
        }
        else
            item.Click += (_, _) => Press(vm, node, null);
        return item;
    }

    /// <summary>
    /// Pressing an item raises its Pressed event; an item without a handler does its standard
    /// editing action on the focused text, or, with the Quit role, quits.
    /// </summary>
    private static void Press(VM.VM vm, DesktopMenuNode node, Control? source)
    {
        // Handlers are checked both as the node recorded them and live on the instance, so
        // handlers added after the node was built still count.
        if (node.HasPressedHandlers || ControlMethods.HasEventHandlers(node.Instance, "Pressed"))
        {
            ControlMethods.QueueEvent(vm, node.Instance, "Pressed");
            return;
        }
        // A standard action runs only when the focused element of the source's top level is a
        // TextBox. Otherwise control falls through to the Quit role check.
        if (node.StandardAction != StandardMenuItemAction.None &&
            TopLevel.GetTopLevel(source)?.FocusManager?.GetFocusedElement() is TextBox box)
        {
            switch (node.StandardAction)
            {
                case StandardMenuItemAction.Undo: box.Undo(); break;
                case StandardMenuItemAction.Redo: box.Redo(); break;
                case StandardMenuItemAction.Cut: box.Cut(); break;
                case StandardMenuItemAction.Copy: box.Copy(); break;
                case StandardMenuItemAction.Paste: box.Paste(); break;
                case StandardMenuItemAction.SelectAll: box.SelectAll(); break;
            }
            return;
        }
        // Quitting is started on the VM thread. When the VM has no shutdown hook, nothing happens.
        if (node.Role == "Quit") vm.EnqueueCallback(v => v.TryBeginDesktopApplicationShutdown?.Invoke());
    }

    /// <summary>"Ctrl+N", "Cmd+Q": Cmd is Meta on macOS and Ctrl elsewhere; an unreadable shortcut gives none.</summary>
    internal static KeyGesture? ParseShortcut(string shortcut)
    {
        if (string.IsNullOrWhiteSpace(shortcut)) return null;
        // "Cmd+Q" becomes "Meta+Q" on macOS and "Ctrl+Q" elsewhere, and Cmd matches in any case.
        // "Ctrl+N" stays Ctrl on every system.
        var text = shortcut.Replace("Cmd", OperatingSystem.IsMacOS() ? "Meta" : "Ctrl", StringComparison.OrdinalIgnoreCase);
        // An ArgumentException from KeyGesture.Parse is treated as no shortcut, so that item
        // simply has no gesture.
        try { return KeyGesture.Parse(text); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Binds each item's shortcut in the window, pressing the item as the menu does.</summary>
    internal static void BindShortcuts(VM.VM vm, Window window, IEnumerable<DesktopMenuNode> nodes)
    {
        // Only bindings made by an earlier call, recognised by their PressCommand, are removed.
        // Rebinding after a menu change therefore does not duplicate gestures, and other bindings
        // survive. ToList copies the matches first because the collection is changed afterwards.
        foreach (var binding in window.KeyBindings.Where(binding => binding.Command is PressCommand).ToList())
            window.KeyBindings.Remove(binding);
        void Visit(DesktopMenuNode node, Control source)
        {
            foreach (var child in node.Children) Visit(child, source);
            // Only leaf items bind shortcuts; menus and separators do not. Enabled is read from
            // the node when the key is pressed, and the window is the source for the
            // focused-TextBox lookup.
            if (node.Kind == DesktopMenuNodeKind.Item && ParseShortcut(node.Shortcut) is { } gesture)
                window.KeyBindings.Add(new KeyBinding { Gesture = gesture, Command = new PressCommand(() => { if (node.Enabled) Press(vm, node, source); }) });
        }
        foreach (var node in nodes) Visit(node, window);
    }

    /// <summary>
    /// A minimal ICommand that can always execute. Its CanExecuteChanged accessors do nothing
    /// because that state never changes.
    /// </summary>
    private sealed class PressCommand(Action press) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => press();
    }
}

/// <summary>The MenuBar class: its menus, lookups by name or tag, and the application's own bar.</summary>
internal static class MenuBarMethods
{
    private static readonly ConditionalWeakTable<TelsarenInstance, MenuBarState> States = new();
    /// <summary>
    /// One application menu bar per VM, boxed so the setter can replace it inside the weak table's
    /// entry.
    /// </summary>
    private static readonly ConditionalWeakTable<VM.VM, StrongBox<TelsarenInstance?>> ApplicationBars = new();

    internal static MenuBarState? GetState(TelsarenInstance instance) => States.TryGetValue(instance, out var state) ? state : null;

    /// <summary>
    /// Null when no bar was ever set for this VM or when it was set to Nothing.
    /// </summary>
    internal static TelsarenInstance? ApplicationMenuBar(VM.VM vm) => ApplicationBars.TryGetValue(vm, out var box) ? box.Value : null;

    private static MenuBarState RequireState(Value receiver) =>
        receiver.IsObject && GetState(receiver.AsObject) is { } state
            ? state
            : throw new RuntimeError("The menu bar has not been initialised.", SourceLocation.None);

    internal static void Register(VM.VM vm)
    {
        var bar = new TelsarenClass("MenuBar");
        if (vm.TryGetGlobal("Object", out var objectClass)) bar.InheritFrom(objectClass.AsClass);
        vm.RegisterBuiltInClass(bar);
        vm.RegisterNativeMethod("MenuBar", "Constructor", 0, (_, args) =>
        {
            States.AddOrUpdate(args[0].AsObject, new MenuBarState());
            return Value.NothingValue;
        });
        // AddMenu appends, while AddMenuAt passes its index straight to Insert for checking.
        vm.RegisterNativeMethod("MenuBar", "AddMenu", 1, (v, args) => Insert(v, args[0], RequireState(args[0]).Menus.Count, args[1]));
        vm.RegisterNativeMethod("MenuBar", "AddMenuAt", 2, (v, args) => Insert(v, args[0], (int)args[1].AsInt, args[2]));
        vm.RegisterNativeMethod("MenuBar", "RemoveMenuAt", 1, (v, args) =>
        {
            var menus = RequireState(args[0]).Menus;
            // Index accepts 0 to Count - 1 here, unlike Insert.
            var index = Index(menus, args[1]);
            v.ReleaseValueFromNativeStorage(Value.Obj(menus[index]));
            menus.RemoveAt(index);
            MenuMethods.RaiseChanged(args[0].AsObject);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("MenuBar", "MenuAt", 1, (_, args) =>
        {
            var menus = RequireState(args[0]).Menus;
            return Value.Obj(menus[Index(menus, args[1])]);
        });
        vm.RegisterNativeProperty("MenuBar", "MenuCount", (_, args) => Value.Int(RequireState(args[0]).Menus.Count));
        vm.RegisterNativeMethod("MenuBar", "FindItem", 1, (_, args) =>
            MenuMethods.Find(RequireState(args[0]).Menus, args[1].AsString, menus: false) is { } item ? Value.Obj(item) : Value.NothingValue);
        vm.RegisterNativeMethod("MenuBar", "FindMenu", 1, (_, args) =>
            MenuMethods.Find(RequireState(args[0]).Menus, args[1].AsString, menus: true) is { } menu ? Value.Obj(menu) : Value.NothingValue);
        // A Nothing tag returns Nothing at once. Untagged items hold Nothing, so searching for it
        // would otherwise return the first untagged entry.
        vm.RegisterNativeMethod("MenuBar", "FindItemByTag", 1, (_, args) =>
            args[1].IsNothing ? Value.NothingValue
            : FindByTag(RequireState(args[0]).Menus, args[1]) is { } item ? Value.Obj(item) : Value.NothingValue);
        // Builds a new MenuBar with fresh state and deep copies of its menus, each retained as the
        // new bar's own; the original bar is untouched.
        vm.RegisterNativeMethod("MenuBar", "Clone", 0, (v, args) =>
        {
            var copy = NewInstance(v, "MenuBar");
            var state = new MenuBarState();
            States.AddOrUpdate(copy, state);
            foreach (var menu in RequireState(args[0]).Menus)
            {
                var cloned = CloneItem(v, menu);
                v.RetainValueForNativeStorage(Value.Obj(cloned));
                state.Menus.Add(cloned);
            }
            return Value.Obj(copy);
        });

        vm.RegisterNativeProperty("DesktopApplication", "MenuBar", (v, _) => ApplicationMenuBar(v) is { } menuBar ? Value.Obj(menuBar) : Value.NothingValue);
        vm.RegisterNativePropertySetter("DesktopApplication", "MenuBar", (v, args) =>
        {
            var box = ApplicationBars.GetOrCreateValue(v);
            // The assigned value is taken from the last argument, whatever comes before it.
            var value = args[args.Length - 1];
            var menuBar = value.IsNothing ? null
                : value.IsObject && GetState(value.AsObject) != null ? value.AsObject
                : throw new RuntimeError("DesktopApplication.MenuBar requires a MenuBar.", SourceLocation.None);
            // Uses the same retain-before-release order as the item properties, then every open
            // window refreshes its bar.
            if (menuBar != null) v.RetainValueForNativeStorage(value);
            if (box.Value != null) v.ReleaseValueFromNativeStorage(Value.Obj(box.Value));
            box.Value = menuBar;
            foreach (var window in WindowMethods.OpenWindows(v)) WindowMethods.RefreshMenuBar(window);
            return value;
        });
    }

    /// <summary>
    /// The empty name is ignored because the match function replaces the name test, so Tag equality
    /// alone decides.
    /// </summary>
    private static TelsarenInstance? FindByTag(List<TelsarenInstance> menus, Value tag) =>
        MenuMethods.Find(menus, "", menus: false, state => state.Tag.Equals(tag));

    /// <summary>
    /// Creates the VM instance directly, without running a Telsaren constructor; callers attach the
    /// state themselves.
    /// </summary>
    private static TelsarenInstance NewInstance(VM.VM vm, string className) =>
        vm.TryGetGlobal(className, out var klass) && klass.IsClass
            ? new TelsarenInstance(klass.AsClass)
            : throw new InvalidOperationException($"The {className} class is not registered.");

    /// <summary>
    /// Works like Menu's Insert, but only an object with menu state is accepted, and the index runs
    /// from 0 to Count.
    /// </summary>
    private static Value Insert(VM.VM vm, Value bar, int index, Value menu)
    {
        var menus = RequireState(bar).Menus;
        if (!menu.IsObject || MenuMethods.GetState(menu.AsObject) == null)
            throw new RuntimeError("MenuBar.AddMenu requires a Menu.", SourceLocation.None);
        if (index < 0 || index > menus.Count)
            throw new RuntimeError($"Menu index {index} is out of range.", SourceLocation.None, ErrorCategory.IndexOutOfRange);
        vm.RetainValueForNativeStorage(menu);
        menus.Insert(index, menu.AsObject);
        MenuMethods.RaiseChanged(bar.AsObject);
        return Value.NothingValue;
    }

    private static int Index(List<TelsarenInstance> menus, Value index) =>
        index.IsInt && index.AsInt >= 0 && index.AsInt < menus.Count
            ? (int)index.AsInt
            : throw new RuntimeError($"Menu index {(index.IsInt ? index.AsInt : -1)} is out of range.", SourceLocation.None, ErrorCategory.IndexOutOfRange);

    /// <summary>A deep copy of a menu, item or separator, without its handlers.</summary>
    private static TelsarenInstance CloneItem(VM.VM vm, TelsarenInstance item)
    {
        // The copy is built from the source's own class, so a Menu stays a Menu and a
        // MenuSeparator stays a separator.
        var copy = NewInstance(vm, item.Class.Name);
        var state = MenuItemMethods.GetState(item)!;
        // Construct gives the copy a fresh state, which the field copies below fill in. Tag is not
        // among them, so a copy starts untagged.
        MenuItemMethods.Construct(Value.Obj(copy), "");
        var copied = MenuItemMethods.GetState(copy)!;
        copied.Name = state.Name; copied.Text = state.Text; copied.Enabled = state.Enabled; copied.Visible = state.Visible;
        copied.Checked = state.Checked; copied.Shortcut = state.Shortcut; copied.Role = state.Role; copied.Symbol = state.Symbol;
        copied.StandardAction = state.StandardAction; copied.LocalisationKey = state.LocalisationKey;
        // The copy holds its own reference to the same picture, so the picture is retained once
        // more.
        if (state.Icon != null) { vm.RetainValueForNativeStorage(Value.Obj(state.Icon)); copied.Icon = state.Icon; }
        if (MenuMethods.GetState(item) is { } menu)
        {
            // A menu copy gets its own list, filled with recursive copies of the children, each
            // retained as it is added.
            MenuMethods.AttachState(copy);
            foreach (var child in menu.Items)
            {
                var clonedChild = CloneItem(vm, child);
                vm.RetainValueForNativeStorage(Value.Obj(clonedChild));
                MenuMethods.GetState(copy)!.Items.Add(clonedChild);
            }
        }
        return copy;
    }
}
