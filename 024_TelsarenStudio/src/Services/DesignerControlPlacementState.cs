using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Where a designer control sits: its position and the parent (and the parent's tab or page) that
/// holds it. A move records the state before and after for undo.
/// </summary>
internal sealed record DesignerControlPlacementState(double X, double Y, string ParentControlName, int ParentTabIndex)
{
    internal static DesignerControlPlacementState FromControl(DesignerControlViewModel control) =>
        new(control.X, control.Y, control.ParentControlName, control.ParentTabIndex);

    internal void ApplyTo(DesignerControlViewModel control)
    {
        control.X = X;
        control.Y = Y;
        control.ParentControlName = ParentControlName;
        control.ParentTabIndex = ParentTabIndex;
    }
}
