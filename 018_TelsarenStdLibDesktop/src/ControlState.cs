using Avalonia.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The native side of one desktop control: the Avalonia control that shows it, the inner control
/// that takes input when the visible one is a wrapper, and where it sits in its window.
/// </summary>
internal class ControlState
{
    private TelsarenInstance? _parentInstance;

    /// <summary>The outermost Avalonia control, the one placed in the parent's surface.</summary>
    public Control AvaloniaControl { get; init; } = null!;

    /// <summary>The control that takes input and typography when AvaloniaControl wraps it.</summary>
    public Control? InnerControl { get; init; }

    /// <summary>The control's Name, as the designer assigns it.</summary>
    public string Name { get; set; } = "";

    /// <summary>The Telsaren window or container this control was added to.</summary>
    public TelsarenInstance? ParentInstance
    {
        get => _parentInstance;
        set
        {
            if (ReferenceEquals(_parentInstance, value)) return;
            _parentInstance = value;
            ParentChanged?.Invoke();
        }
    }

    /// <summary>Raised when the control moves to another parent.</summary>
    public event Action? ParentChanged;

    /// <summary>The control Tab moves focus to, when it is not the control itself.</summary>
    public Control? TabNavigationTarget { get; set; }

    /// <summary>The Telsaren value kept in the control's Tag.</summary>
    public Value Tag { get; set; } = Value.NothingValue;

    /// <summary>The window edges the control keeps its distance to (LockLeft, LockTop, …).</summary>
    public HashSet<string> Locks { get; } = ["LockLeft", "LockTop"];

    /// <summary>The MouseCursor member the control shows.</summary>
    public string MouseCursor { get; set; } = "Default";

    /// <summary>True once the control's Opening event has been raised.</summary>
    public bool Opened { get; set; }

    public bool HasFontSizeOverride { get; init; }
    public bool HasFontWeightOverride { get; init; }
    public bool HasFontStyleOverride { get; init; }
    public bool HasFontFamilyOverride { get; init; }

    /// <summary>Whether Tab stops at this control; controls with their own tab rules override it.</summary>
    internal virtual bool GetTabStop() => (TabNavigationTarget ?? InnerControl ?? AvaloniaControl).IsTabStop;

    internal virtual void OnTabStopChanged(bool tabStop) => (TabNavigationTarget ?? InnerControl ?? AvaloniaControl).IsTabStop = tabStop;
}
