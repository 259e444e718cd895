/*
 * Shows a branch-switch window whose view model, built from the request, is the data context.
 * Switch stores the view model's selection and then closes the window. Cancel closes it with
 * Selection left null.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class SwitchBranchDialog : Window
{
    /// <summary>
    /// This is set only by the request constructor, so it is null in the designer's parameterless
    /// instance.
    /// </summary>
    private readonly SwitchBranchDialogViewModel _viewModel;

    /// <summary>Branch and confirmation selection, or <c>null</c> when cancelled.</summary>
    internal GitBranchDialogSelection? Selection { get; private set; }

    /// <summary>Creates the XAML view. Avalonia's designer uses the parameterless constructor.</summary>
    public SwitchBranchDialog()
    {
        InitializeComponent();
    }

    internal SwitchBranchDialog(GitBranchDialogRequest request)
        : this()
    {
        _viewModel = new SwitchBranchDialogViewModel(request);
        DataContext = _viewModel;

        this.FindControl<Button>("SwitchButton").Click += (_, _) =>
        {
            // While CanSwitch is false, the click does nothing and the window stays open.
            if (!_viewModel.CanSwitch)
                return;
            Selection = _viewModel.CreateSelection();
            Close();
        };

        this.FindControl<Button>("CancelButton").Click += (_, _) => Close();
    }
}
