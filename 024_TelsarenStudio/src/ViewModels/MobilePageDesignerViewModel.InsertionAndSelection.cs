/*
 * Works out where a newly inserted control will land in the mobile page layout and manages which
 * layout items are selected. The SetInsertionTarget overloads store a pending target in
 * Session.InsertionTarget. ResolveInsertionPoint checks that target against _document or builds
 * one from the current selection, and InsertionPreview turns the same state into a group and index
 * for drawing. The selection methods share Session.SelectedControlIds and
 * Session.SelectedInspectorGroup, and those that change state raise property-change notifications
 * and SelectionChanged afterwards. SelectionOrderIds gives the canonical order used to find the
 * last selected item and to re-sort multi-selections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Resolves which region an inserted control will land in: a pending
    /// <see cref="MobileDesignerSessionState.InsertionTarget"/> wins while its anchors are valid,
    /// otherwise it falls back to the current selection (the last selected item in layout order,
    /// else the first selected id's group), else the default group.
    /// </summary>
    private MobileDesignerInsertionTarget ResolveInsertionPoint()
    {
        // Expanders are stored as controls, so an anchor counts as present if it is any control,
        // row or column.
        bool ItemExists(Guid id) => _document.Controls.ContainsKey(id) ||
                                    _document.Rows.ContainsKey(id) ||
                                    _document.Columns.ContainsKey(id);

        // The checks are alternatives, so one valid container anchor is enough even if another is
        // stale. For example, a RowId of a deleted row plus a valid ColumnId still passes. A
        // target that names no container but only stale sibling anchors fails and falls through to
        // the selection.
        if (Session.InsertionTarget is { } target &&
            ((target.RowId is { } rowId && _document.Rows.ContainsKey(rowId)) ||
             (target.ColumnId is { } columnId && _document.Columns.ContainsKey(columnId)) ||
             (target.ExpanderId is { } expanderId &&
              _document.Controls.TryGetValue(expanderId, out var targetExpander) &&
              targetExpander.IsExpander) ||
             (target.RowId is null &&
              target.ColumnId is null &&
              target.ExpanderId is null &&
              (target.BeforeControlId is { } beforeId && ItemExists(beforeId) ||
               target.AfterControlId is { } afterId && ItemExists(afterId) ||
               target.BeforeControlId is null && target.AfterControlId is null))))
        {
            return target;
        }

        if (Session.SelectedControlIds.Count > 0)
        {
            // Walking the canonical order backwards makes the first selected hit the last selected
            // item in layout order. Selected ids that never appear in that order are skipped here
            // and handled after the loop.
            foreach (var id in SelectionOrderIds(_document).Reverse())
            {
                if (!Session.SelectedControlIds.Contains(id)) continue;

                if (_document.Rows.TryGetValue(id, out var row))
                {
                    // A selected row gets different targets depending on its parent. A row outside
                    // any column targets the row itself, or its expander with the row as the after
                    // anchor. A row inside a column targets that column with the row as the after
                    // anchor.
                    var rowColumn = _document.ColumnOf(row.Id);
                    if (rowColumn is null)
                    {
                        var rowExpander = _document.ExpanderOf(row.Id);
                        return rowExpander is null
                            ? new MobileDesignerInsertionTarget(GroupOfRowId(row.Id), null, null, RowId: row.Id)
                            : new MobileDesignerInsertionTarget(MembershipOf(rowExpander.Id), null, row.Id,
                                ExpanderId: rowExpander.Id);
                    }

                    return new MobileDesignerInsertionTarget(GroupOfRowId(row.Id), null, row.Id,
                        ColumnId: rowColumn.Id);
                }

                if (_document.Columns.TryGetValue(id, out var column))
                {
                    // A section column receives the new control directly, with no sibling anchor.
                    // Any other column sends it into its owning row, placed after the column.
                    var owner = column.IsSection
                        ? new MobileDesignerInsertionTarget(MembershipOf(id), null, null,
                            ColumnId: id)
                        : new MobileDesignerInsertionTarget(MembershipOf(id), null, id,
                            RowId: OwnerIdOfColumn(column.Id));

                    return owner;
                }

                // A selected expander becomes both the container and the after anchor.
                if (_document.Controls.TryGetValue(id, out var expanderControl) && expanderControl.IsExpander)
                {
                    return new MobileDesignerInsertionTarget(MembershipOf(id), null,
                        id, ExpanderId: id);
                }

                // A plain control looks for its nearest container in a fixed order: row, then
                // column, then expander. The new control goes after the selected one inside that
                // container.
                var hostingRow = _document.RowOf(id);
                if (hostingRow is not null)
                {
                    return new MobileDesignerInsertionTarget(MembershipOf(id), null, id, RowId: hostingRow.Id);
                }

                var hostingColumn = _document.ColumnOf(id);
                if (hostingColumn is not null)
                {
                    return new MobileDesignerInsertionTarget(MembershipOf(id), null, id, ColumnId: hostingColumn.Id);
                }

                var hostingExpander = _document.ExpanderOf(id);
                if (hostingExpander is not null)
                {
                    return new MobileDesignerInsertionTarget(MembershipOf(id), null, id, ExpanderId: hostingExpander.Id);
                }

                // With no container, the control is placed after the selection at the top level of
                // its group.
                return new MobileDesignerInsertionTarget(MembershipOf(id), null, id);
            }

            // Reached only when no selected id appears in the canonical order. The first selected
            // id supplies just the group, with no anchor.
            var anchorId = Session.SelectedControlIds[0];
            return new MobileDesignerInsertionTarget(MembershipOf(anchorId), null, null);
        }

        // With no target and no selection, the default group slot is used, with no anchors.
        return new MobileDesignerInsertionTarget(default(MobileLayoutGroupSlot), null, null);
    }

    /// <summary>
    /// Canonical top-level layout order for deterministic live selection normalisation.
    /// </summary>
    private static IEnumerable<Guid> SelectionOrderIds(MobileLayoutDocument document)
    {
        // Yields each root container, followed immediately by the children of that container when
        // it is a section column. The result is a two-level, depth-first order.
        foreach (var id in document.RootContainerIds)
        {
            yield return id;
            // Only section columns are expanded, so the contents of other rows and columns are not
            // yielded.
            if (document.Columns.TryGetValue(id, out var column) && column.IsSection)
            {
                foreach (var childId in document.SectionChildIdsOf(id))
                {
                    yield return childId;
                }
            }
        }
    }

    private static int IndexOfControl(IReadOnlyList<Guid> ids, Guid id)
    {
        // Linear search that returns -1 when the id is absent. Callers add 1, so a missing id
        // gives index 0.
        for (var index = 0; index < ids.Count; index++)
        {
            if (ids[index] == id) return index;
        }

        return -1;
    }

    /// <summary>
    /// An item with no group maps to the default slot, the same slot ResolveInsertionPoint uses
    /// when nothing is selected.
    /// </summary>
    private MobileLayoutGroupSlot MembershipOf(Guid controlId) =>
        _document.GroupOfItem(controlId).GetValueOrDefault();

    private string GenerateTimerName(MobileLayoutDocument document)
    {
        // Member names from the page's code are compared case-insensitively, like document names.
        var memberNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parsed = new SourceMemberParser().Parse(_page.Code);
        // When parsing yields nothing, only names already in the document are checked.
        if (parsed is not null)
        {
            memberNames.UnionWith(parsed.Members.Select(member => member.Name));
        }

        // A candidate is rejected if it matches an existing member, or if candidate plus "_Tick"
        // does. For example, if the code contains Timer1_Tick, Timer1 is skipped and Timer2 is
        // tried.
        return GenerateUniqueName(document, "Timer",
            name => memberNames.Contains(name) || memberNames.Contains(name + "_Tick"));
    }

    private static string GenerateUniqueName(
        MobileLayoutDocument document,
        string baseName,
        Func<string, bool>? isReserved = null)
    {
        // Counts up from 1 and returns the first candidate that is not reserved and is not used by
        // any control, row or column, ignoring case. For example, with Label1 and label2 taken,
        // Label3 is returned.
        var number = 1;
        while (true)
        {
            var candidate = $"{baseName}{number}";
            // Comparing with true treats a missing predicate as "not reserved".
            var reserved = isReserved?.Invoke(candidate) == true;
            if (!reserved &&
                document.Controls.Values.All(control => !control.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)) &&
                document.Rows.Values.All(row => !row.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)) &&
                document.Columns.Values.All(column => !column.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }

            number++;
        }
    }

    // Sets which root-container region the next added control lands in (and, when the
    // pointer is over one, which child of it the new control should sit between).
    public void SetInsertionTarget(MobileLayoutGroupSlot group, Guid? beforeControlId, Guid? afterControlId)
    {
        // This overload stores the target without checking that the group or anchors exist.
        // ResolveInsertionPoint does that check later.
        Session.InsertionTarget = new MobileDesignerInsertionTarget(group, beforeControlId, afterControlId);
        // Both notifications are raised so the preview marker and selection-driven views redraw.
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    // Targets inline insertion into an already-identified rows container.
    public void SetInsertionTarget(Guid rowId, Guid? beforeChildId, Guid? afterChildId)
    {
        // The null-conditional also covers a missing document, and an unknown row leaves the
        // current target untouched.
        if (_document?.Rows.ContainsKey(rowId) != true) return;
        Session.InsertionTarget = new MobileDesignerInsertionTarget(GroupOfRowId(rowId),
            beforeChildId, afterChildId, RowId: rowId);
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    // Targets inline insertion into an already-identified column.
    public void SetInsertionTarget(Guid columnId, Guid? beforeChildId, Guid? afterChildId, bool columnTarget)
    {
        if (_document?.Columns.ContainsKey(columnId) != true) return;
        // Column targets take their group from the column's own membership rather than from a
        // caller-supplied group.
        Session.InsertionTarget = new MobileDesignerInsertionTarget(MembershipOf(columnId),
            beforeChildId, afterChildId,
            ColumnId: columnId);
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    // Targets insertion as a direct child of an expander; beforeChildId/afterChildId are the
    // sibling ids among that expander's children.
    public void SetExpanderInsertionTarget(Guid expanderId, Guid? beforeChildId, Guid? afterChildId)
    {
        // Bails out when there is no document, the id is unknown, or the control is not an
        // expander.
        if (_document?.Controls.TryGetValue(expanderId, out var expanderControl) != true ||
            expanderControl is null ||
            !expanderControl.IsExpander) return;
        Session.InsertionTarget = new MobileDesignerInsertionTarget(MembershipOf(expanderId),
            beforeChildId, afterChildId, ExpanderId: expanderId);
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    public void ClearInsertionTarget()
    {
        // Returning early when nothing is pending avoids raising change events for no change.
        if (Session.InsertionTarget is null) return;
        Session.InsertionTarget = null;
        OnPropertyChanged(nameof(InsertionPreview));
        SelectionChanged?.Invoke();
    }

    public (MobileLayoutGroupSlot Group, int Index)? InsertionPreview
    {
        get
        {
            // Returns null only when there is no document; otherwise it always produces a group
            // and an index.
            if (_document is null) return null;
            if (Session.InsertionTarget is { } target)
            {
                if (target.RowId is { } rowId)
                {
                    // For container targets, the before and after anchors are ignored. The marker
                    // goes right after the container's group-level item, as GroupItemOf resolves
                    // it.
                    var rowOrder = _document.ControlIdsForSlot(target.Group);
                    return (target.Group, IndexOfControl(rowOrder, GroupItemOf(rowId)) + 1);
                }
                if (target.ColumnId is { } colId)
                {
                    var colOrder = _document.ControlIdsForSlot(target.Group);
                    var colItemId = GroupItemOf(colId);
                    return (target.Group, IndexOfControl(colOrder, colItemId) + 1);
                }
                if (target.ExpanderId is { } expId)
                {
                    // Point right after the expander box itself.
                    var expOrder = _document.ControlIdsForSlot(target.Group);
                    return (target.Group, IndexOfControl(expOrder, expId) + 1);
                }

                var order = _document.ControlIdsForSlot(target.Group);
                // A present before anchor takes priority, then the slot after a present after
                // anchor, otherwise the end of the group. With order [A, B, C], before B gives 1,
                // after C gives 3, and anchors not in the list give 3.
                var targetIndex = target.BeforeControlId is { } beforeId && order.Contains(beforeId)
                    ? IndexOfControl(order, beforeId)
                    : target.AfterControlId is { } afterId && order.Contains(afterId)
                        ? IndexOfControl(order, afterId) + 1
                        : order.Count;

                return (target.Group, targetIndex);
            }

            if (Session.SelectedControlIds.Count > 0)
            {
                // Mirrors the selection fallback in ResolveInsertionPoint, but always places the
                // marker after the last selected item's group-level entry.
                foreach (var id in SelectionOrderIds(_document).Reverse())
                {
                    if (!Session.SelectedControlIds.Contains(id)) continue;

                    var group = MembershipOf(id);
                    var order = _document.ControlIdsForSlot(group);
                    return (group, IndexOfControl(order, GroupItemOf(id)) + 1);
                }
            }

            // With nothing targeted or selected, the marker sits at the start of the default slot.
            return (default(MobileLayoutGroupSlot), 0);
        }
    }

    public IReadOnlyList<Guid> SelectedControlIds => Session.SelectedControlIds;

    public IReadOnlyList<Guid> SelectableItemIds
    {
        get
        {
            if (_document is not null)
            {
                // Non-visual components come after all layout items. This sequence is the sort
                // order NormaliseSelectionToCompactOrder applies.
                return SelectionOrderIds(_document)
                    .Concat(_document.NonVisualComponents.Select(component => component.Id))
                    .ToArray();
            }

            return Array.Empty<Guid>();
        }
    }

    public MobileLayoutGroupSlot? SelectedInspectorGroup => Session.SelectedInspectorGroup;

    public bool SelectGroup(MobileLayoutGroupSlot group)
    {
        // Fails while an inspector edit is pending, without a document, or for an enum value
        // outside the defined members.
        if (Session.HasPendingInspectorEdit || _document is null || !Enum.IsDefined(group)) return false;
        // Group inspector selection and item selection are mutually exclusive.
        if (SelectedControlIds.Count == 0 && SelectedInspectorGroup == group) return false;

        // Selecting a group empties the item selection before the group is recorded.
        Session.SelectedControlIds.Clear();
        Session.SelectedInspectorGroup = group;
        OnPropertyChanged(nameof(SelectedInspectorGroup));
        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(SelectedControlIds));
        SelectionChanged?.Invoke();
        return true;
    }

    public MobileLayoutControl? SelectedControl =>
        SelectedControlIds.Count == 1 && _document is not null &&
        _document.Controls.TryGetValue(SelectedControlIds[0], out var control)
            ? control
            : null;

    public MobileLayoutRow? SelectedRow =>
        SelectedControlIds.Count == 1 && _document is not null &&
        _document.Rows.TryGetValue(SelectedControlIds[0], out var row)
            ? row
            : null;

    public MobileLayoutColumn? SelectedColumn =>
        SelectedControlIds.Count == 1 && _document is not null &&
        _document.Columns.TryGetValue(SelectedControlIds[0], out var column)
            ? column
            : null;

    public bool IsSelected(Guid controlId) => Session.SelectedControlIds.Contains(controlId);

    public bool SelectControl(Guid controlId)
    {
        if (Session.HasPendingInspectorEdit) return false;
        if (_document is null || !ItemIsSelectable(controlId)) return false;
        // Reselecting the only selected item returns false and raises nothing.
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
        if (SelectedControlIds.Count == 0 && SelectedInspectorGroup is null) return false;

        Session.SelectedControlIds.Clear();
        Session.SelectedInspectorGroup = null;
        OnPropertyChanged(nameof(SelectedInspectorGroup));
        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(SelectedControlIds));
        SelectionChanged?.Invoke();
        return true;
    }

    public bool ToggleControlInSelection(Guid controlId)
    {
        if (Session.HasPendingInspectorEdit) return false;
        if (_document is null || !ItemIsSelectable(controlId)) return false;

        // Remove returns false when the id is absent, so the call adds ids that are missing and
        // removes ids that are present.
        if (!Session.SelectedControlIds.Remove(controlId))
        {
            Session.SelectedControlIds.Add(controlId);
        }

        Session.SelectedInspectorGroup = null;
        OnPropertyChanged(nameof(SelectedInspectorGroup));
        // Sorting happens before the notifications, so observers see the list already in canonical
        // order.
        NormaliseSelectionToCompactOrder();

        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(SelectedControlIds));
        SelectionChanged?.Invoke();
        return true;
    }

    public bool SelectControls(IEnumerable<Guid> controlIds)
    {
        if (Session.HasPendingInspectorEdit) return false;
        if (_document is null) return false;

        // Ids that are not controls, rows or columns are dropped. If none remain, this behaves as
        // ClearSelection and returns its result.
        var ids = controlIds.Where(ItemIsSelectable).ToList();
        if (ids.Count == 0)
        {
            return ClearSelection();
        }

        Session.SelectedControlIds.Clear();
        Session.SelectedControlIds.AddRange(ids);
        Session.SelectedInspectorGroup = null;
        OnPropertyChanged(nameof(SelectedInspectorGroup));
        NormaliseSelectionToCompactOrder();

        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(SelectedControlIds));
        SelectionChanged?.Invoke();
        return true;
    }

    private void NormaliseSelectionToCompactOrder()
    {
        if (_document is null) return;
        // Rebuilds the list in SelectableItemIds order, so a selection of [C, A] over the order
        // [A, B, C] becomes [A, C]. Any selected id that SelectableItemIds does not yield is
        // dropped.
        var ordered = SelectableItemIds.Where(Session.SelectedControlIds.Contains).ToList();
        Session.SelectedControlIds.Clear();
        Session.SelectedControlIds.AddRange(ordered);
    }

    /// <summary>
    /// The null-forgiving operator relies on every caller checking _document first.
    /// </summary>
    private bool ItemIsSelectable(Guid id) =>
        _document!.Controls.ContainsKey(id) || _document.Rows.ContainsKey(id) || _document.Columns.ContainsKey(id);

    private bool PruneSelection()
    {
        if (_document is null) return false;
        // Drops ids that no longer exist in the document and reports whether any were removed. It
        // raises no notifications itself.
        return Session.SelectedControlIds.RemoveAll(
                id => !_document.Controls.ContainsKey(id) &&
                      !_document.Rows.ContainsKey(id) &&
                      !_document.Columns.ContainsKey(id)) > 0;
    }
}
