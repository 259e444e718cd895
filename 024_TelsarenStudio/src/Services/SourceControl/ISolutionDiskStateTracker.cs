/*
 * Tracks a solution's on-disk state against a baseline, which is either adopted from a snapshot or
 * established from a path. It raises change hints and opens a disposable scope around studio
 * writes.
 */
using Telsaren.Studio.IO;

namespace Telsaren.Studio.Services.SourceControl;

internal interface ISolutionDiskStateTracker : IDisposable
{
    event EventHandler<SolutionDiskChangeHint> ChangeHinted;

    SolutionDiskSnapshot Baseline { get; }

    void AdoptBaseline(SolutionDiskSnapshot snapshot);

    Task EstablishBaselineAsync(string solutionPath, CancellationToken cancellationToken = default);

    Task<SolutionDiskComparison> CompareWithBaselineAsync(CancellationToken cancellationToken = default);

    IDisposable BeginStudioWrite();
}
