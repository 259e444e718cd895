/*
 * Defines the payload records carried inside protocol frames and the single set of JSON serializer
 * options used to write and read them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.TestProtocol;

/// <summary>
/// The result stays a raw JsonElement, so its shape is not tied to any type here.
/// </summary>
public sealed record TestFinishedPayload(JsonElement Result);

public sealed record TestRunFinishedPayload(
    int Passed,
    int Failed,
    int Errors,
    int Skipped,
    int Cancelled,
    long DurationMilliseconds);

public sealed record TestHostDiagnosticPayload(
    string Code,
    string Message,
    string? StableId = null);

public sealed record TestCancelPayload(string Reason);

/// <summary>Shared JSON options for protocol messages; unknown fields are ignored by additive message definitions.</summary>
public static class TestProtocolJson
{
    /// <summary>
    /// Web defaults give camelCase names, but case-insensitive matching is switched off, so names
    /// must match exactly; a null StableId is left out when writing.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
