/*
 * Draws temporary guides on the designer canvas while a control is dragged or resized: a position
 * or size readout, and dashed lines with labels where a gap matches the spacing between two other
 * controls. Dashed lines come from a reusable pool, while each text label is new and is recorded
 * in _snapAdorners. The file also decides how queued property changes are applied once a layout
 * edit finishes. It sorts property names into geometry, lock and identity groups, and those groups
 * choose between a full rebuild of the control visuals and a single replayed notification per
 * control. Child-host shells can also be resized in place, and there are handlers for the first
 * layout pass and for a queued visual refresh.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using AvaloniaColor = Avalonia.Media.Color;
using System.Linq;
using System.ComponentModel;
using System.Windows.Input;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    /// <summary>
    /// Only this class can set these counters; tests in the assembly read them.
    /// </summary>
    internal int DesignerTreeRebuildCountForTests { get; private set; }
    internal int DesignerControlVisualCreationCountForTests { get; private set; }

    /// <summary>
    /// Shows the current position (while dragging) or size (while resizing)
    /// next to the control being edited.
    /// </summary>
    private void DrawDragMeasurement(double x, double y, double width, double height)
    {
        // Draws nothing when measurements are turned off or there is no canvas yet.
        if (!_showDragMeasurements || _canvas == null)
        {
            return;
        }

        // A resize shows the size, anything else shows the position, both rounded to whole points.
        // For example, width 120.4 and height 33.6 reads "120 x 34 pt".
        var text = _isResizing
            ? $"{Math.Round(width)} x {Math.Round(height)} pt"
            : $"X {Math.Round(x)}, Y {Math.Round(y)} pt";
        var textBlock = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = GetBrush("DesignerWindowTitleText", Brushes.Black),
            Background = GetBrush("DesignerWindowBackground", Brushes.White),
            Padding = new Thickness(5, 2),
            IsHitTestVisible = false
        };

        // The label sits 8 units right of the control's right edge and 4 units above its top,
        // clamped at 0 so it stays on the canvas near the top edge.
        Canvas.SetLeft(textBlock, x + width + 8);
        Canvas.SetTop(textBlock, Math.Max(0, y - 4));
        _canvas.Children.Add(textBlock);
        // Each call creates a new label and records it in _snapAdorners so it can be removed with
        // the other adorners.
        _snapAdorners.Add(textBlock);
    }

    /// <summary>
    /// Flat equal-spacing: mark each gap between the edited control and another
    /// control that matches a gap between two other controls on the same axis.
    /// </summary>
    private void DrawEqualSpacing(
        double ctrlX, double ctrlY, double ctrlW, double ctrlH,
        ItemTabViewModel vm, IBrush spacingBrush, ref int poolIndex)
    {
        if (_canvas == null)
        {
            return;
        }

        double ctrlRight = ctrlX + ctrlW;
        double ctrlBottom = ctrlY + ctrlH;
        double ctrlCY = ctrlY + ctrlH / 2;
        double ctrlCX = ctrlX + ctrlW / 2;

        var others = new List<(double x, double y, double w, double h, double cx, double cy)>();
        // The control being edited is left out of the reference set so it is never measured
        // against itself.
        var dragControl = _isDragging ? _dragControl : _resizeControl;

        foreach (var c in vm.DesignerControls)
        {
            // Controls that are non-visual, hidden in the designer or inside an inactive scroll
            // box do not count as spacing references.
            if (c == dragControl || c.IsNonVisual ||
                !IsControlVisibleInDesigner(c, vm) || IsInsideInactiveScrollBox(c, vm))
            {
                continue;
            }

            var (ox, oy) = GetControlAbsolutePosition(c);
            others.Add((ox, oy, c.Width, c.Height, ox + c.Width / 2, oy + c.Height / 2));
        }

        // A reference gap needs at least two other controls.
        if (others.Count < 2)
        {
            return;
        }

        var horizContinous = new List<(double gap, double cy1, double cy2)>();
        var vertContinous = new List<(double gap, double cx1, double cx2)>();

        // Collects a reference gap from every pair of other controls that don't overlap on an
        // axis. For example, a at x=0 with w=50 and b at x=70 gives a horizontal gap of 20. A
        // diagonal pair adds one gap to each list, and a pair that overlaps on an axis adds
        // nothing for that axis.
        for (int i = 0; i < others.Count; i++)
        {
            for (int j = i + 1; j < others.Count; j++)
            {
                var a = others[i];
                var b = others[j];

                if (a.x + a.w <= b.x)
                {
                    horizContinous.Add((b.x - (a.x + a.w), a.cy, b.cy));
                }
                else if (b.x + b.w <= a.x)
                {
                    horizContinous.Add((a.x - (b.x + b.w), b.cy, a.cy));
                }

                if (a.y + a.h <= b.y)
                {
                    vertContinous.Add((b.y - (a.y + a.h), a.cx, b.cx));
                }
                else if (b.y + b.h <= a.y)
                {
                    vertContinous.Add((a.y - (b.y + b.h), b.cx, a.cx));
                }
            }
        }

        // For each other control, measures the positive gap on each of the four sides of the
        // edited control. If any reference gap on that axis is within 6 units, it draws one dashed
        // line through the edited control's center. For example, a gap of 22 matches a reference
        // of 20.
        foreach (var other in others)
        {
            double gapL = other.x - ctrlRight;
            if (gapL > 0)
            {
                foreach (var (g, _, _) in horizContinous)
                {
                    if (Math.Abs(g - gapL) <= 6)
                    {
                        DrawSpacingLine(ctrlRight, ctrlCY, other.x, ctrlCY, spacingBrush, ref poolIndex);
                        break;
                    }
                }
            }

            double gapR = ctrlX - (other.x + other.w);
            if (gapR > 0)
            {
                foreach (var (g, _, _) in horizContinous)
                {
                    if (Math.Abs(g - gapR) <= 6)
                    {
                        DrawSpacingLine(other.x + other.w, ctrlCY, ctrlX, ctrlCY, spacingBrush, ref poolIndex);
                        break;
                    }
                }
            }

            double gapT = other.y - ctrlBottom;
            if (gapT > 0)
            {
                foreach (var (g, _, _) in vertContinous)
                {
                    if (Math.Abs(g - gapT) <= 6)
                    {
                        DrawSpacingLine(ctrlCX, ctrlBottom, ctrlCX, other.y, spacingBrush, ref poolIndex);
                        break;
                    }
                }
            }

            double gapB = ctrlY - (other.y + other.h);
            if (gapB > 0)
            {
                foreach (var (g, _, _) in vertContinous)
                {
                    if (Math.Abs(g - gapB) <= 6)
                    {
                        DrawSpacingLine(ctrlCX, other.y + other.h, ctrlCX, ctrlY, spacingBrush, ref poolIndex);
                        break;
                    }
                }
            }
        }
    }

    private void DrawSpacingLine(double x1, double y1, double x2, double y2, IBrush brush, ref int poolIndex)
    {
        if (_canvas == null)
        {
            return;
        }

        // Takes the pooled line at poolIndex and advances the index, so each call in one drawing
        // pass uses the next line.
        var line = GetOrCreateSnapLine(ref poolIndex);
        line.StartPoint = new Point(x1, y1);
        line.EndPoint = new Point(x2, y2);
        line.Stroke = brush;
        line.StrokeThickness = 1;
        line.StrokeDashArray = new AvaloniaList<double> { 2, 2 };
        line.IsHitTestVisible = false;
        // A reused line may already be on the canvas, so it is added only when it is missing.
        if (!_canvas.Children.Contains(line))
        {
            _canvas.Children.Add(line);
        }

        // The lines from DrawEqualSpacing are horizontal or vertical, so this length equals the
        // gap being marked.
        var distance = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        // Lines shorter than 10 get no number label.
        if (distance < 10)
        {
            return;
        }

        var text = new TextBlock
        {
            Text = ((int)Math.Round(distance)).ToString(),
            FontSize = 10,
            Foreground = brush,
            Background = GetBrush("DesignerWindowBackground", Brushes.White),
            Padding = new Thickness(2, 0),
            IsHitTestVisible = false
        };
        // Places the label near the line's midpoint. For example, a line from (100,50) to (130,50)
        // gets the label "30" at (107,43).
        Canvas.SetLeft(text, (x1 + x2) / 2 - 8);
        Canvas.SetTop(text, (y1 + y2) / 2 - 7);
        _canvas.Children.Add(text);
        _snapAdorners.Add(text);
    }

    private Line GetOrCreateSnapLine(ref int poolIndex)
    {
        // The pool grows only when every existing line is in use, and each new line is tagged with
        // SnapLineTag.
        if (poolIndex < _snapLinePool.Count)
        {
            return _snapLinePool[poolIndex++];
        }

        var line = new Line { Tag = SnapLineTag };
        _snapLinePool.Add(line);
        poolIndex++;
        return line;
    }

    private static bool IsGeometryProperty(string? name)
    {
        return name is "X" or "Y" or "Width" or "Height";
    }

    private static bool IsPreviewGeometryProperty(DesignerControlViewModel control, string? name)
    {
        // For a ScrollBox, content size changes count as preview geometry along with X, Y, Width
        // and Height.
        return IsGeometryProperty(name)
            || (control.BaseControlType == "ScrollBox" && name is "ContentWidth" or "ContentHeight");
    }

    private static bool IsDesignerLockProperty(string? name)
    {
        return name is "LockLeft" or "LockTop" or "LockRight" or "LockBottom" or "IsLocked" or "IsMouseDragLocked";
    }

    private static bool IsControlIdentityProperty(string? name)
    {
        return name is "ControlType"
            or "BaseControlType"
            or "ItemKind";
    }

    private void ClearPendingDesignerUpdates()
    {
        _pendingControlUpdates.Clear();
        _pendingRootUpdates.Clear();
        _pendingDesignerTreeRefresh = false;
        _pendingDesignerSelectionRefresh = false;
    }

    private void OnDesignerLayoutEditCompleted()
    {
        // When the view is detached or the DataContext no longer matches the subscribed model,
        // queued updates are discarded instead of being applied.
        if (_isDetachedFromVisualTree
            || _subscribedVm is not { } vm
            || !ReferenceEquals(DataContext, vm))
        {
            ClearPendingDesignerUpdates();

            return;
        }

        if (_pendingControlUpdates.Count == 0
            && _pendingRootUpdates.Count == 0
            && !_pendingDesignerTreeRefresh
            && !_pendingDesignerSelectionRefresh)
        {
            return;
        }

        // The queues are copied before being cleared, so anything queued while they are replayed
        // goes into fresh collections.
        var flushedControlUpdates = _pendingControlUpdates.ToArray();
        var flushedRootUpdates = _pendingRootUpdates.ToArray();
        // A full rebuild is needed when a tree refresh was requested, or any control changed its
        // type identity, parent name or parent tab index. It is also needed when a child host
        // changed a property other than preview geometry or lock flags; a child host changing only
        // Width is handled without a rebuild.
        var refreshTree = _pendingDesignerTreeRefresh
            || flushedControlUpdates.Any(entry =>
                entry.Value.Any(name =>
                    IsControlIdentityProperty(name)
                    || name is "ParentControlName"
                    || name is "ParentTabIndex"
                    || (DesignerControlViewModel.IsChildHostType(entry.Key.BaseControlType)
                        && !IsPreviewGeometryProperty(entry.Key, name)
                        && !IsDesignerLockProperty(name))));
        ClearPendingDesignerUpdates();

        // The flag stays set for the whole replay and is reset in finally even if a handler
        // throws.
        _flushingDesignerUpdates = true;
        try
        {
            foreach (var name in flushedRootUpdates)
            {
                // Height is replayed only when Width was not also queued, so one window resize
                // sends a single notification.
                if (name is "DesignerWindowHeight"
                    && flushedRootUpdates.Contains("DesignerWindowWidth"))
                {
                    continue;
                }

                OnVmPropertyChanged(
                    vm,
                    new PropertyChangedEventArgs(name));
            }

            if (refreshTree)
            {
                // A rebuild takes the place of the per-control replay.
                RebuildControlVisuals(vm);
            }
            else
            {
                foreach (var (control, updates) in flushedControlUpdates)
                {
                    // Sends one notification per control. It picks the first name that is neither
                    // preview geometry nor a lock flag, then Width or Height, then the first name.
                    // So {X, Y, Text} replays Text, {X, Width} replays Width, and {X, LockLeft}
                    // replays X.
                    var propertyName = updates.FirstOrDefault(name =>
                            !IsPreviewGeometryProperty(control, name)
                            && !IsDesignerLockProperty(name))
                        ?? updates.FirstOrDefault(name =>
                            name is "Width"
                                or "Height")
                        ?? updates.First();

                    OnControlVisualPropertyChanged(
                        control,
                        new PropertyChangedEventArgs(propertyName));
                }
            }
        }
        finally
        {
            _flushingDesignerUpdates = false;
        }

        // The flag is cleared again after the replay because selection visuals are refreshed
        // directly below.
        _pendingDesignerSelectionRefresh = false;
        // While the window itself is being resized, only the window overlay and the out-of-bounds
        // overlays are updated.
        if (_isResizingWindow)
        {
            UpdateWindowSelectionOverlay();
            UpdateOutOfBoundsControlOverlays(vm);
        }
        else
        {
            UpdateSelectionVisuals(vm);
        }
    }

    /// <summary>
    /// Returns false unless the control is a child host whose shell is a Border with a child. In
    /// that case it resizes the nested visuals to the control's size without a rebuild.
    /// </summary>
    private bool TryResizeChildHostVisual(DesignerControlViewModel control)
    {
        if (!DesignerControlViewModel.IsChildHostType(control.BaseControlType)
            || !_controlVisuals.TryGetValue(control, out var shell)
            || shell is not Border { Child: { } startupContent })
        {
            return false;
        }

        startupContent.Width = control.Width;
        startupContent.Height = control.Height;
        if (_tabPanelVisuals.TryGetValue(control.Name, out var tabControl))
        {
            tabControl.Width = control.Width;
            tabControl.Height = control.Height;
        }

        // The content grid and canvas are resized only when the startup content is a Border
        // wrapping a Grid.
        if (_containerControlVisuals.TryGetValue(control.Name, out var contentCanvas)
            && startupContent is Border { Child: Grid contentHost })
        {
            contentHost.Width = contentCanvas.Width = control.Width;
            contentHost.Height = contentCanvas.Height = control.Height;
        }

        if (_scrollBoxScrollViewers.TryGetValue(control.Name, out var scrollViewer))
        {
            scrollViewer.Width = control.Width;
            scrollViewer.Height = control.Height;
            // When the startup content is a Grid, each Border inside it is stretched to the
            // control's size.
            if (startupContent is Grid { Children: var children })
            {
                foreach (var border in children.OfType<Border>())
                {
                    border.Width = control.Width;
                    border.Height = control.Height;
                }
            }

            if (_scrollBoxVisuals.TryGetValue(control.Name, out var scrollCanvas))
            {
                // The scroll canvas takes the content size, with negative values clamped to 0, and
                // its minimum size is set to match.
                scrollCanvas.Width = scrollCanvas.MinWidth = Math.Max(0, control.ContentWidth);
                scrollCanvas.Height = scrollCanvas.MinHeight = Math.Max(0, control.ContentHeight);
            }

            // Reapplies the current design offset after the size changes.
            SetScrollBoxDesignOffset(control, GetScrollBoxDesignOffset(control));
        }

        // Returning true tells the caller the control was handled in place.
        PositionControl(shell, control);

        return true;
    }

    private void OnFirstLayoutUpdated(object? sender, EventArgs e)
    {
        // Removes itself after the first call, so selection visuals are refreshed after the first
        // layout pass only.
        if (_firstLayoutHandler != null)
        {
            LayoutUpdated -= _firstLayoutHandler;
            _firstLayoutHandler = null;
        }

        if (_subscribedVm != null)
        {
            UpdateSelectionVisuals(_subscribedVm);
        }
    }

    private void ApplyQueuedDesignerVisualRefresh()
    {
        // The queued flag is reset first so a new refresh can be queued. The focus request is used
        // up even when the method returns early.
        _designerVisualRefreshQueued = false;
        var focusAfterRefresh = _focusAfterDesignerVisualRefresh;
        _focusAfterDesignerVisualRefresh = false;
        if (_isDetachedFromVisualTree)
        {
            return;
        }

        if (DataContext is not ItemTabViewModel vm)
        {
            return;
        }

        RebuildControlVisuals(vm);
        if (focusAfterRefresh)
        {
            Focus();
        }
    }
}
