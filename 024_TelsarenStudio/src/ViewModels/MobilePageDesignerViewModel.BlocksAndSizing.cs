/*
 * Locates where the current selection sits in the page layout, builds insertion targets, previews
 * moves between the primary and secondary groups, checks whether a move would cross a locked item,
 * and edits sizing. All of it reads `_document` and `Session.SelectedControlIds`. Every edit
 * follows the same order: bail out with no document or empty selection, reject locked or
 * unsuitable items, deep-clone the document, change the clone, then hand it to `CommitDocument`. A
 * failed guard therefore leaves the live document untouched, and the method returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Finds the first container whose children include every selected id. Rows are scanned before
    /// columns. The result holds the container's own child list, not a copy, plus the position of
    /// the first selected child in container order. Example: row children [A,B,C] and selection
    /// {C,B} filter to [B,C]; the count 2 matches, so Index is 1. If any selected id lies outside
    /// that container the counts differ, and if no container matches the result is null.
    /// </summary>
    private (List<Guid> Items, int Index, Guid? RowId, Guid? ColumnId)? SelectionContainerBlock()
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return null;
        foreach (var row in _document.Rows.Values)
        {
            // Filtering the container's list rather than the selection keeps the children in
            // container order, so children[0] is the topmost selected child.
            var children = row.ChildIds.Where(Session.SelectedControlIds.Contains).ToList();
            if (children.Count == Session.SelectedControlIds.Count)
                return (row.ChildIds, row.ChildIds.IndexOf(children[0]), row.Id, null);
        }
        foreach (var column in _document.Columns.Values)
        {
            var children = column.ChildIds.Where(Session.SelectedControlIds.Contains).ToList();
            if (children.Count == Session.SelectedControlIds.Count)
                return (column.ChildIds, column.ChildIds.IndexOf(children[0]), null, column.Id);
        }
        return null;
    }

    /// <summary>
    /// Builds a target inside a block's row or column. A row's group comes from GroupOfRowId, which
    /// falls back to Primary. A column's group comes from MembershipOf. A block with neither uses
    /// Primary. No expander is set.
    /// </summary>
    private MobileDesignerInsertionTarget ContainerTarget(
        (List<Guid> Items, int Index, Guid? RowId, Guid? ColumnId) block,
        Guid? before,
        Guid? after)
    {
        var group = block.RowId is { } rowId
            ? GroupOfRowId(rowId)
            : block.ColumnId is { } columnId
                ? MembershipOf(columnId)
                : MobileLayoutGroupSlot.Primary;
        return new MobileDesignerInsertionTarget(
            group, before, after, block.RowId, block.ColumnId, null);
    }

    /// The row that owns a column.
    private Guid OwnerIdOfColumn(Guid columnId) =>
        _document!.RowOf(columnId).Id;

    /// The root-level item an item sits under, or the item itself when it is at the root.
    private Guid GroupItemOf(Guid id)
    {
        // Climbs the container chain until ContainerOf reports no parent. Example: a control in a
        // column in a row steps control → column → row, then returns the row's id. Controls can
        // act as containers here too. An unrecognised container type throws rather than being
        // skipped.
        while (true)
        {
            switch (_document!.ContainerOf(id))
            {
                case null:
                    return id;
                case MobileLayoutRow r:
                    id = r.Id;
                    continue;
                case MobileLayoutColumn c:
                    id = c.Id;
                    continue;
                case MobileLayoutControl x:
                    id = x.Id;
                    continue;
                default:
                    throw new InvalidOperationException("Unknown Mobile container.");
            }
        }
    }

    /// <summary>
    /// Prefers RowId, then ColumnId, then ExpanderId as the nested head. A target with none of them
    /// is already at group level and comes back unchanged. Otherwise the new target keeps the group
    /// and drops the container, placing the drop just after the head's root-level item.
    /// </summary>
    private MobileDesignerInsertionTarget AtGroupLevel(MobileDesignerInsertionTarget target)
    {
        var headId = target.RowId ?? target.ColumnId ?? target.ExpanderId;
        if (headId is not { } id) return target;
        var row = GroupItemOf(id);
        return new MobileDesignerInsertionTarget(target.Group, null, row);
    }

    /// <summary>
    /// Items with no recorded group count as Primary.
    /// </summary>
    private MobileLayoutGroupSlot GroupOfRowId(Guid rowId) =>
        _document!.GroupOfItem(rowId) ?? MobileLayoutGroupSlot.Primary;

    /// <summary>
    /// Returns the full primary-then-secondary order the move would produce, without changing the
    /// document. Works on copies of both group lists: selected ids are taken in compact order,
    /// removed from both groups, then inserted as one block into the destination group. Example:
    /// primary [A,B,C,D], selection {B}, after C: removal gives [A,C,D], C sits at 1, insertion at
    /// 2 gives [A,C,B,D].
    /// </summary>
    public IReadOnlyList<Guid>? PreviewMove(
        MobileLayoutGroupSlot toGroup,
        Guid? beforeControlId,
        Guid? afterControlId)
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return null;
        // Only the before id, or the after id when before is absent, is checked. Anchoring on a
        // selected item yields null, because that item is about to be removed.
        if ((beforeControlId ?? afterControlId) is { } anchor && Session.SelectedControlIds.Contains(anchor)) return null;
        var primary = _document.PrimaryControlIds.ToList();
        var secondary = _document.SecondaryControlIds.ToList();
        var ordered = _document.ControlIdsCompactOrder()
            .Where(Session.SelectedControlIds.Contains).ToList();
        RemoveIds(primary, secondary, ordered);

        var target = toGroup == MobileLayoutGroupSlot.Primary ? primary : secondary;
        var insertionIndex = InsertionIndex(target, beforeControlId, afterControlId);
        target.InsertRange(Math.Min(insertionIndex, target.Count), ordered);
        return primary.Concat(secondary).ToArray();
    }
    /// <summary>
    /// Reports the first group, Primary before Secondary, that holds any selected control, with the
    /// first and last selected ids in that slot's order. A selection spanning both groups reports
    /// only its Primary part. With nothing selected it returns Primary with both ids null.
    /// </summary>
    private (MobileLayoutGroupSlot Group, Guid? First, Guid? Last) SelectionBlock()
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return (MobileLayoutGroupSlot.Primary, null, null);
        foreach (var group in new[] { MobileLayoutGroupSlot.Primary, MobileLayoutGroupSlot.Secondary })
        {
            var ordered = _document.ControlIdsForSlot(group).Where(Session.SelectedControlIds.Contains).ToList();
            if (ordered.Count > 0) return (group, ordered[0], ordered[^1]);
        }
        return (MobileLayoutGroupSlot.Primary, null, null);
    }

    /// <summary>
    /// Only selected items already in the destination group count. The scanned span runs from the
    /// earliest of the selection or target to the latest of them. Example: ids [A,B,L,C], selection
    /// {B}, before C: target 3, span 1..2. B is skipped as selected, and a locked L at 2 blocks the
    /// move. With report false the check is silent, so callers can probe.
    /// </summary>
    private bool BlocksLockedRelativeOrder(
        MobileLayoutGroupSlot toGroup,
        Guid? beforeControlId,
        Guid? afterControlId,
        bool report = true)
    {
        var selected = _document!.ControlIdsCompactOrder()
            .Where(Session.SelectedControlIds.Contains).ToList();
        selected = selected.Where(id => MembershipOf(id) == toGroup).ToList();
        if (selected.Count == 0) return false;

        if ((beforeControlId ?? afterControlId) is not { } referenceId) return false;
        var ids = _document.ControlIdsForSlot(toGroup);
        var selectedIndexes = selected
            .Select(id => IndexOfControl(ids, id))
            .Where(index => index >= 0)
            .Order()
            .ToArray();
        if (selectedIndexes.Length == 0) return false;

        // A before id found in the list wins. Otherwise the slot after the reference id is used.
        var targetIndex = beforeControlId is { } before &&
                          IndexOfControl(ids, before) is var beforeIndex && beforeIndex >= 0
            ? beforeIndex
            : IndexOfControl(ids, referenceId) + 1;
        var minimum = Math.Min(selectedIndexes[0], targetIndex);
        var maximum = Math.Max(selectedIndexes[^1], targetIndex - 1);
        for (var index = minimum; index <= maximum; index++)
        {
            if (index < 0 || index >= ids.Count || selected.Contains(ids[index])) continue;
            // Only rows and controls are checked for locks here. Ids that are neither, or
            // unlocked, are passed over.
            if (!(_document.Rows.TryGetValue(ids[index], out var row) && row.IsDesignerLocked ||
                  _document.Controls.TryGetValue(ids[index], out var control) && control.IsDesignerLocked))
                continue;
            // The lock test above has already proved the id is a row or a control, so the Controls
            // indexer fallback has a key.
            var name = _document.Rows.TryGetValue(ids[index], out var lockedRow)
                ? lockedRow.Name
                : _document.Controls[ids[index]].Name;
            if (report) Reject($"Moving across the locked '{name}' is blocked. Unlock it first.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Applies the same span rule inside one container's child list: a row, a column, or an
    /// expander's ExpanderChildIds. An unknown id or a non-expander control yields false. Selected
    /// children are read from that list only.
    /// </summary>
    private bool BlocksLockedContainerReorder(
        Guid containerId,
        Guid? beforeChildId,
        Guid? afterChildId,
        bool report = true)
    {
        var ids = _document!.Rows.TryGetValue(containerId, out var row) ? row.ChildIds :
            _document.Columns.TryGetValue(containerId, out var column) ? column.ChildIds :
            _document.Controls.TryGetValue(containerId, out var expander) && expander.IsExpander
                ? expander.ExpanderChildIds
                : null;
        if (ids is null) return false;

        var selected = ids.Where(Session.SelectedControlIds.Contains).ToList();
        if (selected.Count == 0) return false;

        if ((beforeChildId ?? afterChildId) is not { } referenceId) return false;
        var selectedIndexes = selected
            .Select(id => IndexOfControl(ids, id))
            .Where(index => index >= 0)
            .Order()
            .ToArray();
        if (selectedIndexes.Length == 0) return false;

        var targetIndex = beforeChildId is { } before &&
                          IndexOfControl(ids, before) is var beforeIndex && beforeIndex >= 0
            ? beforeIndex
            : IndexOfControl(ids, referenceId) + 1;
        var minimum = Math.Min(selectedIndexes[0], targetIndex);
        var maximum = Math.Max(selectedIndexes[^1], targetIndex - 1);
        for (var index = minimum; index <= maximum; index++)
        {
            if (index < 0 || index >= ids.Count || selected.Contains(ids[index])) continue;
            // The name is looked up before the lock test, with an empty-string fallback for ids
            // found in no map.
            var name = _document.Controls.TryGetValue(ids[index], out var lockedControl)
                ? lockedControl.Name
                : _document.Rows.TryGetValue(ids[index], out var lockedRow)
                    ? lockedRow.Name
                    : _document.Columns.TryGetValue(ids[index], out var lockedColumn)
                        ? lockedColumn.Name
                        : "";
            // Unlike the group-level check, locked columns also block here.
            if (!(_document.Controls.TryGetValue(ids[index], out var control) && control.IsDesignerLocked ||
                  _document.Rows.TryGetValue(ids[index], out var childRow) && childRow.IsDesignerLocked ||
                  _document.Columns.TryGetValue(ids[index], out var childColumn) && childColumn.IsDesignerLocked))
                continue;
            if (report) Reject($"Moving across the locked '{name}' is blocked. Unlock it first.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Both helpers return null when there is no document or the slot is empty.
    /// </summary>
    private Guid? FirstId(MobileLayoutGroupSlot group) =>
        _document?.ControlIdsForSlot(group) is { Count: > 0 } ids ? ids[0] : null;
    private Guid? LastId(MobileLayoutGroupSlot group) =>
        _document?.ControlIdsForSlot(group) is { Count: > 0 } ids ? ids[^1] : null;
    /// <summary>
    /// A found before id gives its own index. A missing before id is clamped up to 0. An after id
    /// gives the next index, or the end when it is missing. No anchor also means the end. Example:
    /// [A,B,C] after B gives 2.
    /// </summary>
    private static int InsertionIndex(List<Guid> ids, Guid? beforeControlId, Guid? afterControlId)
    {
        if (beforeControlId is { } before) return Math.Max(0, IndexOfControl(ids, before));
        if (afterControlId is { } after) return IndexOfControl(ids, after) < 0 ? ids.Count : IndexOfControl(ids, after) + 1;
        return ids.Count;
    }
    /// <summary>
    /// Besides leaving both groups, a removed id that is the footer row also clears FooterRowId.
    /// </summary>
    private static void RemoveIds(MobileLayoutDocument document, IReadOnlyList<Guid> ids)
    {
        RemoveIds(document.PrimaryControlIds, document.SecondaryControlIds, ids);
        if (document.FooterRowId is { } footer && ids.Contains(footer)) document.FooterRowId = null;
    }
    private static void RemoveIds(List<Guid> primary, List<Guid> secondary, IReadOnlyList<Guid> ids)
    {
        // Each list loses only its first occurrence of each id.
        foreach (var id in ids) { primary.Remove(id); secondary.Remove(id); }
    }

    /// <summary>
    /// Applies mode and alignment together to every selected control. PreferredWidth survives only
    /// in Preferred mode and is otherwise cleared. The width is stored as given, without the
    /// rounding and clamping that SetSelectionPreferredWidth applies.
    /// </summary>
    public bool SetWidthModeAndSelection(MobileWidthMode mode, MobileHorizontalAlignment alignment, double? preferredWidth = null)
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        if (RejectIfSelectionLocked("Sizing or alignment editing")) return false;
        if (RejectIfSelectionContainsRow()) return false;
        var document = _document.DeepClone();
        foreach (var id in Session.SelectedControlIds)
        {
            var control = document.Controls[id];
            // The record copy leaves the other sizing fields as they were.
            var sizing = control.Sizing with { WidthMode = mode, HorizontalAlignment = alignment };
            sizing.PreferredWidth = mode == MobileWidthMode.Preferred ? preferredWidth : null;
            control.Sizing = sizing;
        }
        return CommitDocument(document);
    }

    /// <summary>Sets the width mode of the selection.</summary>
    public bool SetSelectionWidthMode(MobileWidthMode mode) =>
        Enum.IsDefined(mode)
        && EditSelectionSizing(s => s with { WidthMode = mode });

    /// <summary>
    /// Enum.IsDefined turns away out-of-range casts before any guard or clone runs.
    /// </summary>
    public bool SetSelectionAlignment(MobileHorizontalAlignment alignment) =>
        Enum.IsDefined(alignment)
        && EditSelectionSizing(s => s with { HorizontalAlignment = alignment });

    /// <summary>
    /// Setting a width forces Preferred mode and turns Stretch into Start, while other alignments
    /// stay. The width is rounded and clamped against the control's current limits. Example: 30.4
    /// with MinimumWidth 0 becomes 44.
    /// </summary>
    public bool SetSelectionPreferredWidth(double width) =>
        double.IsFinite(width) && EditSelectionSizing(sizing => sizing with
        {
            WidthMode = MobileWidthMode.Preferred,
            HorizontalAlignment = sizing.HorizontalAlignment == MobileHorizontalAlignment.Stretch ? MobileHorizontalAlignment.Start : sizing.HorizontalAlignment,
            PreferredWidth = ClampAuthoredWidth(width, sizing),
        });

    /// Caps the selected images at <paramref name="height"/>, rounded and clamped to 44...1024.
    public bool SetSelectionImageMaximumHeight(double height)
    {
        // Every selected id must be an image view. A single other control makes the whole call
        // return false without a message. Example: 20 becomes 44, and 500.6 becomes 501.
        if (!double.IsFinite(height) || _document is null || Session.SelectedControlIds.Count == 0 ||
            !Session.SelectedControlIds.All(id => _document.Controls.TryGetValue(id, out var control) &&
                control.Type == MobileLayoutControlType.ImageView)) return false;
        return EditSelectionSizing(sizing => sizing with { ImageMaximumHeight = Math.Clamp(Math.Round(height), 44, 1024) });
    }

    /// Sets a Canvas's PreferredHeight as an authored initial property, dropping it when it
    /// equals the default.
    public bool SetCanvasPreferredHeight(Guid canvasId, double height)
    {
        // Works on the given canvas id, not on the selection, so a locked canvas gets its own
        // rejection message here.
        if (!double.IsFinite(height) || _document is null ||
            !_document.Controls.TryGetValue(canvasId, out var control) ||
            control.Type != MobileLayoutControlType.Canvas) return false;
        if (control.IsDesignerLocked)
        {
            Reject($"Sizing or alignment editing is unavailable: {control.Name} is locked. Unlock first.");
            return false;
        }

        var clamped = Math.Clamp(Math.Round(height), 44, 1024);
        // Single throws unless the canvas descriptors hold exactly one PreferredHeight field.
        var descriptor = MobileInitialProperties.ForType(MobileLayoutControlType.Canvas)
            .Single(field => field.Name == "PreferredHeight");
        // Round-trip formatting with the invariant culture keeps the text independent of the
        // user's locale before it is canonicalised.
        var value = descriptor.Canonicalise(clamped.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

        var document = _document.DeepClone();
        // Removing a value equal to the default, rather than storing it, keeps unset and default
        // heights identical in the document.
        if (value == descriptor.DefaultValue)
            document.Controls[canvasId].InitialProperties.Remove(descriptor.Name);
        else
            document.Controls[canvasId].InitialProperties[descriptor.Name] = value;
        return CommitDocument(document);
    }

    /// <summary>
    /// The lower bound is the larger of 44 and MinimumWidth, and the upper bound is the smaller of
    /// 1024 and MaximumWidth. Math.Clamp throws if a MinimumWidth above 1024 pushes the lower bound
    /// past the upper one.
    /// </summary>
    private static double ClampAuthoredWidth(double width, MobileControlSizing sizing) =>
        Math.Clamp(Math.Round(width), Math.Max(44, sizing.MinimumWidth), Math.Min(1024, sizing.MaximumWidth));

    /// <summary>
    /// Shared pipeline for the selection sizing setters. Guards run in order: no selection, then
    /// locked items, then rows, columns or expanders. After the guards, the edit maps each selected
    /// control's sizing on the clone.
    /// </summary>
    private bool EditSelectionSizing(Func<MobileControlSizing, MobileControlSizing> edit)
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        if (RejectIfSelectionLocked("Sizing or alignment editing")) return false;
        if (RejectIfSelectionContainsRow()) return false;
        var document = _document.DeepClone();
        foreach (var id in Session.SelectedControlIds) document.Controls[id].Sizing = edit(document.Controls[id].Sizing);
        return CommitDocument(document);
    }

    /// Rejects a sizing edit when the selection holds a Row, Column or Expander.
    private bool RejectIfSelectionContainsRow()
    {
        // Returns false with no message when there is no document or none of the selected ids is a
        // row, column or expander.
        if (_document is null ||
            !Session.SelectedControlIds.Any(id =>
                _document.Rows.ContainsKey(id) || _document.Columns.ContainsKey(id) ||
                (_document.Controls.TryGetValue(id, out var control) && control.IsExpander)))
            return false;
        Reject("A Row, Column or Expander spans its container and has no width or alignment " +
               "settings. Select its children to size them.");
        return true;
    }

    /// Restores the default sizing of the selected items.
    public bool ResetLayoutOfSelection()
    {
        // Rows and columns are allowed here, unlike the sizing setters. Each id is reset by its
        // kind, and ids found in no map are skipped.
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        if (RejectIfSelectionLocked("Layout reset")) return false;
        var document = _document.DeepClone();
        foreach (var id in Session.SelectedControlIds)
        {
            if (document.Rows.TryGetValue(id, out var row)) row.Sizing = new MobileRowSizing();
            else if (document.Columns.TryGetValue(id, out var column)) column.Sizing = new MobileColumnSizing();
            else if (document.Controls.TryGetValue(id, out var control))
            {
                // Control defaults depend on the control type. Expanders also get fresh expander
                // sizing.
                document.Controls[id].Sizing = MobileControlSizing.ForType(control.Type);
                if (control.IsExpander) document.Controls[id].ExpanderSizing = new MobileExpanderSizing();
            }
        }
        return CommitDocument(document);
    }
}
