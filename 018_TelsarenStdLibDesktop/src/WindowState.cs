using Avalonia.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The native side of one Telsaren Window: the Avalonia window and the surface its controls are
/// placed on by position.
/// </summary>
internal sealed class WindowState
{
    internal WindowState(VM.VM vm, TelsarenInstance instance, Window window, Canvas surface)
    {
        Vm = vm;
        Instance = instance;
        AvaloniaWindow = window;
        Surface = surface;
    }

    internal VM.VM Vm { get; }

    internal TelsarenInstance Instance { get; }

    internal Window? AvaloniaWindow { get; }

    internal Canvas Surface { get; }

    /// <summary>True from Show until the window has closed.</summary>
    internal bool IsOpen { get; set; }

    internal double LogicalWidth => AvaloniaWindow?.Width ?? 0;

    internal double LogicalHeight => AvaloniaWindow?.Height ?? 0;
}
