/*
 * Validates a package archive supplied as bytes or a file path and throws a
 * PluginContractException holding one error diagnostic at the first failed check; TryRead turns
 * that exception into a false result. The internal Read hashes the archive, rejects it if it is
 * one of its own ancestors, and returns a memoized result from the ImportAccounting shared across
 * one import. Otherwise it checks the entry count and structure, reads and canonicality-checks the
 * three required documents, cross-checks their identities and API hash, and records the identity.
 * It then verifies the payload, rejects undeclared entries and recurses into dependency archives,
 * registering the archive only after all of its dependencies pass.
 */
using System.Linq;
using System.Text;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// Static and deep validation of .telsaren package archives.
///
/// The static phase inspects container names, entry types and limits without extracting
/// archive content. The deep phase verifies documents, hashes, inventories and transitive
/// dependency archives. Every check is bounded and deterministic and fails on the first
/// problem with a contract diagnostic.
/// </summary>
public static class PackageArchiveReader
{
    /// <summary>
    /// The three required documents are looked up by exact ordinal name, and
    /// RejectUndeclaredEntries always allows them.
    /// </summary>
    private const string ManifestEntryPath = "telsaren-package.json";
    private const string ApiEntryPath = "api/telsaren-api.json";
    private const string RuntimeEntryPath = "runtime/telsaren-runtime.json";
    /// <summary>
    /// Checked against the full entry list before any single entry is inspected.
    /// </summary>
    private const int MaxZipEntries = 4136;
    /// <summary>
    /// 512 KiB, used for the manifest and the runtime descriptor; API metadata gets 16 MiB through
    /// MaxApiDocumentBytes.
    /// </summary>
    private const long MaxPackageDocumentBytes = 524288L;
    private const long MaxApiDocumentBytes = 16777216L;
    /// <summary>
    /// Declared uncompressed length over compressed length: an entry with 100 compressed bytes may
    /// declare at most 20000 uncompressed bytes.
    /// </summary>
    private const long MaxExpansionRatio = 200L;
    /// <summary>
    /// Bounds the sum of one archive's payload entries and also the read of each nested dependency
    /// archive; the import-wide total is enforced separately by ImportAccounting.
    /// </summary>
    private const long MaxArchivePayloadBytes = 2147483648L;

    /// <summary>Reads and validates an archive, returning the first contract failure as a thrown diagnostic.</summary>
    public static ValidatedPackageArchive Read(byte[] archiveBytes)
    {
        // A fresh accounting means memoization and limits cover only this archive and its
        // dependencies; null ancestors marks the top level.
        return Read(archiveBytes, new ImportAccounting(), ancestorHashes: null);
    }

    /// <summary>Reads and validates an archive from disk, returning the first contract failure as a thrown diagnostic.</summary>
    public static ValidatedPackageArchive Read(string path)
    {
        // The whole file is loaded before any check, and file I/O exceptions propagate unchanged
        // rather than as contract diagnostics.
        byte[] bytes = System.IO.File.ReadAllBytes(path);
        return Read(bytes, new ImportAccounting(), ancestorHashes: null);
    }

    /// <summary>Returns true and the validated archive when all checks pass; false and the diagnostics otherwise.</summary>
    public static bool TryRead(byte[] archiveBytes, out ValidatedPackageArchive? archive, out IReadOnlyList<PluginDiagnostic> diagnostics)
    {
        try
        {
            // Only PluginContractException is caught, so an ArgumentNullException for null bytes
            // still propagates.
            archive = Read(archiveBytes);
            diagnostics = Array.Empty<PluginDiagnostic>();
            return true;
        }
        catch (PluginContractException ex)
        {
            archive = null;
            // Failures built by ContractFailure carry exactly one error diagnostic.
            diagnostics = ex.Diagnostics;
            return false;
        }
    }

