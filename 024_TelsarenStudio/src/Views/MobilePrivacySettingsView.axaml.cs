/*
 * Routes the view's add and remove clicks for mobile collected-data entries to the
 * ProjectSettingsViewModel in its DataContext; with any other DataContext, clicks do nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class MobilePrivacySettingsView : UserControl
{
    public MobilePrivacySettingsView()
    {
        InitializeComponent();
    }

    private void OnAddCollectedDataClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as ProjectSettingsViewModel)?.AddMobileCollectedData();
    }

    private void OnRemoveCollectedDataClick(object? sender, RoutedEventArgs e)
    {
        // The entry to remove comes from the clicked button's Tag; other senders or tags are
        // ignored.
        if (sender is Button
            { Tag: MobileCollectedDataViewModel entry })
        {
            (DataContext as ProjectSettingsViewModel)?.RemoveMobileCollectedData(entry);
        }
    }
}
