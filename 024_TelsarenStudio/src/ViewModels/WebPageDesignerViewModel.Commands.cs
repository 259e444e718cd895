/*
 * Edit commands for the web page designer. Each command builds a WebLayoutEdit through
 * WebLayoutModelEditor from the page code and CurrentLayoutXml, then hands it to Commit or to a
 * name-based commit helper along with the ids or names to select afterwards. Placement commands
 * always target CurrentBreakpoint and mostly skip locked controls. Tab-order commands renumber
 * TabIndex values across AllControls. Breakpoint commands copy the current placements of every
 * control to other breakpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.ViewModels;

public sealed partial class WebPageDesignerViewModel
{
    #region Edit Commands

    public bool RenameComponent(string oldName, string newName)
    {
        // A null edit means the editor refused the rename; its error text is discarded and the
        // method returns false.
        WebLayoutEdit? renameEdit = WebLayoutModelEditor.RenameComponent(
            _page.Code,
            CurrentLayoutXml,
            oldName,
            newName,
            out string? error);
        if (renameEdit == null)
            return false;

        // The id is resolved before Commit, while the component still carries oldName. If no
        // component matches, the selection passed to Commit is null.
        Guid? componentId = FindComponentByName(oldName)?.Id;
        IReadOnlyCollection<Guid>? selection = componentId.HasValue ? [componentId.Value] : null;
        if (!Commit(renameEdit, selection))
            return false;

        // After the commit the component is found again by its new name and reselected.
        WebComponentItemViewModel? updated = FindComponentByName(newName);
        if (updated != null)
            SelectComponent(updated);
        return true;
    }

    /// <summary>
    /// The component is addressed by its Name, not its Id. The editor's error is discarded, and a
    /// possibly null edit goes straight to Commit.
    /// </summary>
    public bool SetComponentProperty(WebComponentItemViewModel? timer, string propertyName, object? value)
    {
        if (timer == null)
            return false;

        WebLayoutEdit? edit = WebLayoutModelEditor.SetComponentProperty(
            _page.Code,
            CurrentLayoutXml,
            timer.Name,
            propertyName,
            value,
            out string? error);
        return Commit(edit, [timer.Id]);
    }

    public bool AddControlAt(string type, int row, int column)
    {
        // The same check runs again in the private overload. Checking here first avoids the
        // descriptor lookup for a type that cannot be placed.
        if (!CanPlaceControl(type))
            return false;
        // Default spans come from the descriptor of the resolved placement type, keyed by the
        // breakpoint's string name.
        WebControlDefaultPlacement defaultPlacement = WebControlDescriptors.Placement(
            ResolvePlacementType(type), CurrentBreakpoint.ToString());
        return AddControlAt(type, row, column, defaultPlacement.ColumnSpan, defaultPlacement.RowSpan);
    }

    public bool AddControlAt(string type, int row, int column, int columnSpan)
    {
        // Callers that give only a column span get a row span of 1.
        return AddControlAt(type, row, column, columnSpan, 1);
    }

    private bool AddControlAt(string type, int row, int column, int columnSpan, int rowSpan)
    {
        if (!CanPlaceControl(type))
            return false;

        // Row and column are clamped to 0 here, but the spans are passed on as given.
        var desiredPlacement = new WebControlPlacement(
            CurrentBreakpoint,
            Math.Max(0, row),
            Math.Max(0, column),
            columnSpan,
            rowSpan);

        // The control is inserted into the active surface slot. The raw type name is passed as the
        // last argument only when WebControlContracts does not support it; otherwise that argument
        // is null.
        WebLayoutEdit? edit = WebLayoutModelEditor.AddControlAtInSurface(
            _page.Code,
            CurrentLayoutXml,
            ResolvePlacementType(type),
            CurrentBreakpoint,
            desiredPlacement,
            _activeSurfaceSlotId,
            out List<string>? createdNames,
            out _,
            WebControlContracts.IsSupportedType(type) ? null : type);
        // A new container has its instances sized before the edit is committed.
        if (edit != null && ResolvePlacementType(type) == "ContainerControl")
            edit = SizeNewContainerInstances(edit);
        // A null createdNames becomes an empty list, which makes CommitWithNames return false.
        return CommitWithNames(edit, createdNames ?? []);
    }

    private bool CommitWithNames(WebLayoutEdit? edit, IReadOnlyList<string> names)
    {
        // Rejection happens before any state changes, so a refused edit leaves the snapshot, undo
        // stack and selection untouched.
        if (edit == null || names.Count == 0)
            return false;

        ApplySnapshot(edit.After);
        // No undo action is pushed while an undo or redo is replaying, so the replay does not
        // record itself again.
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new WebDesignerUndoAction(this, edit));
        // Names that no longer resolve to an item are dropped. If none resolve, the previous
        // selection stays.
        var selected = names.Select(FindItemByName).Where(item => item != null).Cast<WebDesignerItemViewModel>().ToList();
        if (selected.Count > 0)
            SetSelection(selected);
        return true;
    }

    private bool CommitWithComponentNames(WebLayoutEdit? edit, IReadOnlyList<string> names)
    {
        if (edit == null || names.Count == 0)
            return false;

        ApplySnapshot(edit.After);
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new WebDesignerUndoAction(this, edit));
        var selected = names.Select(FindComponentByName).Where(timer => timer != null).Cast<WebComponentItemViewModel>().ToList();
        // Unlike CommitWithNames, only the last resolved component is selected.
        if (selected.Count > 0)
            SelectComponent(selected[^1]);
        return true;
    }

    public bool ToggleSelectedControlsLocked(bool mouseDragOnly = false)
    {
        var selected = SelectedControls.ToArray();
        if (selected.Length == 0)
            return false;

        // The new state is "locked" if any selected control is unlocked. For example, with one
        // locked and one unlocked control, both become locked; a second toggle unlocks both. With
        // mouseDragOnly the mouse-drag lock flag is read and written instead.
        bool makeLocked = selected.Any(control => mouseDragOnly ? !control.IsMouseDragLocked : !control.IsLocked);
        Guid[] ids = selected.Select(control => control.Id).ToArray();
        return Commit(WebLayoutModelEditor.SetDesignerLocks(
            _page.Code,
            CurrentLayoutXml,
            ids,
            makeLocked,
            mouseDragOnly), ids);
    }

    public bool FillSelectedWidth()
    {
        // Each unlocked control keeps its row, row span and height mode but is stretched from
        // column 0 across ColumnCount columns. Locked controls are left out of the moves yet stay
        // in the selection passed to Commit.
        var fill = SelectedControls.Where(control => !control.IsLocked)
            .ToArray()
            .Select(control => (
                control.Name,
                new WebControlPlacement(
                    CurrentBreakpoint,
                    control.Row,
                    0,
                    ColumnCount,
                    control.RowSpan,
                    control.HeightMode)))
            .ToArray();

        WebLayoutEdit? edit = WebLayoutModelEditor.SetPlacements(
            _page.Code,
            CurrentLayoutXml,
            fill,
            CurrentBreakpoint,
            out string? error);
        return Commit(edit, SelectedControls.Select(control => control.Id).ToArray());
    }

    // Context-toolbar sizing-mode writer: height only, every other placement
    // field (row, column, span) carried from the model unchanged.
    public bool SetSelectedHeightMode(WebHeightMode mode)
    {
        // Enum.IsDefined rejects values cast from out-of-range integers. A single locked control
        // rejects the whole change, whereas FillSelectedWidth skips locked controls.
        if (!Enum.IsDefined(mode) || SelectedControls.Count == 0
            || SelectedControls.Any(control => control.IsLocked))
            return false;

        (string Name, WebControlPlacement Placement)[] moves = SelectedControls
            .Select(control => (
                control.Name,
                new WebControlPlacement(
                    CurrentBreakpoint,
                    control.Row,
                    control.Column,
                    control.ColumnSpan,
                    control.RowSpan,
                    mode)))
            .ToArray();

        WebLayoutEdit? edit = WebLayoutModelEditor.SetPlacements(
            _page.Code,
            CurrentLayoutXml,
            moves,
            CurrentBreakpoint,
            out string? error);
        return Commit(edit, SelectedControls.Select(control => control.Id).ToArray());
    }

    /// <summary>
    /// Whether <paramref name="control"/> is focus-eligible AND every enclosing slot has it selected
    /// (slot-aware, recursive): a child inside an unselected Tab is skipped, as the view will be.
    /// </summary>
    public bool IsTabOrderEligible(WebDesignerItemViewModel control)
    {
        // The Canvas clause binds as one term, so a Canvas also needs AllowFocus.
        if (!control.Visible || !control.Enabled || !control.GetBoolean("TabStop")
            || control.Type == "Canvas" && !control.GetBoolean("AllowFocus"))
            return false;
        WebLayoutSurface? surface = _document.FindContainingSurface(control.Id);
        // Walks outward through each enclosing surface. Every owner must be visible and enabled,
        // and a tabbed or paged owner must have this surface's slot selected. For example, a
        // button on the second page of a Tab whose first page is shown is not eligible.
        while (surface?.Owner is { } owner)
        {
            if (!owner.GetBoolean("Visible") || !owner.GetBoolean("Enabled"))
                return false;
            WebControlSlotKind kind = WebControlContracts.Descriptor(owner.Type).SlotKind;
            if (kind is WebControlSlotKind.IndexedTabs or WebControlSlotKind.IndexedPages
                && SelectedSlot(owner)?.Id != surface.SlotId)
                return false;
            surface = _document.FindContainingSurface(owner.Id);
        }
        // The loop stops at a surface with no owner, which counts as eligible. It also stops when
        // an owner's containing surface cannot be found, which gives false, as does a control with
        // no surface at all.
        return surface != null;
    }

    /// <summary>
    /// Assigned controls (positive TabIndex) first in numeric order, each group otherwise stably in
    /// tree order.
    /// </summary>
    internal static IReadOnlyList<WebDesignerItemViewModel> BuildTabOrderDisplayList(
        IEnumerable<WebDesignerItemViewModel> controls)
    {
        // Key 0 sorts positive TabIndex values first. The secondary sort also applies to the
        // unassigned group, so negative values come before 0 there. OrderBy is stable, so ties
        // keep input order. Example: indexes 3, 0, 1 come out as 1, 3, 0.
        return controls
            .OrderBy(control => control.GetInteger("TabIndex") <= 0 ? 1 : 0)
            .ThenBy(control => control.GetInteger("TabIndex"))
            .ToArray();
    }

    /// <summary>
    /// Gives one control the last 1-based slot, renumbering the other assigned controls; no-op
    /// (false) for controls tab cannot land on.
    /// </summary>
    public bool AssignTabOrder(Guid controlId)
    {
        WebDesignerItemViewModel? target = AllControls.FirstOrDefault(control => control.Id == controlId);
        if (target == null || !IsTabOrderEligible(target))
            return false;

        // The target is removed from the assigned list and appended last, and the list is then
        // renumbered from 1, which closes gaps. Example: A=2, B=5 and target C=4 become A=1, B=2,
        // C=3.
        var ordered = BuildTabOrderDisplayList(AllControls.Where(control =>
            control.GetInteger("TabIndex") > 0 && control.Id != controlId)).ToList();
        ordered.Add(target);

        var indexes = ordered.Select((control, index) => (control.Id, index + 1))
            .ToDictionary(entry => entry.Item1, entry => entry.Item2);
        // After the commit, the selection is only the target control.
        return Commit(WebLayoutModelEditor.SetTabIndexes(
            _page.Code,
            CurrentLayoutXml,
            indexes), [controlId]);
    }

    /// <summary>Drops every designer TabIndex.</summary>
    public bool ResetTabOrder()
    {
        // Setting 0 moves a control into the unassigned group. If no control has a positive index,
        // the dictionary is empty.
        var indexes = AllControls.Where(control => control.GetInteger("TabIndex") > 0)
            .ToDictionary(control => control.Id, _ => 0);
        return Commit(WebLayoutModelEditor.SetTabIndexes(
            _page.Code,
            CurrentLayoutXml,
            indexes), SelectedControls.Select(control => control.Id).ToArray());
    }

    public bool MoveSelected(int row, int column)
    {
        if (SelectedControls.Count == 0)
            return false;

        // Every unlocked selected control gets the same row and column, so a multi-selection lands
        // on one cell. Spans and height mode are kept, and row and column are not clamped here.
        List<(string Name, WebControlPlacement Placement)> moves = SelectedControls
            .Where(item => !item.IsLocked)
            .Select(item => (
                item.Name,
                new WebControlPlacement(CurrentBreakpoint, row, column, item.ColumnSpan, item.RowSpan, item.HeightMode)))
            .ToList();

        WebLayoutEdit? edit = WebLayoutModelEditor.SetPlacements(
            _page.Code,
            CurrentLayoutXml,
            moves,
            CurrentBreakpoint,
            out string? error);
        return Commit(edit, SelectedControls.Select(ctrl => ctrl.Id).ToList());
    }

    public bool MoveSelectedByDelta(int rowDelta, int columnDelta, bool mouseDrag = false)
    {
        if (SelectedControls.Count == 0)
            return false;

        // Each control is clamped to 0 on its own, so a group pushed past an edge loses its
        // spacing. For example, rows 0 and 2 moved by -1 become 0 and 1.
        List<(string Name, WebControlPlacement Placement)> moves = SelectedControls
            .Where(item => !item.IsLocked && (!mouseDrag || !item.IsMouseDragLocked))
            .Select(item => (
                item.Name,
                new WebControlPlacement(
                    CurrentBreakpoint,
                    Math.Max(0, item.Row + rowDelta),
                    Math.Max(0, item.Column + columnDelta),
                    item.ColumnSpan,
                    item.RowSpan,
                    item.HeightMode)))
            .ToList();

        WebLayoutEdit? edit = WebLayoutModelEditor.SetPlacements(
            _page.Code,
            CurrentLayoutXml,
            moves,
            CurrentBreakpoint,
            out string? error);
        return Commit(edit, SelectedControls.Select(ctrl => ctrl.Id).ToList());
    }

    public bool ResizeSelectedSpan(int columnSpan)
    {
        if (SelectedControls.Count == 0)
            return false;

        // This filter matches the one in ResizeSelectedPlacements when mouseResize is false, so
        // the entry count lines up. The span is raised to at least 1 there.
        var placements = SelectedControls
            .Where(item => !item.IsLocked)
            .ToDictionary(
                item => item.Id,
                item => new WebControlPlacement(
                    CurrentBreakpoint,
                    item.Row,
                    item.Column,
                    columnSpan,
                    item.RowSpan,
                    item.HeightMode));
        return ResizeSelectedPlacements(placements);
    }

    public bool ResizeSelectedPlacement(int row, int column, int columnSpan, int rowSpan)
    {
        WebDesignerItemViewModel? selected = SelectedControl;
        if (selected == null || selected.IsLocked)
            return false;

        // The callee requires one entry per eligible selected control. This single-entry map
        // therefore succeeds only when the selected control is the only eligible one in
        // SelectedControls.
        var placements = new Dictionary<Guid, WebControlPlacement>
        {
            [selected.Id] = new WebControlPlacement(
                CurrentBreakpoint,
                Math.Max(0, row),
                Math.Max(0, column),
                Math.Max(1, columnSpan),
                Math.Max(1, rowSpan),
                selected.HeightMode)
        };
        return ResizeSelectedPlacements(placements);
    }

    /// <summary>
    /// There is no lock check here because the final call to ResizeSelectedPlacement rejects locked
    /// controls.
    /// </summary>
    public bool SetSelectedPlacementField(WebPlacementEditField field, int value)
    {
        WebDesignerItemViewModel? selected = SelectedControl;
        if (selected == null)
            return false;

        WebControlPlacement current = new(
            CurrentBreakpoint,
            selected.Row,
            selected.Column,
            selected.ColumnSpan,
            selected.RowSpan,
            selected.HeightMode);
        // Edits clamp to the row capacity of the owning slot.
        WebControlModel? owner = _document.FindContainingSurface(selected.Id)?.Owner;
        // Granularity is the row capacity of the owning slot for the owner's row span at this
        // breakpoint. It is null for a control with no owner.
        int? granularity = owner != null
            ? WebSlotGeometry.RowCapacity(owner.Type, owner.GetPlacement(CurrentBreakpoint).RowSpan)
            : null;
        WebControlPlacement edited = current.ClampEdit(field, value, granularity);
        return ResizeSelectedPlacement(edited.Row, edited.Column, edited.ColumnSpan, edited.RowSpan);
    }

    internal bool ResizeSelectedPlacements(
        IReadOnlyDictionary<Guid, WebControlPlacement> placements,
        bool mouseResize = false)
    {
        // With mouseResize, mouse-drag-locked controls are excluded as well.
        WebDesignerItemViewModel[] selected = SelectedControls
            .Where(item => !item.IsLocked && (!mouseResize || !item.IsMouseDragLocked))
            .ToArray();
        if (selected.Length == 0 || placements.Count != selected.Length)
            return false;

        var moves = new List<(string Name, WebControlPlacement Placement)>();
        foreach (WebDesignerItemViewModel item in selected)
        {
            // The change is all or nothing. A missing entry, or an entry for another breakpoint,
            // rejects it before any edit is built.
            if (!placements.TryGetValue(item.Id, out WebControlPlacement placement)
                || placement.Breakpoint != CurrentBreakpoint)
                return false;
            moves.Add((
                item.Name,
                new WebControlPlacement(
                    CurrentBreakpoint,
                    Math.Max(0, placement.Row),
                    Math.Max(0, placement.Column),
                    Math.Max(1, placement.ColumnSpan),
                    Math.Max(1, placement.RowSpan),
                    placement.HeightMode)));
        }

        WebLayoutEdit? edit = WebLayoutModelEditor.SetPlacements(
            _page.Code,
            CurrentLayoutXml,
            moves,
            CurrentBreakpoint,
            out string? error);
        // The selection handed to Commit includes locked and excluded controls.
        return Commit(edit, SelectedControls.Select(ctrl => ctrl.Id).ToList());
    }

    public bool CopyCurrentLayoutTo(WebBreakpoint targetBreakpoint)
    {
        // The target must differ from the current breakpoint and appear in Breakpoints.
        if (Controls.Count == 0 || targetBreakpoint == CurrentBreakpoint || !Breakpoints.Contains(targetBreakpoint))
            return false;

        List<Guid> selection = SelectedControls.Select(control => control.Id).ToList();
        // Placements of every control in Controls are copied, not just the selected ones. The
        // selection is captured first so it can be restored on commit.
        WebLayoutEdit? edit = WebLayoutModelEditor.CopyControlPlacementsToBreakpoints(
            _page.Code,
            CurrentLayoutXml,
            Controls.Select(control => control.Name).ToArray(),
            CurrentBreakpoint,
            [targetBreakpoint],
            out string? error);
        return Commit(edit, selection);
    }

    public bool ApplyCurrentLayoutToAllBreakpoints()
    {
        if (Controls.Count == 0)
            return false;

        List<Guid> selection = SelectedControls.Select(control => control.Id).ToList();
        // The targets are all authored breakpoints except the current one; this array can be
        // empty.
        WebLayoutEdit? edit = WebLayoutModelEditor.CopyControlPlacementsToBreakpoints(
            _page.Code,
            CurrentLayoutXml,
            Controls.Select(control => control.Name).ToArray(),
            CurrentBreakpoint,
            _document.AuthoredBreakpoints.Where(breakpoint => breakpoint != CurrentBreakpoint).ToArray(),
            out string? error);
        return Commit(edit, selection);
    }

    #endregion
}
