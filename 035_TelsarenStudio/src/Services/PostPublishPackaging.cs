/*
 * Carries the request and paths for one publish target, and copies loose project resources into
 * its staging directory. The copy is skipped when the request already has a compiled application,
 * or when it is a release publish with web deployment input.
 */
using System;
using System.IO;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Studio.Services;

internal sealed record PublishTargetContext(
    PublishRequest Request,
    string AssemblyName,
    string PublishDirectory,
    string StagingDirectory,
    string ExecutablePath)
{
    /// <summary>
    /// Without a separate staging path, staging and publishing share one directory, so resources
    /// land directly in the publish output.
    /// </summary>
    internal PublishTargetContext(PublishRequest request, string assemblyName, string publishDirectory, string executablePath)
        : this(request, assemblyName, publishDirectory, publishDirectory, executablePath)
    {
    }

    internal Action? PrepareOutput { get; init; }

    /// <summary>
    /// The handoff folder sits under the publish directory, not staging, even when the two differ.
    /// </summary>
    internal string HandoffDirectory => Path.Combine(PublishDirectory, "Handoff");
}

internal static class PostPublishPackager
{
    internal static bool IsDesktopHost(string hostProjectPath)
    {
        return BundledHostLocator.IsDesktopHostPath(hostProjectPath);
    }

    internal static void StageLooseResources(PublishTargetContext context)
    {
        if (context.Request.CompiledApplication is not null)
            return;

        if (context.Request is { IsReleasePublish: true, WebDeploymentInput: not null })
        {
            return;
        }

        ProjectAssetDeployment.SyncResources(
            context.StagingDirectory,
            context.Request.DeployResources);
    }
}
