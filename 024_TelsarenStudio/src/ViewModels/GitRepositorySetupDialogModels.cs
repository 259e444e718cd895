namespace Telsaren.Studio.ViewModels;

/// <summary>Inputs for the Git setup modal (destination path plus optional identity prefill).</summary>
internal sealed record GitRepositorySetupDialogRequest(
    string RepositoryRoot,
    bool IsExistingRepository,
    string InitialBranchName,
    string AuthorName,
    string AuthorEmail,
    bool SignCommitByDefault = false);

/// <summary>Outcome selected in the Git setup modal.</summary>
internal sealed record GitRepositorySetupDialogSelection(
    string InitialBranchName,
    string AuthorName,
    string AuthorEmail,
    string CommitMessage,
    bool SignCommit = false);
