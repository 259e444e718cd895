/*
 * Turns designer actions into layout edits. Each action asks WebLayoutModelEditor to compute an
 * edit from the page code and the current layout XML, then hands it to Commit along with the ids
 * to reselect. Multi-control actions thread code and XML through a loop, so each per-control edit
 * starts from the previous result. They then join the first edit's Before with the final state
 * into one WebLayoutEdit, giving one undo step. Colour previews and coalesced property edits skip
 * Commit: they update item models, persist the layout in place and push their own undo actions.
 */
using System.Text.RegularExpressions;
using Telsaren.Studio.Models;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.StdLib.Web.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;

namespace Telsaren.Studio.ViewModels;

public sealed partial class WebPageDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Copies each selected control's placement at the current breakpoint to every other authored
    /// breakpoint; the current one is filtered out of the targets. The selection is listed once, so
    /// the names sent to the editor and the ids reselected come from the same controls.
    /// </summary>
    public bool ApplySelectedPlacementToAllBreakpoints()
    {
        if (SelectedControls.Count == 0) return false;
        var controls = SelectedControls.ToList();
        var edit = WebLayoutModelEditor.CopyControlPlacementsToBreakpoints(
            _page.Code,
            CurrentLayoutXml,
            controls.Select(control => control.Name).ToList(),
            CurrentBreakpoint,
            _document.AuthoredBreakpoints.Where(breakpoint => breakpoint != CurrentBreakpoint).ToList(),
            out _);
        return Commit(edit, controls.Select(control => control.Id).ToList());
    }

    public bool DeleteSelection()
    {
        if (IsNavigationDefinition)
            return false;
        if (SelectedControls.Count == 0) return false;

        // Names are captured up front because the loop below never reads SelectedControls again
        // while the code and XML change.
        var names = SelectedControls.Select(item => item.Name).ToList();
        WebLayoutEdit? merged = null;
        string code = _page.Code;
        string xml = CurrentLayoutXml;
        foreach (var name in names)
        {
            // Each deletion is computed against the running code and XML, so later deletions see
            // earlier removals; a name that yields no edit is skipped rather than failing the
            // whole operation.
            var childEdit = WebLayoutModelEditor.DeleteControl(code, xml, name, out _);
            if (childEdit is null)
                continue;
            // Apply with undo false gives the After snapshot, which becomes the input for the next
            // name.
            var snapshot = WebLayoutModelEditor.Apply(childEdit, undo: false);
            merged ??= childEdit;
            code = snapshot.PageCode;
            xml = snapshot.LayoutXml;
        }
        if (merged is null)
            return false;
        // The combined edit spans from the state before the first successful delete to the final
        // state. Undoing it restores every deleted control at once.
        var edit = new WebLayoutEdit(merged.Before, new WebLayoutSnapshot(code, xml));
        return Commit(edit);
    }

    /// <summary>Moves the dragged controls into a GroupBox slot at their dropped placements, as one undo step.</summary>
    public bool DropControlsInGroupBox(Guid targetSlotId, IReadOnlyList<(Guid Id, WebControlPlacement Placement)> placements) =>
        Commit(WebLayoutModelEditor.DropControlsInGroupBox(_page.Code, CurrentLayoutXml, targetSlotId, CurrentBreakpoint,
            placements.Select(drop => (drop.Id, drop.Placement)).ToArray()), placements.Select(drop => drop.Id).ToArray());

    public bool MoveSelectionToSurface(Guid? targetSlotId)
    {
        // Refuses the whole move if anything is locked or the target surface cannot be found, so a
        // partial move never happens.
        if (SelectedControls.Count == 0 || SelectedControls.Any(control => control.IsLocked) || _document.FindSurface(targetSlotId) is null)
            return false;

        var names = SelectedControls.Select(control => control.Name).ToArray();
        var selectedIds = SelectedControls.Select(control => control.Id).ToArray();
        var code = _page.Code;
        var xml = CurrentLayoutXml;
        WebLayoutEdit? firstEdit = null;
        foreach (var name in names)
        {
            var edit = WebLayoutModelEditor.MoveControlToSurface(code, xml, name, targetSlotId, out _);
            if (edit is null)
                continue;
            firstEdit ??= edit;
            // Unlike DeleteSelection, the running state comes straight from edit.After instead of
            // Apply.
            code = edit.After.PageCode;
            xml = edit.After.LayoutXml;
        }

        if (firstEdit is null)
            return false;
        var combined = new WebLayoutEdit(firstEdit.Before, new WebLayoutSnapshot(code, xml));
        // The snapshot is applied directly instead of through Commit, so the designer can navigate
        // to the target surface before reselecting. The undo push is skipped while an undo or redo
        // is replaying.
        ApplySnapshot(combined.After, null);
        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.Push(new WebDesignerUndoAction(this, combined));
        NavigateToSurface(targetSlotId);
        // Selection is rebuilt by id from the current Controls after navigation, not from the
        // captured item objects.
        SetSelection(Controls.Where(control => selectedIds.Contains(control.Id)).ToArray());
        return true;
    }

    public bool RenameControl(string oldName, string newName)
    {
        var edit = WebLayoutModelEditor.RenameControl(_page.Code, CurrentLayoutXml, oldName, newName, out _);
        if (edit is null)
            return false;
        // The id is looked up by the old name before Commit applies the rename, while the item can
        // still be found under that name.
        var selectedId = FindItemByName(oldName)?.Id;
        return Commit(edit, selectedId is null ? null : [selectedId.Value]);
    }

    /// <summary>
    /// When set, control renames are delegated to this callback instead of being edited here.
    /// </summary>
    internal Func<string, string, System.Threading.Tasks.Task<bool>>? SemanticRenameRequested { get; set; }
    internal bool UsesSemanticRename => SemanticRenameRequested is not null;

    /// <summary>
    /// Returns false whenever the callback is set, because its Task is discarded and the outcome is
    /// not known here. Identical names skip the call entirely. Without a callback, the component
    /// flag picks RenameComponent over RenameControl.
    /// </summary>
    internal bool RequestControlRename(string oldName, string newName, bool component = false)
    {
        if (SemanticRenameRequested is not null)
        {
            if (oldName != newName)
                _ = SemanticRenameRequested(oldName, newName);
            return false;
        }
        return component ? RenameComponent(oldName, newName) : RenameControl(oldName, newName);
    }

    public bool AddTab(WebDesignerItemViewModel control)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.AddTab(_page.Code, CurrentLayoutXml, control.Name, out _, out _);
        return Commit(edit, [control.Id]);
    }

    public bool RenameTab(WebDesignerItemViewModel control, int tabIndex, string caption)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.RenameTab(_page.Code, CurrentLayoutXml, control.Name, tabIndex, caption, out _);
        return Commit(edit, [control.Id]);
    }

    public bool RemoveTab(WebDesignerItemViewModel control, int tabIndex)
    {
        if (control is null) return false;
        // The designer may be rendering any nested TabPanel surface. Search the
        // whole ancestor path (not just the innermost descendant) so deleting a
        // parent tab from the child surface still exits the dynamic child.
        bool activeSurfaceIsDescendantOfControl = _document.SurfacePath(_activeSurfaceSlotId)
            .Skip(1)
            .Any(surface => surface.Owner?.Id == control.Id);
        var edit = WebLayoutModelEditor.RemoveTab(_page.Code, CurrentLayoutXml, control.Name, tabIndex, out _);
        if (!Commit(edit, [control.Id]))
            return false;

        // Navigation is restored only when the active surface was inside this panel and is now
        // null. The panel is looked up again by name after the commit, and its selected slot is
        // reopened.
        if (activeSurfaceIsDescendantOfControl && _activeSurfaceSlotId is null)
        {
            var panel = FindItemByName(control.Name);
            if (panel is not null)
            {
                var activeSlot = SelectedSlot(panel.Model);
                if (activeSlot is not null)
                    NavigateToSurface(activeSlot.Id);
            }
        }
        return true;
    }

    public bool MoveTab(WebDesignerItemViewModel control, int tabIndex, int destinationIndex)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.MoveTab(_page.Code, CurrentLayoutXml, control.Name, tabIndex, destinationIndex, out _);
        return Commit(edit, [control.Id]);
    }

    public bool NavigateToTab(WebDesignerItemViewModel control, int tabIndex)
    {
        // Tab indices map directly onto Model.Slots; the type check ignores case and out-of-range
        // indices return false.
        if (control is null || !control.Type.Equals("TabPanel", StringComparison.OrdinalIgnoreCase) ||
            tabIndex < 0 || tabIndex >= control.Model.Slots.Count)
            return false;
        return NavigateToSurface(control.Model.Slots[tabIndex].Id);
    }

    public bool AddPage(WebDesignerItemViewModel control)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.AddPage(_page.Code, CurrentLayoutXml, control.Name, out _, out _);
        return Commit(edit, [control.Id]);
    }

    public bool RemovePage(WebDesignerItemViewModel control, int pageIndex)
    {
        if (control is null) return false;
        // Same rule as RemoveTab: Skip(1) drops the first entry of the surface path, and any later
        // surface owned by this control means the user is inside one of its pages.
        bool activeSurfaceIsDescendantOfControl = _document.SurfacePath(_activeSurfaceSlotId)
            .Skip(1)
            .Any(surface => surface.Owner?.Id == control.Id);
        var edit = WebLayoutModelEditor.RemovePage(_page.Code, CurrentLayoutXml, control.Name, pageIndex, out _);
        if (!Commit(edit, [control.Id]))
            return false;
        if (activeSurfaceIsDescendantOfControl && _activeSurfaceSlotId is null)
        {
            var panel = FindItemByName(control.Name);
            if (panel is not null)
            {
                var activeSlot = SelectedSlot(panel.Model);
                if (activeSlot is not null)
                    NavigateToSurface(activeSlot.Id);
            }
        }
        return true;
    }

    public bool MovePage(WebDesignerItemViewModel control, int pageIndex, int destinationIndex)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.MovePage(_page.Code, CurrentLayoutXml, control.Name, pageIndex, destinationIndex, out _);
        return Commit(edit, [control.Id]);
    }

    public bool NavigateToPage(WebDesignerItemViewModel control, int pageIndex)
    {
        if (control is null || !control.Type.Equals("PagePanel", StringComparison.OrdinalIgnoreCase) ||
            pageIndex < 0 || pageIndex >= control.Model.Slots.Count)
            return false;
        return NavigateToSurface(control.Model.Slots[pageIndex].Id);
    }

    public bool SelectPagePanelPage(WebDesignerItemViewModel control, int pageIndex)
    {
        if (control is null || !control.Type.Equals("PagePanel", StringComparison.OrdinalIgnoreCase) ||
            pageIndex < 0 || pageIndex >= control.Model.Slots.Count)
            return false;
        // The stored index is clamped into the slot range before comparing: with 3 slots, a stored
        // 7 becomes 2 and -1 becomes 0. The checked cast throws OverflowException if the stored
        // value does not fit in an int.
        int currentIndex = System.Math.Clamp(
            checked((int)control.GetInteger("SelectedPanelIndex")),
            0,
            control.Model.Slots.Count - 1);
        // The property is written only when the page actually changes, so reselecting the shown
        // page adds no undo step. The Commit result is not used, and the method still returns
        // true.
        if (currentIndex != pageIndex)
        {
            var edit = WebLayoutModelEditor.SetControlProperty(
                _page.Code,
                CurrentLayoutXml,
                control.Name,
                "SelectedPanelIndex",
                pageIndex,
                out _);
            Commit(edit, [control.Id]);
        }

        // Switches to the surface that contains the panel itself, so the panel is visible on the
        // canvas with its new page.
        var panelSurfaceId = _document.FindContainingSurface(control.Id)?.SlotId;
        if (_activeSurfaceSlotId != panelSurfaceId)
            NavigateToSurface(panelSurfaceId);

        // The item is looked up again by name after the possible commit, and the selection is set
        // to that fresh item.
        var refreshed = FindItemByName(control.Name);
        if (refreshed is not null)
            SetSelection([refreshed]);
        return true;
    }

    public bool SetControlProperty(string propertyName, object value)
    {
        var control = SelectedControl;
        return control is not null && SetControlPropertyOn(control, propertyName, value);
    }

    public bool SetControlPropertyOn(WebDesignerItemViewModel control, string propertyName, object value)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.SetControlProperty(_page.Code, CurrentLayoutXml, control.Name, propertyName, value, out _);
        return Commit(edit, [control.Id]);
    }

    internal bool ResetControlColour(
        IReadOnlyList<WebDesignerItemViewModel> controls,
        string propertyName)
    {
        // Ids are deduplicated so a control listed twice is reset and reselected once.
        var controlIds = controls
            .Select(control => control.Id)
            .Distinct()
            .ToArray();
        var edit = WebLayoutModelEditor.ResetControlColour(
            _page.Code,
            CurrentLayoutXml,
            controlIds,
            propertyName,
            out _);
        return Commit(edit, controlIds);
    }

    internal WebColourEditTransaction BeginColourEdit(
        IReadOnlyList<WebDesignerItemViewModel> controls,
        string propertyName)
    {
        ArgumentNullException.ThrowIfNull(controls);
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);
        if (controls.Count == 0)
            throw new ArgumentException("At least one Web control is required.", nameof(controls));

        // Ids are deduplicated here as well. PreviewColour compares the number of found targets
        // against this set, so duplicates would make every preview fail.
        var targetIds = controls
            .Select(control => control.Id)
            .Distinct()
            .ToArray();
        // Every control must expose the property as a layout property with the Colour editor kind;
        // one mismatch throws before any state is captured.
        foreach (var control in controls)
        {
            var descriptor = WebControlDescriptors.Property(control.Type, propertyName);
            if (descriptor?.IsLayoutProperty != true ||
                descriptor.EditorKind != WebControlPropertyEditorKind.Colour)
            {
                throw new ArgumentException(
                    $"{control.Type}.{propertyName} is not an editable colour property.",
                    nameof(propertyName));
            }
        }

        // The before snapshot is taken once, at the start of the transaction. Previews rewrite the
        // layout in place without undo entries, and the commit callback later pushes a single undo
        // step from this snapshot to whatever state the previews left.
        var before = WebLayoutModelEditor.Capture(_page.Code, CurrentLayoutXml);
        return new WebColourEditTransaction(
            value => PreviewColour(targetIds, propertyName, value),
            () => CommitPreviewedColour(before));
    }

    private bool PreviewColour(
        IReadOnlyCollection<Guid> targetIds,
        string propertyName,
        string value)
    {
        var targets = Controls
            .Where(control => targetIds.Contains(control.Id))
            .ToArray();
        // If any target no longer exists the preview is refused. For example, two ids with one
        // control deleted gives 1 target against 2 ids, so the result is false.
        if (targets.Length != targetIds.Count)
            return false;

        var code = _page.Code;
        var xml = CurrentLayoutXml;
        bool changed = false;
        foreach (var target in targets)
        {
            var edit = WebLayoutModelEditor.SetControlProperty(
                code,
                xml,
                target.Name,
                propertyName,
                value,
                out _);
            if (edit is null)
                continue;
            changed = true;
            code = edit.After.PageCode;
            xml = edit.After.LayoutXml;
        }
        // Nothing is persisted when no control produced an edit.
        if (!changed)
            return false;

        // The result is deserialized, and each item's model takes the property value read back
        // from it. The canvas then shows exactly the value that was serialized, not the raw input
        // string.
        var document = WebLayoutSerializer.Deserialize(xml, _page.Name);
        foreach (var target in targets)
        {
            var resolved = document.ControlsPreOrder()
                .First(control => control.Id == target.Id);
            target.Model.SetProperty(propertyName, resolved.GetProperty(propertyName));
        }
        // Only the layout XML is written, through the in-place path; LayoutChanged tells the view
        // to redraw.
        PersistInPlaceLayout(xml);
        LayoutChanged?.Invoke();
        return true;
    }

    private bool CommitPreviewedColour(WebLayoutSnapshot before)
    {
        var after = WebLayoutModelEditor.Capture(_page.Code, CurrentLayoutXml);
        // If the current state compares equal to the captured snapshot, no undo entry is pushed
        // and the result is false.
        if (before == after)
            return false;
        if (!_undoManager.IsUndoRedoInProgress)
        {
            _undoManager.Push(new WebDesignerUndoAction(
                this, new WebLayoutEdit(before, after)));
        }
        return true;
    }

    public bool SetChoiceRowsOn(WebDesignerItemViewModel control, IReadOnlyList<string> rows, long selectedRowIndex)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.SetChoiceRows(_page.Code, CurrentLayoutXml, control.Name, rows, selectedRowIndex, out _);
        return Commit(edit, [control.Id]);
    }

    public bool SetTagsOn(
        WebDesignerItemViewModel control,
        IReadOnlyList<string> tags)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.SetControlProperty(
            _page.Code, CurrentLayoutXml, control.Name,
            "Tags", tags, out _);
        return Commit(edit, [control.Id]);
    }

    public bool SetListBoxColumnsOn(WebDesignerItemViewModel control, long columnCount, long frozenColumnCount, string columnWidths, string initialColumns, string columnTextAlignments)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.SetListBoxColumns(_page.Code, CurrentLayoutXml, control.Name, columnCount, frozenColumnCount, columnWidths, initialColumns, columnTextAlignments, out _);
        return Commit(edit, [control.Id]);
    }

    internal bool SetControlPropertyOnCoalesced(WebDesignerItemViewModel control, string propertyName, object value, string coalescingKey)
    {
        if (control is null) return false;
        var edit = WebLayoutModelEditor.SetControlProperty(_page.Code, CurrentLayoutXml, control.Name, propertyName, value, out _);
        // Edits that produce no change return false before any descriptor lookup.
        if (edit is null) return false;

        var descriptor = WebControlDescriptors.Property(control.Type, propertyName);
        // Only layout properties take this in-place path; anything else returns false and the
        // computed edit is discarded.
        if (descriptor is null || !descriptor.IsLayoutProperty) return false;
        var deserialized = WebLayoutSerializer.Deserialize(edit.After.LayoutXml, _page.Name);
        var resolved = deserialized.FindControlByName(control.Name);
        if (resolved is null) return false;
        // The value read back from the deserialized layout is stored under the descriptor's name,
        // keeping the item model in step with the serialized form.
        control.Model.SetProperty(descriptor.Name, resolved.GetProperty(descriptor.Name));
        PersistInPlaceLayout(edit.After.LayoutXml);

        if (!_undoManager.IsUndoRedoInProgress)
            _undoManager.PushCoalesced(new WebDesignerUndoAction(this, edit), coalescingKey, $"Edit {control.Name}.{descriptor.Name}");
        LayoutChanged?.Invoke();
        return true;
    }

    private void PersistInPlaceLayout(string layoutXml)
    {
        // The flag is raised only for the duration of the layout assignment, and finally clears it
        // even if the setter throws.
        IsPersistingInPlaceEdit = true;
        try { _page.Layout = layoutXml; }
        finally { IsPersistingInPlaceEdit = false; }
    }

    internal void EndCoalescedControlPropertyEdit(string coalescingKey)
    {
        _undoManager.EndCoalescingGroup(coalescingKey);
    }

    public bool SetControlPropertyForAll(string propertyName, object value)
    {
        return SetControlPropertyOnMany(SelectedControls, propertyName, value);
    }

    internal bool SetControlPropertyOnMany(
        IReadOnlyList<WebDesignerItemViewModel> controls,
        string propertyName,
        object value)
    {
        var targets = controls.ToList();
        if (targets.Count == 0) return false;

        // Ids are taken for every target, including controls whose edit turns out empty, so the
        // whole group stays selected after the commit.
        var targetIds = targets.Select(item => item.Id).ToList();
        var code = _page.Code;
        var xml = CurrentLayoutXml;
        WebLayoutEdit? merged = null;
        // This uses the same fold as DeleteSelection: each control's edit starts from the previous
        // result, and controls that yield no edit are skipped.
        foreach (var target in targets)
        {
            var edit = WebLayoutModelEditor.SetControlProperty(
                code, xml, target.Name, propertyName, value, out _);
            if (edit is null)
                continue;
            var snapshot = WebLayoutModelEditor.Apply(edit, undo: false);
            merged ??= edit;
            code = snapshot.PageCode;
            xml = snapshot.LayoutXml;
        }
        if (merged is null)
            return false;

        var combined = new WebLayoutEdit(merged.Before, new WebLayoutSnapshot(code, xml));
        return Commit(combined, targetIds);
    }

    public bool CopySelection()
    {
        // A selected component takes precedence over selected controls. Its model is deep-cloned,
        // and the handler methods for its name and type are extracted from the page code.
        if (SelectedComponent is { } component)
        {
            _clipboard = new WebDesignerClipboardPayload
            {
                Components = [component.Model.DeepClone()],
                Handlers = WebHandlerSource.ExtractHandlerMethods(_page.Code, [(component.Name, component.Type)])
            };
            OnPropertyChanged(nameof(HasClipboard));
            OnPropertyChanged(nameof(CanPaste));
            return true;
        }
        if (SelectedControls.Count == 0) return false;
        // Only selection roots are cloned, and each clone carries its subtree. Handlers are
        // collected from every model in those subtrees, so pasted descendants keep their event
        // code.
        var roots = SelectionRoots();
        _clipboard = new WebDesignerClipboardPayload
        {
            Controls = roots.Select(item => item.Model.DeepClone()).ToList(),
            Handlers = WebHandlerSource.ExtractHandlerMethods(_page.Code, roots
                .SelectMany(root => SubtreeModels(root.Model))
                .SelectMany(WebLayoutModelEditor.NavigationHandlerComponents)
                .ToList())
        };
        // These notifications let paste commands re-evaluate their state now that the clipboard
        // has content.
        OnPropertyChanged(nameof(HasClipboard));
        OnPropertyChanged(nameof(CanPaste));
        return true;
    }

    public bool CutSelection()
    {
        var component = SelectedComponent;
        if (component is null && SelectedControls.Count == 0) return false;
        // Copying happens before deleting, so a failed copy leaves the page untouched. Component
        // cuts return the delete result; control cuts ignore DeleteSelection's result and report
        // success.
        if (!CopySelection()) return false;
        if (component is not null) return DeleteComponent(component);
        DeleteSelection();
        return true;
    }

    public bool Paste()
    {
        if (IsNavigationDefinition)
            return false;
        // Controls are pasted in preference to components. They land in the active surface at the
        // current breakpoint, and the names the editor assigns are passed on so the pasted items
        // can be found.
        if (_clipboard.Controls.Count > 0)
        {
            var edit = WebLayoutModelEditor.PasteControlsIntoSurface(
                _page.Code,
                CurrentLayoutXml,
                _clipboard.Controls,
                CurrentBreakpoint,
                _activeSurfaceSlotId,
                out var names,
                out _,
                _clipboard.Handlers);
            return CommitWithNames(edit, names);
        }
        if (_clipboard.Components.Count > 0)
        {
            // Components paste without a surface or breakpoint and are committed through the
            // component-name path.
            var edit = WebLayoutModelEditor.PasteComponents(
                _page.Code, CurrentLayoutXml, _clipboard.Components, out var names,
                out _, _clipboard.Handlers);
            return CommitWithComponentNames(edit, names);
        }
        return false;
    }
}
