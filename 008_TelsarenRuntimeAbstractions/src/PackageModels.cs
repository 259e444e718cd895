/*
 * Immutable records describing a package's payload files, the packages it depends on, and the
 * archive files for those dependencies; every property is `required`, so each object initializer
 * must set all of them.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Runtime.Abstractions;

public sealed record PackagePayloadEntry
{
    public required string Path { get; init; }
    public required string Sha256 { get; init; }
    public required long SizeBytes { get; init; }
    public required string Role { get; init; }
}

public sealed record PackageDependency
{
    public required string PackageId { get; init; }
    public required string Version { get; init; }
    public required string ArchiveSha256 { get; init; }
    /// <summary>
    /// A dependency is pinned by two separate hashes, one for its archive and one for its API.
    /// </summary>
    public required string ApiSha256 { get; init; }
}

public sealed record DependencyArchiveEntry
{
    public required string PackageId { get; init; }
    public required string Version { get; init; }
    public required string FileName { get; init; }
    public required string ArchiveSha256 { get; init; }
}
