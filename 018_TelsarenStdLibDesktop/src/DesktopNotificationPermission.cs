namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Whether the app may show notifications; Telsaren reads each member by name (the catalogue's names) as an Integer.
/// </summary>
internal enum DesktopNotificationPermission
{
    Unknown,
    Prompt,
    Granted,
    Denied,
    Unsupported
}
