/*
 * Declares flags for kinds of line change, which can be combined (for example,
 * Added|DeletionAdjacent is 5), and an asynchronous diff of a baseline text against the current
 * text.
 */
using System.Security.Cryptography;

namespace Telsaren.Studio.Services.SourceControl;

[Flags]
internal enum GitLineChangeKind
{
    Unchanged = 0,
    Added = 1 << 0,
    Modified = 1 << 1,
    DeletionAdjacent = 1 << 2
}

internal interface ILineDiffService
{
    Task<LineDiffResult> CompareAsync(string baseline, string current, CancellationToken cancellationToken = default);
}
