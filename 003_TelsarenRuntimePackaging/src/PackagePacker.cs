/*
 * Turns a pack input into a package archive by validating the manifest template, reading and
 * hashing each payload file from disk, checking the API metadata and runtime descriptor against
 * the manifest and payload, and cross-checking each dependency archive. Failures found by these
 * checks are thrown as a PluginContractException holding one error diagnostic, whose OBP code
 * names the kind of failure. Once every check passes, Pack fills in the manifest's payload and
 * dependency-archive lists and round-trips the canonical manifest JSON. It then gathers the three
 * metadata documents, the payload files and the dependency archives into one entry list.
 * WriteDeterministicZip sorts that list by ordinal path and writes every entry with the same
 * compression level and timestamp, and the archive and API hashes are returned alongside the
 * bytes.
 */
using System.IO.Compression;
using System.Text;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// The deterministic producer (OBP-0006). The one component that decides ordering and hashes:
/// it inventories the supplied build outputs in ordinal path order, computes every SHA-256
/// through Telsaren.Runtime.Abstractions.Hashing, writes the manifest, and produces
/// byte-for-byte identical archives for identical inputs and metadata.
/// </summary>
public static class PackagePacker
{
    /// <summary>
    /// Builds an archive. Validation order (first failure wins): manifest identity → payload
    /// paths and limits → API metadata → runtime descriptor (which references every payload
    /// file's hash) → dependency archives.
    /// </summary>
    public static PackedPackageArchive Pack(PackagePackInput input)
    {
        // A null input fails with ArgumentNullException rather than a contract diagnostic, while a
        // missing manifest is reported as OBP6014.
        ArgumentNullException.ThrowIfNull(input);
        var manifestTemplate = input.Manifest
            ?? throw FailPack("The pack input must carry a manifest.");

        if (!PackageId.IsValid(manifestTemplate.PackageId.Value) ||
            !SemanticVersion.IsValid(manifestTemplate.Version.Value))
        {
            throw FailPack("The pack input manifest must declare a valid package identifier and exact SemVer 2.0 version.");
        }

        // The template must arrive with empty Payload and DependencyArchives lists, because both
        // are replaced below with inventories computed from the supplied files.
        if (manifestTemplate.Payload.Count > 0 || manifestTemplate.DependencyArchives.Count > 0)
        {
            throw FailPack("The pack input manifest must not declare payload or dependency-archive entries; the packer computes the inventory from the supplied files.");
        }

        // The order of these calls is the validation order: the payload must be collected first
        // because ValidateRuntime looks up descriptor paths and hashes in it, and the API JSON
        // must exist first because the descriptor's API hash is checked against it.
        var payload = CollectPayload(input);
        var apiJson = ValidateApi(manifestTemplate, input.Api);
        var runtimeJson = ValidateRuntime(manifestTemplate, input.Runtime, payload, apiJson);
        var dependencyArchives = CollectDependencyArchives(manifestTemplate, input.DependencyArchives);

        // The `with` copy keeps every other template field. The manifest lists payload sorted by
        // ordinal path, while the local payload list stays in supply order; the archive's entry
        // order is fixed later by WriteDeterministicZip.
        var manifest = manifestTemplate with
        {
            Payload = payload.OrderBy(p => p.Path, StringComparer.Ordinal).Select(p => new PackagePayloadEntry
            {
                Path = p.Path,
                Sha256 = p.Sha256,
                SizeBytes = p.SizeBytes,
                Role = p.Role
            }).ToList(),
            DependencyArchives = dependencyArchives
        };

        var manifestJson = manifest.ToCanonicalJson();
        // Round-trip through the manifest parser so an invalid manifest fails before anything is written.
        PackageManifest.FromJson(manifestJson);

        // The three metadata documents sit at fixed entry names. Encoding.UTF8.GetBytes writes no
        // byte-order mark, so the entry bytes are exactly the canonical JSON text.
        var entries = new List<(string Path, byte[] Content)>
        {
            ("telsaren-package.json", Encoding.UTF8.GetBytes(manifestJson)),
            ("api/telsaren-api.json", Encoding.UTF8.GetBytes(apiJson)),
            ("runtime/telsaren-runtime.json", Encoding.UTF8.GetBytes(runtimeJson))
        };

        entries.AddRange(payload.Select(p => (p.Path, p.Content)));
        // Each dependency archive is stored under its validated FileName, which
        // CollectDependencyArchives already required to be a safe path ending in '.objopackage'.
        entries.AddRange(dependencyArchives.Select(a =>
            (a.FileName, EmbeddedArchiveBytes(a, input.DependencyArchives))));

        var bytes = WriteDeterministicZip(entries);

        // ApiSha256 is computed with the same call over the same apiJson string that
        // ValidateRuntime compared against the descriptor's declared API hash.
        return new PackedPackageArchive
        {
            Bytes = bytes,
            ArchiveSha256 = Hashing.Sha256Hex(bytes),
            Manifest = manifest,
            Api = input.Api,
            Runtime = input.Runtime,
            ApiSha256 = Hashing.Sha256Hex(apiJson)
        };
    }

