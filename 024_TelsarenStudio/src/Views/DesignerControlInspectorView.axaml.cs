using Telsaren.StdLib.Desktop;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;

namespace Telsaren.Studio.Views;

#region Reusable editor arg records

/// <summary>Args for the per-control tab list editor in the inspector.</summary>
internal sealed record TabListEditorArguments(DesignerControlViewModel control);

/// <summary>Args for the canvas-level window-background colour editor
/// on the supplied tab.</summary>
internal sealed record WindowBackgroundColourRowArguments(ItemTabViewModel vm);

/// <summary>Args for the <c>Available Space for Added Controls</c> editor
/// on a Splitter.</summary>
internal sealed record SplitterManagedControlsSectionArguments(DesignerControlViewModel splitter);

/// <summary>Args for the <c>Min / Max Width / Height</c> editor on a
/// top-level Window control.</summary>
internal sealed record WindowSizeConstraintRowArguments(
    string label,
    int value,
    string livePropertyName,
    Action<int> setter);

/// <summary>Args for a single-line string-property editor row, with the
/// supplied setter committing the value.</summary>
internal sealed record StringRowArguments(
    string label,
    string value,
    Action<string> setter,
    bool multiline,
    string? livePropertyName,
    int maximumLength,
    Func<string, string>? validator);

/// <summary>Args for the GaugeBar-colour editor rows.</summary>
internal sealed record GaugeColourRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls,
    Func<DesignerControlViewModel, int?> get,
    Action<DesignerControlViewModel, int?> set,
    ThemeColourRole role);

/// <summary>Args for the SingleTimePicker's "Selected Time" row.</summary>
internal sealed record SingleTimePickerSelectedTimeRowArguments(DesignerControlViewModel control);

#endregion
