/*
 * Holds only a label and the controls, with no accessor delegates, for a text-colour row.
 */
using System.Collections.Generic;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed record MultiLabelTextColourRowArguments(
    string label,
    IReadOnlyList<DesignerControlViewModel> controls);
