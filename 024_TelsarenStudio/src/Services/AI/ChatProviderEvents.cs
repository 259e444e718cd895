using System.Runtime.CompilerServices;

namespace Telsaren.Studio.Services.AI;

/// <summary>
/// Event emitted by <see cref="IChatProvider.StreamAsync"/> as the response
/// streams.
/// </summary>
public abstract record ChatProviderEvent;

/// <summary>Raw text delta. <see cref="ReasoningTextDelta"/> must not be played into answer-only TTS.</summary>
public sealed record ChatDeltaEvent(string TextDelta, string? ReasoningTextDelta = null) : ChatProviderEvent;

/// <summary>A tool call's metadata or JSON-argument text is available.</summary>
public sealed record ChatToolCallDeltaEvent(
    string? Id = null,
    string? Name = null,
    string? ArgumentsJsonDelta = null,
    ProviderContinuation? Continuation = null) : ChatProviderEvent;

/// <summary>Why a provider stream stopped.</summary>
public sealed record ChatProviderTerminalEvent(
    ChatProviderFinishReason Reason,
    string? ProviderCode = null,
    string? Diagnostic = null,
    string? ReasoningDetailsJson = null,
    ProviderContinuation? Continuation = null) : ChatProviderEvent
{
    /// <summary>
    /// Derived from Reason on every read rather than stored, so the code always matches the finish
    /// reason even when a copy is made with a different Reason through a with-expression.
    /// </summary>
    public string Code => Reason.ToCode();
}

/// <summary>Token / timing counters. Any field may be null if the provider
/// doesn't report it on streaming responses.</summary>
public sealed record ChatUsage(
    int? OutputTokens,
    int? InputTokens,
    int? ContextSize,
    double? TokensPerSecond,
    int? CachedInputTokens = null,
    int? CacheWriteInputTokens = null,
    int? ReasoningOutputTokens = null,
    decimal? CostUsd = null,
    int ProviderCallCount = 1,
    int? PeakInputTokens = null);

/// <summary>Metadata deliberately outside the text stream.</summary>
public sealed record ChatUsageEvent(ChatUsage Usage) : ChatProviderEvent;
