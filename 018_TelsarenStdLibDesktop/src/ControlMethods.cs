using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// What every desktop control shares: the Control class (name, position, size, enabled,
/// visible), the table from a Telsaren instance to its native state, property value checks and
/// event dispatch to the app's handlers.
/// </summary>
internal static class ControlMethods
{
    /// <summary>Each control instance's native state; weak keys let both be collected together.</summary>
    internal static readonly ConditionalWeakTable<TelsarenInstance, ControlState> StateTable = new();

    /// <summary>The state of the Avalonia control that shows a Telsaren control.</summary>
    private static readonly ConditionalWeakTable<Control, ControlState> SurfaceTable = new();

    internal static void Register(VM.VM vm)
    {
        var control = new TelsarenClass("Control") { IsAbstract = true };
        if (vm.TryGetGlobal("Object", out var objectClass)) control.InheritFrom(objectClass.AsClass);
        foreach (var eventName in new[] { "Opening", "MouseDown", "MouseUp", "MouseMove", "MouseEnter", "MouseExit", "FocusReceived", "FocusLost" })
            control.DeclareEvent(eventName);
        vm.RegisterBuiltInClass(control);

        vm.RegisterNativeProperty("Control", "Name", (_, args) => Value.Str(RequireState(args[0]).Name));
        vm.RegisterNativePropertySetter("Control", "Name", (_, args) =>
        {
            RequireState(args[0]).Name = RequireStringPropertyValue(args[1], "Control", "Name");
            return args[1];
        });
        RegisterGeometry(vm, "Left", Canvas.GetLeft, (c, v) => Canvas.SetLeft(c, v));
        RegisterGeometry(vm, "Top", Canvas.GetTop, (c, v) => Canvas.SetTop(c, v));
        RegisterGeometry(vm, "Width", c => c.Width, (c, v) => c.Width = v);
        RegisterGeometry(vm, "Height", c => c.Height, (c, v) => c.Height = v);
        RegisterFlag(vm, "Enabled", c => c.IsEnabled, (c, v) => c.IsEnabled = v);
        RegisterFlag(vm, "Visible", c => c.IsVisible, (c, v) => c.IsVisible = v);
    }

    /// <summary>Records the state of a newly constructed control.</summary>
    internal static void Attach(TelsarenInstance instance, ControlState state)
    {
        StateTable.AddOrUpdate(instance, state);
        SurfaceTable.AddOrUpdate(state.AvaloniaControl, state);
    }

    internal static ControlState? GetState(TelsarenInstance instance) =>
        StateTable.TryGetValue(instance, out var state) ? state : null;

    internal static ControlState? GetControlSurfaceState(Control control) =>
        SurfaceTable.TryGetValue(control, out var state) ? state : null;

    internal static ControlState RequireState(Value receiver) =>
        receiver.IsObject && GetState(receiver.AsObject) is { } state
            ? state
            : throw new RuntimeError("The control has not been initialised.", SourceLocation.None);

    internal static string RequireStringPropertyValue(Value value, string typeName, string propertyName) =>
        value.IsString ? value.AsString : throw TypeError(typeName, propertyName, "String");

    internal static bool RequireBoolPropertyValue(Value value, string typeName, string propertyName) =>
        value.IsBool ? value.AsBool : throw TypeError(typeName, propertyName, "Boolean");

    internal static long RequireIntPropertyValue(Value value, string typeName, string propertyName) =>
        value.IsInt ? value.AsInt : throw TypeError(typeName, propertyName, "Integer");

    internal static double RequireFloatPropertyValue(Value value, string typeName, string propertyName) =>
        value.IsInt || value.IsDouble ? value.AsNumber : throw TypeError(typeName, propertyName, "Double");

    /// <summary>
    /// True when an app handler is attached to the event, whichever class in the instance's
    /// chain declares it.
    /// </summary>
    internal static bool HasEventHandlers(TelsarenInstance instance, string eventName) =>
        FindEventOwner(instance, eventName) is { } owner &&
        instance.TryGetField(EventRuntimeNames.EventField(owner, eventName), out var handlers) &&
        handlers.IsArray && handlers.AsArray.Count > 0;

    /// <summary>Runs the app's handlers for the event; call on the VM thread.</summary>
    internal static void FireEvent(VM.VM vm, TelsarenInstance instance, string eventName, params Value[] arguments)
    {
        if (FindEventOwner(instance, eventName) is { } owner)
            FireEvent(vm, instance, owner, eventName, arguments);
    }

    /// <summary>Runs the app's handlers for the event that the named class declares.</summary>
    internal static void FireEvent(VM.VM vm, TelsarenInstance instance, string declaringTypeName, string eventName, params Value[] arguments) =>
        ExecutionEvents.Raise(vm.NativeExecution, Value.Obj(instance), declaringTypeName, eventName, arguments);

    /// <summary>Runs one captured handler of a control event; call on the VM thread.</summary>
    internal static void CallControlEventHandler(VM.VM vm, TelsarenInstance instance, Value handler, Value[] arguments) =>
        vm.NativeExecution.ReleaseValue(vm.NativeExecution.InvokeEventHandlerOwned(Value.Obj(instance), handler, arguments));

