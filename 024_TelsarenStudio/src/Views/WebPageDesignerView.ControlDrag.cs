/*
 * Handles mouse-driven selection and drag preview for controls on the web page designer surface. A
 * left-button press on a control's border does one of four things: it assigns tab order, opens or
 * enters a container on double-click, stops at selection for locked controls, or records the drag
 * state and captures the pointer. The drag state is the clicked item, the unlocked selected items
 * and the start grid cell. During a drag, PreviewDragTo turns the pointer's cell offset from that
 * start cell into row and column deltas. It then previews one of three things: a drop into a
 * nested group-box slot, a full re-render when fill-remaining heights are involved, or a direct
 * move of each dragged visual. Landing ghosts and a measurement label serve as feedback, and
 * ClearDragLandingFeedback removes them before each redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views
{
    public partial class WebPageDesignerView : UserControl
    {
        /// <summary>
        /// Only left-button presses on a Border whose Tag is a designer item are handled; any other
        /// press returns without marking the event handled.
        /// </summary>
        private void OnControlPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (_vm is null || sender is not Border border
                || border.Tag is not WebDesignerItemViewModel clicked)
            {
                return;
            }
            if (!e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // Tab Order Mode: click to assign next tab number

            if (_isTabOrderModeActive)
            {
                if (_vm.IsTabOrderEligible(clicked))
                {
                    _vm.SelectHierarchyControl(clicked.Id);
                    _vm.AssignTabOrder(clicked.Id);
                }
                Surface.Focus();
                e.Handled = true;
                return;
            }

            // When the control lies in a surface other than the active one, it is selected through
            // the hierarchy, and clicked is replaced by the view model's SelectedControl so the
            // later steps act on what that selection left current.
            var containingSurface = _vm.Document.FindContainingSurface(clicked.Id);
            if (containingSurface != null && containingSurface.SlotId != _vm.ActiveSurfaceSlotId)
            {
                _vm.SelectHierarchyControl(clicked.Id);
                clicked = _vm.SelectedControl!;
            }

            // Ctrl or Cmd toggles membership. A plain click on a control that is already selected
            // leaves the multi-selection intact, so the whole group can be dragged together.
            if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
            {
                _vm.ToggleSelection(clicked);
            }
            else if (!_vm.SelectedControls.Contains(clicked))
            {
                _vm.SetSelection(new[] { clicked });
            }

            // A double-click never starts a drag. It first tries to open a container definition.
            // Failing that, controls with slots are entered as a surface and controls without
            // slots get their double-activation.
            if (e.ClickCount >= 2)
            {
                if (!_vm.OpenContainerDefinition(clicked))
                {
                    if (clicked.Model.Slots.Count > 0)
                    {
                        _vm.EnterSurface(clicked);
                    }
                    else
                    {
                        HandleControlDoubleActivation(clicked);
                    }
                }
                Surface.Focus();
                e.Handled = true;
                return;
            }

            // Locked or drag-locked controls can still be selected here, but they return before
            // any drag state is set.
            if (clicked.IsLocked || clicked.IsMouseDragLocked)
            {
                Surface.Focus();
                e.Handled = true;
                return;
            }

            // _dragItems excludes locked members of the selection, so they stay put while the
            // others move. The start cell is snapped in the clicked control's layout, and every
            // later delta is counted in cells from it.
            _dragItem = clicked;
            _dragItems = _vm.SelectedControls
                .Where(control => !control.IsLocked && !control.IsMouseDragLocked)
                .ToList();
            _dragStart = e.GetPosition(Surface);
            (_dragStartCellRow, _dragStartCellColumn) = WebGridMetrics.SnapToCell(LayoutForControl(clicked), _dragStart.X, _dragStart.Y);
            _dragMoved = false;
            _resizing = false;
            if (e.GetCurrentPoint(Surface).Properties.IsLeftButtonPressed)
            {
                e.Pointer.Capture(Surface);
                Surface.Focus();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Does nothing unless a drag is active and the clicked control has a rendered visual.
        /// </summary>
        private void PreviewDragTo(Point current)
        {
            if (_dragItem == null || _vm == null || !_visuals.ContainsKey(_dragItem.Id))
            {
                return;
            }

            // A valid group-box drop takes priority over every other preview. Otherwise any
            // nested-surface highlight left from an earlier move is hidden.
            var groupBoxDrop = FindGroupBoxDrop(current);
            if (groupBoxDrop is { } drop)
            {
                PreviewGroupBoxDrop(drop);
                return;
            }
            HideNestedSurfaceDropHighlight();

            var layout = LayoutForControl(_dragItem);
            // Example: with the start cell at row 2, column 3, a pointer snapping to row 4, column
            // 1 gives rowDelta 2 and columnDelta -2, which is applied to every dragged item.
            var (currentRow, currentColumn) = WebGridMetrics.SnapToCell(layout, current.X, current.Y);
            var rowDelta = currentRow - _dragStartCellRow;
            var columnDelta = currentColumn - _dragStartCellColumn;
            var requested = DragPlacements(rowDelta, columnDelta);
            // If the fitted path handled the preview, the per-visual moves below are skipped.
            if (PreviewFittedGesture(_dragItems!, requested))
            {
                return;
            }
            foreach (var item in _dragItems!)
            {
                if (_visuals.TryGetValue(item.Id, out var visual))
                {
                    var logical = item.Model.GetPlacement(_vm.CurrentBreakpoint);
                    var placement = ShiftDragPlacement(item, rowDelta, columnDelta);
                    // Row capacity is applied only when RowCapacityForControl returns a limit.
                    if (RowCapacityForControl(item) is { } rowLimit)
                    {
                        placement = WebLayoutCollisionResolver.ClampToRowCapacity(placement, rowLimit);
                    }
                    var rect = StretchForPlacement(layout, item, placement);
                    Canvas.SetLeft(visual, rect.X);
                    Canvas.SetTop(visual, rect.Y);
                    // A nonzero ZIndex marks a visual that PreviewGroupBoxDrop resized (it sets
                    // 1). Dragging back out restores the size from the control's stored placement
                    // and resets ZIndex to 0.
                    if (visual.ZIndex != 0)
                    {
                        var logicalRect = StretchForPlacement(layout, item, logical);
                        visual.Width = logicalRect.Width;
                        visual.Height = logicalRect.Height;
                        visual.ZIndex = 0;
                    }
                }
            }
            UpdatePlacementLandingFeedback(layout, _dragItems, requested);
            UpdateSelectionVisuals();
        }

        /// <summary>
        /// Keeps the stored placement for the current breakpoint but replaces its origin with the
        /// item's Row and Column plus the delta, floored at 0. For example, column 1 with delta -3
        /// becomes column 0.
        /// </summary>
        private WebControlPlacement ShiftDragPlacement(WebDesignerItemViewModel item, int rowDelta, int columnDelta)
        {
            var placement = item.Model.GetPlacement(_vm!.CurrentBreakpoint);
            return placement with
            {
                Row = Math.Max(0, item.Row + rowDelta),
                Column = Math.Max(0, item.Column + columnDelta),
            };
        }

        /// <summary>
        /// The result is in _dragItems order. Callers pair resolved placements with items by index,
        /// so that order must be kept.
        /// </summary>
        private List<WebControlPlacement> DragPlacements(int rowDelta, int columnDelta)
        {
            return _dragItems!
                .Select(item => WebLayoutCollisionResolver.ClampSpanToGrid(
                    ShiftDragPlacement(item, rowDelta, columnDelta),
                    _vm!.ColumnCount))
                .ToList();
        }

        /// <summary>
        /// Returns null unless the pointer is over a nested target with a slot id and
        /// ResolveGroupBoxDrop yields placements. The cell is snapped in the target's layout, but
        /// the deltas are still measured from the start cell taken in the original layout.
        /// </summary>
        private GroupBoxDrop? FindGroupBoxDrop(Point position)
        {
            if (FindNestedDropTarget(position) is not { SlotId: { } slotId } target)
            {
                return null;
            }

            var (row, column) = WebGridMetrics.SnapToCell(target.Layout, position.X, position.Y);
            var original = _dragItems!
                .Select(item => (item.Id, ShiftDragPlacement(item, row - _dragStartCellRow, column - _dragStartCellColumn)))
                .ToArray();
            var resolved = WebLayoutModelEditor.ResolveGroupBoxDrop(_vm!.Document, slotId, _vm.CurrentBreakpoint, original);
            return resolved is null
                ? null
                : new GroupBoxDrop(target, original.Select((item, index) => (item.Id, resolved[index])).ToArray());
        }

        private void PreviewGroupBoxDrop(GroupBoxDrop drop)
        {
            // A fitted-gesture render is still on screen, so the surface is rebuilt first to
            // discard it.
            if (_fittedGesturePlacements is not null)
            {
                RebuildSurface();
            }
            ClearDragLandingFeedback();
            ShowNestedSurfaceDropHighlight(drop.Target.Bounds);
            var target = drop.Target.Layout;
            // Clones of the dragged models, carrying the resolved placements, are appended after
            // the target's own controls. The layout then places them relative to the existing
            // content, and Skip over the target's count yields only the dragged rects.
            var controls = target.ControlRects.Select(rect => rect.Control).ToList();
            foreach (var (item, placement) in drop.Placements.Select((value, index) => (_dragItems![index], value)))
            {
                var clone = item.Model.DeepClone();
                clone.SetPlacement(placement.Placement);
                controls.Add(clone);
            }

            var layout = WebGridMetrics.ComputeLayout(
                controls,
                _vm!.CurrentBreakpoint,
                target.ContentLeft,
                target.ContentTop,
                target.ContentWidth,
                target.AvailableHeight);

            foreach (var rect in layout.ControlRects.Skip(target.ControlRects.Count))
            {
                // Each appended rect is matched to a visual by its control Id; rects without a
                // visual are left alone.
                if (!_visuals.TryGetValue(rect.Control.Id, out var visual))
                {
                    continue;
                }
                Canvas.SetLeft(visual, rect.X);
                Canvas.SetTop(visual, rect.Y);
                visual.Width = rect.Width;
                visual.Height = rect.Height;
                visual.ZIndex = 1;
            }

            // FirstOrDefault on a tuple returns a default whose Id is Guid.Empty when the clicked
            // item is absent, and in that case no measurement is drawn.
            var draggedPlacement = drop.Placements.FirstOrDefault(item => item.Id == _dragItem!.Id);
            if (draggedPlacement.Id != Guid.Empty)
            {
                DrawDragMeasurement(layout, _dragItem!, draggedPlacement.Placement);
            }
            UpdateSelectionVisuals();
        }

        /// <summary>
        /// Applies only when some dragged control or one of its descendants uses FillRemaining
        /// height at the current breakpoint. Such a move can change other controls' sizes, so the
        /// whole root surface is rendered with the resolved placements instead of moving single
        /// visuals.
        /// </summary>
        private bool PreviewFittedGesture(
            IReadOnlyList<WebDesignerItemViewModel> items,
            IReadOnlyList<WebControlPlacement> requested)
        {
            var breakpoint = _vm!.CurrentBreakpoint;
            if (!items.Any(item => item.Model.SelfAndDescendants().Any(
                    control => control.GetPlacement(breakpoint).HeightMode == WebHeightMode.FillRemaining)))
            {
                return false;
            }

            var resolved = ResolveLandingPlacements(items, requested);
            var changes = items
                .Select((item, index) => (item.Id, resolved[index]))
                .ToDictionary(pair => pair.Id, pair => pair.Item2);
            var previous = _fittedGesturePlacements;
            // When the resolved placements match the last preview exactly, nothing is redrawn, but
            // true is still returned so the caller skips its per-visual path.
            if (previous is not null && changes.Count == previous.Count && changes.All(change =>
                    previous.TryGetValue(change.Key, out var existing) && existing == change.Value))
            {
                return true;
            }
            _fittedGesturePlacements = changes;
            // Both maps are copied before RenderSurface and restored afterward, so they hold the
            // same entries after the preview as before it.
            var savedLayouts = _surfaceLayouts.ToArray();
            var savedRepresented = _representedSurfaceBounds.ToArray();
            RenderSurface(WebGridMetrics.WithPlacements(_surfaceLayouts[SurfaceKey(null)], changes));
            var previewItem = _dragItem!;
            DrawDragMeasurement(LayoutForControl(previewItem), previewItem, changes[previewItem.Id]);
            _surfaceLayouts.Clear();
            foreach (var pair in savedLayouts)
            {
                var (key, layout) = pair;
                _surfaceLayouts.Add(key, layout);
            }
            _representedSurfaceBounds.Clear();
            foreach (var pair in savedRepresented)
            {
                var (key, bounds) = pair;
                _representedSurfaceBounds.Add(key, bounds);
            }
            return true;
        }

        /// <summary>
        /// The resolver sees every Placements entry of each control in the dragged control's
        /// surface that is not itself being dragged. The row capacity comes from the clicked
        /// control, and results line up by index with requested.
        /// </summary>
        private IReadOnlyList<WebControlPlacement> ResolveLandingPlacements(
            IReadOnlyList<WebDesignerItemViewModel> items,
            IReadOnlyList<WebControlPlacement> requested)
        {
            var draggedIds = items.Select(item => item.Id).ToHashSet();
            var existing = _vm!.Document.FindContainingSurface(_dragItem!.Id)!.Controls
                .Where(control => !draggedIds.Contains(control.Id))
                .SelectMany(control => control.Placements)
                .ToList();
            return WebLayoutCollisionResolver.ResolveBatchPlacements(requested, existing, RowCapacityForControl(_dragItem!));
        }

        /// <summary>
        /// Redraws the measurement label for the clicked control and a ghost for each other item
        /// the resolver pushed to a new row, using a layout that already reflects the resolved
        /// placements.
        /// </summary>
        private void UpdatePlacementLandingFeedback(
            WebGridLayout layout,
            IReadOnlyList<WebDesignerItemViewModel> items,
            IReadOnlyList<WebControlPlacement> requested)
        {
            ClearDragLandingFeedback();
            if (_vm == null || _dragItem == null || items.Count == 0)
            {
                return;
            }

            var resolved = ResolveLandingPlacements(items, requested);
            layout = WebGridMetrics.WithPlacements(layout, items
                .Select((item, index) => (item.Id, resolved[index]))
                .ToDictionary(pair => pair.Id, pair => pair.Item2));

            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item.Id == _dragItem.Id)
                {
                    DrawDragMeasurement(layout, item, resolved[i]);
                }

                // A ghost is drawn only where the resolver changed the row. A changed column
                // alone, or an item with no visual, gets none.
                if (resolved[i].Row == requested[i].Row || !_visuals.ContainsKey(item.Id))
                {
                    continue;
                }

                var rect = StretchForPlacement(layout, item, resolved[i]);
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
                // The dash array may be null, hence the null-conditional; the pattern is 4 on and
                // 3 off.
                ghost.StrokeDashArray?.Add(4);
                ghost.StrokeDashArray?.Add(3);
                Canvas.SetLeft(ghost, rect.X);
                Canvas.SetTop(ghost, rect.Y);
                Surface.Children.Add(ghost);
                _dragLandingGhosts.Add(ghost);
            }
        }

        /// <summary>
        /// Removes all landing ghosts and the measurement label from the surface.
        /// </summary>
        private void ClearDragLandingFeedback()
        {
            foreach (var ghost in _dragLandingGhosts)
            {
                Surface.Children.Remove(ghost);
            }
            _dragLandingGhosts.Clear();
            ClearDragMeasurement();
        }

        private void DrawDragMeasurement(
            WebGridLayout layout,
            WebDesignerItemViewModel item,
            WebControlPlacement placement)
        {
            if (!_showDragMeasurements)
            {
                return;
            }
            // Example: a move to row 2, column 5 with spans 3 and 1 shows "Row 2, Column 5 · Span
            // 3 × 1"; a resize that keeps the origin shows only the span part.
            var span = $"Span {placement.ColumnSpan} × {placement.RowSpan}";
            // Resize reports Row or Column only when that origin changed.
            var text = _resizing && placement.Row == _resizeStartPlacement!.Value.Row && placement.Column == _resizeStartPlacement!.Value.Column
                ? span : $"Row {placement.Row}, Column {placement.Column} · {span}";
            var label = new TextBlock
            {
                Tag = DragMeasurementTag,
                Text = text,
                FontSize = 11,
                Foreground = GetStudioBrush("DesignerWindowTitleText", Brushes.Black),
                Background = GetStudioBrush("DesignerWindowBackground", Brushes.White),
                Padding = new Thickness(5, 2),
                IsHitTestVisible = false,
                ZIndex = 1
            };
            Surface.Children.Add(label);
            // The label is measured before placement so that its DesiredSize can be used in the
            // clamps below.
            label.Measure(new Size(Surface.Width, Surface.Height));
            var rect = StretchForPlacement(layout, item, placement);
            // Placed 8 px right of the control and 4 px above its top, then clamped inside the
            // surface; Math.Max keeps the upper bound at least 0 when the label is larger than the
            // surface.
            Canvas.SetLeft(label, Math.Clamp(rect.X + rect.Width + 8, 0, Math.Max(0, Surface.Width - label.DesiredSize.Width)));
            Canvas.SetTop(label, Math.Clamp(rect.Y - 4, 0, Math.Max(0, Surface.Height - label.DesiredSize.Height)));
            // Only this one label is tracked, and ClearDragMeasurement removes that one.
            _dragMeasurement = label;
        }

        private void ClearDragMeasurement()
        {
            if (_dragMeasurement == null)
            {
                return;
            }
            Surface.Children.Remove(_dragMeasurement);
            _dragMeasurement = null;
        }
    }
}
