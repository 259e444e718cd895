/*
 * Moves the selected controls, rows and columns out of their enclosing row, column or expander,
 * and shifts the selection within its root group or container. Each move method checks the
 * document and the selection and rejects locked selections. It then edits a deep clone and hands
 * that clone to CommitDocument. The Can* methods answer the same questions without editing
 * anything. CanMoveTo combines lock checks, structural checks and a no-op simulation. The
 * document-order enumerators walk root group ids first and nested containers after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

/// <summary>Structural, row, column, and expander actions of the page designer.</summary>
public sealed partial class MobilePageDesignerViewModel
{
    /// <summary>
    /// Lifts each selected control out of its row and places it just after that row in the row's
    /// parent: a column, an expander or a root group. Example: primary [A, R, B] with row R holding
    /// [x, y]; selecting y leaves R as [x] and primary as [A, R, y, B].
    /// </summary>
    public bool MoveSelectionOutOfRow()
    {
        if (_document == null) { Reject("The page layout could not be loaded, so no edit can be committed."); return false; }
        if (RejectIfSelectionLocked("Moving out of a row")) return false;
        // A set, used as the predicate for both Where and RemoveAll below.
        var moving = new HashSet<Guid>(Session.SelectedControlIds);
        // Every selected id must be a control that sits in a row, so an empty selection, or a row
        // or column id, rejects the whole move.
        if (moving.Count == 0 || moving.Any(id => !_document.Controls.ContainsKey(id))
            || moving.Any(id => _document.RowOf(id) == null))
        {
            Reject("Select only controls that sit inside a row to move them out of it.");
            return false;
        }
        // All edits go to the clone, so _document stays untouched until CommitDocument receives
        // the candidate.
        var candidate = _document.DeepClone();
        // The enumerator is lazy and walks column and expander child lists that InsertRange
        // changes inside this loop. Snapshotting with ToList avoids modifying a List while it is
        // being enumerated.
        foreach (var row in RowsInDocumentOrder(candidate).ToList())
        {
            // Extracted ids keep the row's own order, so they land in the same relative order.
            var extracted = row.ChildIds.Where(moving.Contains).ToList();
            if (extracted.Count == 0) continue;
            row.ChildIds.RemoveAll(moving.Contains);
            var column = candidate.ColumnOf(row.Id);
            if (column != null)
            {
                var siblings = candidate.Columns[column.Id].ChildIds;
                // IndexOf + 1 places the extracted block directly after the row among the column's
                // children.
                siblings.InsertRange(siblings.IndexOf(row.Id) + 1, extracted);
                continue;
            }
            var expander = candidate.ExpanderOf(row.Id);
            if (expander != null)
            {
                var siblings = candidate.Controls[expander.Id].ExpanderChildIds;
                siblings.InsertRange(siblings.IndexOf(row.Id) + 1, extracted);
                continue;
            }
            // A footer row's controls are appended to the end of the primary group instead of
            // being placed beside the row.
            if (candidate.FooterRowId == row.Id) { candidate.PrimaryControlIds.AddRange(extracted); continue; }
            // Any other row counts as a root item: if the primary group doesn't hold it, the
            // secondary group is used.
            var groupIds = candidate.PrimaryControlIds.Contains(row.Id) ? candidate.PrimaryControlIds : candidate.SecondaryControlIds;
            groupIds.InsertRange(groupIds.IndexOf(row.Id) + 1, extracted);
        }
        return CommitDocument(candidate);
    }

    /// <summary>
    /// Yields root-level rows in compact order, then rows inside each column in the Columns
    /// dictionary's order, then rows inside expanders. Callers that mutate child lists must
    /// materialize the result first.
    /// </summary>
    private static IEnumerable<MobileLayoutRow> RowsInDocumentOrder(MobileLayoutDocument document)
    {
        foreach (var id in document.ControlIdsCompactOrder())
            if (document.Rows.TryGetValue(id, out var row)) yield return row;
        foreach (var column in document.Columns.Values)
            foreach (var id in column.ChildIds)
                if (document.Rows.TryGetValue(id, out var row)) yield return row;
        foreach (var expander in ExpandersInDocumentOrder(document))
            foreach (var id in expander.ExpanderChildIds)
                if (document.Rows.TryGetValue(id, out var row)) yield return row;
    }

    /// <summary>
    /// Only expanders listed by ControlIdsCompactOrder are found, so extraction from expanders
    /// covers just those.
    /// </summary>
    private static IEnumerable<MobileLayoutControl> ExpandersInDocumentOrder(MobileLayoutDocument document)
    {
        foreach (var id in document.ControlIdsCompactOrder())
            if (document.Controls.TryGetValue(id, out var control) && control.IsExpander) yield return control;
    }

    /// <summary>
    /// Each selected id must have a column parent and must be either a control or a row inside a
    /// section column. A row inside a regular column fails. So does a pending inspector edit or an
    /// invalid document.
    /// </summary>
    public bool CanMoveSelectionOutOfColumn()
    {
        if (_document == null || !HasValidDocument || Session.HasPendingInspectorEdit || Session.SelectedControlIds.Count == 0) return false;
        return Session.SelectedControlIds.All(id =>
        {
            var column = _document.ColumnOf(id);
            return column != null && (_document.Controls.ContainsKey(id) || column.IsSection && _document.Rows.ContainsKey(id));
        });
    }

    /// <summary>True when every selected item sits inside a section column.</summary>
    public bool SelectionIsInSection => _document != null && Session.SelectedControlIds.Count > 0
        && Session.SelectedControlIds.All(id => _document.ColumnOf(id) is { IsSection: true });

    /// <summary>
    /// Moves the selection out of its column. From a regular column it goes just after the column
    /// within the column's row. From a section column it goes just after the section within the
    /// root group that holds it.
    /// </summary>
    public bool MoveSelectionOutOfColumn()
    {
        if (_document == null) { Reject("The page layout could not be loaded, so no edit can be committed."); return false; }
        if (RejectIfSelectionLocked("Moving out of a column")) return false;
        var moving = new HashSet<Guid>(Session.SelectedControlIds);
        // The same predicate that enables the command validates the selection, so a pending
        // inspector edit also ends up here with this message.
        if (!CanMoveSelectionOutOfColumn()) { Reject("Select only controls that sit inside a column to move them out of it."); return false; }
        var candidate = _document.DeepClone();
        // Snapshot needed because ColumnsInDocumentOrder iterates row child lists that this loop
        // inserts into.
        foreach (var column in ColumnsInDocumentOrder(candidate).ToList())
        {
            var extracted = column.ChildIds.Where(moving.Contains).ToList();
            if (extracted.Count == 0) continue; // nothing of the selection in this column
            column.ChildIds.RemoveAll(moving.Contains);
            // Regular column: move the selection out to just after its row. Section column: move it
            // just after the column itself, in the root group that holds the section.
            var siblings = column.IsSection
                ? (candidate.PrimaryControlIds.Contains(column.Id) ? candidate.PrimaryControlIds : candidate.SecondaryControlIds)
                : candidate.RowOf(column.Id)!.ChildIds;
            // Example: row [C1, C2] with C1 holding [x]; moving x gives C1 [] and row [C1, x, C2].
            // A regular column is assumed to have a row parent.
            siblings.InsertRange(siblings.IndexOf(column.Id) + 1, extracted);
        }
        return CommitDocument(candidate);
    }

    /// <summary>
    /// Root-level columns in compact order first, then columns found inside rows in
    /// RowsInDocumentOrder order.
    /// </summary>
    private static IEnumerable<MobileLayoutColumn> ColumnsInDocumentOrder(MobileLayoutDocument document)
    {
        foreach (var id in document.ControlIdsCompactOrder())
            if (document.Columns.TryGetValue(id, out var column)) yield return column;
        foreach (var row in RowsInDocumentOrder(document))
            foreach (var id in row.ChildIds)
                if (document.Columns.TryGetValue(id, out var column)) yield return column;
    }

    /// <summary>
    /// Each selected id must be a control or a row, and must have an expander parent.
    /// </summary>
    public bool CanMoveSelectionOutOfExpander()
    {
        if (_document == null || !HasValidDocument || Session.HasPendingInspectorEdit || Session.SelectedControlIds.Count == 0) return false;
        return Session.SelectedControlIds.All(id =>
            (_document.Controls.ContainsKey(id) || _document.Rows.ContainsKey(id)) && _document.ExpanderOf(id) != null);
    }

    /// <summary>
    /// Unlike the row version, this accepts rows as well as controls, and the destination is always
    /// the root group holding the expander.
    /// </summary>
    public bool MoveSelectionOutOfExpander()
    {
        if (_document == null) { Reject("The page layout could not be loaded, so no edit can be committed."); return false; }
        if (RejectIfSelectionLocked("Moving out of an expander")) return false;
        var moving = new HashSet<Guid>(Session.SelectedControlIds);
        if (moving.Count == 0 || moving.Any(id => !_document.Controls.ContainsKey(id) && !_document.Rows.ContainsKey(id))
            || moving.Any(id => _document.ExpanderOf(id) == null))
        {
            Reject("Select only controls that sit inside an expander to move them out of it.");
            return false;
        }
        // Extract from each expander's own children, then land just after that expander in its root group.
        var candidate = _document.DeepClone();
        foreach (var expander in ExpandersInDocumentOrder(candidate).ToList())
        {
            var extracted = expander.ExpanderChildIds.Where(moving.Contains).ToList();
            if (extracted.Count == 0) continue; // nothing of the selection inside this expander
            expander.ExpanderChildIds.RemoveAll(moving.Contains);
            // An expander not found in the primary group is taken to be in the secondary group.
            var siblings = candidate.PrimaryControlIds.Contains(expander.Id) ? candidate.PrimaryControlIds : candidate.SecondaryControlIds;
            siblings.InsertRange(siblings.IndexOf(expander.Id) + 1, extracted);
        }
        return CommitDocument(candidate);
    }

    /// <summary>
    /// The checks run in order. First, the target row, column or expander must exist and be
    /// unlocked; a root-group target instead checks locked relative order with the flag false. Next
    /// come structural rejections and then locked reorder inside the target row or column. A target
    /// outside any row or column also rechecks relative order with the flag true. Finally, moves
    /// that change nothing are refused.
    /// </summary>
    private bool CanMoveTo(MobileDesignerInsertionTarget target)
    {
        if (_document == null || Session.SelectedControlIds.Count == 0 || LockedSelectedNames().Count > 0) return false;
        if (target.RowId is { } targetRowId)
        {
            if (!_document.Rows.TryGetValue(targetRowId, out var targetRow) || targetRow.IsDesignerLocked) return false;
        }
        else if (target.ColumnId is { } targetColumnId)
        {
            if (!_document.Columns.TryGetValue(targetColumnId, out var targetColumn) || targetColumn.IsDesignerLocked) return false;
        }
        else if (target.ExpanderId is { } targetExpanderId)
        {
            if (!_document.Controls.TryGetValue(targetExpanderId, out var targetExpander) || !targetExpander.IsExpander || targetExpander.IsDesignerLocked) return false;
        }
        else if (BlocksLockedRelativeOrder(target.Group, target.BeforeControlId, target.AfterControlId, false)) return false;
        if (StructuralMoveRejection(target) != null) return false;
        if (target.RowId is { } rowId && BlocksLockedContainerReorder(rowId, target.BeforeControlId, target.AfterControlId, true)) return false;
        if (target.ColumnId is { } columnId && BlocksLockedContainerReorder(columnId, target.BeforeControlId, target.AfterControlId, true)) return false;
        if (target.RowId == null && target.ColumnId == null
            && BlocksLockedRelativeOrder(target.Group, target.BeforeControlId, target.AfterControlId, true)) return false;
        return !MoveIsNoOp(target);
    }

    /// <summary>
    /// Simulates the move on copies of every child list: it removes the moving ids everywhere,
    /// inserts them at the target and compares each list with the live document. It also reports a
    /// change when a row target receives a control whose horizontal alignment is Start or Center.
    /// </summary>
    private bool MoveIsNoOp(MobileDesignerInsertionTarget target)
    {
        var moving = MovingItems(_document);
        // With nothing to move, the move counts as a no-op, which disables it.
        if (moving.Count == 0) return true;
        var candidate = _document.PrimaryControlIds.ToList();
        var secondary = _document.SecondaryControlIds.ToList();
        var rows = _document.Rows.ToDictionary(row => row.Key, row => row.Value.ChildIds.ToList());
        var columns = _document.Columns.ToDictionary(column => column.Key, column => column.Value.ChildIds.ToList());
        var expanders = _document.Controls.Values.Where(control => control.IsExpander)
            .ToDictionary(control => control.Id, control => control.ExpanderChildIds.ToList());
        RemoveIds(candidate, secondary, moving);
        foreach (var childIds in rows.Values.Concat(columns.Values).Concat(expanders.Values))
            for (var position = childIds.Count - 1; position >= 0; position--)
                if (moving.Contains(childIds[position])) childIds.RemoveAt(position);
        List<Guid> destination;
        if (target.ColumnId is { } columnId) destination = columns[columnId];
        else if (target.RowId is { } rowId) destination = rows[rowId];
        else if (target.ExpanderId is { } expanderId) destination = expanders[expanderId];
        else destination = target.Group == MobileLayoutGroupSlot.Primary ? candidate : secondary;
        // After removal the list may be shorter than InsertionIndex expects, so the index is
        // clamped to Count.
        var index = Math.Min(InsertionIndex(destination, target.BeforeControlId, target.AfterControlId), destination.Count);
        destination.InsertRange(index, moving);
        return candidate.SequenceEqual(_document.PrimaryControlIds)
            && secondary.SequenceEqual(_document.SecondaryControlIds)
            && rows.All(pair => pair.Value.SequenceEqual(_document.Rows[pair.Key].ChildIds))
            && columns.All(pair => pair.Value.SequenceEqual(_document.Columns[pair.Key].ChildIds))
            && expanders.All(pair => pair.Value.SequenceEqual(_document.Controls[pair.Key].ExpanderChildIds))
            && (target.RowId == null || moving.All(id => !_document.Controls.TryGetValue(id, out var control)
                || control.Sizing.HorizontalAlignment is not (MobileHorizontalAlignment.Start or MobileHorizontalAlignment.Center)));
    }

    /// <summary>
    /// Group start means placing the selection before the group's first id; group end means placing
    /// it after the last id.
    /// </summary>
    public bool CanMoveSelectionToGroupStart(MobileLayoutGroupSlot group) =>
        CanMoveSelection(group, FirstId(group), null);
    public bool CanMoveSelectionToGroupEnd(MobileLayoutGroupSlot group) =>
        CanMoveSelection(group, null, LastId(group));
    /// <summary>
    /// When the selection forms a block inside a container, the target is before the item just
    /// ahead of the block. Otherwise the group order and the first selected id are used. Index 0
    /// means there is nothing earlier.
    /// </summary>
    public bool CanMoveSelectionEarlier()
    {
        if (SelectionContainerBlock() is (var ids, var start, _, _) block)
            return start > 0 && CanMoveTo(ContainerTarget(block, ids[start - 1], null));
        var (group, first, last) = SelectionBlock();
        var order = _document?.ControlIdsForSlot(group);
        var index = first is { } firstId && order != null ? IndexOfControl(order, firstId) : -1;
        return index > 0 && CanMoveSelection(group, order![index - 1], null);
    }
    public bool CanMoveSelectionLater()
    {
        if (SelectionContainerBlock() is (var ids, var start, _, _) block)
        {
            // The selected run starts at start, and after is the first unselected position
            // following it. Example: ids [a, s1, s2, b] with s1 and s2 selected gives start 1 and
            // after 3, so the target is after b.
            var after = start + ids.Skip(start).TakeWhile(id => Session.SelectedControlIds.Contains(id)).Count();
            return start >= 0 && after < ids.Count && CanMoveTo(ContainerTarget(block, null, ids[after]));
        }
        var (group, first, last) = SelectionBlock();
        var order = _document?.ControlIdsForSlot(group);
        var index = last is { } lastId && order != null ? IndexOfControl(order, lastId) : -1;
        // An index below Count - 1 guarantees that a next item exists to move past.
        return index >= 0 && index < order!.Count - 1 && CanMoveSelection(group, null, order[index + 1]);
    }
    public bool MoveSelectionToGroupStart(MobileLayoutGroupSlot group) => MoveSelection(group, FirstId(group), null);
    public bool MoveSelectionToGroupEnd(MobileLayoutGroupSlot group) => MoveSelection(group, null, LastId(group));
    /// <summary>
    /// Performs the move that CanMoveSelectionEarlier predicts, returning false when the selection
    /// has no first id.
    /// </summary>
    public bool MoveSelectionEarlier()
    {
        if (SelectionContainerBlock() is (var ids, var start, _, _) block)
            return start > 0 && MoveSelectionTo(ContainerTarget(block, ids[start - 1], null));
        var (group, first, last) = SelectionBlock();
        if (first is not { } firstId) return false;
        var order = _document.ControlIdsForSlot(group);
        var index = IndexOfControl(order, firstId);
        return index > 0 && MoveSelection(group, order[index - 1], null);
    }
    /// <summary>
    /// Mirrors CanMoveSelectionLater: the block moves past the first unselected item after it, or
    /// past the next id in the group order.
    /// </summary>
    public bool MoveSelectionLater()
    {
        if (SelectionContainerBlock() is (var ids, var start, _, _) block)
        {
            var after = start + ids.Skip(start).TakeWhile(id => Session.SelectedControlIds.Contains(id)).Count();
            return start >= 0 && after < ids.Count && MoveSelectionTo(ContainerTarget(block, null, ids[after]));
        }
        var (group, first, last) = SelectionBlock();
        if (last is not { } lastId) return false;
        var order = _document.ControlIdsForSlot(group);
        var index = IndexOfControl(order, lastId);
        return index >= 0 && index < order.Count - 1 && MoveSelection(group, null, order[index + 1]);
    }
}
