namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The outcome of showing one notification; Telsaren reads each member by name as an Integer.
/// </summary>
internal enum DesktopNotificationResult
{
    Shown,
    Failed,
    InvalidNotification,
    PermissionRequired,
    PermissionDenied,
    RateLimited,
    Unsupported
}
