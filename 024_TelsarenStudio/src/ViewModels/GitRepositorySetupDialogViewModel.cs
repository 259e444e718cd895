/*
 * Holds the editable state of a dialog that either creates a local Git repository or makes the
 * first commit in an existing one. The constructor seeds the fields from a request, each text edit
 * re-evaluates CanCreate, and CreateSelection turns the validated values into a trimmed selection.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

internal sealed partial class GitRepositorySetupDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _signCommit;

    /// <summary>
    /// Each text field marked this way re-raises CanCreate's notification after every edit;
    /// SignCommit never affects validity.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string _initialBranchName = "main";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string _authorName = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string _authorEmail = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string _commitMessage = "Initial Telsaren Studio solution";

    public GitRepositorySetupDialogViewModel(GitRepositorySetupDialogRequest request)
    {
        RepositoryRoot = request.RepositoryRoot;
        IsExistingRepository = request.IsExistingRepository;
        InitialBranchName = request.InitialBranchName;
        AuthorName = request.AuthorName;
        AuthorEmail = request.AuthorEmail;
        SignCommit = request.SignCommitByDefault;
    }

    public string RepositoryRoot { get; }
    public bool IsExistingRepository { get; }
    /// <summary>
    /// An existing repository keeps its initial branch, so the branch is editable only for a new
    /// one.
    /// </summary>
    public bool CanEditInitialBranch => !IsExistingRepository;
    public string Heading => IsExistingRepository
        ? "Complete Git Repository Setup"
        : "Set Up Git Repository";
    public string Description => IsExistingRepository
        ? "This repository does not have its first commit yet. Studio will commit the saved solution files on the existing initial branch."
        : "Studio will create a local Git repository in this solution folder and commit the saved solution files.";
    public string ActionText => IsExistingRepository ? "Create Initial Commit" : "Create Repository";

    /// <summary>
    /// Unlike the other three fields, the commit message may contain line breaks.
    /// </summary>
    public bool CanCreate =>
        IsValidValue(InitialBranchName) &&
        IsValidValue(AuthorName) &&
        IsValidValue(AuthorEmail) &&
        !string.IsNullOrWhiteSpace(CommitMessage);

    public GitRepositorySetupDialogSelection CreateSelection()
    {
        // Callers that skip CanCreate get an exception rather than empty values.
        if (!CanCreate)
            throw new InvalidOperationException("Complete every Git repository setup field.");
        return new GitRepositorySetupDialogSelection(
            InitialBranchName.Trim(),
            AuthorName.Trim(),
            AuthorEmail.Trim(),
            CommitMessage.Trim(),
            SignCommit);
    }

    /// <summary>
    /// Rejects null, blank and control characters, so "main\n" fails while " main " passes and is
    /// trimmed later.
    /// </summary>
    private static bool IsValidValue(string? value) =>
        !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl);
}
