/*
 * Adds to the designer view model a nested internal enum of six dragged-item kinds, ending with
 * Mixed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public sealed partial class MobilePageDesignerViewModel : ObservableObject
{
    internal enum MobileDraggedKind
    {
        Leaf,
        Row,
        Column,
        Expander,
        Section,
        Mixed
    }
}
