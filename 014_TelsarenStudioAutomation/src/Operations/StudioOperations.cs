/*
 * Declares the ID strings and descriptors for the studio-level operations, and the records each
 * one reads and returns. Each descriptor pairs an ID with a second string and with its parameter
 * and result types. The registry switches on these constants to hand back these descriptors.
 */
using Telsaren.Studio.Automation.Models;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

public static class StudioOperations
{
    /// <summary>
    /// These must stay compile-time constants, because the registry uses them as switch patterns.
    /// </summary>
    public const string GetInfoId = "studio.get-info";
    public const string AppendOutputId = "output.append";
    public const string ClearOutputId = "output.clear";
    public const string ShowNotificationId = "notification.show";

    /// <summary>
    /// A getter-only property with an initializer is built once, so every lookup returns the same
    /// descriptor instance. Get-info uses "studio.read", while the three output and notification
    /// operations share "ui.notify".
    /// </summary>
    public static AutomationOperationDescriptor GetInfo { get; } =
        new(GetInfoId, "studio.read",
            typeof(StudioGetInfoParameters), typeof(StudioGetInfoResult));

    public static AutomationOperationDescriptor AppendOutput { get; } =
        new(AppendOutputId, "ui.notify",
            typeof(OutputAppendParameters), typeof(OutputAppendResult));

    public static AutomationOperationDescriptor ClearOutput { get; } =
        new(ClearOutputId, "ui.notify",
            typeof(OutputClearParameters), typeof(OutputClearResult));

    public static AutomationOperationDescriptor ShowNotification { get; } =
        new(ShowNotificationId, "ui.notify",
            typeof(NotificationShowParameters), typeof(NotificationShowResult));
}

/// <summary>
/// Records with no members stand in for operations that take no input or return no data.
/// </summary>
public sealed record StudioGetInfoParameters;

/// <summary>
/// Four of the version fields are strings, but ProtocolVersion is an integer.
/// </summary>
public sealed record StudioGetInfoResult(
    [property: JsonPropertyName("productName")]
    string ProductName,
    [property: JsonPropertyName("productVersion")]
    string ProductVersion,
    [property: JsonPropertyName("studioScriptingApiVersion")]
    string StudioScriptingApiVersion,
    [property: JsonPropertyName("automationApiVersion")]
    string AutomationApiVersion,
    [property: JsonPropertyName("protocolVersion")]
    int ProtocolVersion);

public sealed record OutputAppendParameters(
    [property: JsonPropertyName("text")] string Text);

public sealed record OutputAppendResult(
    [property: JsonPropertyName("retainedCharacterCount")]
    int RetainedCharacterCount);

public sealed record OutputClearParameters;

public sealed record OutputClearResult;

public sealed record NotificationShowParameters(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("severity")]
    AutomationNotificationSeverity Severity);

public sealed record NotificationShowResult;
