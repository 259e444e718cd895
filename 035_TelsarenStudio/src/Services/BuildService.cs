/*
 * Turns class sources into a non-release build by packing them, with settings and paths, into one
 * PublishRequest for a PublishService, then reducing its outcome to a success flag, primary
 * artifact path and errors. The static host-project lookups pass straight through to
 * PublishService.
 */
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Service that orchestrates the build and publish pipeline for an .oproj project.
/// </summary>
public class BuildService
{
    /// <summary>
    /// Each BuildService holds one PublishService and reuses it for every BuildAsync call.
    /// </summary>
    private readonly PublishService _publishService = new();

    /// <summary>
    /// Compile source files and optionally package into a platform executable.
    /// </summary>
    public async Task<BuildResult> BuildAsync(
        List<(string className, string source)> sources,
        BuildSettings buildSettings,
        string outputDirectory,
        string hostProjectPath,
        string rid,
        CancellationToken ct,
        IProgress<string>? progress = null,
        byte[]? appIconData = null,
        IReadOnlyList<DeployResource>? deployResources = null,
        ProjectMetadata? metadata = null,
        IReadOnlyList<EventHandlerSourceInfo>? eventHandlerSources = null)
    {
        // Release-only inputs are fixed here: IsRelease is false, no release process or P12 data
        // is passed, and Msix is the Windows format.
        var publishResult = await _publishService.PublishAsync(
            new PublishRequest(
                sources,
                buildSettings,
                metadata ?? new ProjectMetadata(),
                outputDirectory,
                hostProjectPath,
                rid,
                appIconData,
                deployResources,
                IsRelease: false,
                ReleaseProcess: null,
                P12Data: null,
                WindowsFormat: WindowsPublishFormat.Msix,
                eventHandlerSources
            ),
            ct,
            progress
        );

        // Only the primary artifact path survives as OutputPath, and the other publish result
        // fields are dropped.
        return new BuildResult(publishResult.Success, publishResult.PrimaryArtifactPath, publishResult.Errors);
    }

    public static string? FindHostProjectPath(string? rid = null)
    {
        return PublishService.FindHostProjectPath(rid);
    }

    public static string? FindDesktopHostProjectPath(string? rid = null)
    {
        return PublishService.FindDesktopHostProjectPath(rid);
    }

    public record BuildResult(
        bool Success,
        string? OutputPath,
        List<CompilationError> Errors);
}
