/*
 * Parses, validates and writes the runtime descriptor JSON that names a plugin package, its
 * managed entry point and its per-platform assembly files. FromJson parses the text strictly, then
 * FromElement walks the root object with RecordJsonReader and records every problem in one shared
 * DiagnosticBuilder, building the record only after ThrowIfErrors; TryFromJson runs the same path
 * but returns the diagnostics instead of throwing. ReadManaged, ReadAssets and ReadAssemblies all
 * write to that same builder, so an error anywhere changes what the nested readers keep.
 * ToCanonicalJson goes the other way: it sorts assembly lists by path and asset sets by RID and
 * leaves out empty lists, so descriptors that differ only in array order give the same text.
 */
using System.Text.Json;

namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Immutable representation of an Telsaren runtime descriptor.
/// </summary>
public sealed record RuntimeDescriptor
{
    /// <summary>
    /// Initializes a new instance with empty collection defaults.
    /// </summary>
    public RuntimeDescriptor()
    {
        // These defaults match the values FromElement falls back to when "schema" or "sdkVersion"
        // is absent, so a descriptor built in code and one read from JSON without those fields
        // agree.
        Schema = "telsaren-runtime/1.0";
        SdkVersion = "1.1.0";
        // FromElement always supplies this from the required "apiSha256" field, so the empty value
        // only remains on instances built directly in code.
        ApiSha256 = string.Empty;
        Assets = [];
        ExtensionFields = new Dictionary<string, JsonElement>();
    }

    /// <summary>Schema identifier, fixed to telsaren-runtime/1.0.</summary>
    public string Schema { get; init; }

    /// <summary>
    /// Plugin package identifier.
    /// </summary>
    public PackageId PackageId { get; init; }

    /// <summary>
    /// Plugin package version.
    /// </summary>
    public SemanticVersion Version { get; init; }

    /// <summary>
    /// SDK compatibility version.
    /// </summary>
    public string SdkVersion { get; init; }

    /// <summary>
    /// API surface SHA-256 digest.
    /// </summary>
    public string ApiSha256 { get; init; }

    /// <summary>
    /// Managed entry assembly/type information.
    /// </summary>
    public RuntimeManagedEntry? Managed { get; init; }

    /// <summary>
    /// Platform-specific managed and native asset sets.
    /// </summary>
    public IReadOnlyList<RuntimeRidAssets> Assets { get; init; }

    /// <summary>
    /// Extension field bag preserved for forward compatibility.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> ExtensionFields { get; init; }

    /// <summary>
    /// Read and validate a runtime descriptor from a JSON string.
    /// </summary>
    /// <param name="json">JSON source text.</param>
    /// <returns>The validated descriptor.</returns>
    public static RuntimeDescriptor FromJson(string json)
    {
        var diagnostics = new DiagnosticBuilder();
        JsonDocument document;
        try
        {
            // Only JsonException is turned into a diagnostic here. Any other exception type thrown
            // while parsing propagates as it is, and TryFromJson does not catch it either.
            document = CanonicalJson.ParseStrict(json, 524288L, "OBP1008");
        }
        catch (JsonException exception)
        {
            throw new PluginContractException(
                [
                    new PluginDiagnostic(
                        "OBP3004",
                        PluginDiagnosticSeverity.Error,
                        "The runtime descriptor is not valid JSON: " + exception.Message),
                ]);
        }

        // JsonDocument rents pooled buffers, so it is disposed even when validation throws.
        // RootElement must not be used after this block.
        try
        {
            var descriptor = FromElement(document.RootElement, diagnostics);
            diagnostics.ThrowIfErrors();
            return descriptor;
        }
        finally
        {
            document.Dispose();
        }
    }

    /// <summary>
    /// Validates and parses a descriptor from canonical JSON without throwing.
    /// </summary>
    /// <param name="json">JSON descriptor text.</param>
    /// <param name="descriptor">Returned descriptor when parsing succeeds.</param>
    /// <param name="diagnostics">Returned diagnostics when parsing fails.</param>
    /// <returns><see langword="true"/> when the descriptor is valid; otherwise <see langword="false"/>.</returns>
    public static bool TryFromJson(
        string json,
        out RuntimeDescriptor? descriptor,
        out IReadOnlyList<PluginDiagnostic> diagnostics)
    {
        // Only PluginContractException is mapped to a false result. Any other exception still
        // escapes, so callers of the Try form are not fully shielded from throws.
        try
        {
            descriptor = FromJson(json);
            diagnostics = [];
            return true;
        }
        catch (PluginContractException exception)
        {
            descriptor = null;
            diagnostics = exception.Diagnostics;
            return false;
        }
    }

