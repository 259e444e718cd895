/*
 * Defines the app runtime manifest model and its strict JSON round trip. FromJson parses the text
 * with ParseStrict, then FromElement checks the top-level fields and hands the packages and assets
 * arrays to ReadPackages and ReadAssets. All of these report into one shared DiagnosticBuilder.
 * Apart from a non-object root, ThrowIfErrors runs only after every field has been read, so one
 * call reports many errors together. ToCanonicalJson writes the model back in a fixed order, and
 * the static role and capability classes hold the strings the reader checks.
 */
using System.Text.Json;

namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// One validated package entry. Records are only built after the identifier, version, entry
/// assembly and entry type checks in ReadPackages have passed.
/// </summary>
public sealed record AppRuntimePackage
{
    public required PackageId PackageId { get; init; }
    public required SemanticVersion Version { get; init; }
    public required string ApiSha256 { get; init; }
    public required string EntryAssembly { get; init; }
    public required string EntryType { get; init; }
    public IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();
}

public static class StagedAssetRoles
{
    public const string Managed = "managed";
    public const string Native = "native";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Managed" is rejected. ReadAssets skips any asset
    /// whose role fails this check.
    /// </summary>
    public static bool IsKnown(string value) => value is Managed or Native or "data" or "licence";
}

public sealed record StagedAsset
{
    /// <summary>
    /// Holds the identifier string as read, not a parsed PackageId like AppRuntimePackage does.
    /// </summary>
    public required string PackageId { get; init; }
    public required string StagedPath { get; init; }
    public required string Sha256 { get; init; }
    public required string Role { get; init; }
    public bool IsShared { get; init; }
}

public sealed record AppRuntimeManifest
{
    /// <summary>
    /// These defaults equal the values FromElement substitutes when schema or sdkVersion are
    /// absent. An empty Rid fails FromElement's length check.
    /// </summary>
    public string Schema { get; init; } = "telsaren-app-runtime/1.0";
    public string SdkVersion { get; init; } = "1.1.0";
    public string Rid { get; init; } = string.Empty;
    public IReadOnlyList<AppRuntimePackage> Packages { get; init; } = Array.Empty<AppRuntimePackage>();
    public IReadOnlyList<StagedAsset> Assets { get; init; } = Array.Empty<StagedAsset>();
    /// <summary>
    /// Holds top-level properties outside the known set, so ToCanonicalJson can write them back.
    /// Keys are compared ordinally.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> ExtensionFields { get; init; } =
        new Dictionary<string, JsonElement>(StringComparer.Ordinal);

    /// <summary>
    /// Parses with a limit of 524288 passed to ParseStrict. A JsonException from parsing becomes a
    /// single OBP5004 diagnostic instead of escaping to the caller.
    /// </summary>
    public static AppRuntimeManifest FromJson(string json)
    {
        var diagnostics = new DiagnosticBuilder();
        JsonDocument document;
        try
        {
            document = CanonicalJson.ParseStrict(json, 524288L, "OBP1008");
        }
        catch (JsonException exception)
        {
            throw new PluginContractException(new[]
            {
                new PluginDiagnostic(
                    "OBP5004",
                    PluginDiagnosticSeverity.Error,
                    $"The app runtime manifest is not valid JSON: {exception.Message}")
            });
        }

        using (document)
        {
            var manifest = FromElement(document.RootElement, diagnostics);
            diagnostics.ThrowIfErrors();
            return manifest;
        }
    }

    /// <summary>
    /// Only PluginContractException is turned into a false result; any other exception still
    /// propagates. On failure, manifest is null despite its non-nullable type.
    /// </summary>
    public static bool TryFromJson(
        string json,
        out AppRuntimeManifest manifest,
        out IReadOnlyList<PluginDiagnostic> diagnostics)
    {
        try
        {
            manifest = FromJson(json);
            diagnostics = Array.Empty<PluginDiagnostic>();
            return true;
        }
        catch (PluginContractException exception)
        {
            manifest = null!;
            diagnostics = exception.Diagnostics;
            return false;
        }
    }

