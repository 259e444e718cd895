/*
 * Declares private immutable record structs that bundle values for this view: snap candidates and
 * results, outline segments, child-host drop targets and placements, and window chrome flags.
 */
using Avalonia;
using Avalonia.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using System.Collections.Generic;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    private readonly record struct SnapTarget(double Value, SnapEdge Edge, DesignerControlViewModel Source);

    private readonly record struct SnapResult(double Value, bool Snapped, List<SnapTarget> Matches);

    private readonly record struct OutlineSegment(Point Start, Point End);

    private readonly record struct ChildHostDropTarget(DesignerControlViewModel Control, Rect ContentBounds, int PanelIndex);

    /// <summary>
    /// Target is nullable, so a placement can carry coordinates with no child host attached.
    /// </summary>
    private readonly record struct LibraryControlDropPlacement(double X, double Y, ChildHostDropTarget? Target);

    private readonly record struct WindowChromeState(bool CanResize, bool CanMinimise, bool CanMaximise)
    {
        /// <summary>
        /// True only when resizing and maximising are both allowed.
        /// </summary>
        public bool CanZoom => CanResize && CanMaximise;

        /// <summary>
        /// CanResize needs both the resizeable flag and the resize button, so a resizeable window
        /// without that button gets CanResize false and therefore CanZoom false, even if
        /// maximisable.
        /// </summary>
        public static WindowChromeState From(ItemTabViewModel vm)
        {
            return new WindowChromeState(
                vm.DesignerWindowResizeable && vm.DesignerWindowHasResizeButton,
                vm.DesignerWindowMinimisable,
                vm.DesignerWindowMaximisable);
        }
    }
}