    internal static RuntimeDescriptor FromElement(
        JsonElement root,
        DiagnosticBuilder diagnostics)
    {
        // The check stops at once instead of collecting further errors, because every read below
        // assumes an object root.
        if (root.ValueKind != JsonValueKind.Object)
        {
            diagnostics.AddError("OBP3004", "The runtime descriptor must be a JSON object.");
            diagnostics.ThrowIfErrors();
        }

        // Errors from this reader are recorded in the shared builder and do not throw. Reading
        // continues, so several field problems can be reported from one call.
        var reader = new RecordJsonReader(root, diagnostics, "OBP3002");
        // A missing schema defaults to the only supported value, so omitting it is equivalent to
        // writing "telsaren-runtime/1.0".
        var schema = reader.GetOptionalString("schema")
            ?? "telsaren-runtime/1.0";
        // An explicit "schema" with any other value, such as "telsaren-runtime/2.0", is recorded
        // as OBP3001 but does not stop the other field checks.
        if (schema != "telsaren-runtime/1.0")
        {
            diagnostics.AddError(
                "OBP3001",
                $"Runtime descriptor schema '{schema}' is not supported; this engine implements 'telsaren-runtime/1.0'.");
        }

        // PackageId.Parse and SemanticVersion.Parse run only after ThrowIfErrors at the end. These
        // IsValid checks are what keep invalid text from reaching them.
        var packageId = reader.GetRequiredString("packageId");
        if (!Telsaren.Runtime.Abstractions.PackageId.IsValid(packageId))
        {
            diagnostics.AddError("OBP0001", $"Package identifier '{packageId}' is invalid.");
        }

        var version = reader.GetRequiredString("version");
        if (!SemanticVersion.IsValid(version))
        {
            diagnostics.AddError("OBP0002", $"Version '{version}' is invalid.");
        }

        // An absent "sdkVersion" becomes "1.1.0", which passes validation. A value that is present
        // but not SemVer, such as "1.1", is reported with the same OBP0002 code used for
        // "version".
        var sdkVersion = reader.GetOptionalString("sdkVersion")
            ?? "1.1.0";
        if (!SemanticVersion.IsValid(sdkVersion))
        {
            diagnostics.AddError("OBP0002", "Field 'sdkVersion' must be a valid SemVer 2.0 version.");
        }

        var apiSha = reader.GetRequiredHash("apiSha256", "OBP0003");

        // Both readers write to the same builder. Because ReadAssemblies and ReadAssets check the
        // builder-wide HasErrors, an earlier error such as a bad packageId also makes them drop
        // entries.
        var managed = ReadManaged(reader, diagnostics);
        var assets = ReadAssets(reader, diagnostics);

        // Names in this set are kept out of the extension bag. A new top-level field parsed above
        // but not added here would also be passed to ReadExtensionFields.
        var extensions = reader.ReadExtensionFields(
            new HashSet<string>
            {
                "schema",
                "packageId",
                "version",
                "sdkVersion",
                "apiSha256",
                "managed",
                "assets",
            });

        // This is the one point where errors collected from every field become a failure, which is
        // why the Parse calls can follow safely.
        diagnostics.ThrowIfErrors();

        return new RuntimeDescriptor
        {
            Schema = schema,
            PackageId = Telsaren.Runtime.Abstractions.PackageId.Parse(packageId),
            Version = SemanticVersion.Parse(version),
            SdkVersion = sdkVersion,
            ApiSha256 = apiSha,
            Managed = managed,
            Assets = assets,
            ExtensionFields = extensions,
        };
    }

    /// <summary>
    /// An absent "managed" property is allowed and gives a null entry, which ToCanonicalJson then
    /// leaves out. A present but non-object value is an error and also gives null.
    /// </summary>
    private static RuntimeManagedEntry? ReadManaged(
        RecordJsonReader reader,
        DiagnosticBuilder diagnostics)
    {
        if (!reader.RawHasProperty("managed"))
        {
            return null;
        }

        var managedElement = reader.RawProperty("managed");
        if (managedElement.ValueKind != JsonValueKind.Object)
        {
            diagnostics.AddError("OBP3002", "Field 'managed' must be an object.");
            return null;
        }

        var managedReader = new RecordJsonReader(managedElement, diagnostics, "OBP3002");
        var entryAssembly = managedReader.GetRequiredString("entryAssembly");
        if (!ContractPaths.IsValid(entryAssembly))
        {
            diagnostics.AddError(
                "OBP3003",
                $"Entry assembly path '{entryAssembly}' is not a safe package-relative path.");
        }

        var entryType = managedReader.GetRequiredString("entryType");
        if (!ApiMetadata.IsValidQualifiedName(entryType))
        {
            diagnostics.AddError(
                "OBP3003",
                $"Entry type '{entryType}' is not a valid qualified name.");
        }

        // Shared assemblies must each carry a non-empty version. Private ones may leave it out,
        // but if they include "version" it is checked the same way.
        var shared = ReadAssemblies(
            managedReader.RawPropertyOrEmpty("sharedAssemblies"),
            diagnostics,
            requireVersion: true);

        var isolated = ReadAssemblies(
            managedReader.RawPropertyOrEmpty("privateAssemblies"),
            diagnostics,
            requireVersion: false);

        return new RuntimeManagedEntry
        {
            EntryAssembly = entryAssembly,
            EntryType = entryType,
            SharedAssemblies = shared,
            PrivateAssemblies = isolated,
        };
    }

