using System.Security.Cryptography;
using System.Text.Json;
using Telsaren.DebugProtocol;
using Telsaren.StdLib;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// The files a project's app runs with, wherever it runs: its image variants under Assets/Images,
/// where the hosts look for them; its resource files under Resources/Files (SpecialFolder.Resources);
/// a project's image or file replaces the shared one of the same name; its string tables under Resources/Strings and the platform override folders, with
/// the localisation manifest (default and supported locales); and a web installation's icons.
/// </summary>
internal static class ProjectAssetDeployment
{
    internal const string ResourceFilesDirectory = "Resources/Files";
    internal const string ImagesDirectory = "Assets/Images";

    public static List<DeployResource> CollectResources(
        TelsarenSolution solution,
        TelsarenProject project,
        WebInstallationBuild? webInstallation = null)
    {
        var files = new Dictionary<string, ProjectResourceFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in solution.SharedResourceFiles.Concat(project.ResourceFiles))
            files[file.RelativePath] = file;
        var resources = files.Values
            .OrderBy(file => file.RelativePath, StringComparer.Ordinal)
            .Select(file => new DeployResource
            {
                RelativePath = $"{ResourceFilesDirectory}/{file.RelativePath}",
                Data = file.Data,
                IsExecutable = file.IsExecutable
            })
            .ToList();
        resources.InsertRange(0, ImageAssets(solution, project)
            .SelectMany(asset => asset.Variants)
            .Select(variant => new DeployResource { RelativePath = $"{ImagesDirectory}/{variant.RelativePath}", Data = variant.Data }));

        var tables = project.LocalisedStrings.Where(table => !string.IsNullOrWhiteSpace(table.Locale)).ToList();
        if (tables.Count > 0)
        {
            resources.Add(Json(
                $"{LocalisationResourcePath.SharedDirectory}/{LocalisationResourceProvider.ManifestFileName}",
                new Dictionary<string, object>
                {
                    ["defaultLocale"] = project.Metadata.DefaultLocale,
                    ["supportedLocales"] = project.Metadata.SupportedLocales,
                }));
            foreach (var table in tables)
            {
                var locale = table.Locale.Trim();
                resources.Add(Json($"{LocalisationResourcePath.SharedDirectory}/{locale}.json", Sorted(table.Entries)));
                foreach (var platform in LocalisationPlatforms.Overrides)
                {
                    var overrides = table.GetEntries(platform);
                    if (overrides.Count > 0)
                        resources.Add(Json($"{LocalisationResourcePath.DirectoryFor(platform)}/{locale}.json", Sorted(overrides)));
                }
            }
        }

        if (webInstallation is not null)
            resources.AddRange(webInstallation.IconResources);
        return resources;
    }

    /// <summary>
    /// The web host's description of the image assets CollectResources deploys: each logical name
    /// with its variants' deployed paths, scales, types and SHA-256 digests (variants of a type the
    /// browser is not given are left out).
    /// </summary>
    public static IReadOnlyList<WebImageAssetDeployment> CollectWebImageAssets(TelsarenSolution solution, TelsarenProject project) =>
        ImageAssets(solution, project)
            .Select(asset => new WebImageAssetDeployment(
                asset.LogicalPath,
                asset.Variants
                    .Where(variant => WebImageResourceContract.MimeTypeForPath(variant.RelativePath) is not null)
                    .OrderBy(variant => variant.Scale)
                    .Select(variant => new WebImageVariantDeployment(
                        $"{ImagesDirectory}/{variant.RelativePath}",
                        variant.Scale,
                        WebImageResourceContract.MimeTypeForPath(variant.RelativePath)!,
                        variant.Data.Length,
                        Convert.ToHexStringLower(SHA256.HashData(variant.Data))))
                    .ToArray()))
            .Where(asset => asset.Variants.Count > 0)
            .ToArray();

    /// <summary>
    /// The audio files among the deployed resource files, named by their path below Resources/Files.
    /// </summary>
    public static IReadOnlyList<WebAudioAssetDeployment> CollectWebAudioAssets(IReadOnlyList<DeployResource>? resources) =>
        (resources ?? [])
            .Where(resource => resource.RelativePath.StartsWith(ResourceFilesDirectory + "/", StringComparison.Ordinal)
                && WebAudioResourceContract.MimeTypeForPath(resource.RelativePath) is not null)
            .Select(resource => new WebAudioAssetDeployment(
                resource.RelativePath[(ResourceFilesDirectory.Length + 1)..],
                resource.RelativePath,
                WebAudioResourceContract.MimeTypeForPath(resource.RelativePath)!,
                resource.Data.Length,
                Convert.ToHexStringLower(SHA256.HashData(resource.Data))))
            .ToArray();

    /// <summary>The shared image assets and the project's, a project asset replacing a shared one of the same name.</summary>
    private static IEnumerable<ImageAsset> ImageAssets(TelsarenSolution solution, TelsarenProject project)
    {
        var assets = new Dictionary<string, ImageAsset>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in solution.SharedImageAssets.Concat(project.ImageAssets))
            assets[asset.LogicalPath] = asset;
        return assets.Values.OrderBy(asset => asset.LogicalPath, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes every resource below directory at its relative path, marking executables as such on
    /// Unix.
    /// </summary>
    public static void SyncResources(string directory, IReadOnlyList<DeployResource>? resources)
    {
        if (resources is null)
            return;
        foreach (var resource in resources)
        {
            var target = Path.Combine(directory, resource.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, resource.Data);
            if (resource.IsExecutable && !OperatingSystem.IsWindows())
                File.SetUnixFileMode(target, File.GetUnixFileMode(target)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }
    }

    private static SortedDictionary<string, string> Sorted(IReadOnlyDictionary<string, string> entries) =>
        new(entries.Where(pair => !string.IsNullOrWhiteSpace(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value), StringComparer.Ordinal);

    private static DeployResource Json(string relativePath, object value) => new()
    {
        RelativePath = relativePath,
        Data = JsonSerializer.SerializeToUtf8Bytes(value),
    };
}