    /// <summary>
    /// Reads and validates an archive as part of a shared import. Archives already validated
    /// in this import are reused; an archive that embeds one of its ancestors is rejected.
    /// </summary>
    internal static ValidatedPackageArchive Read(
        byte[] archiveBytes,
        ImportAccounting accounting,
        HashSet<string>? ancestorHashes)
    {
        ArgumentNullException.ThrowIfNull(archiveBytes);
        if (archiveBytes.Length == 0)
        {
            throw ContractFailure("OBP6001", "The package archive is empty.");
        }

        // This hash of the complete archive bytes keys ancestry detection, memoization and the
        // identity consistency check.
        string archiveSha256 = Telsaren.Runtime.Abstractions.Hashing.Sha256Hex(archiveBytes);
        // Ancestors are only the hashes on the path from the top level down to this archive, so A
        // embedding B embedding A fails here, while the same archive under two siblings is simply
        // memoized.
        if (ancestorHashes is not null && ancestorHashes.Contains(archiveSha256))
        {
            throw ContractFailure(
                "OBP6012",
                $"Archive {archiveSha256} embeds itself or one of its ancestors.");
        }
        // A memo hit skips every later step, so a dependency that appears several times adds its
        // payload bytes and archive count only once.
        if (accounting.TryGetValidated(archiveSha256, out ValidatedPackageArchive? memoized))
        {
            return memoized!;
        }

        using System.IO.Compression.ZipArchive zip = OpenArchive(archiveBytes);
        // Materialized once and reused by every later pass over the entries.
        List<System.IO.Compression.ZipArchiveEntry> entries = zip.Entries.ToList();
        if (entries.Count > MaxZipEntries)
        {
            throw ContractFailure(
                "OBP6011",
                $"The archive contains {entries.Count} entries; the limit is {MaxZipEntries}.");
        }

        // Structure is checked from header data alone, before any entry content is decompressed.
        CheckEntryStructure(entries);

        // A missing document fails with OBP6007; an oversized one fails with the document-specific
        // code passed here.
        byte[] manifestBytes = ReadRequiredDocument(
            entries, ManifestEntryPath, MaxPackageDocumentBytes,
            "OBP1008", "The package manifest");
        byte[] apiBytes = ReadRequiredDocument(
            entries, ApiEntryPath, MaxApiDocumentBytes,
            "OBP2006", "The API metadata");
        byte[] runtimeBytes = ReadRequiredDocument(
            entries, RuntimeEntryPath, MaxPackageDocumentBytes,
            "OBP3004", "The runtime descriptor");

        PackageManifest manifest =
            PackageManifest.FromJson(System.Text.Encoding.UTF8.GetString(manifestBytes));
        // Parsing and re-serializing must reproduce the stored bytes exactly, so differing
        // whitespace, key order or escaping is rejected and each document has one byte form and
        // one hash.
        EnsureCanonical(manifestBytes, manifest.ToCanonicalJson(), "package manifest");

        ApiMetadata apiMetadata =
            ApiMetadata.FromJson(System.Text.Encoding.UTF8.GetString(apiBytes));
        EnsureCanonical(apiBytes, apiMetadata.ToCanonicalJson(), "API metadata");

        Telsaren.Runtime.Abstractions.RuntimeDescriptor runtimeDescriptor =
            Telsaren.Runtime.Abstractions.RuntimeDescriptor.FromJson(System.Text.Encoding.UTF8.GetString(runtimeBytes));
        EnsureCanonical(runtimeBytes, runtimeDescriptor.ToCanonicalJson(), "runtime descriptor");

        // All three documents must name the same package id and version as the manifest.
        if (apiMetadata.PackageId != manifest.PackageId || apiMetadata.Version != manifest.Version)
        {
            throw ContractFailure(
                "OBP6009",
                $"The API metadata identity {apiMetadata.PackageId} {apiMetadata.Version} does not match " +
                $"the manifest identity {manifest.PackageId} {manifest.Version}.");
        }

        if (runtimeDescriptor.PackageId != manifest.PackageId || runtimeDescriptor.Version != manifest.Version)
        {
            throw ContractFailure(
                "OBP6009",
                $"The runtime descriptor identity {runtimeDescriptor.PackageId} {runtimeDescriptor.Version} does not " +
                $"match the manifest identity {manifest.PackageId} {manifest.Version}.");
        }

        // After EnsureCanonical the stored bytes equal the canonical bytes, so this hash is the
        // hash of the canonical API document.
        string apiSha256 = Telsaren.Runtime.Abstractions.Hashing.Sha256Hex(apiBytes);
        if (!string.Equals(runtimeDescriptor.ApiSha256, apiSha256, StringComparison.Ordinal))
        {
            throw ContractFailure(
                "OBP6009",
                $"The runtime descriptor declares API hash {runtimeDescriptor.ApiSha256}, " +
                $"but the stored API metadata hashes to {apiSha256}.");
        }

        if (!string.Equals(runtimeDescriptor.SdkVersion, manifest.SdkVersion, StringComparison.Ordinal))
        {
            throw ContractFailure(
                "OBP6009",
                $"The runtime descriptor SDK version '{runtimeDescriptor.SdkVersion}' does not match the manifest " +
                $"SDK version '{manifest.SdkVersion}'.");
        }

        // Recorded before payload and dependencies are checked; two different archives claiming
        // the same id@version anywhere in the import fail with OBP6012.
        accounting.RegisterIdentity($"{manifest.PackageId.Value}@{manifest.Version.Value}", archiveSha256);

        // ToDictionary cannot hit a duplicate key here because CheckEntryStructure already
        // rejected names that are equal ignoring case.
        var entriesByName = entries.ToDictionary(e => e.FullName, StringComparer.Ordinal);

        // VerifyPayload ensures each declared entry exists and matches; RejectUndeclaredEntries
        // then ensures nothing beyond the inventory is present.
        VerifyPayload(manifest, entriesByName, accounting);
        RejectUndeclaredEntries(entries, manifest);

        List<ValidatedPackageArchive> dependencyArchives = ValidateDependencyArchives(
            manifest, entriesByName, accounting, ancestorHashes, archiveSha256);

        var archive = new ValidatedPackageArchive
        {
            Manifest = manifest,
            Api = apiMetadata,
            Runtime = runtimeDescriptor,
            ArchiveSha256 = archiveSha256,
            ApiSha256 = apiSha256,
            ArchiveBytes = archiveBytes,
            DependencyArchives = dependencyArchives,
        };
        // Registration happens after the dependencies, so counting is post-order; with a limit of
        // 33 an import may hold the top level plus 32 distinct nested archives.
        accounting.RegisterValidated(archive);
        return archive;
    }

