using System.Collections.Concurrent;
using Telsaren.VM;

namespace Telsaren.VM.Hosting;

/// <summary>Supplies host services for a Mobile execution: storage paths,
/// output and checkpoints retained across process destruction.</summary>
public interface IMobileHostServices
{
    /// <summary>Current host-mediated paths visible to an attached process.</summary>
    MobileStoragePaths Paths { get; }

    /// <summary>Records native or remote output without touching guest state.</summary>
    void WriteOutput(string text, bool isError);

    /// <summary>Opaque store that must outlive every loaded process.</summary>
    IMobileCheckpointStore Checkpoints { get; }
}

/// <summary>Host-owned storage for versioned process checkpoints.</summary>
public interface IMobileCheckpointStore
{
    /// <summary>
    /// Returns null when nothing is stored under the token; callers must treat that as no
    /// checkpoint rather than an empty record.
    /// </summary>
    ValueTask<byte[]?> ReadAsync(string token, CancellationToken cancellationToken);
    /// <summary>
    /// The revision travels with the record so the host can keep writes for one token versioned.
    /// </summary>
    ValueTask WriteAsync(
        string token,
        long revision,
        ReadOnlyMemory<byte> @record,
        CancellationToken cancellationToken);
    /// <summary>
    /// Invalidation targets one token only; other processes' checkpoints remain.
    /// </summary>
    ValueTask InvalidateAsync(string token, CancellationToken cancellationToken);
}
