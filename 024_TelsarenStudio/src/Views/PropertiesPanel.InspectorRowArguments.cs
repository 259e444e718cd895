/*
 * Immutable records that bundle the inputs for the properties panel's row editors, one record type
 * per editor kind. Each record has value equality over its members and no behaviour of its own.
 */
using System;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Typed arguments for the inline row editors of the properties panel.
/// </summary>
internal sealed record DoubleRowArguments(
    string label,
    double value,
    Action<double> setter,
    string? watermark,
    string? tooltip,
    Func<double, double>? valueCoercer,
    Func<double, string?>? validator);

/// <summary>
/// This has the same members as LocaleRowArguments but is a separate type, so instances of the two
/// never compare equal.
/// </summary>
internal sealed record FontNameRowArguments(
    string label,
    string? value,
    Action<string> setter,
    bool mixed);

internal sealed record LocaleRowArguments(
    string label,
    string? value,
    Action<string> setter,
    bool mixed);

internal sealed record HintRowArguments(string text);

internal sealed record LabelTextColourRowArguments(DesignerControlViewModel control);

internal sealed record ListBoxColumnHeaderEditorArguments(DesignerControlViewModel control);

internal sealed record LockingWidgetArguments(DesignerControlViewModel control);

/// <summary>
/// The value is read through getter and written through setter, not stored in the record.
/// </summary>
internal sealed record InheritedAwareBoolRowArguments(
    string label,
    DesignerControlViewModel control,
    string propertyName,
    Func<bool> getter,
    Action<bool> setter);
