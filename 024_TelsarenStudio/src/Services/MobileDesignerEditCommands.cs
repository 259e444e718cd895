/*
 * Maps structural edits to enablement checks, designer calls and keyboard gestures for the page
 * designer. CanExecute holds every guard: pending inspector edits, selection validity and locks.
 * Execute only requires a valid document before it forwards to the designer, so enablement depends
 * on CanExecute being consulted. Gesture builds one platform-specific shortcut per edit, and
 * FromGesture reverses it by scanning all edits. MovePreviewDescription asks the designer for a
 * preview order without changing the document.
 */
using Avalonia.Input;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Structural edit commands shared by the menu and the toolbar. They express user intent only and
/// delegate the edits to the page designer.
/// </summary>
internal static class MobileDesignerEditCommands
{
    internal static bool CanExecute(MobilePageDesignerViewModel? designer, MobileDesignerEdit edit)
    {
        // A non-null document implies a non-null designer, which is what makes the later
        // null-forgiving access valid.
        var document = designer?.Document;
        if (document is null || !designer!.HasValidDocument)
            return false;
        // Copy is presentation-neutral: it never commits the inspector's half-typed value, so it stays
        // available while the property editor has an uncommitted change.
        if (designer.Session.HasPendingInspectorEdit && edit != MobileDesignerEdit.Copy)
            return false;

        // SelectAll and Paste do not depend on the selection, so they are decided before the
        // selection is validated. Paste reads the shared clipboard rather than the document.
        var targets = designer.SelectedControlIds;
        if (edit == MobileDesignerEdit.SelectAll)
            return document.Controls.Count > 0 || document.Rows.Count > 0;
        if (edit == MobileDesignerEdit.Paste)
            return MobileDesignerClipboard.Contents is { Count: > 0 };
        // Cut and Delete also accept column ids. The remaining edits below require every target to
        // be a row or a control.
        if (edit is MobileDesignerEdit.Cut or MobileDesignerEdit.Delete)
            return targets.Count > 0 && targets.All(id => document.Rows.ContainsKey(id) || document.Controls.ContainsKey(id) || document.Columns.ContainsKey(id));
        // A single selected id that resolves to no row or control disables every remaining edit.
        if (targets.Count == 0 || !targets.All(id => document.Rows.ContainsKey(id) || document.Controls.ContainsKey(id)))
            return false;

        // Lock is enabled when any target is unlocked and Unlock when any target is locked, so a
        // mixed selection enables both. The width and AlignStart edits require every target to be
        // an unlocked control, which excludes rows. AlignCentre and AlignEnd additionally reject
        // controls that sit inside a row. ResetLayout and any other edit only require that no
        // target is locked.
        return edit switch
        {
            MobileDesignerEdit.Copy or MobileDesignerEdit.Duplicate => true,
            MobileDesignerEdit.Lock => targets.Any(id =>
                document.Rows.TryGetValue(id, out var row) ? !row.IsDesignerLocked
                : document.Controls.TryGetValue(id, out var control) && !control.IsDesignerLocked),
            MobileDesignerEdit.Unlock => targets.Any(id =>
                document.Rows.TryGetValue(id, out var row) ? row.IsDesignerLocked
                : document.Controls.TryGetValue(id, out var control) && control.IsDesignerLocked),
            MobileDesignerEdit.Earlier => designer.CanMoveSelectionEarlier(),
            MobileDesignerEdit.Later => designer.CanMoveSelectionLater(),
            MobileDesignerEdit.PrimaryStart => designer.CanMoveSelectionToGroupStart(MobileLayoutGroupSlot.Primary),
            MobileDesignerEdit.PrimaryEnd => designer.CanMoveSelectionToGroupEnd(MobileLayoutGroupSlot.Primary),
            MobileDesignerEdit.SecondaryStart => designer.CanMoveSelectionToGroupStart(MobileLayoutGroupSlot.Secondary),
            MobileDesignerEdit.SecondaryEnd => designer.CanMoveSelectionToGroupEnd(MobileLayoutGroupSlot.Secondary),
            MobileDesignerEdit.FillWidth or MobileDesignerEdit.FitContent or MobileDesignerEdit.AlignStart =>
                targets.All(id => !IsCurrentLocked(id))
                && targets.All(document.Controls.ContainsKey),
            MobileDesignerEdit.AlignCentre or MobileDesignerEdit.AlignEnd =>
                targets.All(id => !IsCurrentLocked(id))
                && targets.All(document.Controls.ContainsKey)
                && !targets.Any(id => document.Controls.ContainsKey(id) && document.RowOf(id) is not null),
            _ => targets.All(id => !IsCurrentLocked(id))
        };

        // Rows are checked before controls, and an id found in neither counts as unlocked.
        bool IsCurrentLocked(Guid id) =>
            document.Rows.TryGetValue(id, out var row) ? row.IsDesignerLocked
            : document.Controls.TryGetValue(id, out var control) && control.IsDesignerLocked;
    }

