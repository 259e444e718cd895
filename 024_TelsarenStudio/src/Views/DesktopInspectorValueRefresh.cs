/*
 * Builds refresh callbacks that copy current property values back into inspector editor controls.
 * Each callback reads the value or values behind one editor and removes duplicates. It then writes
 * either the single shared value or an empty, mixed state into a TextBox, ComboBox or CheckBox.
 * Create picks a kind tag and a value reader from the binding's argument type, and the returned
 * lambda branches on that kind. CreateIntegerOverride handles a nullable-integer text box and
 * refreshes a footer after every update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal static class DesktopInspectorValueRefresh
{
    /// <summary>
    /// The caller supplies values that are already distinct. More than one value gives empty text
    /// with a "Mixed" placeholder. An empty array or a single null gives empty text with a "Theme
    /// default" placeholder. For example, {5} yields "5", while {5, 7} yields "" and "Mixed".
    /// </summary>
    internal static Action CreateIntegerOverride(
        TextBox input,
        Func<int?[]> readDistinctValues,
        Action refreshFooter)
    {
        return () =>
        {
            var distinct = readDistinctValues();
            var isMixed = distinct.Length > 1;
            var text = isMixed ? "" : distinct.SingleOrDefault()?.ToString(CultureInfo.InvariantCulture) ?? "";
            // Text is assigned only when it differs, so a box that already shows the right text is
            // left untouched.
            if (input.Text != text) input.Text = text;
            input.PlaceholderText = isMixed ? "Mixed" : "Theme default";
            // Runs on every refresh, even when the text did not change.
            refreshFooter();
        };
    }

    /// <summary>
    /// Returns null when the binding type matches no case below, or when no value reader is
    /// available. Single-value bindings depend on read. The Multi cases and InheritedAwareBool
    /// replace it with their own reader, so those still work when read is null.
    /// </summary>
    internal static Action? Create(
        IDesktopInspectorEditorBinding binding,
        IReadOnlyList<Control> controls,
        Func<object?>? read,
        Func<string, string> display)
    {
        // Wraps the single reader as a one-element array, so both paths share the Distinct logic
        // below.
        Func<object?[]>? values = read == null ? null : () => new object?[] { read() };
        var kind = "";

        switch (binding)
        {
            case DesktopInspectorEditorBinding<StringRowArguments>:
                kind = "text";
                break;
            case DesktopInspectorEditorBinding<DoubleRowArguments>:
                kind = "double";
                break;
            case DesktopInspectorEditorBinding<NumericRowArguments>:
                kind = "number";
                break;
            case DesktopInspectorEditorBinding<BoundedIntegerRowArguments>:
            case DesktopInspectorEditorBinding<BoundedIntegerRowArgumentsHint>:
                kind = "number";
                break;
            case DesktopInspectorEditorBinding<BoolRowArguments>:
                kind = "bool";
                break;
            case DesktopInspectorEditorBinding<ComboRowArguments>:
                kind = "choice";
                break;
            case DesktopInspectorEditorBinding<FontNameRowArguments>:
                kind = "font";
                break;
            // Replaces read with the binding's own getter.
            case DesktopInspectorEditorBinding<InheritedAwareBoolRowArguments> b:
                kind = "bool";
                values = () => new object?[] { b.Arguments.getter() };
                break;
            // Each control's alignment is formatted to a string before comparison, so Distinct
            // compares those strings.
            case DesktopInspectorEditorBinding<MultiVerticalTextAlignmentRowArguments> b:
                kind = "choice";
                values = () => b.Arguments.controls
                    .Select(c => (object?)ControlInspectorView.FormatVerticalTextAlignment(c.VerticalTextAlignment))
                    .ToArray();
                break;
            // Orientations pass through NormaliseOrientation before Distinct compares them.
            case DesktopInspectorEditorBinding<MultiSplitterOrientationRowArguments> b:
                kind = "choice";
                values = () => b.Arguments.controls
                    .Select(c => (object?)DesignerControlViewModel.NormaliseOrientation(c.Orientation, "Vertical"))
                    .ToArray();
                break;
            case DesktopInspectorEditorBinding<MultiStringRowArguments> b:
                kind = "text";
                values = () => b.Arguments.controls.Select(c => (object?)b.Arguments.getter(c)).ToArray();
                break;
            case DesktopInspectorEditorBinding<MultiDoubleRowArguments> b:
                kind = "double";
                values = () => b.Arguments.controls.Select(c => (object?)b.Arguments.getter(c)).ToArray();
                break;
            case DesktopInspectorEditorBinding<MultiNumericRowArguments> b:
                kind = "number";
                values = () => b.Arguments.controls.Select(c => (object?)b.Arguments.getter(c)).ToArray();
                break;
            case DesktopInspectorEditorBinding<MultiBoundedIntegerRowArguments> b:
                kind = "number";
                values = () => b.Arguments.controls.Select(c => (object?)b.Arguments.getter(c)).ToArray();
                break;
            case DesktopInspectorEditorBinding<MultiBoolRowArguments> b:
                kind = "bool";
                values = () => b.Arguments.controls.Select(c => (object?)b.Arguments.getter(c)).ToArray();
                break;
            case DesktopInspectorEditorBinding<MultiComboRowArguments> b:
                kind = "choice";
                values = () => b.Arguments.controls.Select(c => (object?)b.Arguments.getter(c)).ToArray();
                break;
            case DesktopInspectorEditorBinding<MultiFontNameRowArguments> b:
                kind = "font";
                values = () => b.Arguments.controls.Select(c => (object?)b.Arguments.getter(c)).ToArray();
                break;
        }

        // An unmatched binding leaves kind empty, and the caller gets no refresh action.
        if (values == null || kind.Length == 0) return null;

        // Only the first control of each type is used; a type that is absent stays null and its
        // branch is skipped.
        var text = controls.OfType<TextBox>().FirstOrDefault();
        var choice = controls.OfType<ComboBox>().FirstOrDefault();
        var boolean = controls.OfType<CheckBox>().FirstOrDefault();

        return () =>
        {
            // Distinct uses default equality on the boxed values. Any count other than one counts
            // as mixed, so an empty selection is mixed too. For example, {2.0, 2.0} collapses to
            // one value and is not mixed.
            var distinct = values().Distinct().ToArray();
            var isMixed = distinct.Length != 1;
            var value = isMixed ? null : distinct[0];

            if (kind == "bool" && boolean != null)
            {
                // A value that is not a bool becomes null, the same as the mixed case.
                boolean.IsChecked = isMixed ? null : value as bool?;
                return;
            }

            if (kind == "choice" && choice != null)
            {
                // display maps the raw value to the item text. A null selection clears the combo
                // box when values are mixed.
                var selectedText = isMixed ? null : display(value?.ToString() ?? "");
                if (!Equals(choice.SelectedItem, selectedText)) choice.SelectedItem = selectedText;
                return;
            }

            if (kind == "font" && choice != null)
            {
                // The current items are read back as strings and passed along with the value and
                // the mixed flag.
                var items = (choice.ItemsSource as System.Collections.IEnumerable)?.Cast<string>().ToArray() ?? Array.Empty<string>();
                ControlInspectorView.ConfigureFontNameComboBox(choice, value?.ToString() ?? "", items, isMixed);
                return;
            }

            // A bool, choice or font kind whose matching control is missing falls through to here
            // and is shown as text.
            if (text == null) return;
            var textValue = isMixed
                ? ""
                : kind switch
                {
                    "double" => ControlInspectorView.FormatInspectorDouble(
                        Convert.ToDouble(value, CultureInfo.InvariantCulture)),
                    "number" => ControlInspectorView.FormatInspectorNumber(
                        Convert.ToDouble(value, CultureInfo.InvariantCulture)),
                    _ => value?.ToString() ?? "",
                };
            if (!string.Equals(text.Text, textValue, StringComparison.Ordinal)) text.Text = textValue;
        };
    }
}
