/*
 * An immutable record names an entry assembly and type, with shared and private assemblies listed
 * separately.
 */
using System.Collections.Generic;

namespace Telsaren.Runtime.Abstractions;

public sealed record RuntimeManagedEntry
{
    public required string EntryAssembly { get; init; }

    public required string EntryType { get; init; }

    /// <summary>
    /// Defaults to empty when not set.
    /// </summary>
    public IReadOnlyList<RuntimeAssembly> SharedAssemblies { get; init; } = [];

    public IReadOnlyList<RuntimeAssembly> PrivateAssemblies { get; init; } = [];
}
