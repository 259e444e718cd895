/*
 * Declares the gesture states and resize edges nested in the designer control.
 */
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

public sealed partial class MobilePageDesignerView : UserControl
{
    private enum GestureKind { None, ReorderPending, Reorder, Resize }

    internal enum MobileResizeEdge { Left, Right, Bottom }
}
