/*
 * Defines small immutable value records for the window designer view: snap candidates and their
 * outcome, outline line segments, drop targets inside controls that host children, where a library
 * control lands, and which window chrome actions the designed window allows. The records hold data
 * only; only the chrome record derives any values.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    private readonly record struct SnapTarget(
        double Value,
        SnapEdge Edge,
        DesignerControlViewModel Source);

    private readonly record struct SnapResult(
        double Value,
        bool Snapped,
        List<SnapTarget> Matches);

    private readonly record struct OutlineSegment(Point Start, Point End);

    private readonly record struct ChildHostDropTarget(
        DesignerControlViewModel Control,
        Rect ContentBounds,
        int PanelIndex);

    /// <summary>
    /// Target is nullable, so a placement can carry X and Y without any child host.
    /// </summary>
    private readonly record struct LibraryControlDropPlacement(
        double X,
        double Y,
        ChildHostDropTarget? Target);

    private readonly record struct WindowChromeState(
        bool CanResize,
        bool CanMinimise,
        bool CanMaximise)
    {
        /// <summary>
        /// Zoom needs both flags, so a window that can maximise but not resize cannot zoom.
        /// </summary>
        public bool CanZoom => CanResize && CanMaximise;

        /// <summary>
        /// CanResize is true only when the window is resizeable and also has a resize button; the
        /// minimise and maximise flags are copied unchanged.
        /// </summary>
        public static WindowChromeState From(ItemTabViewModel vm)
            => new(
                vm.DesignerWindowResizeable && vm.DesignerWindowHasResizeButton,
                vm.DesignerWindowMinimisable,
                vm.DesignerWindowMaximisable);
    }
}
