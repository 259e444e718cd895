/*
 * Colour edits from the inspector's colour picker go through a table keyed by property name, where
 * each entry gives a getter, a setter, a per-control default and, for some, a second
 * explicit-marker flag. ApplyCustomColour writes one value to every selected control and marks
 * both the colour and its flag as explicitly set. Undo works by snapshots: CaptureColourStates
 * records each control's value, flag and tracking markers. PushColourUndo takes snapshots from
 * before and after an edit and registers closures that replay them through RestoreColourStates.
 * Both the apply and restore paths finish by notifying the view-model and calling
 * RefreshColourRows so the inspector rows show the new values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Markdown.Avalonia;
using Telsaren.CompiledRuntime;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using Path = System.IO.Path;
using Grid = Avalonia.Controls.Grid;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView : UserControl, IInspectorSectionExpansion
{
    // ---- Declarative designer-colour property table -----------------------------
    //
    // Every colour the inspector's colour picker can write to a designer control,
    // with its getter, setter, default value and optional explicit-marker flag.
    private static DesignerColourProperty ColourProperty(string name) => name switch
    {
        "BackgroundColour" => new DesignerColourProperty(
            name,
            static c => c.BackgroundColour,
            static (c, v) => c.BackgroundColour = v,
            static c => DesignerControlViewModel.DefaultBackgroundColourForType(c.BaseControlType)),
        "TextColour" => new DesignerColourProperty(
            name,
            static c => c.TextColour,
            static (c, v) => c.TextColour = v,
            static c => DesignerControlViewModel.DefaultTextColourForType(c.BaseControlType),
            FlagName: nameof(DesignerControlViewModel.HasExplicitTextColour),
            GetFlag: static c => c.HasExplicitTextColour,
            SetFlag: static (c, v) => c.HasExplicitTextColour = v),
        "CaptionColour" => new DesignerColourProperty(
            name,
            static c => c.CaptionColour,
            static (c, v) => c.CaptionColour = v,
            static _ => -16777216,
            FlagName: nameof(DesignerControlViewModel.HasExplicitCaptionColour),
            GetFlag: static c => c.HasExplicitCaptionColour,
            SetFlag: static (c, v) => c.HasExplicitCaptionColour = v),
        "SelectionBackground" => new DesignerColourProperty(
            name,
            static c => c.SelectionBackground,
            static (c, v) => c.SelectionBackground = v,
            static _ => 0,
            FlagName: nameof(DesignerControlViewModel.HasExplicitSelectionBackground),
            GetFlag: static c => c.HasExplicitSelectionBackground,
            SetFlag: static (c, v) => c.HasExplicitSelectionBackground = v),
        "SelectionText" => new DesignerColourProperty(
            name,
            static c => c.SelectionText,
            static (c, v) => c.SelectionText = v,
            static _ => 0,
            FlagName: nameof(DesignerControlViewModel.HasExplicitSelectionText),
            GetFlag: static c => c.HasExplicitSelectionText,
            SetFlag: static (c, v) => c.HasExplicitSelectionText = v),
        "TagBackgroundColour" => new DesignerColourProperty(
            name,
            static c => c.TagBackgroundColour,
            static (c, v) => c.TagBackgroundColour = v,
            static _ => 0,
            FlagName: nameof(DesignerControlViewModel.HasExplicitTagBackgroundColour),
            GetFlag: static c => c.HasExplicitTagBackgroundColour,
            SetFlag: static (c, v) => c.HasExplicitTagBackgroundColour = v),
        "TagTextColour" => new DesignerColourProperty(
            name,
            static c => c.TagTextColour,
            static (c, v) => c.TagTextColour = v,
            static _ => 0,
            FlagName: nameof(DesignerControlViewModel.HasExplicitTagTextColour),
            GetFlag: static c => c.HasExplicitTagTextColour,
            SetFlag: static (c, v) => c.HasExplicitTagTextColour = v),
        "ShapeFillColour" => new DesignerColourProperty(
            name,
            static c => c.ShapeFillColour,
            static (c, v) => c.ShapeFillColour = v,
            static _ => 0),
        "ShapeBorderColour" => new DesignerColourProperty(
            name,
            static c => c.ShapeBorderColour,
            static (c, v) => c.ShapeBorderColour = v,
            static _ => -16777216,
            FlagName: nameof(DesignerControlViewModel.HasExplicitShapeBorderColour),
            GetFlag: static c => c.HasExplicitShapeBorderColour,
            SetFlag: static (c, v) => c.HasExplicitShapeBorderColour = v),
        "SpinnerColour" => new DesignerColourProperty(
            name,
            static c => c.SpinnerColour,
            static (c, v) => c.SpinnerColour = v,
            static _ => 0,
            FlagName: nameof(DesignerControlViewModel.HasExplicitSpinnerColour),
            GetFlag: static c => c.HasExplicitSpinnerColour,
            SetFlag: static (c, v) => c.HasExplicitSpinnerColour = v),
        "BorderColour" => new DesignerColourProperty(
            name,
            static c => c.BorderColour,
            static (c, v) => c.BorderColour = v,
            static c => DesignerControlViewModel.DefaultBorderColourForType(c.BaseControlType)),
        "FillColour" => new DesignerColourProperty(
            name,
            static c => c.FillColour,
            static (c, v) => c.FillColour = v,
            static _ => -16746284),
        "BackColour" => new DesignerColourProperty(
            name,
            static c => c.BackColour,
            static (c, v) => c.BackColour = v,
            static _ => -15724528),
        "SelectedColour" => new DesignerColourProperty(
            name,
            static c => c.SelectedColour,
            static (c, v) => c.SelectedColour = v,
            static _ => -1),
        // MarkdownLabel family
        "HeadingColour" => new DesignerColourProperty(
            name,
            static c => c.HeadingColour,
            static (c, v) => c.HeadingColour = v,
            static _ => -15656921),
        "LinkColour" => new DesignerColourProperty(
            name,
            static c => c.LinkColour,
            static (c, v) => c.LinkColour = v,
            static _ => -14326805),
        "VisitedLinkColour" => new DesignerColourProperty(
            name,
            static c => c.VisitedLinkColour,
            static (c, v) => c.VisitedLinkColour = v,
            static _ => -8635667),
        "StrongColour" => new DesignerColourProperty(
            name,
            static c => c.StrongColour,
            static (c, v) => c.StrongColour = v,
            static _ => -15656921),
        "EmphasisColour" => new DesignerColourProperty(
            name,
            static c => c.EmphasisColour,
            static (c, v) => c.EmphasisColour = v,
            static _ => -13156015),
        "InlineCodeTextColour" => new DesignerColourProperty(
            name,
            static c => c.InlineCodeTextColour,
            static (c, v) => c.InlineCodeTextColour = v,
            static _ => -4645860),
        "InlineCodeBackgroundColour" => new DesignerColourProperty(
            name,
            static c => c.InlineCodeBackgroundColour,
            static (c, v) => c.InlineCodeBackgroundColour = v,
            static _ => -789258),
        "CodeBlockBackgroundColour" => new DesignerColourProperty(
            name,
            static c => c.CodeBlockBackgroundColour,
            static (c, v) => c.CodeBlockBackgroundColour = v,
            static _ => -394501),
        "CodeBlockBorderColour" => new DesignerColourProperty(
            name,
            static c => c.CodeBlockBorderColour,
            static (c, v) => c.CodeBlockBorderColour = v,
            static _ => -1710101),
        "BlockquoteBorderColour" => new DesignerColourProperty(
            name,
            static c => c.BlockquoteBorderColour,
            static (c, v) => c.BlockquoteBorderColour = v,
            static _ => -3025445),
        "BlockquoteTextColour" => new DesignerColourProperty(
            name,
            static c => c.BlockquoteTextColour,
            static (c, v) => c.BlockquoteTextColour = v,
            static _ => -11840157),
        "RuleColour" => new DesignerColourProperty(
            name,
            static c => c.RuleColour,
            static (c, v) => c.RuleColour = v,
            static _ => -1710101),
        "SelectionColour" => new DesignerColourProperty(
            name,
            static c => c.SelectionColour,
            static (c, v) => c.SelectionColour = v,
            static _ => 1715176182),
        _ => throw new ArgumentException($"Unknown designer colour property '{name}'.", nameof(name)),
    };

    // Captures each control's pre-edit colour (and its explicit-marker flags) for undo/redo.
    private static DesignerColourState[] CaptureColourStates(
        IReadOnlyList<DesignerControlViewModel> controls,
        DesignerColourProperty property) =>
        controls.Select(c => new DesignerColourState(
            c,
            property.Get(c),
            property.GetFlag?.Invoke(c) ?? false,
            c.HasExplicitDesignerProperty(property.Name),
            property.FlagName is not null && c.HasExplicitDesignerProperty(property.FlagName))).ToArray();

    /// <summary>
    /// Puts each control back to one snapshot, for both undo and redo. The snapshot gives the
    /// value, the flag and whether each of the two names was tracked as explicit.
    /// </summary>
    private void RestoreColourStates(
        DesignerColourProperty property,
        IReadOnlyList<DesignerColourState> states,
        ItemTabViewModel vm)
    {
        // States are applied one control at a time, and each state carries its own control. A
        // multi-selection edit is therefore undone for every control it touched, even if the
        // current selection has changed since.
        foreach (var state in states)
        {
            // The writes run with tracking suspended. The explicit markers then come from the
            // captured booleans below rather than from the writes, so a control that was not
            // explicit before the edit goes back to not explicit.
            state.Control.RunWithoutDesignerPropertyTracking(() =>
            {
                // This sets the raw captured value back without using the default, so a control
                // that had no override gets its stored value again.
                property.Set(state.Control, state.Value);
                // Properties without a flag, such as BackgroundColour, BorderColour or the
                // MarkdownLabel colours, have a null SetFlag, and this call is skipped for them.
                property.SetFlag?.Invoke(state.Control, state.Flag);
            });
            // Restores whether the colour property itself is recorded as explicit, using
            // PropertyTracked from the snapshot.
            RestoreDesignerPropertyTracking(
                state.Control, property.Name, state.PropertyTracked);
            // The flag has its own tracking entry, named by FlagName, so only properties with a
            // flag need this second restore.
            if (property.FlagName is not null)
            {
                RestoreDesignerPropertyTracking(
                    state.Control, property.FlagName, state.FlagTracked);
            }
        }

        // Called once after the loop, not once per control, so the view-model is told about
        // override changes a single time for the whole batch.
        vm.NotifyDesignerOverrideStateChanged();
        // Redraws the colour rows so the inspector shows the restored values rather than the ones
        // from before the undo or redo.
        RefreshColourRows();
    }

    /// <summary>
    /// Writes one picked colour to every given control. For properties with a flag, that flag is
    /// set to true, so the control is treated as having an explicit colour. vm may be null, and
    /// then the write still happens without the layout-edit scope or the notification.
    /// </summary>
    private void ApplyCustomColour(
        IReadOnlyList<DesignerControlViewModel> controls,
        DesignerColourProperty property,
        int value,
        ItemTabViewModel vm)
    {
        // The write is skipped only if every control already has the value, has a true flag and
        // has both names marked explicit. Example: for TextColour on two controls where one
        // matches fully and the other has only a different value, All is false and both are
        // rewritten. An empty list makes All true, so nothing happens.
        bool unchanged = controls.All(control =>
            property.Get(control) == value
            && (property.GetFlag?.Invoke(control) ?? true)
            && control.HasExplicitDesignerProperty(property.Name)
            && (property.FlagName is null || control.HasExplicitDesignerProperty(property.FlagName)));
        // Returning early here keeps RefreshColourRows and the notification from running when
        // nothing would change.
        if (unchanged)
            return;

        // The using declaration disposes the scope when the method returns. It therefore covers
        // the writes, the notification and the row refresh, and with a null vm there is no scope
        // at all.
        using var layoutEdit = vm?.BeginDesignerLayoutEdit();
        // Every control gets the same value, including the ones that already matched in the check
        // above.
        foreach (var d in controls)
        {
            // Sets the colour through the table's setter, which for every entry assigns the
            // matching view-model property.
            property.Set(d, value);
            // A picked colour always turns the flag on. Clearing it back to false happens only
            // through RestoreColourStates.
            property.SetFlag?.Invoke(d, true);
            // The colour is marked explicit so the unchanged check and later snapshots see it as
            // an override.
            d.MarkExplicitDesignerProperty(property.Name);
            // The flag's name is marked too, matching the fourth condition of the unchanged check
            // for properties that have one.
            if (property.FlagName is not null)
                d.MarkExplicitDesignerProperty(property.FlagName);
        }
        // This notification runs after all the writes, and unlike RestoreColourStates it is
        // skipped when vm is null.
        vm?.NotifyDesignerOverrideStateChanged();
        // The rows are refreshed after the loop so they read the final values of every selected
        // control.
        RefreshColourRows();
    }

    // Registers a single undo entry that undoes to `before` and redoes to `after`. No-op when
    // nothing changed or there is no ItemTab view-model.
    private bool PushColourUndo(
        DesignerColourProperty property,
        DesignerColourState[] before,
        DesignerColourState[] after,
        ItemTabViewModel vm)
    {
        // The arrays are compared element by element. If the edit left every snapshot as it was,
        // or there is no view-model to hold the stack, no entry is pushed and the caller gets
        // false.
        if (before.SequenceEqual(after) || vm is null)
            return false;
        // The undo and redo closures keep references to the before and after arrays and to vm.
        // Changing either array later would change what undo and redo restore.
        vm.PushPropertyUndoAction(
            () => RestoreColourStates(property, before, vm),
            () => RestoreColourStates(property, after, vm));
        // True tells the caller that an undo entry was added for this edit.
        return true;
    }
}
