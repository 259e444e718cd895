/*
 * Defines immutable positional records, each bundling the inputs one property row, editor or
 * section in the designer needs. Most carry only the view model being edited; the string, window
 * size and gauge colour records also carry a label with delegates for reading or writing the
 * value.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Services;
using CommunityToolkit.Mvvm.Input;

namespace Telsaren.Studio.Views;

internal sealed record ShapeBorderColourRowArguments(
    DesignerControlViewModel control);

internal sealed record SingleTimePickerSelectedTimeRowArguments(
    DesignerControlViewModel control);

internal sealed record SplitterManagedControlsSectionArguments(
    DesignerControlViewModel splitter);

/// <summary>
/// Preview defaults to null, so callers may omit it; validator and maximumLength are supplied
/// explicitly on every construction.
/// </summary>
internal sealed record StringRowArguments(
    string label,
    string value,
    Action<string> setter,
    bool multiline,
    string livePropertyName,
    int maximumLength,
    Func<string, string> validator,
    Action<string> preview = null);

internal sealed record TabListEditorArguments(DesignerControlViewModel control);

internal sealed record WindowBackgroundColourRowArguments(ItemTabViewModel vm);

internal sealed record WindowSizeConstraintRowArguments(
    string label,
    int value,
    string livePropertyName,
    Action<int> setter);

/// <summary>
/// The get and set delegates take a control argument, so one row can serve every control in the
/// list, with int? allowing a null colour.
/// </summary>
internal sealed record GaugeColourRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls,
    Func<DesignerControlViewModel, int?> get,
    Action<DesignerControlViewModel, int?> set,
    Telsaren.StdLib.Desktop.ThemeColourRole role);
