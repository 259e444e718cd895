/*
 * Defines the JSON messages of an external agent gateway: a handshake and its result, then tool
 * requests and the Studio's responses. Each record is immutable data with no behavior. The
 * JsonPropertyName attributes fix the camelCase wire names, so renaming a C# property leaves the
 * JSON unchanged, but editing an attribute string changes what the other side must read. All four
 * messages carry an instanceId, and a request and its response share a requestId.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.ExternalAgents;

/// <summary>
/// Handshake message. It carries an integer protocol version, the minimum and target automation API
/// versions as strings, and the bridge product version, clientId and token.
/// </summary>
public sealed record ExternalAgentGatewayHandshake(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("minimumAutomationApiVersion")] string MinimumAutomationApiVersion,
    [property: JsonPropertyName("targetAutomationApiVersion")] string TargetAutomationApiVersion,
    [property: JsonPropertyName("bridgeProductVersion")] string BridgeProductVersion,
    [property: JsonPropertyName("clientId")] string ClientId,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("instanceId")] string InstanceId);

/// <summary>
/// Handshake reply, with Code and Message alongside Accepted. If the JSON omits permissions,
/// deserialization passes default(ImmutableArray), whose IsDefault is true and whose members throw,
/// so check IsDefault before reading it.
/// </summary>
public sealed record ExternalAgentGatewayHandshakeResult(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("automationApiVersion")] string AutomationApiVersion,
    [property: JsonPropertyName("studioProductVersion")] string StudioProductVersion,
    [property: JsonPropertyName("instanceId")] string InstanceId,
    [property: JsonPropertyName("permissions")] ImmutableArray<string> Permissions,
    [property: JsonPropertyName("connectionId")] string ConnectionId);

/// <summary>
/// Parameters stays a raw JsonElement for the named tool to interpret. DeadlineUtc keeps its offset
/// as a DateTimeOffset. ClaimedCapabilities becomes a default ImmutableArray when the JSON omits
/// it.
/// </summary>
public sealed record ExternalAgentGatewayRequest(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("instanceId")] string InstanceId,
    [property: JsonPropertyName("toolName")] string ToolName,
    [property: JsonPropertyName("operationId")] string OperationId,
    [property: JsonPropertyName("deadlineUtc")] DateTimeOffset DeadlineUtc,
    [property: JsonPropertyName("parameters")] JsonElement Parameters,
    [property: JsonPropertyName("claimedCapabilities")] ImmutableArray<string> ClaimedCapabilities);

/// <summary>
/// Studio reply to a request. Success mirrors Status == "success"; on failure Code and Message say
/// why and CorrelationId, when set, identifies the failure in the Studio's log.
/// </summary>
public sealed record ExternalAgentGatewayResponse(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("instanceId")] string InstanceId,
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("result")] JsonElement? Result,
    [property: JsonPropertyName("currentSolutionRevision")] long? CurrentSolutionRevision,
    [property: JsonPropertyName("currentDocumentVersion")] long? CurrentDocumentVersion,
    [property: JsonPropertyName("correlationId")] string? CorrelationId);
