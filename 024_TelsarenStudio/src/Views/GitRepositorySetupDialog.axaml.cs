/*
 * Shows a dialog whose view model is built from a request. Pressing Create stores the view model's
 * selection and closes the window, while Cancel closes it with Selection left null, so callers
 * read Selection after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class GitRepositorySetupDialog : Window
{
    private readonly GitRepositorySetupDialogViewModel _viewModel;

    internal GitRepositorySetupDialogSelection? Selection { get; private set; }

    public GitRepositorySetupDialog()
    {
        InitializeComponent();
    }

    internal GitRepositorySetupDialog(GitRepositorySetupDialogRequest request) : this()
    {
        _viewModel = new GitRepositorySetupDialogViewModel(request);
        DataContext = _viewModel;

        this.FindControl<Button>("CreateButton")!.Click += (_, _) =>
        {
            // Create does nothing while the view model reports it cannot create, so the dialog
            // stays open.
            if (!_viewModel.CanCreate)
                return;
            Selection = _viewModel.CreateSelection();
            Close();
        };
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
        Opened += (_, _) =>
        {
            var branchTextBox = this.FindControl<TextBox>("BranchTextBox");
            // Focus goes to the branch box with its text selected, so typing replaces it; if that
            // box is disabled or absent, the author name box gets focus instead.
            if (branchTextBox?.IsEnabled == true)
            {
                branchTextBox.Focus();
                branchTextBox.SelectAll();
                return;
            }
            this.FindControl<TextBox>("AuthorNameTextBox")?.Focus();
        };
    }
}
