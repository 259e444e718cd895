/*
 * Registers the CheckBox script class under Control. Its constructor builds an Avalonia check box
 * on the UI thread and queues CheckedChanged whenever the box's checked state changes. Two
 * properties map Text to the box's content and Checked to IsChecked.
 */
using Avalonia.Threading;
using Telsaren.VM;
using AvaloniaCheckBox = Avalonia.Controls.CheckBox;

namespace Telsaren.StdLib.Desktop;

/// <summary>The CheckBox control: its Text, Checked, and CheckedChanged after each change.</summary>
internal static class CheckBoxMethods
{
    internal static void Register(VM.VM vm)
    {
        var checkBox = new TelsarenClass("CheckBox");
        vm.TryGetGlobal("Control", out var control);
        checkBox.InheritFrom(control.AsClass);
        checkBox.DeclareEvent("CheckedChanged");
        vm.RegisterBuiltInClass(checkBox);

        vm.RegisterNativeMethod("CheckBox", "Constructor", 0, (v, args) =>
        {
            var instance = args[0].AsObject;
            // The native box is built inside UIThread.Invoke because Avalonia controls belong to
            // the UI thread. The resulting state comes back to the calling thread for attaching.
            var state = Dispatcher.UIThread.Invoke(() =>
            {
                var native = new AvaloniaCheckBox { Content = "CheckBox", Width = 100, Height = 20, IsChecked = false };
                ControlMethods.AllowExplicitSize(native);
                native.IsCheckedChanged += (_, _) => ControlMethods.QueueEvent(v, instance, "CheckedChanged");
                return new ControlState { AvaloniaControl = native };
            });
            ControlMethods.AttachWithEvents(v, instance, state);
            return Value.NothingValue;
        });
        // Content is an object, so it is read back through ToString; null content reads as "".
        ControlMethods.RegisterProperty<AvaloniaCheckBox>(vm, "CheckBox", "Text", c => Value.Str(c.Content?.ToString() ?? ""),
            (c, v) => c.Content = ControlMethods.RequireStringPropertyValue(v, "CheckBox", "Text"));
        // IsChecked is a nullable bool, so only true reads as checked; null reads as false.
        ControlMethods.RegisterProperty<AvaloniaCheckBox>(vm, "CheckBox", "Checked", c => Value.Bool(c.IsChecked == true),
            (c, v) => c.IsChecked = ControlMethods.RequireBoolPropertyValue(v, "CheckBox", "Checked"));
    }
}
