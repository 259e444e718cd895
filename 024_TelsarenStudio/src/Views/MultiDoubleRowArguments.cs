/*
 * Groups the label, controls, and double getter and setter for a numeric row that edits several
 * controls.
 */
using System;
using System.Collections.Generic;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The five nullable members have no defaults, so every caller must pass each one, even as null.
/// </summary>
internal sealed record MultiDoubleRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls,
    Func<DesignerControlViewModel, double> getter,
    Action<DesignerControlViewModel, double> setter,
    string? watermark,
    string? tooltip,
    Func<double, double>? valueCoercer,
    Action<double>? commitWithUndo,
    Func<double, string?>? validator);
