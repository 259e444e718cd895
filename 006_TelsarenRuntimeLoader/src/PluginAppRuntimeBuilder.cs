/*
 * Turns a chosen set of root plugin packages into a runtime staged on disk. It parses the roots,
 * reads the supplied archives and resolves one exact dependency closure per root. It then checks
 * each resolved package against the target host, SDK support and RID before copying its verified
 * assets under the output directory. Diagnostics build up in one list across all phases, and each
 * phase returns a failed result once errors exist, so later phases only see inputs that passed
 * earlier ones. The app.runtime.json manifest is written last, only after every package and the
 * shared-assembly identity check succeed.
 */
using System.Runtime.InteropServices;
using System.Text;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// Builds a deployable application's staged plugin runtime: the app.runtime.json
/// manifest plus the exact staged asset set a dependency closure needs on disk.
/// </summary>
public static class PluginAppRuntimeBuilder
{
    /// <summary>
    /// Contract problems come back as a failed result rather than an exception. It throws only for
    /// a null input or when no RID can be determined. On success the result carries the same
    /// diagnostics list, which may still hold non-error entries from archive reading.
    /// </summary>
    public static PluginAppRuntimeBuildResult Build(PluginAppRuntimeBuildInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var diagnostics = new List<PluginDiagnostic>();

        // An unknown host ends the build before any root is parsed or any archive is read.
        if (!PluginHosts.IsKnown(input.TargetHost))
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP8003",
                PluginDiagnosticSeverity.Error,
                $"Unknown target host '{input.TargetHost}'."));
            return Failed(diagnostics);
        }

        // The selected plugin roots: the named root plus every additional root.
        // Duplicates collapse; each resolved package is checked for host support.
        var roots = new List<(PackageId Id, SemanticVersion Version)>();
        // The named root is placed first, so it is always tried before the additional roots.
        foreach (var candidate in new[] { new PluginRuntimeRoot(input.RootPackageId, input.RootVersion) }
            .Concat(input.AdditionalRoots))
        {
            // The version is parsed only if the id parsed, because || short-circuits. When idError
            // is null the message falls back to the combined identity text. Every invalid root is
            // reported before the build returns.
            if (!PackageId.TryParse(candidate.PackageId, out var id, out var idError)
                || !SemanticVersion.TryParse(candidate.Version, out var version, out var versionError))
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP0001",
                    PluginDiagnosticSeverity.Error,
                    idError ?? $"Root package identity '{candidate.PackageId}@{candidate.Version}' is invalid."));
                continue;
            }

            if (!roots.Any(selected => selected.Id == id && selected.Version == version))
            {
                roots.Add((id, version));
            }
        }
        // Every diagnostic added up to this point is an error, so any entry fails the build.
        if (diagnostics.Count > 0)
        {
            return Failed(diagnostics);
        }

        var archives = new List<ValidatedPackageArchive>();
        foreach (var archivePath in input.ArchivePaths)
        {
            // Missing files and unreadable archives are both collected rather than returned at
            // once, so one run reports every bad archive path.
            if (!File.Exists(archivePath))
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP7001",
                    PluginDiagnosticSeverity.Error,
                    $"Supplied plugin archive not found: {archivePath}"));
                continue;
            }

            try
            {
                archives.Add(PackageArchiveReader.Read(archivePath));
            }
            catch (PluginContractException exception)
            {
                diagnostics.AddRange(exception.Diagnostics);
            }
        }
        // Only errors stop the build here; warnings from archive validation travel on into the
        // final result.
        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            return Failed(diagnostics);
        }

        // One dependency closure per selected root; a package required twice must
        // resolve to the same version and the same archive bytes.
        var resolved = new Dictionary<string, ResolvedPackage>(StringComparer.Ordinal);
        // A resolver failure for any root aborts the whole build with the resolver's diagnostics.
        try
        {
            foreach (var root in roots)
            {
                var closure = ExactDependencyResolver.Resolve(archives, root.Id, root.Version);
                foreach (var package in closure.Packages)
                {
                    if (resolved.TryGetValue(package.PackageId.Value, out var existing))
                    {
                        if (existing.Version != package.Version
                            || !string.Equals(existing.ArchiveSha256, package.ArchiveSha256, StringComparison.Ordinal))
                        {
                            diagnostics.Add(new PluginDiagnostic(
                                "OBP7003",
                                PluginDiagnosticSeverity.Error,
                                $"Direct plugin roots require conflicting versions or bytes of '{package.PackageId}'."));
                            return Failed(diagnostics);
                        }
                    }

                    // This line is reached for new ids and for exact repeats; for a repeat,
                    // overwriting keeps the same version and bytes.
                    resolved[package.PackageId.Value] = package;
                }
            }
        }
        catch (PluginContractException exception)
        {
            diagnostics.AddRange(exception.Diagnostics);
            return Failed(diagnostics);
        }

        // With no TargetRid, the RID of the process running the builder is used.
        var rid = input.TargetRid ?? RuntimeInformation.RuntimeIdentifier;
        if (string.IsNullOrWhiteSpace(rid))
        {
            throw new ArgumentException("A target RID is required.", nameof(input));
        }

        var packages = new List<AppRuntimePackage>();
        var assets = new List<StagedAsset>();

        // Packages are visited in ordinal id order, so diagnostics and staged files come out in
        // the same order for the same inputs. The checks below use continue so that every failing
        // package is reported.
        foreach (var package in resolved.Values.OrderBy(package => package.PackageId.Value, StringComparer.Ordinal))
        {
            var archive = package.Archive;
            var descriptor = archive.Runtime;

            // Host names from the package manifest are matched case-insensitively, unlike the
            // ordinal comparisons used elsewhere here.
            if (!archive.Manifest.Hosts.Contains(input.TargetHost, StringComparer.OrdinalIgnoreCase))
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9009",
                    PluginDiagnosticSeverity.Error,
                    $"Package '{archive.PackageId.Value}' {archive.Version.Value} does not declare support " +
                    $"for the '{input.TargetHost}' host profile."));
                continue;
            }

            if (!TelsarenRuntimeVersions.IsSdkSupported(archive.Manifest.SdkVersion)
                || !TelsarenRuntimeVersions.IsSdkSupported(descriptor.SdkVersion))
            {
                // The message reports whichever of the two declared SDK strings sorts higher
                // ordinally. For example, manifest "1.2.0" and descriptor "1.1.0" give "1.2.0".
                var requested = string.CompareOrdinal(archive.Manifest.SdkVersion, descriptor.SdkVersion) >= 0
                    ? archive.Manifest.SdkVersion
                    : descriptor.SdkVersion;
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9001",
                    PluginDiagnosticSeverity.Error,
                    $"Package '{archive.PackageId.Value}' {archive.Version.Value} requires plugin SDK {requested}; " +
                    $"this toolchain implements {"1.1.0"}."));
                continue;
            }

            if (descriptor.Managed is null)
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9005",
                    PluginDiagnosticSeverity.Error,
                    $"Package '{archive.PackageId.Value}' {archive.Version.Value} declares no managed entry."));
                continue;
            }

            // Selected managed assets: every shared and every private assembly, plus those
            // RID-specific managed assemblies that match this app's target RID (a 'win-x64'
            // app must not receive a 'linux-x64' plugin's assemblies, nor vice versa).
            var managedEntries = new List<(string Path, string Sha256, bool IsShared)>();
            foreach (var assembly in descriptor.Managed.SharedAssemblies)
            {
                managedEntries.Add((assembly.Path, assembly.Sha256, true));
            }

            foreach (var assembly in descriptor.Managed.PrivateAssemblies)
            {
                managedEntries.Add((assembly.Path, assembly.Sha256, false));
            }

            // Managed RID assets come from both the "any" bucket and the exact target RID. The
            // match is ordinal string equality, so no RID fallback chain applies.
            foreach (var rids in descriptor.Assets)
            {
                if (!string.Equals(rids.Rid, "any", StringComparison.Ordinal)
                    && !string.Equals(rids.Rid, rid, StringComparison.Ordinal))
                {
                    continue;
                }

                foreach (var assembly in rids.Managed)
                {
                    managedEntries.Add((assembly.Path, assembly.Sha256, false));
                }
            }

            var nativeEntries = new List<(string Path, string Sha256)>();
            // Native assets come only from the exact target RID; the "any" bucket contributes no
            // native files.
            foreach (var rids in descriptor.Assets)
            {
                if (!string.Equals(rids.Rid, rid, StringComparison.Ordinal))
                {
                    continue;
                }

                foreach (var native in rids.Native)
                {
                    nativeEntries.Add((native.Path, native.Sha256));
                }
            }

            // Example: a package that declares the native-assets capability but ships natives only
            // for linux-x64 gets OBP9003 on a win-x64 build, and none of its files are staged.
            if (archive.Manifest.Capabilities.Contains("native-assets", StringComparer.Ordinal)
                && nativeEntries.Count == 0)
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9003",
                    PluginDiagnosticSeverity.Error,
                    $"Package '{archive.PackageId.Value}' {archive.Version.Value} requires native assets, " +
                    $"but declares none for target RID '{rid}'."));
                continue;
            }

            // A managed path may be selected as both shared and private inputs;
            // stage it once, under the shared contract.
            var managed = managedEntries
                .GroupBy(entry => entry.Path, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToList();
            // Deduplication keeps the shared flag because shared entries were appended first and
            // GroupBy preserves first-seen order. The entry assembly must then be among these
            // deduplicated paths. For example, an entry listed only under a linux-x64 bucket fails
            // on a win-x64 build.
            if (!managed.Any(entry => string.Equals(
                entry.Path, descriptor.Managed.EntryAssembly, StringComparison.Ordinal)))
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9005",
                    PluginDiagnosticSeverity.Error,
                    $"Package '{archive.PackageId.Value}' {archive.Version.Value} declares entry assembly " +
                    $"'{descriptor.Managed.EntryAssembly}', which is not part of its selected assets for RID '{rid}'."));
                continue;
            }

            _ = managed.First(entry =>
                string.Equals(entry.Path, descriptor.Managed.EntryAssembly, StringComparison.Ordinal));

            // StageAsset records problems in diagnostics instead of throwing, so every asset of
            // the package is attempted before the error check below.
            foreach (var entry in managed)
            {
                StageAsset(archive, entry.Path, entry.Sha256, "managed", entry.IsShared, input.OutputDirectory, assets, diagnostics);
            }

            foreach (var entry in nativeEntries)
            {
                StageAsset(archive, entry.Path, entry.Sha256, "native", isShared: false, input.OutputDirectory, assets, diagnostics);
            }

            // Declared 'data' and 'licence' payload entries are staged too.
            foreach (var dataPayload in archive.Manifest.Payload.Where(payload =>
                payload.Role is "data" or "licence"))
            {
                // The payload role string is passed through as the staged role, so data and
                // licence entries keep distinct roles in the manifest.
                StageAsset(
                    archive,
                    dataPayload.Path,
                    dataPayload.Sha256,
                    dataPayload.Role,
                    isShared: false,
                    input.OutputDirectory,
                    assets,
                    diagnostics);
            }

            // The package's API is staged beside its assets, so the host can hold its registration
            // to the API the app was compiled against (PluginHostLoader).
            var apiJson = Encoding.UTF8.GetBytes(archive.Api.ToCanonicalJson());
            // The API JSON uses the same staged path scheme as the assets. Its recorded hash comes
            // from the bytes written here, not from the archive's ApiSha256.
            var apiPath = PluginStagedPaths.Asset(archive.PackageId.Value, archive.Version.Value, PackageArchiveLayout.ApiEntry);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(input.OutputDirectory, apiPath))!);
            File.WriteAllBytes(Path.Combine(input.OutputDirectory, apiPath), apiJson);
            assets.Add(new StagedAsset { PackageId = archive.PackageId.Value, StagedPath = apiPath, Sha256 = Hashing.Sha256Hex(apiJson), Role = "data" });

            // Errors from this package's staging end the build here, after its files, including
            // the API JSON, have already been written to the output directory.
            if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
            {
                return Failed(diagnostics);
            }

            // Dependencies are recorded as sorted ids only; each dependency's version appears on
            // its own package entry.
            packages.Add(new AppRuntimePackage
            {
                PackageId = archive.PackageId,
                Version = archive.Version,
                ApiSha256 = archive.ApiSha256,
                EntryAssembly = descriptor.Managed.EntryAssembly,
                EntryType = descriptor.Managed.EntryType,
                Dependencies = package.Dependencies
                    .Select(d => d.PackageId)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToList(),
            });
        }

        // Errors from packages skipped with continue bypass the check inside the loop. They are
        // caught here, or by that check while a later package is processed.
        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            return Failed(diagnostics);
        }

        // Shared assemblies form one logical ALC across the whole graph; identically named
        // assemblies with different managed bytes cannot share one. Selection order is
        // deterministic (ordinal by staged path), so the failing pair is always reported
        // the same way for one input graph.
        var sharedImplementations = new Dictionary<string, (string StagedPath, string Sha256)>(StringComparer.Ordinal);
        foreach (var asset in assets
            .Where(a => a.IsShared && string.Equals(a.Role, "managed", StringComparison.Ordinal))
            .OrderBy(a => a.StagedPath, StringComparer.Ordinal))
        {
            // The simple name is the file name without its extension. Thus lib/Foo.dll staged by
            // two packages collides as "Foo", even though the staged paths differ by package.
            var simpleName = Path.GetFileNameWithoutExtension(asset.StagedPath);
            if (!sharedImplementations.TryGetValue(simpleName, out var first))
            {
                sharedImplementations[simpleName] = (asset.StagedPath, asset.Sha256);
            }
            else if (!string.Equals(first.Sha256, asset.Sha256, StringComparison.Ordinal))
            {
                // Each later mismatch is compared against the first copy seen, so three differing
                // copies yield two diagnostics, while copies with identical bytes are accepted
                // silently.
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9016",
                    PluginDiagnosticSeverity.Error,
                    $"Packages in this graph stage different shared assemblies named '{simpleName}' " +
                    $"({first.StagedPath} and {asset.StagedPath}); a shared foundation type must have one identity."));
            }
        }

        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            return Failed(diagnostics);
        }

        // Packages and assets are sorted ordinally so the canonical JSON comes out identical for
        // the same inputs.
        var manifest = new AppRuntimeManifest
        {
            SdkVersion = "1.1.0",
            Rid = rid,
            Packages = packages.OrderBy(p => p.PackageId.Value, StringComparer.Ordinal).ToList(),
            Assets = assets.OrderBy(a => a.StagedPath, StringComparer.Ordinal).ToList(),
        };

        var manifestPath = Path.Combine(input.OutputDirectory, "app.runtime.json");
        Directory.CreateDirectory(input.OutputDirectory);
        File.WriteAllText(manifestPath, manifest.ToCanonicalJson());

        return new PluginAppRuntimeBuildResult
        {
            Success = true,
            Diagnostics = diagnostics,
            Manifest = manifest,
            ManifestPath = manifestPath,
        };
    }

    /// <summary>
    /// Reads one declared payload entry, checks its bytes against the declared SHA-256, writes it
    /// to its staged path under the output directory and records it. Any failure adds one error and
    /// returns before anything is written, so callers must inspect diagnostics after staging.
    /// </summary>
    private static void StageAsset(
        ValidatedPackageArchive archive,
        string packageRelativePath,
        string declaredSha256,
        string role,
        bool isShared,
        string outputDirectory,
        List<StagedAsset> assets,
        List<PluginDiagnostic> diagnostics)
    {
        byte[] content;
        try
        {
            // A null read and any thrown exception are both reported as a missing asset, with the
            // exception message appended.
            content = archive.ReadPayloadBytes(packageRelativePath)
                ?? throw new InvalidOperationException("the payload entry is not declared in the archive");
        }
        catch (Exception exception)
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP9003",
                PluginDiagnosticSeverity.Error,
                $"Package '{archive.PackageId.Value}' declares asset '{packageRelativePath}', which is " +
                $"missing from its archive: {exception.Message}"));
            return;
        }

        var actualSha = Hashing.Sha256Hex(content);
        // The comparison is ordinal, so the declared hash must use the same hex casing that
        // Hashing.Sha256Hex produces.
        if (!string.Equals(actualSha, declaredSha256, StringComparison.Ordinal))
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP6008",
                PluginDiagnosticSeverity.Error,
                $"Asset '{packageRelativePath}' of package '{archive.PackageId.Value}' does not match the " +
                "hash declared in its runtime descriptor."));
            return;
        }

        // Staged paths include the package id and version, so the same relative path from two
        // packages lands in different places.
        var stagedPath = PluginStagedPaths.Asset(archive.PackageId.Value, archive.Version.Value, packageRelativePath);
        var destination = Path.Combine(outputDirectory, stagedPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.WriteAllBytes(destination, content);

        assets.Add(new StagedAsset
        {
            PackageId = archive.PackageId.Value,
            StagedPath = stagedPath,
            Sha256 = actualSha,
            Role = role,
            IsShared = isShared,
        });
    }

    /// <summary>
    /// Manifest and ManifestPath are null on failure, so callers check Success before using them.
    /// </summary>
    private static PluginAppRuntimeBuildResult Failed(List<PluginDiagnostic> diagnostics) => new()
    {
        Success = false,
        Diagnostics = diagnostics,
        Manifest = null,
        ManifestPath = null,
    };
}
