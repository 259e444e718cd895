/*
 * Commits finished drags, handles canvas keyboard shortcuts, opens context menus, routes
 * double-clicks, and snaps moving or resizing controls in the window designer. A drag ends in
 * HandleDragReparenting. It reads each selected control's canvas position, checks whether a child
 * host fully contains it, and stores either host-relative or top-level coordinates inside one
 * layout-edit scope. Snapping has two phases. BuildSnapTargets first fills _snapTargetsX and
 * _snapTargetsY from unselected visible controls and window margins. ApplyMoveSnap or
 * ApplyResizeSnap then compare the moving edges against those lists, fall back to an 8px grid, and
 * pass the matches to DrawSnapLines, which clears earlier guides before drawing.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Mouse / keyboard interaction for <see cref="WindowDesignerView"/>:
/// drag reparenting, keyboard shortcuts, snap-to-grid + snap-lines,
/// double-click-to-edit-event and the right-click context menus.
/// </summary>
public partial class WindowDesignerView
{
    /// <summary>
    /// FIX-148: Ends a drag by persisting the new container and position as one designer edit.
    /// </summary>
    private void HandleDragReparenting(ItemTabViewModel vm)
    {
        // Without a canvas there are no visuals to read dragged positions from, so nothing is
        // committed.
        if (_canvas == null) return;

        // Set when a control joins, leaves or stays inside a child host; after the loop it decides
        // whether visuals are rebuilt.
        var draggedContainer = false;
        // Because this is a using declaration, the scope is disposed when the method returns, so
        // RebuildControlVisuals below also runs inside the edit.
        using var _ = vm.BeginDesignerLayoutEdit();
        // The flag is lowered in finally, so it is cleared even if one of the property writes
        // throws.
        _isCommittingDragPlacement = true;
        try
        {
            // Iterates a copy of the selection, so parent changes made in the loop do not affect
            // the enumeration.
            foreach (var ctrl in vm.SelectedDesignerControls.ToList())
            {
                if (IsPointerLayoutLocked(ctrl)) continue;
                // Controls that have no recorded start position were not part of this drag and
                // keep their values.
                if (_dragStartPositions?.ContainsKey(ctrl) != true) continue;
                double rawX;
                double rawY;
                // A visual's Canvas.Left/Top already hold the dragged canvas position. Without a
                // visual, host-relative X/Y plus the host offset recorded at drag start give the
                // same coordinates. For example, X 10 with offset (100,50) gives raw (110,60).
                if (_controlVisuals.TryGetValue(ctrl, out var visual))
                {
                    rawX = Canvas.GetLeft(visual);
                    rawY = Canvas.GetTop(visual);
                }
                else
                {
                    var oldHostOffset = GetDragStartHostOffset(ctrl);
                    rawX = ctrl.X + oldHostOffset.X;
                    rawY = ctrl.Y + oldHostOffset.Y;
                }

                // The candidate rectangle is in canvas coordinates, so it can be compared directly
                // against host content bounds.
                var screenRect = new Rect(rawX, rawY, ctrl.Width, ctrl.Height);
                var foundHost = TryFindFullyContainingChildHost(vm, screenRect, ctrl, out var hostMatch);
                var movedToChild = foundHost ? hostMatch!.Control.Name : null;
                // With no host the panel index defaults to 0, matching the value written when a
                // control is detached.
                var newTabIndex = foundHost ? hostMatch!.PanelIndex : 0;
                var oldParent = ctrl.ParentControlName;

                if (movedToChild != null)
                {
                    // Converts canvas coordinates to host-relative ones by subtracting the host
                    // origin. With origin (100,50), raw (130,70) becomes X 30, Y 20.
                    var origin = GetDragReleaseCoordinateOrigin(ctrl, hostMatch!.Control, hostMatch.ContentBounds, newTabIndex);
                    ctrl.X = rawX - origin.X;
                    ctrl.Y = rawY - origin.Y;

                    // A different parent name (case-insensitive) or a different panel index counts
                    // as a reparent.
                    if (!string.Equals(oldParent, movedToChild, StringComparison.OrdinalIgnoreCase)
                        || ctrl.ParentTabIndex != newTabIndex)
                    {
                        ctrl.ParentControlName = movedToChild;
                        ctrl.ParentTabIndex = newTabIndex;
                        draggedContainer = true;
                    }
                    else
                    {
                        // A move that stays within the same host is also flagged, so hosted
                        // visuals are rebuilt at their new relative positions.
                        draggedContainer = true;
                    }
                }
                else
                {
                    // No containing host, so raw canvas coordinates become top-level X/Y.
                    ctrl.X = rawX;
                    ctrl.Y = rawY;
                    // A control that was hosted is detached by clearing its parent name and
                    // resetting its panel index to 0.
                    if (ctrl.IsHostedChild)
                    {
                        ctrl.ParentControlName = "";
                        ctrl.ParentTabIndex = 0;
                        draggedContainer = true;
                    }
                }
            }
        }
        finally
        {
            _isCommittingDragPlacement = false;
        }

        // Plain top-level moves skip the rebuild because their visuals already sit at the dragged
        // positions.
        if (draggedContainer)
        {
            RebuildControlVisuals(vm);
            UpdateSelectionVisuals(vm);
        }
    }

    /// <summary>
    /// When a control is released into the host and panel it started in, the offset recorded at
    /// drag start is reused, so converting back to relative coordinates exactly undoes the
    /// conversion used while dragging. Any other host gets its origin computed from the new content
    /// bounds.
    /// </summary>
    private Point GetDragReleaseCoordinateOrigin(
        DesignerControlViewModel control,
        DesignerControlViewModel newParentControl,
        Rect newContentBounds,
        int newTabIndex)
    {
        if (control.IsHostedChild
            && control.ParentControlName.Equals(newParentControl.Name, StringComparison.OrdinalIgnoreCase)
            && control.ParentTabIndex == newTabIndex
            && _dragStartHostOffsets != null
            && _dragStartHostOffsets.TryGetValue(control, out var oldOffset))
        {
            return oldOffset;
        }

        return GetChildHostCoordinateOrigin(newParentControl, newContentBounds);
    }

    /// <summary>
    /// Async void because clipboard access is awaited. Checks run in sequence and not all of them
    /// return, so one key can reach several branches. For example, Delete or Back falls through to
    /// the checks below, and Escape clears the selection only when scroll-box edit mode is not
    /// active.
    /// </summary>
    private async void OnCanvasKeyDown(object? sender, KeyEventArgs e)
    {
        // ScrollBox Edit Mode: Escape exits
        if (e.Key == Key.Escape && DataContext is ItemTabViewModel vmEnter
            && !string.IsNullOrEmpty(_activeScrollBoxName))
        {
            // Escape in scroll-box edit mode only leaves that mode and returns before the
            // selection-clearing Escape branch further down.
            ExitScrollBoxEditMode(vmEnter);
            e.Handled = true;
            return;
        }

        // Back deletes as well as Delete, but only when something is selected; otherwise the key
        // is left unhandled.
        if (e.Key is Key.Delete or Key.Back)
        {
            if (DataContext is ItemTabViewModel vm
                && vm.SelectedDesignerControls.Count > 0)
            {
                vm.DeleteSelectedDesignerControlCommand.Execute(null);
                e.Handled = true;
            }
        }

        // Cmd+D on macOS, Ctrl+D elsewhere — duplicate the selected controls.
        if (MainWindow.IsDuplicateGesture(e.Key, e.KeyModifiers, OperatingSystem.IsMacOS()))
        {
            // Visuals are redrawn only when the view model reports that something was duplicated.
            // The return runs either way, so a duplicate gesture never reaches the clipboard
            // block.
            if (DataContext is ItemTabViewModel vmDup
                && vmDup.DuplicateSelectedDesignerControls())
            {
                UpdateSelectionVisuals(vmDup);
                e.Handled = true;
            }
            return;
        }

        // Ctrl/Cmd+X (cut) / C (copy) / V (paste)
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0
            && (e.KeyModifiers & KeyModifiers.Alt) == 0)
        {
            // Control or Meta counts as the modifier, so both Ctrl and Cmd work; any Alt
            // combination is excluded.
            if (DataContext is ItemTabViewModel vmClip)
            {
                switch (e.Key)
                {
                    case Key.X:
                    {
                        // Cut deletes only after the text has been written to the clipboard. If
                        // there is no clipboard or no text, the selection stays.
                        var copy = vmClip.GetDesignerClipboardText();
                        var clipX = TopLevel.GetTopLevel(this)?.Clipboard;
                        if (clipX != null && copy != null)
                        {
                            await clipX.SetTextAsync(copy);
                            vmClip.DeleteSelectedDesignerControlCommand.Execute(null);
                            e.Handled = true;
                        }
                        break;
                    }
                    case Key.C:
                    {
                        var copy = vmClip.GetDesignerClipboardText();
                        var clipC = TopLevel.GetTopLevel(this)?.Clipboard;
                        if (clipC != null && copy != null)
                        {
                            await clipC.SetTextAsync(copy);
                            e.Handled = true;
                        }
                        break;
                    }
                    case Key.V:
                    {
                        var clipV = TopLevel.GetTopLevel(this)?.Clipboard;
                        // With no clipboard the paste receives null, and the view model's return
                        // value decides whether the key counts as handled.
                        var clipText = clipV is not null ? await clipV.TryGetTextAsync() : null;
                        if (vmClip.PasteDesignerClipboardTextIntoSelection(clipText))
                        {
                            e.Handled = true;
                        }
                        break;
                    }
                }
            }
            // Returns only when a clipboard action handled the key. Otherwise the same key
            // continues to the checks below, so Ctrl+A reaches select-all.
            if (e.Handled) return;
        }

        // Ctrl/Cmd+A — select all
        if (e.Key == Key.A && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            if (DataContext is ItemTabViewModel vm)
            {
                // Selects a copy of every designer control, non-visual ones included.
                vm.SetSelection(vm.DesignerControls.ToList());
                UpdateSelectionVisuals(vm);
                e.Handled = true;
            }
        }

        // Escape — clear selection
        if (e.Key == Key.Escape)
        {
            // Reached by Escape only when the scroll-box branch at the top did not return.
            if (DataContext is ItemTabViewModel vm)
            {
                vm.ClearSelection();
                UpdateSelectionVisuals(vm);
                e.Handled = true;
            }
        }

        // Arrow keys — nudge selected controls.
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            if (DataContext is ItemTabViewModel vm && vm.SelectedDesignerControls.Count > 0)
            {
                // Non-visual and locked controls are excluded. If none remain, the method returns
                // without marking the key handled.
                var nudge = vm.SelectedDesignerControls.Where(c => !c.IsNonVisual && !c.IsLocked).ToList();
                if (nudge.Count == 0) return;

                // Shift makes the step 5px instead of 1px; Shift+Left gives dx -5, dy 0.
                var step = (e.KeyModifiers & KeyModifiers.Shift) != 0 ? 5.0 : 1.0;
                var dx = 0.0;
                var dy = 0.0;
                switch (e.Key)
                {
                    case Key.Left: dx = -step; break;
                    case Key.Right: dx = step; break;
                    case Key.Up: dy = -step; break;
                    case Key.Down: dy = step; break;
                }

                // Positions are captured before the change, so a single undo action restores every
                // nudged control.
                var oldPositions = nudge.Select(c => (c, c.X, c.Y)).ToArray();
                using var _ = vm.BeginDesignerLayoutEdit();
                foreach (var ctrl in nudge)
                {
                    ctrl.X += dx;
                    ctrl.Y += dy;
                    if (_controlVisuals.TryGetValue(ctrl, out var visual))
                    {
                        // X/Y may be relative to a host, so the visual is placed through the
                        // absolute-position helper rather than from X/Y directly.
                        var (absX, absY) = GetControlAbsolutePosition(ctrl);
                        Canvas.SetLeft(visual, absX);
                        Canvas.SetTop(visual, absY);
                    }
                }
                UpdateSelectionVisuals(vm);
                // The undo action is pushed while the layout-edit scope is still open; the scope
                // is disposed when the method returns.
                vm.PushMoveUndoAction(oldPositions);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// FIX-89: Shows the context menu for an existing designer control.
    /// </summary>
    private void ShowControlContextMenu(ItemTabViewModel vm, DesignerControlViewModel control, Point position)
    {
        if (_canvas == null)
        {
            return;
        }

        // Attaches the menu to the canvas as its ContextMenu before opening it there, replacing
        // any menu set by an earlier call.
        var menu = CreateDesignerControlContextMenu(vm, control);
        _canvas.ContextMenu = menu;
        OpenDesignerContextMenu(menu, _canvas);
    }

    internal ContextMenu CreateDesignSurfaceContextMenu(ItemTabViewModel itemVm)
        => DesignerContextMenuFactory.CreateWorkspaceMenu(this, itemVm);

    private void ShowDesignSurfaceContextMenu(Control placementTarget)
    {
        if (DataContext is not ItemTabViewModel itemVm)
        {
            return;
        }

        // Replaces the placement target's ContextMenu on every call, so the menu always reflects
        // the current view model.
        var menu = CreateDesignSurfaceContextMenu(itemVm);
        placementTarget.ContextMenu = menu;
        OpenDesignerContextMenu(menu, placementTarget);
    }

    /// <summary>
    /// FIX-110: Shows the root context menu for the window itself (no designer
    /// control) built by <see cref="DesignerContextMenuFactory.CreateRootMenu"/>.
    /// </summary>
    private void ShowWindowContextMenu(Control placementTarget)
    {
        if (DataContext is not ItemTabViewModel itemVm)
        {
            return;
        }

        // Like the surface menu, the root menu is rebuilt and attached to the placement target
        // each time it is shown.
        var menu = DesignerContextMenuFactory.CreateRootMenu(this, itemVm, null);
        placementTarget.ContextMenu = menu;
        OpenDesignerContextMenu(menu, placementTarget);
    }

    // ================================================================
    // Double-click → open / focus code editor and navigate to event
    // ================================================================

    private async void OnCanvasDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ItemTabViewModel vm) return;
        if (_canvas == null) return;

        // Hit-testing uses canvas coordinates. A double-click on empty canvas returns without
        // marking the event handled.
        var pos = e.GetPosition(_canvas);
        var hit = HitTestControl(pos);
        if (hit == null) return;

        // Tear down any drag state before acting on the double-click.
        ResetControlDragState();

        // ScrollBox: double-click enters direct-edit mode (swap controls in-place)
        // instead of opening the code editor like other controls.
        // Only if we're not already in edit mode for this box.
        if (hit.BaseControlType.Equals("ScrollBox", StringComparison.OrdinalIgnoreCase)
            && !IsScrollBoxEditActive(hit))
        {
            EnterScrollBoxEditMode(vm, hit);
            e.Handled = true;
            return;
        }

        // Handled is set only after the awaited handler finishes.
        await DesignerContextMenuFactory.HandleControlDoubleClickAsync(this, vm, hit);
        e.Handled = true;
    }

    // ================================================================
    // Snap helpers — build targets, move/resize snapping, adornments
    // ================================================================

    private bool IsSnapEnabled() => PreferencesService.Load().SnapLinesEnabled;

    /// <summary>
    /// FIX-121: Populate snap targets from all controls except the selected
    /// ones, using visual absolute positions. Controls hidden in the designer
    /// or inside an inactive ScrollBox are skipped.
    /// </summary>
    private void BuildSnapTargets(DesignerControlViewModel? exclude)
    {
        // Both lists are cleared before the view-model check, so without a view model no targets
        // remain and nothing snaps.
        _snapTargetsX.Clear();
        _snapTargetsY.Clear();

        if (DataContext is not ItemTabViewModel vm) return;

        var selected = vm.SelectedDesignerControls;
        foreach (var ctrl in vm.DesignerControls)
        {
            // Selected controls are skipped so moving controls cannot snap to themselves.
            if (selected.Contains(ctrl)) continue;
            if (ctrl.IsNonVisual) continue;
            if (!IsControlVisibleInDesigner(ctrl, vm)) continue;
            if (IsInsideInactiveScrollBox(ctrl, vm)) continue;

            // Each control adds three targets per axis. A control at (40,10) sized 100x30 gives X
            // targets 40, 140 and 90, and Y targets 10, 40 and 25.
            var (absX, absY) = GetControlAbsolutePosition(ctrl);

            var left = absX;
            var top = absY;
            var right = absX + ctrl.Width;
            var bottom = absY + ctrl.Height;
            var cx = absX + ctrl.Width / 2.0;
            var cy = absY + ctrl.Height / 2.0;

            _snapTargetsX.Add(new SnapTarget(left, SnapEdge.Left, ctrl));
            _snapTargetsX.Add(new SnapTarget(right, SnapEdge.Right, ctrl));
            _snapTargetsX.Add(new SnapTarget(cx, SnapEdge.CentreX, ctrl));
            _snapTargetsY.Add(new SnapTarget(top, SnapEdge.Top, ctrl));
            _snapTargetsY.Add(new SnapTarget(bottom, SnapEdge.Bottom, ctrl));
            _snapTargetsY.Add(new SnapTarget(cy, SnapEdge.CentreY, ctrl));
        }

        // Window margin "targets" — 20px from each edge
        var winW = vm.DesignerWindowWidth;
        // Window targets sit 20px inside each edge; a 400-wide window adds X targets 20 and 380.
        var winH = vm.DesignerWindowHeight;
        _snapTargetsX.Add(new SnapTarget(20, SnapEdge.WindowLeft, null));
        _snapTargetsX.Add(new SnapTarget(winW - 20, SnapEdge.WindowRight, null));
        _snapTargetsY.Add(new SnapTarget(20, SnapEdge.WindowTop, null));
        _snapTargetsY.Add(new SnapTarget(winH - 20, SnapEdge.WindowBottom, null));
    }

    /// <summary>
    /// FIX-121: Apply snap to a MOVE operation. Snaps the proposed X/Y
    /// against all targets on both axes. Returns the snapped top-left.
    /// </summary>
    private void ApplyMoveSnap(double rawX, double rawY, double w, double h, out double finalX, out double finalY)
    {
        // Tests the moving rectangle's left, right and centre, so any of the three can snap the
        // control.
        double[] edgesX = [rawX, rawX + w, rawX + w / 2.0];
        double[] edgesY = [rawY, rawY + h, rawY + h / 2.0];

        var snapX = FindBestSnap(_snapTargetsX, edgesX, out var matchedX);
        var snapY = FindBestSnap(_snapTargetsY, edgesY, out var matchedY);

        // An axis with no snap falls back to an 8px grid, rounding midpoints to even. So rawX 13
        // becomes 16, 11 becomes 8, 12 becomes 16 and 20 becomes 16.
        finalX = snapX.Snapped ? snapX.Value : Math.Round(rawX / 8.0) * 8.0;
        finalY = snapY.Snapped ? snapY.Value : Math.Round(rawY / 8.0) * 8.0;

        // Passes the grid-rounded or snapped position. The matched list is empty for an axis that
        // did not snap, so no guide is drawn for it.
        DrawSnapLines(finalX, finalY, w, h, matchedX, matchedY);
    }

    /// <summary>
    /// FIX-121: Grid snap on resize skips the axis a handle does not move
    /// and sub-4px moves.
    /// </summary>
    private bool ShouldGridSnapResizeX(double dx)
    {
        // Top and Bottom handles never move X, so X is not grid-snapped for them. Moves under 4px
        // also skip the grid, so dx 3 returns false.
        if (_resizeCorner is ResizeCorner.Top or ResizeCorner.Bottom)
            return false;
        return Math.Abs(dx) >= 4;
    }

    /// <summary>
    /// Mirrors the X rule: Left and Right handles never change Y, and dy below 4 skips the grid.
    /// </summary>
    private bool ShouldGridSnapResizeY(double dy)
    {
        if (_resizeCorner is ResizeCorner.Left or ResizeCorner.Right)
            return false;
        return Math.Abs(dy) >= 4;
    }

    /// <summary>
    /// Clamps the size to the control's minimum. For handles that move the left or top edge, the
    /// position is recomputed from the fixed opposite edge so that edge stays put. With the right
    /// edge at 200, minimum width 50 and width 30, the result is width 50 and x 150.
    /// </summary>
    private static void EnforceControlResizeMinimum(
        DesignerControlViewModel control,
        ResizeCorner corner,
        double fixedRightEdge,
        double fixedBottomEdge,
        ref double x,
        ref double y,
        ref double width,
        ref double height)
    {
        var (minW, minH) = control.GetMinimumDesignerSize();

        if (width < minW)
        {
            width = minW;
            if (corner is ResizeCorner.TopLeft or ResizeCorner.BottomLeft or ResizeCorner.Left)
                x = fixedRightEdge - width;
        }

        if (height < minH)
        {
            height = minH;
            if (corner is ResizeCorner.TopLeft or ResizeCorner.TopRight or ResizeCorner.Top)
                y = fixedBottomEdge - height;
        }
    }

    /// <summary>
    /// Each handle snaps only the edges it moves. Trailing edges (right, bottom) change only the
    /// size; leading edges (left, top) change both position and size. The matched lists collect
    /// guides for DrawSnapLines.
    /// </summary>
    private void ApplyResizeSnap(
        DesignerControlViewModel control,
        double fixedRightEdge,
        double fixedBottomEdge,
        ref double x,
        ref double y,
        ref double w,
        ref double h,
        double dx,
        double dy)
    {
        var snappedX = false;
        var snappedY = false;
        var matchedX = new List<SnapTarget>();
        var matchedY = new List<SnapTarget>();

        switch (_resizeCorner)
        {
            case ResizeCorner.BottomRight:
                TrySnapEdge(_snapTargetsX, x + w, ref w, ref x, false, ref snappedX, matchedX);
                TrySnapEdge(_snapTargetsY, y + h, ref h, ref y, false, ref snappedY, matchedY);
                break;
            case ResizeCorner.BottomLeft:
                TrySnapEdge(_snapTargetsX, x, ref w, ref x, true, ref snappedX, matchedX);
                TrySnapEdge(_snapTargetsY, y + h, ref h, ref y, false, ref snappedY, matchedY);
                break;
            case ResizeCorner.TopRight:
                TrySnapEdge(_snapTargetsX, x + w, ref w, ref x, false, ref snappedX, matchedX);
                TrySnapEdge(_snapTargetsY, y, ref h, ref y, true, ref snappedY, matchedY);
                break;
            case ResizeCorner.TopLeft:
                TrySnapEdge(_snapTargetsX, x, ref w, ref x, true, ref snappedX, matchedX);
                TrySnapEdge(_snapTargetsY, y, ref h, ref y, true, ref snappedY, matchedY);
                break;
            case ResizeCorner.Top:
                TrySnapEdge(_snapTargetsY, y, ref h, ref y, true, ref snappedY, matchedY);
                break;
            case ResizeCorner.Bottom:
                TrySnapEdge(_snapTargetsY, y + h, ref h, ref y, false, ref snappedY, matchedY);
                break;
            case ResizeCorner.Left:
                TrySnapEdge(_snapTargetsX, x, ref w, ref x, true, ref snappedX, matchedX);
                break;
            case ResizeCorner.Right:
                TrySnapEdge(_snapTargetsX, x + w, ref w, ref x, false, ref snappedX, matchedX);
                break;
        }

        // Gate grid snap on dx/dy so it does not fight resize-snap adjustments.
        // Width/height floor of 8px prevents zero-sized controls.
        if (!snappedX && ShouldGridSnapResizeX(dx))
        {
            // The 8px floor keeps the grid from rounding a width to 0. A width of 29 becomes 32,
            // and 3 becomes 8.
            w = Math.Max(8.0, Math.Round(w / 8.0) * 8.0);
            if (_resizeCorner is ResizeCorner.TopLeft or ResizeCorner.BottomLeft or ResizeCorner.Left)
                x = Math.Round(x / 8.0) * 8.0;
        }
        if (!snappedY && ShouldGridSnapResizeY(dy))
        {
            h = Math.Max(8.0, Math.Round(h / 8.0) * 8.0);
            if (_resizeCorner is ResizeCorner.TopLeft or ResizeCorner.TopRight or ResizeCorner.Top)
                y = Math.Round(y / 8.0) * 8.0;
        }

        // The minimum is enforced after snapping and grid rounding, so neither can leave a control
        // smaller than its minimum.
        EnforceControlResizeMinimum(
            control,
            _resizeCorner,
            fixedRightEdge,
            fixedBottomEdge,
            ref x,
            ref y,
            ref w,
            ref h);

        // Guides are drawn for the final, clamped rectangle.
        DrawSnapLines(x, y, w, h, matchedX, matchedY);
    }

    /// <summary>
    /// FIX-121: Try to snap a single edge (leading or trailing) of the active
    /// resize to the closest target, adjusting the size (and, for a leading
    /// edge, the position) so the edge lands on it.
    /// </summary>
    private static void TrySnapEdge(
        List<SnapTarget> targets,
        double edgeValue,
        ref double size,
        ref double pos,
        bool isLeadingEdge,
        ref bool snapped,
        List<SnapTarget> matched)
    {
        // Starting at 7 keeps only targets closer than 7. A best distance between 6 and 7 is
        // remembered but then rejected by the 6px check below.
        var minDist = 7.0;
        var snapVal = edgeValue;

        foreach (var t in targets)
        {
            var d = Math.Abs(t.Value - edgeValue);
            if (d < minDist)
            {
                minDist = d;
                snapVal = t.Value;
            }
        }

        if (minDist <= 6.0)
        {
            // Example: a leading edge at 103 snapping to a target at 100 gives delta -3, so pos
            // falls by 3 and size grows by 3, keeping the trailing edge fixed. A trailing edge
            // would simply change size by delta.
            var delta = snapVal - edgeValue;
            if (isLeadingEdge)
            {
                pos += delta;
                size -= delta; // shrink or grow opposite edge
            }
            else
            {
                size += delta;
            }

            snapped = true;
            foreach (var t in targets)
            {
                // Every target within 0.5 of the chosen value is reported, so coinciding edges of
                // several controls each get a guide.
                if (Math.Abs(t.Value - snapVal) < 0.5) matched.Add(t);
            }
        }
    }

    /// <summary>Find the best snap among all edge candidates.</summary>
    private static SnapResult FindBestSnap(List<SnapTarget> targets, double[] edges, out List<SnapTarget> matched)
    {
        // Compares every edge against every target and keeps the first strictly closest pair. The
        // shift is applied to edges[0], so the returned value is always the new left or top,
        // whichever edge matched. With rawX 10 and width 100, a centre of 60 matching a target at
        // 63 gives adjust 3 and result 13.
        matched = new List<SnapTarget>();
        var bestDist = 7.0;
        var bestAdjust = 0.0;
        var bestSnapVal = 0.0;

        for (var ei = 0; ei < edges.Length; ei++)
        {
            foreach (var t in targets)
            {
                var dist = Math.Abs(t.Value - edges[ei]);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestAdjust = t.Value - edges[ei];
                    bestSnapVal = t.Value;
                }
            }
        }

        // Like TrySnapEdge, distances in the range from 6 to under 7 are considered but not
        // accepted.
        if (bestDist > 6.0)
            return new SnapResult(0, false, null);

        // Find all targets that match the best snap value
        foreach (var t in targets)
        {
            // Gathers all targets at the snapped value, not only the one that won.
            if (Math.Abs(t.Value - bestSnapVal) < 0.5)
                matched.Add(t);
        }

        return new SnapResult(edges[0] + bestAdjust, true, matched);
    }

    // ================================================================
    // Snap adornment drawing (pooled lines + measurement)
    // ================================================================

    /// <summary>Detach pooled snap lines and remove measurement adorners.</summary>
    private void ClearSnapLines()
    {
        // Without a canvas nothing was drawn, so there is nothing to remove.
        if (_canvas == null) return;

        // Detach pooled lines from the canvas
        foreach (var line in _snapLinePool)
        {
            // Pooled lines are only detached and kept for reuse, whereas measurement adorners are
            // removed and their list is emptied.
            if (_canvas.Children.Contains(line)) _canvas.Children.Remove(line);
        }

        // Remove measurement adorners
        foreach (var ad in _snapAdorners)
        {
            if (_canvas.Children.Contains(ad)) _canvas.Children.Remove(ad);
        }
        _snapAdorners.Clear();
    }

    /// <summary>
    /// Draw snap guides, measurement distances, and spacing gaps for the
    /// active move/resize. Snap lines come from a pool so they are not
    /// re-created during rapid mouse movement.
    /// </summary>
    private void DrawSnapLines(
        double ctrlX, double ctrlY, double ctrlW, double ctrlH,
        List<SnapTarget> matchedX, List<SnapTarget> matchedY)
    {
        // Clearing happens before the guards, so old guides disappear even when nothing new can be
        // drawn.
        ClearSnapLines();
        if (_canvas == null) return;
        if (DataContext is not ItemTabViewModel vm) return;

        var winH = vm.DesignerWindowHeight;
        var winW = vm.DesignerWindowWidth;
        // A single counter runs through both loops and DrawEqualSpacing, so each guide takes the
        // next pooled line instead of reusing one already placed.
        var lineIdx = 0;

        // Brushes from resource dictionary
        var snapBrush = GetBrush("DesignerSnapLine", Brushes.LimeGreen);
        var centreBrush = GetBrush("DesignerSnapLineCentre", Brushes.DodgerBlue);
        var spacingBrush = GetBrush("DesignerSnapLineSpacing", Brushes.Orange);

        // ---- Vertical guides (X axis) ----
        foreach (var t in matchedX)
        {
            // Centre matches use the centre brush with a 4-on/4-off dash; edge matches stay solid.
            var brush = t.Edge == SnapEdge.CentreX ? centreBrush : snapBrush;
            var line = GetOrCreateSnapLine(ref lineIdx);
            // Vertical guides span the full window height at the target's X.
            line.StartPoint = new Point(t.Value, 0);
            line.EndPoint = new Point(t.Value, winH);
            line.Stroke = brush;
            line.StrokeThickness = 1;
            // The dash array is always reassigned, because a pooled line may still carry the dash
            // from an earlier centre guide.
            line.StrokeDashArray = t.Edge == SnapEdge.CentreX
                ? new global::Avalonia.Collections.AvaloniaList<double> { 4, 4 }  // dashed for centre
                : null;
            // Guides are not hit-test visible, so they never capture pointer input meant for the
            // controls underneath.
            line.IsHitTestVisible = false;
            // The containment check keeps a pooled line from being added to the canvas twice.
            if (!_canvas.Children.Contains(line)) _canvas.Children.Add(line);
        }

        // ---- Horizontal guides (Y axis) ----
        foreach (var t in matchedY)
        {
            var brush = t.Edge == SnapEdge.CentreY ? centreBrush : snapBrush;
            var line = GetOrCreateSnapLine(ref lineIdx);
            // Horizontal guides span the full window width at the target's Y.
            line.StartPoint = new Point(0, t.Value);
            line.EndPoint = new Point(winW, t.Value);
            line.Stroke = brush;
            line.StrokeThickness = 1;
            line.StrokeDashArray = t.Edge == SnapEdge.CentreY
                ? new global::Avalonia.Collections.AvaloniaList<double> { 4, 4 }  // dashed for centre
                : null;
            line.IsHitTestVisible = false;
            // Same reattachment rule as for the vertical guides.
            if (!_canvas.Children.Contains(line)) _canvas.Children.Add(line);
        }

        // ---- Equal spacing indicators ----
        DrawEqualSpacing(ctrlX, ctrlY, ctrlW, ctrlH, vm, spacingBrush, ref lineIdx);

        // ---- Drag measurement ----
        DrawDragMeasurement(ctrlX, ctrlY, ctrlW, ctrlH);
    }
}
