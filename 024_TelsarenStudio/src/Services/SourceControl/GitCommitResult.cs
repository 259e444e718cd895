/*
 * Reports a commit attempt's outcome, message, repository state and staged paths. The
 * index-restored flag, commit id and diagnostic detail are optional, and Succeeded depends on
 * Outcome alone.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitCommitResult(
    GitCommitOutcome Outcome,
    string Message,
    GitRepositoryState RepositoryState,
    IReadOnlyList<string> StagedPaths,
    bool IndexRestored = false,
    string? CommitObjectId = null,
    string? DiagnosticDetail = null)
{
    public bool Succeeded => Outcome == GitCommitOutcome.Succeeded;
}
