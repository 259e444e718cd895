using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The editors the desktop inspector's bindings draw (DesktopInspectorEditors calls them): a text
/// box, check box, combo box or date picker per row, committing through the row's setter. A row for
/// several controls shows the shared value, or nothing when the values differ, and writes to all.
/// </summary>
public partial class ControlInspectorView
{
    internal void AddHeader(string text) => _panel.Children.Add(InspectorVisualContract.CreateHeader(text));

    internal void AddHintRow(string text) =>
        RowsTarget.Children.Add(new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.7 });

    internal void AddReadOnlyRow(string label, string value) =>
        RowsTarget.Children.Add(InspectorVisualContract.CreateReadOnlyRow(label, value).Row);

    internal void AddStringRow(string label, string value, Action<string> setter, bool multiline = false,
        string? livePropertyName = null, int maximumLength = 0, Func<string, string?>? validator = null)
    {
        var box = InspectorVisualContract.CreateTextBox(value, multiline);
        if (maximumLength > 0) box.MaxLength = maximumLength;
        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            var text = box.Text ?? "";
            if (_suppressSync || text == value || validator?.Invoke(text) is not null) return;
            value = text;
            setter(text);
        });
        AddEditorRow(label, box, multiline);
    }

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
            if (_suppressSync || !TryParseInspectorDouble(box.Text, out var parsed) || validator?.Invoke(parsed) is not null) return;
            setter(valueCoercer?.Invoke(parsed) ?? parsed);
        });
        AddEditorRow(label, box);
    }

    internal void AddMultiDoubleRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, double> getter, Action<DesignerControlViewModel, double> setter,
        string? watermark = null, string? tooltip = null, Func<double, double>? valueCoercer = null,
        Action<double>? commitWithUndo = null, Func<double, string?>? validator = null) =>
        AddDoubleRow(label, SharedDouble(controls, getter), value =>
        {
            if (commitWithUndo is not null) commitWithUndo(value);
            else Mutate(() => { foreach (var control in controls) setter(control, value); });
        }, watermark, tooltip, valueCoercer, validator);

    internal void AddNumericRow(string label, double value, Action<double> setter, string? livePropertyName = null,
        bool allowNegative = true, bool isEnabled = true, Func<double>? valueReader = null)
    {
        var box = InspectorVisualContract.CreateTextBox(FormatInspectorDouble(valueReader?.Invoke() ?? value));
        box.IsEnabled = isEnabled;
        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            if (_suppressSync || !TryParseInspectorDouble(box.Text, out var parsed) || (!allowNegative && parsed < 0)) return;
            setter(parsed);
        });
        AddEditorRow(label, box);
    }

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
            if (_suppressSync || !int.TryParse(box.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return;
            setter(Math.Clamp(parsed, min, max));
        });
        AddEditorRow(label, box);
    }

    internal void AddMultiBoundedIntegerRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, int> getter, Action<DesignerControlViewModel, int> setter,
        int min, int max, string? singleValueWatermark = null)
    {
        var shared = controls.Select(getter).Distinct().ToArray();
        AddBoundedIntegerRow(label, shared.Length == 1 ? shared[0] : 0, singleValueWatermark, min, max,
            value => Mutate(() => { foreach (var control in controls) setter(control, value); }));
    }

    internal void AddWindowSizeConstraintRow(string label, int value, string livePropertyName, Action<int> setter) =>
        AddBoundedIntegerRow(label, value, 0, int.MaxValue, setter, livePropertyName);

    internal void AddIntegerOverrideRow(IntegerOverrideRowArguments args)
    {
        var values = args.readDistinctValues();
        var box = InspectorVisualContract.CreateTextBox(
            values.Length == 1 && values[0] is { } single ? single.ToString(CultureInfo.InvariantCulture) : "",
            false, args.help);
        InspectorVisualContract.AttachTextCommitHandlers(box, () =>
        {
            if (_suppressSync) return;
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
            if (!_suppressSync && box.IsChecked is { } isChecked) setter(isChecked);
        };
        AddEditorRow(label, box);
    }

    internal void AddMultiBoolRow(string label, IReadOnlyList<DesignerControlViewModel> controls,
        Func<DesignerControlViewModel, bool> getter, Action<DesignerControlViewModel, bool> setter,
        Action<bool>? commitWithUndo = null)
    {
        var shared = controls.Select(getter).Distinct().ToArray();
        var box = InspectorVisualContract.CreateCheckBox(shared.Length == 1 ? shared[0] : null, shared.Length > 1);
        box.IsCheckedChanged += (_, _) =>
        {
            if (_suppressSync || box.IsChecked is not { } isChecked) return;
            if (commitWithUndo is not null) commitWithUndo(isChecked);
            else Mutate(() => { foreach (var control in controls) setter(control, isChecked); });
        };
        AddEditorRow(label, box);
    }

    internal void AddComboRow(string label, string value, string[] options, Action<string> setter)
    {
        var box = InspectorVisualContract.CreateComboBox(options, options.Contains(value) ? value : null);
        box.SelectionChanged += (_, _) =>
        {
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

    internal void AddMultiVerticalTextAlignmentRow(string label, IReadOnlyList<DesignerControlViewModel> controls, string[] choices) =>
        AddMultiComboRow(label, controls, control => FormatVerticalTextAlignment(control.VerticalTextAlignment), choices,
            (control, value) => control.VerticalTextAlignment = ParseVerticalTextAlignment(value));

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
        var picker = new CalendarDatePicker
        {
            SelectedDate = DateTime.TryParse(isoDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
        };
        picker.SelectedDateChanged += (_, _) =>
        {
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

    /// <summary>Runs an edit of the inspected controls, then shows their new values.</summary>
    internal void Mutate(Action change)
    {
        change();
        RebuildInspector();
    }

    /// <summary>The value every control shares, or null when they differ.</summary>
    private static string? Shared(IReadOnlyList<DesignerControlViewModel> controls, Func<DesignerControlViewModel, string> getter)
    {
        var values = controls.Select(getter).Distinct().ToArray();
        return values.Length == 1 ? values[0] : null;
    }

    private static double SharedDouble(IReadOnlyList<DesignerControlViewModel> controls, Func<DesignerControlViewModel, double> getter)
    {
        var values = controls.Select(getter).Distinct().ToArray();
        return values.Length == 1 ? values[0] : double.NaN;
    }
}
