/*
 * Switches the repository to an existing local branch, but only if the repository, its HEAD commit
 * and its branch still match what the caller saw and the working tree is clean. It then runs "git
 * switch" without remote-branch guessing. Finally it re-reads the state to report whether HEAD or
 * the working tree actually changed, whether Git succeeded, refused or was cancelled.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal sealed partial class GitRepositoryService
{
    /// <summary>
    /// Checks out a local branch, as CreateBranchAsync creates one: only when the repository still
    /// stands where the caller saw it and is clean. BranchChanged tells whether HEAD moved, even
    /// when Git failed partway.
    /// </summary>
    public async Task<GitBranchSwitchResult> SwitchBranchAsync(GitBranchSwitchRequest request, CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(request.SolutionPath, cancellationToken);
        // The root and the reference names are compared exactly, while the object id ignores case
        // because it is hex. A detached HEAD has to match an expected null full reference name.
        if (!state.IsRepository
            || !string.Equals(state.RepositoryRoot, request.ExpectedRepositoryRoot, StringComparison.Ordinal)
            || !string.Equals(state.HeadObjectId, request.ExpectedCurrentHeadObjectId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(state.HeadFullReferenceName, request.ExpectedCurrentFullReferenceName, StringComparison.Ordinal))
            return new GitBranchSwitchResult(GitBranchSwitchOutcome.PreconditionsFailed,
                "The repository changed since the branch was chosen.", state);
        if (!state.IsClean)
            return new GitBranchSwitchResult(GitBranchSwitchOutcome.PreconditionsFailed,
                "The repository must be clean, including untracked files, before switching branches.", state);
        // The target is looked up by its full reference name in the freshly read branch list, so a
        // branch deleted or renamed since the request fails as ValidationFailed instead of
        // reaching Git.
        var target = state.LocalBranches?.FirstOrDefault(branch =>
            string.Equals(branch.FullReferenceName, request.TargetBranch.FullReferenceName, StringComparison.Ordinal));
        if (target is null)
            return new GitBranchSwitchResult(GitBranchSwitchOutcome.ValidationFailed,
                $"The branch '{request.TargetBranch.ShortName}' no longer exists.", state);

        // --no-guess stops "git switch" from creating a local branch out of a same-named
        // remote-tracking branch; only an existing local branch can be switched to.
        var switched = await GitAsync(_locator.Locate(), state.RepositoryRoot!, ["switch", "--no-guess", target.ShortName],
            cancellationToken, write: true);
        // The state is re-read with CancellationToken.None so that the result reflects where HEAD
        // really stands, even after a cancelled or failed switch.
        var after = await GetStateAsync(request.SolutionPath, CancellationToken.None);
        // Any change in branch or commit, or a working tree that is no longer clean after the
        // attempt, counts as changed. This lets a partial checkout be reported even when Git
        // failed.
        var changed = !string.Equals(after.HeadFullReferenceName, state.HeadFullReferenceName, StringComparison.Ordinal)
                      || !string.Equals(after.HeadObjectId, state.HeadObjectId, StringComparison.OrdinalIgnoreCase)
                      || !after.IsClean;
        return switched.Ok
            ? new GitBranchSwitchResult(GitBranchSwitchOutcome.Succeeded, $"Switched to branch '{target.ShortName}'.", after,
                BranchChanged: changed)
            : new GitBranchSwitchResult(
                cancellationToken.IsCancellationRequested ? GitBranchSwitchOutcome.Cancelled : GitBranchSwitchOutcome.Refused,
                switched.Error, after, BranchChanged: changed, DiagnosticDetail: switched.Error);
    }
}
