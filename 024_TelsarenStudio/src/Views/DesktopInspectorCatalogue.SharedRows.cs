/*
 * Builds the designer inspector rows that several control kinds share: the Content and Focus
 * sections, the project-defined custom sections, and the RadialGauge and MeterBar sections with
 * their Value, Minimum and Maximum rows. Methods for a multi-selection take every selected control
 * and show a row only when all selected base types support it. Their setter lambdas are applied to
 * each control. Single-control rows change the control directly and push an undo action through
 * _subscribedVm, which can be null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using Avalonia.Media;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib;
using System.Collections.Generic;
using Avalonia;
using Telsaren.StdLib.Desktop;
using System.Linq;
using Avalonia.Data;
using Telsaren.Studio.Services;
using Telsaren.VM;
using Telsaren.Compiler;


namespace Telsaren.Studio.Views;


internal sealed partial class DesktopInspectorCatalogue
{
    //==== MARK: Content
    private void AddSharedContentRows(
        IReadOnlyList<DesignerControlViewModel> controls,
        IReadOnlyList<string> baseTypes)
    {
        // Each flag is true only when every entry in baseTypes passes its predicate. For a
        // selection of TextField and ComboBox, supportsReadOnly is true but supportsPlaceholder is
        // false, because ComboBox is not in that list. With an empty baseTypes list, All returns
        // true, so every flag is set.
        bool supportsText = baseTypes.All(DesignerControlViewModel.SupportsTextProperty);
        bool supportsButtonContent = baseTypes.All(IsButton);
        bool supportsCheckedState = baseTypes.All(IsCheckable);
        bool supportsPlaceholder = baseTypes.All(SupportsPlaceholder);
        bool supportsReadOnly = baseTypes.All(SupportsReadOnly);
        bool supportsMaximumCharacters = baseTypes.All(SupportsMaximumCharacters);
        bool supportsHorizontalAlignment = baseTypes.All(DesignerControlViewModel.SupportsTextAlignmentForType);
        bool supportsVerticalAlignment = baseTypes.All(DesignerControlViewModel.SupportsVerticalTextAlignmentForType);

        // These local predicates match exact, case-sensitive type names, so a new control kind
        // must be added here to get these rows.
        static bool IsButton(string type) => type == "Button" || type == "ToggleButton";
        static bool IsCheckable(string type) => type == "CheckBox" || type == "RadioButton";
        static bool SupportsPlaceholder(string type) => type is "TextField" or "TextArea" or "SearchField" or "TagField";
        static bool SupportsReadOnly(string type) => type is "TextField" or "TextArea" or "SearchField" or "ComboBox" or "TagField";
        static bool SupportsMaximumCharacters(string type) => type is "TextField" or "TextArea" or "SearchField";

        // Returning before AddSectionHeader means a selection with none of these properties gets
        // no Content header at all.
        if (!(
            supportsText ||
            supportsButtonContent ||
            supportsCheckedState ||
            supportsPlaceholder ||
            supportsReadOnly ||
            supportsMaximumCharacters ||
            supportsHorizontalAlignment ||
            supportsVerticalAlignment))
        {
            return;
        }

        AddSectionHeader("Content");

        if (supportsText)
        {
            // ShouldUseMultilineTextEditorForText looks at the whole selection, so a single editor
            // style is chosen for every selected control.
            AddMultiStringRow(
                Field("control.Text"),
                controls,
                c => c.Text,
                    (c, v) => c.Text = v,
                multiline: ControlInspectorView.ShouldUseMultilineTextEditorForText(controls));
        }

        if (supportsButtonContent)
        {
            // The options for the button text alignment come from the field definition's own
            // Choices, and the value is stored as a string.
            AddMultiComboRow(
                Field("control.TextAlign"),
                controls,
                c => c.TextAlign,
                Field("control.TextAlign").Choices.ToArray(),
                (c, v) => c.TextAlign = v);

            // The watermark 16.0 matches the default stated in the tooltip. ValidateButtonIconSize
            // decides which typed values are accepted.
            AddMultiDoubleRow(
                Field("control.IconSize"),
                controls,
                c => c.IconSize,
                (c, v) => c.IconSize = v,
                watermark: "16.0",
                tooltip: "Logical units used for both Picture and SystemSymbol content. Pictures keep their aspect ratio. Default: 16.",
                validator: DesignerControlViewModel.ValidateButtonIconSize);
        }

        if (supportsCheckedState)
        {
            AddMultiBoolRow(
                Field("control.Checked"),
                controls,
                c => c.Checked,
                (c, v) => c.Checked = v);
        }

        if (supportsPlaceholder)
        {
            AddMultiStringRow(
                Field("control.PlaceholderText"),
                controls,
                c => c.PlaceholderText,
                (c, v) => c.PlaceholderText = v);
        }

        if (supportsReadOnly)
        {
            AddMultiBoolRow(
                Field("control.ReadOnly"),
                controls,
                c => c.ReadOnly,
                (c, v) => c.ReadOnly = v);
        }

        if (supportsMaximumCharacters)
        {
            // The bounds run from 0 to int.MaxValue, and the watermark describes 0 as unlimited.
            AddMultiBoundedIntegerRow(
                Field("control.MaximumCharactersAllowed"),
                controls,
                c => c.MaximumCharactersAllowed,
                (c, v) => c.MaximumCharactersAllowed = v,
                min: 0,
                max: int.MaxValue,
                singleValueWatermark: "0 = unlimited");
        }

        if (supportsHorizontalAlignment)
        {
            // TextAlignment is not stored as a string, so it is formatted for display and parsed
            // back on each edit.
            AddMultiComboRow(
                Field("control.TextAlignment"),
                controls,
                c => ControlInspectorView.FormatTextAlignment(c.TextAlignment),
                Field("control.TextAlignment").Choices.ToArray(),
                (c, v) => c.TextAlignment = ControlInspectorView.ParseTextAlignment(v));
        }

        if (supportsVerticalAlignment)
        {
            AddMultiVerticalTextAlignmentRow(controls);
        }
    }


    /// <summary>
    /// This is the single-control form of the vertical alignment row. The chosen string is parsed
    /// first, and if it equals the current value nothing is set and no undo entry is pushed.
    /// </summary>
    private void AddVerticalTextAlignmentRow(DesignerControlViewModel control)
    {
        var field = Field("control.VerticalTextAlignment");
        AddComboRow(
            field,
            ControlInspectorView.FormatVerticalTextAlignment(control.VerticalTextAlignment),
            field.Choices.ToArray(),
            value =>
            {
                var oldValue = control.VerticalTextAlignment;
                var newValue = ControlInspectorView.ParseVerticalTextAlignment(value);
                if (oldValue == newValue)
                {
                    return;
                }

                control.VerticalTextAlignment = newValue;
                // The undo and redo lambdas capture oldValue and newValue, so they restore exact
                // values. If _subscribedVm is null, the change still applies but cannot be undone.
                _subscribedVm?.PushPropertyUndoAction(
                    () => control.VerticalTextAlignment = oldValue,
                    () => control.VerticalTextAlignment = newValue);
            });
    }

    private void AddFocusSectionIfApplicable(DesignerControlViewModel control)
    {
        if (!DesignerControlViewModel.IsTabOrderEligibleControl(control))
        {
            return;
        }

        AddSectionHeader("Focus");
        AddBoolRow(
            Field("control.TabStop"),
            control.TabStop,
            v =>
            {
                // TabStop is assigned even when unchanged, but an undo entry is pushed only when
                // the value differs.
                var old = control.TabStop;
                control.TabStop = v;
                if (old != v)
                {
                    _subscribedVm?.PushPropertyUndoAction(
                        () => control.TabStop = old,
                        () => control.TabStop = v);
                }
            });
    }

    private void AddMultiFocusSectionIfApplicable(
        IReadOnlyList<DesignerControlViewModel> controls)
    {
        // The Focus section appears only if every selected control is tab-order eligible.
        if (!controls.All(DesignerControlViewModel.IsTabOrderEligibleControl))
        {
            return;
        }

        AddSectionHeader("Focus");
        AddMultiBoolRow(
            Field("control.TabStop"),
            controls,
            c => c.TabStop,
            (c, v) => c.TabStop = v);
    }

    //==== MARK: Project component/extension behaviour.
    private void AddCustomInspectorBehaviourSections(
        DesignerControlViewModel control)
    {
        // Both _subscribedVm and its delegate may be null. A null result or an empty list ends the
        // method without adding any section.
        var properties = _subscribedVm?.GetProjectControlInspectorProperties?.Invoke(control.ControlType);
        if (properties is not { Count: > 0 })
        {
            return;
        }

        // Properties whose Category is null, empty or whitespace are grouped under "Custom".
        // GroupBy keeps the order in which each key first appears, and the original order inside
        // each group. For example, the categories "Layout", "", "Layout" give a Layout section
        // with two rows, followed by a Custom section with one row.
        foreach (var group in properties.GroupBy(property =>
                     string.IsNullOrWhiteSpace(property.Category) ? "Custom" : property.Category))
        {
            AddCustomSectionHeader(group.Key);
            foreach (var property in group)
            {
                AddCustomInspectorBehaviourRow(control, property);
            }
        }
    }

    //==== MARK: Kind-specific rows
    internal void AddRadialGaugeRows(IReadOnlyList<DesignerControlViewModel> controls)
    {
        AddSectionHeader("RadialGauge");
        // A single control gets the single-control range rows, and any other count, including
        // zero, gets the multi-selection form.
        if (controls.Count == 1)
        {
            AddRangeRows(controls[0]);
        }
        else
        {
            AddMultiRangeRows(controls);
        }

        // The start angle wraps into the range [0, 360). Tracing -90: -90 % 360 is -90, adding 360
        // gives 270, and 270 % 360 is 270. Tracing 450: 450 % 360 is 90, adding 360 gives 450, and
        // the final % 360 gives 90.
        AddMultiDoubleRow(Field("control.GaugeStartAngle"), controls, c => c.GaugeStartAngle,
            (c, v) => c.GaugeStartAngle = v,
            valueCoercer: value => ((value % 360.0) + 360.0) % 360.0);
        // The sweep is clamped, so 400 becomes 360 and -10 becomes 0.
        AddMultiDoubleRow(Field("control.GaugeSweepAngle"), controls, c => c.GaugeSweepAngle,
            (c, v) => c.GaugeSweepAngle = v,
            valueCoercer: value => Math.Clamp(value, 0.0, 360.0));
        // The thickness has a floor of 0.1, so 0 or a negative entry becomes 0.1.
        AddMultiDoubleRow(Field("control.GaugeThickness"), controls, c => c.GaugeThickness,
            (c, v) => c.GaugeThickness = v,
            valueCoercer: value => Math.Max(0.1, value));
        AddMultiBoolRow(Field("control.GaugeShowValue"), controls, c => c.GaugeShowValue,
            (c, v) => c.GaugeShowValue = v);
        AddMultiStringRow(Field("control.GaugeValueText"), controls, c => c.GaugeValueText,
            (c, v) => c.GaugeValueText = v,
            false, 4096);
        AddMultiStringRow(Field("control.GaugeCaption"), controls, c => c.GaugeCaption,
            (c, v) => c.GaugeCaption = v,
            false, 4096);
        // The stored value is the Text of the parsed RangeColourRules, not the raw input. The
        // validator runs the same Parse and returns the RuntimeError message, or null when the
        // text parses.
        AddMultiStringRow(Field("control.GaugeThresholds"), controls, c => c.GaugeThresholds,
            (c, v) => c.GaugeThresholds = RangeColourRules.Parse(v).Text,
            true, 8192,
            validator: text =>
            {
                try
                {
                    RangeColourRules.Parse(text);
                    return null;
                }
                catch (RuntimeError exception)
                {
                    return exception.Message;
                }
            });
        // Each colour row is passed a ThemeColourRole: Accent for the fill, ControlBackground for
        // the track and LabelText for the text.
        AddGaugeColourRow("FillColour", controls, c => c.GaugeFillColour, (c, v) => c.GaugeFillColour = v, ThemeColourRole.Accent);
        AddGaugeColourRow("TrackColour", controls, c => c.GaugeTrackColour, (c, v) => c.GaugeTrackColour = v, ThemeColourRole.ControlBackground);
        AddGaugeColourRow("TextColour", controls, c => c.GaugeTextColour, (c, v) => c.GaugeTextColour = v, ThemeColourRole.LabelText);
    }

    internal void AddMeterBarRows(IReadOnlyList<DesignerControlViewModel> controls)
    {
        // MeterBar reuses the gauge fields for thickness, value text and caption, so those edits
        // write the same GaugeThickness, GaugeValueText and GaugeCaption properties as
        // RadialGauge.
        AddSectionHeader("MeterBar");
        if (controls.Count == 1)
        {
            AddRangeRows(controls[0]);
        }
        else
        {
            AddMultiRangeRows(controls);
        }

        // The label position choices are fixed to Above and Below here instead of coming from the
        // field's Choices.
        AddMultiComboRow(Field("control.MeterLabelPosition"), controls, c => c.MeterLabelPosition,
            new[] { "Above", "Below" }, (c, v) => c.MeterLabelPosition = v);
        AddMultiBoolRow(Field("control.MeterSegmented"), controls, c => c.MeterSegmented,
            (c, v) => c.MeterSegmented = v);
        AddMultiDoubleRow(Field("control.GaugeThickness"), controls, c => c.GaugeThickness,
            (c, v) => c.GaugeThickness = v,
            valueCoercer: value => Math.Max(0.1, value));
        AddMultiBoolRow(Field("control.GaugeShowValue"), controls, c => c.GaugeShowValue,
            (c, v) => c.GaugeShowValue = v);
        // The meter passes 1024 where the radial gauge passes 4096 for the value text and caption
        // rows.
        AddMultiStringRow(Field("control.GaugeValueText"), controls, c => c.GaugeValueText,
            (c, v) => c.GaugeValueText = v,
            false, 1024);
        AddMultiStringRow(Field("control.GaugeCaption"), controls, c => c.GaugeCaption,
            (c, v) => c.GaugeCaption = v,
            false, 1024);
        // Two collection editors are added, the first for the thresholds and the second for the
        // ticks.
        AddMeterCollectionEditor(controls, thresholds: true);
        AddMeterCollectionEditor(controls, thresholds: false);
        // The three colour rows and their theme roles are the same as for RadialGauge.
        AddGaugeColourRow("FillColour", controls, c => c.GaugeFillColour, (c, v) => c.GaugeFillColour = v, ThemeColourRole.Accent);
        AddGaugeColourRow("TrackColour", controls, c => c.GaugeTrackColour, (c, v) => c.GaugeTrackColour = v, ThemeColourRole.ControlBackground);
        AddGaugeColourRow("TextColour", controls, c => c.GaugeTextColour, (c, v) => c.GaugeTextColour = v, ThemeColourRole.LabelText);
    }

    internal void AddRangeRows(DesignerControlViewModel control)
    {
        // Rows are added in the order Value, Minimum, Maximum, and each name is passed twice as
        // the first two arguments.
        AddRangeDoubleRow("Value", "Value", control, c => c.Value, (c, v) => c.Value = v);
        AddRangeDoubleRow("Minimum", "Minimum", control, c => c.Minimum, (c, v) => c.Minimum = v);
        AddRangeDoubleRow("Maximum", "Maximum", control, c => c.Maximum, (c, v) => c.Maximum = v);
    }

    internal void AddMultiRangeRows(IReadOnlyList<DesignerControlViewModel> controls)
    {
        // This mirrors AddRangeRows, using the multi-selection helper so one entry sets the value
        // on every selected control.
        AddMultiRangeDoubleRow("Value", "Value", controls, c => c.Value, (c, v) => c.Value = v);
        AddMultiRangeDoubleRow("Minimum", "Minimum", controls, c => c.Minimum, (c, v) => c.Minimum = v);
        AddMultiRangeDoubleRow("Maximum", "Maximum", controls, c => c.Maximum, (c, v) => c.Maximum = v);
    }
}
