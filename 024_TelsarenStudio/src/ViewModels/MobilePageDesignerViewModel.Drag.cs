/*
 * Maps a pointer position on the mobile page designer to an insertion target and inserts a palette
 * control there. ResolveDropTarget evaluates the current editing arrangement and rejects points
 * outside the padded area or over a keyboard rectangle. It then tries places to drop in a fixed
 * priority: nested columns, rows and expander rows under the point, top-level expanders,
 * placeholder rows, row container frames, group placeholders, and finally a plain position in the
 * chosen group. InsertDroppedControl turns that target into an insertion by setting it, calling
 * AddControl and clearing it again.
 */
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel
{
    /// <summary>
    /// Returns null when nothing can accept the drop, otherwise a target naming a group plus at
    /// most one container id and an optional child to insert before. The dragged kind decides which
    /// containers are eligible. Ids in excluded are skipped both as hit targets and as
    /// before-anchors.
    /// </summary>
    internal MobileDesignerInsertionTarget? ResolveDropTarget(
        double x,
        double y,
        ISet<Guid>? excluded = null,
        MobileDraggedKind kind = MobileDraggedKind.Leaf)
    {
        var layout = EvaluateEditingArrangement();
        // Without an evaluated arrangement or a loaded document there is no geometry to hit-test,
        // so the drop is rejected.
        if (layout is null || _document is null)
            return null;
        // A point over an on-screen keyboard rectangle is rejected even when it lies inside the
        // padded bounds.
        if (!Contains(layout.Geometry.Padded, x, y) ||
            layout.Geometry.LocalKeyboard.Any(rectangle => Contains(rectangle, x, y)))
            return null;
        // Substituting the shared empty set lets every later excluded.Contains call run without a
        // null check.
        excluded ??= NoExcludedIds;
        // Picks group index 0 (primary) or 1 (secondary). Side by side, a point left of the
        // secondary's left edge maps to 0; e.g. secondary at X=200 gives 0 for x=150 and 1 for
        // x=200. Otherwise 1 is chosen only when there is a secondary but no primary.
        var primary = layout.Arrangement != MobileLayoutArrangement.SideBySide
            ? layout.Primary is null && layout.Secondary is not null ? 1 : 0
            : x < layout.Secondary!.Bounds.X ? 0 : 1;
        // Both groups' frames are built because the row-container search below scans the hit group
        // first and then the other one.
        var primaryFrames = Studio.Models.MobileRowAuthoring.GroupItemFrames(
            _document,
            layout,
            MobileLayoutGroupSlot.Primary);
        var secondaryFrames = Studio.Models.MobileRowAuthoring.GroupItemFrames(
            _document,
            layout,
            MobileLayoutGroupSlot.Secondary);
        var group = primary == 0 ? primaryFrames : secondaryFrames;
        // Leaves can go anywhere; rows may enter columns and expanders; columns may only enter row
        // containers.
        var columnKind = kind is MobileDraggedKind.Leaf or MobileDraggedKind.Row;
        var rowKind = kind is MobileDraggedKind.Leaf or MobileDraggedKind.Column;
        var containerKind = kind is MobileDraggedKind.Leaf or MobileDraggedKind.Row;
        if (columnKind || rowKind || containerKind)
        {
            // Scans laid-out rows in layout order and returns on the first one that contains the
            // point and yields a target. An earlier row therefore wins over a later one with
            // overlapping bounds.
            foreach (var row in layout.Rows)
            {
                if (row.VisibleBounds.IsEmpty || excluded.Contains(row.ControlId) ||
                    !Contains(row.VisibleBounds, x, y))
                    continue;
                // Hit row is a column with a parent row: insert into the column, stacked
                // vertically.
                if (columnKind && _document.Columns.TryGetValue(row.ControlId, out var column) &&
                    row.ParentRowId is { } parent)
                {
                    if (column.IsDesignerLocked) continue;
                    Guid? before = null;
                    // Anchors before the first non-excluded child whose bottom lies below the
                    // pointer. With children ending at Y=40 and Y=90 and y=55, the second child is
                    // chosen. A pointer below them all leaves before null.
                    foreach (var sibling in layout.Rows.Where(row => row.ParentRowId == column.Id))
                    {
                        if (excluded.Contains(sibling.ControlId)) continue;
                        if (sibling.VisibleBounds.Bottom > y)
                        {
                            before = sibling.ControlId;
                            break;
                        }
                    }

                    return new MobileDesignerInsertionTarget(
                        primary == 0 ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary,
                        BeforeControlId: before,
                        BeforePlaceholderId: null,
                        ColumnId: column.Id);
                }

                // Hit row is a row nested directly in a column; such rows only accept leaves, so
                // any other kind moves on to the next row.
                if (rowKind && _document.Rows.TryGetValue(row.ControlId, out var nestedRow) &&
                    row.ParentRowId is { } parentColumn &&
                    _document.Columns.ContainsKey(parentColumn))
                {
                    if (nestedRow.IsDesignerLocked || kind != MobileDraggedKind.Leaf) continue;
                    Guid? beforeChild = null;
                    foreach (var child in layout.Rows.Where(
                        row => row.ParentRowId == nestedRow.Id))
                    {
                        if (excluded.Contains(child.ControlId)) continue;
                        // Children of a row flow horizontally, so the anchor is the first child
                        // whose right edge lies past the pointer's x.
                        if (child.VisibleBounds.Right > x)
                        {
                            beforeChild = child.ControlId;
                            break;
                        }
                    }

                    return new MobileDesignerInsertionTarget(
                        primary == 0 ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary,
                        BeforeControlId: beforeChild,
                        ExpanderId: null,
                        RowId: nestedRow.Id);
                }

                // A row owned by an expander control also accepts only leaves, anchored
                // horizontally like other rows.
                if (kind == MobileDraggedKind.Leaf &&
                    _document.Rows.TryGetValue(row.ControlId, out var expanderRow) &&
                    row.ParentRowId is { } owner &&
                    _document.Controls.TryGetValue(owner, out var expander) &&
                    expander.IsExpander && !expanderRow.IsDesignerLocked)
                {
                    Guid? beforeChild = null;
                    foreach (var child in layout.Rows.Where(
                        row => row.ParentRowId == expanderRow.Id))
                    {
                        if (excluded.Contains(child.ControlId)) continue;
                        if (child.VisibleBounds.Right > x)
                        {
                            beforeChild = child.ControlId;
                            break;
                        }
                    }

                    return new MobileDesignerInsertionTarget(
                        primary == 0 ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary,
                        BeforeControlId: beforeChild,
                        RowId: expanderRow.Id);
                }
            }

            if (containerKind)
            {
                foreach (var row in layout.Rows)
                {
                    // Only top-level rows that are unlocked expander controls qualify as
                    // containers here.
                    if (row.ParentRowId is not null || row.VisibleBounds.IsEmpty ||
                        excluded.Contains(row.ControlId) || !Contains(row.VisibleBounds, x, y) ||
                        !_document.Controls.TryGetValue(row.ControlId, out var expander) ||
                        !expander.IsExpander || expander.IsDesignerLocked)
                        continue;
                    Guid? beforeChild = null;
                    // Placeholder rows are left out as anchors, so a drop never lands before a
                    // placeholder.
                    foreach (var child in layout.Rows.Where(
                        row => row.ParentRowId == expander.Id && !row.IsPlaceholderRow))
                    {
                        if (excluded.Contains(child.ControlId)) continue;
                        if (child.VisibleBounds.Bottom > y)
                        {
                            beforeChild = child.ControlId;
                            break;
                        }
                    }

                    return new MobileDesignerInsertionTarget(
                        primary == 0 ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary,
                        BeforeControlId: beforeChild,
                        BeforePlaceholderId: null,
                        ExpanderId: expander.Id);
                }
            }
        }

        if (columnKind)
        {
            // Placeholder rows under the point: a column placeholder accepts leaves and rows, and
            // a placeholder for a row inside a column accepts only leaves.
            foreach (var placeholder in layout.Rows)
            {
                if (!placeholder.IsPlaceholderRow || excluded.Contains(placeholder.ControlId) ||
                    placeholder.VisibleBounds.IsEmpty ||
                    !Contains(placeholder.VisibleBounds, x, y))
                {
                    continue;
                }

                if (_document.Columns.ContainsKey(placeholder.ControlId) &&
                    !_document.Columns[placeholder.ControlId].IsDesignerLocked)
                {
                    return new MobileDesignerInsertionTarget(
                        primary == 0 ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary,
                        BeforeControlId: null,
                        BeforePlaceholderId: null,
                        ColumnId: placeholder.ControlId);
                }
                if (kind == MobileDraggedKind.Leaf &&
                    _document.Rows.TryGetValue(placeholder.ControlId, out var configuredRow) &&
                    placeholder.ParentRowId is { } placeholderOwner &&
                    _document.Columns.ContainsKey(placeholderOwner) &&
                    !configuredRow.IsDesignerLocked)
                {
                    return new MobileDesignerInsertionTarget(
                        primary == 0 ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary,
                        BeforeControlId: null,
                        BeforePlaceholderId: null,
                        RowId: placeholder.ControlId);
                }
            }
        }

        if (rowKind)
        {
            // Row container frames from the hit group are tried before those of the other group.
            foreach (var frame in primary == 0
                ? primaryFrames.Concat(secondaryFrames)
                : secondaryFrames.Concat(primaryFrames))
            {
                if (!frame.IsRowContainer || frame.IsPlaceholder ||
                    !Contains(frame.Frame, x, y) ||
                    _document.Rows[frame.Id].IsDesignerLocked) continue;
                // Rows that sit in a column still accept only leaves, matching the nested-row rule
                // above.
                if (_document.ColumnOf(frame.Id) is not null && kind != MobileDraggedKind.Leaf)
                    continue;
                Guid? before = null;
                foreach (var child in layout.Rows.Where(
                    row => row.ParentRowId == frame.Id))
                {
                    if (excluded.Contains(child.ControlId)) continue;
                    if (child.VisibleBounds.Right > x)
                    {
                        before = child.ControlId;
                        break;
                    }
                }

                return new MobileDesignerInsertionTarget(
                    primary == 0 ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary,
                    BeforeControlId: before,
                    RowId: frame.Id);
            }
        }

        if (rowKind)
        {
            // Group placeholders take a leaf or column as the row's first item, with no anchor.
            foreach (var placeholder in group)
            {
                if (placeholder.IsPlaceholder && !excluded.Contains(placeholder.Id) &&
                    Contains(placeholder.Frame, x, y))
                {
                    return new MobileDesignerInsertionTarget(
                        primary == 0 ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary,
                        BeforeControlId: null,
                        RowId: placeholder.Id);
                }
            }
        }

        // Fallback: insert into the group before the first non-empty, non-excluded frame whose top
        // is at or below y. With frames at Y=0, 40 and 80 and y=50, the anchor is the frame at 80.
        Guid? nearestBefore = null;
        foreach (var child in group)
        {
            if (child.Frame.IsEmpty || excluded.Contains(child.Id) ||
                child.Frame.Y < y) continue;
            nearestBefore = child.Id;
            break;
        }

        // Reached only when no container matched; a null anchor means the point lies below every
        // frame.
        return new MobileDesignerInsertionTarget(
            primary == 0 ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary,
            BeforeControlId: nearestBefore);
    }

    /// <summary>
    /// Returns false when no target resolves; otherwise returns AddControl's result for the chosen
    /// target.
    /// </summary>
    public bool InsertDroppedControl(string controlType, double x, double y)
    {
        var kind = PaletteDraggedKindOf(controlType);
        var target = ResolveDropTarget(x, y, kind: kind);
        if (target is null)
            return false;
        // At most one of these ids is set per target; column is checked first, then row, then
        // expander, and the plain group case comes last.
        if (target.ColumnId is { } columnId)
            return InsertAtColumnTarget(columnId, target.BeforeControlId, controlType);
        if (target.RowId is { } rowId)
            return InsertAtRowTarget(rowId, target.BeforeControlId, controlType);
        if (target.ExpanderId is { } expanderId)
            return InsertAtExpanderTarget(expanderId, target.BeforeControlId, controlType);
        // The group-level target is set only around this one AddControl call and cleared right
        // after, so it does not outlive the drop.
        SetInsertionTarget(target.Group, target.BeforeControlId);
        var inserted = AddControl(controlType);
        ClearInsertionTarget();
        return inserted;
    }

    /// <summary>
    /// Scopes the insertion target to the row and its optional before-anchor for a single
    /// AddControl call.
    /// </summary>
    private bool InsertAtRowTarget(
        Guid rowId,
        Guid? beforeChildId,
        string controlType)
    {
        SetInsertionTarget(rowId, beforeChildId);
        var inserted = AddControl(controlType);
        ClearInsertionTarget();
        return inserted;
    }

    /// <summary>
    /// Scopes the insertion target to the column for one AddControl call; the anchor orders the new
    /// control vertically among the column's children.
    /// </summary>
    private bool InsertAtColumnTarget(
        Guid columnId,
        Guid? beforeChildId,
        string controlType)
    {
        SetInsertionTarget(columnId, beforeChildId);
        var inserted = AddControl(controlType);
        ClearInsertionTarget();
        return inserted;
    }

    /// <summary>
    /// Expanders use a separate setter from rows and columns but are cleared the same way after the
    /// add.
    /// </summary>
    private bool InsertAtExpanderTarget(
        Guid expanderId,
        Guid? beforeChildId,
        string controlType)
    {
        SetExpanderInsertionTarget(expanderId, beforeChildId);
        var inserted = AddControl(controlType);
        ClearInsertionTarget();
        return inserted;
    }

    /// <summary>
    /// Half-open test: the left and top edges are inside, the right and bottom edges are not. For
    /// X=10 and Right=110, x=110 misses. An empty rectangle never contains a point.
    /// </summary>
    private static bool Contains(MobileLayoutRect rectangle, double x, double y) =>
        !rectangle.IsEmpty && x >= rectangle.X && x < rectangle.Right &&
        y >= rectangle.Y && y < rectangle.Bottom;
}
