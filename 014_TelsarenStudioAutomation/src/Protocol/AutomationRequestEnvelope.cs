using System.Text.Json.Serialization;
using System.Collections.Immutable;

namespace Telsaren.Studio.Automation.Protocol;

/// <summary>
/// Represents a typed request sent from an extension process to Studio.
/// </summary>
/// <typeparam name="TParameters">The operation-specific parameter payload type.</typeparam>
public sealed record AutomationRequestEnvelope<TParameters>(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("extensionId")] string ExtensionId,
    [property: JsonPropertyName("operationId")] string OperationId,
    [property: JsonPropertyName("grantedCapabilities")] ImmutableArray<string> GrantedCapabilities,
    [property: JsonPropertyName("deadlineUtc")] DateTimeOffset DeadlineUtc,
    [property: JsonPropertyName("parameters")] TParameters Parameters);
