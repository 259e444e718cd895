/*
 * Builds a readiness report for publishing a Desktop project as an AppImage, without blocking the
 * publish. EvaluateAsync first picks the target runtime identifiers and returns an empty report
 * unless the project is Desktop with a Linux target. On a non-Linux host it adds only an
 * informational note; on Linux it asks the tool resolver for appimagetool and reports Ready with
 * the path, or a Warning. Each outcome is built at once and returned through Task.FromResult.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Checks what an AppImage publish needs: Linux targets in the selection, and on a Linux host the
/// appimagetool that turns the prepared AppDir into the final `.AppImage`. Nothing here blocks the
/// publish itself.
/// </summary>
internal sealed class LinuxPublishPrerequisitesService
{
    /// <summary>
    /// Takes a tool name and gives its full path; a null or blank result counts as not found (see
    /// the check below).
    /// </summary>
    private readonly Func<string, string?> _toolResolver;
    private readonly Func<bool> _isLinuxHost;

    /// <summary>
    /// Null values fall back to a PATH lookup and OperatingSystem.IsLinux.
    /// </summary>
    public LinuxPublishPrerequisitesService(Func<string, string?>? toolResolver = null, Func<bool>? isLinuxHost = null)
    {
        _toolResolver = toolResolver ?? FindOnPath;
        _isLinuxHost = isLinuxHost ?? OperatingSystem.IsLinux;
    }

    public Task<LinuxPublishReadinessReport> EvaluateAsync(
        TelsarenProject project,
        string solutionFilePath,
        CancellationToken ct = default)
    {
        // An empty selection stands for the host's own RID, so that RID alone decides whether the
        // Linux checks apply.
        var rids = project.BuildSettings.TargetRids.Count == 0
            ? new List<string> { BuildTargetInfo.GetCurrentPlatformRid() }
            : project.BuildSettings.TargetRids;
        // The prefix match is ordinal and case-sensitive, so only lower-case "linux-" RIDs count;
        // otherwise the report carries false, an empty summary and no checks.
        if (project.Type != ProjectType.Desktop || !rids.Any(rid => rid.StartsWith("linux-", StringComparison.Ordinal)))
            return Task.FromResult(new LinuxPublishReadinessReport(false, string.Empty, Array.Empty<PublishReadinessCheck>()));

        if (!_isLinuxHost())
        {
            return Task.FromResult(new LinuxPublishReadinessReport(
                true,
                "Linux targets are selected. This host prepares the AppImage handoff; the final `.AppImage` is made on Linux.",
                [new PublishReadinessCheck(
                    "Linux host",
                    PublishReadinessStatus.Info,
                    "Studio is not running on Linux. Publish prepares the AppDir handoff and its instructions; run `appimagetool` on Linux to create the `.AppImage`.",
                    AffectsCurrentPublish: false,
                    AffectsConfiguredRelease: false)]));
        }

        // In both outcomes AffectsCurrentPublish is false, so a missing tool only warns and flags
        // the configured release.
        var toolPath = _toolResolver("appimagetool");
        var check = string.IsNullOrWhiteSpace(toolPath)
            ? new PublishReadinessCheck(
                "AppImage tool (`appimagetool`)",
                PublishReadinessStatus.Warning,
                "`appimagetool` was not found on PATH. Publish prepares the AppDir handoff; install `appimagetool` to create the `.AppImage` here.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true)
            : new PublishReadinessCheck(
                "AppImage tool (`appimagetool`)",
                PublishReadinessStatus.Ready,
                $"Found at `{toolPath}`. Studio can create the final `.AppImage` on this computer.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        return Task.FromResult(new LinuxPublishReadinessReport(
            true,
            string.IsNullOrWhiteSpace(toolPath)
                ? "Linux targets are selected. The AppDir handoff is prepared; `appimagetool` is needed for the final `.AppImage`."
                : "Linux targets are selected and this computer can create the final `.AppImage`.",
            [check]));
    }

    private static string? FindOnPath(string tool)
    {
        // Directories are searched in PATH order and the first hit wins; empty entries are
        // skipped, and an unset PATH yields null.
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Within one directory the bare name is tried first, so "appimagetool" wins over
            // "appimagetool.AppImage".
            foreach (var name in new[] { tool, tool + ".AppImage" })
            {
                var candidate = Path.Combine(directory, name);
                if (File.Exists(candidate))
                    return candidate;
            }
        }
        return null;
    }
}
