using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>Forwards a control's key presses, releases and typed characters to the app's key events.</summary>
internal static class KeyboardMethods
{
    /// <summary>Queues the key's name on the down and up events, and each typed character on CharacterPressed; on the UI thread.</summary>
    internal static void WireKeyEvents(VM.VM vm, TelsarenInstance instance, Control control, string downEvent, string upEvent)
    {
        control.AddHandler(InputElement.KeyDownEvent, (_, e) => ControlMethods.QueueEvent(vm, instance, downEvent, Value.Str(e.Key.ToString())), RoutingStrategies.Tunnel);
        control.AddHandler(InputElement.KeyUpEvent, (_, e) => ControlMethods.QueueEvent(vm, instance, upEvent, Value.Str(e.Key.ToString())), RoutingStrategies.Tunnel);
        control.AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Text)) ControlMethods.QueueEvent(vm, instance, "CharacterPressed", Value.Str(e.Text));
        }, RoutingStrategies.Tunnel);
    }
}
