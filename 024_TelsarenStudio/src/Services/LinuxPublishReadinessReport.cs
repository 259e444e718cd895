namespace Telsaren.Studio.Services;

/// <summary>
/// The Linux AppImage checks for a publish, as the publish dialog shows them. They never block
/// publishing.
/// </summary>
internal sealed record LinuxPublishReadinessReport(
    bool AppliesToSelection,
    string Summary,
    IReadOnlyList<PublishReadinessCheck> Checks);
