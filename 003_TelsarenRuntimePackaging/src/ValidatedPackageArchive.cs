using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// A package archive that passed both the static and the deep validation phase, together
/// with the normalized metadata it contains.
/// </summary>
public sealed record ValidatedPackageArchive
{
    /// <summary>
    /// Per-entry read cap for ReadPayloadBytes: 536870912 bytes is 512 MiB. Import already held
    /// each payload to its declared size, so this cap only bounds the re-read.
    /// </summary>
    private const long MaxPayloadEntryBytes = 536870912L;

    /// <summary>The package manifest (raw bytes are canonical JSON, verified at import).</summary>
    public required PackageManifest Manifest { get; init; }

    /// <summary>The API metadata document.</summary>
    public required ApiMetadata Api { get; init; }

    /// <summary>The runtime descriptor document.</summary>
    public required RuntimeDescriptor Runtime { get; init; }

    /// <summary>Hex SHA-256 of the whole archive.</summary>
    public required string ArchiveSha256 { get; init; }

    /// <summary>Hex SHA-256 of the canonical API metadata document bytes.</summary>
    public required string ApiSha256 { get; init; }

    /// <summary>
    /// The raw bytes of the validated archive itself.
    /// </summary>
    public required byte[] ArchiveBytes { get; init; }

    /// <summary>Validated dependency archives, ordered by package id and version.</summary>
    public required IReadOnlyList<ValidatedPackageArchive> DependencyArchives { get; init; }

    public PackageId PackageId => Manifest.PackageId;

    public SemanticVersion Version => Manifest.Version;

    /// <summary>
    /// Returns the bytes of a payload entry declared by the manifest, or null when the
    /// manifest does not declare it. Payload bytes were already hashed against
    /// <see cref="PackagePayloadEntry.Sha256"/> at import time.
    /// </summary>
    public byte[] ReadPayloadBytes(string payloadPath)
    {
        // The match is ordinal, so callers must pass the path exactly as the manifest spells it,
        // including letter case.
        PackagePayloadEntry? entry = Manifest.Payload.FirstOrDefault(p => string.Equals(p.Path, payloadPath, StringComparison.Ordinal));
        if (entry is null)
        {
            // Despite the non-nullable return type, an undeclared path yields null, so callers
            // must test for it.
            return null!;
        }
        using System.IO.Compression.ZipArchive archive = PackageArchiveReader.OpenArchive(ArchiveBytes);
        // The archive is reopened from ArchiveBytes on every call and the entry is decompressed
        // again; nothing is cached between calls.
        System.IO.Compression.ZipArchiveEntry? zipEntry = archive.GetEntry(payloadPath);
        if (zipEntry is null)
        {
            throw PackageArchiveReader.ContractFailure(
                "OBP6007",
                $"Declared payload entry '{payloadPath}' is missing from the archive.");
        }
        // The hash is not checked again here; only the size cap applies.
        return PackageArchiveReader.ReadEntryBytes(
            zipEntry,
            MaxPayloadEntryBytes,
            "OBP6011",
            "Payload");
    }

    /// <summary>Exact "id@version" identity of this archive's top-level package.</summary>
    public string Identity => $"{PackageId.Value}@{Version.Value}";
}
