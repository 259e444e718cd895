using Avalonia.Controls;
using Avalonia.Data;

namespace Telsaren.Studio.Views;

/// <summary>
/// The sidebar of a code tab, docked by the main window beside the tab's ItemContentView (its
/// DataContext is the ItemTabViewModel). Plainest working form: the tab's title; copy and cut of
/// members go through MemberClipboardTransfer on the focused sidebar's tab.
/// </summary>
public class MemberSidebarView : UserControl
{
    public MemberSidebarView()
    {
        var title = new TextBlock { Margin = new Avalonia.Thickness(8, 6), FontWeight = Avalonia.Media.FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("TabHeader"));
        Content = title;
        Focusable = true;
    }
}
