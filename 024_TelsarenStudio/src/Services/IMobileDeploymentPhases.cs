using System;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services;

/// <summary>
/// The steps of one native iOS deployment, in the order a deployment runs them: compile the app's
/// image, stage the native project, build, install and launch it; the rest let a run reuse what an
/// earlier run built and installed. MobileSimulatorDeploymentPhases does them for the simulator and
/// for devices.
/// </summary>
internal interface IMobileDeploymentPhases
{
    /// <summary>What identifies the cached bundle this deployment built or reused.</summary>
    string? CacheIdentity { get; }

    /// <summary>Compiles the app; gives the image's SHA-256.</summary>
    Task<string> CompileAsync(MobileDeploymentRequest request, MobileDeploymentCache cache, IProgress<string> progress, CancellationToken ct);

    Task StageAsync(MobileDeploymentRequest request, MobileDeploymentCache cache, string imageSha256, IProgress<string> progress, CancellationToken ct);

    /// <summary>Builds the native app; gives the app bundle's path.</summary>
    Task<string> BuildAsync(MobileDeploymentRequest request, MobileDeploymentCache cache, IProgress<string> progress, CancellationToken ct);

    Task InstallAsync(MobileDeploymentRequest request, string appBundlePath, IProgress<string> progress, CancellationToken ct);

    /// <summary>Starts the installed app; gives its process id.</summary>
    Task<int> LaunchAsync(MobileDeploymentRequest request, string appBundlePath, IProgress<string> progress, CancellationToken ct);

    /// <summary>Null when the target can take the phase, else the failure's code and message.</summary>
    Task<(string Code, string Message)?> ValidateTargetAsync(MobileDeploymentRequest request, MobileDeploymentPhase forPhase, CancellationToken ct);

    Task<string> CurrentFingerprintAsync(CancellationToken ct);

    Task<bool> CanReuseCachedBundleAsync(MobileDeploymentCache cache, CancellationToken ct);

    /// <summary>The marker of the build installed on the target, if any.</summary>
    Task<MobileDeploymentMarker?> InstalledMarkerAsync(MobileDeploymentRequest request, CancellationToken ct);
}
