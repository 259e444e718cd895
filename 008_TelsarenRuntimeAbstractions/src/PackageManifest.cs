/*
 * Turns a plug-in package manifest from JSON text into a typed, checked record, and writes that
 * record back out as canonical JSON. FromJson parses the text and hands the root object to
 * FromElement. FromElement and its Read helpers check each known member and add every problem to
 * one shared DiagnosticBuilder, so all errors come back together in a single
 * PluginContractException rather than stopping at the first. Members the reader does not know are
 * kept in ExtensionFields. ToCanonicalJson writes them back after the known members, with the
 * lists sorted ordinally so the same manifest always gives the same text.
 */
namespace Telsaren.Runtime.Abstractions;

using System.Text.Json;

/// <summary>
/// The typed manifest of an Telsaren runtime plug-in package.
/// </summary>
public sealed record PackageManifest
{
    /// <summary>The <c>kind</c> value for a runtime plug-in package.</summary>
    public const string KindRuntime = "runtime";

    /// <summary>The contract schema identifier this manifest implements.</summary>
    public string Schema { get; init; } = "telsaren-package/1.0";

    /// <summary>The package identifier.</summary>
    public PackageId PackageId { get; init; }

    /// <summary>The package version (SemVer 2.0).</summary>
    public SemanticVersion Version { get; init; }

    /// <summary>The package kind. Only <see cref="KindRuntime"/> is defined today.</summary>
    public string Kind { get; init; } = KindRuntime;

    /// <summary>A human-readable display name.</summary>
    public string Name { get; init; } = "";

    /// <summary>An optional publisher name.</summary>
    public string? Publisher { get; init; }

    /// <summary>An optional short description.</summary>
    public string? Description { get; init; }

    /// <summary>Optional author names.</summary>
    public IReadOnlyList<string> Authors { get; init; } = [];

    /// <summary>An optional licence expression.</summary>
    public string? Licence { get; init; }

    /// <summary>An optional relative path of a licence file inside the package.</summary>
    public string? LicenceFile { get; init; }

    /// <summary>An optional project web page.</summary>
    public string? ProjectUrl { get; init; }

    /// <summary>The plugin namespace this package claims.</summary>
    public string Namespace { get; init; } = "";

    /// <summary>The SDK version the package was built against.</summary>
    public string SdkVersion { get; init; } = "1.1.0";

    /// <summary>The host families this plug-in works with.</summary>
    public IReadOnlyList<string> Hosts { get; init; } = PluginHosts.All;

    /// <summary>Capabilities the package requires of the engine.</summary>
    public IReadOnlyList<string> Capabilities { get; init; } = [];

    /// <summary>Runtime package dependencies.</summary>
    public IReadOnlyList<PackageDependency> Dependencies { get; init; } = [];

    /// <summary>
    /// Whole-package archives of dependencies carried along with the package.
    /// </summary>
    public IReadOnlyList<DependencyArchiveEntry> DependencyArchives { get; init; } = [];

    /// <summary>The hashed payload inventory.</summary>
    public IReadOnlyList<PackagePayloadEntry> Payload { get; init; } = [];

    /// <summary>Unknown manifest members, retained as read.</summary>
    public IReadOnlyDictionary<string, JsonElement> ExtensionFields { get; init; } =
        new Dictionary<string, JsonElement>();

    /// <summary>Parses a manifest document and validates it strictly.</summary>
    /// <exception cref="PluginContractException">The document is malformed or invalid.</exception>
    public static PackageManifest FromJson(string json)
    {
        // Problems are gathered here across the whole read instead of thrown one at a time, so a
        // caller sees the full list of faults in one exception.
        var diagnostics = new DiagnosticBuilder();
        JsonDocument document;

        // A JsonException from the parser becomes a single OBP1008 diagnostic, so callers of
        // FromJson only ever need to handle PluginContractException.
        try
        {
            document = CanonicalJson.ParseStrict(json, 524288L, "OBP1008");
        }
        catch (JsonException ex)
        {
            throw new PluginContractException(
                [new PluginDiagnostic("OBP1008", PluginDiagnosticSeverity.Error, "The package manifest is not valid JSON: " + ex.Message)]);
        }

        // The document is disposed as soon as FromElement returns or throws.
        using (document)
        {
            var manifest = FromElement(document.RootElement, diagnostics);
            diagnostics.ThrowIfErrors();
            return manifest;
        }
    }

