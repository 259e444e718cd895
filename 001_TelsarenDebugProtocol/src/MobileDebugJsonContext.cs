using System.Text.Json.Serialization;

namespace Telsaren.DebugProtocol;

/// <summary>
/// Source-generated JSON metadata for the debugger handshake payloads.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(MobileDebugHello))]
[JsonSerializable(typeof(MobileDebugHandshakeResponse))]
internal partial class MobileDebugJsonContext : JsonSerializerContext
{
}
