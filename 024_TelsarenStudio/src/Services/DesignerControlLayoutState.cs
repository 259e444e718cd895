/*
 * Captures the ten layout values of a designer control as an immutable snapshot and can write them
 * back. An undo action holds a before snapshot and an after snapshot of one control. It applies
 * one or the other, then has the tab serialize its layout so the stored layout matches the control
 * again.
 */
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>A designer control's position, size, anchors and locks, as a layout command changes them.</summary>
internal readonly record struct DesignerControlLayoutState(
    double X,
    double Y,
    double Width,
    double Height,
    bool LockLeft,
    bool LockTop,
    bool LockRight,
    bool LockBottom,
    bool IsLocked,
    bool IsMouseDragLocked)
{
    /// <summary>
    /// FromControl and ApplyTo copy the same ten values, so taking a snapshot and applying it
    /// straight back leaves the control unchanged.
    /// </summary>
    public static DesignerControlLayoutState FromControl(DesignerControlViewModel control) => new(
        control.X, control.Y, control.Width, control.Height,
        control.LockLeft, control.LockTop, control.LockRight, control.LockBottom,
        control.IsLocked, control.IsMouseDragLocked);

    public void ApplyTo(DesignerControlViewModel control)
    {
        control.X = X;
        control.Y = Y;
        control.Width = Width;
        control.Height = Height;
        control.LockLeft = LockLeft;
        control.LockTop = LockTop;
        control.LockRight = LockRight;
        control.LockBottom = LockBottom;
        control.IsLocked = IsLocked;
        control.IsMouseDragLocked = IsMouseDragLocked;
    }
}

/// <summary>Undo entry for one control's layout change; the tab writes its layout after each step.</summary>
internal sealed class ChangeDesignerControlLayoutAction(
    ItemTabViewModel tab,
    DesignerControlViewModel control,
    DesignerControlLayoutState oldState,
    DesignerControlLayoutState newState) : IUndoAction
{
    public void Undo()
    {
        oldState.ApplyTo(control);
        // Serializing after applying keeps the tab's stored layout in step with the restored
        // values; Redo does the same with the new state.
        tab.SerializeLayout();
    }

    public void Redo()
    {
        newState.ApplyTo(control);
        tab.SerializeLayout();
    }
}
