/*
 * Decides where new items are inserted and tracks which items are selected in the mobile page
 * designer. The insertion point comes from a pinned target in Session while the items it
 * references still exist in the document. Otherwise it comes from the last selected item in
 * display order. InsertionPreview turns either source into a group slot and a top-level index.
 * SelectionOrderIds defines that display order, listing each row's or expander's children before
 * the container itself, and insertion, preview and SelectableItemIds all share it. Every mutator
 * writes Session state, raises the matching property changes and then SelectionChanged, and
 * selection mutators do nothing while an inspector edit is pending.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Returns the target an insert should use: the pinned Session.InsertionTarget if it is still
    /// valid, else a target derived from the selection, else the default group with no anchors.
    /// </summary>
    private MobileDesignerInsertionTarget ResolveInsertionPoint()
    {
        // A loaded document is a precondition; with _document null, the first dictionary access
        // below throws.
        var document = _document!;
        var session = Session;

        // Before/after anchors may name a control, a row or a column, so an anchor counts as
        // existing if any of the three dictionaries holds it.
        bool ItemExists(System.Guid id) =>
            document.Controls.ContainsKey(id) ||
            document.Rows.ContainsKey(id) ||
            document.Columns.ContainsKey(id);

        // A pinned target is kept if whichever of its row, column or expander still exists; a
        // stale container falls through to the next check rather than returning.
        if (session.InsertionTarget is { } pinned)
        {
            if (pinned.RowId is { } rowId && document.Rows.ContainsKey(rowId)) return pinned;
            if (pinned.ColumnId is { } colId && document.Columns.ContainsKey(colId)) return pinned;
            if (pinned.ExpanderId is { } expId
                && document.Controls.TryGetValue(expId, out var expCtrl)
                && expCtrl.IsExpander) return pinned;
            // Anchor checks apply only to group-level targets; a target whose containers are all
            // stale reaches none of these returns and is replaced by the selection-derived one.
            if (pinned.RowId == null && pinned.ColumnId == null && pinned.ExpanderId == null)
            {
                if (pinned.BeforeControlId is { } beforeId && ItemExists(beforeId)) return pinned;
                if (pinned.AfterControlId is { } afterId && ItemExists(afterId)) return pinned;
                if (pinned.BeforeControlId == null && pinned.AfterControlId == null) return pinned;
            }
        }

        // No valid pinned insertion point — derive from selection (already in compact display order).
        if (session.SelectedControlIds.Count > 0)
        {
            // Walks display order backwards, so the last selected item decides. Containers follow
            // their children, so a selected row beats its selected children. Every branch returns,
            // so only the first match in this walk is used.
            foreach (var selectedId in SelectionOrderIds(document).Reverse())
            {
                if (!session.SelectedControlIds.Contains(selectedId)) continue;

                if (document.Rows.TryGetValue(selectedId, out var selectedRow))
                {
                    // A row inside a column gets a target that inserts after the row within that
                    // column.
                    var rowColumn = document.ColumnOf(selectedRow.Id);
                    if (rowColumn != null)
                        return new MobileDesignerInsertionTarget(
                            GroupOfRowId(selectedRow.Id), null, selectedRow.Id, null, rowColumn.Id, null);
                    var rowExpander = document.ExpanderOf(selectedRow.Id);
                    if (rowExpander != null)
                        return new MobileDesignerInsertionTarget(
                            MembershipOf(rowExpander.Id), null, selectedRow.Id, null, null, rowExpander.Id);
                    // A standalone row becomes the row target itself with no anchors, so new items
                    // go into the row rather than beside it.
                    return new MobileDesignerInsertionTarget(
                        GroupOfRowId(selectedRow.Id), null, null, selectedRow.Id, null, null);
                }

                if (document.Columns.TryGetValue(selectedId, out var selectedColumn))
                {
                    // A selected column anchors after itself inside its owning row.
                    return new MobileDesignerInsertionTarget(
                        MembershipOf(selectedId), null, selectedId, OwnerIdOfColumn(selectedColumn.Id), null, null);
                }

                // A selected expander is both the after-anchor and the expander target.
                if (document.Controls.TryGetValue(selectedId, out var selectedControl) && selectedControl.IsExpander)
                    return new MobileDesignerInsertionTarget(
                        MembershipOf(selectedId), null, selectedId, null, null, selectedId);

                // A plain control anchors after itself inside its nearest container: row first,
                // then column, then expander, else at group level.
                var row = document.RowOf(selectedId);
                if (row != null)
                    return new MobileDesignerInsertionTarget(
                        MembershipOf(selectedId), null, selectedId, row.Id, null, null);

                var column = document.ColumnOf(selectedId);
                if (column != null)
                    return new MobileDesignerInsertionTarget(
                        MembershipOf(selectedId), null, selectedId, null, column.Id, null);

                var expander = document.ExpanderOf(selectedId);
                if (expander != null)
                    return new MobileDesignerInsertionTarget(
                        MembershipOf(selectedId), null, selectedId, null, null, expander.Id);

                return new MobileDesignerInsertionTarget(
                    MembershipOf(selectedId), null, selectedId, null, null, null);
            }

            // Fallback: group of the first selected item.
            var firstId = session.SelectedControlIds[0];
            // Reached only if no selected id appears in SelectionOrderIds; it then targets the end
            // of the first selected id's group.
            return new MobileDesignerInsertionTarget(
                MembershipOf(firstId), null, null, null, null, null);
        }

        // No pinned target and no selection: the default group slot with no anchors.
        return new MobileDesignerInsertionTarget(default(MobileLayoutGroupSlot), null, null, null, null, null);
    }

    /// <summary>
    /// Logical selection / insertion anchors in compact display order — rows
    /// expanded into children followed by the row; standalone anchors stay flat.
    /// </summary>
    private System.Collections.Generic.IEnumerable<System.Guid> SelectionOrderIds(MobileLayoutDocument document)
    {
        // Post-order walk: each row's or expander's children are yielded before the container, and
        // a column's children before the column, so Reverse() puts a container ahead of its
        // contents.
        foreach (var id in document.ControlIdsCompactOrder())
        {
            if (document.Rows.TryGetValue(id, out var row))
            {
                foreach (var childId in row.ChildIds)
                {
                    // Column children are expanded through the static overload, which also lists
                    // rows nested in the column before the row id.
                    if (document.Columns.TryGetValue(childId, out var column))
                    {
                        foreach (var colChild in SelectionOrderIds(document, column))
                            yield return colChild;

                        yield return column.Id;
                    }
                    else
                    {
                        yield return childId;
                    }
                }

                yield return id;
            }
            else
            {
                // Rows directly inside an expander yield their children, then the row id, then the
                // expander id last.
                if (document.Controls.TryGetValue(id, out var control) && control.IsExpander)
                {
                    foreach (var childId in control.ExpanderChildIds)
                    {
                        if (document.Rows.TryGetValue(childId, out var nestedRow))
                        {
                            foreach (var rowChild in nestedRow.ChildIds)
                                yield return rowChild;

                            yield return nestedRow.Id;
                        }
                        else
                        {
                            yield return childId;
                        }
                    }
                }

                yield return id;
            }
        }
    }

    /// <summary>
    /// Lists a column's children in order, with each nested row's children before that row's id; it
    /// goes only one row level deep.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Guid> SelectionOrderIds(
        MobileLayoutDocument document, MobileLayoutColumn column)
    {
        foreach (var childId in column.ChildIds)
        {
            if (document.Rows.TryGetValue(childId, out var nestedRow))
            {
                foreach (var rowChild in nestedRow.ChildIds)
                    yield return rowChild;

                yield return nestedRow.Id;
            }
            else
            {
                yield return childId;
            }
        }
    }

    /// <summary>
    /// Linear search that returns -1 when the id is absent. Callers add 1, so a missing id gives
    /// index 0.
    /// </summary>
    private static int IndexOfControl(IReadOnlyList<System.Guid> ids, System.Guid id)
    {
        for (var i = 0; i < ids.Count; i++)
            if (ids[i] == id) return i;
        return -1;
    }

    /// <summary>
    /// Items with no group fall back to the default group slot.
    /// </summary>
    private MobileLayoutGroupSlot MembershipOf(System.Guid controlId)
        => _document!.GroupOfItem(controlId).GetValueOrDefault();

    /// <summary>
    /// Appends 1, 2, 3 and so on until no control, row or column has the name, ignoring case.
    /// Example: with "Label1" and "label2" taken, "Label" yields "Label3".
    /// </summary>
    private static string GenerateUniqueName(MobileLayoutDocument document, string baseName)
    {
        for (var n = 1; ; n++)
        {
            var candidate = $"{baseName}{n}";
            if (document.Controls.Values.All(control => !control.Name.Equals(candidate, System.StringComparison.OrdinalIgnoreCase))
                && document.Rows.Values.All(row => !row.Name.Equals(candidate, System.StringComparison.OrdinalIgnoreCase))
                && document.Columns.Values.All(column => !column.Name.Equals(candidate, System.StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
    }

    /// <summary>
    /// Pins a group-level target without checking that the group or anchors exist;
    /// ResolveInsertionPoint and InsertionPreview check them later.
    /// </summary>
    public void SetInsertionTarget(
        MobileLayoutGroupSlot group, System.Guid? beforeControlId, System.Guid? afterControlId)
    {
        Session.InsertionTarget = new MobileDesignerInsertionTarget(group, beforeControlId, afterControlId, null, null, null);
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Ignored when no document is loaded or the row is unknown, so a stale row id never gets
    /// pinned.
    /// </summary>
    public void SetInsertionTarget(System.Guid rowId, System.Guid? beforeChildId, System.Guid? afterChildId)
    {
        if (_document?.Rows.ContainsKey(rowId) != true) return;
        Session.InsertionTarget = new MobileDesignerInsertionTarget(
            GroupOfRowId(rowId), beforeChildId, afterChildId, rowId, null, null);
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Pins a target inside the column, in the column's own group; ignored when the column is
    /// unknown.
    /// </summary>
    public void SetInsertionTarget(System.Guid columnId, System.Guid? beforeChildId, System.Guid? afterChildId, bool columnTarget)
    {
        if (_document?.Columns.ContainsKey(columnId) != true) return;
        Session.InsertionTarget = new MobileDesignerInsertionTarget(
            MembershipOf(columnId), beforeChildId, afterChildId, null, columnId, null);
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    public void SetExpanderInsertionTarget(System.Guid expanderId, System.Guid? beforeChildId, System.Guid? afterChildId)
    {
        MobileLayoutControl? exp = null;
        // Accepts only an existing control that is an expander; any other id leaves the current
        // target alone.
        if (_document?.Controls.TryGetValue(expanderId, out exp) != true || exp is not { IsExpander: true }) return;
        Session.InsertionTarget = new MobileDesignerInsertionTarget(
            MembershipOf(expanderId), beforeChildId, afterChildId, null, null, expanderId);
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    public void ClearInsertionTarget()
    {
        // Returns early so clearing an already empty target raises no events.
        if (Session.InsertionTarget is null) return;
        Session.InsertionTarget = null;
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Gives the group and top-level index where an insert would land, for drawing an indicator;
    /// null only when no document is loaded.
    /// </summary>
    public (MobileLayoutGroupSlot Group, int Index)? InsertionPreview
    {
        get
        {
            if (_document is null) return null;

            if (Session.InsertionTarget is { } target)
            {
                // Container targets point just after the container's top-level entry; a column
                // uses its owning row's position.
                if (target.RowId is { } pinnedRowId)
                    return (target.Group, IndexOfControl(_document.ControlIdsForSlot(target.Group), pinnedRowId) + 1);
                if (target.ColumnId is { } pinnedColumnId)
                {
                    var ownerId = OwnerIdOfColumn(pinnedColumnId);
                    return (target.Group, IndexOfControl(_document.ControlIdsForSlot(target.Group), ownerId) + 1);
                }
                if (target.ExpanderId is { } pinnedExpanderId)
                    return (target.Group, IndexOfControl(_document.ControlIdsForSlot(target.Group), pinnedExpanderId) + 1);

                var slotIds = _document.ControlIdsForSlot(target.Group);

                int index;
                // Example: slot [A, B, C] gives index 1 for before B, 2 for after B, and 3 (end)
                // when neither anchor is in the slot.
                if (target.BeforeControlId is { } beforeId && slotIds.Contains(beforeId))
                    index = IndexOfControl(slotIds, beforeId);
                else if (target.AfterControlId is { } afterId && slotIds.Contains(afterId))
                    index = IndexOfControl(slotIds, afterId) + 1;
                else
                    index = slotIds.Count;

                return (target.Group, index);
            }

            if (Session.SelectedControlIds.Count > 0)
            {
                // Uses the same last-selected-first walk as ResolveInsertionPoint so the preview
                // matches where the item would go.
                foreach (var selectedId in SelectionOrderIds(_document).Reverse())
                {
                    if (Session.SelectedControlIds.Contains(selectedId))
                    {
                        // A selected row, or any item inside a row, previews after that row in the
                        // row's group.
                        var overlayRow = _document.Rows.TryGetValue(selectedId, out var directRow)
                            ? directRow
                            : _document.RowOf(selectedId);
                        if (overlayRow != null)
                        {
                            var overlayGroup = GroupOfRowId(overlayRow.Id);
                            return (overlayGroup,
                                IndexOfControl(_document.ControlIdsForSlot(overlayGroup), overlayRow.Id) + 1);
                        }

                        // A selected column, or an item inside one, previews after the column's
                        // owning row.
                        if (_document.Columns.TryGetValue(selectedId, out var selectedColumn))
                        {
                            var columnGroup = MembershipOf(selectedId);
                            return (columnGroup, IndexOfControl(_document.ControlIdsForSlot(columnGroup),
                                OwnerIdOfColumn(selectedColumn.Id)) + 1);
                        }

                        var column = _document.ColumnOf(selectedId);
                        if (column != null)
                        {
                            var colGroup = MembershipOf(selectedId);
                            return (colGroup, IndexOfControl(_document.ControlIdsForSlot(colGroup),
                                OwnerIdOfColumn(column.Id)) + 1);
                        }

                        // Otherwise previews just after the selected item, or at 0 if it is not in
                        // the slot list.
                        var group = MembershipOf(selectedId);
                        var slotIds = _document.ControlIdsForSlot(group);
                        return (group, IndexOfControl(slotIds, selectedId) + 1);
                    }
                }
            }

            // Reached with no target and no matching selection: start of the default group.
            return (default(MobileLayoutGroupSlot), 0);
        }
    }

    // Selection state ----------------------------------------

    public IReadOnlyList<System.Guid> SelectedControlIds => Session.SelectedControlIds;

    /// <summary>
    /// A fresh array of every item in display order, or empty without a document.
    /// </summary>
    public IReadOnlyList<System.Guid> SelectableItemIds
        => _document is null ? System.Array.Empty<System.Guid>() : SelectionOrderIds(_document).ToArray();

    public MobileLayoutGroupSlot? SelectedInspectorGroup => Session.SelectedInspectorGroup;

    public bool SelectGroup(MobileLayoutGroupSlot group)
    {
        // Refused during a pending inspector edit, with no document, or for a value outside the
        // enum.
        if (Session.HasPendingInspectorEdit || _document == null || !System.Enum.IsDefined(group)) return false;
        // Choosing the already selected group again changes nothing and raises no events.
        if (SelectedControlIds.Count == 0 && SelectedInspectorGroup == group) return false;
        Session.SelectedControlIds.Clear();
        Session.SelectedInspectorGroup = group;
        OnPropertyChanged(nameof(SelectedInspectorGroup));
        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(SelectedControlIds));
        SelectionChanged?.Invoke();
        return true;
    }

    /// <summary>The single selected item as a control, or <see langword="null"/> for an empty selection, multiple items, or a non-control.</summary>
    public MobileLayoutControl? SelectedControl
        => SelectedControlIds.Count == 1 && (_document?.Controls.TryGetValue(SelectedControlIds[0], out var c) ?? false) ? c : null;

    /// <summary>The single selected item as a row, or null.</summary>
    public MobileLayoutRow? SelectedRow
        => SelectedControlIds.Count == 1 && (_document?.Rows.TryGetValue(SelectedControlIds[0], out var r) ?? false) ? r : null;

    /// <summary>The single selected item as a column, or null.</summary>
    public MobileLayoutColumn? SelectedColumn
        => SelectedControlIds.Count == 1 && (_document?.Columns.TryGetValue(SelectedControlIds[0], out var col) ?? false) ? col : null;

    public bool IsSelected(System.Guid controlId) => Session.SelectedControlIds.Contains(controlId);

    /// <summary>
    /// Returns true only when the selection actually changed, so callers can skip redundant work.
    /// </summary>
    public bool SelectControl(System.Guid controlId)
    {
        if (Session.HasPendingInspectorEdit) return false;
        if (_document == null || !ItemIsSelectable(controlId)) return false;
        // Returns false if the id is already the single selection.
        if (Session.SelectedControlIds.Count == 1 && Session.SelectedControlIds[0] == controlId) return false;
        Session.SelectedControlIds.Clear();
        Session.SelectedControlIds.Add(controlId);
        Session.SelectedInspectorGroup = null;
        OnPropertyChanged(nameof(SelectedInspectorGroup));
        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(SelectedControlIds));
        SelectionChanged?.Invoke();
        return true;
    }

    public bool ClearSelection()
    {
        if (Session.HasPendingInspectorEdit) return false;
        // Returns false when nothing is selected, which SelectControls passes on to its caller.
        if (Session.SelectedControlIds.Count == 0 && Session.SelectedInspectorGroup is null) return false;
        Session.SelectedControlIds.Clear();
        Session.SelectedInspectorGroup = null;
        OnPropertyChanged(nameof(SelectedInspectorGroup));
        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(SelectedControlIds));
        SelectionChanged?.Invoke();
        return true;
    }

    public bool ToggleControlInSelection(System.Guid controlId)
    {
        if (Session.HasPendingInspectorEdit) return false;
        if (_document == null || !ItemIsSelectable(controlId)) return false;
        // Remove returns false when the id was absent, in which case it is added; the call selects
        // or deselects in one step.
        if (!Session.SelectedControlIds.Remove(controlId)) Session.SelectedControlIds.Add(controlId);
        Session.SelectedInspectorGroup = null;
        OnPropertyChanged(nameof(SelectedInspectorGroup));
        // Runs before SelectedControl and SelectedControlIds are announced, so listeners read the
        // list only after this call.
        NormaliseSelectionToCompactOrder();
        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(SelectedControlIds));
        SelectionChanged?.Invoke();
        return true;
    }

    public bool SelectControls(System.Collections.Generic.IEnumerable<System.Guid> controlIds)
    {
        if (Session.HasPendingInspectorEdit) return false;
        if (_document == null) return false;
        // Ids that fail ItemIsSelectable are dropped; if none remain, the call clears the
        // selection instead.
        var validIds = controlIds.Where(ItemIsSelectable).ToList();
        if (validIds.Count == 0) return ClearSelection();
        Session.SelectedControlIds.Clear();
        Session.SelectedControlIds.AddRange(validIds);
        Session.SelectedInspectorGroup = null;
        OnPropertyChanged(nameof(SelectedInspectorGroup));
        NormaliseSelectionToCompactOrder();
        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(SelectedControlIds));
        SelectionChanged?.Invoke();
        return true;
    }
}
