/*
 * Handles pointer-driven direct manipulation on the mobile page designer surface: a lasso
 * rectangle overlay, dragging the selection to reorder it, and resizing through edge handles. A
 * gesture runs as a small state machine kept in shared fields. A press either arms a pending
 * reorder or starts a resize, and it captures the pointer to the editor surface. Pointer moves
 * promote or update the gesture, and release or cancel commits or discards it and then frees
 * capture. Reorder drags ask the view model for a drop target on each move and commit only a
 * target judged valid, while resizes run a sizing preview that is ended before the final value is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using Markdown.Avalonia;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.ViewModels;
using static Telsaren.Studio.ViewModels.MobilePageDesignerViewModel;

namespace Telsaren.Studio.Views
{
    public sealed partial class MobilePageDesignerView : UserControl
    {
        private void DrawLasso()
        {
            // Nothing is drawn until a lasso start point exists. The Border is built once and
            // reused on later calls, and its brushes are bound to resources rather than set once.
            if (_lassoStart is null) return;
            if (_lasso is null)
            {
                _lasso = new Border { Name = "MobileSelectionLasso", IsHitTestVisible = false, BorderThickness = new Thickness(1) };
                _lasso.Bind(Border.BorderBrushProperty, _lasso.GetResourceObservable("DesignerSelectionBorder"));
                _lasso.Bind(Border.BackgroundProperty, _lasso.GetResourceObservable("DesignerSelectionFill"));
            }
            var bounds = LassoBounds;
            // On every call the reused border is moved and resized to the current LassoBounds
            // rectangle.
            Canvas.SetLeft(_lasso, bounds.X); Canvas.SetTop(_lasso, bounds.Y); _lasso.Width = bounds.Width; _lasso.Height = bounds.Height;
            // This runs again for each move, so the Contains check keeps the reused border from
            // being added to the surface twice.
            if (!_editorSurface.Children.Contains(_lasso)) _editorSurface.Children.Add(_lasso);
        }

        private void CancelLasso()
        {
            // Clearing the start point first makes any later DrawLasso call a no-op. Dropping the
            // overlay means the next lasso builds a fresh border.
            _lassoStart = null;
            if (_lasso is not null) _editorSurface.Children.Remove(_lasso);
            _lasso = null;
            // The field is cleared before capture is released, so anything raised by releasing
            // capture already sees no lasso pointer.
            var pointer = _lassoPointer; _lassoPointer = null;
            pointer?.Capture(null);
        }

        // MARK: Direct manipulation gestures

        private void ArmReorderDrag(Guid id, PointerPressedEventArgs args)
        {
            // No reorder is armed while an inspector edit is pending. The moving set stays empty
            // until the drag passes the move threshold and BeginReorderDrag fills it.
            if (_viewModel is null || _viewModel.HasPendingInspectorEdit) return;
            _gesture = GestureKind.ReorderPending;
            _gestureStart = args.GetPosition(_editorSurface);
            _gesturePointer = args.Pointer;
            _movingIds = new HashSet<Guid>();
            _reorderTarget = null;
            _reorderTargetValid = false;
            // Capture sends later moves and the release to the editor surface, even after the
            // pointer leaves the pressed element.
            args.Pointer.Capture(_editorSurface);
        }

        private void OnGesturePointerMoved(Object sender, PointerEventArgs args)
        {
            if (_gesture is GestureKind.None || _viewModel is null) return;
            var position = args.GetPosition(_editorSurface);
            switch (_gesture)
            {
                case GestureKind.ReorderPending:
                    // A pending reorder becomes a drag only once the pointer has moved 4 or more
                    // units on either axis. For example, starting at (100,100), a move to
                    // (103,102) stays pending, while a move to (104,100) starts the drag.
                    if (Math.Abs(position.X - _gestureStart.X) < 4
                        && Math.Abs(position.Y - _gestureStart.Y) < 4)
                    {
                        return;
                    }
                    // If the selection has nothing movable, the whole gesture is cancelled, which
                    // also frees pointer capture.
                    if (!BeginReorderDrag())
                    {
                        CancelDirectManipulation();
                        return;
                    }
                    UpdateReorderDrag(position);
                    break;
                case GestureKind.Reorder:
                    UpdateReorderDrag(position);
                    break;
                case GestureKind.Resize:
                    UpdateResizeDrag(position);
                    break;
            }
            // Moves that stay under the threshold return early and are left unhandled. Every other
            // move of an active gesture is marked handled.
            args.Handled = true;
        }

        private Boolean BeginReorderDrag()
        {
            // The ids returned by SelectionMovingItems are copied into the moving set. A false
            // result leaves the gesture pending and the state unchanged.
            var moving = _viewModel.SelectionMovingItems();
            if (moving.Count == 0) return false;
            _movingIds = new HashSet<Guid>(moving);
            _gesture = GestureKind.Reorder;
            return true;
        }

        private void UpdateReorderDrag(Point position)
        {
            var document = _viewModel.Document;
            if (document is null) { CancelDirectManipulation(); return; }
            // Each flag checks whether any moving id is a row, a non-section column, a section
            // column or an expander control.
            var draggedRows = document.Rows.Keys.Any(_movingIds.Contains);
            var draggedColumns = document.Columns.Values.Any(column => !column.IsSection && _movingIds.Contains(column.Id));
            var draggedSections = document.Columns.Values.Any(column => column.IsSection && _movingIds.Contains(column.Id));
            var draggedExpanders = document.Controls.Values.Any(control => control.IsExpander && _movingIds.Contains(control.Id));
            // Sections win over everything else. Any two of rows, columns and expanders gives
            // Mixed, and so does an expander alongside any other moving id. For example, one
            // expander plus one plain control has a count of 2 and gives Mixed. Otherwise the
            // single category found is used, falling back to Item.
            var kind = draggedSections
                ? MobileDraggedKind.Section
                : (draggedRows && draggedColumns)
                    || (draggedRows && draggedExpanders)
                    || (draggedColumns && draggedExpanders)
                    || (draggedExpanders && _movingIds.Count > 1)
                        ? MobileDraggedKind.Mixed
                        : draggedRows
                            ? MobileDraggedKind.Row
                            : draggedColumns
                                ? MobileDraggedKind.Column
                                : draggedExpanders
                                    ? MobileDraggedKind.Expander
                                    : MobileDraggedKind.Item;
            // The target and its validity are recomputed on every move, and Render redraws so the
            // caret follows the pointer.
            _reorderTarget = _viewModel.ResolveDropTarget(position.X, position.Y, _movingIds, kind);
            _reorderTargetValid = _reorderTarget is not null && _viewModel.CanMoveSelectionTo(_reorderTarget);
            Render();
        }

        private void OnGesturePointerReleased(Object sender, PointerReleasedEventArgs args)
        {
            if (_gesture is GestureKind.None) return;
            // State is copied into locals and reset before any commit. The final Render therefore
            // sees no gesture and draws no caret or badge.
            var gesture = _gesture;
            var target = _reorderTarget;
            var valid = _reorderTargetValid;
            _gesture = GestureKind.None;
            _reorderTarget = null;
            _reorderTargetValid = false;
            _movingIds = new HashSet<Guid>();
            var pointer = _gesturePointer;
            _gesturePointer = null;
            pointer?.Capture(null);
            args.Handled = true;
            // A ReorderPending gesture matches neither case, so a press and release under the
            // threshold only frees capture.
            switch (gesture)
            {
                case GestureKind.Reorder:
                    if (valid && target is not null)
                    {
                        Boolean moved;
                        // The target's ids are tried in the order column, expander, row. The first
                        // one set picks the move method, and the group move is used when none is
                        // set.
                        if (target.ColumnId is { } columnId) moved = _viewModel.MoveSelectionWithinColumn(columnId, target.BeforeControlId, target.AfterControlId);
                        else if (target.ExpanderId is { } expanderId) moved = _viewModel.MoveSelectionWithinExpander(expanderId, target.BeforeControlId, target.AfterControlId);
                        else if (target.RowId is { } rowId) moved = _viewModel.MoveSelectionWithinRow(rowId, target.BeforeControlId, target.AfterControlId);
                        else moved = _viewModel.MoveSelection(target.Group, target.BeforeControlId, target.AfterControlId);
                        // A rejected move reports the view model's rejection text in the main
                        // window's status bar, but only when that text is non-empty and a
                        // MainWindow ancestor has the host view model.
                        if (!moved && _viewModel.CommitRejection.Length > 0
                            && this.FindAncestorOfType<MainWindow>()?.DataContext is MainWindowViewModel host)
                        {
                            host.StatusText = _viewModel.CommitRejection;
                        }
                    }
                    break;
                case GestureKind.Resize:
                    CompleteResizeAt(args.GetPosition(_editorSurface));
                    break;
            }
            Render();
        }

        private void CompleteResizeAt(Point position)
        {
            var viewModel = _viewModel;
            // The preview is ended before the real value is committed.
            viewModel.EndSizingPreview();
            _resizeBadge = "";
            switch (_resizeEdge)
            {
                case MobileResizeEdge.Leading:
                case MobileResizeEdge.Trailing:
                    // Dragging a leading edge left grows the width, and dragging a trailing edge
                    // right grows it. For example, with a start width of 200 and a start X of 300,
                    // releasing at X 260 gives 240 on the leading edge and 160 on the trailing
                    // edge. Only a floor of 1 is applied here, not the badge's 44–1024 range.
                    var dragDelta = _resizeEdge == MobileResizeEdge.Leading
                        ? _gestureStart.X - position.X
                        : position.X - _gestureStart.X;
                    viewModel.SetSelectionPreferredWidth(Math.Max(1, _resizeStartWidth + dragDelta));
                    break;
                case MobileResizeEdge.Bottom:
                    // A bottom drag adds the vertical movement to the start height. Canvas
                    // controls get a preferred height by id, and anything else sets the
                    // selection's image maximum height.
                    var height = Math.Max(1, _resizeStartHeight + position.Y - _gestureStart.Y);
                    if (viewModel.Document?.Controls.TryGetValue(_resizeId, out var bottomControl) == true
                        && bottomControl.Type is MobileLayoutControlType.Canvas)
                    {
                        viewModel.SetCanvasPreferredHeight(_resizeId, height);
                        break;
                    }
                    viewModel.SetSelectionImageMaximumHeight(height);
                    break;
            }
        }

        private void CancelDirectManipulation()
        {
            // Without an active gesture this does nothing. Only a resize began a sizing preview,
            // so only a resize ends one here.
            if (_gesture == GestureKind.None) return;
            var resizing = _gesture == GestureKind.Resize;
            _gesture = GestureKind.None;
            _reorderTarget = null;
            _reorderTargetValid = false;
            _movingIds = new HashSet<Guid>();
            _resizeBadge = "";
            var pointer = _gesturePointer;
            _gesturePointer = null;
            pointer?.Capture(null);
            if (resizing) _viewModel?.EndSizingPreview();
            Render();
        }

        private void OnResizeHandlePointerPressed(Object sender, PointerPressedEventArgs args)
        {
            // The press is ignored unless it comes from a Border tagged with a resize handle, uses
            // the left button, has no pending inspector edit and has a document loaded.
            if (_viewModel is null || sender is not Border border || border.Tag is not MobileResizeHandleTag handle
                || !args.GetCurrentPoint(_editorSurface).Properties.IsLeftButtonPressed
                || _viewModel.HasPendingInspectorEdit
                || _viewModel.Document is not { } document) return;
            var selected = _viewModel.Session.SelectedControlIds;
            // A bottom handle works only when its control is the sole selection. A side handle
            // first selects its control if that control is not already selected, then re-reads the
            // selection.
            if (handle.Edge is MobileResizeEdge.Bottom)
            {
                if (selected.Count != 1 || selected[0] != handle.ControlId) return;
            }
            else if (!selected.Contains(handle.ControlId))
            {
                _viewModel.SelectControl(handle.ControlId);
                selected = _viewModel.Session.SelectedControlIds;
            }
            // Resizing is refused if any selected id is a row or column, or if any selected
            // control is designer-locked.
            if (selected.Any(id => document.Rows.ContainsKey(id) || document.Columns.ContainsKey(id))
                || selected.Any(id => document.Controls.TryGetValue(id, out var control) && control.IsDesignerLocked))
            {
                return;
            }
            var arrangement = _viewModel.EvaluateEditingArrangement();
            // The start size comes from the handle control's arranged visible bounds. Nothing
            // starts if that control is missing from the arrangement or the preview cannot begin.
            var measured = arrangement?.Rows.FirstOrDefault(row => row.ControlId == handle.ControlId);
            if (measured is null || !_viewModel.BeginSizingPreview()) return;
            _gesture = GestureKind.Resize;
            _resizeEdge = handle.Edge;
            _resizeId = handle.ControlId;
            // ToArray takes a copy, so later selection changes do not alter the set being resized.
            // The width preview applies to all of these ids.
            _resizeIds = selected.ToArray();
            _resizeStartWidth = measured.VisibleBounds.Width;
            _resizeStartHeight = measured.VisibleBounds.Height;
            _gestureStart = args.GetPosition(_editorSurface);
            _gesturePointer = args.Pointer;
            _resizeBadge = "";
            args.Pointer.Capture(_editorSurface);
            args.Handled = true;
        }

        private void UpdateResizeDrag(Point position)
        {
            var viewModel = _viewModel;
            switch (_resizeEdge)
            {
                case MobileResizeEdge.Leading:
                case MobileResizeEdge.Trailing:
                    // The same delta rule as CompleteResizeAt is used here. The preview keeps only
                    // the floor of 1, while the badge rounds and clamps to 44–1024; a width of 20
                    // therefore previews as 20 but shows "44 pt".
                    var dragDelta = _resizeEdge == MobileResizeEdge.Leading
                        ? _gestureStart.X - position.X
                        : position.X - _gestureStart.X;
                    var width = Math.Max(1, _resizeStartWidth + dragDelta);
                    viewModel.UpdateSizingPreviewWidth(_resizeIds, width);
                    _resizeBadge = $"{Math.Clamp(Math.Round(width), 44, 1024)} pt";
                    break;
                case MobileResizeEdge.Bottom:
                    var height = Math.Max(1, _resizeStartHeight + position.Y - _gestureStart.Y);
                    var display = Math.Clamp(Math.Round(height), 44, 1024);
                    // The canvas test matches the one in CompleteResizeAt, so the preview and the
                    // commit change the same property. The "max" prefix marks an image maximum
                    // height rather than a fixed height.
                    Boolean isCanvas = viewModel.Document?.Controls.TryGetValue(_resizeId, out var resizedControl) == true
                        && resizedControl.Type is MobileLayoutControlType.Canvas;
                    if (isCanvas)
                    {
                        viewModel.UpdateSizingPreviewCanvasHeight(_resizeId, height);
                        _resizeBadge = $"{display} pt";
                    }
                    else
                    {
                        viewModel.UpdateSizingPreviewImageMaximumHeight(_resizeId, height);
                        _resizeBadge = $"max {display} pt";
                    }
                    break;
            }
            // The badge is anchored at the current pointer position.
            _resizeBadgeAnchor = position;
            Render();
        }

        private void DrawDirectManipulation(MobileArrangementResult result)
        {
            if (_viewModel is null || _viewModel.Document is not { } document) return;
            // A caret is drawn for a valid reorder target, or otherwise for an active palette drag
            // target. The badge is drawn only during a resize and only while it has text.
            if (_gesture == GestureKind.Reorder && _reorderTargetValid && _reorderTarget is { } target)
            {
                DrawInsertionCaret(result, document, target);
            }
            else if (_paletteDragActive && _paletteTarget is { } paletteTarget)
            {
                DrawInsertionCaret(result, document, paletteTarget);
            }
            if (_gesture == GestureKind.Resize && _resizeBadge.Length > 0) DrawResizeBadge();
        }

        private void DrawInsertionCaret(MobileArrangementResult result, MobileLayoutDocument document,
            MobileDesignerInsertionTarget target)
        {
            // horizontal is true only for right-to-left scenarios, where the row caret sits on the
            // cell's right edge instead of its left.
            var horizontal = _viewModel.EditingScenario.Direction is MobileLayoutDirection.RightToLeft;
            MobileLayoutRect caret;
            if (target.ColumnId is { } columnId)
            {
                var children = result.Rows.Where(row => row.ParentRowId == columnId).ToArray();
                if (children.Length == 0) return;
                // The caret sits at the top of the target child, falling back to the first child
                // when no id is given or the id is not found. It spans all children plus 1 on each
                // side. For example, children from X 10 to right 110 with a top of 50 give
                // (9,49,102,2).
                var before = target.BeforeControlId is { } beforeId
                    ? children.FirstOrDefault(child => child.ControlId == beforeId)?.VisibleBounds ?? children[0].VisibleBounds
                    : children[0].VisibleBounds;
                var minX = children.Min(child => child.VisibleBounds.X);
                var maximumX = children.Max(child => child.VisibleBounds.Right);
                caret = new MobileLayoutRect(minX - 1, before.Y - 1, maximumX - minX + 2, 2);
            }
            else if (target.ExpanderId is { } expanderId)
            {
                var children = result.Rows.Where(row => row.ParentRowId == expanderId).ToArray();
                if (children.Length == 0) return;
                var before = target.BeforeControlId is { } beforeId
                    ? children.FirstOrDefault(child => child.ControlId == beforeId)?.VisibleBounds ?? children[0].VisibleBounds
                    : children[0].VisibleBounds;
                var minX = children.Min(child => child.VisibleBounds.X);
                var maximumX = children.Max(child => child.VisibleBounds.Right);
                caret = new MobileLayoutRect(minX - 1, before.Y - 1, maximumX - minX + 2, 2);
            }
            else if (target.RowId is { } rowId)
            {
                // Rows get a vertical bar 2 wide at the cell's leading edge, spanning the cells'
                // height plus 2 above and below. For example, cells from Y 20 to 80 with cell X 30
                // in left-to-right give (29,18,2,64).
                var cells = result.Rows.Where(row => row.ParentRowId == rowId).ToArray();
                if (cells.Length == 0) return;
                var cell = target.BeforeControlId is { } cellId
                    ? cells.FirstOrDefault(candidate => candidate.ControlId == cellId)?.VisibleBounds ?? cells[0].VisibleBounds
                    : cells[0].VisibleBounds;
                var minY = cells.Min(candidate => candidate.VisibleBounds.Y);
                var maximumY = cells.Max(candidate => candidate.VisibleBounds.Bottom);
                var x = horizontal ? cell.Right : cell.X;
                caret = new MobileLayoutRect(x - 1, minY - 2, 2, maximumY - minY + 4);
            }
            else
            {
                // Group targets use the before frame's top, then the bottom of the last non-empty
                // frame, then the region's top. The caret spans the region's width, or the padded
                // geometry when the region is null.
                var geometry = MobileRowAuthoring.GroupItemFrames(document, result, target.Group);
                var region = target.Group == MobileRowRegionKind.Primary ? result.Primary : result.Secondary;
                var regionRect = region?.Bounds ?? result.Geometry.Padded;
                var before = target.BeforeControlId is { } beforeId
                    ? geometry.FirstOrDefault(frame => frame.Id == beforeId && !frame.Frame.IsEmpty)?.Frame
                    : null;
                var y = before?.Y ?? geometry.Where(frame => !frame.Frame.IsEmpty).LastOrDefault()?.Frame.Bottom ?? regionRect.Y;
                caret = new MobileLayoutRect(regionRect.X, y - 1, regionRect.Width, 2);
            }
            // A new caret Border is created on each call, and it is not hit-testable, so it never
            // intercepts the pointer.
            var box = new Border { Name = "MobileInsertionCaret", IsHitTestVisible = false };
            box.Bind(Border.BackgroundProperty, box.GetResourceObservable("DesignerSelectionBorder"));
            Place(_editorSurface, box, caret);
            _editorSurface.Children.Add(box);
        }
    }
}
