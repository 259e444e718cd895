/*
 * Shows a sidebar whose content area holds either a control library or an inspector, picked by
 * which of two radio tabs is checked. Both child views are created once and reused, and each gets
 * the sidebar's DataContext whenever it changes, so switching tabs swaps the existing instances
 * rather than rebuilding them.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views;

public partial class MobileDesignerSidebarView : UserControl
{
    private readonly ControlLibraryView _libraryView = new();
    private readonly MobileControlInspectorView _inspectorView = new();
    private ContentControl? _content;
    private RadioButton? _libraryTab;
    private RadioButton? _inspectorTab;
    /// <summary>
    /// Keeps the tab handlers from being added a second time if OnLoaded runs again.
    /// </summary>
    private bool _tabEventsWired;

    public MobileDesignerSidebarView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _content = this.FindControl<ContentControl>("SidebarContent");
        _libraryTab = this.FindControl<RadioButton>("LibraryTab");
        _inspectorTab = this.FindControl<RadioButton>("InspectorTab");
        if (!_tabEventsWired)
        {
            if (_libraryTab is not null) _libraryTab.IsCheckedChanged += OnTabChanged;
            if (_inspectorTab is not null) _inspectorTab.IsCheckedChanged += OnTabChanged;
            _tabEventsWired = true;
        }
        SyncContentWithSelectedTab();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        _libraryView.DataContext = DataContext;
        _inspectorView.DataContext = DataContext;
    }

    /// <summary>
    /// Unchecking one tab and checking the other raises two events, and repeating the sync gives
    /// the same content, so the double call does no harm.
    /// </summary>
    private void OnTabChanged(object? sender, RoutedEventArgs e) => SyncContentWithSelectedTab();

    private void SyncContentWithSelectedTab()
    {
        if (_content is null) return;
        // IsChecked is a nullable bool, so null or false, or a missing inspector tab, all fall
        // back to the library view.
        _content.Content = _inspectorTab?.IsChecked == true
            ? _inspectorView
            : _libraryView;
    }
}
