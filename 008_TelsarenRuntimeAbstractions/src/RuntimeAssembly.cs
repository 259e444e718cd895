/*
 * Immutable records list runtime files per runtime identifier, each file carrying a path, a
 * SHA-256 string and an optional version.
 */
using System.Collections.Generic;

namespace Telsaren.Runtime.Abstractions;

public sealed record RuntimeAssembly
{
    public required string Path { get; init; }

    public required string Sha256 { get; init; }

    public string? Version { get; init; }
}

public sealed record RuntimeRidAssets
{
    public required string Rid { get; init; }

    /// <summary>
    /// Both lists default to empty when not set.
    /// </summary>
    public IReadOnlyList<RuntimeAssembly> Managed { get; init; } = [];

    public IReadOnlyList<RuntimeAssembly> Native { get; init; } = [];

    public string? MinimumOsVersion { get; init; }
}