    /// <summary>
    /// Missing lists come in as a default JsonElement, whose ValueKind is Undefined, so an absent
    /// property reads as an empty list and no error is raised.
    /// </summary>
    private static IReadOnlyList<RuntimeAssembly> ReadAssemblies(
        JsonElement arrayElement,
        DiagnosticBuilder diagnostics,
        bool requireVersion)
    {
        if (arrayElement.ValueKind == JsonValueKind.Undefined)
        {
            return Array.Empty<RuntimeAssembly>();
        }

        if (arrayElement.ValueKind != JsonValueKind.Array)
        {
            diagnostics.AddError("OBP3003", "Assembly lists must be arrays.");
            return Array.Empty<RuntimeAssembly>();
        }

        var assemblies = new List<RuntimeAssembly>();
        foreach (var sub in arrayElement.EnumerateArray())
        {
            // A non-object entry is reported and skipped, while later entries are still read, so
            // one bad item does not hide errors in the rest.
            if (sub.ValueKind != JsonValueKind.Object)
            {
                diagnostics.AddError("OBP3003", "Assembly entries must be objects.");
                continue;
            }

            var reader = new RecordJsonReader(sub, diagnostics, "OBP3003");
            var path = reader.GetRequiredString("path");
            if (!ContractPaths.IsValid(path))
            {
                diagnostics.AddError("OBP3003", $"Assembly path '{path}' is not a safe package-relative path.");
            }

            var sha = reader.GetRequiredHash("sha256", "OBP0003");

            string? version = null;
            // The "version" property is read only when it is required or actually present. An
            // empty string counts as missing, so a private entry with "version": "" fails just as
            // a shared entry with no version does.
            if (requireVersion || sub.TryGetProperty("version", out _))
            {
                version = reader.GetOptionalString("version");
                if (string.IsNullOrEmpty(version))
                {
                    diagnostics.AddError("OBP3003", "Shared assemblies must declare their identity version.");
                }
            }

            // HasErrors covers the whole descriptor and not just this entry, so after any earlier
            // error no more entries are added. FromElement stops at ThrowIfErrors in that case, so
            // the shorter list is never used.
            if (diagnostics.HasErrors)
            {
                continue;
            }

            assemblies.Add(new RuntimeAssembly { Path = path, Sha256 = sha, Version = version });
        }

        return assemblies;
    }

    private static IReadOnlyList<RuntimeRidAssets> ReadAssets(
        RecordJsonReader reader,
        DiagnosticBuilder diagnostics)
    {
        var assetsElements = reader.GetObjectArray("assets");
        var rids = new HashSet<string>(StringComparer.Ordinal);
        var assetsList = new List<RuntimeRidAssets>();

        foreach (var element in assetsElements)
        {
            var assetReader = new RecordJsonReader(element, diagnostics, "OBP3003");
            var rid = assetReader.GetRequiredString("rid");

            // A RID must be 1 to 64 characters drawn from lowercase ASCII letters, digits, '.',
            // '_' and '-'. For example, "linux-x64" passes, while "Linux-x64" fails on 'L' and ""
            // fails on length.
            if (rid.Length is 0 or > 64 || rid.Any(c =>
                    !(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '_' or '-')))
            {
                diagnostics.AddError("OBP3005", $"Runtime identifier '{rid}' is malformed.");
                continue;
            }

            // The ordinal set catches repeats such as a second "linux-x64". Malformed RIDs never
            // reach the set, so each malformed repeat gets its own OBP3005 instead.
            if (!rids.Add(rid))
            {
                diagnostics.AddError("OBP3003", $"Runtime identifier '{rid}' is declared more than once.");
                continue;
            }

            var managed = ReadAssemblies(
                assetReader.RawPropertyOrEmpty("managed"),
                diagnostics,
                requireVersion: false);
            var native = ReadAssemblies(
                assetReader.RawPropertyOrEmpty("native"),
                diagnostics,
                requireVersion: false);
            var minimumOs = assetReader.GetOptionalString("minimumOsVersion");

            // Native paths must pass the RID-specific layout check on top of the general path
            // check in ReadAssemblies. For "linux-x64", "runtimes/linux-x64/native/libfoo.so" fits
            // the stated layout, while "native/libfoo.so" does not.
            foreach (var nativeAsset in native)
            {
                if (!ContractPaths.IsNativePayloadPath(rid, nativeAsset.Path))
                {
                    diagnostics.AddError(
                        "OBP3003",
                        $"Native asset '{nativeAsset.Path}' for RID '{rid}' must live under 'runtimes/{rid}/native/'.");
                }
            }

            // As in ReadAssemblies, this checks errors from the whole descriptor, so any earlier
            // problem stops further RID sets from being added.
            if (diagnostics.HasErrors)
            {
                continue;
            }

            assetsList.Add(
                new RuntimeRidAssets
                {
                    Rid = rid,
                    Managed = managed,
                    Native = native,
                    MinimumOsVersion = minimumOs,
                }
            );
        }

        return assetsList;
    }

