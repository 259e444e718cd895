/*
 * Turns pointer gestures on the designer surface into selection, resize and move edits, and
 * highlights nested drop targets while a palette item is dragged over the surface. A press starts
 * one gesture by setting shared state (_isMarqueeSelecting with _marqueeVisual, or _resizing with
 * _dragItem and the start placements) and capturing the pointer. Moves then preview the gesture on
 * the existing visuals without touching the model. Release commits it through the view model and
 * queues a surface rebuild. Losing capture abandons the gesture without committing. Resize math
 * snaps the pointer to a grid cell, works out the primary control's new placement, and applies the
 * same deltas to every other unlocked selected control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    /// <summary>
    /// A marquee starts only when the press lands on the bare surface (a Canvas or Rectangle
    /// source) with the left button and without Control held. The old selection is cleared first,
    /// so the marquee alone decides what ends up selected.
    /// </summary>
    private void OnSurfacePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_isTabOrderModeActive)
        {
            return;
        }
        if (_vm is null)
        {
            return;
        }

        // Focus is taken before the source check, so any click outside tab-order mode, even one on
        // a control, gives the surface keyboard focus.
        Surface.Focus();

        if (e.Source is not Canvas && e.Source is not Avalonia.Controls.Shapes.Rectangle)
        {
            return;
        }

        if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Control-click on an empty area returns before ClearSelection, so the current selection
        // is kept.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        _vm.ClearSelection();
        UpdateSelectionVisuals();
        _isMarqueeSelecting = true;
        _marqueeStart = e.GetPosition(Surface);
        // The marquee starts at zero size at the press point. Hit testing is turned off so it
        // never becomes the source of later pointer events. The translucent fill is used only if
        // the theme has no DesignerSelectionFill brush.
        _marqueeVisual = new Border
        {
            Tag = MarqueeSelectionTag,
            Width = 0,
            Height = 0,
            BorderBrush = GetStudioBrush("DesignerSelectionBorder", Brushes.Blue),
            BorderThickness = new Thickness(1),
            Background = GetStudioBrush(
                "DesignerSelectionFill",
                new SolidColorBrush(Color.FromArgb(38, 100, 149, 237))),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_marqueeVisual, _marqueeStart.X);
        Canvas.SetTop(_marqueeVisual, _marqueeStart.Y);
        Surface.Children.Add(_marqueeVisual);
        // Capture keeps moves and the release arriving here even when the pointer leaves the
        // surface.
        e.Pointer.Capture(Surface);
        e.Handled = true;
    }

    /// <summary>
    /// Gestures are checked in the same order as on release: marquee, then resize, then item drag.
    /// Each one ignores moves once the left button is no longer held.
    /// </summary>
    private void OnSurfacePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        if (_isMarqueeSelecting && _marqueeVisual is not null)
        {
            if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
            {
                return;
            }

            UpdateMarqueeSelection(e.GetPosition(Surface));
            e.Handled = true;
            return;
        }

        if (_resizing)
        {
            if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
            {
                return;
            }

            PreviewResizeTo(e.GetPosition(Surface));
            e.Handled = true;
            return;
        }

        if (_dragItem is null)
        {
            return;
        }

        if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var current = e.GetPosition(Surface);
        var delta = current - _dragStart;
        // A drag starts only after the pointer travels 4 pixels on either axis; a delta of (3, -2)
        // is ignored. Once _dragMoved is set the threshold stops applying, so moving back near the
        // start still updates the preview.
        if (!_dragMoved && Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4)
        {
            return;
        }

        _dragMoved = true;
        PreviewDragTo(current);
        e.Handled = true;
    }

    private void OnSurfacePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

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
        {
            return;
        }

        var releasePoint = e.GetPosition(Surface);
        // The group box target is looked up before the drag state is cleared, and only for a real
        // drag. A plain click never drops into a group box.
        var groupBoxDrop = _dragMoved
            ? FindGroupBoxDrop(releasePoint)
            : null;
        // The item is copied to a local and the fields are cleared before capture is released, so
        // the capture-lost handler finds no active drag and does not reset or rebuild a second
        // time.
        var draggedItem = _dragItem;
        _dragItem = null;
        _dragItems = [];
        e.Pointer.Capture(null);
        HideNestedSurfaceDropHighlight();

        // A click without movement changes nothing in the model and queues no rebuild.
        if (!_dragMoved)
        {
            return;
        }

        if (groupBoxDrop is { } groupDrop)
        {
            _vm.DropControlsInGroupBox(
                groupDrop.Target.SlotId!.Value,
                groupDrop.Placements);
        }
        else
        {
            // The release point is snapped to a cell and compared with the cell where the drag
            // began. For example, a start of (2, 3) and a release at (4, 1) give rowDelta 2 and
            // columnDelta -2, which move every selected control. A zero delta skips the move.
            var (targetRow, targetColumn) =
                WebGridMetrics.SnapToCell(
                    LayoutForControl(draggedItem),
                    releasePoint.X,
                    releasePoint.Y);
            var rowDelta = targetRow - _dragStartCellRow;
            var columnDelta = targetColumn - _dragStartCellColumn;
            if (rowDelta != 0 || columnDelta != 0)
            {
                _vm.MoveSelectedByDelta(rowDelta, columnDelta, true);
            }
        }

        ClearDragLandingFeedback();
        // The rebuild runs even when nothing moved, so visuals shifted by the preview go back to
        // positions taken from the model.
        QueueSurfaceRebuild();

        e.Handled = true;
    }

    /// <summary>
    /// Losing capture abandons any gesture without committing it. The rebuild puts back visuals
    /// that the resize or drag preview had moved.
    /// </summary>
    private void OnSurfacePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_isMarqueeSelecting)
        {
            EndMarqueeSelection();
        }

        if (!_resizing && _dragItem is null)
        {
            return;
        }

        _resizing = false;
        _dragItem = null;
        _dragItems = [];
        _resizeStartPlacements = [];
        _dragMoved = false;
        ClearDragLandingFeedback();
        HideNestedSurfaceDropHighlight();
        QueueSurfaceRebuild();
    }

    /// <summary>
    /// The rectangle is normalised so dragging up or left works. A start of (100, 80) and a pointer
    /// at (60, 120) give left 60, top 80, width 40 and height 40. Any visible control whose visual
    /// overlaps it even partly is selected, in the order of _vm.Controls.
    /// </summary>
    private void UpdateMarqueeSelection(Point current)
    {
        if (_vm is null || _marqueeVisual is null)
        {
            return;
        }

        var left = Math.Min(_marqueeStart.X, current.X);
        var top = Math.Min(_marqueeStart.Y, current.Y);
        var width = Math.Abs(current.X - _marqueeStart.X);
        var height = Math.Abs(current.Y - _marqueeStart.Y);
        var selectionBounds = new Rect(left, top, width, height);

        Canvas.SetLeft(_marqueeVisual, left);
        Canvas.SetTop(_marqueeVisual, top);
        _marqueeVisual.Width = width;
        _marqueeVisual.Height = height;

        var selected = _vm.Controls
            .Where(item => _visuals.TryGetValue(item.Id, out var visual)
                && visual.IsVisible
                && selectionBounds.Intersects(new Rect(
                    Canvas.GetLeft(visual),
                    Canvas.GetTop(visual),
                    visual.Width,
                    visual.Height)))
            .ToList();

        // SetSelection is called only when the list changed, so small moves that keep the same
        // controls inside push no selection update.
        if (!_vm.SelectedControls.SequenceEqual(selected))
        {
            _vm.SetSelection(selected);
        }

        UpdateSelectionVisuals();
    }

    /// <summary>
    /// Release calls this before releasing capture and the capture-lost handler may call it again.
    /// A second call only resets the flags, because the visual reference is already null.
    /// </summary>
    private void EndMarqueeSelection()
    {
        if (_marqueeVisual is not null)
        {
            Surface.Children.Remove(_marqueeVisual);
        }

        _marqueeVisual = null;
        _isMarqueeSelecting = false;
    }

    /// <summary>
    /// The handle Border's Tag carries the control id and the edge being dragged. The control must
    /// be in the current selection, otherwise the press is ignored.
    /// </summary>
    private void OnResizeHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || sender is not Border { Tag: ResizeHandleTag tag })
        {
            return;
        }

        if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var item = _vm.SelectedControls.FirstOrDefault(item => item.Id == tag.ControlId);
        // Locked controls cannot be resized. When the height mode is FillRemaining, or more than one
        // resizable control is selected, only the Left and Right handles work.
        if (_isTabOrderModeActive
            || item is null
            || item.IsLocked
            || item.IsMouseDragLocked
            || ((item.HeightMode == WebHeightMode.FillRemaining
                    || _vm.SelectedControls.Count(item => !item.IsLocked && !item.IsMouseDragLocked) > 1)
                && tag.Edge is not (ResizeEdge.Left or ResizeEdge.Right)))
        {
            return;
        }

        _resizing = true;
        _dragItem = item;
        _resizeEdge = tag.Edge;
        // The start placements of every unlocked selected control at the current breakpoint are
        // taken once here. Each preview recomputes from this snapshot, not from the last preview,
        // so errors never build up. The primary item is always in it, because it passed the same
        // lock checks above.
        _resizeStartPlacements = _vm.SelectedControls
            .Where(item => !item.IsLocked && !item.IsMouseDragLocked)
            .ToDictionary(
                item => item.Id,
                item => item.Model.GetPlacement(_vm.CurrentBreakpoint));
        _resizeStartPlacement = _resizeStartPlacements[item.Id];
        _dragStart = e.GetPosition(Surface);
        _dragMoved = false;
        e.Pointer.Capture(Surface);
        Surface.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// If PreviewFittedGesture takes the gesture, only _dragMoved is set. Otherwise each moving
    /// visual is placed from a preview layout built with the new placements.
    /// </summary>
    private void PreviewResizeTo(Point current)
    {
        if (!_resizing || _vm is null || _dragItem is null)
        {
            return;
        }

        var layout = LayoutForControl(_dragItem);
        var placements = ResizedPlacements(
            layout,
            current,
            _resizeStartPlacement!.Value,
            _resizeEdge,
            _resizeStartPlacements,
            rowCapacity: RowCapacityForControl(_dragItem));
        var movingControls = _vm.SelectedControls
            .Where(item => placements.ContainsKey(item.Id))
            .ToArray();
        if (PreviewFittedGesture(
                movingControls,
                movingControls.Select(item => placements[item.Id]).ToArray()))
        {
            _dragMoved = true;
            return;
        }
        // The layout is rebuilt with every previewed placement, so row tops and heights reflect
        // the new spans before the visuals are positioned.
        var previewLayout = WebGridMetrics.WithPlacements(layout, placements);
        foreach (var item in _vm.SelectedControls)
        {
            if (_visuals.TryGetValue(item.Id, out var visual)
                && placements.TryGetValue(item.Id, out var preview))
            {
                var rect = StretchForPlacement(previewLayout, item, preview);
                Canvas.SetLeft(visual, rect.X);
                Canvas.SetTop(visual, rect.Y);
                visual.Width = rect.Width;
                visual.Height = rect.Height;
            }
        }

        // Measurement feedback covers only the controls that are being resized. With measurements
        // off, any earlier feedback is cleared.
        if (_showDragMeasurements)
        {
            var previewMovingControls = _vm.SelectedControls
                .Where(item => placements.ContainsKey(item.Id))
                .ToList();
            UpdatePlacementLandingFeedback(
                layout,
                previewMovingControls,
                previewMovingControls
                    .Select(item => placements[item.Id])
                    .ToList());
        }
        else
        {
            ClearDragLandingFeedback();
        }

        _dragMoved = true;
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// The commit recomputes the placements from the release point instead of reusing the last
    /// preview. When nothing moved, for example a click on a handle, the model is left alone.
    /// _resizing and _dragItem are cleared before the caller releases capture, so the capture-lost
    /// handler returns early.
    /// </summary>
    private void CompleteResizeAt(Point current)
    {
        if (!_resizing || _vm is null || _dragItem is null)
        {
            return;
        }

        var primaryItem = _dragItem;
        _resizing = false;
        _dragItem = null;
        ClearDragLandingFeedback();

        if (_dragMoved)
        {
            var placements = ResizedPlacements(
                LayoutForControl(primaryItem),
                current,
                _resizeStartPlacement!.Value,
                _resizeEdge,
                _resizeStartPlacements,
                rowCapacity: RowCapacityForControl(primaryItem));
            _vm.ResizeSelectedPlacements(placements, true);
            QueueSurfaceRebuild();
        }

        _resizeStartPlacements = [];
    }

    /// <summary>
    /// Only the primary control's placement comes from the pointer. Its change becomes four deltas
    /// that are applied to every original placement. For example, a primary at column 2 with span
    /// 3, dragged by its Right edge so its span becomes 5, gives columnSpanDelta 2, so another
    /// control at column 0 with span 2 grows to span 4. A non-null rowCapacity then clamps each
    /// result.
    /// </summary>
    private static Dictionary<Guid, WebControlPlacement> ResizedPlacements(
        WebGridLayout layout,
        Point current,
        WebControlPlacement source,
        ResizeEdge edge,
        IReadOnlyDictionary<Guid, WebControlPlacement> originals,
        int? rowCapacity = null)
    {
        var primaryPlacement = ResizedPlacement(layout, current, source, edge);
        var rowDelta = primaryPlacement.Row - source.Row;
        var columnDelta = primaryPlacement.Column - source.Column;
        var rowSpanDelta = primaryPlacement.RowSpan - source.RowSpan;
        var columnSpanDelta = primaryPlacement.ColumnSpan - source.ColumnSpan;
        return originals.ToDictionary(
            entry => entry.Key,
            entry => rowCapacity is { } capacity
                ? WebLayoutCollisionResolver.ClampToRowCapacity(
                    ResizePlacementByDelta(
                        layout,
                        entry.Value,
                        edge,
                        rowDelta,
                        columnDelta,
                        rowSpanDelta,
                        columnSpanDelta),
                    capacity)
                : ResizePlacementByDelta(
                    layout,
                    entry.Value,
                    edge,
                    rowDelta,
                    columnDelta,
                    rowSpanDelta,
                    columnSpanDelta));
    }

    /// <summary>
    /// Left-side edges keep the right edge fixed and clamp the new start between 0 and that edge,
    /// so the span never drops below 1. Column 4 with span 3 and columnDelta -5 becomes column 0
    /// with span 7. Right-side edges clamp the span between 1 and the columns left in the grid. Top
    /// edges mirror Left, while Bottom only keeps the row span at 1 or more.
    /// </summary>
    private static WebControlPlacement ResizePlacementByDelta(
        WebGridLayout layout,
        WebControlPlacement original,
        ResizeEdge edge,
        int rowDelta,
        int columnDelta,
        int rowSpanDelta,
        int columnSpanDelta)
    {
        var row = original.Row;
        var column = original.Column;
        var rowSpan = original.RowSpan;
        var columnSpan = original.ColumnSpan;

        if (edge is ResizeEdge.Left or ResizeEdge.TopLeft or ResizeEdge.BottomLeft)
        {
            var rightEdge = original.Column + original.ColumnSpan - 1;
            column = Math.Clamp(
                original.Column + columnDelta,
                0,
                rightEdge);
            columnSpan = rightEdge - column + 1;
        }
        else if (edge is ResizeEdge.Right or ResizeEdge.TopRight or ResizeEdge.BottomRight)
        {
            columnSpan = Math.Clamp(
                original.ColumnSpan + columnSpanDelta,
                1,
                layout.ColumnCount - original.Column);
        }

        if (edge is ResizeEdge.Top or ResizeEdge.TopLeft or ResizeEdge.TopRight)
        {
            var bottomEdge = original.Row + original.RowSpan - 1;
            row = Math.Clamp(
                original.Row + rowDelta,
                0,
                bottomEdge);
            rowSpan = bottomEdge - row + 1;
        }
        else if (edge is ResizeEdge.Bottom or ResizeEdge.BottomLeft or ResizeEdge.BottomRight)
        {
            rowSpan = Math.Max(1, original.RowSpan + rowSpanDelta);
        }

        return new WebControlPlacement(
                original.Breakpoint,
                row,
                column,
                columnSpan,
                rowSpan,
                original.HeightMode);
    }

    /// <summary>
    /// The snapped cell becomes the new position of the dragged edge, and the opposite edge stays
    /// fixed. On a Right edge with the control at column 2 in a 12-column grid, a pointer in column
    /// 7 gives span 6 and a pointer in column 0 gives span 1. On a Bottom edge the row span has no
    /// upper limit. Corner edges apply both rules.
    /// </summary>
    private static WebControlPlacement ResizedPlacement(
        WebGridLayout layout,
        Point current,
        WebControlPlacement original,
        ResizeEdge edge)
    {
        var (row, column) = WebGridMetrics.SnapToCell(layout, current.X, current.Y);
        var startRow = original.Row;
        var startColumn = original.Column;
        var rowSpan = original.RowSpan;
        var columnSpan = original.ColumnSpan;
        var rightEdge = original.Column + original.ColumnSpan - 1;
        var bottomEdge = original.Row + original.RowSpan - 1;

        if (edge is ResizeEdge.Left or ResizeEdge.TopLeft or ResizeEdge.BottomLeft)
        {
            startColumn = Math.Clamp(column, 0, rightEdge);
            columnSpan = rightEdge - startColumn + 1;
        }
        else if (edge is ResizeEdge.Right or ResizeEdge.TopRight or ResizeEdge.BottomRight)
        {
            columnSpan = Math.Clamp(
                column,
                original.Column,
                layout.ColumnCount - 1) - original.Column + 1;
        }

        if (edge is ResizeEdge.Top or ResizeEdge.TopLeft or ResizeEdge.TopRight)
        {
            startRow = Math.Clamp(row, 0, bottomEdge);
            rowSpan = bottomEdge - startRow + 1;
        }
        else if (edge is ResizeEdge.Bottom or ResizeEdge.BottomLeft or ResizeEdge.BottomRight)
        {
            rowSpan = Math.Max(original.Row, row) - original.Row + 1;
        }

        return new WebControlPlacement(
            original.Breakpoint,
            startRow,
            startColumn,
            columnSpan,
            rowSpan,
            original.HeightMode);
    }

    /// <summary>
    /// The resource is looked up under a concrete Light or Dark variant. The fallback is used when
    /// the key is missing or does not resolve to a brush.
    /// </summary>
    private IBrush GetStudioBrush(string key, IBrush fallback)
    {
        var themeVariant = ResolveStudioThemeVariant();
        if (this.TryFindResource(key, themeVariant, out var resource)
            && resource is IBrush brush)
        {
            return brush;
        }

        return fallback;
    }

    /// <summary>
    /// The control's own Light or Dark variant wins. If it has neither, the application's requested
    /// Light or Dark variant is used. Otherwise the result is Dark only when the application's
    /// actual variant is Dark, and Light in every other case.
    /// </summary>
    private ThemeVariant ResolveStudioThemeVariant()
    {
        if (ActualThemeVariant == ThemeVariant.Light
            || ActualThemeVariant == ThemeVariant.Dark)
        {
            return ActualThemeVariant;
        }

        var app = Application.Current;
        if (app?.RequestedThemeVariant == ThemeVariant.Light
            || app?.RequestedThemeVariant == ThemeVariant.Dark)
        {
            return app.RequestedThemeVariant;
        }

        return app?.ActualThemeVariant == ThemeVariant.Dark
            ? ThemeVariant.Dark
            : ThemeVariant.Light;
    }

    /// <summary>
    /// A control already in the layout keeps its rect when the placement is unchanged. Otherwise
    /// the whole layout is recomputed with just this placement replaced, so its neighbours' effect
    /// on row heights is kept. A control missing from the layout is measured straight from the
    /// grid: left and width from its columns, top and height from HeightLayout using its row, row
    /// span and height mode.
    /// </summary>
    private static WebGridControlRect StretchForPlacement(
        WebGridLayout layout,
        WebDesignerItemViewModel item,
        WebControlPlacement placement)
    {
        var existing = layout.ControlRects.FirstOrDefault(rect => rect.Control.Id == item.Id);
        if (existing is not null)
        {
            return existing.Placement == placement
                ? existing
                : WebGridMetrics.WithPlacements(layout, new Dictionary<Guid, WebControlPlacement>
                {
                    [item.Id] = placement
                }).ControlRects.First(rect => rect.Control.Id == item.Id);
        }

        var left = layout.ContentLeft + WebGridMetrics.XForColumn(placement.Column, layout.ColumnWidth);
        var width = WebGridMetrics.WidthForSpan(placement.ColumnSpan, layout.ColumnWidth);
        return new WebGridControlRect(
            item.Model,
            placement,
            left,
            layout.ContentTop + layout.HeightLayout.Top(placement.Row),
            width,
            layout.HeightLayout.Height(
                placement.Row,
                placement.RowSpan,
                placement.HeightMode));
    }

    /// <summary>
    /// Only palette payloads whose tag parses as a droppable type are accepted, with the Copy
    /// effect. Timer and AudioPlayer can be dropped but never show a nested highlight.
    /// </summary>
    private void OnSurfaceDragOver(object? sender, DragEventArgs e)
    {
        var controlTag = e.DataTransfer.TryGetValue(ControlTypeDragFormat);
        var controlType = ParseControlTypeTag(controlTag ?? "");
        if (string.IsNullOrEmpty(controlTag) || !IsPaletteDropType(controlType))
        {
            e.DragEffects = DragDropEffects.None;
            HideNestedSurfaceDropHighlight();
            return;
        }

        e.DragEffects = DragDropEffects.Copy;
        if (controlType.Equals("Timer", StringComparison.OrdinalIgnoreCase)
            || controlType == "AudioPlayer")
        {
            HideNestedSurfaceDropHighlight();
            return;
        }

        var target = ResolvePaletteDropTarget(e.GetPosition(Surface));
        // A slot id marks a nested surface, and only then is its bounds highlighted.
        if (target.SlotId is not null)
        {
            ShowNestedSurfaceDropHighlight(target.Bounds);
        }
        else
        {
            HideNestedSurfaceDropHighlight();
        }
    }

    /// <summary>
    /// Leaving the surface removes any nested highlight left over from the last drag-over.
    /// </summary>
    private void OnSurfaceDragLeave(object? sender, DragEventArgs e)
    {
        HideNestedSurfaceDropHighlight();
    }
}