    internal static System.IO.Compression.ZipArchive OpenArchive(byte[] bytes)
    {
        try
        {
            // The stream wraps the caller's array, and the caller owns and must dispose the
            // returned archive.
            return new System.IO.Compression.ZipArchive(new System.IO.MemoryStream(bytes), System.IO.Compression.ZipArchiveMode.Read);
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or ArgumentException)
        {
            // Only InvalidDataException and ArgumentException become OBP6001; other exception
            // types pass through.
            throw ContractFailure("OBP6001", "The package archive is not a readable ZIP archive: " + ex.Message);
        }
    }

    private static void CheckEntryStructure(List<System.IO.Compression.ZipArchiveEntry> entries)
    {
        // A case-insensitive set also rejects exact duplicate names, since those are equal
        // ignoring case as well.
        var seenCaseInsensitive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.IO.Compression.ZipArchiveEntry entry in entries)
        {
            string name = entry.FullName;
            // ZIP directory entries are recognized by a trailing slash.
            if (name.EndsWith('/'))
            {
                throw ContractFailure("OBP6002",
                    $"Archive entry '{name}' is a directory entry; archives contain regular files only.");
            }
            if (!ContractPaths.IsValid(name))
            {
                throw ContractFailure("OBP6002",
                    $"Archive entry name '{name}' is not a safe package-relative path.");
            }
            if (!seenCaseInsensitive.Add(name))
            {
                throw ContractFailure("OBP6003",
                    $"Archive entries '{name}' and an earlier entry differ only by letter case.");
            }
            if (IsForeignFileType(entry))
            {
                throw ContractFailure("OBP6004",
                    $"Archive entry '{name}' is not a regular file; links, devices and FIFOs are rejected.");
            }
            // Such an entry cannot be judged by the ratio test below, so it is rejected on its
            // own; an empty file with both lengths zero passes.
            if (entry.CompressedLength == 0 && entry.Length > 0)
            {
                throw ContractFailure("OBP6005",
                    $"Archive entry '{name}' declares {entry.Length} uncompressed bytes with no compressed data.");
            }
            // Multiplication avoids division by zero: 10 compressed bytes allow 2000, so a
            // declared 2001 fails. These are header values; actual reads are capped again later.
            if (entry.CompressedLength > 0
                && entry.Length > MaxExpansionRatio * entry.CompressedLength)
            {
                throw ContractFailure("OBP6005",
                    $"Archive entry '{name}' expands {entry.CompressedLength} compressed bytes to {entry.Length} bytes; " +
                    $"the maximum expansion ratio is {MaxExpansionRatio}.");
            }
        }
    }

    /// <summary>
    /// Detects FIFOs, devices and symlinks from the external Unix mode when the archive
    /// carries one; archives from non-Unix hosts typically do not, in which case the
    /// remaining entries are regular files by ZIP construction.
    /// </summary>
    private static bool IsForeignFileType(System.IO.Compression.ZipArchiveEntry entry)
    {
        // For archives made on Unix, the upper 16 bits of the external attributes hold the file
        // mode.
        int mode = (entry.ExternalAttributes >> 16) & 0xFFFF;
        // Zero means no Unix mode was recorded, and the entry is treated as a regular file.
        if (mode == 0)
        {
            return false;
        }
        const int fileTypeMask = 0xF000;
        const int regularFile = 0x8000;
        // A symlink mode 0xA1FF masks to 0xA000 and is foreign; 0x81A4 masks to 0x8000 and is
        // regular.
        return (mode & fileTypeMask) != regularFile;
    }

    private static byte[] ReadRequiredDocument(
        List<System.IO.Compression.ZipArchiveEntry> entries,
        string entryName,
        long maxBytes,
        string oversizeCode,
        string description)
    {
        var entry = entries.FirstOrDefault(e => string.Equals(e.FullName, entryName, StringComparison.Ordinal));
        if (entry is null)
        {
            throw ContractFailure("OBP6007", $"{description} document '{entryName}' is missing from the archive.");
        }
        return ReadEntryBytes(entry, maxBytes, oversizeCode, description);
    }

    internal static byte[] ReadEntryBytes(System.IO.Compression.ZipArchiveEntry entry, long maxBytes, string oversizeCode, string description)
    {
        try
        {
            using System.IO.Stream stream = entry.Open();
            using var buffer = new System.IO.MemoryStream();
            // Counting the bytes actually decompressed enforces the limit even when the header
            // length is wrong, and the buffer never holds more than maxBytes.
            byte[] chunk = new byte[8192];
            long total = 0;
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                total += read;
                // With maxBytes 524288, 64 full chunks exactly reach the limit; any further byte
                // throws before it is buffered.
                if (total > maxBytes)
                {
                    throw ContractFailure(oversizeCode, $"{description} entry '{entry.FullName}' exceeds its {maxBytes}-byte limit.");
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        catch (System.IO.InvalidDataException ex)
        {
            // Corrupt compressed data becomes OBP6001; the oversize failure thrown inside the try
            // is not an InvalidDataException and passes through unchanged.
            throw ContractFailure("OBP6001", $"{description} entry '{entry.FullName}' is not readable: " + ex.Message);
        }
    }

    private static void EnsureCanonical(byte[] storedBytes, string canonicalJson, string description)
    {
        // GetBytes emits no byte-order mark, so a stored document starting with one fails the
        // comparison.
        byte[] canonicalBytes = System.Text.Encoding.UTF8.GetBytes(canonicalJson);
        if (!storedBytes.AsSpan().SequenceEqual(canonicalBytes))
        {
            throw ContractFailure("OBP6010",
                $"The {description} is not stored as canonical JSON bytes.");
        }
    }

    private static void VerifyPayload(
        PackageManifest manifest,
        Dictionary<string, System.IO.Compression.ZipArchiveEntry> entriesByName,
        ImportAccounting accounting)
    {
        // Sums this archive's payload only; the import-wide total is added once at the end.
        long totalPayloadBytes = 0;
        foreach (Telsaren.Runtime.Abstractions.PackagePayloadEntry declared in manifest.Payload)
        {
            // PayloadLayout-governed placement (path and role).
            PayloadLayout.Validate(declared.Path, declared.Role);
            if (!entriesByName.TryGetValue(declared.Path, out System.IO.Compression.ZipArchiveEntry? entry))
            {
                throw ContractFailure("OBP6007",
                    $"Declared payload entry '{declared.Path}' is missing from the archive.");
            }

            // Read at most size+1 bytes so a lying size field fails before unbounded decompression.
            byte[] bytes = ReadEntryBytes(entry, declared.SizeBytes + 1, "OBP6011",
                $"Payload");
            // The read cap is one byte over the declared size, so with 100 declared, a 150-byte
            // entry stops at 101 with OBP6011, while an 80-byte entry reaches this check and fails
            // with OBP6008.
            if (bytes.Length != declared.SizeBytes)
            {
                throw ContractFailure("OBP6008",
                    $"Payload entry '{declared.Path}' is {bytes.Length} bytes but the manifest declares {declared.SizeBytes}.");
            }
            // Compared ordinally, so the manifest must use the same hex letter case that Sha256Hex
            // produces.
            string actualHash = Telsaren.Runtime.Abstractions.Hashing.Sha256Hex(bytes);
            if (!string.Equals(actualHash, declared.Sha256, StringComparison.Ordinal))
            {
                throw ContractFailure("OBP6008",
                    $"Payload entry '{declared.Path}' hashes to {actualHash} but the manifest declares {declared.Sha256}.");
            }
            totalPayloadBytes += bytes.Length;
        }

        // Checked after every entry has been read and hashed, then the same total is added to the
        // shared import total.
        if (totalPayloadBytes > MaxArchivePayloadBytes)
        {
            throw ContractFailure("OBP6011",
                $"The archive payload exceeds the {MaxArchivePayloadBytes}-byte total limit.");
        }
        accounting.AddPayloadBytes(totalPayloadBytes);
    }

    private static void RejectUndeclaredEntries(List<System.IO.Compression.ZipArchiveEntry> entries, Telsaren.Runtime.Abstractions.PackageManifest manifest)
    {
        // Only the three documents, declared payload paths and declared dependency file names may
        // appear in the archive.
        var allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            ManifestEntryPath,
            ApiEntryPath,
            RuntimeEntryPath,
        };
        foreach (var payload in manifest.Payload)
        {
            allowed.Add(payload.Path);
        }
        foreach (var dependency in manifest.DependencyArchives)
        {
            allowed.Add(dependency.FileName);
        }

        foreach (System.IO.Compression.ZipArchiveEntry entry in entries)
        {
            if (!allowed.Contains(entry.FullName))
            {
                throw ContractFailure("OBP6006",
                    $"Archive entry '{entry.FullName}' is not declared by the manifest inventory.");
            }
        }
    }

    private static List<ValidatedPackageArchive> ValidateDependencyArchives(
        Telsaren.Runtime.Abstractions.PackageManifest manifest,
        Dictionary<string, System.IO.Compression.ZipArchiveEntry> entriesByName,
        ImportAccounting accounting,
        HashSet<string>? ancestorHashes,
        string archiveSha256)
    {
        var result = new List<ValidatedPackageArchive>();
        foreach (Telsaren.Runtime.Abstractions.DependencyArchiveEntry dependency in manifest.DependencyArchives)
        {
            if (!entriesByName.TryGetValue(dependency.FileName, out System.IO.Compression.ZipArchiveEntry? entry))
            {
                throw ContractFailure("OBP6007",
                    $"Declared dependency archive '{dependency.FileName}' is missing from the archive.");
            }

            // A nested archive is read up to the per-archive payload limit; the nested
            // import enforces its own bounded reads.
            byte[] nestedBytes = ReadEntryBytes(entry, MaxArchivePayloadBytes,
                "OBP6011", "Dependency archive");
            // The declared hash must match before recursion, and it equals the hash the nested
            // Read computes for memoization and ancestry.
            string nestedHash = Telsaren.Runtime.Abstractions.Hashing.Sha256Hex(nestedBytes);
            if (!string.Equals(nestedHash, dependency.ArchiveSha256, StringComparison.Ordinal))
            {
                throw ContractFailure("OBP6008",
                    $"Dependency archive '{dependency.FileName}' hashes to {nestedHash} but the manifest declares {dependency.ArchiveSha256}.");
            }

            HashSet<string> childAncestors;
            // Each child gets its own copy of the ancestor chain, so siblings never count each
            // other as ancestors.
            if (ancestorHashes is null)
            {
                childAncestors = new HashSet<string> { archiveSha256 };
            }
            else
            {
                childAncestors = new HashSet<string>(ancestorHashes);
                childAncestors.Add(archiveSha256);
            }

            // The recursion shares the accounting, so limits and identity checks span the whole
            // tree and a repeated archive returns its memoized result.
            ValidatedPackageArchive nested = Read(nestedBytes, accounting, childAncestors);
            // The identity declared by the parent must equal the identity in the nested manifest.
            if (nested.PackageId.Value != dependency.PackageId || nested.Version.Value != dependency.Version)
            {
                throw ContractFailure("OBP6009",
                    $"Dependency archive '{dependency.FileName}' contains {nested.PackageId} {nested.Version}, " +
                    $"but is declared as {dependency.PackageId} {dependency.Version}.");
            }
            result.Add(nested);
        }

        // Sorting makes the order independent of manifest order; versions compare as ordinal
        // strings, so "10.0.0" sorts before "9.0.0".
        return result.OrderBy(a => a.PackageId.Value, StringComparer.Ordinal)
                    .ThenBy(a => a.Version.Value, StringComparer.Ordinal)
                    .ToList();
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so call sites write throw
    /// ContractFailure(...) and the compiler sees the path end.
    /// </summary>
    internal static PluginContractException ContractFailure(string code, string message)
    {
        return new PluginContractException(new[]
        {
            new PluginDiagnostic(code, PluginDiagnosticSeverity.Error, message),
        });
    }
}
