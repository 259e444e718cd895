/*
 * Holds a prepared workspace rename, meaning a plan with its source and settings candidates, and a
 * result carrying either that candidate or an error text.
 */
using System.Collections.Immutable;

namespace Telsaren.Studio.Services;

internal sealed record RenameWorkspaceCandidate(SemanticRenamePlan Plan, ImmutableArray<RenameSourceCandidate> Sources, ImmutableArray<RenameSettingsCandidate> Settings)
{
    /// <summary>
    /// Starts as an empty array unless set during initialization.
    /// </summary>
    internal ImmutableArray<string> Preview { get; init; } = [];
}

internal sealed record RenameSettingsCandidate(
    string ProjectId,
    string BeforeWindow,
    string AfterWindow,
    string BeforePage,
    string AfterPage,
    string BeforeHandler,
    string AfterHandler);

internal sealed record RenameWorkspaceResult(RenameWorkspaceCandidate? Candidate, string Error)
{
    /// <summary>
    /// Success depends only on Candidate being non-null, whatever Error holds.
    /// </summary>
    internal bool Success => Candidate != null;

    internal static RenameWorkspaceResult Reject(string error) => new(null, error);
}
