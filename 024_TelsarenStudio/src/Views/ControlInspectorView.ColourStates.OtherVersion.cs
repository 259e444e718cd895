/*
 * Builds colour accessor bundles for designer controls by property name, then uses them to
 * snapshot, restore and apply colours across a set of controls. ColourProperty returns a
 * DesignerColourProperty holding a getter, a setter and a default, plus, for some names, a paired
 * flag with its own name, getter and setter. CaptureColourStates records each control's value,
 * flag and explicit-marking state for one property. RestoreColourStates writes such a snapshot
 * back, and ApplyCustomColour sets one value on every control. Both writers finish by notifying
 * the tab view model and calling RefreshColourRows, and a restore only returns earlier state if
 * the snapshot was captured before the edit.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Studio.ViewModels;
using Avalonia.Platform.Storage;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>
    /// An unknown name throws ArgumentException. Only "BackgroundColour" reads backgroundOverride:
    /// with it true the entry pairs the value with HasBackgroundColour and passes AllowTransparent
    /// true, and with it false there is no flag at all. Other names ignore the argument. Defaults
    /// come either from a per-type helper keyed on BaseControlType (background, text, border) or
    /// from a fixed literal shared by every control. Entries with a flag pass AllowTransparent
    /// false, except the background override.
    /// </summary>
    private static DesignerColourProperty ColourProperty(
        string name,
        bool backgroundOverride = false) => name switch
    {
        "BackgroundColour" when backgroundOverride => new DesignerColourProperty(
            name,
            static c => c.BackgroundColour,
            static (c, v) => c.BackgroundColour = v,
            static c => DesignerControlViewModel.DefaultBackgroundColourForType(c.BaseControlType),
            "HasBackgroundColour",
            static c => c.HasBackgroundColour,
            static (c, v) => c.HasBackgroundColour = v,
            AllowTransparent: true),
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
            "HasExplicitTextColour",
            static c => c.HasExplicitTextColour,
            static (c, v) => c.HasExplicitTextColour = v,
            AllowTransparent: false),
        "CaptionColour" => new DesignerColourProperty(
            name,
            static c => c.CaptionColour,
            static (c, v) => c.CaptionColour = v,
            static _ => -16777216,
            "HasExplicitCaptionColour",
            static c => c.HasExplicitCaptionColour,
            static (c, v) => c.HasExplicitCaptionColour = v,
            AllowTransparent: false),
        "SelectionBackground" => new DesignerColourProperty(
            name,
            static c => c.SelectionBackground,
            static (c, v) => c.SelectionBackground = v,
            static _ => 0,
            "HasExplicitSelectionBackground",
            static c => c.HasExplicitSelectionBackground,
            static (c, v) => c.HasExplicitSelectionBackground = v,
            AllowTransparent: false),
        "SelectionText" => new DesignerColourProperty(
            name,
            static c => c.SelectionText,
            static (c, v) => c.SelectionText = v,
            static _ => 0,
            "HasExplicitSelectionText",
            static c => c.HasExplicitSelectionText,
            static (c, v) => c.HasExplicitSelectionText = v,
            AllowTransparent: false),
        "TagBackgroundColour" => new DesignerColourProperty(
            name,
            static c => c.TagBackgroundColour,
            static (c, v) => c.TagBackgroundColour = v,
            static _ => 0,
            "HasExplicitTagBackgroundColour",
            static c => c.HasExplicitTagBackgroundColour,
            static (c, v) => c.HasExplicitTagBackgroundColour = v,
            AllowTransparent: false),
        "TagTextColour" => new DesignerColourProperty(
            name,
            static c => c.TagTextColour,
            static (c, v) => c.TagTextColour = v,
            static _ => 0,
            "HasExplicitTagTextColour",
            static c => c.HasExplicitTagTextColour,
            static (c, v) => c.HasExplicitTagTextColour = v,
            AllowTransparent: false),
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
            "HasExplicitShapeBorderColour",
            static c => c.HasExplicitShapeBorderColour,
            static (c, v) => c.HasExplicitShapeBorderColour = v,
            AllowTransparent: false),
        "SpinnerColour" => new DesignerColourProperty(
            name,
            static c => c.SpinnerColour,
            static (c, v) => c.SpinnerColour = v,
            static _ => 0,
            "HasExplicitSpinnerColour",
            static c => c.HasExplicitSpinnerColour,
            static (c, v) => c.HasExplicitSpinnerColour = v,
            AllowTransparent: false),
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

    /// <summary>
    /// ToArray enumerates at once, so values are read when this is called, not later when the array
    /// is used. For a property without a flag, Flag is stored as false and FlagTracked is false
    /// because FlagName is null.
    /// </summary>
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
    /// Writes each captured state back to its control. The same property must be passed as was used
    /// for the capture, because Name and FlagName decide which tracking entries are restored.
    /// </summary>
    private void RestoreColourStates(
        DesignerColourProperty property,
        IReadOnlyList<DesignerColourState> states,
        ItemTabViewModel vm)
    {
        foreach (var state in states)
        {
            // The value and flag writes run inside RunWithoutDesignerPropertyTracking. Tracking
            // for the name and flag name is then set separately from the captured PropertyTracked
            // and FlagTracked booleans.
            state.Control.RunWithoutDesignerPropertyTracking(() =>
            {
                property.Set(state.Control, state.Value);
                // Properties without a flag setter skip this. Their captured Flag is false anyway.
                property.SetFlag?.Invoke(state.Control, state.Flag);
            });
            RestoreDesignerPropertyTracking(state.Control, property.Name, state.PropertyTracked);
            // Without a FlagName, capture stored FlagTracked as false and there is no flag entry
            // to restore.
            if (property.FlagName is not null)
            {
                RestoreDesignerPropertyTracking(state.Control, property.FlagName, state.FlagTracked);
            }
        }
        // Runs once after all controls, and also when states is empty. Here vm is required, unlike
        // in ApplyCustomColour.
        vm.NotifyDesignerOverrideStateChanged();
        RefreshColourRows();
    }

    /// <summary>
    /// Sets value on every control, forces the flag to true and marks both the property name and
    /// any flag name as explicit. When vm is null, no undo scope is opened and no notification is
    /// sent, but the rows are still refreshed.
    /// </summary>
    private void ApplyCustomColour(
        IReadOnlyList<DesignerControlViewModel> controls,
        DesignerColourProperty property,
        int value,
        ItemTabViewModel? vm)
    {
        // Skips the edit when every control already matches. That means the same value, a flag of
        // true (a missing flag getter counts as true), the name marked explicit, and the flag name
        // marked if there is one. An empty list makes All true, so nothing happens.
        if (controls.All(control =>
                property.Get(control) == value
                && (property.GetFlag?.Invoke(control) ?? true)
                && control.HasExplicitDesignerProperty(property.Name)
                && (property.FlagName is null || control.HasExplicitDesignerProperty(property.FlagName))))
        {
            return;
        }

        // The returned object is disposed when the method returns, after the notify and refresh
        // calls below.
        using var undo = vm?.BeginDesignerLayoutEdit();
        foreach (var control in controls)
        {
            property.Set(control, value);
            // Setting the flag together with the value matches the check above, so repeating the
            // call with the same value returns early. For example, applying the same TextColour
            // twice leaves the second call as a no-op.
            property.SetFlag?.Invoke(control, true);
            // Both marks mirror the HasExplicitDesignerProperty tests in the early-return check.
            control.MarkExplicitDesignerProperty(property.Name);
            if (property.FlagName is not null)
                control.MarkExplicitDesignerProperty(property.FlagName);
        }
        vm?.NotifyDesignerOverrideStateChanged();
        RefreshColourRows();
    }
}
