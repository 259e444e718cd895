namespace Telsaren.Studio.Services;

/// <summary>
/// A newer Studio release found by the update check, with the download for this platform when
/// the release lists one.
/// </summary>
public sealed record AvailableUpdate(
    string Version,
    string DisplayVersion,
    int? Build,
    DateTimeOffset? ReleasedAt,
    string? ReleaseNotesUrl,
    string? ReleaseNotes,
    UpdateReleaseDownload? PlatformDownload)
{
    public string NotificationText => $"Update available: Telsaren Studio {DisplayVersion}";
}
