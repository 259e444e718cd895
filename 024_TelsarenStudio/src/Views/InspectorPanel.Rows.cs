using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;

namespace Telsaren.Studio.Views;

/// <summary>Arguments for the vertical text-alignment row used by header-style controls.</summary>
internal sealed record MultiVerticalTextAlignmentRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls,
    string[] choices);

/// <summary>Arguments for the multi-locale editor row.</summary>
internal sealed record MultiLocaleRowArguments(
    IReadOnlyList<DesignerControlViewModel> controls);

/// <summary>Arguments for a locking-pair widget (radius / border thickness / shadow / padding).</summary>
internal sealed record MultiLockingWidgetArguments(
    IReadOnlyList<DesignerControlViewModel> controls);

/// <summary>Arguments for a multi-numeric length row.</summary>
internal sealed record MultiNumericRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls,
    Func<DesignerControlViewModel, double> getter,
    Action<DesignerControlViewModel, double> setter,
    string? livePropertyName,
    bool allowNegative,
    bool isEnabled);

/// <summary>Arguments for a multi-shape border-colour row.</summary>
internal sealed record MultiShapeBorderColourRowArguments(
    IReadOnlyList<DesignerControlViewModel> controls);

/// <summary>Arguments for the splitter orientation row (Vertical / Horizontal).</summary>
internal sealed record MultiSplitterOrientationRowArguments(
    IReadOnlyList<DesignerControlViewModel> controls);
