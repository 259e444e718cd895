namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Whether the app may show notifications; Telsaren reads each member by name as an Integer.
/// </summary>
internal enum DesktopNotificationPermission
{
    Unknown,
    Prompt,
    Allowed,
    Denied,
    Unsupported
}
