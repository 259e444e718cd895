/*
 * Works out where build and publish output goes. A sanitized project name is appended to a Publish
 * or Build folder under the solution root, or to a prefixed temp folder when no root is found.
 * Publish then gets one subfolder per configured runtime identifier, and the list can be joined
 * into a display summary.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Computes caller-independent publish paths for reveal actions and publish results.
/// </summary>
internal static class PublishOutputPathResolver
{
    internal static string GetBaseOutputDirectory(
        string? solutionFilePath,
        string projectName,
        bool isPublish)
    {
        var safeProjectName = SanitizeOutputPathSegment(projectName);
        var projectDirectory = SolutionPathHelper.GetSolutionRootDirectory(solutionFilePath);

        // With no solution root, output goes to the system temp directory, so project "Demo"
        // publishes to <temp>/TelsarenPublish_Demo.
        if (projectDirectory == null)
        {
            var prefix = isPublish ? "TelsarenPublish_" : "TelsarenBuild_";
            return Path.Combine(Path.GetTempPath(), $"{prefix}{safeProjectName}");
        }

        return isPublish
            ? Path.Combine(projectDirectory, "Publish", safeProjectName)
            : Path.Combine(projectDirectory, "Build", safeProjectName);
    }

    internal static IReadOnlyList<string> GetPublishOutputDirectories(
        TelsarenProject project,
        string? solutionFilePath)
    {
        var baseOutputDirectory = GetBaseOutputDirectory(solutionFilePath, project.Name, isPublish: true);
        return PublishTargetSelection.FromProject(project).ConfiguredRids
            .Select(rid => Path.Combine(baseOutputDirectory, BuildTargetInfo.GetOutputFolderName(rid)))
            .ToList();
    }

    internal static string FormatOutputDirectorySummary(IReadOnlyList<string> outputDirectories)
    {
        // With two or more directories, a blank line separates each entry; a single directory is
        // returned without any separator.
        var separator = outputDirectories.Count > 1
            ? Environment.NewLine + Environment.NewLine
            : Environment.NewLine;
        return string.Join(separator, outputDirectories);
    }

    private static string SanitizeOutputPathSegment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "TelsarenApp";

        var invalidChars = Path.GetInvalidFileNameChars();
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Each invalid file-name character and '/' becomes '-', so "A/B" turns into "A-B" and
            // stays one path segment.
            if (Array.IndexOf(invalidChars, chars[i]) >= 0 || chars[i] == '/')
                chars[i] = '-';
        }

        var sanitized = new string(chars).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "TelsarenApp" : sanitized;
    }
}
