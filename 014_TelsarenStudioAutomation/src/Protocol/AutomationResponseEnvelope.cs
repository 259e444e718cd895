/*
 * Defines the JSON reply shape for an automation request, generic over the result payload. Each
 * property's JSON key is fixed by its attribute, so renaming a C# property leaves the wire format
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Protocol;

/// <summary>
/// Both current-version fields are nullable longs, so a response may omit them.
/// </summary>
public sealed record AutomationResponseEnvelope<TResult>(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("result")] TResult? Result,
    [property: JsonPropertyName("currentSolutionRevision")] long? CurrentSolutionRevision,
    [property: JsonPropertyName("currentDocumentVersion")] long? CurrentDocumentVersion);
