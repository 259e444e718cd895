/*
 * Handles pointer input on the web page designer surface: pressing, dragging and resizing
 * controls, and marquee selection on empty canvas. A press on a control or resize handle records
 * shared drag state (_dragItem, _dragItems, _dragStart and the start cell) and captures the
 * pointer to Surface. The surface move handler then sends each move to the marquee update, the
 * resize preview or the drag preview, and the release handler commits the result through the view
 * model. Drag previews move visuals directly on the canvas and draw dashed ghosts where collision
 * resolution shifts a control's row, plus an optional measurement label. Losing capture resets all
 * drag and resize state and queues a rebuild, so canvas positions set during preview give way to
 * model positions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Compiler;
using Telsaren.Runtime;
using Telsaren.StdLib;
using Telsaren.Studio.ViewModels;
using Telsaren.VM;
using System.Text.Json;
using System.Text.RegularExpressions;
using WebLayout = Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    /// <summary>
    /// Handles a left press on a control's Border whose Tag holds the item view model. The steps
    /// run in a fixed order: tab-order mode, surface switching, selection, double click, lock check
    /// and, last, drag start.
    /// </summary>
    private void OnControlPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || sender is not Border border || border.Tag is not WebDesignerItemViewModel item)
            return;
        if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
            return;

        // In tab-order mode a click only assigns the next tab position to eligible controls and
        // never starts a drag or changes surfaces.
        if (_isTabOrderModeActive)
        {
            if (_vm.IsTabOrderEligible(item))
            {
                _vm.SelectHierarchyControl(item.Id);
                _vm.AssignTabOrder(item.Id);
            }
            Surface.Focus();
            e.Handled = true;
            return;
        }

        var containingSurface = _vm.Document.FindContainingSurface(item.Id);
        // A control in a surface other than the active one is selected through the hierarchy, and
        // item is then replaced by SelectedControl so the later steps act on the view model's
        // current selection.
        if (containingSurface is not null && containingSurface.SlotId != _vm.ActiveSurfaceSlotId)
        {
            _vm.SelectHierarchyControl(item.Id);
            item = _vm.SelectedControl!;
        }
        // Ctrl or Cmd toggles membership. A plain click on a control that is already selected
        // keeps the whole multi-selection, so the group can be dragged together.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
            _vm.ToggleSelection(item);
        else if (!_vm.SelectedControls.Contains(item))
            _vm.SetSelection(new[] { item });

        // A double click tries to open a container definition first. Otherwise it enters the
        // control's surface when its model has slots, or falls back to double activation. Because
        // this comes before the lock check, locked controls can still be opened.
        if (e.ClickCount >= 2)
        {
            if (!_vm.OpenContainerDefinition(item))
            {
                if (item.Model.Slots.Count > 0)
                    _vm.EnterSurface(item);
                else
                    HandleControlDoubleActivation(item);
            }
            Surface.Focus();
            e.Handled = true;
            return;
        }

        // Locked or drag-locked controls can be selected but never start a drag.
        if (item.IsLocked || item.IsMouseDragLocked)
        {
            Surface.Focus();
            e.Handled = true;
            return;
        }

        _dragItem = item;
        // Only the unlocked selected controls move. The pressed control anchors the delta, and its
        // start cell comes from its own layout so that deltas are whole cells.
        _dragItems = _vm.SelectedControls.Where(control => !control.IsLocked && !control.IsMouseDragLocked).ToList();
        _dragStart = e.GetPosition(Surface);
        (_dragStartCellRow, _dragStartCellColumn) = WebGridMetrics.SnapToCell(LayoutForControl(item), _dragStart.X, _dragStart.Y);
        _dragMoved = false;
        _resizing = false;
        if (e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
        {
            // Capturing to Surface routes the following move and release events to the surface
            // handlers, even after the pointer leaves the control.
            e.Pointer.Capture(Surface);
            Surface.Focus();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Moves canvas visuals only and leaves the model unchanged. For example, a start cell (2,3)
    /// and a current cell (4,1) give a delta of (+2,-2). A control at row 1, column 1 is then
    /// proposed at row 3, column Max(0,-1)=0.
    /// </summary>
    private void PreviewDragTo(Point current)
    {
        if (_dragItem is null || _vm is null || !_visuals.TryGetValue(_dragItem.Id, out var visual))
            return;
        var layout = LayoutForControl(_dragItem);
        var (cellRow, cellColumn) = WebGridMetrics.SnapToCell(layout, current.X, current.Y);
        var rowDelta = cellRow - _dragStartCellRow;
        var columnDelta = cellColumn - _dragStartCellColumn;
        foreach (var item in _dragItems)
        {
            if (!_visuals.TryGetValue(item.Id, out var itemVisual))
                continue;
            var proposed = new WebLayout.WebControlPlacement(
                _vm.CurrentBreakpoint,
                Math.Max(0, item.Row + rowDelta),
                Math.Max(0, item.Column + columnDelta),
                item.ColumnSpan,
                item.RowSpan,
                item.HeightMode);
            // When RowCapacityForControl returns a value, the proposal is clamped to that
            // capacity. A null result leaves the proposal unchanged.
            if (RowCapacityForControl(item) is { } proposedCapacity)
                proposed = WebLayout.WebLayoutCollisionResolver.ClampToRowCapacity(proposed, proposedCapacity);
            var rect = StretchForPlacement(layout, item, proposed);
            Canvas.SetLeft(itemVisual, rect.X);
            Canvas.SetTop(itemVisual, rect.Y);
        }
        UpdateDragLandingFeedback(layout, rowDelta, columnDelta);
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// Rebuilds the same proposals as the preview, but clamps each span to the breakpoint's column
    /// count, then hands them to the landing feedback.
    /// </summary>
    private void UpdateDragLandingFeedback(WebGridLayout layout, int rowDelta, int columnDelta)
    {
        if (_vm is null)
            return;
        var columnCount = WebLayout.WebBreakpointInfo.ColumnCount(_vm.CurrentBreakpoint);
        var requested = _dragItems.Select(item => WebLayout.WebLayoutCollisionResolver.ClampSpanToGrid(
            new WebLayout.WebControlPlacement(
                _vm.CurrentBreakpoint,
                Math.Max(0, item.Row + rowDelta),
                Math.Max(0, item.Column + columnDelta),
                item.ColumnSpan,
                item.RowSpan,
                item.HeightMode),
            columnCount)).ToList();

        UpdatePlacementLandingFeedback(layout, _dragItems, requested);
    }

    /// <summary>
    /// The items, requested and resolved lists stay index-aligned, so the entry at index i always
    /// refers to items[i].
    /// </summary>
    private void UpdatePlacementLandingFeedback(
        WebGridLayout layout,
        IReadOnlyList<WebDesignerItemViewModel> items,
        IReadOnlyList<WebLayout.WebControlPlacement> requested)
    {
        ClearDragLandingFeedback();
        if (_vm is null || _dragItem is null || items.Count == 0)
            return;

        var draggedIds = items.Select(item => item.Id).ToHashSet();
        // Blockers are every placement of each control in the anchor's surface that is not being
        // dragged. The null-forgiving operator assumes the anchor lies in a surface.
        var blockers = _vm.Document.FindContainingSurface(_dragItem.Id)!.Controls
            .Where(control => !draggedIds.Contains(control.Id))
            .SelectMany(control => control.Placements)
            .ToList();
        var resolved = WebLayout.WebLayoutCollisionResolver.ResolveBatchPlacements(
            requested,
            blockers,
            RowCapacityForControl(_dragItem));
        // The layout is swapped for one that includes the resolved placements, so the rectangles
        // below reflect where the controls would land.
        layout = WebGridMetrics.WithPlacements(
            layout,
            items.Select((item, index) => (item.Id, resolved[index])).ToDictionary(pair => pair.Id, pair => pair.Item2));

        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            if (item.Id == _dragItem.Id)
            {
                // Only the anchor control gets a measurement label.
                DrawDragMeasurement(layout, item, resolved[index]);
            }
            // A ghost is drawn only when the resolver moved a control to a different row.
            // Column-only changes and controls without a visual draw nothing.
            if (resolved[index].Row == requested[index].Row || !_visuals.ContainsKey(item.Id))
                continue;
            var rect = StretchForPlacement(layout, item, resolved[index]);
            var ghost = new Rectangle
            {
                Tag = DragLandingGhostTag,
                Width = rect.Width,
                Height = rect.Height,
                Stroke = GetStudioBrush("DesignerDragLandingBorder", Brushes.Gray),
                StrokeThickness = 1.5,
                Fill = GetStudioBrush("DesignerDragLandingFill", new SolidColorBrush(Colors.Gray, 0.08)),
                IsHitTestVisible = false
            };
            // Sets a dash pattern of 4 units on and 3 off, but only when the dash collection
            // exists.
            ghost.StrokeDashArray?.Add(4);
            ghost.StrokeDashArray?.Add(3);
            Canvas.SetLeft(ghost, rect.X);
            Canvas.SetTop(ghost, rect.Y);
            Surface.Children.Add(ghost);
            _dragLandingGhosts.Add(ghost);
        }
    }

    /// <summary>
    /// Runs before each redraw and at the end of a drag, so at most one set of ghosts and one label
    /// are on the canvas.
    /// </summary>
    private void ClearDragLandingFeedback()
    {
        foreach (var ghost in _dragLandingGhosts)
            Surface.Children.Remove(ghost);
        _dragLandingGhosts.Clear();
        ClearDragMeasurement();
    }

    /// <summary>
    /// During a resize that has not moved the row or column from the start, the label shows only
    /// the span, such as "Span 4 × 2". Otherwise it reads, for example, "Row 3, Column 0 · Span 4 ×
    /// 2".
    /// </summary>
    private void DrawDragMeasurement(
        WebGridLayout layout,
        WebDesignerItemViewModel item,
        WebLayout.WebControlPlacement placement)
    {
        if (!_showDragMeasurements)
            return;
        var span = $"Span {placement.ColumnSpan} × {placement.RowSpan}";
        var label = new TextBlock
        {
            Tag = DragMeasurementTag,
            Text = _resizing && placement.Row == _resizeStartPlacement.Row && placement.Column == _resizeStartPlacement.Column
                ? span
                : $"Row {placement.Row}, Column {placement.Column} · {span}",
            FontSize = 11,
            Foreground = GetStudioBrush("DesignerWindowTitleText", Brushes.Black),
            Background = GetStudioBrush("DesignerWindowBackground", Brushes.White),
            Padding = new Thickness(5, 2),
            IsHitTestVisible = false,
            ZIndex = 1,
        };
        Surface.Children.Add(label);
        // The label is added and measured first so that DesiredSize is known. It is placed 8 px
        // right of the rect and 4 px above it, clamped inside Surface. For example, with a Surface
        // width of 800, a label width of 120 and a rect right edge of 750, the left position of
        // 758 is clamped to 680.
        label.Measure(new Size(Surface.Width, Surface.Height));
        var rect = StretchForPlacement(layout, item, placement);
        Canvas.SetLeft(label, Math.Clamp(rect.X + rect.Width + 8, 0, Math.Max(0, Surface.Width - label.DesiredSize.Width)));
        Canvas.SetTop(label, Math.Clamp(rect.Y - 4, 0, Math.Max(0, Surface.Height - label.DesiredSize.Height)));
        _dragMeasurement = label;
    }

    private void ClearDragMeasurement()
    {
        if (_dragMeasurement is null)
            return;
        Surface.Children.Remove(_dragMeasurement);
        _dragMeasurement = null;
    }

    /// <summary>
    /// Starts a marquee only for a plain left press on the canvas itself or a Rectangle, not on
    /// control borders. Focus is taken before the source filter, so any press reaching here focuses
    /// the surface.
    /// </summary>
    private void OnSurfacePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_isTabOrderModeActive)
            return;
        if (_vm is null)
            return;
        Surface.Focus();
        if (e.Source is not Canvas and not Rectangle)
            return;
        if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
            return;
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
            return;

        _vm.ClearSelection();
        UpdateSelectionVisuals();
        _isMarqueeSelecting = true;
        _marqueeStart = e.GetPosition(Surface);
        _marqueeVisual = new Border
        {
            Tag = MarqueeSelectionTag,
            Width = 0,
            Height = 0,
            BorderBrush = GetStudioBrush("DesignerSelectionBorder", Brushes.Blue),
            BorderThickness = new Thickness(1),
            Background = GetStudioBrush("DesignerSelectionFill", new SolidColorBrush(Colors.CornflowerBlue, 0.15)),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_marqueeVisual, _marqueeStart.X);
        Canvas.SetTop(_marqueeVisual, _marqueeStart.Y);
        Surface.Children.Add(_marqueeVisual);
        e.Pointer.Capture(Surface);
        e.Handled = true;
    }

    /// <summary>
    /// Moves are routed in priority order: marquee, then resize, then drag. Each route ignores
    /// moves without the left button held.
    /// </summary>
    private void OnSurfacePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_vm is null)
            return;
        if (_isMarqueeSelecting && _marqueeVisual is not null)
        {
            if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
                return;
            UpdateMarqueeSelection(e.GetPosition(Surface));
            e.Handled = true;
            return;
        }
        if (_resizing)
        {
            if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
                return;
            PreviewResizeTo(e.GetPosition(Surface));
            e.Handled = true;
            return;
        }
        if (_dragItem is null)
            return;
        if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
            return;

        var current = e.GetPosition(Surface);
        var moved = current - _dragStart;
        // A drag starts only once the pointer moves at least 4 px on either axis. After that,
        // _dragMoved stays true, so returning near the start keeps previewing.
        if (!_dragMoved && Math.Abs(moved.X) < 4 && Math.Abs(moved.Y) < 4)
            return;
        _dragMoved = true;
        PreviewDragTo(current);
        e.Handled = true;
    }

    /// <summary>
    /// Drag state is cleared before the _dragMoved check, so a plain click also ends the drag. The
    /// commit uses the cell delta at release, not the preview's resolved positions, and the queued
    /// rebuild redraws from the model.
    /// </summary>
    private void OnSurfacePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_vm is null)
            return;
        if (_isMarqueeSelecting && _marqueeVisual is not null)
        {
            UpdateMarqueeSelection(e.GetPosition(Surface));
            EndMarqueeSelection();
            e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }
        if (_resizing)
        {
            CompleteResizeAt(e.GetPosition(Surface));
            e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }
        if (_dragItem is null)
            return;
        var item = _dragItem;
        _dragItem = null;
        _dragItems = new List<WebDesignerItemViewModel>();
        e.Pointer.Capture(null);
        if (!_dragMoved)
            return;
        var release = e.GetPosition(Surface);
        var (cellRow, cellColumn) = WebGridMetrics.SnapToCell(LayoutForControl(item), release.X, release.Y);
        var rowDelta = cellRow - _dragStartCellRow;
        var columnDelta = cellColumn - _dragStartCellColumn;
        if (rowDelta != 0 || columnDelta != 0)
            _vm.MoveSelectedByDelta(rowDelta, columnDelta, true);
        ClearDragLandingFeedback();
        QueueSurfaceRebuild();
        e.Handled = true;
    }

    /// <summary>
    /// Clears marquee, resize and drag state without committing, then rebuilds so any previewed
    /// positions are discarded.
    /// </summary>
    private void OnSurfacePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_isMarqueeSelecting)
            EndMarqueeSelection();
        if (!_resizing && _dragItem is null)
            return;
        _resizing = false;
        _dragItem = null;
        _dragItems = new List<WebDesignerItemViewModel>();
        _resizeStartPlacements = new Dictionary<Guid, WebLayout.WebControlPlacement>();
        _dragMoved = false;
        ClearDragLandingFeedback();
        QueueSurfaceRebuild();
    }

    /// <summary>
    /// Normalises the rectangle from two corners. For example, start (100,80) and current (40,120)
    /// give left 40, top 80, width 60 and height 40. Any visible control whose canvas bounds
    /// intersect the rectangle is selected, even if only partly covered.
    /// </summary>
    private void UpdateMarqueeSelection(Point current)
    {
        if (_vm is null || _marqueeVisual is null)
            return;
        var left = Math.Min(_marqueeStart.X, current.X);
        var top = Math.Min(_marqueeStart.Y, current.Y);
        var width = Math.Abs(current.X - _marqueeStart.X);
        var height = Math.Abs(current.Y - _marqueeStart.Y);
        var selectionBounds = new Rect(left, top, width, height);

        Canvas.SetLeft(_marqueeVisual, left);
        Canvas.SetTop(_marqueeVisual, top);
        _marqueeVisual.Width = width;
        _marqueeVisual.Height = height;

        var selected = _vm.Controls.Where(item =>
        {
            if (!_visuals.TryGetValue(item.Id, out var visual) || !visual.IsVisible)
                return false;
            var visualBounds = new Rect(Canvas.GetLeft(visual), Canvas.GetTop(visual), visual.Width, visual.Height);
            return selectionBounds.Intersects(visualBounds);
        }).ToList();

        // The selection is replaced only when its contents or order differ, which avoids repeated
        // selection updates on every move.
        if (!_vm.SelectedControls.SequenceEqual(selected))
            _vm.SetSelection(selected);
        UpdateSelectionVisuals();
    }

    private void EndMarqueeSelection()
    {
        if (_marqueeVisual is not null)
            Surface.Children.Remove(_marqueeVisual);
        _marqueeVisual = null;
        _isMarqueeSelecting = false;
    }

    /// <summary>
    /// When more than one unlocked control is selected, only left and right handles start a resize,
    /// and top or bottom handles are ignored.
    /// </summary>
    private void OnResizeHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || sender is not Border border || border.Tag is not ResizeHandleTag tag)
            return;
        if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
            return;
        var item = _vm.SelectedControls.FirstOrDefault(item => item.Id == tag.ControlId);
        if (_isTabOrderModeActive || item is null || item.IsLocked || item.IsMouseDragLocked ||
            (_vm.SelectedControls.Count(item => !item.IsLocked && !item.IsMouseDragLocked) > 1 &&
             tag.Edge is not (ResizeEdge.Left or ResizeEdge.Right)))
            return;
        _resizing = true;
        _dragItem = item;
        _resizeEdge = tag.Edge;
        // Takes a snapshot of the start placement at the current breakpoint for each unlocked
        // selected control. The indexer below succeeds because item was checked to be selected and
        // unlocked.
        _resizeStartPlacements = _vm.SelectedControls
            .Where(item => !item.IsLocked && !item.IsMouseDragLocked)
            .ToDictionary(item => item.Id, item => item.Model.GetPlacement(_vm.CurrentBreakpoint));
        _resizeStartPlacement = _resizeStartPlacements[item.Id];
        _dragStart = e.GetPosition(Surface);
        _dragMoved = false;
        e.Pointer.Capture(Surface);
        Surface.Focus();
        e.Handled = true;
    }
}
