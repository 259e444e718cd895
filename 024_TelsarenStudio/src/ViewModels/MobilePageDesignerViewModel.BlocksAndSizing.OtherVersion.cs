/*
 * Works out where and whether the current selection may move, and applies width, alignment and
 * height edits to it. The move helpers read the selection's id order in the primary and secondary
 * groups or inside one container, and they do not mutate the document. The sizing methods share
 * one path: check that a document and a selection exist, refuse locked or container selections,
 * edit a deep clone, then hand it to CommitDocument and return its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    // The Row or Column whose children hold every selected control, with the
    // index of the first selected child; null when no single container does.
    private (List<Guid> Children, int Index, Guid? RowId, Guid? ColumnId)? SelectionContainerBlock()
    {
        // Rows are scanned before columns, so if a row and a column both list every selected id,
        // the row is returned.
        if (_document is null || Session.SelectedControlIds.Count == 0) return null;
        foreach (var row in _document.Rows.Values)
        {
            // The selected children are taken in the container's own order, so the index is the
            // first selected child's position there, not the first id picked.
            var inSelection = row.ChildIds.Where(Session.SelectedControlIds.Contains).ToList();
            if (inSelection.Count == Session.SelectedControlIds.Count)
                return (row.ChildIds, row.ChildIds.IndexOf(inSelection[0]), row.Id, null);
        }
        foreach (var column in _document.Columns.Values)
        {
            var inSelection = column.ChildIds.Where(Session.SelectedControlIds.Contains).ToList();
            if (inSelection.Count == Session.SelectedControlIds.Count)
                return (column.ChildIds, column.ChildIds.IndexOf(inSelection[0]), null, column.Id);
        }
        return null;
    }

    // Where a wrap container is inserted: inside the block's own row or column,
    // in the group that holds that row.
    private MobileDesignerInsertionTarget ContainerTarget(
        (List<Guid> Children, int Index, Guid? RowId, Guid? ColumnId) block,
        Guid? before, Guid? after)
    {
        // A column has no group of its own, so its group is found through the row that lists it. A
        // block with neither id falls back to Primary.
        var group = block.RowId is { } rowId ? GroupOfRowId(rowId)
            : block.ColumnId is { } columnId ? GroupOfRowId(OwnerIdOfColumn(columnId))
            : MobileLayoutGroupSlot.Primary;
        return new MobileDesignerInsertionTarget(group, before, after, block.RowId, block.ColumnId, null);
    }

    /// <summary>
    /// Single throws unless exactly one row lists the column among its children.
    /// </summary>
    private Guid OwnerIdOfColumn(Guid columnId) =>
        _document!.Rows.Single(pair => pair.Value.ChildIds.Contains(columnId)).Key;

    /// <summary>
    /// When the row belongs to no group, GetValueOrDefault gives the enum's default value.
    /// </summary>
    private MobileLayoutGroupSlot GroupOfRowId(Guid rowId) => _document!.GroupOfItem(rowId).GetValueOrDefault();

    // The VM hook read during a drag: where the selection would be, compact.
    // Nothing is mutated: the order is worked out on copies of the id lists.
    public IReadOnlyList<Guid>? PreviewMove(MobileLayoutGroupSlot toGroup, Guid? beforeControlId, Guid? afterControlId)
    {
        // Null means no preview: there is no document, nothing is selected, or the drop anchor is
        // itself selected.
        if (_document is null || Session.SelectedControlIds.Count == 0) return null;
        var reference = beforeControlId ?? afterControlId;
        if (reference is { } referenceId && Session.SelectedControlIds.Contains(referenceId)) return null;

        var primary = _document.PrimaryControlIds.ToList();
        var secondary = _document.SecondaryControlIds.ToList();
        // The moved ids keep ControlIdsCompactOrder order, so a block of several controls lands in
        // that relative order.
        var selected = _document.ControlIdsCompactOrder().Where(Session.SelectedControlIds.Contains).ToList();
        // The selected ids are taken out of both copies before the index is found, so the anchor's
        // position is measured without them. Example: primary [A,B,C,D], selected {B,D}, before C:
        // after removal [A,C], the index is 1, the result is [A,B,D,C].
        RemoveIds(primary, secondary, selected);

        var ids = toGroup == MobileLayoutGroupSlot.Primary ? primary : secondary;
        var index = InsertionIndex(ids, beforeControlId, afterControlId);
        // The Min keeps InsertRange in range if the computed index is past the end of the list.
        ids.InsertRange(Math.Min(index, ids.Count), selected);
        // The preview is one flat list: primary first, then secondary.
        return primary.Concat(secondary).ToArray();
    }

    private (MobileLayoutGroupSlot Group, Guid? First, Guid? Last) SelectionBlock()
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return (MobileLayoutGroupSlot.Primary, null, null);
        foreach (var group in new[] { MobileLayoutGroupSlot.Primary, MobileLayoutGroupSlot.Secondary })
        {
            // Primary is checked before Secondary, so a selection split across groups reports only
            // its primary part.
            var inSelection = _document.ControlIdsForSlot(group).Where(Session.SelectedControlIds.Contains).ToList();
            if (inSelection.Count > 0) return (group, inSelection[0], inSelection[^1]);
        }
        return (MobileLayoutGroupSlot.Primary, null, null);
    }

    // Refuses a move whose span in the target group crosses a locked row or
    // control.
    private bool BlocksLockedRelativeOrder(MobileLayoutGroupSlot toGroup, Guid? beforeControlId, Guid? afterControlId, bool report = true)
    {
        var selectedOrder = _document!.ControlIdsCompactOrder().Where(Session.SelectedControlIds.Contains).ToList();
        // Only selected ids already in the target group are checked. A move that comes only from
        // the other group passes here.
        selectedOrder = selectedOrder.Where(id => MembershipOf(id) == toGroup).ToList();
        if (selectedOrder.Count == 0) return false;
        var reference = beforeControlId ?? afterControlId;
        if (reference is not { } anchorId) return false;

        var ids = _document.ControlIdsForSlot(toGroup);
        var selectedIndexes = selectedOrder
            .Select(id => IndexOfControl(ids, id))
            .Where(index => index >= 0)
            .Order()
            .ToArray();
        if (selectedIndexes.Length == 0) return false;

        // Before-anchor present: insertion goes at its index. Otherwise it goes after the anchor,
        // which is the after-anchor when no before-anchor is given.
        var insertionIndex = beforeControlId is {} beforeId && IndexOfControl(ids, beforeId) is { } beforeIndex and >= 0
            ? beforeIndex
            : IndexOfControl(ids, anchorId) + 1;
        // The scanned span runs from the first moved or insertion slot to the last one. Example:
        // ids [A,B,L,C,D], A selected, before D: insertion 4, span 0..3, so the locked L at index
        // 2 is crossed.
        var firstMoved = Math.Min(selectedIndexes[0], insertionIndex);
        var lastMoved = Math.Max(selectedIndexes[^1], insertionIndex - 1);
        for (var offset = firstMoved; offset <= lastMoved; offset++)
        {
            // Selected ids are skipped because moving them is the point; only ids that would be
            // passed over count.
            if (offset < 0 || offset >= ids.Count || selectedOrder.Contains(ids[offset])) continue;
            var id = ids[offset];
            // An id is checked as a row first and then as a control, because group lists can hold
            // both.
            var locked = (_document.Rows.TryGetValue(id, out var row) && row.IsDesignerLocked)
                || (_document.Controls.TryGetValue(id, out var control) && control.IsDesignerLocked);
            if (!locked) continue;
            var name = _document.Rows.TryGetValue(id, out var lockedRow) ? lockedRow.Name
                : _document.Controls[id].Name;
            // With report false the check is silent, so a caller can test a drop target during a
            // drag without showing a message.
            if (report) Reject($"Moving across the locked '{name}' is blocked. Unlock it first.");
            return true;
        }
        return false;
    }

    // The same refusal within the children of one Row, Column or Expander.
    private bool BlocksLockedContainerReorder(Guid containerId, Guid? beforeChildId, Guid? afterChildId, bool report = true)
    {
        // Only rows, columns and expanders have child lists. For any other id nothing is blocked.
        var ids = _document!.Rows.TryGetValue(containerId, out var row) ? row.ChildIds
            : _document.Columns.TryGetValue(containerId, out var column) ? column.ChildIds
            : _document.Controls.TryGetValue(containerId, out var expander) && expander.IsExpander ? expander.ExpanderChildIds
            : null;
        if (ids is null) return false;
        var selectedOrder = ids.Where(Session.SelectedControlIds.Contains).ToList();
        if (selectedOrder.Count == 0) return false;

        var reference = beforeChildId ?? afterChildId;
        if (reference is not { } anchorId) return false;
        var selectedIndexes = selectedOrder
            .Select(id => IndexOfControl(ids, id))
            .Where(index => index >= 0)
            .Order()
            .ToArray();
        if (selectedIndexes.Length == 0) return false;
        // Here a before-child that is not found also falls back to the anchor-plus-one rule. Since
        // the anchor is that same child, the result is its index plus one.
        var insertionIndex = beforeChildId is {} beforeChild && IndexOfControl(ids, beforeChild) >= 0
            ? IndexOfControl(ids, beforeChild)
            : IndexOfControl(ids, anchorId) + 1;
        var firstMoved = Math.Min(selectedIndexes[0], insertionIndex);
        var lastMoved = Math.Max(selectedIndexes[^1], insertionIndex - 1);
        for (var offset = firstMoved; offset <= lastMoved; offset++)
        {
            if (offset < 0 || offset >= ids.Count || selectedOrder.Contains(ids[offset])) continue;
            var id = ids[offset];
            // The name is looked up before the lock test so the message can use it. An id not
            // found as a control, row or column gets an empty name.
            var name = _document.Controls.TryGetValue(id, out var control) ? control.Name
                : _document.Rows.TryGetValue(id, out var lockedRow) ? lockedRow.Name
                : _document.Columns.TryGetValue(id, out var lockedColumn) ? lockedColumn.Name : "";
            // Inside a container a child can be a control, a row or a column, so all three lock
            // flags are checked.
            var locked = (_document.Controls.TryGetValue(id, out var c) && c.IsDesignerLocked)
                || (_document.Rows.TryGetValue(id, out var rw) && rw.IsDesignerLocked)
                || (_document.Columns.TryGetValue(id, out var cl) && cl.IsDesignerLocked);
            if (!locked) continue;
            if (report) Reject($"Moving across the locked '{name}' is blocked. Unlock it first.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Null when there is no document or the group is empty. LastId does the same check for the
    /// other end.
    /// </summary>
    private Guid? FirstId(MobileLayoutGroupSlot group) => _document?.ControlIdsForSlot(group) is { Count: > 0 } ids ? ids[0] : null;
    private Guid? LastId(MobileLayoutGroupSlot group)
    {
        var ids = _document?.ControlIdsForSlot(group);
        return ids is { Count: > 0 } ? ids[^1] : null;
    }

    private static int InsertionIndex(List<Guid> ids, Guid? beforeControlId, Guid? afterControlId)
    {
        // A before-anchor that is not found gives 0 through the Max, so the block goes to the
        // front.
        if (beforeControlId is { } beforeId) return Math.Max(0, IndexOfControl(ids, beforeId));
        if (afterControlId is { } afterId)
            return IndexOfControl(ids, afterId) < 0 ? ids.Count : IndexOfControl(ids, afterId) + 1;
        // With no anchor at all, the block is appended.
        return ids.Count;
    }

    private static void RemoveIds(MobileLayoutDocument document, IReadOnlyList<Guid> ids) =>
        RemoveIds(document.PrimaryControlIds, document.SecondaryControlIds, ids);

    /// <summary>
    /// List.Remove takes out only the first match, and a missing id is ignored. Each id is removed
    /// from both lists, so it does not matter which group held it.
    /// </summary>
    private static void RemoveIds(List<Guid> primary, List<Guid> secondary, IReadOnlyList<Guid> ids)
    {
        foreach (var id in ids)
        {
            primary.Remove(id);
            secondary.Remove(id);
        }
    }

    // Width mode and alignment set together; a preferred width is kept only
    // for a fixed width.
    public bool SetWidthModeAndSelection(
        MobileWidthMode mode,
        MobileHorizontalAlignment alignment,
        double? preferredWidth = null)
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        // Both guards run before cloning, so a refused edit leaves the document untouched.
        if (RejectIfSelectionLocked("Sizing or alignment editing")) return false;
        if (RejectIfSelectionContainsRow()) return false;
        var clone = _document.DeepClone();
        foreach (var id in Session.SelectedControlIds)
        {
            // Rows, columns and expanders were refused above, so each remaining selected id is
            // looked up in Controls.
            var control = clone.Controls[id];
            var sizing = control.Sizing with { WidthMode = mode, HorizontalAlignment = alignment };
            // Any mode other than Fixed clears PreferredWidth, even when a width is passed. A
            // Fixed width is stored as given, without ClampAuthoredWidth.
            sizing.PreferredWidth = mode == MobileWidthMode.Fixed ? preferredWidth : null;
            control.Sizing = sizing;
        }
        return CommitDocument(clone);
    }

    // The Inspector's sizing editors, each committed through the shared
    // selection edit.
    public bool SetSelectionWidthMode(MobileWidthMode mode)
    {
        // An undefined enum value, such as a cast integer, is rejected before any guard or
        // message.
        if (!Enum.IsDefined(mode)) return false;
        return EditSelectionSizing(sizing => sizing with { WidthMode = mode });
    }

    public bool SetSelectionAlignment(MobileHorizontalAlignment alignment)
    {
        if (!Enum.IsDefined(alignment)) return false;
        return EditSelectionSizing(sizing => sizing with { HorizontalAlignment = alignment });
    }

    public bool SetSelectionPreferredWidth(double width)
    {
        // NaN and infinities are rejected silently, before ClampAuthoredWidth runs.
        if (!double.IsFinite(width)) return false;
        // Typing a width makes it fixed; a stretched control falls back to leading.
        return EditSelectionSizing(sizing => sizing with
        {
            WidthMode = MobileWidthMode.Fixed,
            HorizontalAlignment = sizing.HorizontalAlignment == MobileHorizontalAlignment.Stretch
                ? MobileHorizontalAlignment.Leading : sizing.HorizontalAlignment,
            PreferredWidth = ClampAuthoredWidth(width, sizing)
        });
    }

    public bool SetSelectionImageMaximumHeight(double height)
    {
        // Every selected id must be an Image control. One non-image in the selection fails the
        // whole edit without a message.
        if (!double.IsFinite(height) || _document is null || Session.SelectedControlIds.Count == 0
            || !Session.SelectedControlIds.All(id => _document.Controls.TryGetValue(id, out var control)
                && control.Type == MobileLayoutControlType.Image))
            return false;
        // Example: 20 becomes 44, 500.6 becomes 501, 5000 becomes 1024.
        return EditSelectionSizing(sizing => sizing with
        {
            ImageMaximumHeight = Math.Clamp(Math.Round(height), 44, 1024)
        });
    }

    public bool SetCanvasPreferredHeight(Guid canvasId, double height)
    {
        // Only the single canvas named by id is edited, whether or not it is selected.
        if (!double.IsFinite(height) || _document is null
            || !_document.Controls.TryGetValue(canvasId, out var canvas)
            || canvas.Type != MobileLayoutControlType.Canvas) return false;
        if (canvas.IsDesignerLocked)
        {
            Reject($"Sizing or alignment editing is unavailable: {canvas.Name} is locked. Unlock first.");
            return false;
        }

        // Math.Round rounds halves to even, so 44.5 gives 44 and 45.5 gives 46.
        var clamped = Math.Clamp(Math.Round(height), 44d, 1024d);
        // Stored as the canvas's PreferredHeight initial property; a default
        // value is removed instead.
        var descriptor = MobileInitialProperties.ForType(MobileLayoutControlType.Canvas)
            .Single(field => field.Name == "PreferredHeight");
        // The round-trip format with the invariant culture keeps the decimal point fixed whatever
        // the user's locale. Canonicalise then gives the text the same form as the descriptor's
        // default.
        var formattedHeight = descriptor.Canonicalise(clamped.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        var clone = _document.DeepClone();
        // A height equal to the default is stored by leaving the key out, so a reset canvas holds
        // no redundant property.
        if (formattedHeight == descriptor.DefaultValue)
            clone.Controls[canvasId].InitialProperties.Remove(descriptor.Name);
        else
            clone.Controls[canvasId].InitialProperties[descriptor.Name] = formattedHeight;
        // Only the canvas's lock is checked, not the selection's.
        return CommitDocument(clone);
    }

    /// <summary>
    /// Round, then clamp between 44 and 1024, narrowed further by the control's own minimum and
    /// maximum. Example: 30.4 with MinimumWidth 60 gives 60.
    /// </summary>
    private static double ClampAuthoredWidth(double width, MobileControlSizing sizing) =>
        Math.Clamp(Math.Round(width),
            Math.Max(44d, sizing.MinimumWidth),
            Math.Min(1024d, sizing.MaximumWidth));

    /// <summary>
    /// The delegate receives each control's current sizing and returns the replacement. Record
    /// with-expressions build a new value, so the original document's sizing is left as it was.
    /// </summary>
    private bool EditSelectionSizing(Func<MobileControlSizing, MobileControlSizing> edit)
    {
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        if (RejectIfSelectionLocked("Sizing or alignment editing")) return false;
        if (RejectIfSelectionContainsRow()) return false;
        var clone = _document.DeepClone();
        foreach (var id in Session.SelectedControlIds)
            clone.Controls[id].Sizing = edit(clone.Controls[id].Sizing);
        return CommitDocument(clone);
    }

    // Row, Column and Expander carry no width or alignment: they span their
    // container, so sizing edits on a selection containing one are refused.
    private bool RejectIfSelectionContainsRow()
    {
        // Despite the name, Columns and Expander controls are refused as well.
        if (_document is null || !Session.SelectedControlIds.Any(id =>
            _document.Rows.ContainsKey(id) || _document.Columns.ContainsKey(id)
            || (_document.Controls.TryGetValue(id, out var control) && control.IsExpander))) return false;
        Reject("A Row, Column or Expander spans its container and has no width or alignment settings. Select its children to size them.");
        return true;
    }

    // Rows, Columns and controls: the selection's authored sizing (and an
    // Expander's own sizing) back to its defaults.
    public bool ResetLayoutOfSelection()
    {
        // Unlike the sizing edits, a reset accepts Rows, Columns and Expanders. Only locking stops
        // it.
        if (_document is null || Session.SelectedControlIds.Count == 0) return false;
        if (RejectIfSelectionLocked("Layout reset")) return false;
        var clone = _document.DeepClone();
        foreach (var id in Session.SelectedControlIds)
        {
            // Each kind gets its own fresh sizing type. An id found in none of the three maps is
            // skipped.
            if (clone.Rows.TryGetValue(id, out var row)) row.Sizing = new MobileRowSizing();
            else if (clone.Columns.TryGetValue(id, out var column)) column.Sizing = new MobileColumnSizing();
            else if (clone.Controls.TryGetValue(id, out var control))
            {
                // Control defaults depend on the type, so a reset Image or Canvas gets that type's
                // sizing rather than a common one.
                clone.Controls[id].Sizing = MobileControlSizing.ForType(control.Type);
                if (control.IsExpander) clone.Controls[id].ExpanderSizing = new MobileExpanderSizing();
            }
        }
        return CommitDocument(clone);
    }
}
