using Avalonia.Controls;
using Avalonia.Data;

namespace Telsaren.Studio.Views;

/// <summary>
/// The sidebar of a window designer tab, docked by the main window beside the designer workspace
/// (its DataContext is the ItemTabViewModel). Plainest working form: the tab's title.
/// </summary>
public class DesignerSidebarView : UserControl
{
    public DesignerSidebarView()
    {
        var title = new TextBlock { Margin = new Avalonia.Thickness(8, 6), FontWeight = Avalonia.Media.FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("TabHeader"));
        Content = title;
    }
}
