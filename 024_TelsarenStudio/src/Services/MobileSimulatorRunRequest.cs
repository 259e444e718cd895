/*
 * Carries everything a mobile run needs, including a callback to recompute the fingerprint.
 * Callers derive changed copies with `with` expressions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services;

internal sealed record MobileSimulatorRunRequest(
    MobileDeploymentRequest Deployment,
    MobileHost.MobileReadinessReport Report,
    string Fingerprint,
    string SimulatorId,
    MobileCompilationManifest Manifest,
    string RuntimeAssetsPath,
    Func<CancellationToken, Task<string>> RevalidateFingerprint) {
  /// <summary>
  /// Not positional, so it stays null unless set in an initializer. Debug session creation rejects
  /// a null value.
  /// </summary>
  internal LicensedFeatureAuthorisation? Authorisation { get; init; }
}
