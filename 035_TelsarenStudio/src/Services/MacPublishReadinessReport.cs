namespace Telsaren.Studio.Services;

/// <summary>
/// The macOS signing and notarisation checks for a publish, as MacPublishPrerequisitesService
/// evaluates them and the publish dialog shows them.
/// </summary>
internal sealed record MacPublishReadinessReport(
    bool IsMacPublishTarget,
    bool CanContinueWithCurrentPublish,
    bool HasConfiguredReleaseChecks,
    bool IsReadyForConfiguredRelease,
    string Summary,
    IReadOnlyList<PublishReadinessCheck> Checks)
{
    public bool AppliesToSelection => IsMacPublishTarget;
}
