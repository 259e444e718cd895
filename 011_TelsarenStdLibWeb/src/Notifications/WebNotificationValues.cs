/*
 * Value sets for in-app and system notifications: kind, screen position, configuring or shown
 * state, permission and result. Result covers failures such as denied permission, no connection,
 * invalid content and rate limiting.
 */
namespace Telsaren.StdLib.Web.Notifications;

public enum WebInAppNotificationKindValue
{
    Information,
    Success,
    Warning,
    Error
}

public enum WebInAppNotificationPositionValue
{
    TopLeading,
    TopCentre,
    TopTrailing,
    BottomLeading,
    BottomCentre,
    BottomTrailing
}

public enum WebInAppNotificationState
{
    Configuring,
    Shown
}

public enum WebNotificationPermissionValue
{
    Unsupported,
    Prompt,
    Granted,
    Denied
}

public enum WebNotificationResultValue
{
    Shown,
    PermissionDenied,
    Unsupported,
    NotConnected,
    InvalidNotification,
    RateLimited
}
