using System.Collections.Generic;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.VM;

namespace Telsaren.Studio.Services;

/// <summary>
/// The resolved web assets Studio launches: a bytecode function and its project manifest, with the build
/// settings, metadata, layout manifest, and deployment resources that shape the runtime host it spawns.
/// </summary>
internal sealed record WebRunPayload(
    TelsarenFunction Function,
    TelsarenProject Project,
    BuildSettings BuildSettings,
    ProjectMetadata ProjectMetadata,
    IReadOnlyList<WebPageLayoutManifestEntry> LayoutManifest,
    IReadOnlyList<DeployResource> DeployResources,
    WebCanvasClientCompiler.Result? CanvasClient = null,
    IReadOnlyList<WebImageAssetDeployment>? ImageAssets = null,
    WebInstallationDeployment? Installation = null);

/// <summary>
/// The file paths and identity material for one web host launch.
/// <see cref="IWebHostPlanFactory"/> turns it into a full <see cref="WebHostLaunchPlan"/>.
/// </summary>
internal sealed record WebHostLaunchInput(
    string BytecodePath,
    string DeploymentPath,
    string ResourceRoot,
    string LaunchCredential,
    string ReadinessNonce,
    string? DebugPipeName,
    string ListenUrl);

/// <summary>
/// Web host plan factory backed by <see cref="WebHostLaunchPlanFactory"/>.
/// </summary>
internal sealed class LocatorWebHostPlanFactory : IWebHostPlanFactory
{
    /// <summary>
    /// Fixed for the factory's lifetime, so every plan it creates uses the same host choice;
    /// switching host mode requires a new factory.
    /// </summary>
    private readonly bool _useDevelopmentHost;

    public LocatorWebHostPlanFactory(bool useDevelopmentHost)
    {
        _useDevelopmentHost = useDevelopmentHost;
    }

    /// <summary>
    /// Pure pass-through: the input's fields map one-to-one onto the static factory's parameters,
    /// with the stored host flag slotted in before the listen URL. Adding a field to
    /// WebHostLaunchInput needs a matching argument here.
    /// </summary>
    public WebHostLaunchPlan Create(WebHostLaunchInput input)
    {
        // Arguments are positional strings, so keep this order aligned with
        // WebHostLaunchPlanFactory.Create; a swapped pair still compiles.
        return WebHostLaunchPlanFactory.Create(
            input.BytecodePath,
            input.DeploymentPath,
            input.ResourceRoot,
            input.LaunchCredential,
            input.ReadinessNonce,
            input.DebugPipeName,
            _useDevelopmentHost,
            input.ListenUrl);
    }
}
