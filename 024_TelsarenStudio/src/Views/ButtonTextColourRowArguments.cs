/*
 * Wraps a single designer control view model passed in as the positional control parameter.
 */
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed record ButtonTextColourRowArguments(DesignerControlViewModel control);
