/*
 * Registers the Window class with the VM and backs each script Window instance with an Avalonia
 * window, whose state is kept in a weak table keyed by that instance. Native methods and
 * properties run on the VM thread and use Dispatcher.UIThread.Invoke for every read or write of
 * the Avalonia window. Avalonia events travel back to script through vm.EnqueueCallback. The
 * constructor must run before any other member, because each accessor looks up the state and
 * throws when there is none. Show raises Opening before the first show and raises the VM's window
 * count, and the Closed handler lowers it again. Menu and toolbar change notifications rebuild the
 * bars of every open window.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The Window class: a top-level Avalonia window whose controls sit at their Left and Top. An
/// open window keeps the app running; closing the last one lets it end.
/// </summary>
internal static class WindowMethods
{
    /// <summary>
    /// Weak keys let a window's state be collected along with its script instance; AddOrUpdate in
    /// the constructor replaces any earlier state for the same instance.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, WindowState> States = new();

    internal static void Register(VM.VM vm)
    {
        var window = new TelsarenClass("Window");
        // Window inherits from Object only when the VM already defines it; otherwise it has no
        // base class.
        if (vm.TryGetGlobal("Object", out var objectClass)) window.InheritFrom(objectClass.AsClass);
        // These names must match the event names passed to FireEvent below.
        foreach (var eventName in new[] { "Opening", "Opened", "Activated", "Deactivated", "CancelClosing", "Close", "Resize" })
            window.DeclareEvent(eventName);
        vm.RegisterBuiltInClass(window);

        vm.RegisterNativeMethod("Window", "Constructor", 0, (v, args) =>
        {
            // args[0] is the receiver; the Avalonia controls are built on the UI thread, and the
            // state is stored afterwards on the VM thread.
            var instance = args[0].AsObject;
            var state = Dispatcher.UIThread.Invoke(() => Create(v, instance));
            States.AddOrUpdate(instance, state);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Window", "Show", 0, (v, args) =>
        {
            var state = GetState(args[0]);
            // Show on a window that is already open does nothing, so the window count rises only
            // once per opening.
            if (state.IsOpen) return Value.NothingValue;
            state.IsOpen = true;
            // Opened stays true after a close, so Opening fires only before the first show and
            // never on a reopen.
            if (!state.Opened)
            {
                // Opening runs on the VM thread before the window first shows: the window's, then
                // its controls', so their handlers can fill them.
                state.Opened = true;
                // While this flag is set, the Toolbar setter does not fire the toolbar's Opening;
                // the finally block clears the flag even if a handler throws.
                state.OpeningRunning = true;
                try
                {
                    ControlMethods.FireEvent(v, state.Instance, "Window", "Opening");
                }
                finally
                {
                    state.OpeningRunning = false;
                }
                // This runs after the window's handler, so a toolbar assigned inside that handler
                // still gets its Opening exactly once.
                FireToolbarOpening(v, state);
                ControlMethods.FireOpening(v, state.Controls);
            }
            // The VM keeps running while a window is open; the count falls again when it closes.
            v.RetainOpenWindow(state.Instance);
            v.IncrementWindowCount();
            // Invoke blocks the VM thread until the window has been tracked and shown on the UI
            // thread.
            Dispatcher.UIThread.Invoke(() =>
            {
                DesktopShellVisibility.TrackWindow(v, state.AvaloniaWindow!);
                StdLibDesktopRegistry.OnWindowShowing(v);
                state.AvaloniaWindow!.Show();
            });
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Window", "Close", 0, (_, args) =>
        {
            var state = GetState(args[0]);
            // This only asks Avalonia to close the window; IsOpen, the Close event and the window
            // count are handled by the Closed handler wired in Create.
            Dispatcher.UIThread.Invoke(() => state.AvaloniaWindow!.Close());
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Window", "AddControl", 1, (v, args) =>
        {
            var state = GetState(args[0]);
            var control = ControlMethods.RequireState(args[1]);
            Dispatcher.UIThread.Invoke(() =>
            {
                // A control can have only one parent panel, so it is removed from its previous one
                // (for example another window's surface) before being added here.
                if (control.AvaloniaControl.Parent is Panel previous) previous.Children.Remove(control.AvaloniaControl);
                state.Surface.Children.Add(control.AvaloniaControl);
            });
            control.ParentInstance = state.Instance;
            // The Contains check keeps the list free of duplicates when the same control is added
            // twice.
            if (!state.Controls.Contains(args[1].AsObject)) state.Controls.Add(args[1].AsObject);
            // A control added after the first show still gets its Opening, since Show will not
            // fire it again.
            if (state.Opened) ControlMethods.FireOpening(v, [args[1].AsObject]);
            return Value.NothingValue;
        });

        vm.RegisterNativeProperty("Window", "Title", (_, args) =>
        {
            var window = GetState(args[0]).AvaloniaWindow!;
            // A null title reads as an empty string.
            return Value.Str(Dispatcher.UIThread.Invoke(() => window.Title ?? ""));
        });
        vm.RegisterNativePropertySetter("Window", "Title", (_, args) =>
        {
            var window = GetState(args[0]).AvaloniaWindow!;
            var title = ControlMethods.RequireStringPropertyValue(args[1], "Window", "Title");
            Dispatcher.UIThread.Invoke(() => window.Title = title);
            return args[1];
        });
        RegisterSize(vm, "Width", w => w.Width, (w, v) => w.Width = v);
        RegisterSize(vm, "Height", w => w.Height, (w, v) => w.Height = v);
        RegisterSize(vm, "MinimumWidth", w => w.MinWidth, (w, v) => w.MinWidth = v);
        RegisterSize(vm, "MinimumHeight", w => w.MinHeight, (w, v) => w.MinHeight = v);
        RegisterSize(vm, "MaximumWidth", w => w.MaxWidth, (w, v) => w.MaxWidth = v);
        RegisterSize(vm, "MaximumHeight", w => w.MaxHeight, (w, v) => w.MaxHeight = v);
        // Position is in whole pixels, so the int cast truncates Left and Top; for example 10.7
        // becomes 10.
        RegisterSize(vm, "Left", w => w.Position.X, (w, v) => w.Position = w.Position.WithX((int)v));
        RegisterSize(vm, "Top", w => w.Position.Y, (w, v) => w.Position = w.Position.WithY((int)v));
        vm.RegisterNativeProperty("Window", "Resizeable", (_, args) =>
        {
            var window = GetState(args[0]).AvaloniaWindow!;
            return Value.Bool(Dispatcher.UIThread.Invoke(() => window.CanResize));
        });
        vm.RegisterNativePropertySetter("Window", "Resizeable", (_, args) =>
        {
            var window = GetState(args[0]).AvaloniaWindow!;
            var value = ControlMethods.RequireBoolPropertyValue(args[1], "Window", "Resizeable");
            Dispatcher.UIThread.Invoke(() => window.CanResize = value);
            return args[1];
        });
        // HasResizeButton and Maximisable both map to CanMaximize, so setting one changes the
        // other.
        RegisterFlag(vm, "HasResizeButton", w => w.CanMaximize, (w, v) => w.CanMaximize = v);
        RegisterFlag(vm, "Maximisable", w => w.CanMaximize, (w, v) => w.CanMaximize = v);
        RegisterFlag(vm, "Minimisable", w => w.CanMinimize, (w, v) => w.CanMinimize = v);
        RegisterFlag(vm, "StayInFront", w => w.Topmost, (w, v) => w.Topmost = v);
        // Reads true only for full decorations; false keeps the border and drops the title bar.
        RegisterFlag(vm, "TitleBarVisible", w => w.WindowDecorations == WindowDecorations.Full,
            (w, v) => w.WindowDecorations = v ? WindowDecorations.Full : WindowDecorations.BorderOnly);
        // False removes all decorations, which also hides the title bar; true restores full
        // decorations even if TitleBarVisible was set to false.
        RegisterFlag(vm, "HasCloseButton", w => w.WindowDecorations != WindowDecorations.None,
            (w, v) => w.WindowDecorations = v ? WindowDecorations.Full : WindowDecorations.None);
        // FullScreen says whether the window may go full screen; a desktop window can always be
        // made full screen by the window manager, so the flag is kept and the window left as it is.
        vm.RegisterNativeProperty("Window", "FullScreen", (_, args) => Value.Bool(GetState(args[0]).FullScreenAllowed));
        vm.RegisterNativePropertySetter("Window", "FullScreen", (_, args) =>
        {
            GetState(args[0]).FullScreenAllowed = ControlMethods.RequireBoolPropertyValue(args[1], "Window", "FullScreen");
            return args[1];
        });
        // Reads true only when Transparent is the first hint in the list.
        RegisterFlag(vm, "TransparentBackground", w => w.TransparencyLevelHint.Count > 0 && w.TransparencyLevelHint[0] == WindowTransparencyLevel.Transparent,
            (w, v) =>
            {
                // Turning this off empties the hint list and sets Background to null.
                w.TransparencyLevelHint = v ? [WindowTransparencyLevel.Transparent] : [];
                w.Background = v ? Brushes.Transparent : null;
            });
        // Values outside 0 to 1 are clamped, so 1.5 becomes 1 and -0.2 becomes 0, and the getter
        // then returns the clamped value.
        RegisterSize(vm, "Opacity", w => w.Opacity, (w, v) => w.Opacity = Math.Clamp(v, 0, 1));
        vm.RegisterNativeProperty("Window", "BackgroundColour", (_, args) => Value.Colour(GetState(args[0]).BackgroundColour));
        vm.RegisterNativePropertySetter("Window", "BackgroundColour", (_, args) =>
        {
            var state = GetState(args[0]);
            // Assigning a colour also turns HasBackgroundColour on before ApplyBackground runs on
            // the UI thread.
            state.BackgroundColour = args[1].IsColour ? args[1].AsColour
                : throw new RuntimeError("Window.BackgroundColour requires Colour.", SourceLocation.None);
            state.HasBackgroundColour = true;
            Dispatcher.UIThread.Invoke(state.ApplyBackground);
            return args[1];
        });
        vm.RegisterNativeProperty("Window", "HasBackgroundColour", (_, args) => Value.Bool(GetState(args[0]).HasBackgroundColour));
        vm.RegisterNativePropertySetter("Window", "HasBackgroundColour", (_, args) =>
        {
            var state = GetState(args[0]);
            // The stored BackgroundColour is left as it is, so turning this back on uses the same
            // colour again.
            state.HasBackgroundColour = ControlMethods.RequireBoolPropertyValue(args[1], "Window", "HasBackgroundColour");
            Dispatcher.UIThread.Invoke(state.ApplyBackground);
            return args[1];
        });
        vm.RegisterNativeProperty("Window", "MenuBar", (_, args) => GetState(args[0]).MenuBar is { } menuBar ? Value.Obj(menuBar) : Value.NothingValue);
        vm.RegisterNativePropertySetter("Window", "MenuBar", (v, args) =>
        {
            var state = GetState(args[0]);
            // Nothing clears the window's own bar, so the application's bar shows instead; any
            // other value must be an object for which MenuBarMethods holds state.
            var menuBar = args[1].IsNothing ? null
                : args[1].IsObject && MenuBarMethods.GetState(args[1].AsObject) != null ? args[1].AsObject
                : throw new RuntimeError("Window.MenuBar requires a MenuBar.", SourceLocation.None);
            // The new bar is retained before the old one is released, so assigning the same bar
            // again keeps it retained.
            if (menuBar != null) v.RetainValueForNativeStorage(args[1]);
            if (state.MenuBar != null) v.ReleaseValueFromNativeStorage(Value.Obj(state.MenuBar));
            state.MenuBar = menuBar;
            RefreshMenuBar(state);
            return args[1];
        });
        // Returns the stored Value unchanged.
        vm.RegisterNativeProperty("Window", "Toolbar", (_, args) => GetState(args[0]).Toolbar);
        vm.RegisterNativePropertySetter("Window", "Toolbar", (v, args) =>
        {
            var state = GetState(args[0]);
            if (!args[1].IsNothing && !(args[1].IsObject && ToolbarMethods.GetState(args[1].AsObject) != null))
                throw new RuntimeError("Window.Toolbar requires a Toolbar.", SourceLocation.None);
            // Retaining before releasing keeps a toolbar alive when the same toolbar is assigned
            // again.
            v.RetainValueForNativeStorage(args[1]);
            v.ReleaseValueFromNativeStorage(state.Toolbar);
            state.Toolbar = args[1];
            // A new toolbar gets its own Opening. It fires at once when the window has already
            // opened and its Opening handler is not running; otherwise Show fires it.
            state.ToolbarOpened = false;
            if (state.Opened && !state.OpeningRunning) FireToolbarOpening(v, state);
            RefreshToolbar(state);
            return args[1];
        });
        // Any menu change rebuilds the menu bar of every open window, since any of them may show
        // the changed menu or the application's bar; toolbars are rebuilt only when they concern
        // the change.
        MenuMethods.Changed += changed =>
        {
            foreach (var state in OpenWindows(vm))
            {
                RefreshMenuBar(state);
                if (state.Toolbar.IsObject && ToolbarMethods.Concerns(state.Toolbar.AsObject, changed)) RefreshToolbar(state);
            }
        };
        ToolbarMethods.Changed += changed =>
        {
            foreach (var state in OpenWindows(vm))
                if (state.Toolbar.IsObject && ToolbarMethods.Concerns(state.Toolbar.AsObject, changed)) RefreshToolbar(state);
        };
    }

    /// <summary>
    /// Shows the window's menu bar, or the application's when it has none, as the menu at the top
    /// of the window.
    /// </summary>
    internal static void RefreshMenuBar(WindowState state)
    {
        // The window's own menu bar takes precedence over the application's.
        var menuBar = state.MenuBar ?? DesktopApplicationMenuBar(state.Vm);
        // The graph is built on the calling thread; only the Avalonia items are created in the
        // posted action.
        var graph = menuBar != null ? DesktopMenuGraphBuilder.Build(menuBar) : null;
        // Post queues the rebuild without waiting, so the calling thread does not block on the UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            state.MenuHost.Items.Clear();
            if (graph != null)
                foreach (var node in graph.Roots)
                    state.MenuHost.Items.Add(MenuMethods.CreateMenuItem(state.Vm, node));
            // The menu host takes no space when it has no items.
            state.MenuHost.IsVisible = state.MenuHost.Items.Count > 0;
            // Shortcuts are bound to the new roots, or to an empty list when there is no bar.
            MenuMethods.BindShortcuts(state.Vm, state.AvaloniaWindow!, graph?.Roots ?? []);
        });
    }

    /// <summary>Raises the toolbar's Opening once for the window, before it first shows.</summary>
    internal static void FireToolbarOpening(VM.VM vm, WindowState state)
    {
        // ToolbarOpened is reset whenever Toolbar is assigned, so each assignment yields at most
        // one Opening.
        if (state.ToolbarOpened || !state.Toolbar.IsObject) return;
        state.ToolbarOpened = true;
        ControlMethods.FireEvent(vm, state.Toolbar.AsObject, "Opening");
    }

    /// <summary>Shows the window's toolbar (or hides the bar when it has none), rebuilt from its items.</summary>
    internal static void RefreshToolbar(WindowState state)
    {
        var toolbar = state.Toolbar.IsObject ? state.Toolbar.AsObject : null;
        // Fill receives null when the window has no toolbar.
        Dispatcher.UIThread.Post(() => ToolbarMethods.Fill(state.Vm, state.ToolbarHost, toolbar));
    }

    /// <summary>The MenuBar the running DesktopApplication sets as its own, if any.</summary>
    internal static TelsarenInstance? DesktopApplicationMenuBar(VM.VM vm) => MenuBarMethods.ApplicationMenuBar(vm);

    /// <summary>Fills a native menu (a tray icon's) from a Telsaren Menu's items.</summary>
    internal static void RebuildNativeMenuFromMenu(VM.VM vm, NativeMenu nativeMenu, TelsarenInstance? menu)
    {
        // Clearing first keeps repeated rebuilds from duplicating items; a null menu leaves the
        // native menu empty.
        nativeMenu.Items.Clear();
        if (menu == null) return;
        // Only the menu's children become entries; the menu itself does not appear as an item.
        foreach (var child in DesktopMenuGraphBuilder.BuildNodeSnapshot(menu).Children)
            nativeMenu.Items.Add(MenuMethods.CreateNativeMenuItem(vm, child));
    }

    /// <summary>Raises the menu's MenuOpening each time the native menu is about to open.</summary>
    internal static void WireNativeMenuRefresh(VM.VM vm, NativeMenu nativeMenu, Func<TelsarenInstance?> menu) =>
        nativeMenu.Opening += (_, _) =>
        {
            // menu is called at each opening, so the current menu is the one that gets the event;
            // the event is queued to the VM rather than run on the UI thread.
            if (menu() is { } instance) ControlMethods.QueueEvent(vm, instance, "MenuOpening");
        };

    /// <summary>
    /// Returns null for instances that were never constructed as windows.
    /// </summary>
    internal static WindowState? GetState(TelsarenInstance instance) =>
        States.TryGetValue(instance, out var state) ? state : null;

    /// <summary>The states of the windows that are open now.</summary>
    internal static IEnumerable<WindowState> OpenWindows(VM.VM vm) =>
        vm.GetOpenWindows().Select(GetState).OfType<WindowState>();

    /// <summary>
    /// This overload throws a runtime error for script code instead of returning null.
    /// </summary>
    private static WindowState GetState(Value receiver) =>
        receiver.IsObject && GetState(receiver.AsObject) is { } state
            ? state
            : throw new RuntimeError("The window has not been initialised.", SourceLocation.None);

    private static WindowState Create(VM.VM vm, TelsarenInstance instance)
    {
        var surface = new Canvas();
        var menu = new Menu { IsVisible = false };
        DockPanel.SetDock(menu, Dock.Top);
        var toolbar = new CommandBar { IsVisible = false };
        DockPanel.SetDock(toolbar, Dock.Top);
        // The toolbar is looked up when the overflow opens, so the currently assigned toolbar gets
        // the queued event.
        toolbar.Opening += (_, _) =>
        {
            if (GetState(instance)?.Toolbar is { IsObject: true } shown) ControlMethods.QueueEvent(vm, shown.AsObject, "OverflowOpening");
        };
        // The menu and the toolbar dock at the top in that order; the surface, added last, fills
        // the rest of the window, which starts at 640 by 480.
        var window = new Window { Width = 640, Height = 480, Content = new DockPanel { Children = { menu, toolbar, surface } } };
        if (StdLibDesktopRegistry.AppIcon is { } icon) window.Icon = icon;
        var state = new WindowState(vm, instance, window, surface) { MenuHost = menu, ToolbarHost = toolbar };
        window.Opened += (_, _) =>
        {
            // The lock baseline is recorded once the window is open, before Opened is queued to
            // script.
            state.RecordLockBaseline();
            vm.EnqueueCallback(v => ControlMethods.FireEvent(v, instance, "Window", "Opened"));
            // Rebuilding on open picks up the application bar as it is at that moment.
            RefreshMenuBar(state);
        };
        window.Activated += (_, _) => vm.EnqueueCallback(v => ControlMethods.FireEvent(v, instance, "Window", "Activated"));
        window.Deactivated += (_, _) => vm.EnqueueCallback(v => ControlMethods.FireEvent(v, instance, "Window", "Deactivated"));
        surface.SizeChanged += (_, _) =>
        {
            // ApplyLocks runs on every size change; Resize reaches script only while the window is
            // open.
            state.ApplyLocks();
            if (state.IsOpen) vm.EnqueueCallback(v => ControlMethods.FireEvent(v, instance, "Window", "Resize"));
        };
        // Running this as a VM callback keeps the IsOpen change and the count change in order with
        // other VM work.
        window.Closed += (_, _) => vm.EnqueueCallback(v =>
        {
            state.IsOpen = false;
            try
            {
                ControlMethods.FireEvent(v, instance, "Window", "Close");
            }
            finally
            {
                // Because this is in a finally block, the count falls even when a Close handler
                // throws, so a failing handler cannot keep the app running.
                v.ReleaseOpenWindow(instance);
                v.DecrementWindowCount();
            }
        });
        return state;
    }

    /// <summary>
    /// Wires a Boolean Window property: the value is type-checked on the VM thread, and only the
    /// get or set delegate runs on the UI thread.
    /// </summary>
    private static void RegisterFlag(VM.VM vm, string name, Func<Window, bool> get, Action<Window, bool> set)
    {
        vm.RegisterNativeProperty("Window", name, (_, args) =>
        {
            var window = GetState(args[0]).AvaloniaWindow!;
            return Value.Bool(Dispatcher.UIThread.Invoke(() => get(window)));
        });
        vm.RegisterNativePropertySetter("Window", name, (_, args) =>
        {
            var window = GetState(args[0]).AvaloniaWindow!;
            var value = ControlMethods.RequireBoolPropertyValue(args[1], "Window", name);
            Dispatcher.UIThread.Invoke(() => set(window, value));
            return args[1];
        });
    }

    /// <summary>
    /// Wires a numeric Window property in the same way, with RequireFloatPropertyValue checking the
    /// value before the UI thread sees it.
    /// </summary>
    private static void RegisterSize(VM.VM vm, string name, Func<Window, double> get, Action<Window, double> set)
    {
        vm.RegisterNativeProperty("Window", name, (_, args) =>
        {
            var window = GetState(args[0]).AvaloniaWindow!;
            return Value.Dbl(Dispatcher.UIThread.Invoke(() => get(window)));
        });
        vm.RegisterNativePropertySetter("Window", name, (_, args) =>
        {
            var window = GetState(args[0]).AvaloniaWindow!;
            var value = ControlMethods.RequireFloatPropertyValue(args[1], "Window", name);
            Dispatcher.UIThread.Invoke(() => set(window, value));
            return args[1];
        });
    }
}
