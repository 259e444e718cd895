/*
 * Carries one named control command to the extension host, stamped with a protocol version.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Protocol;

public sealed record ExtensionHostControlMessage(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("command")] string Command);
