namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The outcome of showing one notification; Telsaren reads each member by name (the catalogue's names) as an Integer.
/// </summary>
internal enum DesktopNotificationResult
{
    Accepted,
    Failed,
    InvalidNotification,
    PermissionRequired,
    PermissionDenied,
    RateLimited,
    Unsupported
}