    internal static AppRuntimeManifest FromElement(JsonElement root, DiagnosticBuilder diagnostics)
    {
        // A non-object root throws at once, because every later read expects object properties.
        if (root.ValueKind != JsonValueKind.Object)
        {
            diagnostics.AddError("OBP5004", "The app runtime manifest must be a JSON object.");
            diagnostics.ThrowIfErrors();
        }

        var reader = new RecordJsonReader(root, diagnostics, "OBP5002");
        // An absent schema falls back to the one supported value, so only an explicitly different
        // value reports OBP5001.
        var schema = reader.GetOptionalString("schema") ?? "telsaren-app-runtime/1.0";
        if (schema != "telsaren-app-runtime/1.0")
        {
            diagnostics.AddError(
                "OBP5001",
                $"App runtime schema '{schema}' is not supported; this engine implements 'telsaren-app-runtime/1.0'.");
        }

        var sdkVersion = reader.GetOptionalString("sdkVersion") ?? "1.1.0";
        if (!SemanticVersion.IsValid(sdkVersion))
        {
            diagnostics.AddError("OBP0002", "Field 'sdkVersion' must be a valid SemVer 2.0 version.");
        }

        var rid = reader.GetRequiredString("rid");
        // A rid must be 1 to 64 characters of lowercase ASCII letters, digits, '_', '-' or '.'.
        // For example, "linux-x64" passes, but "Linux-x64" fails on the uppercase L.
        if (rid.Length == 0 || rid.Length > 64 ||
            rid.Any(character => !((character is >= 'a' and <= 'z') || (character is >= '0' and <= '9') ||
                                   character is '_' or '-' or '.')))
        {
            diagnostics.AddError("OBP3005", $"Runtime identifier '{rid}' is malformed.");
        }

        var packages = ReadPackages(reader, diagnostics);
        var assets = ReadAssets(reader, diagnostics);
        // The known names are excluded, so only unrecognised properties end up as extension
        // fields.
        var extensions = reader.ReadExtensionFields(new HashSet<string>(StringComparer.Ordinal)
        {
            "schema", "sdkVersion", "rid", "packages", "assets"
        });
        diagnostics.ThrowIfErrors();

        return new AppRuntimeManifest
        {
            Schema = schema,
            SdkVersion = sdkVersion,
            Rid = rid,
            Packages = packages,
            Assets = assets,
            ExtensionFields = extensions
        };
    }

    private static IReadOnlyList<AppRuntimePackage> ReadPackages(RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var values = reader.GetObjectArray("packages");
        // Above 256 entries, no entry is read at all: one error is added and an empty list is
        // returned.
        if (values.Count > 256)
        {
            diagnostics.AddError("OBP5004",
                $"The manifest declares {values.Count} packages; the limit is 256.");
            return Array.Empty<AppRuntimePackage>();
        }

        var packages = new List<AppRuntimePackage>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        // Each entry's checks run in order, and the first failing one skips the entry with
        // continue. Later fields of a skipped entry are therefore not validated or reported.
        foreach (var value in values)
        {
            var item = new RecordJsonReader(value, diagnostics, "OBP5002");
            var packageId = item.GetRequiredString("packageId");
            if (!PackageId.IsValid(packageId))
            {
                diagnostics.AddError("OBP0001", $"Package identifier '{packageId}' is invalid.");
                continue;
            }

            // Runs after the validity check, so the first occurrence is accepted and each later
            // duplicate reports an error.
            if (!identifiers.Add(packageId))
            {
                diagnostics.AddError("OBP5004", $"Package '{packageId}' appears more than once.");
                continue;
            }

            var version = item.GetRequiredString("version");
            if (!SemanticVersion.IsValid(version))
            {
                diagnostics.AddError("OBP0002", $"Package '{packageId}' version '{version}' is invalid.");
                continue;
            }

            // A bad hash is reported under OBP0003 by GetRequiredHash but does not skip the entry.
            // The final ThrowIfErrors still rejects the manifest.
            var apiHash = item.GetRequiredHash("apiSha256", "OBP0003");
            var entryAssembly = item.GetRequiredString("entryAssembly");
            if (!ContractPaths.IsValid(entryAssembly))
            {
                diagnostics.AddError("OBP5004", $"Package '{packageId}' entry assembly '{entryAssembly}' is not a safe relative path.");
                continue;
            }

            var entryType = item.GetRequiredString("entryType");
            if (!ApiMetadata.IsValidQualifiedName(entryType))
            {
                diagnostics.AddError("OBP5004", $"Package '{packageId}' entry type '{entryType}' is not a valid qualified name.");
                continue;
            }

            var declaredDependencies = item.GetStringArray("dependencies");
            var dependencies = new HashSet<string>(StringComparer.Ordinal);
            // Invalid or repeated dependencies only add errors here. The package is still added,
            // but FromElement then throws before returning it.
            foreach (var dependency in declaredDependencies)
            {
                if (!PackageId.IsValid(dependency))
                {
                    diagnostics.AddError("OBP5004", $"Package '{packageId}' declares dependency '{dependency}', which is not a valid package identifier.");
                    continue;
                }

                if (!dependencies.Add(dependency))
                {
                    diagnostics.AddError("OBP5004", $"Package '{packageId}' declares dependency '{dependency}' more than once.");
                }
            }

            packages.Add(new AppRuntimePackage
            {
                PackageId = PackageId.Parse(packageId),
                Version = SemanticVersion.Parse(version),
                ApiSha256 = apiHash,
                EntryAssembly = entryAssembly,
                EntryType = entryType,
                Dependencies = declaredDependencies.Where(dependencies.Contains).OrderBy(
                    dependency => dependency, StringComparer.Ordinal).ToList()
            });
        }

        return packages;
    }

