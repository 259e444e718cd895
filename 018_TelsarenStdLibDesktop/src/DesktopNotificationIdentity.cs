namespace Telsaren.StdLib.Desktop;

/// <summary>
/// How the host presents itself to the platform's notification centre. IsDevelopment is true for
/// a --bytecode run, which has no installed package identity.
/// </summary>
internal sealed record DesktopNotificationIdentity(
    string DisplayName,
    string ApplicationIdentifier,
    string? DesktopEntryName,
    string? IconName,
    string? IconPath,
    bool IsDevelopment);