    internal static bool Execute(MobilePageDesignerViewModel? designer, MobileDesignerEdit edit)
    {
        // The property pattern rejects both a null designer and an invalid document. An unmapped
        // edit returns false; otherwise the result is whatever the designer method reports.
        return designer is { HasValidDocument: true } && edit switch
        {
            MobileDesignerEdit.Cut => designer.CutSelection(),
            MobileDesignerEdit.Copy => designer.CopySelection(),
            MobileDesignerEdit.Paste => designer.Paste(),
            MobileDesignerEdit.Duplicate => designer.DuplicateSelection(),
            MobileDesignerEdit.SelectAll => designer.SelectControls(designer.SelectableItemIds),
            MobileDesignerEdit.Delete => designer.DeleteSelection(),
            MobileDesignerEdit.Earlier => designer.MoveSelectionEarlier(),
            MobileDesignerEdit.Later => designer.MoveSelectionLater(),
            MobileDesignerEdit.PrimaryStart => designer.MoveSelectionToGroupStart(MobileLayoutGroupSlot.Primary),
            MobileDesignerEdit.PrimaryEnd => designer.MoveSelectionToGroupEnd(MobileLayoutGroupSlot.Primary),
            MobileDesignerEdit.SecondaryStart => designer.MoveSelectionToGroupStart(MobileLayoutGroupSlot.Secondary),
            MobileDesignerEdit.SecondaryEnd => designer.MoveSelectionToGroupEnd(MobileLayoutGroupSlot.Secondary),
            MobileDesignerEdit.FillWidth => designer.SetSelectionWidthMode(MobileWidthMode.Fill),
            MobileDesignerEdit.FitContent => designer.SetSelectionWidthMode(MobileWidthMode.Content),
            MobileDesignerEdit.AlignStart => designer.SetSelectionAlignment(MobileHorizontalAlignment.Start),
            MobileDesignerEdit.AlignCentre => designer.SetSelectionAlignment(MobileHorizontalAlignment.Centre),
            MobileDesignerEdit.AlignEnd => designer.SetSelectionAlignment(MobileHorizontalAlignment.End),
            MobileDesignerEdit.ResetLayout => designer.ResetLayoutOfSelection(),
            MobileDesignerEdit.Lock => designer.SetSelectionLock(true),
            MobileDesignerEdit.Unlock => designer.SetSelectionLock(false),
            _ => false
        };
    }

    internal static KeyGesture? Gesture(MobileDesignerEdit edit, bool isMacOS)
    {
        // Cmd on macOS and Ctrl elsewhere is the base modifier for every shortcut except Delete.
        var accel = isMacOS ? KeyModifiers.Meta : KeyModifiers.Control;

        // Only some edits get a shortcut; PrimaryStart, SecondaryStart, width, alignment and
        // ResetLayout return null. On Windows, Earlier is Ctrl+Alt+Up and PrimaryEnd is
        // Ctrl+Alt+Shift+Up, while on macOS the Ctrl becomes Cmd.
        return edit switch
        {
            MobileDesignerEdit.Cut => CtrlOrCmd(Key.X),
            MobileDesignerEdit.Copy => CtrlOrCmd(Key.C),
            MobileDesignerEdit.Paste => CtrlOrCmd(Key.V),
            MobileDesignerEdit.Duplicate => CtrlOrCmd(Key.D),
            MobileDesignerEdit.SelectAll => CtrlOrCmd(Key.A),
            MobileDesignerEdit.Delete => new KeyGesture(Key.Delete, KeyModifiers.None),
            MobileDesignerEdit.Earlier => ArrangeGesture(Key.Up),
            MobileDesignerEdit.Later => ArrangeGesture(Key.Down),
            MobileDesignerEdit.PrimaryEnd => ArrangeGesture(Key.Up, KeyModifiers.Shift),
            MobileDesignerEdit.SecondaryEnd => ArrangeGesture(Key.Down, KeyModifiers.Shift),
            MobileDesignerEdit.Lock => new KeyGesture(Key.L, accel | KeyModifiers.Alt),
            MobileDesignerEdit.Unlock => new KeyGesture(Key.L, accel | KeyModifiers.Alt | KeyModifiers.Shift),
            _ => null
        };

        KeyGesture CtrlOrCmd(Key key) => new(key, accel);
        KeyGesture ArrangeGesture(Key key, KeyModifiers extra = KeyModifiers.None) =>
            new(key, accel | KeyModifiers.Alt | extra);
    }

