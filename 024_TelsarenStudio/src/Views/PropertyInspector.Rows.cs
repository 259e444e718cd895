/*
 * Builds the inspector's editor rows: each method creates a control through
 * InspectorVisualContract, attaches a commit handler and places it with AddEditorRow, or adds it
 * to RowsTarget or _panel directly. Every handler returns early while _suppressSync is set, so
 * values pushed into editors during a rebuild never reach a setter. The Multi variants reduce the
 * controls' values with Distinct and show the one shared value, or a blank, NaN, zero or
 * indeterminate state when the values differ. They commit by looping over all controls inside
 * Mutate, which serialises the layout and rebuilds the inspector, whereas single-value setters are
 * called as given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The editors the desktop inspector's bindings draw (DesktopInspectorEditors calls them): a text
/// box, check box, combo box or date picker per row, committing through the row's setter. A row for
/// several controls shows the shared value, or nothing when the values differ, and writes to all.
/// </summary>
public partial class ControlInspectorView
{
    /// <summary>
    /// Headers go to _panel, while every other row goes to RowsTarget.
    /// </summary>
    internal void AddHeader(string text) => _panel.Children.Add(InspectorVisualContract.CreateHeader(text));

    internal void AddHintRow(string text) =>
        RowsTarget.Children.Add(new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.7 });

    internal void AddReadOnlyRow(string label, string value) =>
        RowsTarget.Children.Add(InspectorVisualContract.CreateReadOnlyRow(label, value).Row);

    internal void AddStringRow(string label, string value, Action<string> setter, bool multiline = false,
        string? livePropertyName = null, int maximumLength = 0, Func<string, string?>? validator = null)
    {
        var box = InspectorVisualContract.CreateTextBox(value, multiline);
        // A maximumLength of zero or less leaves MaxLength untouched.
        if (maximumLength > 0) box.MaxLength = maximumLength;
        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            var text = box.Text ?? "";
            // The captured value parameter holds the last committed text: unchanged text is
            // skipped, and a non-null validator message rejects the text without writing it.
            // Updating value before calling setter stops a second commit of the same text from
            // writing again.
            if (_suppressSync || text == value || validator?.Invoke(text) is not null) return;
            value = text;
            setter(text);
        });
        AddEditorRow(label, box, multiline);
    }

    /// <summary>
    /// Differing values show as an empty box. Because that empty string is the remembered value,
    /// committing an empty box writes nothing. Any other text is written to every control in one
    /// Mutate.
    /// </summary>
    internal void AddMultiStringRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, string> getter, Action<DesignerControlViewModel, string> setter,
        bool multiline = false, int maximumLength = 0, Func<string, string?>? validator = null) =>
        AddStringRow(label, Shared(controls, getter) ?? "", text => Mutate(() =>
        {
            foreach (var control in controls) setter(control, text);
        }), multiline, null, maximumLength, validator);

    internal void AddDoubleRow(string label, double value, Action<double> setter, string? watermark = null,
        string? tooltip = null, Func<double, double>? valueCoercer = null, Func<double, string?>? validator = null)
    {
        var box = InspectorVisualContract.CreateTextBox(FormatInspectorDouble(value), false, watermark);
        if (tooltip is not null) ToolTip.SetTip(box, tooltip);
        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            // Text that TryParseInspectorDouble rejects, or a value the validator flags, is
            // ignored. The coercer runs after validation, so the validator sees the typed number:
            // with a coercer of x => Math.Max(0, x), typing -5 passes validation and writes 0.
            if (_suppressSync || !TryParseInspectorDouble(box.Text, out var parsed) || validator?.Invoke(parsed) is not null) return;
            setter(valueCoercer?.Invoke(parsed) ?? parsed);
        });
        AddEditorRow(label, box);
    }

    /// <summary>
    /// When the controls differ, the row starts from NaN.
    /// </summary>
    internal void AddMultiDoubleRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, double> getter, Action<DesignerControlViewModel, double> setter,
        string? watermark = null, string? tooltip = null, Func<double, double>? valueCoercer = null,
        Action<double>? commitWithUndo = null, Func<double, string?>? validator = null) =>
        AddDoubleRow(label, SharedDouble(controls, getter), value =>
        {
            // When commitWithUndo is given, it replaces both the per-control loop and Mutate, so
            // it must apply the value to the controls itself.
            if (commitWithUndo is not null) commitWithUndo(value);
            else Mutate(() => { foreach (var control in controls) setter(control, value); });
        }, watermark, tooltip, valueCoercer, validator);

    internal void AddNumericRow(string label, double value, Action<double> setter, string? livePropertyName = null,
        bool allowNegative = true, bool isEnabled = true, Func<double>? valueReader = null)
    {
        // When valueReader is given, it supplies the initial text in place of value.
        var box = InspectorVisualContract.CreateTextBox(FormatInspectorNumber(valueReader?.Invoke() ?? value));
        box.IsEnabled = isEnabled;
        // Parsing and committing are handed to NumericInputContext, which receives the box, this
        // view as gmp, the sign rule, the setter and the reader; its Commit runs on each commit
        // event.
        var input = new NumericInputContext
        {
            textBox = box,
            gmp = this,
            allowNegative = allowNegative,
            setter = setter,
            valueReader = valueReader,
        };
        InspectorVisualContract.AttachTextCommitHandlers(box, input.Commit);
        AddEditorRow(label, box);
    }

    /// <summary>
    /// allowNegative defaults to false here but to true in AddNumericRow.
    /// </summary>
    internal void AddMultiNumericRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, double> getter, Action<DesignerControlViewModel, double> setter,
        string? livePropertyName = null, bool allowNegative = false, bool isEnabled = true) =>
        AddNumericRow(label, SharedDouble(controls, getter), value => Mutate(() =>
        {
            foreach (var control in controls) setter(control, value);
        }), livePropertyName, allowNegative, isEnabled);

    internal void AddBoundedIntegerRow(string label, int value, int min, int max, Action<int> setter,
        string? livePropertyName = null) =>
        AddBoundedIntegerRow(label, value, null, min, max, setter, livePropertyName);

    internal void AddBoundedIntegerRow(string label, int value, string? watermark, int min, int max,
        Action<int> setter, string? livePropertyName = null)
    {
        var box = InspectorVisualContract.CreateTextBox(value.ToString(CultureInfo.InvariantCulture), false, watermark);
        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            // The text is trimmed and parsed as an invariant-culture integer. Unparseable text is
            // ignored, and out-of-range values are clamped rather than rejected: with min 1 and
            // max 10, typing 25 writes 10.
            if (_suppressSync || !int.TryParse(box.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return;
            setter(Math.Clamp(parsed, min, max));
        });
        AddEditorRow(label, box);
    }

    internal void AddMultiBoundedIntegerRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, int> getter, Action<DesignerControlViewModel, int> setter,
        int min, int max, string? singleValueWatermark = null)
    {
        // Differing values, or an empty control list, start the box at 0; with values 3 and 5 the
        // box shows 0.
        var shared = controls.Select(getter).Distinct().ToArray();
        AddBoundedIntegerRow(label, shared.Length == 1 ? shared[0] : 0, singleValueWatermark, min, max,
            value => Mutate(() => { foreach (var control in controls) setter(control, value); }));
    }

    /// <summary>
    /// The range 0 to int.MaxValue means a negative entry is clamped to 0.
    /// </summary>
    internal void AddWindowSizeConstraintRow(string label, int value, string livePropertyName, Action<int> setter) =>
        AddBoundedIntegerRow(label, value, 0, int.MaxValue, setter, livePropertyName);

    internal void AddIntegerOverrideRow(IntegerOverrideRowArguments args)
    {
        var values = args.readDistinctValues();
        // Only a single distinct non-null value is shown. Mixed values or a shared null leave the
        // box blank, with args.help as its watermark.
        var box = InspectorVisualContract.CreateTextBox(
            values.Length == 1 && values[0] is { } single ? single.ToString(CultureInfo.InvariantCulture) : "",
            false, args.help);
        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            if (_suppressSync) return;
            // A blank box commits null, which clears the override. Other text is clamped to
            // args.min..args.max, and text that is not an integer is ignored.
            if (string.IsNullOrWhiteSpace(box.Text)) args.setter(null);
            else if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                args.setter(Math.Clamp(parsed, args.min, args.max));
        });
        AddEditorRow(args.label, box);
    }

    internal void AddBoolRow(string label, bool value, Action<bool> setter)
    {
        var box = InspectorVisualContract.CreateCheckBox(value, false);
        box.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate (null) state never commits.
            if (!_suppressSync && box.IsChecked is { } isChecked) setter(isChecked);
        };
        AddEditorRow(label, box);
    }

    internal void AddMultiBoolRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, bool> getter, Action<DesignerControlViewModel, bool> setter,
        Action<bool>? commitWithUndo = null)
    {
        var shared = controls.Select(getter).Distinct().ToArray();
        // Mixed values start the box indeterminate, and the second argument is true only when the
        // values differ; an empty list gives null with false.
        var box = InspectorVisualContract.CreateCheckBox(shared.Length == 1 ? shared[0] : null, shared.Length > 1);
        box.IsCheckedChanged += (_, _) =>
        {
            if (_suppressSync || box.IsChecked is not { } isChecked) return;
            // When commitWithUndo is given, it takes the place of Mutate and the loop.
            if (commitWithUndo is not null) commitWithUndo(isChecked);
            else Mutate(() => { foreach (var control in controls) setter(control, isChecked); });
        };
        AddEditorRow(label, box);
    }

    internal void AddComboRow(string label, string value, string[] options, Action<string> setter)
    {
        // A value not in options shows no selection, and that includes the empty string a mixed
        // multi row passes.
        var box = InspectorVisualContract.CreateComboBox(options, options.Contains(value) ? value : null);
        box.SelectionChanged += (_, _) =>
        {
            // The captured value is updated on each write, so reselecting the current item does
            // not call setter again.
            if (!_suppressSync && box.SelectedItem is string selected && selected != value)
            {
                value = selected;
                setter(selected);
            }
        };
        AddEditorRow(label, box);
    }

    internal void AddMultiComboRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, string> getter, string[] options, Action<DesignerControlViewModel, string> setter) =>
        AddComboRow(label, Shared(controls, getter) ?? "", options, value => Mutate(() =>
        {
            foreach (var control in controls) setter(control, value);
        }));

    /// <summary>
    /// Alignment text goes through FormatVerticalTextAlignment and ParseVerticalTextAlignment, so
    /// choices must be texts those methods produce and accept.
    /// </summary>
    internal void AddMultiVerticalTextAlignmentRow(string label, IReadOnlyList<DesignerControlViewModel> controls, string[] choices) =>
        AddMultiComboRow(label, controls, control => FormatVerticalTextAlignment(control.VerticalTextAlignment), choices,
            (control, value) => control.VerticalTextAlignment = ParseVerticalTextAlignment(value));

    /// <summary>
    /// With mixed set, the box is empty; the setter is called directly, without Mutate.
    /// </summary>
    internal void AddFontNameRow(string label, string? value, Action<string> setter, bool mixed = false) =>
        AddStringRow(label, mixed ? "" : value ?? "", setter);

    internal void AddMultiFontNameRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, string> getter, Action<DesignerControlViewModel, string> setter,
        Action<string>? commitWithUndo = null) =>
        AddStringRow(label, Shared(controls, getter) ?? "", value =>
        {
            if (commitWithUndo is not null) commitWithUndo(value);
            else Mutate(() => { foreach (var control in controls) setter(control, value); });
        });

    internal void AddLocaleRow(string label, string? value, Action<string> setter, bool mixed = false) =>
        AddStringRow(label, mixed ? "" : value ?? "", setter);

    internal void AddDateRow(string label, string isoDate, Action<string> setter)
    {
        // An empty or unparseable isoDate leaves the picker without a date.
        var picker = new CalendarDatePicker
        {
            SelectedDate = DateTime.TryParse(isoDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
        };
        picker.SelectedDateChanged += (_, _) =>
        {
            // Dates are written as invariant yyyy-MM-dd text, and clearing the picker writes an
            // empty string.
            if (!_suppressSync)
                setter(picker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        };
        AddEditorRow(label, picker);
    }

    internal void AddMultiDateRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, string> getter, Action<DesignerControlViewModel, string> setter) =>
        AddDateRow(label, Shared(controls, getter) ?? "", value => Mutate(() =>
        {
            foreach (var control in controls) setter(control, value);
        }));

    internal void AddCommandRow(string label, string toolTip, Action action)
    {
        var button = new Button { Content = label };
        ToolTip.SetTip(button, toolTip);
        button.Click += (_, _) => action();
        RowsTarget.Children.Add(InspectorVisualContract.CreateActionRow(button));
    }

    /// <summary>Runs an edit of the inspected controls, writes it to the layout, then shows their new values.</summary>
    internal void Mutate(Action change)
    {
        // The order matters: the change is applied first, then _subscribedVm serialises the layout
        // so that it includes the change, and then the rebuild reads the new values back into the
        // rows. With no _subscribedVm the layout is not serialised, but the inspector is still
        // rebuilt.
        change();
        _subscribedVm?.SerializeLayout();
        RebuildInspector();
    }

    /// <summary>The value every control shares, or null when they differ.</summary>
    private static string? Shared(IReadOnlyList<DesignerControlViewModel> controls, Func<DesignerControlViewModel, string> getter)
    {
        // Distinct uses string equality; an empty list yields no values and so returns null, the
        // same as for mixed values.
        var values = controls.Select(getter).Distinct().ToArray();
        return values.Length == 1 ? values[0] : null;
    }

    private static double SharedDouble(IReadOnlyList<DesignerControlViewModel> controls, Func<DesignerControlViewModel, double> getter)
    {
        var values = controls.Select(getter).Distinct().ToArray();
        // Mixed or empty lists give NaN, which AddMultiDoubleRow passes on as the starting value.
        return values.Length == 1 ? values[0] : double.NaN;
    }

    // Colours: a "#AARRGGBB" text box per colour property of the inspected controls.

    internal void AddDesignerColourRow(string label, IReadOnlyList<DesignerControlViewModel> controls, string propertyName,
        int pickerSelectedView = 0, int pickerPalette = 0, bool pickerShowsComponents = false,
        ColourPaletteToolTipMode pickerToolTipMode = ColourPaletteToolTipMode.ExactRgbaHex, double labelColumnWidth = 140) =>
        AddPropertyColourRow(label, controls, propertyName);

    /// <summary>
    /// With no propertyName the label doubles as the property name, so the label must then match a
    /// DesignerControlViewModel property.
    /// </summary>
    internal void AddMultiColourRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        int pickerSelectedView = 0, int pickerPalette = 0, bool pickerShowsComponents = false,
        ColourPaletteToolTipMode pickerToolTipMode = ColourPaletteToolTipMode.ExactRgbaHex, double labelColumnWidth = 140,
        string? propertyName = null) =>
        AddPropertyColourRow(label, controls, propertyName ?? label);

    /// <summary>
    /// One control is wrapped in a single-element collection so it goes through the same path as
    /// several.
    /// </summary>
    internal void AddShapeBorderColourRow(DesignerControlViewModel control) =>
        AddPropertyColourRow("BorderColour", [control], nameof(DesignerControlViewModel.ShapeBorderColour));

    internal void AddMultiShapeBorderColourRow(IReadOnlyList<DesignerControlViewModel> controls) =>
        AddPropertyColourRow("BorderColour", controls, nameof(DesignerControlViewModel.ShapeBorderColour));

    internal void AddMultiLabelTextColourRow(string label, IReadOnlyList<DesignerControlViewModel> controls) =>
        AddPropertyColourRow(label, controls, nameof(DesignerControlViewModel.TextColour));

    // The tab keeps the root's colour value to itself (it is written back as read), so these rows
    // show whether the window or container has its own background.
    internal void AddContainerBackgroundColourRow(ItemTabViewModel vm) =>
        AddReadOnlyRow("BackgroundColour", vm.DesignerWindowHasBackgroundColour ? "Custom" : "Default");

    internal void AddWindowBackgroundColourRow(ItemTabViewModel vm) =>
        AddReadOnlyRow("BackgroundColour", vm.DesignerWindowHasBackgroundColour ? "Custom" : "Default");

    internal void AddGaugeColourRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, int?> get, Action<DesignerControlViewModel, int?> set, ThemeColourRole role)
    {
        // A single distinct value is shown even when it is a shared null, which displays as a
        // blank, just as mixed values do.
        var values = controls.Select(get).Distinct().ToArray();
        AddColourTextRow(label, values.Length == 1 ? values[0] : null, colour => Mutate(() =>
        {
            foreach (var control in controls) set(control, colour);
        }));
    }

    private void AddPropertyColourRow(string label, IReadOnlyList<DesignerControlViewModel> controls, string propertyName)
    {
        // The property is looked up by name through reflection; a name that is not found, or a
        // type other than int or int?, adds no row at all.
        var property = typeof(DesignerControlViewModel).GetProperty(propertyName);
        if (property is null || (property.PropertyType != typeof(int) && property.PropertyType != typeof(int?)))
            return;
        // Values are read as int?, so int and int? properties compare alike.
        var values = controls.Select(control => (int?)property.GetValue(control)).Distinct().ToArray();
        AddColourTextRow(label, values.Length == 1 ? values[0] : null, colour => Mutate(() =>
        {
            foreach (var control in controls) property.SetValue(control, colour);
        }));
    }

    private void AddColourTextRow(string label, int? colour, Action<int> setter)
    {
        // The signed int is shown as its unsigned 32-bit hex, so -1 appears as #FFFFFFFF. No value
        // shows a blank box with the #AARRGGBB watermark.
        var box = InspectorVisualContract.CreateTextBox(
            colour is { } value ? $"#{unchecked((uint)value):X8}" : "", false, "#AARRGGBB");
        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            // Text that Color.TryParse rejects is ignored. ToUInt32 packs alpha into the top byte
            // and the unchecked cast keeps the bits, so #FF000000 is stored as -16777216.
            if (!_suppressSync && Avalonia.Media.Color.TryParse(box.Text?.Trim(), out var parsed))
                setter(unchecked((int)parsed.ToUInt32()));
        });
        AddEditorRow(label, box);
    }

    // Rows over one string, bool or list property of the inspected controls.

    internal void AddButtonDialogRoleRow(IReadOnlyList<DesignerControlViewModel> controls, string property)
    {
        var info = typeof(DesignerControlViewModel).GetProperty(property);
        // Only a bool property gets a row, and the property name serves as its label.
        if (info?.PropertyType != typeof(bool)) return;
        AddMultiBoolRow(property, controls, control => (bool)info.GetValue(control)!, (control, value) => info.SetValue(control, value));
    }

    /// <summary>
    /// Symbol edits on a single control also go through Mutate, unlike plain AddStringRow callers.
    /// </summary>
    internal void AddButtonSymbolRow(DesignerControlViewModel c) =>
        AddStringRow(nameof(DesignerControlViewModel.Symbol), c.Symbol, value => Mutate(() => c.Symbol = value));

    internal void AddRadioButtonGroupNameRow(IReadOnlyList<DesignerControlViewModel> controls) =>
        AddMultiStringRow("GroupName", controls, control => control.GroupName, (control, value) => control.GroupName = value);

    internal void AddMultiLabelMultilineRow(string label, IReadOnlyList<DesignerControlViewModel> controls) =>
        AddMultiBoolRow(label, controls, control => control.Multiline, (control, value) => control.Multiline = value);

    internal void AddMultiSplitterOrientationRow(IReadOnlyList<DesignerControlViewModel> controls) =>
        AddMultiComboRow("Orientation", controls, control => control.Orientation, ["Vertical", "Horizontal"],
            (control, value) => control.Orientation = value);

    internal void AddMultiLocaleRow(IReadOnlyList<DesignerControlViewModel> controls) =>
        AddMultiStringRow("Locale", controls, control => control.DateTimePickerLocaleIdentifier,
            (control, value) => control.DateTimePickerLocaleIdentifier = value);

    internal void AddLockingWidget(DesignerControlViewModel control) => AddMultiLockingWidget([control]);

    internal void AddMultiLockingWidget(IReadOnlyList<DesignerControlViewModel> controls)
    {
        // Locked and MouseDragLocked are separate rows, and each commits on its own.
        AddMultiBoolRow("Locked", controls, control => control.IsLocked, (control, value) => control.IsLocked = value);
        AddMultiBoolRow("MouseDragLocked", controls, control => control.IsMouseDragLocked, (control, value) => control.IsMouseDragLocked = value);
    }

    internal void AddDesignerSuperRow(DesignerControlViewModel control) =>
        AddReadOnlyRow("Super", control.BaseControlType);

    /// <summary>
    /// The row shows the property's DefaultValue and cannot be edited.
    /// </summary>
    internal void AddCustomInspectorBehaviourRow(DesignerControlViewModel control, ResolvedInspectorProperty property) =>
        AddReadOnlyRow(property.Label, property.DefaultValue);

    /// <summary>
    /// The whole tab list is edited as one multiline string held in InitialTabs.
    /// </summary>
    internal void AddTabListEditor(DesignerControlViewModel control) =>
        AddStringRow("Tabs", control.InitialTabs, value => Mutate(() => control.InitialTabs = value), multiline: true);

    internal void AddRowListEditor(DesignerControlViewModel control) =>
        AddStringRow("Rows", control.InitialRows, value => Mutate(() => control.InitialRows = value), multiline: true);

    internal void AddListBoxColumnHeaderEditor(DesignerControlViewModel control) =>
        AddStringRow("Columns", control.InitialColumns, value => Mutate(() => control.InitialColumns = value));

    internal void AddSegmentedButtonItemsEditor(DesignerControlViewModel c) =>
        AddStringRow("Segments", c.Segments, value => Mutate(() => c.Segments = value), multiline: true);

    internal void AddMeterCollectionEditor(IReadOnlyList<DesignerControlViewModel> controls, bool thresholds)
    {
        // thresholds selects which meter property the multiline row edits.
        if (thresholds)
            AddMultiStringRow("Thresholds", controls, control => control.MeterThresholds, (control, value) => control.MeterThresholds = value, true);
        else
            AddMultiStringRow("Segments", controls, control => control.MeterSegments, (control, value) => control.MeterSegments = value, true);
    }
}
