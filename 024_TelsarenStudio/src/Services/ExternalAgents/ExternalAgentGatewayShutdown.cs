using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.ExternalAgents;

/// <summary>
/// The last message a gateway sends a connected bridge before it closes the connection, with the
/// reason as a code and a message.
/// </summary>
internal sealed record ExternalAgentGatewayShutdown(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message);