    /// <summary>
    /// Resolves a key-down to a structural edit. Besides the menu gestures, Backspace deletes and,
    /// outside macOS, Shift+Insert pastes.
    /// </summary>
    internal static MobileDesignerEdit? FromGesture(Key key, KeyModifiers modifiers, bool isMacOS)
    {
        // Backspace maps to Delete only when no modifier is held.
        if (key == Key.Back && modifiers == KeyModifiers.None)
            return MobileDesignerEdit.Delete;
        if (!isMacOS && key == Key.Insert && modifiers == KeyModifiers.Shift) return MobileDesignerEdit.Paste;

        // The scan follows enum declaration order and the first match wins. Modifiers must match
        // exactly, so Ctrl+Shift+X does not resolve to Cut, and Lock and Unlock stay distinct
        // through Shift.
        foreach (var edit in Enum.GetValues<MobileDesignerEdit>())
        {
            var gesture = Gesture(edit, isMacOS);
            if (gesture is not null && gesture.Key == key && gesture.KeyModifiers == modifiers)
                return edit;
        }

        return null;
    }

    /// <summary>
    /// The array order is the toolbar order, and the descriptions are the labels shown to the user.
    /// Copy, Paste, Duplicate, SelectAll, Cut, Lock and Unlock are not included.
    /// </summary>
    internal static readonly (MobileDesignerEdit Edit, string Description)[] ToolbarItems =
    [
        (MobileDesignerEdit.Earlier, "Move Earlier"), (MobileDesignerEdit.Later, "Move Later"),
        (MobileDesignerEdit.PrimaryStart, "Move to Primary Start"), (MobileDesignerEdit.PrimaryEnd, "Move to Primary End"),
        (MobileDesignerEdit.SecondaryStart, "Move to Secondary Start"), (MobileDesignerEdit.SecondaryEnd, "Move to Secondary End"),
        (MobileDesignerEdit.FillWidth, "Fill Width"), (MobileDesignerEdit.FitContent, "Fit Content"),
        (MobileDesignerEdit.AlignStart, "Align Start"), (MobileDesignerEdit.AlignCentre, "Align Centre"), (MobileDesignerEdit.AlignEnd, "Align End"),
        (MobileDesignerEdit.ResetLayout, "Reset Layout"), (MobileDesignerEdit.Delete, "Delete Controls")
    ];

    internal static string? MovePreviewDescription(MobilePageDesignerViewModel? designer, MobileDesignerEdit edit)
    {
        var document = designer?.Document;
        if (document is null)
            return null;
        // Only the four group-slot edits have a preview; Earlier, Later and the rest return null.
        var slot = edit is MobileDesignerEdit.PrimaryStart or MobileDesignerEdit.PrimaryEnd
            ? MobileLayoutGroupSlot.Primary
            : edit is MobileDesignerEdit.SecondaryStart or MobileDesignerEdit.SecondaryEnd
                ? MobileLayoutGroupSlot.Secondary
                : (MobileLayoutGroupSlot?)null;
        if (slot is null)
            return null;
        Guid? beforeId = null;
        Guid? afterId = null;
        var group = document.ControlIdsForSlot(slot.Value);
        // A Start edit targets the slot before the group's first id and an End edit the slot after
        // its last. An empty group leaves both anchors null.
        if (group.Count > 0)
        {
            if (edit is MobileDesignerEdit.PrimaryStart or MobileDesignerEdit.SecondaryStart)
                beforeId = group[0];
            else
                afterId = group[^1];
        }
        var order = designer!.PreviewMove(slot.Value, beforeId, afterId);
        // Each id's display name comes from the rows first and otherwise from the controls.
        return order is null
            ? null
            : $"Compact order: {string.Join(", ", order.Select(id => document.Rows.TryGetValue(id, out var row) ? row.Name : document.Controls[id].Name))}";
    }
}
