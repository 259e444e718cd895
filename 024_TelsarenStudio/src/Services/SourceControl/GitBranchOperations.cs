/*
 * Two immutable records describe the result of creating a Git branch and a snapshot of a
 * repository's state, and each branch-creation result carries the repository state it reports.
 * Success is derived from the outcome value alone. Recovery is flagged whenever the working state
 * changed, even on success.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitBranchCreateResult(
    GitBranchCreateOutcome Outcome,
    string Message,
    GitRepositoryState RepositoryState,
    bool BranchCreated = false,
    bool WorkingStateChanged = false,
    string? DiagnosticDetail = null)
{
    public bool Succeeded => Outcome == GitBranchCreateOutcome.Succeeded;

    public bool RequiresRecovery => WorkingStateChanged;
}

internal sealed record GitRepositoryState(
    GitRepositoryAvailability Availability,
    GitRepositoryStateKind StateKind,
    string Message,
    GitVersion? RuntimeVersion = null,
    string? RepositoryRoot = null,
    string? GitDirectory = null,
    string? GitCommonDirectory = null,
    string? SolutionPrefix = null,
    string? HeadObjectId = null,
    string? BranchName = null,
    string? Upstream = null,
    int? Ahead = null,
    int? Behind = null,
    bool HasSolutionChanges = false,
    bool HasOtherRepositoryChanges = false,
    bool HasStagedChanges = false,
    bool HasConflicts = false,
    GitOperationState OperationState = GitOperationState.None,
    IReadOnlyList<GitStatusEntry>? Entries = null,
    IReadOnlyList<GitLocalBranch>? LocalBranches = null,
    string? HeadFullReferenceName = null)
{
    /// <summary>
    /// Shared instance for when no solution is open; its NoSolution availability makes IsRepository
    /// false.
    /// </summary>
    public static GitRepositoryState NoSolution { get; } = new(
        GitRepositoryAvailability.NoSolution,
        GitRepositoryStateKind.Unavailable,
        "No solution is open.");

    public bool IsRepository =>
        Availability == GitRepositoryAvailability.Available && !string.IsNullOrWhiteSpace(RepositoryRoot);

    /// <summary>
    /// Stricter than the inverse of IsDirty: an in-progress operation or a missing repository also
    /// makes the state unclean.
    /// </summary>
    public bool IsClean =>
        IsRepository &&
        !HasSolutionChanges &&
        !HasOtherRepositoryChanges &&
        !HasStagedChanges &&
        !HasConflicts &&
        OperationState == GitOperationState.None;

    /// <summary>
    /// Detached and unborn heads are recognised by sentinel text stored in BranchName and
    /// HeadObjectId.
    /// </summary>
    public bool IsDetached => BranchName == "(detached)";

    public bool IsUnborn => HeadObjectId == "(initial)";

    public bool IsDirty =>
        HasSolutionChanges ||
        HasOtherRepositoryChanges ||
        HasStagedChanges ||
        HasConflicts;
}
