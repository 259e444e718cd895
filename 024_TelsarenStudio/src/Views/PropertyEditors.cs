/*
 * Immutable argument records bundle what each property-editor row needs: a label, the selected
 * designer controls or a single control, and delegates for reading and writing values, so each
 * row's inputs travel as one object.
 */
using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Getter and setter take a control, so one text row can read and write every control in the list;
/// the validator may be null.
/// </summary>
internal sealed record MultiStringRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls,
    Func<DesignerControlViewModel, string> getter,
    Action<DesignerControlViewModel, string> setter,
    bool multiline,
    int maximumLength,
    Func<string, string>? validator);

internal sealed record ReadOnlyRowArguments(string label, string value);

/// <summary>
/// Unlike the multi-control rows, the setter receives only the new double; negatives and editing
/// are allowed unless turned off, and the value reader may be omitted.
/// </summary>
internal sealed record NumericRowArguments(
    string label,
    double value,
    Action<double> setter,
    string livePropertyName,
    bool allowNegative = true,
    bool isEnabled = true,
    Func<double>? valueReader = null);

internal sealed record MultiTimePickerSelectedTimeRowArguments(IReadOnlyList<DesignerControlViewModel> controls);

internal sealed record RadioButtonGroupNameRowArguments(IReadOnlyList<DesignerControlViewModel> controls);

internal sealed record RowListEditorArguments(DesignerControlViewModel control);

internal sealed record SegmentedButtonItemsEditorArguments(DesignerControlViewModel c);
