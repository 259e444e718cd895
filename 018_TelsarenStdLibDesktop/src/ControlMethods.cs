/*
 * Registers the abstract Control class on the VM, with the native properties and methods every
 * control shares, and gives each control class helpers for its own members. Each Telsaren instance
 * is tied to a ControlState through a weak table that Attach fills when a control is constructed.
 * Every accessor finds that state with RequireState and then reads or writes the Avalonia control
 * through Dispatcher.UIThread, because the VM runs on its own thread. Input travels the other way:
 * WireBaseEvents subscribes to Avalonia pointer and focus events on the UI thread, and QueueEvent
 * hands them to the VM's callback queue. There FireEvent finds the class that declares the event
 * and raises it.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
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

    /// <summary>
    /// Runs before any class that inherits from Control is declared, because
    /// DataViewMethods.Declare looks up the global named Control.
    /// </summary>
    internal static void Register(VM.VM vm)
    {
        var control = new TelsarenClass("Control") { IsAbstract = true };
        // When no global named Object exists, Control is registered with no superclass.
        if (vm.TryGetGlobal("Object", out var objectClass)) control.InheritFrom(objectClass.AsClass);
        // These eight events belong to Control, so FindEventOwner resolves them for every
        // subclass. MouseDrag and MouseWheel are queued by WireBaseEvents but not declared here,
        // so they reach handlers only on classes that declare them.
        foreach (var eventName in new[] { "Opening", "MouseDown", "MouseUp", "MouseMove", "MouseEnter", "MouseExit", "FocusReceived", "FocusLost" })
            control.DeclareEvent(eventName);
        vm.RegisterBuiltInClass(control);

        // Name is kept only in the ControlState and never on the Avalonia control, so reading it
        // needs no trip to the UI thread.
        vm.RegisterNativeProperty("Control", "Name", (_, args) => Value.Str(RequireState(args[0]).Name));
        vm.RegisterNativePropertySetter("Control", "Name", (_, args) =>
        {
            RequireState(args[0]).Name = RequireStringPropertyValue(args[1], "Control", "Name");
            // Every setter in this class returns the argument it was given, as it was passed, and
            // not a converted value.
            return args[1];
        });
        // Left and Top are Canvas attached properties. An unset one reads as NaN, which
        // RegisterGeometry reports as 0.
        RegisterGeometry(vm, "Left", Canvas.GetLeft, (c, v) => Canvas.SetLeft(c, v));
        RegisterGeometry(vm, "Top", Canvas.GetTop, (c, v) => Canvas.SetTop(c, v));
        // Width and Height act on the outer AvaloniaControl, never on its inner control.
        RegisterGeometry(vm, "Width", c => c.Width, (c, v) => c.Width = v);
        RegisterGeometry(vm, "Height", c => c.Height, (c, v) => c.Height = v);
        RegisterFlag(vm, "Enabled", c => c.IsEnabled, (c, v) => c.IsEnabled = v);
        RegisterFlag(vm, "Visible", c => c.IsVisible, (c, v) => c.IsVisible = v);
        // The stored Value is returned as it is, with no copy and no UI-thread call.
        vm.RegisterNativeProperty("Control", "Tag", (_, args) => RequireState(args[0]).Tag);
        vm.RegisterNativePropertySetter("Control", "Tag", (v, args) =>
        {
            var state = RequireState(args[0]);
            // The new value is retained before the old one is released, so assigning the value the
            // Tag already holds never drops it to zero retains in between.
            v.RetainValueForNativeStorage(args[1]);
            v.ReleaseValueFromNativeStorage(state.Tag);
            state.Tag = args[1];
            return args[1];
        });
        vm.RegisterNativeProperty("Control", "TabIndex", (_, args) =>
        {
            var control = RequireState(args[0]).AvaloniaControl;
            // Invoke blocks the VM thread until the UI thread has run the lambda, and then returns
            // its result.
            return Value.Int(Dispatcher.UIThread.Invoke(() => KeyboardNavigation.GetTabIndex(control)));
        });
        vm.RegisterNativePropertySetter("Control", "TabIndex", (_, args) =>
        {
            var control = RequireState(args[0]).AvaloniaControl;
            // The Integer is narrowed to int, the type Avalonia uses for a tab index.
            var index = (int)RequireIntPropertyValue(args[1], "Control", "TabIndex");
            Dispatcher.UIThread.Invoke(() => KeyboardNavigation.SetTabIndex(control, index));
            return args[1];
        });
        vm.RegisterNativeProperty("Control", "TabStop", (_, args) =>
        {
            var state = RequireState(args[0]);
            // The tab stop is read through the state, because SetTabNavigationTarget can move it
            // to a part of the control.
            return Value.Bool(Dispatcher.UIThread.Invoke(state.GetTabStop));
        });
        vm.RegisterNativePropertySetter("Control", "TabStop", (_, args) =>
        {
            var state = RequireState(args[0]);
            var value = RequireBoolPropertyValue(args[1], "Control", "TabStop");
            Dispatcher.UIThread.Invoke(() => state.OnTabStopChanged(value));
            return args[1];
        });
        // The setter clamps the value, so 1.5 becomes 1 and -0.2 becomes 0. The getter reports an
        // unset (NaN) value as 0, as it does for the other geometry properties.
        RegisterGeometry(vm, "Opacity", c => c.Opacity, (c, v) => c.Opacity = Math.Clamp(v, 0, 1));
        vm.RegisterNativeProperty("Control", "ToolTip", (_, args) =>
        {
            var control = RequireState(args[0]).AvaloniaControl;
            // A tip that is not a string, such as a control set from elsewhere, reads as an empty
            // string.
            return Value.Str(Dispatcher.UIThread.Invoke(() => ToolTip.GetTip(control) as string ?? ""));
        });
        vm.RegisterNativePropertySetter("Control", "ToolTip", (_, args) =>
        {
            var control = RequireState(args[0]).AvaloniaControl;
            var text = RequireStringPropertyValue(args[1], "Control", "ToolTip");
            // An empty string removes the tip by setting it to null, so no empty tooltip box
            // appears.
            Dispatcher.UIThread.Invoke(() => ToolTip.SetTip(control, text.Length == 0 ? null : text));
            return args[1];
        });
        // The default family reads as "" and writing "" restores the default, so a value read and
        // written back stays the same.
        RegisterTypography(vm, "FontName", t => Value.Str(t.FontFamily == FontFamily.Default ? "" : t.FontFamily.Name),
            (t, v) => t.FontFamily = RequireStringPropertyValue(v, "Control", "FontName") is { Length: > 0 } name ? new FontFamily(name) : FontFamily.Default);
        // A size of zero or less is ignored and the current size is kept. For example, writing -3
        // to a size of 12 leaves it at 12.
        RegisterTypography(vm, "FontSize", t => Value.Dbl(t.FontSize),
            (t, v) => t.FontSize = RequireFloatPropertyValue(v, "Control", "FontSize") is > 0 and var size ? size : t.FontSize);
        // Any weight at or above Bold, such as Black, reads as true, but writing true always sets
        // exactly Bold. SemiBold reads as false.
        RegisterTypography(vm, "Bold", t => Value.Bool(t.FontWeight >= FontWeight.Bold),
            (t, v) => t.FontWeight = RequireBoolPropertyValue(v, "Control", "Bold") ? FontWeight.Bold : FontWeight.Normal);
        RegisterTypography(vm, "Italic", t => Value.Bool(t.FontStyle == FontStyle.Italic),
            (t, v) => t.FontStyle = RequireBoolPropertyValue(v, "Control", "Italic") ? FontStyle.Italic : FontStyle.Normal);
        // The lock flags are only recorded in state.Locks. Each pair of lambdas captures its own
        // edge, because a foreach variable is new on each pass.
        foreach (var edge in new[] { "LockLeft", "LockTop", "LockRight", "LockBottom" })
        {
            // Lock names are compared exactly as they are stored, for example "LockLeft".
            vm.RegisterNativeProperty("Control", edge, (_, args) => Value.Bool(RequireState(args[0]).Locks.Contains(edge)));
            vm.RegisterNativePropertySetter("Control", edge, (_, args) =>
            {
                var state = RequireState(args[0]);
                if (RequireBoolPropertyValue(args[1], "Control", edge)) state.Locks.Add(edge); else state.Locks.Remove(edge);
                return args[1];
            });
        }
        // The getter returns the stored name, not something derived from the Avalonia cursor.
        vm.RegisterNativeProperty("Control", "MouseCursor", (_, args) => DesktopEnumMethods.ValueOf("MouseCursor", RequireState(args[0]).MouseCursor));
        vm.RegisterNativePropertySetter("Control", "MouseCursor", (_, args) =>
        {
            var state = RequireState(args[0]);
            var name = DesktopEnumMethods.RequireName("MouseCursor", args[1], "Control", "MouseCursor");
            state.MouseCursor = name;
            // The cursor goes on the inner control when there is one, so it applies over the part
            // that takes the pointer.
            var control = state.InnerControl ?? state.AvaloniaControl;
            // "Default" clears the cursor, so the parent's cursor shows through. Any name not
            // listed falls back to Arrow. Each set creates a new Cursor object.
            Dispatcher.UIThread.Invoke(() => control.Cursor = name switch
            {
                "Default" => null,
                "None" => new Cursor(StandardCursorType.None),
                "Hand" => new Cursor(StandardCursorType.Hand),
                "IBeam" => new Cursor(StandardCursorType.Ibeam),
                "Crosshair" => new Cursor(StandardCursorType.Cross),
                "SizeNS" => new Cursor(StandardCursorType.SizeNorthSouth),
                "SizeWE" => new Cursor(StandardCursorType.SizeWestEast),
                "SizeAll" => new Cursor(StandardCursorType.SizeAll),
                "Wait" => new Cursor(StandardCursorType.Wait),
                "No" => new Cursor(StandardCursorType.No),
                _ => new Cursor(StandardCursorType.Arrow),
            });
            // The name is stored before the UI-thread call, so the getter reports it even if the
            // dispatch fails.
            return args[1];
        });
        vm.RegisterNativeMethod("Control", "SetFocus", 0, (_, args) =>
        {
            var state = RequireState(args[0]);
            // Focus goes to the first of TabNavigationTarget, the inner control and the outer
            // control that is set. For a TagField this is its editor.
            Dispatcher.UIThread.Invoke(() => (state.TabNavigationTarget ?? state.InnerControl ?? state.AvaloniaControl).Focus());
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Control", "Refresh", 0, (_, args) =>
        {
            var control = RequireState(args[0]).AvaloniaControl;
            // Post queues the repaint request and returns at once; the VM does not wait for it.
            Dispatcher.UIThread.Post(control.InvalidateVisual);
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// A property of one control class read and written on its native control (the inner one when
    /// the visible one wraps it), on the UI thread. Without a setter the property is read-only.
    /// </summary>
    internal static void RegisterProperty<TControl>(VM.VM vm, string typeName, string name,
        Func<TControl, Value> get, Action<TControl, Value>? set = null) where TControl : Control
    {
        // The getter runs get on the UI thread. Checking the value's type is left to set, as the
        // Setting helpers in DataViewMethods do.
        vm.RegisterNativeProperty(typeName, name, (_, args) =>
        {
            var control = Native<TControl>(args[0]);
            return Dispatcher.UIThread.Invoke(() => get(control));
        });
        // With no set delegate no setter is registered, so the property is read-only.
        if (set == null) return;
        vm.RegisterNativePropertySetter(typeName, name, (_, args) =>
        {
            var control = Native<TControl>(args[0]);
            // The value is taken into a local so that the UI-thread lambda can capture it.
            var value = args[1];
            Dispatcher.UIThread.Invoke(() => set(control, value));
            return value;
        });
    }

    /// <summary>The native control of a receiver: its inner control when it has one.</summary>
    internal static TControl Native<TControl>(Value receiver) where TControl : Control
    {
        // A control that exists but is not a TControl gets the same "not been initialised" error
        // as a missing one.
        var state = RequireState(receiver);
        return (state.InnerControl ?? state.AvaloniaControl) as TControl
            ?? throw new RuntimeError("The control has not been initialised.", SourceLocation.None);
    }

    /// <summary>A Colour value as an Avalonia colour, or a type error naming the property.</summary>
    internal static Color RequireColourPropertyValue(Value value, string typeName, string propertyName) =>
        value.IsColour ? Color.FromUInt32((uint)value.AsColour) : throw TypeError(typeName, propertyName, "Colour");

    /// <summary>
    /// A null brush or a brush that is not a solid colour, such as a gradient, reads as the
    /// fallback colour.
    /// </summary>
    internal static Value ColourValue(IBrush? brush, Color fallback) =>
        Value.Colour((brush is ISolidColorBrush solid ? solid.Color : fallback).ToUInt32());

    /// <summary>
    /// Waits for a callback the UI thread asked the VM to run synchronously; on the UI thread the
    /// dispatcher keeps running meanwhile, so the callback can read and write the controls.
    /// </summary>
    internal static void WaitForSynchronousVmCallback(WaitHandle handle)
    {
        // Off the UI thread the caller blocks on the handle, because the UI thread stays free to
        // serve the callback.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            handle.WaitOne();
            return;
        }
        // On the UI thread, blocking would stop the dispatcher the callback depends on. A nested
        // frame keeps it pumping, and a one-shot thread-pool wait ends the frame by posting
        // Continue = false once the handle is signalled.
        var frame = new DispatcherFrame();
        ThreadPool.RegisterWaitForSingleObject(handle, (_, _) => Dispatcher.UIThread.Post(() => frame.Continue = false), null, Timeout.Infinite, true);
        Dispatcher.UIThread.PushFrame(frame);
    }

    /// <summary>A control is constructed by the programme, on the VM's thread.</summary>
    internal static void ValidateConstructionSite(VM.VM vm, TelsarenInstance instance) => vm.NativeExecution.AssertOwner();

    /// <summary>A control's settings are written by the programme, on the VM's thread, once the control exists.</summary>
    internal static void ValidateCallerConstructionSite(VM.VM vm, TelsarenInstance instance, string typeName)
    {
        // Throws unless the call comes from the thread that owns the VM's native execution.
        vm.NativeExecution.AssertOwner();
        // VideoPlayer is the one type allowed to be configured before its state exists.
        if (GetState(instance) == null && typeName != "VideoPlayer")
            throw new RuntimeError($"The {typeName} has not been initialised.", SourceLocation.None);
    }

    /// <summary>Records a new control's state and forwards its pointer and focus input to the Control events.</summary>
    internal static void AttachWithEvents(VM.VM vm, TelsarenInstance instance, ControlState state)
    {
        // Controls attached this way always get the focus events as well as the pointer events.
        Attach(instance, state);
        WireBaseEvents(vm, instance, state, true);
    }

    /// <summary>
    /// Fires Opening on the window's controls, each once, before its window first shows; on the
    /// VM thread.
    /// </summary>
    internal static void FireOpening(VM.VM vm, IEnumerable<TelsarenInstance> controls)
    {
        // The sequence is copied first, so that an Opening handler that changes the source
        // collection does not disturb the loop.
        foreach (var instance in controls.ToList())
        {
            // Unattached instances are skipped. The Opened flag makes each control fire only once,
            // even when FireOpening is called again for the same window.
            if (GetState(instance) is not { } state || state.Opened) continue;
            state.Opened = true;
            FireEvent(vm, instance, "Opening");
            // A view's hosted children open after the view itself, depth first, so a parent always
            // fires before its children.
            if (ViewControlMethods.HostedChildren.TryGetValue(instance, out var hosted)) FireOpening(vm, hosted);
        }
    }

    /// <summary>Records the state of a newly constructed control.</summary>
    internal static void Attach(TelsarenInstance instance, ControlState state)
    {
        // AddOrUpdate replaces any earlier state, so attaching an instance twice keeps only the
        // latest state.
        StateTable.AddOrUpdate(instance, state);
        // The reverse lookup, from an Avalonia control to its state, is used by
        // GetControlSurfaceState.
        SurfaceTable.AddOrUpdate(state.AvaloniaControl, state);
    }

    internal static ControlState? GetState(TelsarenInstance instance) =>
        StateTable.TryGetValue(instance, out var state) ? state : null;

    internal static ControlState? GetControlSurfaceState(Control control) =>
        SurfaceTable.TryGetValue(control, out var state) ? state : null;

    /// <summary>
    /// Throws for a receiver that is not an object as well as for an object that was never
    /// attached.
    /// </summary>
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

    /// <summary>
    /// Integers are accepted too and widened through AsNumber, so 12 becomes 12.0.
    /// </summary>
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
        // When no class in the chain has the event field, the call does nothing and raises no
        // error.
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
        // Invoke rather than Post, so that every subscription exists before WireBaseEvents
        // returns.
        Dispatcher.UIThread.Invoke(() =>
        {
            // Events are watched on the inner control when there is one, because that is the part
            // the user touches.
            var control = state.InnerControl ?? state.AvaloniaControl;
            control.PointerEntered += (_, _) => QueueEvent(vm, instance, "MouseEnter");
            control.PointerExited += (_, _) => QueueEvent(vm, instance, "MouseExit");
            // A tunnelling handler with handledEventsToo sees the press before the target does,
            // and sees it even when a child such as a text box marks it handled.
            control.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                var point = e.GetCurrentPoint(control);
                // The position is relative to the control. The button comes from the update kind,
                // so a right press reports Right.
                QueueEvent(vm, instance, "MouseDown", Value.Dbl(point.Position.X), Value.Dbl(point.Position.Y), MouseButtonValue(point.Properties.PointerUpdateKind));
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
            control.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
            {
                var point = e.GetCurrentPoint(control);
                QueueEvent(vm, instance, "MouseUp", Value.Dbl(point.Position.X), Value.Dbl(point.Position.Y), MouseButtonValue(point.Properties.PointerUpdateKind));
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
            control.PointerMoved += (_, e) =>
            {
                var point = e.GetCurrentPoint(control);
                // The event is MouseDrag while the left or right button is held. A move with only
                // the middle button held counts as MouseMove.
                var name = point.Properties.IsLeftButtonPressed || point.Properties.IsRightButtonPressed ? "MouseDrag" : "MouseMove";
                // Pointer moves arrive often, so a VM callback is queued only when some handler is
                // listening.
                if (HasEventHandlers(instance, name))
                    QueueEvent(vm, instance, name, Value.Dbl(point.Position.X), Value.Dbl(point.Position.Y));
            };
            DragDataMethods.Wire(vm, instance, control);
            control.PointerWheelChanged += (_, e) =>
            {
                var position = e.GetPosition(control);
                // The arguments are the position, followed by the wheel delta on X and then on Y.
                QueueEvent(vm, instance, "MouseWheel", Value.Dbl(position.X), Value.Dbl(position.Y), Value.Dbl(e.Delta.X), Value.Dbl(e.Delta.Y));
            };
            // Without focusEvents, focus changes are not forwarded at all.
            if (!focusEvents) return;
            control.GotFocus += (_, _) => QueueEvent(vm, instance, "FocusReceived");
            control.LostFocus += (_, _) => QueueEvent(vm, instance, "FocusLost");
        });
    }

    /// <summary>Makes Tab move focus to the given part of the control, keeping its tab stop.</summary>
    internal static void SetTabNavigationTarget(ControlState state, Control? target)
    {
        // The current tab stop is read before the target changes and then applied again, so the
        // new target inherits it. For example, a TabStop of false stays false.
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
        // ApplyInheritedTypography works on the inner control, as the typography properties do.
        var control = state.InnerControl ?? state.AvaloniaControl;
        // Controls without a theme keep their own fonts.
        if (DesktopThemeManager.GetTheme(control) is null) return;
        // A Border that wraps a child passes its fonts to the child, because the child is what
        // shows the text.
        var target = control is Border { Child: Control child } ? child : control;
        // Each font property is applied only when the programme has not set it itself and the
        // theme supplies a value of the right type.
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
        // Zero minimums let a size the programme sets win over minimums coming from the theme.
        control.MinWidth = 0;
        control.MinHeight = 0;
    }

    /// <summary>Lets a tab header's glyphs paint past its bounds, as italic and overhanging text needs.</summary>
    internal static void AllowTabHeaderInkOverhang(TextBlock label) => label.ClipToBounds = false;

    /// <summary>
    /// A target that is neither a TemplatedControl nor a TextBlock is left unchanged.
    /// </summary>
    private static void SetTypography<T>(Control target, StyledProperty<T> templatedProperty, StyledProperty<T> textProperty, T value)
    {
        if (target is TemplatedControl) target.SetValue(templatedProperty, value);
        else if (target is TextBlock) target.SetValue(textProperty, value);
    }

    /// <summary>Queues an event for the VM thread, the way input from the window reaches the app.</summary>
    internal static void QueueEvent(VM.VM vm, TelsarenInstance instance, string eventName, params Value[] arguments) =>
        vm.EnqueueCallback(v => FireEvent(v, instance, eventName, arguments));

    /// <summary>
    /// Walks from the instance's own class up through its superclasses. The first class whose event
    /// field exists on the instance owns the event, so a subclass that declares the same event
    /// takes precedence over Control.
    /// </summary>
    private static string? FindEventOwner(TelsarenInstance instance, string eventName)
    {
        for (var klass = instance.Class; klass != null; klass = klass.Superclass)
            if (instance.TryGetField(EventRuntimeNames.EventField(klass.Name, eventName), out _))
                return klass.Name;
        return null;
    }

    /// <summary>
    /// The getter turns NaN, which is Avalonia's unset size or position, into 0. The setter accepts
    /// an Integer or a Double.
    /// </summary>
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

    /// <summary>
    /// Any other kind, including left presses and extra buttons, maps to Left.
    /// </summary>
    private static Value MouseButtonValue(PointerUpdateKind kind) => DesktopEnumMethods.ValueOf("MouseButton", kind switch
    {
        PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => "Right",
        PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => "Middle",
        _ => "Left",
    });

    /// <summary>A typography property, read and written on the control that shows the text.</summary>
    private static void RegisterTypography(VM.VM vm, string name, Func<TemplatedControlOrText, Value> get, Action<TemplatedControlOrText, Value> set)
    {
        // The target is worked out again on every call, so it follows the state's current inner
        // control.
        vm.RegisterNativeProperty("Control", name, (_, args) =>
        {
            var state = RequireState(args[0]);
            return Dispatcher.UIThread.Invoke(() => get(new TemplatedControlOrText(TypographyTarget(state))));
        });
        vm.RegisterNativePropertySetter("Control", name, (_, args) =>
        {
            var state = RequireState(args[0]);
            var value = args[1];
            Dispatcher.UIThread.Invoke(() => set(new TemplatedControlOrText(TypographyTarget(state)), value));
            return value;
        });
    }

    /// <summary>
    /// Uses the same Border-unwrapping rule as ApplyInheritedTypography, so reads and writes hit
    /// the control whose text is shown.
    /// </summary>
    private static Control TypographyTarget(ControlState state)
    {
        var control = state.InnerControl ?? state.AvaloniaControl;
        return control is Border { Child: Control child } ? child : control;
    }

    /// <summary>The font properties of a templated control or a text block, whichever the control is.</summary>
    internal readonly struct TemplatedControlOrText(Control control)
    {
        /// <summary>
        /// A TextBlock uses its own styled properties; any other control uses the TemplatedControl
        /// ones.
        /// </summary>
        private StyledProperty<T> Pick<T>(StyledProperty<T> templated, StyledProperty<T> text) => control is TextBlock ? text : templated;
        public FontFamily FontFamily { get => control.GetValue(Pick(TemplatedControl.FontFamilyProperty, TextBlock.FontFamilyProperty)); set => control.SetValue(Pick(TemplatedControl.FontFamilyProperty, TextBlock.FontFamilyProperty), value); }
        public double FontSize { get => control.GetValue(Pick(TemplatedControl.FontSizeProperty, TextBlock.FontSizeProperty)); set => control.SetValue(Pick(TemplatedControl.FontSizeProperty, TextBlock.FontSizeProperty), value); }
        public FontWeight FontWeight { get => control.GetValue(Pick(TemplatedControl.FontWeightProperty, TextBlock.FontWeightProperty)); set => control.SetValue(Pick(TemplatedControl.FontWeightProperty, TextBlock.FontWeightProperty), value); }
        public FontStyle FontStyle { get => control.GetValue(Pick(TemplatedControl.FontStyleProperty, TextBlock.FontStyleProperty)); set => control.SetValue(Pick(TemplatedControl.FontStyleProperty, TextBlock.FontStyleProperty), value); }
    }

    /// <summary>
    /// RegisterFlag acts on the outer AvaloniaControl, so hiding or disabling it covers the inner
    /// control too.
    /// </summary>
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

    /// <summary>
    /// For example, this produces "Control.Width requires Double.".
    /// </summary>
    private static RuntimeError TypeError(string typeName, string propertyName, string expected) =>
        new($"{typeName}.{propertyName} requires {expected}.", SourceLocation.None);
}
