/*
 * Runs a Git command request. The completion kinds separate normal completion from cancellation,
 * timeout, too much output and failure to start.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal enum GitCommandCompletion
{
    Completed,
    Cancelled,
    TimedOut,
    OutputLimitExceeded,
    StartFailed
}

internal interface IGitCommandRunner
{
    Task<GitCommandResult> RunAsync(GitCommandRequest request, CancellationToken cancellationToken = default);
}
