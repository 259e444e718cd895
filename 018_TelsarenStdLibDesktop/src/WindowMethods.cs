using System.Runtime.CompilerServices;
using Avalonia.Controls;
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
    private static readonly ConditionalWeakTable<TelsarenInstance, WindowState> States = new();

    internal static void Register(VM.VM vm)
    {
        var window = new TelsarenClass("Window");
        if (vm.TryGetGlobal("Object", out var objectClass)) window.InheritFrom(objectClass.AsClass);
        foreach (var eventName in new[] { "Opening", "Opened", "Activated", "Deactivated", "CancelClosing", "Close", "Resize" })
            window.DeclareEvent(eventName);
        vm.RegisterBuiltInClass(window);

        vm.RegisterNativeMethod("Window", "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            var state = Dispatcher.UIThread.Invoke(() => Create(v, instance));
            States.AddOrUpdate(instance, state);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Window", "Show", 0, (v, args) =>
        {
            var state = GetState(args[0]);
            if (state.IsOpen) return Value.NothingValue;
            state.IsOpen = true;
            // The VM keeps running while a window is open; the count falls again when it closes.
            v.RetainOpenWindow(state.Instance);
            v.IncrementWindowCount();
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
            Dispatcher.UIThread.Invoke(() => state.AvaloniaWindow!.Close());
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Window", "AddControl", 1, (_, args) =>
        {
            var state = GetState(args[0]);
            var control = ControlMethods.RequireState(args[1]);
            Dispatcher.UIThread.Invoke(() =>
            {
                if (control.AvaloniaControl.Parent is Panel previous) previous.Children.Remove(control.AvaloniaControl);
                state.Surface.Children.Add(control.AvaloniaControl);
            });
            control.ParentInstance = state.Instance;
            return Value.NothingValue;
        });

        vm.RegisterNativeProperty("Window", "Title", (_, args) =>
        {
            var window = GetState(args[0]).AvaloniaWindow!;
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
    }

    internal static WindowState? GetState(TelsarenInstance instance) =>
        States.TryGetValue(instance, out var state) ? state : null;

    /// <summary>The states of the windows that are open now.</summary>
    internal static IEnumerable<WindowState> OpenWindows(VM.VM vm) =>
        vm.GetOpenWindows().Select(GetState).OfType<WindowState>();

    private static WindowState GetState(Value receiver) =>
        receiver.IsObject && GetState(receiver.AsObject) is { } state
            ? state
            : throw new RuntimeError("The window has not been initialised.", SourceLocation.None);

    private static WindowState Create(VM.VM vm, TelsarenInstance instance)
    {
        var surface = new Canvas();
        var window = new Window { Width = 640, Height = 480, Content = surface };
        if (StdLibDesktopRegistry.AppIcon is { } icon) window.Icon = icon;
        var state = new WindowState(vm, instance, window, surface);
        window.Opened += (_, _) => vm.EnqueueCallback(v => ControlMethods.FireEvent(v, instance, "Window", "Opened"));
        window.Closed += (_, _) => vm.EnqueueCallback(v =>
        {
            state.IsOpen = false;
            try
            {
                ControlMethods.FireEvent(v, instance, "Window", "Close");
            }
            finally
            {
                v.ReleaseOpenWindow(instance);
                v.DecrementWindowCount();
            }
        });
        return state;
    }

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