    /// <summary>
    /// Enumerates and validates the payload sources, in the supplied order with ordinal
    /// duplicate detection. Per-entry and total limits are checked after each read.
    /// </summary>
    private static List<(string Path, string Role, byte[] Content, string Sha256, long SizeBytes)>
        CollectPayload(PackagePackInput input)
    {
        // The entry count is checked before any source file is read, so an oversized input fails
        // without disk access.
        if (input.Payload.Count > 4096)
        {
            throw FailLimit(
                $"The pack input declares {input.Payload.Count} payload entries; the limit is {4096}.");
        }

        var payload = new List<(string Path, string Role, byte[] Content, string Sha256, long SizeBytes)>();
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        long totalSize = 0;

        foreach (var source in input.Payload)
        {
            if (!ContractPaths.IsValid(source.Path))
            {
                throw FailEntry("OBP6002", $"Payload path '{source.Path}' is not a safe package-relative archive entry name.");
            }

            if (!PayloadRoles.IsKnown(source.Role))
            {
                throw FailPack($"Payload entry '{source.Path}' declares unknown role '{source.Role}'.");
            }

            // Duplicate detection is ordinal, so 'a.dll' and 'A.dll' count as two distinct paths.
            if (!seenPaths.Add(source.Path))
            {
                throw FailPack($"Payload path '{source.Path}' is supplied more than once.");
            }

            // This enforces the role's directory: managed files must sit under
            // runtimes/<rid>/managed/, and native files under runtimes/<rid>/native/ for a RID
            // other than 'any'. A violation fails with OBP6013.
            PayloadLayout.Validate(source.Path, source.Role);

            if (!File.Exists(source.SourcePath))
            {
                throw FailPack($"Payload source file '{source.SourcePath}' does not exist.");
            }

            var content = File.ReadAllBytes(source.SourcePath);

            // The whole file is read before its size is checked. The limit is inclusive: exactly
            // 536870912 bytes (512 MiB) passes, and one byte more fails.
            if (content.LongLength > 536870912L)
            {
                throw FailLimit(
                    $"Payload entry '{source.Path}' is {content.LongLength} bytes; the limit is {536870912L}.");
            }

            totalSize += content.LongLength;
            // The running total is checked after each file. For example, four 512 MiB files reach
            // exactly 2147483648 bytes and pass, and a fifth non-empty file then fails.
            if (totalSize > 2147483648L)
            {
                throw FailLimit($"The pack payload exceeds the {2147483648L}-byte total limit.");
            }

            payload.Add((source.Path, source.Role, content, Hashing.Sha256Hex(content), content.LongLength));
        }

        return payload;
    }

    /// <summary>
    /// The canonical API JSON must round-trip through the API parser, and identity must match.
    /// </summary>
    private static string ValidateApi(PackageManifest manifest, ApiMetadata api)
    {
        ArgumentNullException.ThrowIfNull(api);

        // Both the package id and the version must match the manifest, so a descriptor for the
        // same id at another version is rejected.
        if (api.PackageId != manifest.PackageId || api.Version != manifest.Version)
        {
            throw FailContract(
                $"The API metadata identity {api.PackageId} {api.Version} does not match the manifest identity {manifest.PackageId} {manifest.Version}.");
        }

        var json = api.ToCanonicalJson();
        // The parse result is discarded; the call exists only so that JSON the parser rejects
        // fails here, before the hash is taken from it.
        ApiMetadata.FromJson(json);
        return json;
    }