    /// <summary>Tries to parse and validate a manifest document.</summary>
    public static bool TryFromJson(
        string json,
        out PackageManifest? manifest,
        out IReadOnlyList<PluginDiagnostic> diagnostics)
    {
        // On success, diagnostics comes from this fresh builder, which nothing here adds to. On a
        // contract failure it is exactly the list carried by the exception. Any other exception
        // type is not caught and reaches the caller.
        var builder = new DiagnosticBuilder();
        try
        {
            manifest = FromJson(json);
            diagnostics = builder.ToList();
            return true;
        }
        catch (PluginContractException ex)
        {
            manifest = null;
            diagnostics = ex.Diagnostics;
            return false;
        }
    }

    internal static PackageManifest FromElement(JsonElement root, DiagnosticBuilder diagnostics)
    {
        // A root that is not an object stops the read at once, because none of the member lookups
        // below could work on it.
        if (root.ValueKind != JsonValueKind.Object)
        {
            diagnostics.AddError("OBP1008", "The package manifest must be a JSON object.");
            diagnostics.ThrowIfErrors();
        }

        var reader = new RecordJsonReader(root, diagnostics, "OBP1002");

        // If schema is missing it defaults to the one supported value, so leaving it out is
        // accepted. Any other value, such as "telsaren-package/2.0", adds OBP1001, but reading
        // goes on so later problems are reported too.
        var schema = reader.GetOptionalString("schema") ?? "telsaren-package/1.0";
        if (schema != "telsaren-package/1.0")
        {
            diagnostics.AddError(
                "OBP1001",
                $"Manifest schema '{schema}' is not supported; this engine implements 'telsaren-package/1.0'.");
        }

        // The raw text is kept apart from the parsed identifier because it is used again below, as
        // the name fallback and for the namespace claim check, even when it fails to parse.
        var packageIdText = reader.GetRequiredString("packageId");
        var packageId = default(PackageId);
        // On failure packageId stays default; that value is never returned, because the error
        // makes the ThrowIfErrors call before the return throw.
        if (!PackageId.TryParse(packageIdText, out packageId, out var packageIdProblem))
        {
            diagnostics.AddError("OBP0001", packageIdProblem ?? "The package identifier is invalid.");
        }

        var versionText = reader.GetRequiredString("version");
        var version = default(SemanticVersion);
        if (!SemanticVersion.TryParse(versionText, out version, out var versionProblem))
        {
            diagnostics.AddError("OBP0002", versionProblem ?? "The version is invalid.");
        }

        // kind uses the same default-then-check pattern as schema: missing means runtime, and
        // anything else is rejected.
        var kind = reader.GetOptionalString("kind") ?? KindRuntime;
        if (kind != KindRuntime)
        {
            diagnostics.AddError(
                "OBP1004",
                $"Package kind '{kind}' is not supported; this engine implements '{KindRuntime}'.");
        }

        // A missing name falls back to the package identifier text. The 256 limit counts UTF-16
        // characters (string.Length), not bytes.
        var name = reader.GetOptionalString("name") ?? packageIdText;
        if (name.Length > 256)
        {
            diagnostics.AddError(
                "OBP1002",
                $"Field 'name' exceeds {256} characters.");
        }

        var publisher = reader.GetOptionalString("publisher");
        // A null publisher skips the length check and stays null in the result.
        if (publisher is not null && publisher.Length > 256)
        {
            diagnostics.AddError(
                "OBP1002",
                $"Field 'publisher' exceeds {256} characters.");
        }

        var description = reader.GetOptionalString("description");
        if (description is not null && description.Length > 2048)
        {
            diagnostics.AddError(
                "OBP1002",
                $"Field 'description' exceeds {2048} characters.");
        }

        var authors = reader.GetStringArray("authors");
        var licence = reader.GetOptionalString("licence");
        var licenceFile = reader.GetOptionalString("licenceFile");
        // Both null and an empty string skip the path check, so an empty licenceFile is accepted
        // and stored as it is.
        if (licenceFile is { Length: > 0 } && !ContractPaths.IsValid(licenceFile))
        {
            diagnostics.AddError(
                "OBP1007",
                "Field 'licenceFile' must be a safe package-relative path.");
        }

        var projectUrl = reader.GetOptionalString("projectUrl");

        var ns = reader.GetRequiredString("namespace");
        // The claim is checked against the raw packageId text, so an identifier that failed to
        // parse is still used here.
        if (!PluginNamespaces.IsClaimableBy(ns, packageIdText))
        {
            diagnostics.AddError(
                "OBP0004",
                PluginNamespaces.DescribeReservation(ns));
        }

        // A missing sdkVersion gets the same default as the property initializer, and that default
        // is then checked like any supplied value.
        var sdkVersion = reader.GetOptionalString("sdkVersion") ?? "1.1.0";
        if (!SemanticVersion.IsValid(sdkVersion))
        {
            diagnostics.AddError("OBP0002", "Field 'sdkVersion' must be a valid SemVer 2.0 version.");
        }

        // The helpers share the builder. The HasErrors checks inside their loops see errors from
        // any earlier field as well, so once any error exists, later entries are left out of their
        // lists. This does not change the outcome, because the ThrowIfErrors call after these
        // reads throws in that case.
        var hosts = ReadHosts(reader, diagnostics);
        var capabilities = ReadCapabilities(reader, diagnostics);
        var dependencies = ReadDependencies(reader, diagnostics);
        var dependencyArchives = ReadDependencyArchives(reader, diagnostics);
        var payload = ReadPayload(reader, diagnostics);

        // Every member read above must be listed here. A new field left off this list would also
        // be stored in ExtensionFields and written out a second time by ToCanonicalJson.
        var extensionFields = reader.ReadExtensionFields(
            [
                "schema", "packageId", "version", "kind", "name", "publisher", "description",
                "authors", "licence", "licenceFile", "projectUrl", "namespace",
                "sdkVersion", "hosts", "capabilities", "dependencies", "dependencyArchives", "payload",
            ]);

        // This is the single point where gathered errors are thrown, so the record is only built
        // when every check has passed.
        diagnostics.ThrowIfErrors();

        return new PackageManifest
        {
            Schema = schema,
            PackageId = packageId,
            Version = version,
            Kind = kind,
            Name = name,
            Publisher = publisher,
            Description = description,
            Authors = authors,
            Licence = licence,
            LicenceFile = licenceFile,
            ProjectUrl = projectUrl,
            Namespace = ns,
            SdkVersion = sdkVersion,
            Hosts = hosts,
            Capabilities = capabilities,
            Dependencies = dependencies,
            DependencyArchives = dependencyArchives,
            Payload = payload,
            ExtensionFields = extensionFields,
        };
    }

