using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// Switches the solution's repository to a local branch as one transaction: the branch is checked
/// out and the solution must load from it. When either step fails after HEAD moved, the previous
/// branch is checked out again (RolledBack); when even that fails, the repository is left for the
/// user to recover (RecoveryRequired).
/// </summary>
internal sealed class GitBranchSwitchCoordinator(
    IGitRepositoryService repositoryService,
    IGitBranchSolutionLoader? solutionLoader = null) : IGitBranchSwitchCoordinator
{
    private readonly IGitBranchSolutionLoader _solutionLoader = solutionLoader ?? new SolutionReaderBranchLoader();

    public async Task<GitBranchSwitchTransactionResult> SwitchAsync(GitBranchSwitchTransactionRequest request,
        CancellationToken cancellationToken = default)
    {
        var before = await repositoryService.GetStateAsync(request.SolutionPath, cancellationToken);
        var branches = before.LocalBranches ?? [];
        var target = branches.FirstOrDefault(branch => string.Equals(branch.ShortName, request.BranchName, StringComparison.Ordinal));
        var previous = branches.FirstOrDefault(branch =>
            string.Equals(branch.FullReferenceName, before.HeadFullReferenceName, StringComparison.Ordinal));
        if (!before.IsRepository || target is null)
            return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Refused,
                $"'{request.BranchName}' is not a local branch of this repository.");
        if (previous is null)
            return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Refused,
                "Studio could not identify the exact current local branch.");

        var switched = await repositoryService.SwitchBranchAsync(
            new GitBranchSwitchRequest(request.SolutionPath, before.RepositoryRoot!, before.HeadObjectId ?? "",
                before.HeadFullReferenceName!, target),
            cancellationToken);
        if (!switched.Succeeded)
        {
            if (!switched.BranchChanged)
                return new GitBranchSwitchTransactionResult(
                    switched.Outcome == GitBranchSwitchOutcome.Cancelled
                        ? GitBranchSwitchTransactionOutcome.Cancelled
                        : GitBranchSwitchTransactionOutcome.Refused,
                    switched.Message);
            return await RollBackAsync(request.SolutionPath, previous, switched.Message);
        }

        try
        {
            await _solutionLoader.LoadAsync(request.SolutionPath, cancellationToken);
            return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Succeeded, switched.Message);
        }
        catch (Exception exception)
        {
            return await RollBackAsync(request.SolutionPath, previous,
                $"The solution could not be loaded from branch '{target.ShortName}': {exception.Message}");
        }
    }

    /// <summary>
    /// The way back is not cancelled, so a half-finished switch is never left behind on purpose.
    /// </summary>
    private async Task<GitBranchSwitchTransactionResult> RollBackAsync(string solutionPath, GitLocalBranch previous, string reason)
    {
        var state = await repositoryService.GetStateAsync(solutionPath, CancellationToken.None);
        var back = state.IsRepository
            ? await repositoryService.SwitchBranchAsync(
                new GitBranchSwitchRequest(solutionPath, state.RepositoryRoot!, state.HeadObjectId ?? "",
                    state.HeadFullReferenceName ?? "", previous),
                CancellationToken.None)
            : null;
        return back?.Succeeded == true
            ? new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.RolledBack,
                $"{reason} Studio switched back to branch '{previous.ShortName}'.")
            : new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.RecoveryRequired,
                $"{reason} Studio could not switch back to branch '{previous.ShortName}'" + (back is null ? "." : ": " + back.Message));
    }

    /// <summary>Loads the solution as the Studio opens it, from the files the checkout left on disk.</summary>
    private sealed class SolutionReaderBranchLoader : IGitBranchSolutionLoader
    {
        public Task<TelsarenSolution> LoadAsync(string solutionPath, CancellationToken cancellationToken = default) =>
            Task.Run(() => SolutionReader.Load(solutionPath), cancellationToken);
    }
}
