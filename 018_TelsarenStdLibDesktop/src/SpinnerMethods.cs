/*
 * Registers the Telsaren Spinner class with the VM as a subclass of Control, with a native
 * constructor and the Active and Colour properties. Each property is backed by a SpinnerControl
 * kept in the instance's shared control state. Writes go through RunOnUiThread and Colour reads
 * use Dispatcher.UIThread.Invoke, so the Avalonia control is touched on the UI thread.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>Registers the native <c>Spinner</c> Telsaren type.</summary>
internal static partial class SpinnerMethods {
    /// <summary>
    /// With ComputeGeometry, 24x24 gives thickness 3 and radius 10.5.
    /// </summary>
    internal const double DefaultWidth = 24, DefaultHeight = 24;
    public static void Register(Telsaren.VM.VM vm) {
        var cls = new TelsarenClass("Spinner", null);
        // Control must already be a global, because GetControlClass reads it.
        cls.InheritFrom(GetControlClass(vm));
        vm.RegisterBuiltInClass(cls);

        vm.RegisterNativeMethod("Spinner", "Constructor", 0, _ => {
            var spinner = new SpinnerControl {
                // Default size of a new spinner.
                Width = DefaultWidth,
                Height = DefaultHeight
            };
            // The spinner is skipped in Tab keyboard navigation.
            KeyboardNavigation.SetIsTabStop(spinner, false);
            return new ControlState { AvaloniaControl = spinner };
        });
        // Active and Colour read and write the native control's state directly.
        vm.RegisterNativeProperty("Spinner", "Active", args => GetSpinnerControl(args[0].AsInstance!) is { } spinner
            ? (spinner.IsActive ? TrueValue : FalseValue) : FalseValue);
        vm.RegisterNativePropertySetter("Spinner", "Active", args => {
            if (GetSpinnerControl(args[0].AsInstance!) is { } spinner) {
                // Truthy is read on the calling thread, before the work moves to the UI thread.
                var value = args[1].Truthy;
                RunOnUiThread(() => spinner.IsActive = value);
            }
            return NilValue;
        });
        // Reports the resolved colour, which is the theme accent when none is set, as 0x plus
        // eight uppercase hex digits, e.g. 0xFFFFFFFF.
        vm.RegisterNativeProperty("Spinner", "Colour", args => GetSpinnerControl(args[0].AsInstance!) is { } spinner
            ? StringObj("0x" + Dispatcher.UIThread.Invoke(spinner.ResolveColour).ToString("X8")) : NilValue);
        vm.RegisterNativePropertySetter("Spinner", "Colour", args => {
            // The value is checked before the control lookup, so a bad colour throws even when no
            // control exists.
            if (!TryReadColourArgb(args[1], out var colour)) throw new RuntimeError(ColourContract);
            if (GetSpinnerControl(args[0].AsInstance!) is { } spinner) {
                RunOnUiThread(() => spinner.ExplicitColourArgb = colour);
            }
            return NilValue;
        });
    }

    /// <summary>Shared Control-family state; Spinner does not cache a parallel field.</summary>
    internal static SpinnerControl? GetSpinnerControl(TelsarenInstance instance)
        => ControlMethods.GetState(instance)?.AvaloniaControl as SpinnerControl;

    private static TelsarenClass GetControlClass(Telsaren.VM.VM vm) {
        // The bool result of TryGetGlobal is not checked.
        vm.TryGetGlobal("Control", out var value);
        return value.AsClass!;
    }

    private static void RunOnUiThread(Action action) {
        // Runs inline on the UI thread; otherwise Invoke blocks the caller until the action
        // finishes.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Invoke(action);
    }
}
