using Avalonia.Controls;
using Avalonia.Layout;

namespace Telsaren.Studio.Views;

/// <summary>
/// The sidebar of a window designer tab, docked by the main window beside the designer workspace
/// (its DataContext is the ItemTabViewModel): the control library and the control inspector
/// behind a Library / Inspector switch, as the Web and mobile designers' sidebars have them.
/// </summary>
public class DesignerSidebarView : UserControl
{
    /// <summary>Both panels are made once and swapped, so each keeps its state across switches.</summary>
    private readonly ControlLibraryView _libraryView = new();
    private readonly ControlInspectorView _inspectorView = new();
    private readonly ContentControl _content = new();
    private readonly RadioButton _libraryTab = CreateTab("Library", 0);
    private readonly RadioButton _inspectorTab = CreateTab("Inspector", 1);

    public DesignerSidebarView()
    {
        _libraryTab.IsChecked = true;
        _libraryTab.IsCheckedChanged += (_, _) => SyncContentWithSelectedTab();
        _inspectorTab.IsCheckedChanged += (_, _) => SyncContentWithSelectedTab();
        var tabs = new Border
        {
            Margin = new Avalonia.Thickness(6, 4, 6, 2),
            Padding = new Avalonia.Thickness(2),
            CornerRadius = new Avalonia.CornerRadius(6),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Children = { _libraryTab, _inspectorTab } }
        };
        tabs.Bind(Border.BackgroundProperty, tabs.GetResourceObservable("DesignerViewToggleBackground"));
        DockPanel.SetDock(tabs, Dock.Top);
        Content = new DockPanel { Children = { tabs, _content } };
        SyncContentWithSelectedTab();
    }

    private static RadioButton CreateTab(string text, int column)
    {
        var tab = new RadioButton
        {
            Content = text,
            GroupName = "DesignerSidebar",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        tab.Classes.Add("designerToggle");
        Grid.SetColumn(tab, column);
        return tab;
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The panel not shown is out of the visual tree, so both are handed the tab by hand.
        _libraryView.DataContext = DataContext;
        _inspectorView.DataContext = DataContext;
    }

    private void SyncContentWithSelectedTab() =>
        _content.Content = _inspectorTab.IsChecked == true ? _inspectorView : _libraryView;
}
