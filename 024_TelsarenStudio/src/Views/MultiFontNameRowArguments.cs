/*
 * Groups the label, controls, and string accessors for a font-name row that edits several
 * controls.
 */
using System;
using System.Collections.Generic;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Only commitWithUndo has a default, so callers may omit it and get null.
/// </summary>
internal sealed record MultiFontNameRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls,
    Func<DesignerControlViewModel, string> getter,
    Action<DesignerControlViewModel, string> setter,
    Action<string>? commitWithUndo = null);
