using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Detaches mutable publish inputs from UI-owned collections and arrays once a
/// service or background worker has accepted a request.
/// </summary>
internal static class PublishRequestSnapshot
{
    internal static PublishRequest Capture(PublishRequest request)
    {
        var sourceSettings = request.BuildSettings;
        // Settings are rebuilt field by field so the running publish holds its own list instances
        // rather than the editor's.
        var snapshotSettings = new BuildSettings
        {
            AppName = sourceSettings.AppName,
            MajorVersion = sourceSettings.MajorVersion,
            MinorVersion = sourceSettings.MinorVersion,
            PatchVersion = sourceSettings.PatchVersion,
            CommandLineArgs = sourceSettings.CommandLineArgs,
            IncludeODBCSupport = sourceSettings.IncludeODBCSupport,
            IncludeVideoSupport = sourceSettings.IncludeVideoSupport,
            TargetRids = sourceSettings.TargetRids.ToList(),
            WorkerProjectIds = sourceSettings.WorkerProjectIds.ToList(),
            DefaultWindow = sourceSettings.DefaultWindow,
            DefaultWebPage = sourceSettings.DefaultWebPage,
            WebRequestHandler = sourceSettings.WebRequestHandler
        };

        // The with-expression copies references only, so Sources, Metadata and the byte arrays are
        // copied here to detach them from later edits.
        var snapshot = request with
        {
            Sources = request.Sources.ToList(),
            Metadata = request.Metadata.DeepClone(),
            BuildSettings = snapshotSettings,
            // Takes the effective icons at capture time so later icon changes cannot alter this
            // publish.
            AppIcons = request.EffectiveAppIcons,
            AppIconData = request.AppIconData?.ToArray(),
            MacDmgBackgroundData = request.MacDmgBackgroundData?.ToArray(),
            // Each resource's byte array is copied as well as the list, since the editor could
            // rewrite resource data in place.
            DeployResources = request.DeployResources?
                .Select(resource => new DeployResource
                {
                    RelativePath = resource.RelativePath,
                    Data = resource.Data.ToArray(),
                    IsExecutable = resource.IsExecutable
                })
                .ToArray(),
            EventHandlerSources = request.EventHandlerSources?.ToArray(),
            PreflightErrors = request.PreflightErrors?.ToArray()
        };
        return snapshot;
    }
}
