/*
 * Moves the designer's selected items to a new place in the mobile layout, and wraps a contiguous
 * run of selected controls in a new row or column. Every edit works on a deep clone of the current
 * document, rewrites the membership lists there, and passes the clone to CommitDocument, so a
 * rejected edit leaves the live document as it was. MoveSelectionTo checks its guards first: a
 * locked selection, an anchor that is itself moving, the nesting rules from
 * StructuralMoveRejection, and locked containers. It then removes the moving ids from every list
 * and reinserts them, in document order, at the target. LeafSelectionRun finds the one container
 * whose children hold exactly the selection as an unbroken run, and the Can... methods call it to
 * test whether an edit is possible without making it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject{
    /// <summary>
    /// Returns false as soon as any guard refuses the move; otherwise it returns whatever
    /// CommitDocument reports for the rebuilt clone.
    /// </summary>
    private bool MoveSelectionTo(MobileDesignerInsertionTarget target) {
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        if (RejectIfSelectionLocked("Moving or reordering")) return false;
        {var reference = target.BeforeControlId ?? target.AfterControlId; if (reference is { } referenceId && Session.SelectedControlIds.Contains(referenceId)) return false;}
        // A structural refusal carries a message for the user, so it goes through Reject rather
        // than only returning false.
        var structuralRejection = StructuralMoveRejection(target);
        if (structuralRejection is not null) {Reject(structuralRejection); return false;}
        // A target can name a row, a column or an expander, and each named container is checked
        // for a lock on reordering around the anchor.
        if (target.RowId is { } rowId && BlocksLockedContainerReorder(rowId, target.BeforeControlId, target.AfterControlId, true)) return false;
        if (target.ColumnId is { } columnId && BlocksLockedContainerReorder(columnId, target.BeforeControlId, target.AfterControlId, true)) return false;
        if (target.ExpanderId is { } expanderId && BlocksLockedContainerReorder(expanderId, target.BeforeControlId, target.AfterControlId, true)) return false;
        // Only a plain group target, with no container named, is checked against the lock on
        // relative order within the group.
        if (target.RowId is null && target.ColumnId is null && target.ExpanderId is null &&
            BlocksLockedRelativeOrder(target.Group, target.BeforeControlId, target.AfterControlId, true))
            return false;
        var document = _document.DeepClone();
        // MovingItems lists the selection in document order, not in the order it was clicked. With
        // a document order A, B, C and a selection of C then A, the block is [A, C] and keeps that
        // order at its destination.
        var movingItems = MovingItems(document);
        var movingSet = movingItems.ToHashSet();
        // Every row, column and expander list is scrubbed, so each moving id sits only at its
        // destination after the insert. The loops run backwards so that RemoveAt does not shift
        // indices that are still to be visited.
        RemoveIds(document, movingItems); foreach (var row in document.Rows.Values) for (var i = row.ChildIds.Count - 1; i >= 0; i--) if (movingSet.Contains(row.ChildIds[i])) row.ChildIds.RemoveAt(i);
        foreach (var column in document.Columns.Values) for (var i = column.ChildIds.Count - 1; i >= 0; i--) if (movingSet.Contains(column.ChildIds[i])) column.ChildIds.RemoveAt(i);
        foreach (var ownerExpander in document.Controls.Values.Where(control => control.IsExpander)) for (var i = ownerExpander.ExpanderChildIds.Count - 1; i >= 0; i--) if (movingSet.Contains(ownerExpander.ExpanderChildIds[i])) ownerExpander.ExpanderChildIds.RemoveAt(i);
        // The insertion index is computed after the removal, on the shortened list, and Math.Min
        // clamps it to the count so that an index past the end appends the block.
        if (target.ColumnId is { } targetColumnId) { var destination = document.Columns[targetColumnId].ChildIds; destination.InsertRange(Math.Min(InsertionIndex(destination, target.BeforeControlId, target.AfterControlId), destination.Count), movingItems); }
        else if (target.RowId is { } targetRowId) { var destination = document.Rows[targetRowId].ChildIds; foreach (var id in movingItems) { var crossesRowContext = document.Controls.TryGetValue(id, out var movingControl) && !movingControl.IsExpander && movingControl.Sizing.HorizontalAlignment is MobileHorizontalAlignment.Stretch or MobileHorizontalAlignment.Center; if (crossesRowContext) document.Controls[id].Sizing = movingControl!.Sizing with { HorizontalAlignment = MobileHorizontalAlignment.Start }; } destination.InsertRange(Math.Min(InsertionIndex(destination, target.BeforeControlId, target.AfterControlId), destination.Count), movingItems); }
        else if (target.ExpanderId is { } targetExpanderId) { var destination = document.Controls[targetExpanderId].ExpanderChildIds; destination.InsertRange(Math.Min(InsertionIndex(destination, target.BeforeControlId, target.AfterControlId), destination.Count), movingItems); }
        else { var destination = target.Group == MobileLayoutGroupSlot.Primary ? document.PrimaryControlIds : document.SecondaryControlIds; destination.InsertRange(Math.Min(InsertionIndex(destination, target.BeforeControlId, target.AfterControlId), destination.Count), movingItems); }
        return CommitDocument(document);
    }

    /// <summary>
    /// Returns null when the target's nesting rules allow the selection, and otherwise returns the
    /// message to show. Selected rows, columns and expanders are found by checking each document
    /// table against the same selection set. A target id that is not in its table yields null,
    /// meaning no structural objection.
    /// </summary>
    private string? StructuralMoveRejection(MobileDesignerInsertionTarget target) {
        var document = _document!;
        var selection = Session.SelectedControlIds.ToHashSet();
        var movedRows = document.Rows.Keys.Where(selection.Contains).ToList();
        var movedColumns = document.Columns.Keys.Where(selection.Contains).ToList();
        var movedExpanders = document.Controls.Values.Where(control => control.IsExpander && selection.Contains(control.Id)).ToList();
        if (target.RowId is { } targetRowId) {
            if (!document.Rows.TryGetValue(targetRowId, out var targetRow)) return null;
            if (targetRow.IsDesignerLocked) return $"Moving or reordering is unavailable: row '{targetRow.Name}' is locked. Unlock it first.";
            // A row that is nested in a column or an expander accepts only controls, so both rows
            // and columns are refused there.
            if (document.ColumnOf(targetRowId) is not null || document.ExpanderOf(targetRowId) is not null) {
                if (movedRows.Count > 0 || movedColumns.Count > 0) return "Only controls can be placed inside a Row that is itself inside a Column or Expander.";
            }
            if (movedRows.Count > 0) return "A Row cannot be placed inside another row.";
            if (movedColumns.Count > 0 && document.ColumnOf(targetRowId) is not null) return "A Column cannot be placed inside a Row that is itself inside a Column.";
            if (movedExpanders.Count > 0) return "An Expander sits directly in a group, not inside a Row.";
            return null;
        }
        if (target.ColumnId is { } targetColumnId) {
            if (!document.Columns.TryGetValue(targetColumnId, out var targetColumn)) return null;
            if (targetColumn.IsDesignerLocked) return $"Moving or reordering is unavailable: column '{targetColumn.Name}' is locked. Unlock it first.";
            if (movedColumns.Count > 0) return "A Column cannot be placed inside another Column.";
            // Only the immediate children of a moving row are inspected: a row holding any column
            // cannot go into a column.
            if (movedRows.Any(id => document.Rows[id].ChildIds.Any(document.Columns.ContainsKey))) return "A Row that contains Columns cannot be placed inside a Column.";
            if (movedExpanders.Count > 0) return "An Expander sits directly in a group, not inside a Column.";
            return null;
        }
        if (target.ExpanderId is { } targetExpanderId) {
            if (!document.Controls.TryGetValue(targetExpanderId, out var targetExpander) || !targetExpander.IsExpander) return null;
            if (targetExpander.IsDesignerLocked) return $"Moving or reordering is unavailable: {targetExpander.Name} is locked. Unlock it first.";
            if (movedColumns.Count > 0) return "An Expander's content is already a stack, so it cannot contain a Column.";
            if (movedExpanders.Count > 0) return "An Expander cannot be placed inside another Expander.";
            if (movedRows.Any(id => document.Rows[id].ChildIds.Any(document.Columns.ContainsKey))) return "A Row that contains Columns cannot be placed inside an Expander.";
            return null;
        }
        // For a plain group target only columns are refused; rows, expanders and controls can sit
        // directly in a group.
        return movedColumns.Count > 0 ? "A Column can only live inside a Row." : null;
    }

    /// <summary>
    /// Filters the document-ordered ids from SelectionOrderIds down to the selected ones, which
    /// fixes the order of the block being moved.
    /// </summary>
    private List<Guid> MovingItems(MobileLayoutDocument document) { List<Guid> result = new(); foreach (var id in SelectionOrderIds(document)) if (Session.SelectedControlIds.Contains(id)) result.Add(id); return result; }
    public bool CanMoveSelection(MobileLayoutGroupSlot group, Guid? before, Guid? after) => CanMoveTo(new MobileDesignerInsertionTarget(group, before, after));
    /// <summary>
    /// The row's own group fills the group slot of the target, so a within-row move stays in the
    /// row's group.
    /// </summary>
    public bool CanMoveSelectionWithinRow(Guid rowId, Guid? before, Guid? after) => CanMoveTo(new MobileDesignerInsertionTarget(GroupOfRowId(rowId), before, after, RowId: rowId));
    public bool CanMoveSelectionTo(MobileDesignerInsertionTarget target) => CanMoveTo(target);
    /// <summary>
    /// With no document loaded this gives an empty list instead of calling MovingItems.
    /// </summary>
    internal List<Guid> SelectionMovingItems() => _document is null ? [] : MovingItems(_document);

    public bool CanPlaceSelectionInRow()
    {
        if (_document is null || !HasValidDocument || Session.HasPendingInspectorEdit) return false;
        // With requireRow null, the run may lie in a group, a column or an expander, but not in a
        // row.
        return LeafSelectionRun(requireRow: null, out _, out _, out _) is not null;
    }

    public bool PlaceSelectionInRow()
    {
        if (_document is null) {Reject("The page layout could not be loaded, so no edit can be committed."); return false;}
        if (RejectIfSelectionLocked("Placing in a row")) return false;
        var run = LeafSelectionRun(requireRow: null, out _, out _, out _);
        if (run is null) {Reject("Select one unbroken run of controls in a single group or column to place them in a row."); return false;}
        // The third element is the owning column id for a run found in a column, and the fourth is
        // the expander id for a run found in an expander.
        var (movedContiguous, firstIndex, ownerColumnId, ownerExpanderId) = run.Value;
        var document = _document.DeepClone();
        var rowId = Guid.NewGuid();
        document.Rows.Add(rowId, new MobileLayoutRow { Id = rowId, Name = GenerateUniqueName(document, "Row") });
        foreach (var id in movedContiguous)
        {
            document.Rows[rowId].ChildIds.Add(id);
            // The same Stretch or Center to Start rewrite as in MoveSelectionTo. Expanders never
            // reach this point, because LeafSelectionRun refuses them.
            if (document.Controls.TryGetValue(id, out var control) && control.Sizing.HorizontalAlignment is MobileHorizontalAlignment.Stretch or MobileHorizontalAlignment.Center)
                document.Controls[id].Sizing = control.Sizing with { HorizontalAlignment = MobileHorizontalAlignment.Start };
        }
        // The run is replaced in place by the new row. For example, container [A, B, C, D] with
        // run [B, C] at index 1 becomes [A, row, D], and the row's children become [B, C].
        if (ownerColumnId is { } columnId) { var container = document.Columns[columnId].ChildIds; container.RemoveRange(firstIndex, movedContiguous.Count); container.Insert(firstIndex, rowId); }
        else if (ownerExpanderId is { } expanderId) { var container = document.Controls[expanderId].ExpanderChildIds; container.RemoveRange(firstIndex, movedContiguous.Count); container.Insert(firstIndex, rowId); }
        else { var container = GroupOfContainerlessRun(movedContiguous[0]) == MobileLayoutGroupSlot.Primary ? document.PrimaryControlIds : document.SecondaryControlIds; container.RemoveRange(firstIndex, movedContiguous.Count); container.Insert(firstIndex, rowId); }
        return CommitDocument(document);
    }

    public bool CanPlaceSelectionInColumn()
    {
        if (_document is null || !HasValidDocument || Session.HasPendingInspectorEdit) return false;
        // requireRow true makes LeafSelectionRun search rows only, so a column can only be created
        // inside a row.
        return LeafSelectionRun(requireRow: true, out _, out _, out _) is not null;
    }

    /// <summary>
    /// Wraps a run inside a row in a new column at the run's position. Unlike PlaceSelectionInRow,
    /// it leaves the controls' alignment unchanged.
    /// </summary>
    public bool PlaceSelectionInColumn()
    {
        if (_document is null) {Reject("The page layout could not be loaded, so no edit can be committed."); return false;}
        if (RejectIfSelectionLocked("Placing in a column")) return false;
        var run = LeafSelectionRun(requireRow: true, out var parentRowId, out var group, out _);
        if (run is null || parentRowId is null) {Reject("Select one unbroken run of controls inside a single row to place them in a column."); return false;}
        var (movedContiguous, firstIndex, _, _) = run.Value;
        var document = _document.DeepClone();
        var columnId = Guid.NewGuid();
        document.Columns.Add(columnId, new MobileLayoutColumn { Id = columnId, Name = GenerateUniqueName(document, "Column") });
        document.Columns[columnId].ChildIds.AddRange(movedContiguous);
        var container = document.Rows[parentRowId.Value].ChildIds;
        container.RemoveRange(firstIndex, movedContiguous.Count);
        container.Insert(firstIndex, columnId);
        return CommitDocument(document);
    }

    /// <summary>
    /// Every selected id must be a leaf control: it must exist in Controls and must not be an
    /// expander, which also excludes selected rows and columns. A container qualifies when its
    /// selected indices number exactly as many as the selection and have no gaps. For example,
    /// indices [2, 3, 4] pass because 4 - 2 + 1 = 3, while [2, 4] fail because 3 ≠ 2. The first
    /// container that qualifies wins, searched in the order groups, columns, expanders, or rows
    /// alone when requireRow is true.
    /// </summary>
    private (List<Guid> Contiguous, int FirstIndex, Guid? ParentRowId, Guid? Expander)? LeafSelectionRun(bool? requireRow, out Guid? parentRowId, out MobileLayoutGroupSlot group, out List<Guid> containerIds)
    {
        parentRowId = null; group = MobileLayoutGroupSlot.Primary; containerIds = [];
        if (_document is null) return null;
        var selection = Session.SelectedControlIds.ToHashSet();
        if (selection.Count == 0 || selection.Any(id => !_document.Controls.ContainsKey(id) || _document.Controls[id].IsExpander)) return null;
        if (requireRow != true)
        {
            foreach (var candidateGroup in new[] { MobileLayoutGroupSlot.Primary, MobileLayoutGroupSlot.Secondary })
            {
                var ids = _document.ControlIdsForSlot(candidateGroup).ToList();
                var indices = Enumerable.Range(0, ids.Count).Where(index => selection.Contains(ids[index])).ToArray();
                if (indices.Length == 0 || indices.Length != selection.Count || indices[^1] - indices[0] + 1 != indices.Length) continue;
                var run = indices.Select(index => ids[index]).ToList();
                if (!run.All(id => _document.Controls.ContainsKey(id))) continue;
                group = candidateGroup; containerIds = ids;
                return (run, indices[0], null, null);
            }
            foreach (var column in _document.Columns.Values)
            {
                var indices = Enumerable.Range(0, column.ChildIds.Count).Where(index => selection.Contains(column.ChildIds[index])).ToArray();
                if (indices.Length == 0 || indices.Length != selection.Count || indices[^1] - indices[0] + 1 != indices.Length) continue;
                var run = indices.Select(index => column.ChildIds[index]).ToList();
                if (!run.All(id => _document.Controls.ContainsKey(id))) continue;
                // The column's group is that of the row holding it. Single expects exactly one
                // such row and throws otherwise.
                group = GroupOfRowId(_document.Rows.Single(pair => pair.Value.ChildIds.Contains(column.Id)).Key);
                containerIds = column.ChildIds;
                return (run, indices[0], column.Id, null);
            }
            foreach (var expander in ExpandersInDocumentOrder(_document))
            {
                var indices = Enumerable.Range(0, expander.ExpanderChildIds.Count).Where(index => selection.Contains(expander.ExpanderChildIds[index])).ToArray();
                if (indices.Length == 0 || indices.Length != selection.Count || indices[^1] - indices[0] + 1 != indices.Length) continue;
                var run = indices.Select(index => expander.ExpanderChildIds[index]).ToList();
                if (!run.All(id => _document.Controls.ContainsKey(id))) continue;
                group = MembershipOf(expander.Id);
                containerIds = expander.ExpanderChildIds;
                return (run, indices[0], null, expander.Id);
            }
            return null;
        }
        // The row branch is the only one that sets parentRowId, which PlaceSelectionInColumn
        // requires.
        foreach (var row in _document.Rows.Values)
        {
            var indices = Enumerable.Range(0, row.ChildIds.Count).Where(index => selection.Contains(row.ChildIds[index])).ToArray();
            if (indices.Length == 0 || indices.Length != selection.Count || indices[^1] - indices[0] + 1 != indices.Length) continue;
            var run = indices.Select(index => row.ChildIds[index]).ToList();
            if (!run.All(id => _document.Controls.ContainsKey(id))) continue;
            parentRowId = row.Id;
            group = GroupOfRowId(row.Id);
            containerIds = row.ChildIds;
            return (run, indices[0], null, null);
        }
        return null;
    }

    /// <summary>
    /// Defaults to Secondary for any id that is not found in the primary list.
    /// </summary>
    private MobileLayoutGroupSlot GroupOfContainerlessRun(Guid leafId) => _document!.PrimaryControlIds.Contains(leafId) ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary;

    /// <summary>
    /// True only when every selected id is a control that RowOf places in some row.
    /// </summary>
    public bool CanMoveSelectionOutOfRow() => _document is not null && HasValidDocument
        && !Session.HasPendingInspectorEdit
        && Session.SelectedControlIds.Count > 0
        && Session.SelectedControlIds.All(id => _document.Controls.ContainsKey(id) && _document.RowOf(id) is not null);
}
