using System.Text.Json;
using Telsaren.DebugProtocol;
using Telsaren.StdLib;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// The files a project's app runs with, wherever it runs: its resource files under
/// Resources/Files (SpecialFolder.Resources), where a project file replaces the shared file of the
/// same path; its string tables under Resources/Strings and the platform override folders, with
/// the localisation manifest (default and supported locales); and a web installation's icons.
/// </summary>
internal static class ProjectAssetDeployment
{
    internal const string ResourceFilesDirectory = "Resources/Files";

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
