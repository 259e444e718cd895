namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Describes the extension host process that IDE scripts run in; the main window passes one in
/// to replace the default host (tests do), or null for the default.
/// </summary>
internal sealed record ExtensionHostProcessSpec;
