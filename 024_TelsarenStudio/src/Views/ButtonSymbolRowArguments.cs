/*
 * Holds a single designer control view model, exposed as the positional member c.
 */
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed record ButtonSymbolRowArguments(DesignerControlViewModel c);
