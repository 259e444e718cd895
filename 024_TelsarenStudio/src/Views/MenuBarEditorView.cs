using Avalonia.Controls;
using Avalonia.Data;

namespace Telsaren.Studio.Views;

/// <summary>
/// The editor of a menu bar file, shown by the main window across the whole content area (its
/// DataContext is the ItemTabViewModel). Plainest working form: the tab's title; the menu bar's
/// items are edited in the file's code view.
/// </summary>
public class MenuBarEditorView : UserControl
{
    public MenuBarEditorView()
    {
        var title = new TextBlock { Margin = new Avalonia.Thickness(8, 6), FontWeight = Avalonia.Media.FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("TabHeader"));
        Content = title;
    }
}