    /// <summary>
    /// Forwards the Avalonia control's pointer entering and leaving, and with focusEvents its
    /// focus, to the Control events of the app's instance.
    /// </summary>
    internal static void WireBaseEvents(VM.VM vm, TelsarenInstance instance, ControlState state, bool focusEvents)
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            var control = state.InnerControl ?? state.AvaloniaControl;
            control.PointerEntered += (_, _) => QueueEvent(vm, instance, "MouseEnter");
            control.PointerExited += (_, _) => QueueEvent(vm, instance, "MouseExit");
            if (!focusEvents) return;
            control.GotFocus += (_, _) => QueueEvent(vm, instance, "FocusReceived");
            control.LostFocus += (_, _) => QueueEvent(vm, instance, "FocusLost");
        });
    }

    /// <summary>Makes Tab move focus to the given part of the control, keeping its tab stop.</summary>
    internal static void SetTabNavigationTarget(ControlState state, Control? target)
    {
        var tabStop = state.GetTabStop();
        state.TabNavigationTarget = target;
        state.OnTabStopChanged(tabStop);
    }

    /// <summary>The caption of a tab header built by TabHeaderChrome, or null for any other header.</summary>
    internal static TextBlock? GetTabHeaderCaption(TabItem item) => (item.Header as TabHeaderChrome)?.Caption;

    /// <summary>
    /// Gives a themed control its family's typography (font family, size and weight) from the app
    /// theme, leaving alone what the control overrides itself.
    /// </summary>
    internal static void ApplyInheritedTypography(ControlState state, string family)
    {
        var control = state.InnerControl ?? state.AvaloniaControl;
        if (DesktopThemeManager.GetTheme(control) is null) return;
        var target = control is Border { Child: Control child } ? child : control;
        if (!state.HasFontFamilyOverride &&
            DesktopThemeControlAdapter.TypographyValue(control, family, "FontFamily") is FontFamily fontFamily)
            SetTypography(target, TemplatedControl.FontFamilyProperty, TextBlock.FontFamilyProperty, fontFamily);
        if (!state.HasFontSizeOverride &&
            DesktopThemeControlAdapter.TypographyValue(control, family, "FontSize") is double fontSize)
            SetTypography(target, TemplatedControl.FontSizeProperty, TextBlock.FontSizeProperty, fontSize);
        if (!state.HasFontWeightOverride &&
            DesktopThemeControlAdapter.TypographyValue(control, family, "FontWeight") is FontWeight fontWeight)
            SetTypography(target, TemplatedControl.FontWeightProperty, TextBlock.FontWeightProperty, fontWeight);
    }

    /// <summary>Lets a control take any width and height, below the theme's minimum sizes.</summary>
    internal static void AllowExplicitSize(Control control)
    {
        control.MinWidth = 0;
        control.MinHeight = 0;
    }

    /// <summary>Lets a tab header's glyphs paint past its bounds, as italic and overhanging text needs.</summary>
    internal static void AllowTabHeaderInkOverhang(TextBlock label) => label.ClipToBounds = false;

    private static void SetTypography<T>(Control target, StyledProperty<T> templatedProperty, StyledProperty<T> textProperty, T value)
    {
        if (target is TemplatedControl) target.SetValue(templatedProperty, value);
        else if (target is TextBlock) target.SetValue(textProperty, value);
    }

    /// <summary>Queues an event for the VM thread, the way input from the window reaches the app.</summary>
    internal static void QueueEvent(VM.VM vm, TelsarenInstance instance, string eventName, params Value[] arguments) =>
        vm.EnqueueCallback(v => FireEvent(v, instance, eventName, arguments));

    private static string? FindEventOwner(TelsarenInstance instance, string eventName)
    {
        for (var klass = instance.Class; klass != null; klass = klass.Superclass)
            if (instance.TryGetField(EventRuntimeNames.EventField(klass.Name, eventName), out _))
                return klass.Name;
        return null;
    }

    private static void RegisterGeometry(VM.VM vm, string name, Func<Control, double> get, Action<Control, double> set)
    {
        vm.RegisterNativeProperty("Control", name, (_, args) =>
        {
            var control = RequireState(args[0]).AvaloniaControl;
            var value = Dispatcher.UIThread.Invoke(() => get(control));
            return Value.Dbl(double.IsNaN(value) ? 0 : value);
        });
        vm.RegisterNativePropertySetter("Control", name, (_, args) =>
        {
            var control = RequireState(args[0]).AvaloniaControl;
            var value = RequireFloatPropertyValue(args[1], "Control", name);
            Dispatcher.UIThread.Invoke(() => set(control, value));
            return args[1];
        });
    }

    private static void RegisterFlag(VM.VM vm, string name, Func<Control, bool> get, Action<Control, bool> set)
    {
        vm.RegisterNativeProperty("Control", name, (_, args) =>
        {
            var control = RequireState(args[0]).AvaloniaControl;
            return Value.Bool(Dispatcher.UIThread.Invoke(() => get(control)));
        });
        vm.RegisterNativePropertySetter("Control", name, (_, args) =>
        {
            var control = RequireState(args[0]).AvaloniaControl;
            var value = RequireBoolPropertyValue(args[1], "Control", name);
            Dispatcher.UIThread.Invoke(() => set(control, value));
            return args[1];
        });
    }

    private static RuntimeError TypeError(string typeName, string propertyName, string expected) =>
        new($"{typeName}.{propertyName} requires {expected}.", SourceLocation.None);
}
