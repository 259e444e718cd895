/*
 * Immutable input for a commit: solution path, expected HEAD object id, repository paths and
 * message, with signing off by default.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitCommitRequest(
    string SolutionPath,
    string ExpectedHeadObjectId,
    IReadOnlyList<string> RepositoryPaths,
    string Message,
    bool SignCommit = false);