    /// <summary>
    /// The descriptor's identity, hashes, and SDK version must agree with the input, and every
    /// file the descriptor locates must be a supplied payload entry carrying exactly the
    /// declared hash and role (managed assemblies and entry assemblies are role managed,
    /// native assets are role native).
    /// </summary>
    private static string ValidateRuntime(
        PackageManifest manifest,
        RuntimeDescriptor runtime,
        List<(string Path, string Role, byte[] Content, string Sha256, long SizeBytes)> payload,
        string apiJson)
    {
        ArgumentNullException.ThrowIfNull(runtime);

        if (runtime.PackageId != manifest.PackageId || runtime.Version != manifest.Version)
        {
            throw FailContract(
                $"The runtime descriptor identity {runtime.PackageId} {runtime.Version} does not match the manifest identity {manifest.PackageId} {manifest.Version}.");
        }

        var apiSha = Hashing.Sha256Hex(apiJson);
        // Hashes are compared ordinally, so the hex text must match exactly, letter case included.
        if (!string.Equals(runtime.ApiSha256, apiSha, StringComparison.Ordinal))
        {
            throw FailContract($"The runtime descriptor declares API hash {runtime.ApiSha256}, but the API metadata hashes to {apiSha}.");
        }

        if (!string.Equals(runtime.SdkVersion, manifest.SdkVersion, StringComparison.Ordinal))
        {
            throw FailContract($"The runtime descriptor SDK version '{runtime.SdkVersion}' does not match the manifest SDK version '{manifest.SdkVersion}'.");
        }

        // ToDictionary cannot meet a duplicate key here, because CollectPayload already rejected
        // repeated paths with the same ordinal comparer.
        var payloadByPath = payload.ToDictionary(p => p.Path, StringComparer.Ordinal);

        if (runtime.Managed is not null)
        {
            // For the entry assembly, this checks only that it is present with role 'managed'; its
            // hash is compared only when the descriptor also lists it among the assemblies
            // enumerated below.
            if (!payloadByPath.TryGetValue(runtime.Managed.EntryAssembly, out var entryFile) || entryFile.Role != "managed")
            {
                throw FailContract(
                    $"The runtime descriptor entry assembly '{runtime.Managed.EntryAssembly}' is not a declared managed payload entry.");
            }
        }

        // Each listed asset must be supplied, must carry the declared hash, and must have the role
        // matching its kind, checked in that order.
        foreach (var (asset, isNative) in EnumerateDescriptorAssemblies(runtime))
        {
            if (!payloadByPath.TryGetValue(asset.Path, out var file))
            {
                throw FailContract(
                    $"The runtime descriptor references payload path '{asset.Path}', which the pack input does not supply.");
            }

            if (!string.Equals(file.Sha256, asset.Sha256, StringComparison.Ordinal))
            {
                throw FailContract(
                    $"The runtime descriptor declares hash {asset.Sha256} for '{asset.Path}', " +
                    $"but the payload file hashes to {file.Sha256}.");
            }

            if (isNative && file.Role != "native")
            {
                throw FailContract(
                    $"The runtime descriptor declares '{asset.Path}' as a native asset, but its payload role is '{file.Role}'.");
            }

            if (!isNative && file.Role != "managed")
            {
                throw FailContract(
                    $"The runtime descriptor declares '{asset.Path}' as a managed assembly, but its payload role is '{file.Role}'.");
            }
        }

        var json = runtime.ToCanonicalJson();
        RuntimeDescriptor.FromJson(json);
        return json;
    }

