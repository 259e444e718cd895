/*
 * These are the move commands for the mobile page designer. One set lifts the selected items out
 * of the row, column or expander that holds them. Another set shifts the selection to the start or
 * end of a group, or one step earlier or later. Each move method checks the document and selection
 * first, rejects with a message if they fail, edits a `DeepClone` of `_document` and hands that
 * clone to `CommitDocument`. The Can* methods repeat those checks without changing anything.
 * `CanMoveTo` ends by calling `MoveIsNoOp`, which tries the move on copied id lists so that
 * commands that would change nothing report false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel
{
    /// <summary>
    /// Each selected child is removed from its row and put back right after that row, in the row's
    /// own parent: a column, else an expander, else the primary or secondary root list. For
    /// example, a column [A, R, B] where row R holds [x, y, z] and the selection is {y} ends as row
    /// [x, z] and column [A, R, y, B]. Selected children keep the order they had in the row.
    /// </summary>
    public bool MoveSelectionOutOfRow()
    {
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }

        // The lock check runs before the selection is validated, so a locked selection gets the
        // lock message rather than the row message.
        if (RejectIfSelectionLocked("Moving out of a row"))
        {
            return false;
        }

        // If any selected id is unknown or not inside a row, the whole move is rejected, so there
        // is never a partial move.
        var ids = Session.SelectedControlIds.ToHashSet();
        if (ids.Count == 0
            || ids.Any(id => !_document.Controls.ContainsKey(id))
            || ids.Any(id => _document.RowOf(id) is null))
        {
            Reject("Select only controls that sit inside a row to move them out of it.");
            return false;
        }

        var mutable = _document.DeepClone();
        // The rows are copied into a list first, so inserting into the column, expander and root
        // lists below does not change the lists the iterator is still walking.
        foreach (var row in RowsInDocumentOrder(mutable).ToList())
        {
            var selectedChildren = row.ChildIds.Where(ids.Contains).ToList();
            if (selectedChildren.Count == 0)
            {
                continue;
            }

            row.ChildIds.RemoveAll(ids.Contains);
            // Parents are tried in this order: column, then expander, then root list.
            var column = mutable.ColumnOf(row.Id);
            if (column is not null)
            {
                var columnChildIds = mutable.Columns[column.Id].ChildIds;
                columnChildIds.InsertRange(columnChildIds.IndexOf(row.Id) + 1, selectedChildren);
                continue;
            }

            var expander = mutable.ExpanderOf(row.Id);
            if (expander is not null)
            {
                var expanderChildIds = mutable.Controls[expander.Id].ExpanderChildIds;
                expanderChildIds.InsertRange(expanderChildIds.IndexOf(row.Id) + 1, selectedChildren);
                continue;
            }

            // A row that is not in the primary list is treated as belonging to the secondary list.
            var rootIds = mutable.PrimaryControlIds.Contains(row.Id)
                ? mutable.PrimaryControlIds
                : mutable.SecondaryControlIds;
            rootIds.InsertRange(rootIds.IndexOf(row.Id) + 1, selectedChildren);
        }

        return CommitDocument(mutable);
    }

    /// <summary>
    /// Rows come in three passes: first those in the root lists in compact order, then those listed
    /// as children of any column, then those inside expanders in root order.
    /// </summary>
    private static IEnumerable<MobileLayoutRow> RowsInDocumentOrder(MobileLayoutDocument document)
    {
        foreach (var id in document.ControlIdsCompactOrder())
        {
            if (document.Rows.TryGetValue(id, out var row))
            {
                yield return row;
            }
        }

        foreach (var column in document.Columns.Values)
        {
            foreach (var id in column.ChildIds)
            {
                if (document.Rows.TryGetValue(id, out var row))
                {
                    yield return row;
                }
            }
        }

        foreach (var expander in ExpandersInDocumentOrder(document))
        {
            foreach (var id in expander.ExpanderChildIds)
            {
                if (document.Rows.TryGetValue(id, out var row))
                {
                    yield return row;
                }
            }
        }
    }

    /// <summary>
    /// Only expanders reachable through `ControlIdsCompactOrder` are yielded, in that order.
    /// </summary>
    private static IEnumerable<MobileLayoutControl> ExpandersInDocumentOrder(MobileLayoutDocument document)
    {
        foreach (var id in document.ControlIdsCompactOrder())
        {
            if (document.Controls.TryGetValue(id, out var control) && control.IsExpander)
            {
                yield return control;
            }
        }
    }

    /// <summary>
    /// This has the same selection rule as `MoveSelectionOutOfColumn`, and it also needs
    /// `HasValidDocument` and no pending inspector edit. It does not run the lock check that the
    /// move itself performs.
    /// </summary>
    public bool CanMoveSelectionOutOfColumn()
    {
        return _document is not null
            && HasValidDocument
            && !Session.HasPendingInspectorEdit
            && Session.SelectedControlIds.Count > 0
            && Session.SelectedControlIds.All(id =>
                _document.Controls.ContainsKey(id) && _document.ColumnOf(id) is not null);
    }

    /// <summary>
    /// Each selected child is removed from its column and inserted right after that column inside
    /// the row that owns it, so the child becomes a sibling of the column.
    /// </summary>
    public bool MoveSelectionOutOfColumn()
    {
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }

        if (RejectIfSelectionLocked("Moving out of a column"))
        {
            return false;
        }

        var ids = Session.SelectedControlIds.ToHashSet();
        if (ids.Count == 0
            || ids.Any(id => !_document.Controls.ContainsKey(id))
            || ids.Any(id => _document.ColumnOf(id) is null))
        {
            Reject("Select only controls that sit inside a column to move them out of it.");
            return false;
        }

        var mutable = _document.DeepClone();
        // The list is copied first because each row's `ChildIds` is being enumerated while the
        // loop inserts into it.
        foreach (var column in ColumnsInDocumentOrder(mutable).ToList())
        {
            var selectedChildren = column.ChildIds.Where(ids.Contains).ToList();
            if (selectedChildren.Count == 0)
            {
                continue;
            }

            column.ChildIds.RemoveAll(ids.Contains);
            // This expects exactly one row to list the column. `Single` throws if no row or more
            // than one row does.
            var owningRow = mutable.Rows.Single(pair => pair.Value.ChildIds.Contains(column.Id));
            owningRow.Value.ChildIds.InsertRange(owningRow.Value.ChildIds.IndexOf(column.Id) + 1, selectedChildren);
        }

        return CommitDocument(mutable);
    }

    /// <summary>
    /// Columns are found only as direct children of the rows yielded by `RowsInDocumentOrder`, and
    /// they follow that order.
    /// </summary>
    private static IEnumerable<MobileLayoutColumn> ColumnsInDocumentOrder(MobileLayoutDocument document)
    {
        foreach (var row in RowsInDocumentOrder(document))
        {
            foreach (var id in row.ChildIds)
            {
                if (document.Columns.TryGetValue(id, out var column))
                {
                    yield return column;
                }
            }
        }
    }

    /// <summary>
    /// Both controls and rows are accepted, because an expander's children may be either one.
    /// </summary>
    public bool CanMoveSelectionOutOfExpander()
    {
        return _document is not null
            && HasValidDocument
            && !Session.HasPendingInspectorEdit
            && Session.SelectedControlIds.Count > 0
            && Session.SelectedControlIds.All(id =>
                (_document.Controls.ContainsKey(id) || _document.Rows.ContainsKey(id))
                && _document.ExpanderOf(id) is not null);
    }

    public bool MoveSelectionOutOfExpander()
    {
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }

        if (RejectIfSelectionLocked("Moving out of an expander"))
        {
            return false;
        }

        // The selected ids here can be control ids or row ids. Each one has to resolve to an
        // enclosing expander.
        var ids = Session.SelectedControlIds.ToHashSet();
        if (ids.Count == 0
            || ids.Any(id => !_document.Controls.ContainsKey(id) && !_document.Rows.ContainsKey(id))
            || ids.Any(id => _document.ExpanderOf(id) is null))
        {
            Reject("Select only controls that sit inside an expander to move them out of it.");
            return false;
        }

        var mutable = _document.DeepClone();
        foreach (var expander in ExpandersInDocumentOrder(mutable).ToList())
        {
            var selectedChildren = expander.ExpanderChildIds.Where(ids.Contains).ToList();
            if (selectedChildren.Count == 0)
            {
                continue;
            }

            expander.ExpanderChildIds.RemoveAll(ids.Contains);
            // The extracted children go into the root list that holds the expander, right after
            // it.
            var rootIds = mutable.PrimaryControlIds.Contains(expander.Id)
                ? mutable.PrimaryControlIds
                : mutable.SecondaryControlIds;
            rootIds.InsertRange(rootIds.IndexOf(expander.Id) + 1, selectedChildren);
        }

        return CommitDocument(mutable);
    }

    /// <summary>
    /// Checks happen in this order: a document and a non-empty, unlocked selection; then the lock
    /// on the target container (row, then column, then expander, using the first id that is set);
    /// then, when there is no container, the group's locked relative order; then structural rules;
    /// then locked reordering inside a row or column; then the group anchor; and finally whether
    /// the move would change anything.
    /// </summary>
    private bool CanMoveTo(MobileDesignerInsertionTarget target)
    {
        if (_document is null
            || Session.SelectedControlIds.Count == 0
            || LockedSelectedNames().Count > 0)
        {
            return false;
        }

        if (target.RowId is { } lockedRow)
        {
            if (!_document.Rows.TryGetValue(lockedRow, out var row) || row.IsDesignerLocked)
            {
                return false;
            }
        }
        else if (target.ColumnId is { } lockedColumn)
        {
            if (!_document.Columns.TryGetValue(lockedColumn, out var column) || column.IsDesignerLocked)
            {
                return false;
            }
        }
        else if (target.ExpanderId is { } lockedExpander)
        {
            if (!_document.Controls.TryGetValue(lockedExpander, out var expander)
                || !expander.IsExpander
                || expander.IsDesignerLocked)
            {
                return false;
            }
        }
        else if (BlocksLockedRelativeOrder(
                target.Group,
                target.BeforeControlId,
                target.AfterControlId))
        {
            return false;
        }

        // Any non-null rejection message from `StructuralMoveRejection` disables the move without
        // showing the message.
        if (StructuralMoveRejection(target) is not null)
        {
            return false;
        }

        if (target.RowId is { } rowId
            && BlocksLockedContainerReorder(
                rowId,
                target.BeforeControlId,
                target.AfterControlId,
                requireSameSubtreeAnchor: true))
        {
            return false;
        }

        if (target.ColumnId is { } columnId
            && BlocksLockedContainerReorder(
                columnId,
                target.BeforeControlId,
                target.AfterControlId,
                requireSameSubtreeAnchor: true))
        {
            return false;
        }

        // This second group check only applies to targets outside rows and columns, and it also
        // requires the anchor to be in the same group.
        if (target.RowId is null
            && target.ColumnId is null
            && BlocksLockedRelativeOrder(
                target.Group,
                target.BeforeControlId,
                target.AfterControlId,
                requireSameGroupAnchor: true))
        {
            return false;
        }

        return !MoveIsNoOp(target);
    }

    /// <summary>
    /// Every container list is copied, the moving ids are taken out of all the copies, and they are
    /// inserted into the destination copy. If all the copies then equal the originals, the move is
    /// a no-op. For example, moving b in row [a, b, c] to after a gives [a, c] after removal and
    /// [a, b, c] after insertion, which is unchanged.
    /// </summary>
    private bool MoveIsNoOp(MobileDesignerInsertionTarget target)
    {
        // An empty set of moving items counts as a no-op, so `CanMoveTo` returns false.
        var moving = MovingItems(_document!);
        if (moving.Count == 0)
        {
            return true;
        }

        var primaryIds = _document!.PrimaryControlIds.ToList();
        var secondaryIds = _document.SecondaryControlIds.ToList();
        var rowIds = _document.Rows.ToDictionary(row => row.Key, row => row.Value.ChildIds.ToList());
        var columnIds = _document.Columns.ToDictionary(column => column.Key, column => column.Value.ChildIds.ToList());
        var expanderIds = _document.Controls.Values
            .Where(control => control.IsExpander)
            .ToDictionary(control => control.Id, control => control.ExpanderChildIds.ToList());

        RemoveIds(primaryIds, secondaryIds, moving);
        foreach (var list in rowIds.Values.Concat(columnIds.Values).Concat(expanderIds.Values))
        {
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (moving.Contains(list[i])) list.RemoveAt(i);
            }
        }

        List<Guid> destination;
        // The destination is chosen in this order: column, row, expander, then group slot.
        if (target.ColumnId is { } column)
        {
            destination = columnIds[column];
        }
        else if (target.RowId is { } row)
        {
            destination = rowIds[row];
        }
        else if (target.ExpanderId is { } expander)
        {
            destination = expanderIds[expander];
        }
        else
        {
            destination = target.Group == MobileLayoutGroupSlot.Primary ? primaryIds : secondaryIds;
        }

        // The insertion index is capped at the list's length before inserting.
        destination.InsertRange(Math.Min(InsertionIndex(destination, target.BeforeControlId, target.AfterControlId), destination.Count), moving);
        if (!primaryIds.SequenceEqual(_document.PrimaryControlIds)
            || !secondaryIds.SequenceEqual(_document.SecondaryControlIds)
            || !rowIds.All(pair => pair.Value.SequenceEqual(_document.Rows[pair.Key].ChildIds))
            || !columnIds.All(pair => pair.Value.SequenceEqual(_document.Columns[pair.Key].ChildIds))
            || !expanderIds.All(pair => pair.Value.SequenceEqual(_document.Controls[pair.Key].ExpanderChildIds)))
        {
            return false;
        }

        // Even when the order is unchanged, a move into a row is not a no-op if any moving control
        // is aligned Center or End horizontally.
        return target.RowId is null
            || moving.All(id => !_document.Controls.TryGetValue(id, out var control)
                || control.Sizing.HorizontalAlignment is not (MobileHorizontalAlignment.Center or MobileHorizontalAlignment.End));
    }

    /// <summary>
    /// The target is placed in front of the group's first id.
    /// </summary>
    public bool CanMoveSelectionToGroupStart(MobileLayoutGroupSlot group)
        => CanMoveSelection(group, FirstId(group));

    public bool CanMoveSelectionToGroupEnd(MobileLayoutGroupSlot group)
        => CanMoveSelection(group, afterControlId: LastId(group));

    /// <summary>
    /// When the selection sits in a container, the target is in front of the sibling just before
    /// it. For example, ids [a, b, c, d] with c selected at index 2 target a spot before b. Index 0
    /// can never move earlier.
    /// </summary>
    public bool CanMoveSelectionEarlier()
    {
        if (SelectionContainerBlock() is { } container)
        {
            return container.Index > 0 && CanMoveTo(ContainerTarget(container, beforeControlId: container.Ids[container.Index - 1]));
        }

        var (group, firstId, _) = SelectionBlock();
        var ids = _document?.ControlIdsForSlot(group);
        // The index is -1 when there is no first id or no document, which makes the result false.
        var index = firstId is { } id && ids is not null ? IndexOfControl(ids, id) : -1;
        return index > 0 && CanMoveSelection(group, beforeControlId: ids![index - 1]);
    }

    public bool CanMoveSelectionLater()
    {
        if (SelectionContainerBlock() is { } container)
        {
            // `after` is the index just past the unbroken run of selected ids that starts at
            // `container.Index`. For example, ids [a, b, c, d] with {b, c} selected give 1 + 2 =
            // 3, so the move anchors after d.
            var after = container.Index + container.Ids.Skip(container.Index).TakeWhile(Session.SelectedControlIds.Contains).Count();
            return container.Index >= 0 && after < container.Ids.Count
                && CanMoveTo(ContainerTarget(container, afterControlId: container.Ids[after]));
        }

        var (group, _, lastId) = SelectionBlock();
        var ids = _document?.ControlIdsForSlot(group);
        var index = lastId is { } id && ids is not null ? IndexOfControl(ids, id) : -1;
        // The last selected id must not already be the final id in the slot.
        return index >= 0 && index < ids!.Count - 1 && CanMoveSelection(group, afterControlId: ids[index + 1]);
    }

    public bool MoveSelectionToGroupStart(MobileLayoutGroupSlot group)
        => MoveSelection(group, FirstId(group));

    public bool MoveSelectionToGroupEnd(MobileLayoutGroupSlot group)
        => MoveSelection(group, afterControlId: LastId(group));

    /// <summary>
    /// This follows `CanMoveSelectionEarlier` but actually commits the move. With no first id it
    /// returns false without a rejection message.
    /// </summary>
    public bool MoveSelectionEarlier()
    {
        if (SelectionContainerBlock() is { } container)
        {
            return container.Index > 0 && MoveSelectionTo(ContainerTarget(container, beforeControlId: container.Ids[container.Index - 1]));
        }

        var (group, firstId, _) = SelectionBlock();
        if (firstId is not { } id)
        {
            return false;
        }
        var ids = _document!.ControlIdsForSlot(group);
        var index = IndexOfControl(ids, id);
        return index > 0 && MoveSelection(group, beforeControlId: ids[index - 1]);
    }

    /// <summary>
    /// This follows `CanMoveSelectionLater`, using the same `after` computation, and commits
    /// through `MoveSelectionTo` or `MoveSelection`.
    /// </summary>
    public bool MoveSelectionLater()
    {
        if (SelectionContainerBlock() is { } container)
        {
            var after = container.Index + container.Ids.Skip(container.Index).TakeWhile(Session.SelectedControlIds.Contains).Count();
            return container.Index >= 0 && after < container.Ids.Count
                && MoveSelectionTo(ContainerTarget(container, afterControlId: container.Ids[after]));
        }

        var (group, _, lastId) = SelectionBlock();
        if (lastId is not { } id)
        {
            return false;
        }
        var ids = _document!.ControlIdsForSlot(group);
        var index = IndexOfControl(ids, id);
        return index >= 0 && index < ids.Count - 1 && MoveSelection(group, afterControlId: ids[index + 1]);
    }

}
