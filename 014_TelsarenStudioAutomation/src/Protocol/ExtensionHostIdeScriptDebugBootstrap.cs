/*
 * Holds the endpoint, session id and nonce for IDE script debugging, sent inside the launch
 * bootstrap's optional ideScriptDebug field.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Protocol;

public sealed record ExtensionHostIdeScriptDebugBootstrap(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("endpoint")] string Endpoint,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("nonce")] string Nonce);
