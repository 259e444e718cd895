/*
 * Pairs a read-only list of designer control view models with a property name string.
 */
using System.Collections.Generic;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed record ButtonDialogRoleRowArguments(IReadOnlyList<DesignerControlViewModel> controls, string property);