    private static IReadOnlyList<StagedAsset> ReadAssets(RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var values = reader.GetObjectArray("assets");
        var paths = new HashSet<string>(StringComparer.Ordinal);
        var assets = new List<StagedAsset>();
        foreach (var value in values)
        {
            // Field-level errors for assets use OBP5003, where packages use OBP5002.
            var item = new RecordJsonReader(value, diagnostics, "OBP5003");
            var packageId = item.GetRequiredString("packageId");
            if (!PackageId.IsValid(packageId))
            {
                diagnostics.AddError("OBP5003", $"Staged asset package identifier '{packageId}' is invalid.");
                continue;
            }

            var stagedPath = item.GetRequiredString("stagedPath");
            if (!ContractPaths.IsValid(stagedPath))
            {
                diagnostics.AddError("OBP5003", $"Staged path '{stagedPath}' is not a safe app-relative path.");
                continue;
            }

            // Staged paths must be unique across the whole manifest, not just within one package.
            // The check runs only after the path is known to be valid.
            if (!paths.Add(stagedPath))
            {
                diagnostics.AddError("OBP5003", $"Staged path '{stagedPath}' appears more than once.");
                continue;
            }

            var sha = item.GetRequiredHash("sha256", "OBP0003");
            var role = item.GetRequiredString("role");
            if (!StagedAssetRoles.IsKnown(role))
            {
                diagnostics.AddError("OBP5003", $"Staged asset '{stagedPath}' declares unknown role '{role}'.");
                continue;
            }

            assets.Add(new StagedAsset
            {
                PackageId = packageId,
                StagedPath = stagedPath,
                Sha256 = sha,
                Role = role,
                IsShared = item.GetOptionalBool("shared", false)
            });
        }

        return assets;
    }

    /// <summary>
    /// Sorting packages by identifier and assets by staged path makes the output independent of
    /// input order. Empty arrays are left out entirely.
    /// </summary>
    public string ToCanonicalJson()
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("schema", Schema);
        writer.SetString("sdkVersion", SdkVersion);
        writer.SetString("rid", Rid);
        if (Packages.Count > 0)
        {
            // Uses PackageId.Value as the sort key, so the order matches the identifier strings as
            // written.
            writer.SetObjectArray("packages", Packages.OrderBy(p => p.PackageId.Value, StringComparer.Ordinal)
                .Select(WritePackage).ToList());
        }

        if (Assets.Count > 0)
        {
            writer.SetObjectArray("assets", Assets.OrderBy(a => a.StagedPath, StringComparer.Ordinal)
                .Select(WriteAsset).ToList());
        }

        // Extension fields are passed to the writer after the known fields.
        writer.SetExtensionFields(ExtensionFields);
        return writer.ToCanonicalJson();
    }

    private static CanonicalObjectWriter WritePackage(AppRuntimePackage package)
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("packageId", package.PackageId.Value);
        writer.SetString("version", package.Version.Value);
        writer.SetString("apiSha256", package.ApiSha256);
        writer.SetString("entryAssembly", package.EntryAssembly);
        writer.SetString("entryType", package.EntryType);
        writer.SetStringArrayIfPresent("dependencies", package.Dependencies);
        return writer;
    }

    private static CanonicalObjectWriter WriteAsset(StagedAsset asset)
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("packageId", asset.PackageId);
        writer.SetString("stagedPath", asset.StagedPath);
        writer.SetString("sha256", asset.Sha256);
        writer.SetString("role", asset.Role);
        // Written only when true, which matches the reader's default of false, so the flag
        // survives a round trip.
        writer.SetBoolIfTrue("shared", asset.IsShared);
        return writer;
    }
}

public static class PayloadRoles
{
    public const string Managed = "managed";
    public const string Native = "native";
    public const string Licence = "licence";
    public const string Data = "data";

    /// <summary>
    /// Accepts the same four exact, case-sensitive strings as StagedAssetRoles.IsKnown.
    /// </summary>
    public static bool IsKnown(string value) =>
        value is Managed or Native or Licence or Data;
}

public static class PackageCapabilities
{
    public const string NativeAssets = "native-assets";
    public const string DependencyArchives = "dependency-archives";
    public const string HostSpecificMembers = "host-specific-members";

    /// <summary>
    /// Lists the three capability constants in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        NativeAssets,
        DependencyArchives,
        HostSpecificMembers
    };
}
