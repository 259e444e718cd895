/*
 * Wraps the branch choices from a dialog request in list items, picks a starting selection and
 * turns the chosen item into a selection record carrying the branch's full reference name. Each
 * item reads its state straight from its choice. The dialog's CanSwitch follows the selected item,
 * so the selection must point at a switchable branch before CreateSelection is called.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

internal sealed record GitBranchDialogSelection(string FullReferenceName);

internal sealed class SwitchBranchDialogItemViewModel(GitBranchDialogChoice choice) : ObservableObject
{
    internal GitBranchDialogChoice Choice { get; } = choice;

    public string BranchName => Choice.Branch.ShortName;

    public bool IsCurrent => Choice.IsCurrent;

    public bool CanSwitch => Choice.CanSwitch;

    /// <summary>
    /// The current branch wins over switchability. A branch that is neither current nor switchable
    /// shows its UnavailableReason, or "Unavailable" when that reason is null.
    /// </summary>
    public string StateText => Choice.IsCurrent
        ? "Current branch"
        : Choice.CanSwitch
            ? "Ready to switch"
            : Choice.UnavailableReason ?? "Unavailable";

    public string ManifestRepositoryPath => Choice.ManifestRepositoryPath;
}

internal sealed partial class SwitchBranchDialogViewModel : ObservableObject
{
    /// <summary>
    /// CanSwitch is derived from this field, so each selection change also raises a change notice
    /// for CanSwitch.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSwitch))]
    private SwitchBranchDialogItemViewModel? _selectedBranch;

    public SwitchBranchDialogViewModel(GitBranchDialogRequest request)
    {
        RepositoryRoot = request.RepositoryRoot;
        SolutionPrefix = string.IsNullOrWhiteSpace(request.SolutionPrefix)
            ? "(repository root)"
            : request.SolutionPrefix;
        ShowNestedRepositoryWarning = request.ShowNestedRepositoryWarning;
        Branches = new ObservableCollection<SwitchBranchDialogItemViewModel>(
            request.Branches.Select(choice => new SwitchBranchDialogItemViewModel(choice)));
        // Prefers the first switchable branch and falls back to the first item, so the list still
        // shows a selection when nothing can be switched to. For example, with [current, blocked,
        // ready] the third item is picked. Selection stays null only when Branches is empty.
        SelectedBranch = Branches.FirstOrDefault(branch => branch.CanSwitch) ?? Branches.FirstOrDefault();
    }

    public string RepositoryRoot { get; }
    public string SolutionPrefix { get; }
    public bool ShowNestedRepositoryWarning { get; }
    public ObservableCollection<SwitchBranchDialogItemViewModel> Branches { get; }
    public bool CanSwitch => SelectedBranch?.CanSwitch == true;

    public GitBranchDialogSelection CreateSelection()
    {
        // CanSwitch is false both for a null selection and for an unavailable branch, so both
        // cases throw here.
        if (SelectedBranch?.CanSwitch != true)
            throw new InvalidOperationException("Select an available target branch.");
        return new GitBranchDialogSelection(SelectedBranch.Choice.Branch.FullReferenceName);
    }
}
