/*
 * Shows build progress bound to the main view model and focuses Cancel on open.
 */
using Avalonia.Controls;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal partial class BuildProgressWindow : Window
{
    public BuildProgressWindow(MainWindowViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Opened += (_, _) => this.FindControl<Button>("CancelButton")?.Focus();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closing is cancelled while IsBuildProgressVisible is true, whoever requests it.
        if (DataContext is MainWindowViewModel vm && vm.IsBuildProgressVisible)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
