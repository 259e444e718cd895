/*
 * Builds the Inspector's property rows for web designer controls, inside a partial Avalonia
 * UserControl. For a single control, AddPropertyRow first checks a few special cases: radio button
 * group names, meter bar and segmented button collections, and a sticky navigation bar. Otherwise
 * it picks an editor from the descriptor's editor kind, and each editor's callback writes back
 * through the view model for that one control. AddMultiPropertyRow does the same for several
 * controls. It reduces each property's values with Distinct, shows the shared value when there is
 * exactly one, shows an empty, null or "Mixed" state otherwise, and writes through
 * SetControlPropertyForAll. GroupByInspectorSection orders descriptors into Inspector sections,
 * and rows land in RowsTarget while headers go to _panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.Studio.Views;

public partial class WebControlInspectorView : UserControl, IInspectorSectionExpansion
{
    /// <summary>
    /// Sorts descriptors by section order, then by property order within the section, then by
    /// ordinal name, and groups the result by section name. GroupBy keeps groups in the order their
    /// first element appears, so sections come out in SectionOrder and each group keeps the
    /// property order from the sort.
    /// </summary>
    private static IEnumerable<IGrouping<string, WebControlPropertyDescriptor>> GroupByInspectorSection(
        IEnumerable<WebControlPropertyDescriptor> descriptors,
        string type,
        IReadOnlyList<WebDesignerItemViewModel>? selection = null)
    {
        // WebSection is called once per descriptor here, so the sort keys and the grouping key
        // below all read the same cached section name.
        var entries = descriptors
            .Select(property => (Property: property, Section: InspectorOrganisation.WebSection(type, property)))
            .ToArray();
        // The dictionary is keyed by descriptor, so the same descriptor appearing twice in the
        // input makes ToDictionary throw; callers must pass distinct descriptors.
        var sectionNames = entries
            .ToDictionary(static property => property.Property, static property => property.Section);
        return entries
            .Select(static property => property.Property)
            .OrderBy(property => InspectorOrganisation.SectionOrder(sectionNames[property]))
            .ThenBy(property => InspectorOrganisation.WebPropertyOrder(type, property, sectionNames[property]))
            .ThenBy(static property => property.Name, StringComparer.Ordinal)
            .GroupBy(property => sectionNames[property], StringComparer.Ordinal);
    }

    /// <summary>
    /// True only for these five column-layout names, matched exactly and case-sensitively.
    /// </summary>
    private static bool IsListBoxColumnSchemaProperty(WebControlPropertyDescriptor descriptor)
        => descriptor.Name is "ColumnCount" or "FrozenColumnCount" or "ColumnWidths"
            or "InitialColumns" or "ColumnTextAlignments";

    /// <summary>
    /// An empty selection returns false rather than the vacuous true of All, so the multiline Text
    /// editor needs at least one control and every control must qualify.
    /// </summary>
    internal static bool ShouldUseMultilineTextEditorForText(IReadOnlyList<WebDesignerItemViewModel> controls)
        => controls.Count > 0 && controls.All(ShouldUseMultilineTextEditorForText);

    /// <summary>
    /// Only a Label (type compared case-insensitively) whose Multiline flag is set edits its Text
    /// with the multiline editor.
    /// </summary>
    private static bool ShouldUseMultilineTextEditorForText(WebDesignerItemViewModel control)
        => control.Type.Equals("Label", StringComparison.OrdinalIgnoreCase) &&
           control.GetBoolean("Multiline");

    /// <summary>
    /// Missing label metadata counts as a descriptor error and throws instead of falling back to
    /// the property name.
    /// </summary>
    private static string InspectorLabel(WebControlPropertyDescriptor descriptor)
        => InspectorPresentation.Label(descriptor.InspectorLabel ?? throw new InvalidOperationException(
            $"Web property '{descriptor.Name}' has no Inspector label metadata."), true);

    /// <summary>
    /// The early branches compare Type and Name exactly and case-sensitively, and each returns
    /// before the editor-kind switch. The switch's own type checks are case-insensitive.
    /// </summary>
    private void AddPropertyRow(WebDesignerItemViewModel control, WebControlPropertyDescriptor descriptor)
    {
        if (control.Type == "RadioButton" && descriptor.Name == "GroupName")
        {
            // Reuses the list-based group name row with a one-element list, so single and multiple
            // radio selections get the same row.
            AddRadioButtonGroupNameRow([control]);
            return;
        }
        // Both Segments and Thresholds open the meter collection editor; the button name embeds
        // the property, e.g. EditMeterSegments. The button is added directly to RowsTarget,
        // without the action-row wrapper used for segmented buttons.
        if (control.Type == "MeterBar" && descriptor.Name is "Segments" or "Thresholds")
        {
            var button = new Button { Content = $"Edit {descriptor.Name}…", Name = $"EditMeter{descriptor.Name}" };
            button.Click += async (_, _) => await _vm!.EditMeterCollectionPropertyAsync(control, descriptor.Name);
            RowsTarget.Children.Add(button);
            return;
        }
        if (control.Type == "SegmentedButton" && descriptor.Name == "Segments")
        {
            var button = new Button { Content = "Edit Items…", Name = "EditSegmentedButtonItems" };
            button.Click += async (_, _) => await _vm!.EditSegmentedButtonItemsAsync(control);
            RowsTarget.Children.Add(InspectorVisualContract.CreateActionRow(button));
            return;
        }
        // Resolved only after the button-only branches, so a missing label throws only for rows
        // that actually display one.
        var label = InspectorLabel(descriptor);
        // When the containing surface has an Owner, Sticky is shown as a fixed False with an
        // explanation instead of an editor. If no surface is found, the null-conditional yields
        // null and the normal Boolean editor is used.
        if (control.Type == "NavigationBar" && descriptor.Name == "Sticky" && _vm!.Document.FindContainingSurface(control.Id)?.Owner is not null)
        {
            AddReadOnlyRow(label, "False");
            AddSubtext("Sticky is available only when this bar is directly on the page root grid.");
            return;
        }
        switch (descriptor.EditorKind)
        {
            case WebControlPropertyEditorKind.Text:
                // Jumps into the MultilineText branch, so a multiline Label's Text also gets the
                // coalesced write and text-change commits.
                if (ShouldUseMultilineTextEditorForText(control))
                    goto case WebControlPropertyEditorKind.MultilineText;
                AddTextRow(label, control.GetString(descriptor.Name), value => _vm?.SetControlPropertyOn(control, descriptor.Name, value));
                break;
            case WebControlPropertyEditorKind.FontName:
                AddFontNameRow(label, control.GetString(descriptor.Name), descriptor, value => _vm?.SetControlPropertyOn(control, descriptor.Name, value));
                break;
            case WebControlPropertyEditorKind.Colour:
                // The shown colour is the effective value rather than the stored one; alpha is
                // allowed unless the property requires an opaque colour.
                AddColourRow(label, EffectiveColourValue(control, descriptor), value => _vm?.SetControlPropertyOn(control, descriptor.Name, value),
                    mixed: false, allowAlpha: !descriptor.RequiresOpaqueColour,
                    createPickerEdit: () => _vm!.BeginColourEdit([control], descriptor.Name),
                    getDefaultState: () => InspectorVisualContract.ColourDefaultState([control.Model.HasExplicitProperty(descriptor.Name)]),
                    useDefault: () => _vm!.ResetControlColour([control], descriptor.Name));
                break;
            case WebControlPropertyEditorKind.Date:
                AddDateRow(label, control.GetString(descriptor.Name), value => _vm?.SetControlPropertyOn(control, descriptor.Name, value));
                break;
            case WebControlPropertyEditorKind.Time:
                // The checked cast makes a MinuteIncrement outside the int range throw
                // OverflowException instead of wrapping to a wrong step.
                AddTimeRow(label, control.GetString(descriptor.Name), control.GetBoolean("UseSeconds"), checked((int)control.GetInteger("MinuteIncrement")),
                    value => _vm?.SetControlPropertyOn(control, descriptor.Name, value));
                break;
            case WebControlPropertyEditorKind.MultilineText:
                // Combines the control id, the property name and a fresh Guid, so the key is
                // unique to this row instance. Every commit from this editor passes the same key
                // to SetControlPropertyOnCoalesced.
                var coalescingKey = $"web-multiline:{control.Id:N}:{descriptor.Name}:{Guid.NewGuid():N}";
                AddMultilineTextRow(label, control.GetString(descriptor.Name), value => _vm?.SetControlPropertyOnCoalesced(control, descriptor.Name, value,
                    coalescingKey),
                    commitAsTextChanges: true);
                break;
            case WebControlPropertyEditorKind.Boolean:
                AddBoolRow(label, value => _vm?.SetControlPropertyOn(control, descriptor.Name, value), control.GetBoolean(descriptor.Name));
                break;
            case WebControlPropertyEditorKind.Integer:
                AddIntegerRow(label, control.GetInteger(descriptor.Name), descriptor.MinimumIntegerValue, descriptor.MaximumIntegerValue,
                    value => _vm?.SetControlPropertyOn(control, descriptor.Name, value),
                    descriptor.InspectorPlaceholder);
                break;
            case WebControlPropertyEditorKind.Double:
                // NumericTextField Increment turns zero or negative input into 1 (e.g. -2 becomes
                // 1, while 0.5 stays 0.5). Separator Thickness raises anything below 1 to 1 (e.g.
                // 0.3 becomes 1). All other double properties get no coercer.
                Func<double, double>? numberDefaultValue = control.Type.Equals("NumericTextField", StringComparison.OrdinalIgnoreCase) &&
                                         descriptor.Name.Equals("Increment", StringComparison.OrdinalIgnoreCase)
                    ? value => value <= 0 ? 1d : value
                    : control.Type.Equals("Separator", StringComparison.OrdinalIgnoreCase) &&
                      descriptor.Name.Equals("Thickness", StringComparison.OrdinalIgnoreCase)
                        ? value => Math.Max(1d, value)
                        : null;
                // The second null fills the slot that the multi-selection path sets to "Mixed"
                // when values differ.
                AddDoubleRow(label, control.GetDouble(descriptor.Name), descriptor.MinimumDoubleValue, descriptor.MaximumDoubleValue,
                    value => _vm?.SetControlPropertyOn(control, descriptor.Name, value),
                    descriptor.MinimumDoubleExclusive, null,
                    valueCoercer: numberDefaultValue);
                break;
            case WebControlPropertyEditorKind.Enum:
                AddChoiceRow(label, descriptor.AllowedEnumValues, control.GetString(descriptor.Name), value => _vm?.SetControlPropertyOn(control, descriptor.Name, value));
                break;
            case WebControlPropertyEditorKind.ControlReference:
                AddControlReferenceRow(label, control, descriptor);
                break;
            case WebControlPropertyEditorKind.SystemSymbol:
                AddSystemSymbolRow(control, descriptor);
                break;
            case WebControlPropertyEditorKind.StringCollection:
                // TagField (case-insensitive) gets the tags editor and any other type gets the
                // generic string collection editor; neither uses the resolved label.
                if (control.Type.Equals("TagField", StringComparison.OrdinalIgnoreCase))
                    AddTagsCollectionEditor(control, descriptor);
                else
                    AddStringCollectionEditor(control, descriptor);
                break;
            case WebControlPropertyEditorKind.ImageAsset:
                AddImageAssetRow(label, control.GetString(descriptor.Name), value => _vm?.SetControlPropertyOn(control, descriptor.Name, value));
                break;
            // An editor kind with no case shows the stored value's Kind name as read-only text.
            default:
                AddReadOnlyRow(label, control.GetProperty(descriptor.Name).Kind.ToString());
                break;
        }
    }

    /// <summary>
    /// Editor kinds without a case here, such as ControlReference, SystemSymbol and
    /// StringCollection, add no row at all for a multi-selection. Writes go through
    /// SetControlPropertyForAll, which receives no control list from this method.
    /// </summary>
    private void AddMultiPropertyRow(IReadOnlyList<WebDesignerItemViewModel> controls, WebControlPropertyDescriptor descriptor)
    {
        // Unlike the single-control path, every selected control must be a RadioButton; a mixed
        // selection falls through to the normal editor for GroupName.
        if (descriptor.Name == "GroupName" && controls.All(c => c.Type == "RadioButton"))
        {
            AddRadioButtonGroupNameRow(controls);
            return;
        }
        var label = InspectorLabel(descriptor);
        switch (descriptor.EditorKind)
        {
            case WebControlPropertyEditorKind.Text:
                // Unlike the single-control path, the multiline write here is not coalesced and
                // does not ask for text-change commits.
                if (ShouldUseMultilineTextEditorForText(controls))
                {
                    // With two Labels holding "A" and "A" the editor shows "A"; with "A" and "B"
                    // it shows an empty string.
                    var values = controls.Select(control => control.GetString(descriptor.Name)).Distinct(StringComparer.Ordinal).ToArray();
                    AddMultilineTextRow(label, values.Length == 1 ? values[0] : "",
                        value => _vm?.SetControlPropertyForAll(descriptor.Name, value));
                    break;
                }
                var textValues = controls.Select(control => control.GetString(descriptor.Name)).Distinct(StringComparer.Ordinal).ToArray();
                AddTextRow(label, textValues.Length == 1 ? textValues[0] : "",
                    value => _vm?.SetControlPropertyForAll(descriptor.Name, value));
                break;
            case WebControlPropertyEditorKind.FontName:
                var fontValues = controls.Select(control => control.GetString(descriptor.Name)).Distinct(StringComparer.Ordinal).ToArray();
                AddFontNameRow(label, fontValues.Length == 1 ? fontValues[0] : "", descriptor,
                    value => _vm?.SetControlPropertyForAll(descriptor.Name, value), mixed: fontValues.Length != 1);
                break;
            case WebControlPropertyEditorKind.Colour:
                var colourValues = controls.Select(control => EffectiveColourValue(control, descriptor)).Distinct(StringComparer.Ordinal).ToArray();
                // The row is also marked mixed when the controls disagree on whether the colour is
                // set explicitly. For example, one explicit red and one inherited red give the
                // same effective value but still show as mixed.
                AddColourRow(label, colourValues.Length == 1 ? colourValues[0] : "",
                    value => _vm?.SetControlPropertyForAll(descriptor.Name, value), mixed: colourValues.Length != 1 || controls.Select(c => c.Model.HasExplicitProperty(descriptor.Name)).Distinct().Count() != 1,
                    allowAlpha: !descriptor.RequiresOpaqueColour, createPickerEdit: () => CreateColourEditTransaction(controls, descriptor.Name),
                    getDefaultState: () => InspectorVisualContract.ColourDefaultState(controls.Select(c => c.Model.HasExplicitProperty(descriptor.Name))),
                    useDefault: () => _vm?.ResetControlColour(controls, descriptor.Name));
                break;
            case WebControlPropertyEditorKind.Date:
                var dateValues = controls.Select(control => control.GetString(descriptor.Name)).Distinct(StringComparer.Ordinal).ToArray();
                AddDateRow(label, dateValues.Length == 1 ? dateValues[0] : "", value => _vm?.SetControlPropertyForAll(descriptor.Name, value));
                break;
            case WebControlPropertyEditorKind.Time:
                var timeValues = controls.Select(control => control.GetString(descriptor.Name)).Distinct(StringComparer.Ordinal).ToArray();
                // When UseSeconds differs across controls, seconds are shown if any control uses
                // them. When MinuteIncrement differs, the editor falls back to an increment of 1.
                var secondsValues = controls.Select(control => control.GetBoolean("UseSeconds")).Distinct().ToArray();
                var incrementValues = controls.Select(control => control.GetInteger("MinuteIncrement")).Distinct().ToArray();
                AddTimeRow(label,
                    timeValues.Length == 1 ? timeValues[0] : "",
                    secondsValues.Length == 1 ? secondsValues[0] : controls.Any(control => control.GetBoolean("UseSeconds")),
                    incrementValues.Length == 1 ? checked((int)incrementValues[0]) : 1,
                    value => _vm?.SetControlPropertyForAll(descriptor.Name, value),
                    mixed: timeValues.Length != 1);
                break;
            case WebControlPropertyEditorKind.MultilineText:
                var multilineValues = controls.Select(control => control.GetString(descriptor.Name)).Distinct(StringComparer.Ordinal).ToArray();
                AddMultilineTextRow(label, multilineValues.Length == 1 ? multilineValues[0] : "",
                    value => _vm?.SetControlPropertyForAll(descriptor.Name, value));
                break;
            case WebControlPropertyEditorKind.Boolean:
                var boolValues = controls.Select(control => control.GetBoolean(descriptor.Name)).Distinct().ToArray();
                // When the controls disagree, null is passed instead of a boolean as the current
                // value.
                AddBoolRow(label, value => _vm?.SetControlPropertyForAll(descriptor.Name, value), boolValues.Length == 1 ? boolValues[0] : null);
                break;
            case WebControlPropertyEditorKind.Integer:
                var intValues = controls.Select(control => control.GetInteger(descriptor.Name)).Distinct().ToArray();
                // When values differ, no current value is passed and "Mixed" replaces the
                // descriptor's placeholder text.
                AddIntegerRow(label, intValues.Length == 1 ? intValues[0] : null, descriptor.MinimumIntegerValue, descriptor.MaximumIntegerValue,
                    value => _vm?.SetControlPropertyForAll(descriptor.Name, value),
                    intValues.Length == 1 ? descriptor.InspectorPlaceholder : "Mixed");
                break;
            case WebControlPropertyEditorKind.Double:
                var numberValues = controls.Select(control => control.GetDouble(descriptor.Name)).Distinct().ToArray();
                // A coercer applies only when every selected control has the same qualifying type.
                // A selection mixing NumericTextField with other types edits Increment with no
                // coercer.
                Func<double, double>? numberDefaultValue = controls.All(control => control.Type.Equals("NumericTextField", StringComparison.OrdinalIgnoreCase)) &&
                                         descriptor.Name.Equals("Increment", StringComparison.OrdinalIgnoreCase)
                    ? value => value <= 0 ? 1d : value
                    : controls.All(control => control.Type.Equals("Separator", StringComparison.OrdinalIgnoreCase)) &&
                      descriptor.Name.Equals("Thickness", StringComparison.OrdinalIgnoreCase)
                        ? value => Math.Max(1d, value)
                        : null;
                AddDoubleRow(label, numberValues.Length == 1 ? numberValues[0] : null, descriptor.MinimumDoubleValue, descriptor.MaximumDoubleValue,
                    value => _vm?.SetControlPropertyForAll(descriptor.Name, value),
                    descriptor.MinimumDoubleExclusive, numberValues.Length == 1 ? null : "Mixed",
                    valueCoercer: numberDefaultValue);
                break;
            case WebControlPropertyEditorKind.Enum:
                var enumValues = controls.Select(control => control.GetString(descriptor.Name)).Distinct(StringComparer.Ordinal).ToArray();
                AddChoiceRow(label, descriptor.AllowedEnumValues, enumValues.Length == 1 ? enumValues[0] : null,
                    value => _vm?.SetControlPropertyForAll(descriptor.Name, value));
                break;
            case WebControlPropertyEditorKind.ImageAsset:
                var imageValues = controls.Select(control => control.GetString(descriptor.Name)).Distinct(StringComparer.Ordinal).ToArray();
                AddImageAssetRow(label, imageValues.Length == 1 ? imageValues[0] : null,
                    value => _vm?.SetControlPropertyForAll(descriptor.Name, value));
                break;
        }
    }

    /// <summary>
    /// Prefers the current section's rows, falls back to _panel, and throws only when neither is
    /// set.
    /// </summary>
    private StackPanel RowsTarget => _sectionRows ?? _panel
        ?? throw new InvalidOperationException("PropertyPanel was not found.");

    /// <summary>
    /// Headers always go to _panel itself, never into the current section's rows.
    /// </summary>
    private void AddHeader(string text)
        => _panel!.Children.Add(InspectorVisualContract.CreateHeader(text));
}
