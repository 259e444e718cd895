using Avalonia.Threading;
using Telsaren.VM;
using AvaloniaButton = Avalonia.Controls.Button;

namespace Telsaren.StdLib.Desktop;

/// <summary>The Button control: its Text, and the Pressed event when it is clicked.</summary>
internal static class ButtonMethods
{
    internal static void Register(VM.VM vm)
    {
        var button = new TelsarenClass("Button");
        vm.TryGetGlobal("Control", out var control);
        button.InheritFrom(control.AsClass);
        button.DeclareEvent("Pressed");
        vm.RegisterBuiltInClass(button);

        vm.RegisterNativeMethod("Button", "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            var state = Dispatcher.UIThread.Invoke(() =>
            {
                var native = new AvaloniaButton { Content = "Button", Width = 80, Height = 30 };
                native.Click += (_, _) => ControlMethods.QueueEvent(v, instance, "Pressed");
                return new ControlState { AvaloniaControl = native };
            });
            ControlMethods.Attach(instance, state);
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("Button", "Text", (_, args) =>
        {
            var native = (AvaloniaButton)ControlMethods.RequireState(args[0]).AvaloniaControl;
            return Value.Str(Dispatcher.UIThread.Invoke(() => native.Content?.ToString() ?? ""));
        });
        vm.RegisterNativePropertySetter("Button", "Text", (_, args) =>
        {
            var native = (AvaloniaButton)ControlMethods.RequireState(args[0]).AvaloniaControl;
            var text = ControlMethods.RequireStringPropertyValue(args[1], "Button", "Text");
            Dispatcher.UIThread.Invoke(() => native.Content = text);
            return args[1];
        });
    }
}
