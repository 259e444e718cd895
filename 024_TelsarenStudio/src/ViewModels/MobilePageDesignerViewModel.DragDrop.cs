/*
 * Maps a canvas point to an insertion target in the mobile page designer and then inserts a
 * Toolbox control there. ResolveDropTarget reads the evaluated editing arrangement and the
 * document. It tests nested containers in a fixed priority order and falls back to a position
 * among the chosen group's items. InsertDroppedControl routes the returned target to a helper.
 * Each helper sets an insertion target, calls AddControl, then clears the target, so the target
 * applies only to that one AddControl call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel
{
    /// <summary>
    /// Returns null when there is no arrangement or document, when the point lies outside the
    /// padded geometry, or when it falls on a local keyboard rectangle. Ids in excluded are never
    /// chosen as a container or as a before-anchor. The kind limits which container passes run.
    /// </summary>
    internal MobileDesignerInsertionTarget? ResolveDropTarget(double x,
        double y, ISet<Guid>? excluded = null,
        MobileDraggedKind kind = MobileDraggedKind.Leaf)
    {
        var arrangement = EvaluateEditingArrangement();
        if (arrangement is not null &&
            _document is not null &&
            Contains(arrangement.Geometry.Padded, x, y) &&
            !arrangement.Geometry.LocalKeyboard.Any(rectangle =>
                Contains(rectangle, x, y)))
        {
            // Substituting the shared empty set lets every later excluded.Contains call run
            // without null checks.
            excluded ??= NoExcludedIds;
            // In a Split arrangement the point picks a side by the secondary group's left edge;
            // with that edge at X=200, x=150 gives Primary. Otherwise Secondary is used only when
            // the primary group is null and the secondary exists.
            var group = arrangement.Arrangement == MobileLayoutArrangement.Split
                ? (x < arrangement.Secondary!.Bounds.X
                    ? MobileLayoutGroupSlot.Primary
                    : MobileLayoutGroupSlot.Secondary)
                : arrangement.Primary is null &&
                  arrangement.Secondary is not null
                    ? MobileLayoutGroupSlot.Secondary
                    : MobileLayoutGroupSlot.Primary;
            // Both groups' frames are built because the row-container pass searches both groups.
            // The placeholder pass and the final fallback use only the chosen group's frames.
            var primaryFrames = MobileRowAuthoring.GroupItemFrames(
                _document, arrangement, MobileLayoutGroupSlot.Primary);
            var secondaryFrames = MobileRowAuthoring.GroupItemFrames(
                _document, arrangement, MobileLayoutGroupSlot.Secondary);
            var frames = group == MobileLayoutGroupSlot.Primary
                ? primaryFrames
                : secondaryFrames;
            // Leaf enables all three flags. Row enables leaves and columns, and Column enables
            // rows.
            var allowsLeaves = kind is MobileDraggedKind.Leaf
                or MobileDraggedKind.Row;
            var allowsRows = kind is MobileDraggedKind.Leaf
                or MobileDraggedKind.Column;
            var allowsColumns = kind is MobileDraggedKind.Leaf
                or MobileDraggedKind.Row;
            if (allowsColumns || allowsRows || allowsLeaves)
            {
                // For each visible entry under the point, the nested cases are tested in this
                // order: a column with a parent row, a row inside a column, then a row inside an
                // expander. The first match returns, so the order of arrangement.Rows decides
                // which of several overlapping entries wins.
                foreach (var item in arrangement.Rows)
                {
                    if (item.VisibleBounds.IsEmpty ||
                        excluded.Contains(item.ControlId) ||
                        !Contains(item.VisibleBounds, x, y))
                    {
                        continue;
                    }
                    if (allowsColumns &&
                        _document.Columns.TryGetValue(item.ControlId,
                            out var column) &&
                        item.ParentRowId is not null)
                    {
                        // A locked column is skipped rather than rejected, so a later entry under
                        // the point can still match.
                        if (column.IsDesignerLocked)
                        {
                            continue;
                        }
                        // Column children are ordered vertically: the anchor is the first
                        // non-excluded child whose bottom lies below y. With child bottoms 40 and
                        // 90 and y=60, the second child is chosen; if none qualifies, the anchor
                        // stays null.
                        Guid? before = null;
                        foreach (var candidate in arrangement.Rows.Where(row =>
                            row.ParentRowId == column.Id))
                        {
                            if (excluded.Contains(candidate.ControlId))
                            {
                                continue;
                            }
                            if (candidate.VisibleBounds.Bottom > y)
                            {
                                before = candidate.ControlId;
                                break;
                            }
                        }
                        return new MobileDesignerInsertionTarget(
                            group, before, ColumnId: column.Id);
                    }
                    if (allowsRows &&
                        _document.Rows.TryGetValue(item.ControlId,
                            out var nestedRow) &&
                        item.ParentRowId is not null &&
                        _document.Columns.ContainsKey(
                            item.ParentRowId.Value))
                    {
                        if (nestedRow.IsDesignerLocked)
                        {
                            continue;
                        }
                        // Dragged rows and columns may enter only a row that accepts columns,
                        // while leaves skip this check.
                        if (kind != MobileDraggedKind.Leaf &&
                            !_document.RowAcceptsColumns(nestedRow.Id))
                        {
                            continue;
                        }
                        // Row children are ordered horizontally by their right edge. With child
                        // right edges 100 and 200 and x=150, the second child becomes the anchor.
                        Guid? before = null;
                        foreach (var candidate in arrangement.Rows.Where(
                            row => row.ParentRowId == nestedRow.Id))
                        {
                            if (excluded.Contains(candidate.ControlId))
                            {
                                continue;
                            }
                            if (candidate.VisibleBounds.Right > x)
                            {
                                before = candidate.ControlId;
                                break;
                            }
                        }
                        return new MobileDesignerInsertionTarget(
                            group, before, RowId: nestedRow.Id);
                    }
                    // Declared before the condition so the TryGetValue out argument has a
                    // variable. This case applies only to leaves dropped on a row whose parent is
                    // an expander control.
                    MobileLayoutControl? expandableControl = null;
                    if (kind == MobileDraggedKind.Leaf &&
                        _document.Rows.TryGetValue(item.ControlId,
                            out var expanderRow) &&
                        item.ParentRowId is not null &&
                        _document.Controls.TryGetValue(
                            item.ParentRowId.Value, out expandableControl) &&
                        expandableControl.IsExpander)
                    {
                        if (expanderRow.IsDesignerLocked)
                        {
                            continue;
                        }
                        Guid? before = null;
                        foreach (var candidate in arrangement.Rows.Where(
                            row => row.ParentRowId == expanderRow.Id))
                        {
                            if (excluded.Contains(candidate.ControlId))
                            {
                                continue;
                            }
                            if (candidate.VisibleBounds.Right > x)
                            {
                                before = candidate.ControlId;
                                break;
                            }
                        }
                        return new MobileDesignerInsertionTarget(
                            group, before, RowId: expanderRow.Id);
                    }
                }
                // This pass targets top-level, unlocked expanders under the point. Placeholder
                // rows inside the expander are not used as anchors.
                if (allowsLeaves)
                {
                    foreach (var item in arrangement.Rows)
                    {
                        if (item.ParentRowId is not null ||
                            item.VisibleBounds.IsEmpty ||
                            excluded.Contains(item.ControlId) ||
                            !Contains(item.VisibleBounds, x, y) ||
                            !_document.Controls.TryGetValue(item.ControlId,
                                out var expander) ||
                            !expander.IsExpander ||
                            expander.IsDesignerLocked)
                        {
                            continue;
                        }
                        Guid? before = null;
                        foreach (var candidate in arrangement.Rows.Where(row =>
                            row.ParentRowId == expander.Id &&
                            !row.IsPlaceholderRow))
                        {
                            if (excluded.Contains(candidate.ControlId))
                            {
                                continue;
                            }
                            if (candidate.VisibleBounds.Bottom > y)
                            {
                                before = candidate.ControlId;
                                break;
                            }
                        }
                        return new MobileDesignerInsertionTarget(
                            group, before, ExpanderId: expander.Id);
                    }
                }
                // Sections are top-level columns flagged IsSection. The anchor is the first
                // non-excluded child whose bottom is below y, or null.
                if (allowsColumns)
                {
                    foreach (var item in arrangement.Rows.Where(item =>
                        item.ParentRowId is null &&
                        !excluded.Contains(item.ControlId) &&
                        Contains(item.VisibleBounds, x, y) &&
                        _document.Columns.TryGetValue(item.ControlId,
                            out var section) &&
                        section.IsSection && !section.IsDesignerLocked))
                    {
                        var firstChild = arrangement.Rows.FirstOrDefault(child =>
                            child.ParentRowId == item.ControlId &&
                            !excluded.Contains(child.ControlId) &&
                            child.VisibleBounds.Bottom > y);
                        return new MobileDesignerInsertionTarget(
                            group, firstChild?.ControlId,
                            ColumnId: item.ControlId);
                    }
                }

                // Placeholder entries stand for empty containers, so they return a null anchor. A
                // column placeholder needs allowsColumns, and a row placeholder inside a column
                // accepts only leaves.
                foreach (var item in arrangement.Rows)
                {
                    if (!item.IsPlaceholderRow || excluded.Contains(item.ControlId) ||
                        item.VisibleBounds.IsEmpty ||
                        !Contains(item.VisibleBounds, x, y)) continue;
                    if (allowsColumns &&
                        _document.Columns.ContainsKey(item.ControlId) &&
                        !_document.Columns[item.ControlId].IsDesignerLocked)
                    {
                        return new MobileDesignerInsertionTarget(group, null,
                            ColumnId: item.ControlId);
                    }
                    if (kind == MobileDraggedKind.Leaf &&
                        _document.Rows.TryGetValue(item.ControlId,
                            out var emptyRow) &&
                        item.ParentRowId is not null &&
                        _document.Columns.ContainsKey(
                            item.ParentRowId.Value) &&
                        !emptyRow.IsDesignerLocked)
                    {
                        return new MobileDesignerInsertionTarget(
                            group, null, RowId: item.ControlId);
                    }
                }
            }

            // Row containers from both groups are searched with the chosen group first, so a
            // container in the pointed-at group wins an overlap.
            if (allowsRows)
            {
            var sourceGroup = group == MobileLayoutGroupSlot.Primary
                ? primaryFrames.Concat(secondaryFrames)
                : secondaryFrames.Concat(primaryFrames);
            // The footer row is added as a frame built from its visible bounds and is placed
            // first, so it is tested before any group container.
            if (_document.FooterRowId is { } footerId &&
                !excluded.Contains(footerId) &&
                arrangement.Rows.FirstOrDefault(row =>
                    row.ControlId == footerId) is { } footerRow)
            {
                sourceGroup = sourceGroup.Prepend(new MobileAuthoringItemFrame(
                    footerId, footerRow.VisibleBounds, true, false));
            }
            foreach (var frame in sourceGroup)
            {
                if (!frame.IsRowContainer || frame.IsPlaceholder ||
                    !Contains(frame.Frame, x, y)) continue;
                if (_document.Rows[frame.Id].IsDesignerLocked) continue;
                // A row that does not accept columns still takes leaves, but rejects dragged rows
                // and columns.
                if (!_document.RowAcceptsColumns(frame.Id) && kind != MobileDraggedKind.Leaf) continue;
                // Same right-edge ordering as the nested-row case, applied to the container's
                // direct children.
                Guid? before = null;
                foreach (var candidate in arrangement.Rows.Where(item =>
                    item.ParentRowId == frame.Id))
                {
                    if (excluded.Contains(candidate.ControlId)) continue;
                    if (candidate.VisibleBounds.Right > x)
                    {
                        before = candidate.ControlId;
                        break;
                    }
                }
                return new MobileDesignerInsertionTarget(group, before,
                    RowId: frame.Id);
            }
            // Placeholder row containers are matched only within the chosen group and get a null
            // anchor.
            foreach (var frame in frames)
            {
                if (!frame.IsRowContainer || !frame.IsPlaceholder ||
                    excluded.Contains(frame.Id) || !Contains(frame.Frame, x, y))
                    continue;
                return new MobileDesignerInsertionTarget(group, null,
                    RowId: frame.Id);
            }
            }

            // Fallback for a plain group drop: the anchor is the first non-empty, non-excluded
            // frame whose top is at or below y. With frame tops 0, 100 and 200 and y=150, the
            // frame at 200 is chosen; if none qualifies, the target carries only the group.
            Guid? targetId = null;
            foreach (var frame in frames)
            {
                if (frame.Frame.IsEmpty || excluded.Contains(frame.Id) ||
                    frame.Frame.Y < y) continue;
                targetId = frame.Id;
                break;
            }
            return new MobileDesignerInsertionTarget(group, targetId);
        }
        return null;
    }

    /// <summary>
    /// Inserts a Toolbox control at a canvas drop point with exact ordering.
    /// </summary>
    public bool InsertDroppedControl(string controlType, double x, double y)
    {
        // Timer controls skip drop resolution and go straight to AddControl, so the drop point has
        // no effect on them.
        if (controlType.Equals("Timer", StringComparison.OrdinalIgnoreCase))
        {
            return AddControl(controlType);
        }
        var kind = DraggedKindOf(controlType);
        // The kind derived from the control type limits which containers ResolveDropTarget may
        // return.
        var target = ResolveDropTarget(x, y, kind: kind);
        // A null target means the point was outside the editable canvas, so nothing is inserted.
        if (target is null) return false;
        // ResolveDropTarget sets at most one of ColumnId, RowId and ExpanderId on each target it
        // returns, so these checks never compete.
        if (target.ColumnId is { } columnId)
        {
            return InsertAtColumnTarget(columnId, target.BeforeControlId,
                controlType);
        }
        if (target.RowId is { } rowId)
        {
            return InsertAtRowTarget(rowId, target.BeforeControlId, controlType);
        }
        if (target.ExpanderId is { } expanderId)
        {
            return InsertAtExpanderTarget(expanderId,
                target.BeforeControlId, controlType);
        }
        // With no container id, the target is a position in the group itself, and BeforeControlId
        // orders the new control among the group's items.
        SetInsertionTarget(target.Group, target.BeforeControlId, null);
        var added = AddControl(controlType);
        ClearInsertionTarget();
        return added;
    }

    /// <summary>A resolved editing-arrangement Row insertion point.</summary>
    private bool InsertAtRowTarget(Guid rowId, Guid? beforeChildId,
        string controlType)
    {
        // The target is cleared whether or not AddControl succeeds, so a later AddControl call
        // does not reuse it.
        SetInsertionTarget(rowId, beforeChildId, null);
        var added = AddControl(controlType);
        ClearInsertionTarget();
        return added;
    }

    /// <summary>A resolved Column insertion point.</summary>
    private bool InsertAtColumnTarget(Guid columnId, Guid? beforeChildId,
        string controlType)
    {
        // columnTarget marks the id as a column rather than a row, so the same setter serves both
        // kinds of container.
        SetInsertionTarget(columnId, beforeChildId, null, columnTarget: true);
        var added = AddControl(controlType);
        ClearInsertionTarget();
        return added;
    }

    /// <summary>A resolved insertion point inside an editing-arrangement expander.</summary>
    private bool InsertAtExpanderTarget(Guid expanderId,
        Guid? beforeChildId, string controlType)
    {
        // Expanders use their own setter, but follow the same set, add, clear order.
        SetExpanderInsertionTarget(expanderId, beforeChildId, null);
        var added = AddControl(controlType);
        ClearInsertionTarget();
        return added;
    }

    /// <summary>
    /// Containment is half-open and an empty rectangle contains nothing. A point exactly on the
    /// right or bottom edge is outside, so two adjoining frames never both claim it.
    /// </summary>
    private static bool Contains(MobileLayoutRect rectangle, double x, double y)
    {
        return !rectangle.IsEmpty && x >= rectangle.X &&
            x < rectangle.Right && y >= rectangle.Y && y < rectangle.Bottom;
    }
}
