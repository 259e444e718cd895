/*
 * Moves, wraps and regroups the designer's selected controls within a mobile page layout document.
 * Every edit first deep-clones the current document, changes only the clone, and hands it to
 * CommitDocument, so a refused request returns false and leaves _document as it was.
 * MoveSelectionTo runs a chain of guards: empty selection, locked selection, an anchor inside the
 * selection, structural rules from StructuralMoveRejection, and locked containers. It then strips
 * the moving ids from every container and reinserts them, in document order, at the target.
 * PlaceSelectionInRow and PlaceSelectionInColumn use LeafSelectionRun to find one contiguous run
 * of selected controls and replace that run in place with a new Row or Column holding them. The
 * public Can* members answer the same questions without editing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    // One committed action. Stale or invalid drops return false and leave the document untouched.
    private bool MoveSelectionTo(MobileDesignerInsertionTarget target)
    {
        // Nothing to move: this returns quietly, with no rejection message.
        if (_document is null || Session.SelectedControlIds.Count == 0)
        {
            return false;
        }

        // RejectIfSelectionLocked returns true when the locked state forbids the move; the label
        // names the refused action.
        if (RejectIfSelectionLocked("Moving or reordering"))
        {
            return false;
        }

        // When both anchors are set, BeforeControlId wins. An anchor that is itself moving is
        // removed before reinsertion, so the drop would have no stable position and is refused.
        var anchorId = target.BeforeControlId ?? target.AfterControlId;
        if (anchorId is { } anchor && Session.SelectedControlIds.Contains(anchor))
        {
            return false;
        }

        if (StructuralMoveRejection(target) is { } moveRejected)
        {
            // A structure move targeted at a locked row, column, or expander is
            // refused as one named action, never partially applied.
            Reject(moveRejected);
            return false;
        }

        // A drop into a locked container, or a reorder inside one, is refused as
        // one named action. A relative drop resolves to the container that already
        // owns its anchors; only a bare-group drop targets that group directly.
        if (target.RowId is { } rejectedRowId && BlocksLockedContainerReorder(
            rejectedRowId,
            target.BeforeControlId,
            target.AfterControlId))
        {
            return false;
        }

        // Each container kind is checked on its own, so a target naming more than one container
        // must pass every check that applies.
        if (target.ColumnId is { } rejectedColumnId && BlocksLockedContainerReorder(
            rejectedColumnId,
            target.BeforeControlId,
            target.AfterControlId))
        {
            return false;
        }

        if (target.ExpanderId is { } rejectedExpanderId && BlocksLockedContainerReorder(
            rejectedExpanderId,
            target.BeforeControlId,
            target.AfterControlId))
        {
            return false;
        }

        // Only a bare page-group drop reaches this check, which tests the group's own order around
        // the anchors.
        if (target.RowId is null
            && target.ColumnId is null
            && target.ExpanderId is null
            && BlocksLockedRelativeOrder(
                target.Group,
                target.BeforeControlId,
                target.AfterControlId))
        {
            return false;
        }

        // All changes below touch this copy; a failure before CommitDocument discards it.
        var document = _document.DeepClone();
        // MovingItems orders the selection by SelectionOrderIds, so several moved controls keep
        // their relative document order however they were selected.
        var movingIds = MovingItems(document);
        var movingSet = movingIds.ToHashSet();

        // Beyond RemoveIds, the three loops below strip every moving id from each row, column and
        // expander child list, so no id is left in two places after reinsertion.
        RemoveIds(document, movingIds);
        foreach (var row in document.Rows.Values)
        {
            // Walking backwards keeps RemoveAt from shifting indices not yet visited. With [a, b,
            // c] and b, c moving, index 2 drops c, index 1 drops b, and a remains.
            for (var index = row.ChildIds.Count - 1; index >= 0; index--)
            {
                if (movingSet.Contains(row.ChildIds[index]))
                {
                    row.ChildIds.RemoveAt(index);
                }
            }
        }

        foreach (var column in document.Columns.Values)
        {
            for (var index = column.ChildIds.Count - 1; index >= 0; index--)
            {
                if (movingSet.Contains(column.ChildIds[index]))
                {
                    column.ChildIds.RemoveAt(index);
                }
            }
        }

        foreach (var expander in document.Controls.Values.Where(control => control.IsExpander))
        {
            for (var index = expander.ExpanderChildIds.Count - 1; index >= 0; index--)
            {
                if (movingSet.Contains(expander.ExpanderChildIds[index]))
                {
                    expander.ExpanderChildIds.RemoveAt(index);
                }
            }
        }

        // When a target names several containers, Column takes precedence over Row, then Expander,
        // then the page group.
        if (target.ColumnId is { } columnId)
        {
            var children = document.Columns[columnId].ChildIds;
            // InsertionIndex is clamped to Count, so an index past the shortened list appends
            // instead of throwing. With 3 children and an index of 5, the ids go in at 3.
            children.InsertRange(Math.Min(InsertionIndex(children, target.BeforeControlId, target.AfterControlId), children.Count), movingIds);
        }
        else if (target.RowId is { } rowId)
        {
            // A control dropped into a Row shares the row's cells, so a Start or
            // Center alignment resolves to Fill. Expanders keep their alignment.
            var children = document.Rows[rowId].ChildIds;
            foreach (var childId in movingIds)
            {
                // Ids absent from Controls, and Expanders, keep their sizing; only Start and
                // Center change, and End or Fill stay as they are.
                if (document.Controls.TryGetValue(childId, out var moving)
                    && !moving.IsExpander
                    && moving.Sizing.HorizontalAlignment is MobileHorizontalAlignment.Start or MobileHorizontalAlignment.Center)
                {
                    // The with expression builds a new Sizing value, which is stored back through
                    // the dictionary entry.
                    document.Controls[childId].Sizing = moving.Sizing with
                    {
                        HorizontalAlignment = MobileHorizontalAlignment.Fill
                    };
                }
            }

            children.InsertRange(Math.Min(InsertionIndex(children, target.BeforeControlId, target.AfterControlId), children.Count), movingIds);
        }
        else if (target.ExpanderId is { } expanderId)
        {
            var children = document.Controls[expanderId].ExpanderChildIds;
            children.InsertRange(Math.Min(InsertionIndex(children, target.BeforeControlId, target.AfterControlId), children.Count), movingIds);
        }
        else
        {
            // Any group other than Primary lands in SecondaryControlIds.
            var children = target.Group == MobileLayoutGroupSlot.Primary ? document.PrimaryControlIds : document.SecondaryControlIds;
            children.InsertRange(Math.Min(InsertionIndex(children, target.BeforeControlId, target.AfterControlId), children.Count), movingIds);
        }

        return CommitDocument(document);
    }

    private string? StructuralMoveRejection(MobileDesignerInsertionTarget target)
    {
        // Inside MoveSelectionTo this runs only after the null check on _document. The returned
        // text is the user-facing reason, and null means no structural objection.
        var document = _document!;
        var selection = Session.SelectedControlIds.ToHashSet();

        // A Section only sits directly in a page group.
        var selectedRowIds = document.Rows.Keys.Where(selection.Contains).ToList();
        // Columns flagged IsSection are Sections; the rest are plain Columns, and the two follow
        // different rules below.
        var selectedColumns = document.Columns.Values.Where(column => selection.Contains(column.Id)).ToList();
        // A Section may not go into any container at all, whatever other selected items there are.
        if (selectedColumns.Any(column => column.IsSection)
            && (target.RowId is not null || target.ColumnId is not null || target.ExpanderId is not null))
        {
            return "A Section sits directly in a page group.";
        }

        var selectedExpanders = document.Controls.Values
            .Where(control => control.IsExpander && selection.Contains(control.Id))
            .ToList();

        if (target.RowId is { } rowId)
        {
            // An unknown row id raises no structural objection here; this method only judges rows
            // it can find.
            if (!document.Rows.TryGetValue(rowId, out var row))
            {
                return null;
            }

            if (row.IsDesignerLocked)
            {
                return $"Moving or reordering is unavailable: row '{row.Name}' is locked. Unlock it first.";
            }

            // A Row that does not accept Columns takes only controls.
            if (!document.RowAcceptsColumns(rowId)
                && (selectedRowIds.Count > 0 || selectedColumns.Count > 0))
            {
                return "Only controls can be placed inside a Row that is itself inside a Column or Expander.";
            }

            if (selectedRowIds.Count > 0)
            {
                return "A Row cannot be placed inside another row.";
            }

            if (selectedExpanders.Count > 0)
            {
                return "An Expander sits directly in a group, not inside a Row.";
            }

            return null;
        }

        if (target.ColumnId is { } columnId)
        {
            if (!document.Columns.TryGetValue(columnId, out var column))
            {
                return null;
            }

            if (column.IsDesignerLocked)
            {
                return $"Moving or reordering is unavailable: column '{column.Name}' is locked. Unlock it first.";
            }

            if (selectedColumns.Count > 0)
            {
                return "A Column cannot be placed inside another Column.";
            }

            // A Section accepts a Row that already holds Columns; a plain Column does not.
            if (!column.IsSection && selectedRowIds.Any(id => document.Rows[id].ChildIds.Any(document.Columns.ContainsKey)))
            {
                return "A Row that contains Columns cannot be placed inside a Column.";
            }

            if (selectedExpanders.Count > 0)
            {
                return "An Expander sits directly in a group, not inside a Column.";
            }

            return null;
        }

        if (target.ExpanderId is { } expanderId)
        {
            // An id that is missing, or that names a non-Expander control, raises no structural
            // objection.
            if (!document.Controls.TryGetValue(expanderId, out var host) || !host.IsExpander)
            {
                return null;
            }

            if (host.IsDesignerLocked)
            {
                return $"Moving or reordering is unavailable: {host.Name} is locked. Unlock it first.";
            }

            // The Expander branch refuses Columns, Sections included, before it looks at nested
            // Expanders or Rows.
            if (selectedColumns.Count > 0)
            {
                return "An Expander's content is already a stack, so it cannot contain a Column.";
            }

            if (selectedExpanders.Count > 0)
            {
                return "An Expander cannot be placed inside another Expander.";
            }

            if (selectedRowIds.Any(id => document.Rows[id].ChildIds.Any(document.Columns.ContainsKey)))
            {
                return "A Row that contains Columns cannot be placed inside an Expander.";
            }

            return null;
        }

        // Dropped into a page group, a plain Column has no valid host.
        if (selectedColumns.Any(column => !column.IsSection))
        {
            return "A Column can only live inside a Row.";
        }

        return null;
    }

    private List<Guid> MovingItems(MobileLayoutDocument document)
    {
        // The ids come in SelectionOrderIds order, filtered to the selection, so the result's
        // order comes from the document rather than the selection set.
        var movingIds = new List<Guid>();
        foreach (var id in SelectionOrderIds(document))
        {
            if (Session.SelectedControlIds.Contains(id))
            {
                movingIds.Add(id);
            }
        }

        return movingIds;
    }

    /// <summary>
    /// A target with no container means a drop straight into a page group relative to the anchors.
    /// </summary>
    public bool CanMoveSelection(
        MobileLayoutGroupSlot group,
        Guid? before,
        Guid? after) =>
        CanMoveTo(new MobileDesignerInsertionTarget(group, before, after));

    /// <summary>
    /// The group is derived from the row itself, so callers need only the row id.
    /// </summary>
    public bool CanMoveSelectionWithinRow(
        Guid rowId,
        Guid? before,
        Guid? after) =>
        CanMoveTo(new MobileDesignerInsertionTarget(
            GroupOfRowId(rowId),
            before,
            after,
            rowId));

    /// <summary>
    /// The outcome rests on CanMoveTo, like the two overloads above.
    /// </summary>
    public bool CanMoveSelectionTo(MobileDesignerInsertionTarget target) =>
        CanMoveTo(target);

    // The controls a move of the selection would carry, in document order.
    internal List<Guid> SelectionMovingItems() =>
        _document is null ? [] : MovingItems(_document);

    /// <summary>
    /// A null rowsOnly searches groups, columns and expanders but never rows, exactly as false
    /// would.
    /// </summary>
    public bool CanPlaceSelectionInRow() =>
        _document is not null
        && HasValidDocument
        && !Session.HasPendingInspectorEdit
        && LeafSelectionRun(rowsOnly: null, out _, out _, out _) is not null;

    public bool PlaceSelectionInRow()
    {
        if (_document is null)
        {
            // Unlike MoveSelectionTo, a missing document here is reported to the user.
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }

        if (RejectIfSelectionLocked("Placing in a row"))
        {
            return false;
        }

        // The run is found in the live document and applied to the clone; DeepClone keeps the
        // child order, so Index still points at the same run.
        if (LeafSelectionRun(rowsOnly: null, out _, out _, out _) is not { } whole)
        {
            Reject("Select one unbroken run of controls in a single group or column to place them in a row.");
            return false;
        }

        var (leafIds, index, parentColumnId, parentExpanderId) = whole;
        var document = _document.DeepClone();
        // The name is made unique against the clone, which is the document that will receive the
        // new row.
        var rowId = Guid.NewGuid();
        document.Rows.Add(rowId, new MobileLayoutRow
        {
            Id = rowId,
            Name = GenerateUniqueName(document, "Row")
        });
        // The run's order carries over into the new row. No Expander check is needed, because
        // LeafSelectionRun never accepts a selection holding one.
        foreach (var leafId in leafIds)
        {
            document.Rows[rowId].ChildIds.Add(leafId);
            if (document.Controls.TryGetValue(leafId, out var leaf)
                && leaf.Sizing.HorizontalAlignment is MobileHorizontalAlignment.Start or MobileHorizontalAlignment.Center)
            {
                // A control arriving in a Row's shared cells resolves to Fill.
                document.Controls[leafId].Sizing = leaf.Sizing with
                {
                    HorizontalAlignment = MobileHorizontalAlignment.Fill
                };
            }
        }

        // RemoveRange then Insert at the same index swaps the run for the row. With [a, b, c, d]
        // and run b, c at index 1, the result is [a, row, d].
        if (parentColumnId is { } selectedColumnId)
        {
            var selectedColumnChildren = document.Columns[selectedColumnId].ChildIds;
            selectedColumnChildren.RemoveRange(index, leafIds.Count);
            selectedColumnChildren.Insert(index, rowId);
        }
        else if (parentExpanderId is { } selectedExpanderId)
        {
            var selectedExpanderChildren = document.Controls[selectedExpanderId].ExpanderChildIds;
            selectedExpanderChildren.RemoveRange(index, leafIds.Count);
            selectedExpanderChildren.Insert(index, rowId);
        }
        else
        {
            // A containerless run is looked up in the live PrimaryControlIds; if its first id is
            // absent there, the run is taken to be in the Secondary group.
            var selectedGroup = GroupOfContainerlessRun(leafIds[0]);
            var selectedChildren = selectedGroup == MobileLayoutGroupSlot.Primary ? document.PrimaryControlIds : document.SecondaryControlIds;
            selectedChildren.RemoveRange(index, leafIds.Count);
            selectedChildren.Insert(index, rowId);
        }

        return CommitDocument(document);
    }

    /// <summary>
    /// Passing true limits the search to Rows that accept Columns.
    /// </summary>
    public bool CanPlaceSelectionInColumn() =>
        _document is not null
        && HasValidDocument
        && !Session.HasPendingInspectorEdit
        && LeafSelectionRun(rowsOnly: true, out _, out _, out _) is not null;

    public bool PlaceSelectionInColumn()
    {
        if (_document is null)
        {
            Reject("The page layout could not be loaded, so no edit can be committed.");
            return false;
        }

        if (RejectIfSelectionLocked("Placing in a column"))
        {
            return false;
        }

        // parentRowId is set only by the rows-only branch, which is why its Value is read without
        // a check below.
        if (LeafSelectionRun(rowsOnly: true, out var parentRowId, out _, out _) is not { } whole)
        {
            Reject("Select one unbroken run of controls inside a single row to place them in a column.");
            return false;
        }

        var (leafIds, index, _, _) = whole;
        var document = _document.DeepClone();
        var columnId = Guid.NewGuid();
        document.Columns.Add(columnId, new MobileLayoutColumn
        {
            Id = columnId,
            Name = GenerateUniqueName(document, "Column")
        });
        // Unlike placing in a row, wrapping in a column leaves each control's horizontal alignment
        // unchanged.
        document.Columns[columnId].ChildIds.AddRange(leafIds);
        var rowChildren = document.Rows[parentRowId!.Value].ChildIds;
        rowChildren.RemoveRange(index, leafIds.Count);
        // The new Column takes the run's position in the row, just as a new Row does in
        // PlaceSelectionInRow.
        rowChildren.Insert(index, columnId);
        return CommitDocument(document);
    }

    // The selection as one unbroken run of controls: in a page group, a Column
    // or an Expander, or, when rows are required, in a Row that accepts Columns.
    // A selection holding an Expander never qualifies.
    private (List<Guid> LeafIds, int Index, Guid? ParentColumnId, Guid? ParentExpanderId)? LeafSelectionRun(
        bool? rowsOnly,
        out Guid? parentRowId,
        out MobileLayoutGroupSlot group,
        out List<Guid> containerIds)
    {
        // The out values are assigned up front because every return path, including the early
        // nulls, must leave them set.
        parentRowId = null;
        group = MobileLayoutGroupSlot.Primary;
        containerIds = [];
        if (_document is null)
        {
            return null;
        }

        var selection = Session.SelectedControlIds.ToHashSet();
        // Every selected id must be a control and none an Expander; a single exception rules out
        // the whole selection.
        if (selection.Count == 0
            || selection.Any(id => !_document.Controls.TryGetValue(id, out var control) || control.IsExpander))
        {
            return null;
        }

        if (rowsOnly != true)
        {
            // Page groups are tried first, then Columns, then Expanders; the first container that
            // holds the whole run wins.
            foreach (var candidateGroup in new[] { MobileLayoutGroupSlot.Primary, MobileLayoutGroupSlot.Secondary })
            {
                var ids = _document.ControlIdsForSlot(candidateGroup).ToList();
                var indices = Enumerable.Range(0, ids.Count).Where(index => selection.Contains(ids[index])).ToArray();
                // The indices ascend, so the run is unbroken when last - first + 1 equals the
                // count, and it must cover the entire selection. For example, [2, 3, 4] passes (4
                // - 2 + 1 = 3), while [2, 4] fails (3 ≠ 2).
                if (indices.Length == 0 || indices.Length != selection.Count || indices[^1] - indices[0] + 1 != indices.Length)
                {
                    continue;
                }

                var runIds = indices.Select(index => ids[index]).ToList();
                if (runIds.All(_document.Controls.ContainsKey))
                {
                    group = candidateGroup;
                    containerIds = ids;
                    // The returned Index is the run's first position in the container, which the
                    // callers use for RemoveRange and Insert.
                    return (runIds, indices[0], null, null);
                }
            }

            foreach (var column in _document.Columns.Values)
            {
                var indices = Enumerable.Range(0, column.ChildIds.Count).Where(index => selection.Contains(column.ChildIds[index])).ToArray();
                if (indices.Length == 0 || indices.Length != selection.Count || indices[^1] - indices[0] + 1 != indices.Length)
                {
                    continue;
                }

                var runIds = indices.Select(index => column.ChildIds[index]).ToList();
                if (runIds.All(_document.Controls.ContainsKey))
                {
                    // For runs inside a container, group comes from MembershipOf, and containerIds
                    // is the live child list itself, not a copy.
                    group = MembershipOf(column.Id);
                    containerIds = column.ChildIds;
                    return (runIds, indices[0], column.Id, null);
                }
            }

            // Expanders are visited in document order, so if more than one could match, the
            // earliest one is chosen.
            foreach (var expander in ExpandersInDocumentOrder(_document))
            {
                var indices = Enumerable.Range(0, expander.ExpanderChildIds.Count).Where(index => selection.Contains(expander.ExpanderChildIds[index])).ToArray();
                if (indices.Length == 0 || indices.Length != selection.Count || indices[^1] - indices[0] + 1 != indices.Length)
                {
                    continue;
                }

                var runIds = indices.Select(index => expander.ExpanderChildIds[index]).ToList();
                if (runIds.All(_document.Controls.ContainsKey))
                {
                    group = MembershipOf(expander.Id);
                    containerIds = expander.ExpanderChildIds;
                    return (runIds, indices[0], null, expander.Id);
                }
            }

            return null;
        }

        // Only a run inside a Row that accepts Columns can be wrapped in a new Column.
        foreach (var row in _document.Rows.Values)
        {
            // A Row that does not accept Columns is never a candidate, which matches the
            // structural rule in StructuralMoveRejection.
            if (!_document.RowAcceptsColumns(row.Id))
            {
                continue;
            }

            var indices = Enumerable.Range(0, row.ChildIds.Count).Where(index => selection.Contains(row.ChildIds[index])).ToArray();
            if (indices.Length == 0 || indices.Length != selection.Count || indices[^1] - indices[0] + 1 != indices.Length)
            {
                continue;
            }

            var runIds = indices.Select(index => row.ChildIds[index]).ToList();
            if (runIds.All(_document.Controls.ContainsKey))
            {
                // Only this branch sets parentRowId; both parent ids in the tuple stay null.
                parentRowId = row.Id;
                group = GroupOfRowId(row.Id);
                containerIds = row.ChildIds;
                return (runIds, indices[0], null, null);
            }
        }

        // No Row holds the whole selection as one unbroken run.
        return null;
    }

    // The page group that holds a run outside any container.
    private MobileLayoutGroupSlot GroupOfContainerlessRun(Guid leafId) =>
        _document!.PrimaryControlIds.Contains(leafId) ? MobileLayoutGroupSlot.Primary : MobileLayoutGroupSlot.Secondary;

    /// <summary>
    /// Every selected id must be a known control that currently sits in a Row; a single selected
    /// item outside a Row makes the answer false.
    /// </summary>
    public bool CanMoveSelectionOutOfRow() =>
        _document is not null
        && HasValidDocument
        && !Session.HasPendingInspectorEdit
        && Session.SelectedControlIds.Count > 0
        && Session.SelectedControlIds.All(id => _document.Controls.ContainsKey(id) && _document.RowOf(id) is not null);
}
