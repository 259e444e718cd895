using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Web;

namespace Telsaren.Studio.Views;

/// <summary>
/// Hosts the design-tab sidebar's Library and Inspector panels behind a
/// segmented switcher, and owns which panel is the sidebar's content.
/// </summary>
public partial class WebDesignerSidebarView : UserControl
{
    /// <summary>
    /// Named parts are looked up on load rather than in the constructor, so these stay null until
    /// the view first loads.
    /// </summary>
    private ContentControl? _content;
    private RadioButton? _libraryTab;
    private RadioButton? _inspectorTab;
    /// <summary>
    /// Loading can happen more than once when the view is re-attached; this flag keeps each tab
    /// from gaining a second handler.
    /// </summary>
    private bool _tabEventsWired;

    /// <summary>
    /// Both panels are created once and swapped in and out, so each keeps its state across tab
    /// switches.
    /// </summary>
    private readonly ControlLibraryView _libraryView = new();
    private readonly WebControlInspectorView _inspectorView = new();

    /// <summary>The inspector panel, for the designer view's MVVM-safe
    /// handoff of a freshly created control's pending inline edit.</summary>
    internal WebControlInspectorView InspectorView => _inspectorView;

    public WebDesignerSidebarView()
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
            if (_libraryTab is not null)
                _libraryTab.IsCheckedChanged += OnTabChanged;
            if (_inspectorTab is not null)
                _inspectorTab.IsCheckedChanged += OnTabChanged;
            _tabEventsWired = true;
        }
        SyncContentWithSelectedTab();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The library binds to the whole tab view model, while the inspector binds only to its
        // WebDesigner; a non-ItemTabViewModel context leaves the inspector with a null context.
        _libraryView.DataContext = DataContext;
        _inspectorView.DataContext =
            (DataContext as ItemTabViewModel)?.WebDesigner;
    }

    /// <summary>
    /// Each tab raises this on both checking and unchecking, so a switch runs the sync twice; the
    /// result is the same either time.
    /// </summary>
    private void OnTabChanged(object? sender, RoutedEventArgs e) => SyncContentWithSelectedTab();

    private void SyncContentWithSelectedTab()
    {
        if (_content is null) return;
        // Only the inspector tab is tested, so any state other than inspector checked, including
        // an indeterminate one, shows the library.
        _content.Content = _inspectorTab?.IsChecked == true ? _inspectorView : _libraryView;
    }

    /// <summary>Switches the sidebar to its inspector panel (after a
    /// control is placed, so its properties are immediately editable).</summary>
    public void SwitchToInspector()
    {
        // This may be called before the view loads, so the tab is looked up here if it has not
        // been found yet.
        _inspectorTab ??= this.FindControl<RadioButton>("InspectorTab");
        if (_inspectorTab is not null) _inspectorTab.IsChecked = true;
        SyncContentWithSelectedTab();
    }

    /// <summary>Switches the sidebar to its library panel (after a selection
    /// clears, so the next placement starts from the palette).</summary>
    public void SwitchToLibrary()
    {
        _libraryTab ??= this.FindControl<RadioButton>("LibraryTab");
        if (_libraryTab is not null) _libraryTab.IsChecked = true;
        SyncContentWithSelectedTab();
    }
}
