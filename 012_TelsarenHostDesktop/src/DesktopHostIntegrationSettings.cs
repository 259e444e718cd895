namespace Telsaren.Host.Desktop;

/// <summary>
/// How the host joins the desktop: whether a second launch starts another instance or hands its
/// documents to the running one, and whether opened documents go to the recent-documents list.
/// Unset values take the defaults: one instance, documents tracked.
/// </summary>
internal sealed record DesktopHostIntegrationSettings(bool AllowMultipleInstances, bool TrackRecentDocuments)
{
    internal static DesktopHostIntegrationSettings Resolve(bool? allowMultipleInstances, bool? trackRecentDocuments) =>
        new(allowMultipleInstances ?? false, trackRecentDocuments ?? true);
}
