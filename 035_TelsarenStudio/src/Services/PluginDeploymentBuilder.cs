/*
 * Turns a project's locked plugin packages into the files to deploy with it. BuildResources first
 * checks that every required package is available. It then writes the project's archives to a
 * fresh temporary folder and has PluginAppRuntimeBuilder stage a payload from them, using the
 * project's direct plugin roots. Licence and notice files are removed from that payload and its
 * manifest, and every remaining file is returned as a relative path with its bytes.
 * PluginLibraryItem pairs a library package's identity, archive hash and manifest with an optional
 * validation error.
 */
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Loader;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// A non-null ValidationError marks the package as unusable, which IsValid reports.
/// </summary>
public sealed record PluginLibraryItem(
    PackageId PackageId,
    SemanticVersion Version,
    string ArchiveSha256,
    PackageManifest Manifest,
    string? ValidationError)
{
    public bool IsValid => ValidationError is null;
}

public static class PluginDeploymentBuilder
{
    public static IReadOnlyList<DeployResource> BuildResources(
        TelsarenSolution solution,
        TelsarenProject project,
        string? targetRid = null)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(project);
        // All missing packages go into one exception, each described with the reason it is
        // unavailable, so the user sees the full set to install at once.
        var missing = solution.PluginState.GetMissingProjectPackages(solution, project);
        if (missing.Count > 0)
        {
            throw new InvalidOperationException(
                $"Install the exact required plugins in your Plugin Library before building '{project.Name}': " +
                string.Join(", ", missing.Select(package =>
                    DescribeMissing(package, solution.PluginState.UnavailabilityFor(package.ArchivePath)))));
        }
        var archives = solution.PluginState.GetProjectArchives(solution, project);
        // A project with no plugin archives deploys nothing, and no temporary folder is created.
        if (archives.Count == 0)
        {
            return Array.Empty<DeployResource>();
        }

        // Direct roots are lock entries referenced solution-wide (scope "shared") or by this
        // project, with the project id matched without regard to case. Ordinal sorting by package
        // id makes the choice of roots[0] stable: with roots B and A, A becomes RootPackageId and
        // B the only additional root.
        var roots = solution.PluginState.Lock.Packages
            .Where(package => package.References.Any(reference =>
                reference.Scope == "shared" ||
                (reference.Scope == "project" &&
                 reference.ProjectId.Equals(project.Id, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(package => package.PackageId.Value, StringComparer.Ordinal)
            .ToArray();
        if (roots.Length == 0)
        {
            throw new InvalidOperationException(
                $"Project '{project.Name}' has no direct plugin roots.");
        }

        // A new GUID in "N" form gives each call its own folder.
        var working = Path.Combine(Path.GetTempPath(), $"telsaren-plugin-deploy-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(working);
            var archivePaths = new List<string>(archives.Count);
            foreach (var archive in archives)
            {
                var path = Path.Combine(working,
                    $"{archive.PackageId.Value}-{archive.Version.Value}.objopackage");
                File.WriteAllBytes(path, archive.ArchiveBytes);
                archivePaths.Add(path);
            }

            var outputRoot = Path.Combine(working, "payload");
            // The target host is derived from the project type, and targetRid is passed through
            // unchanged, null included.
            var result = PluginAppRuntimeBuilder.Build(new PluginAppRuntimeBuildInput
            {
                ArchivePaths = archivePaths,
                RootPackageId = roots[0].PackageId.Value,
                RootVersion = roots[0].Version.Value,
                AdditionalRoots = roots
                    .Skip(1)
                    .Select(root => new PluginRuntimeRoot(root.PackageId.Value, root.Version.Value))
                    .ToArray(),
                TargetHost = SolutionPluginState.HostFor(project.Type),
                TargetRid = targetRid,
                OutputDirectory = outputRoot
            });
            if (!result.Success)
            {
                throw new InvalidOperationException(
                    $"Plugin payload for '{project.Name}' could not be staged: " +
                    string.Join("; ", result.Diagnostics));
            }

            var manifest = result.Manifest;
            // Licence assets, and data assets recognised as notice files, are left out of the
            // deployed payload.
            var noticeAssets = manifest.Assets
                .Where(asset => asset.Role == "licence" ||
                    (asset.Role == "data" &&
                     ApplicationDependencyNotices.IsNoticeFile(asset.StagedPath)))
                .ToArray();
            if (noticeAssets.Length > 0)
            {
                foreach (var notice in noticeAssets)
                {
                    File.Delete(Path.Combine(outputRoot, notice.StagedPath));
                }

                // The manifest is rewritten so it no longer lists the deleted files and does not
                // name assets that are absent from the deployment.
                manifest = manifest with
                {
                    Assets = manifest.Assets.Except(noticeAssets).ToArray()
                };
                File.WriteAllText(result.ManifestPath, manifest.ToCanonicalJson());
            }

            // ToArray reads every file into memory here, before the finally block deletes the
            // folder; a lazy sequence would be enumerated after the files are gone. Forward
            // slashes and ordinal order keep the result's paths and ordering independent of the
            // platform's separator.
            return Directory.EnumerateFiles(outputRoot, "*", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => new DeployResource
                {
                    RelativePath = Path.GetRelativePath(outputRoot, path)
                        .Replace('\\', '/'),
                    Data = File.ReadAllBytes(path)
                })
                .ToArray();
        }
        finally
        {
            // Runs both on success and on any exception, so the staging folder is removed either
            // way.
            if (Directory.Exists(working)) Directory.Delete(working, true);
        }
    }

    /// <summary>
    /// Builds one entry of the missing-packages message; any reason other than different bytes or
    /// an unreadable copy gets only the id, version and expected hash.
    /// </summary>
    private static string DescribeMissing(
        LockPackage package,
        LibraryPackageUnavailability reason)
    {
        return reason switch
        {
            LibraryPackageUnavailability.DifferentBytes =>
                $"{package.PackageId} {package.Version} (this version is installed with different " +
                $"bytes; this solution requires SHA-256 {package.ArchiveSha256})",
            LibraryPackageUnavailability.Unreadable =>
                $"{package.PackageId} {package.Version} (the installed copy is damaged or unreadable; " +
                $"this solution requires SHA-256 {package.ArchiveSha256})",
            _ => $"{package.PackageId} {package.Version} (SHA-256 {package.ArchiveSha256})"
        };
    }
}
