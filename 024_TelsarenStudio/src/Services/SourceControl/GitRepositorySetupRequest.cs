/*
 * Carries repository setup inputs: solution path, optional expected root and HEAD reference,
 * initial branch, author, repository paths and message; commit signing defaults to off.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitRepositorySetupRequest(
    string SolutionPath,
    string? ExpectedRepositoryRoot,
    string? ExpectedHeadFullReferenceName,
    string InitialBranchName,
    string? AuthorName,
    string? AuthorEmail,
    IReadOnlyList<string> RepositoryPaths,
    string Message,
    bool SignCommit = false);