    /// <summary>
    /// Writes the canonical JSON descriptor.
    /// </summary>
    /// <returns>Canonical JSON text.</returns>
    public string ToCanonicalJson()
    {
        // Fields are written in a fixed order, and each collection below is sorted with ordinal
        // comparison, so input order never affects the text produced.
        var writer = new CanonicalObjectWriter();
        writer.SetString("schema", Schema);
        writer.SetString("packageId", PackageId.Value);
        writer.SetString("version", Version.Value);
        writer.SetString("sdkVersion", SdkVersion);
        writer.SetString("apiSha256", ApiSha256);

        if (Managed is not null)
        {
            var managedWriter = new CanonicalObjectWriter();
            managedWriter.SetString("entryAssembly", Managed.EntryAssembly!);
            managedWriter.SetString("entryType", Managed.EntryType!);
            // Empty assembly lists are left out. The reader treats an absent list as empty, so a
            // parsed descriptor written back out reads back the same.
            if (Managed.SharedAssemblies.Count > 0)
            {
                managedWriter.SetObjectArray(
                    "sharedAssemblies",
                    Managed.SharedAssemblies
                        .OrderBy(a => a.Path, StringComparer.Ordinal)
                        .Select(WriteAssembly)
                        .ToList());
            }

            if (Managed.PrivateAssemblies.Count > 0)
            {
                managedWriter.SetObjectArray(
                    "privateAssemblies",
                    Managed.PrivateAssemblies
                        .OrderBy(a => a.Path, StringComparer.Ordinal)
                        .Select(WriteAssembly)
                        .ToList());
            }

            writer.SetObject("managed", managedWriter);
        }

        // Asset sets are ordered by RID, and FromElement has already rejected duplicate RIDs, so
        // the sort order is well defined.
        if (Assets.Count > 0)
        {
            writer.SetObjectArray(
                "assets",
                Assets.OrderBy(a => a.Rid, StringComparer.Ordinal)
                    .Select(WriteAssets)
                    .ToList());
        }

        // Extension fields are written after the known fields, so unknown properties from the
        // input survive a read–write round trip.
        writer.SetExtensionFields(ExtensionFields);
        return writer.ToCanonicalJson();
    }

    private static CanonicalObjectWriter WriteAssembly(RuntimeAssembly assembly)
    {
        var w = new CanonicalObjectWriter();
        w.SetString("path", assembly.Path);
        w.SetString("sha256", assembly.Sha256);
        // Version is written only when present. Private assemblies read without a version
        // therefore round-trip without the key.
        w.SetStringIfPresent("version", assembly.Version);
        return w;
    }

    private static CanonicalObjectWriter WriteAssets(RuntimeRidAssets assets)
    {
        var w = new CanonicalObjectWriter();
        w.SetString("rid", assets.Rid);
        if (assets.Managed.Count > 0)
        {
            w.SetObjectArray(
                "managed",
                assets.Managed.OrderBy(a => a.Path, StringComparer.Ordinal)
                    .Select(WriteAssembly)
                    .ToList());
        }

        if (assets.Native.Count > 0)
        {
            w.SetObjectArray(
                "native",
                assets.Native.OrderBy(a => a.Path, StringComparer.Ordinal)
                    .Select(WriteAssembly)
                    .ToList());
        }
        // minimumOsVersion is optional and is passed through as it is. The reader does not check
        // its format.
        w.SetStringIfPresent("minimumOsVersion", assets.MinimumOsVersion);
        return w;
    }
}