    /// <summary>
    /// Dependency archive entries: file name safe and ending in the package archive suffix,
    /// identity unique among themselves and distinct from the packed package itself, each
    /// archive read and validated, and checked against a matching manifest dependency
    /// (archive hash and API hash).
    /// </summary>
    private static List<DependencyArchiveEntry> CollectDependencyArchives(
        PackageManifest manifest,
        IReadOnlyList<PackageDependencyArchiveSource> sources)
    {
        // The count limit is checked before any dependency archive is read from disk.
        if (sources.Count > 32)
        {
            throw FailLimit(
                $"The pack input carries {sources.Count} dependency archives; the limit is {32}.");
        }

        var entries = new List<DependencyArchiveEntry>();
        var fileNames = new HashSet<string>(StringComparer.Ordinal);
        var identities = new HashSet<string>(StringComparer.Ordinal);
        // One accounting instance is shared by every dependency archive read in this call.
        var accounting = new ImportAccounting();

        foreach (var source in sources)
        {
            // The suffix comparison is ordinal, so a name ending in '.OBJOPACKAGE' is rejected.
            if (!ContractPaths.IsValid(source.FileName) ||
                !source.FileName.EndsWith(".objopackage", StringComparison.Ordinal))
            {
                throw FailEntry(
                    "OBP6002",
                    $"Dependency archive file name '{source.FileName}' must be a safe package-relative path ending in " +
                    "'.objopackage'.");
            }

            if (!fileNames.Add(source.FileName))
            {
                throw FailPack($"Dependency archive file name '{source.FileName}' is supplied more than once.");
            }

            // The identity key joins id and version with '@'. Repeats are caught here, before the
            // identity itself is checked for validity.
            if (!identities.Add($"{source.PackageId}@{source.Version}"))
            {
                throw FailConflict($"Dependency archive identity {source.PackageId} {source.Version} is embedded more than once.");
            }

            if (!PackageId.IsValid(source.PackageId) || !SemanticVersion.IsValid(source.Version))
            {
                throw FailPack($"Dependency archive '{source.FileName}' declares invalid identity {source.PackageId} {source.Version}.");
            }

            if (string.Equals(source.PackageId, manifest.PackageId.Value, StringComparison.Ordinal) &&
                string.Equals(source.Version, manifest.Version.Value, StringComparison.Ordinal))
            {
                throw FailConflict($"Dependency archive '{source.FileName}' claims the packed package's own identity.");
            }

            if (!File.Exists(source.SourcePath))
            {
                throw FailPack($"Dependency archive source file '{source.SourcePath}' does not exist.");
            }

            var archiveBytes = File.ReadAllBytes(source.SourcePath);
            var archiveSha = Hashing.Sha256Hex(archiveBytes);

            // Each archive is fully parsed and validated by the archive reader, with a new empty
            // set passed for every archive.
            var parsed = PackageArchiveReader.Read(archiveBytes, accounting, new HashSet<string>());

            if (parsed.PackageId.Value != source.PackageId || parsed.Version.Value != source.Version)
            {
                throw FailContract(
                    $"Dependency archive '{source.FileName}' contains {parsed.PackageId} {parsed.Version}, " +
                    $"but is declared as {source.PackageId} {source.Version}.");
            }

            var dependency = manifest.Dependencies.FirstOrDefault(dep =>
                string.Equals(dep.PackageId, source.PackageId, StringComparison.Ordinal) &&
                string.Equals(dep.Version, source.Version, StringComparison.Ordinal));

            // When no manifest dependency matches, the archive is still embedded; only the parse
            // and identity checks above apply to it.
            if (dependency is not null)
            {
                if (!string.Equals(dependency.ArchiveSha256, archiveSha, StringComparison.Ordinal))
                {
                    throw FailContract(
                        $"Dependency {source.PackageId} {source.Version} declares archive hash {dependency.ArchiveSha256}, " +
                        $"but the embedded archive hashes to {archiveSha}.");
                }

                if (!string.Equals(dependency.ApiSha256, parsed.ApiSha256, StringComparison.Ordinal))
                {
                    throw FailContract(
                        $"Dependency {source.PackageId} {source.Version} declares API hash {dependency.ApiSha256}, " +
                        $"but the embedded archive's API hashes to {parsed.ApiSha256}.");
                }
            }

            entries.Add(new DependencyArchiveEntry
            {
                PackageId = source.PackageId,
                Version = source.Version,
                FileName = source.FileName,
                ArchiveSha256 = archiveSha
            });
        }

        // Ordering is by id and then version, both ordinal. For example, b 1.0.0 and a 2.0.0 come
        // out with a first, whatever order they were supplied in.
        return entries.OrderBy(a => a.PackageId, StringComparer.Ordinal)
            .ThenBy(a => a.Version, StringComparer.Ordinal)
            .ToList();
    }