    private static IReadOnlyList<string> ReadHosts(RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var hosts = reader.GetStringArray("hosts");
        foreach (var host in hosts)
        {
            // Each unknown host adds its own OBP1005 error, and the message lists every known host
            // to help the author fix it.
            if (!PluginHosts.IsKnown(host))
            {
                diagnostics.AddError(
                    "OBP1005",
                    $"Host '{host}' is not supported; known hosts: {string.Join(", ", PluginHosts.All)}.");
            }
        }

        return hosts;
    }

    private static IReadOnlyList<string> ReadCapabilities(RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var capabilities = reader.GetStringArray("capabilities");
        foreach (var capability in capabilities)
        {
            // Capabilities must be members of PackageCapabilities.All. Each unsupported one is
            // reported separately under OBP1003.
            if (!PackageCapabilities.All.Contains(capability))
            {
                diagnostics.AddError(
                    "OBP1003",
                    $"Capability '{capability}' is required by this package but is not supported by this engine.");
            }
        }

        return capabilities;
    }

    private static IReadOnlyList<PackageDependency> ReadDependencies(RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var entries = reader.GetObjectArray("dependencies");
        // The count is checked before any entry is read. For example, 65 entries give one OBP1006
        // error and an empty list, and no entry is looked at.
        if (entries.Count > 64)
        {
            diagnostics.AddError(
                "OBP1006",
                $"The manifest declares {entries.Count} dependencies; the limit is {64}.");
            return [];
        }

        var result = new List<PackageDependency>();
        foreach (var element in entries)
        {
            // Each entry gets its own reader, which passes OBP1006 on to RecordJsonReader for that
            // entry.
            var entry = new RecordJsonReader(element, diagnostics, "OBP1006");
            var packageId = entry.GetRequiredString("packageId");
            if (!PackageId.IsValid(packageId))
            {
                diagnostics.AddError("OBP1006", $"Dependency '{packageId}' is not a valid package identifier.");
            }

            var version = entry.GetRequiredString("version");
            if (!SemanticVersion.IsValid(version))
            {
                diagnostics.AddError("OBP1006", $"Dependency version '{version}' is not a valid SemVer 2.0 version.");
            }

            // Both hashes are read even when the identifier or version is bad, so every problem in
            // an entry is reported in the same pass.
            var archiveHash = entry.GetRequiredHash("archiveSha256", "OBP1006");
            var apiHash = entry.GetRequiredHash("apiSha256", "OBP1006");
            // HasErrors covers the whole builder, not just this entry, so one bad dependency also
            // keeps every later dependency out of the list.
            if (diagnostics.HasErrors)
            {
                continue;
            }

            result.Add(new PackageDependency
            {
                PackageId = packageId,
                Version = version,
                ArchiveSha256 = archiveHash,
                ApiSha256 = apiHash,
            });
        }

        return result;
    }

