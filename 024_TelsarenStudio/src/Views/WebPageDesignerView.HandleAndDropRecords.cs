/*
 * Nested record types for this designer view: one pairs a control id with a resize edge, one holds
 * an optional slot id with a grid layout and bounds, and one pairs such a target with a list of
 * control placements.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Markdown.Avalonia;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaDispatcherOperation = Avalonia.Threading.DispatcherOperation;
using AvaloniaPath = Avalonia.Controls.Shapes.Path;
using AvaloniaShapeColor = Avalonia.Media.Color;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Desktop;
using Telsaren.StdLib.Web;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    /// <summary>
    /// Equality is by value, so two tags with the same ControlId and Edge compare equal.
    /// </summary>
    internal sealed record ResizeHandleTag(Guid ControlId, ResizeEdge Edge);

    /// <summary>
    /// SlotId is nullable, so a target can hold a layout and bounds without naming a slot.
    /// </summary>
    readonly record struct SurfaceDropTarget(
        Guid? SlotId,
        WebGridLayout Layout,
        Rect Bounds);

    /// <summary>
    /// Each entry in Placements pairs a control id with its placement; all entries share the one
    /// Target.
    /// </summary>
    readonly record struct GroupBoxDrop(
        SurfaceDropTarget Target,
        IReadOnlyList<(Guid Id, WebControlPlacement Placement)> Placements);
}
