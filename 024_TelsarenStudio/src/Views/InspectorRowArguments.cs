using System;
using System.Collections.Generic;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Arguments for an inspector row that picks one of a fixed set of options.
/// </summary>
internal sealed record ComboRowArguments(
    string label,
    string value,
    string[] options,
    Action<string> setter);

/// <summary>
/// Arguments for an inspector row that runs an action from a button.
/// </summary>
internal sealed record CommandRowArguments(
    string label,
    string toolTip,
    Action action);

/// <summary>
/// Arguments for the inspector row that edits the container's background colour.
/// </summary>
internal sealed record ContainerBackgroundColourRowArguments(
    ItemTabViewModel vm);

/// <summary>
/// Arguments for an inspector row that edits a custom behaviour property.
/// </summary>
internal sealed record CustomInspectorBehaviourRowArguments(
    DesignerControlViewModel control,
    ResolvedInspectorProperty property);

/// <summary>
/// Arguments for an inspector row that edits an ISO date.
/// </summary>
internal sealed record DateRowArguments(
    string label,
    string isoDate,
    Action<string> setter);

/// <summary>
/// Arguments for an inspector row that edits a colour property on
/// one or more designer controls.
/// </summary>
internal sealed record DesignerColourRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls,
    string propertyName,
    int pickerSelectedView,
    int pickerPalette,
    bool pickerShowsComponents,
    ColourPaletteToolTipMode pickerToolTipMode,
    double labelColumnWidth);

/// <summary>
/// Arguments for the inspector row that shows a control's super type.
/// </summary>
internal sealed record DesignerSuperRowArguments(
    DesignerControlViewModel control);
