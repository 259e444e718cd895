/*
 * Computes a change snapshot for a solution from the repository state, and offers a call that
 * invalidates cached results.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.SourceControl;

internal interface IGitChangeTracker
{
    Task<GitChangeSnapshot> CalculateAsync(TelsarenSolution solution, GitRepositoryState repositoryState,
        CancellationToken cancellationToken = default);

    void InvalidateCaches();
}
