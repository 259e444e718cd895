/*
 * Immutable records carry the inputs and results for checking, switching to and creating local Git
 * branches; a switch result can nest the target's preflight result, and each request carries the
 * repository root, head and reference the caller expects.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitBranchPreflightResult(
    GitBranchPreflightOutcome Outcome,
    GitLocalBranch? TargetBranch,
    string Message,
    string? ManifestRepositoryPath = null,
    string? ManifestFilePath = null,
    string? DiagnosticDetail = null)
{
    /// <summary>
    /// Only the Succeeded outcome counts; every other value reads as failure, even when a target
    /// branch is set.
    /// </summary>
    public bool Succeeded => Outcome == GitBranchPreflightOutcome.Succeeded;
}

internal sealed record GitBranchSwitchRequest(
    string SolutionPath,
    string ExpectedRepositoryRoot,
    string ExpectedCurrentHeadObjectId,
    string ExpectedCurrentFullReferenceName,
    GitLocalBranch TargetBranch);

internal sealed record GitBranchSwitchResult(
    GitBranchSwitchOutcome Outcome,
    string Message,
    GitRepositoryState? RepositoryState,
    GitBranchPreflightResult? TargetPreflight = null,
    bool BranchChanged = false,
    string? DiagnosticDetail = null)
{
    public bool Succeeded => Outcome == GitBranchSwitchOutcome.Succeeded;
}

internal sealed record GitBranchCreateRequest(
    string SolutionPath,
    string ExpectedRepositoryRoot,
    string ExpectedHeadObjectId,
    string ExpectedCurrentFullReferenceName,
    string BranchName);
