using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.Services;

internal sealed record MobilePreviewRunRequest(
    Guid SolutionId,
    Guid ProjectId,
    MobileCompilationManifest Manifest,
    MobileExecutionTarget Target = MobileExecutionTarget.Iphone,
    BundledHost? VerifiedHost = null,
    // A shared feed lets all targets observe one live addressable scenario tree.
    MobilePreviewScenarioFeed? Scenarios = null);
