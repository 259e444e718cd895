/*
 * Declares the external-agent gateway protocol's integer version and its camelCase message type
 * names: handshake and handshake result, request and response, cancel, and shutdown.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.ExternalAgents;

public static class ExternalAgentGatewayProtocolVersion
{
    public const int Current = 1;
}

public static class ExternalAgentGatewayMessageTypes
{
    public const string Handshake = "handshake";
    public const string HandshakeResult = "handshakeResult";
    public const string Request = "request";
    public const string Response = "response";
    public const string Cancel = "cancel";
    public const string Shutdown = "shutdown";
}
