namespace Telsaren.Studio.Models;

/// <summary>
/// What the main window asks the user before a plugin version switch is applied: a title, the
/// message, the label of the confirming action and optional details.
/// </summary>
public sealed record PluginVersionSwitchConfirmation(string Title, string Message, string Action, string? Details);
