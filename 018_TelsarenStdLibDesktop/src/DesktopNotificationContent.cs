namespace Telsaren.StdLib.Desktop;

/// <summary>
/// What one desktop notification shows: its title and message, and the tag that lets a later
/// notification replace it.
/// </summary>
internal sealed record DesktopNotificationContent(string Title, string Message, string Tag);
