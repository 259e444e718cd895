namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// Switches the solution's repository to another local branch. The switch is refused while the
/// solution has uncommitted changes, so nothing of the solution is lost; the caller reloads the
/// solution from the new branch.
/// </summary>
internal sealed class GitBranchSwitchCoordinator : IGitBranchSwitchCoordinator
{
    private readonly IGitRepositoryService _repository;
    private readonly IGitCommandRunner _runner;
    private readonly IGitRuntimeLocator _locator;

    public GitBranchSwitchCoordinator(IGitRepositoryService repository)
        : this(repository, new GitCommandRunner(), new SystemGitRuntimeLocator())
    {
    }

    internal GitBranchSwitchCoordinator(IGitRepositoryService repository, IGitCommandRunner runner, IGitRuntimeLocator locator)
    {
        _repository = repository;
        _runner = runner;
        _locator = locator;
    }

    public async Task<GitBranchSwitchTransactionResult> SwitchAsync(GitBranchSwitchTransactionRequest request,
        CancellationToken cancellationToken = default)
    {
        var state = await _repository.GetStateAsync(request.SolutionPath, cancellationToken);
        if (!state.IsRepository)
            return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Refused, state.Message);
        if (string.IsNullOrWhiteSpace(request.BranchName) || request.BranchName.StartsWith('-'))
            return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Refused, $"'{request.BranchName}' is not a valid branch name.");
        if (string.Equals(state.BranchName, request.BranchName, StringComparison.Ordinal))
            return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Succeeded, $"Already on '{request.BranchName}'.");
        if (state.HasSolutionChanges)
            return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Refused,
                "Commit or discard the solution's changes before switching branches.");
        var result = await _runner.RunAsync(new GitCommandRequest(_locator.Locate(), state.RepositoryRoot!, ["switch", request.BranchName])
        {
            AllowRepositoryWrites = true
        }, cancellationToken).ConfigureAwait(false);
        if (result.Completion == GitCommandCompletion.Cancelled)
            return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Cancelled, "The branch switch was cancelled.");
        if (result.Completion == GitCommandCompletion.Completed && result.ExitCode == 0)
            return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Succeeded, $"Switched to branch '{request.BranchName}'.");
        var error = result.FailureMessage ?? result.StandardError.Trim();
        return new GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome.Refused,
            string.IsNullOrWhiteSpace(error) ? $"Git exited with code {result.ExitCode}." : error);
    }
}
