/*
 * Shows a commit dialog whose request-based constructor builds the view model and binds it as data
 * context; Selection is set only by a Commit click that the view model allows, so it stays null
 * when the window closes any other way.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class CommitChangesDialog : Window
{
    private readonly CommitChangesDialogViewModel _viewModel;

    internal GitCommitDialogSelection? Selection { get; private set; }

    public CommitChangesDialog()
    {
        InitializeComponent();
    }

    internal CommitChangesDialog(GitCommitDialogRequest request) : this()
    {
        _viewModel = new CommitChangesDialogViewModel(request);
        DataContext = _viewModel;

        this.FindControl<Button>("CommitButton").Click += (_, _) =>
        {
            // Returning here leaves the window open and Selection unset.
            if (!_viewModel.CanCommit)
            {
                return;
            }

            Selection = _viewModel.CreateSelection();
            Close();
        };
        this.FindControl<Button>("CancelButton").Click += (_, _) => Close();
        // The null-conditional skips focusing when no text box has that name.
        Opened += (_, _) => this.FindControl<TextBox>("MessageTextBox")?.Focus();
    }
}
