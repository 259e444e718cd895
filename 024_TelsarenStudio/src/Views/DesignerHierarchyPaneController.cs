/*
 * Declares how the designer hierarchy pane is presented, and the actions that change it: pin left,
 * pin right, focus or close.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal enum DesignerHierarchyPresentation
{
    Hidden,
    PinnedLeft,
    PinnedRight,
    Focused
}

internal enum DesignerHierarchyPaneAction
{
    PinLeft,
    PinRight,
    Focus,
    Close
}