    private static IReadOnlyList<DependencyArchiveEntry> ReadDependencyArchives(
        RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var entries = reader.GetObjectArray("dependencyArchives");
        // Dependency archives follow the same pattern as dependencies, with a limit of 32 and the
        // code OBP1009.
        if (entries.Count > 32)
        {
            diagnostics.AddError(
                "OBP1009",
                $"The manifest carries {entries.Count} dependency archives; the limit is {32}.");
            return [];
        }

        var result = new List<DependencyArchiveEntry>();
        foreach (var element in entries)
        {
            var entry = new RecordJsonReader(element, diagnostics, "OBP1009");
            var packageId = entry.GetRequiredString("packageId");
            if (!PackageId.IsValid(packageId))
            {
                diagnostics.AddError(
                    "OBP1009",
                    $"Dependency archive '{packageId}' is not a valid package identifier.");
            }

            var version = entry.GetRequiredString("version");
            if (!SemanticVersion.IsValid(version))
            {
                diagnostics.AddError(
                    "OBP1009",
                    $"Dependency archive version '{version}' is not a valid SemVer 2.0 version.");
            }

            var fileName = entry.GetRequiredString("fileName");
            // The suffix check is ordinal and case-sensitive, so "lib.OBJOPACKAGE" fails even if
            // it is a valid path.
            if (!ContractPaths.IsValid(fileName) || !fileName.EndsWith(".objopackage", StringComparison.Ordinal))
            {
                diagnostics.AddError(
                    "OBP1009",
                    $"Dependency archive file name '{fileName}' must be a safe package-relative path ending in '.objopackage'.");
            }

            var archiveHash = entry.GetRequiredHash("archiveSha256", "OBP1009");
            if (diagnostics.HasErrors)
            {
                continue;
            }

            result.Add(new DependencyArchiveEntry
            {
                PackageId = packageId,
                Version = version,
                FileName = fileName,
                ArchiveSha256 = archiveHash,
            });
        }

        return result;
    }

    private static IReadOnlyList<PackagePayloadEntry> ReadPayload(RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var entries = reader.GetObjectArray("payload");
        // A payload of 4097 entries gets one OBP1007 error and an empty list, with no entry read.
        if (entries.Count > 4096)
        {
            diagnostics.AddError(
                "OBP1007",
                $"The payload declares {entries.Count} entries; the limit is {4096}.");
            return [];
        }

        var result = new List<PackagePayloadEntry>();
        // Duplicates are found by ordinal comparison, so "a.dll" and "A.dll" count as different
        // paths.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in entries)
        {
            var entry = new RecordJsonReader(element, diagnostics, "OBP1007");
            var path = entry.GetRequiredString("path");
            // A bad path ends checking for this entry at once, so its hash, size and role are not
            // examined.
            if (!ContractPaths.IsValid(path))
            {
                diagnostics.AddError("OBP1007", $"Payload path '{path}' is not a safe package-relative path.");
                continue;
            }

            // The first entry with a path is the one kept as seen; each later copy is reported.
            if (!seen.Add(path))
            {
                diagnostics.AddError("OBP1007", $"Payload path '{path}' is declared more than once.");
                continue;
            }

            var sha256 = entry.GetRequiredHash("sha256", "OBP1007");

            var size = 0L;
            // size is read straight from the element rather than through the reader. The string
            // "10" fails the Number check, and 1.5 fails TryGetInt64, so both give the integer
            // error.
            if (!element.TryGetProperty("size", out var sizeElement)
                || sizeElement.ValueKind != JsonValueKind.Number
                || !sizeElement.TryGetInt64(out size))
            {
                diagnostics.AddError("OBP1007", $"Payload entry '{path}' must declare an integer 'size'.");
                continue;
            }

            // The range is inclusive: 0 and 536870912 pass, while -1 and 536870913 are rejected.
            if (size < 0 || size > 536870912L)
            {
                diagnostics.AddError("OBP1007", $"Payload entry '{path}' declares {size} bytes; the limit is {536870912L}.");
                continue;
            }

            var role = entry.GetRequiredString("role");
            // An unknown role is reported but does not skip the entry; the shared HasErrors check
            // below does that.
            if (!PayloadRoles.IsKnown(role))
            {
                diagnostics.AddError("OBP1007", $"Payload entry '{path}' declares unknown role '{role}'.");
            }

            if (diagnostics.HasErrors)
            {
                continue;
            }

            result.Add(new PackagePayloadEntry
            {
                Path = path,
                Sha256 = sha256,
                SizeBytes = size,
                Role = role,
            });
        }

        return result;
    }

