/*
 * Avalonia window for naming a new branch; the caller reads Selection after it closes, and
 * Selection stays null unless Create succeeded.
 */
using Avalonia.Controls;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class CreateBranchDialog : Window
{
    private readonly CreateBranchDialogViewModel _viewModel;

    internal GitCreateBranchDialogSelection? Selection { get; private set; }

    public CreateBranchDialog()
    {
        InitializeComponent();
    }

    internal CreateBranchDialog(GitCreateBranchDialogRequest request)
        : this()
    {
        _viewModel = new CreateBranchDialogViewModel(request);
        DataContext = _viewModel;

        this.FindControl<Button>("CreateButton").Click += (_, _) =>
        {
            // Clicks are ignored while the view model reports it cannot create, so the window
            // stays open.
            if (!_viewModel.CanCreate)
                return;

            Selection = _viewModel.CreateSelection();
            Close();
        };

        this.FindControl<Button>("CancelButton").Click += (_, _) => Close();
        // Focus is set on Opened, once the window is shown.
        Opened += (_, _) => this.FindControl<TextBox>("BranchNameTextBox")?.Focus();
    }
}
