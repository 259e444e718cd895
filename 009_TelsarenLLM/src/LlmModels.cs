using System.Text.Json.Nodes;

namespace Telsaren.LLM;

/// <summary>
/// Whether the adapter can serve one feature.
/// </summary>
public sealed record LlmCapability(LlmSupport AdapterSupport);

/// <summary>
/// The features an adapter serves; each provider fills all of them.
/// </summary>
public sealed record LlmCapabilities(
    LlmCapability Streaming,
    LlmCapability ToolCalling,
    LlmCapability ParallelToolCalling,
    LlmCapability ReasoningSummary,
    LlmCapability ReasoningEffort,
    LlmCapability Continuation,
    LlmCapability Usage)
{
    public static LlmCapability AdapterSupports() => new(LlmSupport.Supported);
}

public sealed record LlmUsage(
    long? InputTokens = null,
    long? OutputTokens = null,
    long? CachedInputTokens = null,
    long? CacheWriteInputTokens = null,
    long? ReasoningTokens = null,
    long? TotalTokens = null);

/// <summary>
/// A provider's own record of a turn (native blocks, signatures, response ids), sent back to the
/// same provider on the next turn.
/// </summary>
public sealed record LlmContinuationEnvelope(string Provider, string Model, JsonObject Payload);

public sealed record LlmContentPart
{
    public LlmContentKind Kind { get; init; }
    public string Text { get; init; } = "";
    public string? MimeType { get; init; }
    /// <summary>Base64 data of an image or file part.</summary>
    public string? Data { get; init; }
    /// <summary>A provider-native part passed through as it is.</summary>
    public JsonNode? ProviderData { get; init; }
    /// <summary>The provider's own type name of such a part.</summary>
    public string? ProviderType { get; init; }

    public static LlmContentPart FromText(string text) => new() { Kind = LlmContentKind.Text, Text = text };

    public static LlmContentPart FromReasoningSummary(string text) =>
        new() { Kind = LlmContentKind.ReasoningSummary, Text = text };
}

public sealed record LlmToolCall
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string ArgumentsJson { get; init; } = "{}";
    public LlmContinuationEnvelope? Continuation { get; init; }
}

public sealed record LlmToolResult
{
    public string CallId { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsSuccess { get; init; }
    public string Content { get; init; } = "";
    public string? Code { get; init; }
}

public sealed record LlmMessage
{
    public LlmRole Role { get; init; }
    public IReadOnlyList<LlmContentPart> Content { get; init; } = [];
    public IReadOnlyList<LlmToolCall> ToolCalls { get; init; } = [];
    public IReadOnlyList<LlmToolResult> ToolResults { get; init; } = [];
    public LlmContinuationEnvelope? Continuation { get; init; }
    public JsonObject? ProviderMetadata { get; init; }

    /// <summary>The text parts joined in order.</summary>
    public string Text => string.Concat(Content.Where(part => part.Kind == LlmContentKind.Text).Select(part => part.Text));

    /// <summary>The reasoning summary parts joined in order, or null when there are none.</summary>
    public string? ReasoningSummary =>
        Content.Any(part => part.Kind == LlmContentKind.ReasoningSummary)
            ? string.Concat(Content.Where(part => part.Kind == LlmContentKind.ReasoningSummary).Select(part => part.Text))
            : null;
}

public sealed record LlmToolDefinition
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public JsonObject ParametersSchema { get; init; } = new() { ["type"] = "object" };
    public bool Strict { get; init; }
    public JsonObject? ProviderOptions { get; init; }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
            throw new LlmException(LlmErrorKind.InvalidRequest, "A tool needs a name.", "", "invalid_tool");
        if (ParametersSchema is null)
            throw new LlmException(LlmErrorKind.InvalidRequest, $"Tool '{Name}' needs a parameters schema.", "", "invalid_tool");
    }
}

public sealed record LlmRequestOptions
{
    public int MaximumOutputTokens { get; init; } = 8192;
    public LlmReasoningMode ReasoningMode { get; init; }
    public LlmReasoningEffort ReasoningEffort { get; init; }
    public bool ExposeReasoningSummary { get; init; }
    public LlmToolChoice ToolChoice { get; init; }
    /// <summary>Extra top-level request fields; never replaces a field the adapter writes.</summary>
    public JsonObject? ProviderOptions { get; init; }

    /// <summary>
    /// Only OpenAI-compatible endpoints may leave the output limit out.
    /// </summary>
    public void Validate(LlmProviderKind? provider = null)
    {
        if (MaximumOutputTokens <= 0 && provider != LlmProviderKind.OpenAiCompatible)
            throw new LlmException(LlmErrorKind.InvalidRequest, "MaximumOutputTokens must be positive.", "", "invalid_options");
    }
}

public sealed record LlmProviderRequest
{
    public required string Model { get; init; }
    public IReadOnlyList<LlmMessage> Messages { get; init; } = [];
    public IReadOnlyList<LlmToolDefinition> Tools { get; init; } = [];
    public LlmRequestOptions Options { get; init; } = new();
}

public sealed record LlmResponse
{
    public LlmMessage Message { get; init; } = new() { Role = LlmRole.Assistant };
    public LlmFinishReason FinishReason { get; init; }
    public string ProviderFinishReason { get; init; } = "";
    public LlmUsage Usage { get; init; } = new();
    public string? RequestId { get; init; }
    public JsonObject? ProviderMetadata { get; init; }
}

public abstract record LlmStreamEvent(LlmStreamEventKind Kind);

public sealed record LlmTextStreamEvent(string Text) : LlmStreamEvent(LlmStreamEventKind.Text);

public sealed record LlmReasoningStreamEvent(string Text) : LlmStreamEvent(LlmStreamEventKind.Reasoning);

public sealed record LlmToolCallStreamEvent(LlmToolCall ToolCall) : LlmStreamEvent(LlmStreamEventKind.ToolCall);

public sealed record LlmUsageStreamEvent(LlmUsage Usage) : LlmStreamEvent(LlmStreamEventKind.Usage);

public sealed record LlmCompletedStreamEvent(LlmResponse Response) : LlmStreamEvent(LlmStreamEventKind.Completed);

public sealed class LlmException(
    LlmErrorKind Kind,
    string message,
    string Provider,
    string? ProviderCode,
    int? StatusCode = null,
    string? RequestId = null,
    Exception? innerException = null) : Exception(message, innerException)
{
    public LlmErrorKind Kind { get; } = Kind;
    public string Provider { get; } = Provider;
    public string? ProviderCode { get; } = ProviderCode;
    public int? StatusCode { get; } = StatusCode;
    public string? RequestId { get; } = RequestId;
}
