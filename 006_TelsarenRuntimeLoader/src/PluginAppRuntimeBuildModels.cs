/*
 * Immutable records hold one runtime build's inputs (archives, root packages, target, output
 * folder) and what the build reports back.
 */
using System.IO.Compression;
using System.Runtime.Loader;
using System.Security.Cryptography;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;

namespace Telsaren.Runtime.Loader;

public sealed record PluginRuntimeRoot(string PackageId, string Version);

public sealed record PluginAppRuntimeBuildInput
{
    public required IReadOnlyList<string> ArchivePaths { get; init; }
    public required string RootPackageId { get; init; }
    public required string RootVersion { get; init; }
    /// <summary>
    /// Defaults to an empty list, so callers can leave out extra roots without passing null.
    /// </summary>
    public IReadOnlyList<PluginRuntimeRoot> AdditionalRoots { get; init; } = [];
    public required string TargetHost { get; init; }
    /// <summary>
    /// Optional and nullable, unlike the required TargetHost.
    /// </summary>
    public string? TargetRid { get; init; }
    public required string OutputDirectory { get; init; }
}

public sealed record PluginAppRuntimeBuildResult
{
    public required bool Success { get; init; }
    public required IReadOnlyList<PluginDiagnostic> Diagnostics { get; init; }
    /// <summary>
    /// Both are nullable, so a result can carry diagnostics without a manifest.
    /// </summary>
    public AppRuntimeManifest? Manifest { get; init; }
    public string? ManifestPath { get; init; }
}
