/*
 * Declares the outcome enums for creating, preflighting and switching Git branches, plus the
 * outcome of a whole switch transaction. Also declares interfaces for loading a solution and for
 * coordinating a switch.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.SourceControl;

internal enum GitBranchCreateOutcome
{
    Succeeded,
    ValidationFailed,
    PreconditionsFailed,
    Refused,
    Cancelled,
    TimedOut,
    Uncertain
}

internal enum GitBranchPreflightOutcome
{
    Succeeded,
    ValidationFailed,
    TargetUnavailable,
    Cancelled,
    TimedOut,
    Uncertain
}

internal enum GitBranchSwitchOutcome
{
    Succeeded,
    ValidationFailed,
    PreconditionsFailed,
    Refused,
    Cancelled,
    TimedOut,
    Uncertain
}

/// <summary>
/// Unlike the per-step outcomes, this enum has RolledBack and RecoveryRequired, and it has no
/// ValidationFailed, TimedOut or Uncertain member.
/// </summary>
internal enum GitBranchSwitchTransactionOutcome
{
    Succeeded,
    Refused,
    Cancelled,
    RolledBack,
    RecoveryRequired
}

internal interface IGitBranchSolutionLoader
{
    Task<TelsarenSolution> LoadAsync(string solutionPath, CancellationToken cancellationToken = default);
}

internal interface IGitBranchSwitchCoordinator
{
    Task<GitBranchSwitchTransactionResult> SwitchAsync(GitBranchSwitchTransactionRequest request,
        CancellationToken cancellationToken = default);
}
