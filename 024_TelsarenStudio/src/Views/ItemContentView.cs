/*
 * Avalonia user control whose layout is loaded from its markup when constructed.
 */
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

public partial class ItemContentView : UserControl
{
    public ItemContentView()
    {
        InitializeComponent(true);
    }
}
