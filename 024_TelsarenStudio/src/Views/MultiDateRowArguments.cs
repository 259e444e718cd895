/*
 * Bundles a row label, the selected controls, and string getter and setter delegates for a date
 * row.
 */
using System;
using System.Collections.Generic;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed record MultiDateRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls,
    Func<DesignerControlViewModel, string> getter,
    Action<DesignerControlViewModel, string> setter);
