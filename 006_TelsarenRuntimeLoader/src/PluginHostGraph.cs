/*
 * Holds what plugin loading produces. LoadedPluginPackage describes one loaded package, and
 * PluginHostLoadResult reports success together with diagnostics. PluginHostGraph bundles the
 * manifest, root, assembly loader, package plans, planned events per type and exported CLR type
 * names for internal use, and exposes only Packages publicly.
 */
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;

namespace Telsaren.Runtime.Loader;

public sealed record LoadedPluginPackage(
    string PackageId,
    string Version,
    string ApiSha256,
    string EntryAssembly,
    string EntryType,
    IReadOnlyList<string> RegisteredTypeNames,
    System.Reflection.Assembly EntryAssemblyInstance);

public sealed record PluginHostLoadResult
{
    public required bool Success { get; init; }
    public required IReadOnlyList<PluginDiagnostic> Diagnostics { get; init; }
    public required IReadOnlyList<LoadedPluginPackage> Packages { get; init; }

    /// <summary>
    /// Joins the ToString text of each Error-severity diagnostic with newlines, leaving out other
    /// severities. With no errors the result is an empty string.
    /// </summary>
    public string DiagnosticMessage => string.Join(
        Environment.NewLine,
        Diagnostics
            .Where(d => d.Severity == PluginDiagnosticSeverity.Error)
            .Select(d => d.ToString()));

    // A single-line summary distinguishing "plugins absent/incompatible".
    // It carries stable diagnostic codes only -- never a path, signature,
    // assembly name, or other build-layout detail.
    public string FatalMessage =>
        "Plugin runtime setup failed (" +
        string.Join(", ", Diagnostics
            .Where(d => d.Severity == PluginDiagnosticSeverity.Error)
            .Select(d => d.Code)
            .Distinct(StringComparer.Ordinal)) +
        "). The plugin payload is missing or incompatible. Rebuild or reinstall the app.";
}

public sealed class PluginHostGraph
{
    /// <summary>
    /// The constructor is internal, so code outside the loader assembly cannot build a graph.
    /// </summary>
    internal PluginHostGraph(
        AppRuntimeManifest manifest,
        string root,
        PluginAssemblyLoader assemblies,
        IReadOnlyList<PluginPackagePlan> plans,
        IReadOnlyDictionary<string, IReadOnlyList<PlannedEvent>> eventsByType,
        IReadOnlyDictionary<Type, string> exportedTypeNames,
        IReadOnlyList<LoadedPluginPackage> packages)
    {
        Manifest = manifest;
        Root = root;
        Assemblies = assemblies;
        Plans = plans;
        EventsByType = eventsByType;
        ExportedTypeNames = exportedTypeNames;
        Packages = packages;
    }

    internal AppRuntimeManifest Manifest { get; }
    internal string Root { get; }
    internal PluginAssemblyLoader Assemblies { get; }
    internal IReadOnlyList<PluginPackagePlan> Plans { get; }
    /// <summary>
    /// Keyed by type name. ExportedTypeNames maps the other way, from CLR type to exported name,
    /// and event delivery uses it to accept non-primitive arguments.
    /// </summary>
    internal IReadOnlyDictionary<string, IReadOnlyList<PlannedEvent>> EventsByType { get; }
    internal IReadOnlyDictionary<Type, string> ExportedTypeNames { get; }
    public IReadOnlyList<LoadedPluginPackage> Packages { get; }
}
