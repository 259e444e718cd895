using Avalonia.Controls;
using Avalonia.Media;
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

    /// <summary>True once the window's Opening has been raised.</summary>
    internal bool Opened { get; set; }

    /// <summary>The controls added to the window, in the order they were added.</summary>
    internal List<TelsarenInstance> Controls { get; } = [];

    /// <summary>The menu at the top of the window that shows its MenuBar.</summary>
    internal Menu MenuHost { get; init; } = null!;

    /// <summary>The command bar under the menu that shows the window's Toolbar.</summary>
    internal CommandBar ToolbarHost { get; init; } = null!;

    /// <summary>Whether the toolbar's Opening has been raised for this window.</summary>
    internal bool ToolbarOpened { get; set; }

    /// <summary>Whether the window's Opening handlers are running (a toolbar set there opens after them).</summary>
    internal bool OpeningRunning { get; set; }

    internal TelsarenInstance? MenuBar { get; set; }

    internal Value Toolbar { get; set; } = Value.NothingValue;

    internal bool FullScreenAllowed { get; set; } = true;

    internal long BackgroundColour { get; set; }

    internal bool HasBackgroundColour { get; set; }

    private readonly List<LockedControl> _locked = [];

    /// <summary>Paints BackgroundColour behind the controls while HasBackgroundColour is set; on the UI thread.</summary>
    internal void ApplyBackground() =>
        Surface.Background = HasBackgroundColour ? new SolidColorBrush(Color.FromUInt32((uint)BackgroundColour)) : null;

    /// <summary>Records each control's place against the surface's size, as the lock rules measure from it; on the UI thread.</summary>
    internal void RecordLockBaseline()
    {
        _locked.Clear();
        foreach (var instance in Controls)
        {
            if (ControlMethods.GetState(instance) is not { } state) continue;
            var control = state.AvaloniaControl;
            _locked.Add(new LockedControl
            {
                Control = control, State = state,
                InitialLeft = Canvas.GetLeft(control) is var left && double.IsNaN(left) ? 0 : left,
                InitialTop = Canvas.GetTop(control) is var top && double.IsNaN(top) ? 0 : top,
                InitialWidth = double.IsNaN(control.Width) ? control.Bounds.Width : control.Width,
                InitialHeight = double.IsNaN(control.Height) ? control.Bounds.Height : control.Height,
                BaselineContentWidth = Surface.Bounds.Width, BaselineContentHeight = Surface.Bounds.Height,
            });
        }
    }

    /// <summary>
    /// Keeps each control at its distance to the edges it is locked to as the window resizes: a
    /// control locked left and right stretches, one locked right only moves; on the UI thread.
    /// </summary>
    internal void ApplyLocks()
    {
        foreach (var locked in _locked)
        {
            if (locked.BaselineContentWidth <= 0 || locked.BaselineContentHeight <= 0) continue;
            var dx = Surface.Bounds.Width - locked.BaselineContentWidth;
            var dy = Surface.Bounds.Height - locked.BaselineContentHeight;
            var locks = locked.State.Locks;
            if (locks.Contains("LockRight"))
            {
                if (locks.Contains("LockLeft")) locked.Control.Width = Math.Max(0, locked.InitialWidth + dx);
                else Canvas.SetLeft(locked.Control, locked.InitialLeft + dx);
            }
            if (locks.Contains("LockBottom"))
            {
                if (locks.Contains("LockTop")) locked.Control.Height = Math.Max(0, locked.InitialHeight + dy);
                else Canvas.SetTop(locked.Control, locked.InitialTop + dy);
            }
        }
    }

    internal double LogicalWidth => AvaloniaWindow?.Width ?? 0;

    internal double LogicalHeight => AvaloniaWindow?.Height ?? 0;
}