    /// <summary>Serialises the manifest as canonical JSON.</summary>
    public string ToCanonicalJson()
    {
        var writer = new CanonicalObjectWriter();
        // schema, packageId, version, kind, namespace and sdkVersion are always written. The
        // fields written with the IfPresent calls are handed to those helpers to decide.
        writer.SetString("schema", Schema);
        writer.SetString("packageId", PackageId.Value);
        writer.SetString("version", Version.Value);
        writer.SetString("kind", Kind);
        writer.SetStringIfPresent("name", Name);
        writer.SetStringIfPresent("publisher", Publisher);
        writer.SetStringIfPresent("description", Description);
        writer.SetStringArrayIfPresent("authors", Authors);
        writer.SetStringIfPresent("licence", Licence);
        writer.SetStringIfPresent("licenceFile", LicenceFile);
        writer.SetStringIfPresent("projectUrl", ProjectUrl);
        writer.SetString("namespace", Namespace);
        writer.SetString("sdkVersion", SdkVersion);
        writer.SetStringArrayIfPresent("hosts", Hosts);
        writer.SetStringArrayIfPresent("capabilities", Capabilities);

        // Empty lists are left out entirely. The sort makes the output the same whatever the input
        // order was. Versions sort as plain ordinal text, not by SemVer precedence, so "1.10.0"
        // comes before "1.9.0".
        if (Dependencies.Count > 0)
        {
            var dependencies = Dependencies
                .OrderBy(d => d.PackageId, StringComparer.Ordinal)
                .ThenBy(d => d.Version, StringComparer.Ordinal)
                .Select(WriteDependency)
                .ToList();
            writer.SetObjectArray("dependencies", dependencies);
        }

        if (DependencyArchives.Count > 0)
        {
            var archives = DependencyArchives
                .OrderBy(a => a.PackageId, StringComparer.Ordinal)
                .ThenBy(a => a.Version, StringComparer.Ordinal)
                .Select(WriteDependencyArchive)
                .ToList();
            writer.SetObjectArray("dependencyArchives", archives);
        }

        if (Payload.Count > 0)
        {
            // Paths are unique after FromElement, so ordering by path alone gives a single fixed
            // order.
            var payload = Payload
                .OrderBy(p => p.Path, StringComparer.Ordinal)
                .Select(WritePayloadEntry)
                .ToList();
            writer.SetObjectArray("payload", payload);
        }

        // Unknown members that were kept on read are passed back to the writer here.
        writer.SetExtensionFields(ExtensionFields);
        return writer.ToCanonicalJson();
    }

    private static CanonicalObjectWriter WriteDependency(PackageDependency dependency)
    {
        var obj = new CanonicalObjectWriter();
        obj.SetString("packageId", dependency.PackageId);
        obj.SetString("version", dependency.Version);
        obj.SetString("archiveSha256", dependency.ArchiveSha256);
        obj.SetString("apiSha256", dependency.ApiSha256);
        return obj;
    }

    private static CanonicalObjectWriter WriteDependencyArchive(DependencyArchiveEntry entry)
    {
        var obj = new CanonicalObjectWriter();
        obj.SetString("packageId", entry.PackageId);
        obj.SetString("version", entry.Version);
        obj.SetString("fileName", entry.FileName);
        obj.SetString("archiveSha256", entry.ArchiveSha256);
        return obj;
    }

    private static CanonicalObjectWriter WritePayloadEntry(PackagePayloadEntry entry)
    {
        var obj = new CanonicalObjectWriter();
        obj.SetString("path", entry.Path);
        obj.SetString("sha256", entry.Sha256);
        // size is written as a JSON number, which matches the integer check in ReadPayload, so the
        // output can be parsed again.
        obj.SetInt("size", entry.SizeBytes);
        obj.SetString("role", entry.Role);
        return obj;
    }
}
