/*
 * Defines the JSON envelope for test protocol messages and the payload records it carries. A frame
 * stores its payload as a raw JsonElement, so Create serializes a typed payload with the shared
 * TestProtocolJson options and ReadPayload converts it back with the same options, with the caller
 * choosing T to match the payload.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.TestProtocol;

public sealed record TestProtocolFrame(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("invocationId")] string InvocationId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("messageKind")] string MessageKind,
    [property: JsonPropertyName("payload")] JsonElement Payload)
{
    /// <summary>
    /// T must match the payload's JSON shape, since the serializer throws on incompatible tokens.
    /// </summary>
    public T ReadPayload<T>()
        => JsonSerializer.Deserialize<T>(Payload, TestProtocolJson.Options)!;

    /// <summary>
    /// The protocol version is set to 1 on every frame built here.
    /// </summary>
    public static TestProtocolFrame Create<T>(
        string invocationId,
        long sequence,
        string messageKind,
        T payload)
        => new(
            1,
            invocationId,
            sequence,
            messageKind,
            JsonSerializer.SerializeToElement(payload, TestProtocolJson.Options));
}

public sealed record TestDebuggerBootstrap(
    int ProtocolVersion,
    string Endpoint,
    string SessionId,
    string Nonce);

public sealed record TestHelloPayload(
    string Nonce,
    int ProcessId,
    string HostVersion,
    int TestingApiVersion,
    string[]? CompiledRuntimeAbis = null)
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, and a null ABI list gives false rather than
    /// throwing.
    /// </summary>
    public bool SupportsCompiledRuntime(string runtimeAbi)
        => CompiledRuntimeAbis?.Contains(runtimeAbi, StringComparer.Ordinal) == true;
}

/// <summary>
/// Backend is "vm" whenever no value is supplied.
/// </summary>
public sealed record TestHelloAcceptedPayload(
    bool Accepted,
    string? Reason = null,
    string Backend = "vm");

public sealed record TestRunStartedPayload(
    int SelectedCount,
    DateTimeOffset StartedAt);

public sealed record TestStartedPayload(
    string StableId,
    string DisplayName);

public sealed record TestOutputPayload(
    string StableId,
    string Stream,
    string Text,
    DateTimeOffset Timestamp,
    bool Truncated);
