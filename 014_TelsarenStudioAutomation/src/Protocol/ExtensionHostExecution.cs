using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Protocol;

/// <summary>
/// The script the Studio asks the Extension Host to run, once the handshake is accepted: its
/// source, the capabilities its automation requests may claim, and the deadline of the whole run.
/// </summary>
public sealed record ExtensionHostExecuteRequest(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("invocationId")] string InvocationId,
    [property: JsonPropertyName("sourceName")] string SourceName,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("grantedCapabilities")] ImmutableArray<string> GrantedCapabilities,
    [property: JsonPropertyName("deadlineUtc")] DateTimeOffset DeadlineUtc);

/// <summary>
/// The outcome of a run. Status is one of <see cref="ExtensionHostExecutionStatuses"/>; Code
/// names a failure and is null on success.
/// </summary>
public sealed record ExtensionHostExecuteResult(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("invocationId")] string InvocationId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("message")] string Message)
{
    [JsonPropertyName("diagnostics")]
    public ImmutableArray<ExtensionHostDiagnostic> Diagnostics { get; init; } = [];

    [JsonPropertyName("stackFrames")]
    public ImmutableArray<ExtensionHostStackFrame> StackFrames { get; init; } = [];
}

/// <summary>A compile or runtime finding, located in the script's source.</summary>
public sealed record ExtensionHostDiagnostic(
    [property: JsonPropertyName("phase")] string Phase,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("line")] int Line,
    [property: JsonPropertyName("column")] int Column,
    [property: JsonPropertyName("length")] int Length);

public sealed record ExtensionHostStackFrame(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("line")] int Line,
    [property: JsonPropertyName("column")] int Column);

/// <summary>Script output sent while a run is in progress; Stream is stdout or stderr.</summary>
public sealed record ExtensionHostOutputMessage(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("invocationId")] string InvocationId,
    [property: JsonPropertyName("stream")] string Stream,
    [property: JsonPropertyName("text")] string Text);