    private static byte[] EmbeddedArchiveBytes(
        DependencyArchiveEntry entry,
        IReadOnlyList<PackageDependencyArchiveSource> sources)
    {
        // The entry was built from one of these sources, so a match exists and First does not
        // throw. The file is read again from SourcePath for embedding.
        var source = sources.First(s =>
            string.Equals(s.PackageId, entry.PackageId, StringComparison.Ordinal) &&
            string.Equals(s.Version, entry.Version, StringComparison.Ordinal) &&
            string.Equals(s.FileName, entry.FileName, StringComparison.Ordinal));

        return File.ReadAllBytes(source.SourcePath);
    }

    /// <summary>Every managed and native asset the descriptor names, tagged by kind.</summary>
    private static IEnumerable<(RuntimeAssembly Asset, bool IsNative)> EnumerateDescriptorAssemblies(RuntimeDescriptor runtime)
    {
        // The iterator is lazy. It yields shared assemblies, then private assemblies, then each
        // asset group's managed files followed by its native files, and it skips the managed
        // section when Managed is null.
        if (runtime.Managed is not null)
        {
            foreach (var shared in runtime.Managed.SharedAssemblies)
            {
                yield return (shared, false);
            }

            foreach (var privateAssembly in runtime.Managed.PrivateAssemblies)
            {
                yield return (privateAssembly, false);
            }
        }

        foreach (var assets in runtime.Assets)
        {
            foreach (var managed in assets.Managed)
            {
                yield return (managed, false);
            }

            foreach (var native in assets.Native)
            {
                yield return (native, true);
            }
        }
    }

    /// <summary>
    /// Writes the ordinal-sorted entry set with fixed compression and the archive layout's
    /// fixed timestamp, so the ZIP bytes are a pure function of the content.
    /// </summary>
    private static byte[] WriteDeterministicZip(List<(string Path, byte[] Content)> entries)
    {
        // Ordinal sorting fixes the order regardless of culture. For example, 'api/…' sorts before
        // 'runtime/…', which sorts before 'runtimes/…' ('/' is below 's'), and all of them come
        // before 'telsaren-package.json'.
        entries.Sort(static (a, b) => string.CompareOrdinal(a.Path, b.Path));

        using var memory = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the ZipArchive is disposed. Disposing the
        // archive is what writes the central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, content) in entries)
            {
                var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
                // Every entry gets the same timestamp from the archive layout, so the file time at
                // pack time never reaches the bytes.
                entry.LastWriteTime = PackageArchiveLayout.EntryTimestamp;
                using var stream = entry.Open();
                stream.Write(content, 0, content.Length);
            }
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Each helper returns rather than throws, so callers write 'throw FailX(...)'. The codes are
    /// OBP6014 for general pack errors, OBP6009 for contract mismatches, OBP6011 for limits and
    /// OBP6012 for identity conflicts.
    /// </summary>
    private static PluginContractException FailPack(string message) => ContractFailure("OBP6014", message);
    private static PluginContractException FailEntry(string code, string message) => ContractFailure(code, message);
    private static PluginContractException FailContract(string message) => ContractFailure("OBP6009", message);
    private static PluginContractException FailLimit(string message) => ContractFailure("OBP6011", message);
    private static PluginContractException FailConflict(string message) => ContractFailure("OBP6012", message);

    /// <summary>
    /// Every failure wraps exactly one diagnostic at Error severity.
    /// </summary>
    private static PluginContractException ContractFailure(string code, string message) =>
        new(new[] { new PluginDiagnostic(code, PluginDiagnosticSeverity.Error, message) });
}
