/*
 * Reads and writes the solution lock, a JSON record with a schema string, a list of package
 * entries, and any other top-level properties kept as extension fields. FromJson parses strictly.
 * FromElement and ReadPackages then check each entry and collect the problems they find in one
 * DiagnosticBuilder, which is checked for errors before a SolutionLock is returned. TryFromJson
 * wraps the same path as a bool result. An accepted lock has its entries in strictly ascending
 * ordinal order by package ID. ToCanonicalJson goes the other way and sorts packages and
 * references, so the output order does not depend on how the lists were built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// One locked package. ReadPackages builds it only when the builder holds no errors after the ID,
/// version, hashes, path, storage, project IDs and dependency IDs have been checked.
/// </summary>
public sealed record LockPackage
{
    public required PackageId PackageId { get; init; }

    public required SemanticVersion Version { get; init; }

    public required string ArchiveSha256 { get; init; }

    public required string ApiSha256 { get; init; }

    public required string ArchivePath { get; init; }

    /// <summary>
    /// Defaults to "embedded", the same value ReadPackages assumes when storage is absent and
    /// WritePackage leaves out, so an omitted field round-trips unchanged.
    /// </summary>
    public string Storage { get; init; } = "embedded";

    public IReadOnlyList<string> DirectFor { get; init; } = Array.Empty<string>();

    public IReadOnlyList<LockReference> References { get; init; } = Array.Empty<LockReference>();

    /// <summary>
    /// Kept as raw strings. Each is checked with PackageId.IsValid on read but never parsed, and
    /// they are written back in stored order, not sorted.
    /// </summary>
    public IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();
}

public sealed record SolutionLock
{
    public string Schema { get; init; } = "telsaren-lock/1.0";

    public IReadOnlyList<LockPackage> Packages { get; init; } = Array.Empty<LockPackage>();

    /// <summary>
    /// Holds the top-level properties other than schema and packages, captured on read and written
    /// back by ToCanonicalJson.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> ExtensionFields { get; init; }
        = new Dictionary<string, JsonElement>();

    public static SolutionLock FromJson(string json)
    {
        var diagnostics = new DiagnosticBuilder();
        JsonDocument document;
        try
        {
            document = CanonicalJson.ParseStrict(
                json,
                PackageLimits.MaxRecordJsonBytes,
                "OBP1008");
        }
        catch (JsonException exception)
        {
            // A parse failure becomes a single OBP4005 diagnostic inside PluginContractException,
            // the exception type TryFromJson catches.
            throw new PluginContractException(new[]
            {
                new PluginDiagnostic(
                    "OBP4005",
                    PluginDiagnosticSeverity.Error,
                    "The solution lock is not valid JSON: " + exception.Message),
            });
        }

        // The document is disposed when FromElement returns or throws, so the whole lock is built
        // inside this block.
        using (document)
        {
            var lockRecord = FromElement(document.RootElement, diagnostics);
            diagnostics.ThrowIfErrors();
            return lockRecord;
        }
    }

    /// <summary>
    /// Returns false with the diagnostics of a PluginContractException instead of throwing it;
    /// exceptions of any other type still propagate.
    /// </summary>
    public static bool TryFromJson(
        string json,
        out SolutionLock? lockRecord,
        out IReadOnlyList<PluginDiagnostic> diagnostics)
    {
        try
        {
            lockRecord = FromJson(json);
            diagnostics = Array.Empty<PluginDiagnostic>();
            return true;
        }
        catch (PluginContractException exception)
        {
            lockRecord = null;
            diagnostics = exception.Diagnostics;
            return false;
        }
    }

    internal static SolutionLock FromElement(JsonElement root, DiagnosticBuilder diagnostics)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            diagnostics.AddError(
                "OBP4005",
                "The solution lock must be a JSON object.");
            // Stops at once when the root is not an object, rather than letting the property
            // reader below run against it.
            diagnostics.ThrowIfErrors();
        }

        var reader = new RecordJsonReader(root, diagnostics, "OBP4002");
        // A missing schema property is read as the supported version, so a lock without the field
        // is accepted.
        var schema = reader.GetOptionalString("schema") ?? "telsaren-lock/1.0";
        // An unknown schema is refused rather than read as if it were telsaren-lock/1.0.
        if (schema != "telsaren-lock/1.0")
        {
            diagnostics.AddError(
                "OBP4001",
                $"Solution lock schema '{schema}' is not supported; this engine implements '{"telsaren-lock/1.0"}'.");
        }

        // Packages are still read after a schema error, so their entry-level problems are added to
        // the same set of diagnostics.
        var packages = ReadPackages(reader, diagnostics);
        // The two known property names are excluded, so every other top-level property lands in
        // ExtensionFields.
        var extensionFields = reader.ReadExtensionFields(new[] { "schema", "packages" }.ToHashSet());
        diagnostics.ThrowIfErrors();
        return new SolutionLock
        {
            Schema = schema,
            Packages = packages,
            ExtensionFields = extensionFields,
        };
    }

    private static IReadOnlyList<LockPackage> ReadPackages(RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var elements = reader.GetObjectArray("packages");
        // Bounded before any per-entry validation work: a lock naming more
        // packages than the limit is rejected outright.
        if (elements.Count > PackageLimits.MaxGraphPackages)
        {
            diagnostics.AddError(
                "OBP4004",
                $"The lock declares {elements.Count} packages; the limit is {PackageLimits.MaxGraphPackages}.");
            return Array.Empty<LockPackage>();
        }

        var packages = new List<LockPackage>();
        string? previous = null;
        foreach (var element in elements)
        {
            // Failures in this entry are reported as OBP4004 unless a call names its own code, as
            // the hash reads do with OBP0003.
            var entry = new RecordJsonReader(element, diagnostics, "OBP4004");
            var id = entry.GetRequiredString("packageId");
            if (!PackageId.IsValid(id))
            {
                diagnostics.AddError(
                    "OBP4004",
                    $"Lock entry '{id}' is not a valid package identifier.");
                // An invalid ID or version skips the rest of this entry, so its later fields are
                // not checked and previous is not advanced.
                continue;
            }

            var version = entry.GetRequiredString("version");
            if (!SemanticVersion.IsValid(version))
            {
                diagnostics.AddError(
                    "OBP4004",
                    $"Lock entry '{id}' version '{version}' is not a valid SemVer 2.0 version.");
                continue;
            }

            var archiveSha256 = entry.GetRequiredHash("archiveSha256", "OBP0003");
            var apiSha256 = entry.GetRequiredHash("apiSha256", "OBP0003");
            var archivePath = entry.GetRequiredString("archivePath");
            // EndsWith is ordinal, so the suffix must match exactly, including case. A path
            // failure is recorded, but checking of the entry goes on.
            if (!ContractPaths.IsValid(archivePath) || !archivePath.EndsWith(".objopackage", StringComparison.Ordinal))
            {
                diagnostics.AddError("OBP4004",
                    $"Lock entry '{id}' archive path '{archivePath}' must be a safe solution-relative path ending in '{".objopackage"}'.");
            }
            var storage = entry.GetOptionalString("storage") ?? "embedded";
            if (!LockPackageStorage.IsKnown(storage))
                diagnostics.AddError("OBP4004", $"Lock entry '{id}' storage '{storage}' is not supported.");
            var directFor = entry.GetStringArray("directFor");
            foreach (var projectId in directFor)
            {
                if (!IsValidProjectId(projectId))
                    diagnostics.AddError("OBP4004", $"Project identifier '{projectId}' is invalid.");
            }
            var references = new List<LockReference>();
            foreach (var referenceElement in entry.GetObjectArray("references"))
            {
                var reference = new RecordJsonReader(
                    referenceElement, diagnostics, "OBP4004");
                var projectId = reference.GetRequiredString("projectId");
                if (!IsValidProjectId(projectId))
                {
                    diagnostics.AddError(
                        "OBP4004",
                        $"Project identifier '{projectId}' is invalid.");
                    // A bad reference is dropped with an error, while later references of the same
                    // entry are still read.
                    continue;
                }

                var scope = reference.GetRequiredString("scope");
                if (!LockReferenceScopes.IsKnown(scope))
                {
                    diagnostics.AddError(
                        "OBP4004",
                        $"Reference scope '{scope}' on '{id}' is not supported.");
                    continue;
                }

                references.Add(new LockReference
                {
                    ProjectId = projectId,
                    Scope = scope,
                });
            }

            var dependencies = entry.GetStringArray("dependencies");
            foreach (var dependency in dependencies)
            {
                if (!PackageId.IsValid(dependency))
                {
                    diagnostics.AddError(
                        "OBP4004",
                        $"Dependency '{dependency}' of '{id}' is not a valid package identifier.");
                }
            }

            // HasErrors covers the whole builder, not just this entry. After the first error
            // anywhere, including an unsupported schema, no later entry is added or order-checked.
            if (diagnostics.HasErrors)
            {
                continue;
            }

            // Ordinal comparison keeps the order deterministic; a culture-sensitive
            // compare could reorder package IDs between machines.
            if (previous is not null && string.CompareOrdinal(previous, id) >= 0)
            {
                diagnostics.AddError(
                    "OBP4003",
                    $"Lock entries must be canonically ordered by package ID; '{id}' follows '{previous}'.");
            }

            // Advanced even after an ordering error, so with a, c, b, d only b is reported: d is
            // compared with b and passes.
            previous = id;
            packages.Add(new LockPackage
            {
                PackageId = PackageId.Parse(id),
                Version = SemanticVersion.Parse(version),
                ArchiveSha256 = archiveSha256,
                ApiSha256 = apiSha256,
                ArchivePath = archivePath,
                Storage = storage,
                DirectFor = directFor,
                References = references,
                Dependencies = dependencies,
            });
        }

        return packages;
    }

    private static bool IsValidProjectId(string projectId)
    {
        // Length counts UTF-16 code units, so at most 256 of them are allowed.
        if (string.IsNullOrEmpty(projectId)
            || projectId.Length > PackageLimits.MaxDisplayNameLength)
        {
            return false;
        }

        // Rejects C0 control characters below U+0020 and DEL. "App\tCore" fails on the tab
        // (U+0009), while non-ASCII letters pass.
        return !projectId.Any(static c => c < ' ' || c == 0x7f);
    }

    public string ToCanonicalJson()
    {
        var record = new CanonicalObjectWriter();
        record.SetString("schema", Schema);
        // Sorting here means a SolutionLock built in code with packages in any order still
        // serialises in the ordinal order FromJson requires.
        record.SetObjectArray(
            "packages",
            Packages
                .OrderBy(static p => p.PackageId.Value, StringComparer.Ordinal)
                .Select(WritePackage)
                .ToList());
        record.SetExtensionFields(ExtensionFields);
        return record.ToCanonicalJson();
    }

    private static CanonicalObjectWriter WritePackage(LockPackage package)
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("packageId", package.PackageId.Value);
        writer.SetString("version", package.Version.Value);
        writer.SetString("archiveSha256", package.ArchiveSha256);
        writer.SetString("apiSha256", package.ApiSha256);
        writer.SetString("archivePath", package.ArchivePath);
        // Leaving out the default keeps the output identical to a lock that never had the field.
        if (package.Storage != "embedded") writer.SetString("storage", package.Storage);
        writer.SetStringArrayIfPresent("directFor", package.DirectFor);
        if (package.References.Count > 0)
        {
            // Sorted by project ID, then by scope, so references sharing a project ID still get a
            // fixed order.
            writer.SetObjectArray(
                "references",
                package.References
                    .OrderBy(static r => r.ProjectId, StringComparer.Ordinal)
                    .ThenBy(static r => r.Scope, StringComparer.Ordinal)
                    .Select(WriteReference)
                    .ToList());
        }

        // Unlike references, dependencies and directFor are written in their stored order.
        writer.SetStringArrayIfPresent("dependencies", package.Dependencies);
        return writer;
    }

    private static CanonicalObjectWriter WriteReference(LockReference reference)
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("projectId", reference.ProjectId);
        writer.SetString("scope", reference.Scope);
        return writer;
    }
}
