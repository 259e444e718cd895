/*
 * Bundles what an extension host is given at launch: transport kind, endpoint, extension id,
 * nonce, minimum and target automation API versions, and optional script-debug settings.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Protocol;

/// <summary>
/// IdeScriptDebug defaults to null, so a launch without script debugging can leave it out.
/// </summary>
public sealed record ExtensionHostLaunchBootstrap(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("transportKind")] string TransportKind,
    [property: JsonPropertyName("endpoint")] string Endpoint,
    [property: JsonPropertyName("extensionId")] string ExtensionId,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("minimumAutomationApiVersion")] string MinimumAutomationApiVersion,
    [property: JsonPropertyName("targetAutomationApiVersion")] string TargetAutomationApiVersion,
    [property: JsonPropertyName("ideScriptDebug")] ExtensionHostIdeScriptDebugBootstrap? IdeScriptDebug = null);
