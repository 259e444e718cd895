/*
 * Event data that carries one hierarchy pane action, set in the constructor and read-only
 * afterward.
 */
using System;

namespace Telsaren.Studio.Views;

internal sealed class DesignerHierarchyPaneActionEventArgs : EventArgs
{
    public DesignerHierarchyPaneActionEventArgs(DesignerHierarchyPaneAction action)
    {
        Action = action;
    }

    internal DesignerHierarchyPaneAction Action { get; }
}
