using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// Immutable description of one payload file selected for packing: the file at
/// <see cref="SourcePath"/> whose identity inside the archive is <see cref="Path"/>.
/// </summary>
public sealed record PackagePayloadSource(string Path, string Role, string SourcePath);

/// <summary>
/// A declared dependency archive staged into the package from <see cref="SourcePath"/>.
/// </summary>
public sealed record PackageDependencyArchiveSource(
    string PackageId,
    string Version,
    string FileName,
    string SourcePath
);

/// <summary>
/// Everything the pack operation needs.
/// </summary>
public sealed record PackagePackInput
{
	public required PackageManifest Manifest { get; init; }

	public required ApiMetadata Api { get; init; }

	public required RuntimeDescriptor Runtime { get; init; }

	/// <summary>
	/// The payload files, one entry per declared payload item.
	/// </summary>
	public required IReadOnlyList<PackagePayloadSource> Payload { get; init; }

	/// <summary>
	/// Defaults to an empty list, so a package with no dependency archives can leave this unset,
	/// and readers see null only if null is assigned explicitly.
	/// </summary>
	public IReadOnlyList<PackageDependencyArchiveSource> DependencyArchives { get; init; } =
		System.Array.Empty<PackageDependencyArchiveSource>();
}

/// <summary>
/// The finished archive: its <see cref="Bytes"/> together with their hash and the
/// parsed manifest, API metadata and runtime descriptor.
/// </summary>
public sealed record PackedPackageArchive
{
	/// <summary>
	/// Record equality compares this array by reference, so two records holding equal bytes in
	/// separate arrays are not equal.
	/// </summary>
	public required byte[] Bytes { get; init; }
	public required string ArchiveSha256 { get; init; }
	public required PackageManifest Manifest { get; init; }
	public required ApiMetadata Api { get; init; }
	public required RuntimeDescriptor Runtime { get; init; }
	public required string ApiSha256 { get; init; }
}
