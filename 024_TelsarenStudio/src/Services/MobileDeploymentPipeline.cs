using System;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services;

/// <summary>How a native deployment ended: the launched app's process, or why it stopped.</summary>
internal sealed record MobileDeploymentResult(
    bool Succeeded,
    bool Cancelled,
    int? ProcessId,
    string? FailureCode,
    string? FailureMessage,
    bool UncertainDeviceEffects);

/// <summary>
/// Runs one native iOS deployment through its phases: checks the setup it was authorised against
/// is unchanged, then compiles, stages and builds (or reuses the bundle already installed when it
/// is the same build), installs and launches, checking the target before each phase.
/// </summary>
internal sealed class MobileDeploymentPipeline(IMobileDeploymentPhases phases)
{
    internal async Task<MobileDeploymentResult> DeployAsync(
        MobileDeploymentRequest request,
        MobileHost.MobileReadinessReport report,
        string fingerprint,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        progress ??= new Progress<string>();
        var uncertain = false;
        try
        {
            if (report.State != MobileHost.MobileReadinessState.Ready
                || !string.Equals(await phases.CurrentFingerprintAsync(ct).ConfigureAwait(false), fingerprint, StringComparison.Ordinal))
                return Failure("mob.setup.changed",
                    "The Mac's mobile setup changed since it was checked. Check mobile setup again, then run.", false);

            var cache = MobileDeploymentCache.For(request.Context);
            if (await phases.ValidateTargetAsync(request, MobileDeploymentPhase.Compile, ct).ConfigureAwait(false) is { } compileBlock)
                return Failure(compileBlock.Code, compileBlock.Message, false);
            var imageSha256 = await phases.CompileAsync(request, cache, progress, ct).ConfigureAwait(false);

            // The installed build is kept when it is this very build and its bundle is still cached.
            var expected = MobileDeploymentMarker.For(request, imageSha256);
            var installed = await phases.InstalledMarkerAsync(request, ct).ConfigureAwait(false);
            var reuse = installed is not null && installed with { CacheIdentity = null } == expected
                && await phases.CanReuseCachedBundleAsync(cache, ct).ConfigureAwait(false);
            var bundle = cache.AppBundlePath;
            if (!reuse)
            {
                foreach (var phase in new[] { MobileDeploymentPhase.Stage, MobileDeploymentPhase.Build })
                    if (await phases.ValidateTargetAsync(request, phase, ct).ConfigureAwait(false) is { } block)
                        return Failure(block.Code, block.Message, false);
                await phases.StageAsync(request, cache, imageSha256, progress, ct).ConfigureAwait(false);
                bundle = await phases.BuildAsync(request, cache, progress, ct).ConfigureAwait(false);
                if (await phases.ValidateTargetAsync(request, MobileDeploymentPhase.Install, ct).ConfigureAwait(false) is { } installBlock)
                    return Failure(installBlock.Code, installBlock.Message, false);
                // From here the target holds whatever part of the install was applied.
                uncertain = true;
                await phases.InstallAsync(request, bundle, progress, ct).ConfigureAwait(false);
                uncertain = false;
            }
            if (await phases.ValidateTargetAsync(request, MobileDeploymentPhase.Launch, ct).ConfigureAwait(false) is { } launchBlock)
                return Failure(launchBlock.Code, launchBlock.Message, false);
            var processId = await phases.LaunchAsync(request, bundle, progress, ct).ConfigureAwait(false);
            return new MobileDeploymentResult(true, false, processId, null, null, false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new MobileDeploymentResult(false, true, null, null, null, uncertain);
        }
        catch (MobileDeploymentPhaseException failure)
        {
            return Failure(failure.Code, failure.Message, uncertain || failure.Uncertain);
        }
    }

    private static MobileDeploymentResult Failure(string code, string message, bool uncertain) =>
        new(false, false, null, code, message, uncertain);
}
