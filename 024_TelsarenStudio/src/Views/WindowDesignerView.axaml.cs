/*
 * Draws temporary drag guides on the designer canvas and turns batches of queued view-model
 * changes into visual updates. The measurement label and the spacing helpers add labels to _canvas
 * and _snapAdorners, and take dashed lines from a pool through a shared ref index that callers
 * pass across successive draw calls. OnDesignerLayoutEditCompleted snapshots and clears the
 * pending update collections, then replays them: first the root properties, then either one full
 * rebuild or one notification per dirty control. Child-host visuals can be resized in place, and a
 * queued refresh or the first layout pass refreshes the visuals for the current view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    private void DrawDragMeasurement(double x, double y, double width, double height)
    {
        if (!_showDragMeasurements || _canvas == null) return;
        // While resizing, the label shows the size; otherwise it shows the position, e.g. x=10.4,
        // y=20.6 gives "X 10, Y 21 pt".
        string text = _isResizing
            ? $"{Math.Round(width)} x {Math.Round(height)} pt"
            : $"X {Math.Round(x)}, Y {Math.Round(y)} pt";
        var label = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = GetBrush("DesignerWindowTitleText", Brushes.Black),
            Background = GetBrush("DesignerWindowBackground", Brushes.White),
            Padding = new Thickness(5, 2),
            IsHitTestVisible = false
        };
        // The label sits 8 points right of the control's right edge and 4 points above its top,
        // clamped at 0 so a control at y=2 gets a label at top 0.
        Canvas.SetLeft(label, x + width + 8);
        Canvas.SetTop(label, Math.Max(0, y - 4));
        _canvas.Children.Add(label);
        _snapAdorners.Add(label);
    }

    /// <summary>
    /// Marks gaps between the moved or resized control and a sibling that match, within 6 points,
    /// some gap already found between two other visible siblings, drawing a dashed line across each
    /// matching gap.
    /// </summary>
    private void DrawEqualSpacing(
        double ctrlX, double ctrlY, double ctrlW, double ctrlH,
        ItemTabViewModel vm, IBrush spacingBrush, ref int poolIndex)
    {
        if (_canvas == null) return;

        double ctrlRight = ctrlX + ctrlW;
        double ctrlBottom = ctrlY + ctrlH;
        double ctrlMidY = ctrlY + ctrlH / 2;
        double ctrlMidX = ctrlX + ctrlW / 2;

        var siblingEdges = new List<(double left, double top, double width, double height, double midX, double midY)>();
        // The control being dragged or resized is left out so it is never measured against itself.
        var dragged = _isDragging ? _dragControl : _resizeControl;
        foreach (var sibling in vm.DesignerControls)
        {
            // Non-visual controls, controls hidden in the designer and controls inside an inactive
            // scroll box contribute no reference gaps.
            if (sibling == dragged || sibling.IsNonVisual) continue;
            if (!IsControlVisibleInDesigner(sibling, vm)) continue;
            if (IsInsideInactiveScrollBox(sibling, vm)) continue;
            var sibPos = GetControlAbsolutePosition(sibling);
            double sibX = sibPos.x, sibY = sibPos.y;
            siblingEdges.Add((sibX, sibY, sibling.Width, sibling.Height,
                sibX + sibling.Width / 2, sibY + sibling.Height / 2));
        }

        // At least two siblings are needed to form a single reference gap.
        if (siblingEdges.Count < 2) return;

        // The midpoints stored with each gap are never read below; matching uses only the gap
        // size.
        var xGaps = new List<(double gap, double aMidY, double bMidY)>();
        var yGaps = new List<(double gap, double aMidX, double bMidX)>();
        for (int i = 0; i < siblingEdges.Count; i++)
        {
            for (int j = i + 1; j < siblingEdges.Count; j++)
            {
                var a = siblingEdges[i];
                var b = siblingEdges[j];
                // Only pairs that do not overlap horizontally give an x gap, e.g. a at left 0
                // width 50 and b at left 70 give 20; either order of a and b is handled.
                if (a.left + a.width <= b.left)
                    xGaps.Add((b.left - (a.left + a.width), a.midY, b.midY));
                else if (b.left + b.width <= a.left)
                    xGaps.Add((a.left - (b.left + b.width), b.midY, a.midY));

                // Checked independently of the x test, so a diagonally separated pair adds to both
                // lists.
                if (a.top + a.height <= b.top)
                    yGaps.Add((b.top - (a.top + a.height), a.midX, b.midX));
                else if (b.top + b.height <= a.top)
                    yGaps.Add((a.top - (b.top + b.height), b.midX, a.midX));
            }
        }

        // Each sibling is tested on all four sides; only a positive gap counts, so touching or
        // overlapping siblings draw nothing.
        foreach (var sib in siblingEdges)
        {
            double gapRight = sib.left - ctrlRight;
            if (gapRight > 0)
            {
                foreach (var (g, _, _) in xGaps)
                {
                    // With a reference gap of 20, a control gap of 24 matches (difference 4) but
                    // 27 does not (7); break limits each side to one line.
                    if (Math.Abs(g - gapRight) <= 6)
                    { DrawSpacingLine(ctrlRight, ctrlMidY, sib.left, ctrlMidY, spacingBrush, ref poolIndex); break; }
                }
            }
            // Horizontal spacing lines are drawn at the control's vertical midpoint, vertical ones
            // at its horizontal midpoint.
            double gapLeft = ctrlX - (sib.left + sib.width);
            if (gapLeft > 0)
            {
                foreach (var (g, _, _) in xGaps)
                {
                    if (Math.Abs(g - gapLeft) <= 6)
                    { DrawSpacingLine(sib.left + sib.width, ctrlMidY, ctrlX, ctrlMidY, spacingBrush, ref poolIndex); break; }
                }
            }
            double gapBottom = sib.top - ctrlBottom;
            if (gapBottom > 0)
            {
                foreach (var (g, _, _) in yGaps)
                {
                    if (Math.Abs(g - gapBottom) <= 6)
                    { DrawSpacingLine(ctrlMidX, ctrlBottom, ctrlMidX, sib.top, spacingBrush, ref poolIndex); break; }
                }
            }
            double gapTop = ctrlY - (sib.top + sib.height);
            if (gapTop > 0)
            {
                foreach (var (g, _, _) in yGaps)
                {
                    if (Math.Abs(g - gapTop) <= 6)
                    { DrawSpacingLine(ctrlMidX, sib.top + sib.height, ctrlMidX, ctrlY, spacingBrush, ref poolIndex); break; }
                }
            }
        }
    }

    /// <summary>
    /// Draws one dashed spacing line from the pool and, if it is long enough, a length label at its
    /// centre.
    /// </summary>
    private void DrawSpacingLine(double x1, double y1, double x2, double y2,
        IBrush brush, ref int poolIndex)
    {
        if (_canvas == null) return;
        var line = GetOrCreateSnapLine(ref poolIndex);
        line.StartPoint = new Point(x1, y1);
        line.EndPoint = new Point(x2, y2);
        line.Stroke = brush;
        line.StrokeThickness = 1;
        line.StrokeDashArray = new AvaloniaList<double> { 2, 2 };
        line.IsHitTestVisible = false;
        // Pooled lines may already be on the canvas, so the line is added only when it is not a
        // child yet.
        if (!_canvas.Children.Contains(line))
            _canvas.Children.Add(line);

        // Every caller passes a horizontal or vertical line, so this length equals the gap itself.
        double dist = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        // Lines shorter than 10 points get no label, to avoid covering the short line.
        if (dist < 10) return;

        var label = new TextBlock
        {
            Text = ((int)Math.Round(dist)).ToString(),
            FontSize = 10,
            Foreground = brush,
            Background = GetBrush("DesignerWindowBackground", Brushes.White),
            Padding = new Thickness(2, 0),
            IsHitTestVisible = false
        };
        // The offsets of 8 and 7 move the label's corner so the small text sits roughly centred on
        // the line.
        Canvas.SetLeft(label, (x1 + x2) / 2 - 8);
        Canvas.SetTop(label, (y1 + y2) / 2 - 7);
        _canvas.Children.Add(label);
        _snapAdorners.Add(label);
    }

    /// <summary>
    /// Returns the pool entry at poolIndex and advances it; once the index passes the pool, a new
    /// tagged line is appended, so the pool grows to the most lines used in one pass.
    /// </summary>
    private Line GetOrCreateSnapLine(ref int poolIndex)
    {
        if (poolIndex < _snapLinePool.Count)
            return _snapLinePool[poolIndex++];

        // Pool exhausted - create a new line (it will be added to the pool)
        var line = new Line { Tag = SnapLineTag };
        _snapLinePool.Add(line);
        poolIndex++;
        return line;
    }

    internal int DesignerTreeRebuildCountForTests { get; private set; }
    internal int DesignerControlVisualCreationCountForTests { get; private set; }

    private static bool IsGeometryProperty(string? name)
        => name is "X" or "Y" or "Width" or "Height";

    /// <summary>
    /// For a ScrollBox, ContentWidth and ContentHeight count as geometry along with X, Y, Width and
    /// Height.
    /// </summary>
    private static bool IsPreviewGeometryProperty(DesignerControlViewModel control, string? name)
        => IsGeometryProperty(name) || (control.BaseControlType == "ScrollBox" && name is "ContentWidth" or "ContentHeight");

    private static bool IsDesignerLockProperty(string? name)
        => name is "LockLeft" or "LockTop" or "LockRight" or "LockBottom" or "IsLocked" or "IsMouseDragLocked";

    private static bool IsControlIdentityProperty(string? name)
        => name is "ControlType" or "BaseControlType" or "ItemKind";

    private void ClearPendingDesignerUpdates()
    {
        _pendingControlUpdates.Clear();
        _pendingRootUpdates.Clear();
        _pendingDesignerTreeRefresh = false;
        _pendingDesignerSelectionRefresh = false;
    }

    /// <summary>
    /// Applies the batched property changes gathered during a layout edit in one pass.
    /// </summary>
    private void OnDesignerLayoutEditCompleted()
    {
        // If the view is detached or the data context no longer matches the subscribed view model,
        // queued work is dropped, not replayed.
        if (_isDetachedFromVisualTree || _subscribedVm is null || DataContext != _subscribedVm)
        {
            ClearPendingDesignerUpdates();
            return;
        }

        if (_pendingControlUpdates.Count == 0 &&
            _pendingRootUpdates.Count == 0 &&
            !_pendingDesignerTreeRefresh &&
            !_pendingDesignerSelectionRefresh)
        {
            return;
        }

        // The pending collections are copied before being cleared, so the replay below works from
        // a snapshot.
        var dirtyControls = _pendingControlUpdates.ToArray();
        var dirtyRootNames = _pendingRootUpdates.ToArray();
        // A rebuild is needed when a tree refresh is pending, a control's identity or parent
        // changes, or a child host changes anything besides preview geometry and lock flags; a
        // ScrollBox ContentWidth change therefore updates in place.
        var structuralRebuild = _pendingDesignerTreeRefresh ||
                                dirtyControls.Any(entry => entry.Value.Any(name =>
                                    IsControlIdentityProperty(name) ||
                                    name is "ParentControlName" or "ParentTabIndex" ||
                                    DesignerControlViewModel.IsChildHostType(entry.Key.BaseControlType) &&
                                    !IsPreviewGeometryProperty(entry.Key, name) &&
                                    !IsDesignerLockProperty(name)));

        ClearPendingDesignerUpdates();
        // The flag stays set only during the replay and is reset in finally even if a handler
        // throws.
        _flushingDesignerUpdates = true;
        try
        {
            foreach (var dirtyRoot in dirtyRootNames)
            {
                // When both window dimensions are dirty, only the width notification is replayed.
                if (dirtyRoot == "DesignerWindowHeight" && dirtyRootNames.Contains("DesignerWindowWidth"))
                    continue;
                OnVmPropertyChanged(_subscribedVm, new System.ComponentModel.PropertyChangedEventArgs(dirtyRoot));
            }

            if (structuralRebuild)
            {
                RebuildControlVisuals(_subscribedVm);
            }
            else
            {
                foreach (var (control, names) in dirtyControls)
                {
                    // One notification is sent per control. The name is picked by priority, e.g.
                    // {X, Text} sends Text, {X, Height} sends Height, and {X} alone sends X.
                    var propertyName = names.FirstOrDefault(name => !IsPreviewGeometryProperty(control, name) && !IsDesignerLockProperty(name))
                        ?? names.FirstOrDefault(name => name is "Width" or "Height")
                        ?? names.First();
                    OnControlVisualPropertyChanged(control, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
            }
        }
        finally
        {
            _flushingDesignerUpdates = false;
        }

        _pendingDesignerSelectionRefresh = false;
        // During a window resize, only the window overlay and out-of-bounds overlays are
        // refreshed, skipping the full selection update.
        if (_isResizingWindow)
        {
            UpdateWindowSelectionOverlay();
            UpdateOutOfBoundsControlOverlays(_subscribedVm);
            return;
        }
        UpdateSelectionVisuals(_subscribedVm);
    }

    /// <summary>
    /// Returns false without changes when the control is not a child host, has no visual, or its
    /// visual is not a Border with content, leaving the caller to handle it another way.
    /// </summary>
    private bool TryResizeChildHostVisual(DesignerControlViewModel control)
    {
        if (!DesignerControlViewModel.IsChildHostType(control.BaseControlType) ||
            !_controlVisuals.TryGetValue(control, out var hostVisual) ||
            hostVisual is not Border { Child: { } content })
        {
            return false;
        }

        content.Width = control.Width;
        content.Height = control.Height;

        if (_tabPanelVisuals.TryGetValue(control.Name, out var tabControl))
        {
            tabControl.Width = control.Width;
            tabControl.Height = control.Height;
        }

        // The container grid is resized only when the content is a Border wrapping a Grid.
        if (_containerControlVisuals.TryGetValue(control.Name, out var containerCanvas) &&
            content is Border { Child: Grid containerGrid })
        {
            containerGrid.Width = containerCanvas.Width = control.Width;
            containerGrid.Height = containerCanvas.Height = control.Height;
        }

        if (_scrollBoxScrollViewers.TryGetValue(control.Name, out var scrollViewer))
        {
            scrollViewer.Width = control.Width;
            scrollViewer.Height = control.Height;
            // Each tab Border in a scroll-box host grid is sized to the viewport, not to the
            // scrollable content.
            if (content is Grid scrollHostGrid)
            {
                foreach (var tab in scrollHostGrid.Children.OfType<Border>())
                {
                    tab.Width = control.Width;
                    tab.Height = control.Height;
                }
            }
            if (_scrollBoxVisuals.TryGetValue(control.Name, out var scrollBoxCanvas))
            {
                // The inner canvas takes the content size, with negative values clamped to 0 and
                // set as its minimum size too.
                scrollBoxCanvas.Width = scrollBoxCanvas.MinWidth = Math.Max(0, control.ContentWidth);
                scrollBoxCanvas.Height = scrollBoxCanvas.MinHeight = Math.Max(0, control.ContentHeight);
            }
            // The current design offset is applied again after the viewport and content sizes
            // change.
            SetScrollBoxDesignOffset(control, GetScrollBoxDesignOffset(control));
        }

        PositionControl(hostVisual, control);
        return true;
    }

    /// <summary>
    /// Runs once: the handler removes itself, then refreshes selection visuals now that layout has
    /// sizes.
    /// </summary>
    private void OnFirstLayoutUpdated(object? sender, EventArgs e)
    {
        if (_firstLayoutHandler != null)
        {
            LayoutUpdated -= _firstLayoutHandler;
            _firstLayoutHandler = null;
        }

        if (_subscribedVm != null)
            UpdateSelectionVisuals(_subscribedVm);
    }

    private void FlushQueuedDesignerVisualRefresh()
    {
        // Both queue flags are cleared before the early returns, so a refresh dropped while
        // detached leaves no stale request behind.
        _designerVisualRefreshQueued = false;
        bool focusAfterRefresh = _focusAfterDesignerVisualRefresh;
        _focusAfterDesignerVisualRefresh = false;

        if (_isDetachedFromVisualTree) return;
        if (DataContext is not ItemTabViewModel vm) return;

        RebuildControlVisuals(vm);
        if (focusAfterRefresh)
            Focus();
    }
}
