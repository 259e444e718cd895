namespace Telsaren.Studio.Services;

/// <summary>
/// One line of a publish readiness report: what was checked, its verdict and message, and whether
/// it bears on the publish now under way and on a configured signed release.
/// </summary>
internal sealed record PublishReadinessCheck(
    string Title,
    PublishReadinessStatus Status,
    string Message,
    bool AffectsCurrentPublish,
    bool AffectsConfiguredRelease);
