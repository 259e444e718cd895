/*
 * Avalonia user control whose constructor loads its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Telsaren.Studio.Views;

public partial class MobileProjectSettingsView : UserControl
{
    public MobileProjectSettingsView()
    {
        InitializeComponent(true);
    }
}
