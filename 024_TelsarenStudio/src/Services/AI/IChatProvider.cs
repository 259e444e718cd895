/*
 * Describes what a chat provider can do, turns finish reasons into fixed lowercase string codes,
 * and defines the text, thinking and tool-call events that derive from ChatProviderEvent. The
 * capabilities record holds only flags, and the event records carry provider output as plain
 * strings.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Telsaren.Studio.Services.AI;

/// <summary>Features a chat provider supports.</summary>
public sealed record ChatProviderCapabilities(
    bool SupportsToolCalling,
    bool SupportsStructuredThinking,
    bool RequiresContinuationRoundTrip,
    bool SupportsMultipleToolCalls,
    bool CanReportUsage,
    bool CanReportNativeContextSize);

/// <summary>Stable machine-readable finish-reason codes.</summary>
public static class ChatProviderFinishReasonExtensions
{
    /// <summary>
    /// Maps each named reason to a snake_case code. A value outside these cases, such as a cast
    /// integer with no name, throws ArgumentOutOfRangeException instead of yielding a code.
    /// </summary>
    public static string ToCode(this ChatProviderFinishReason reason)
        => reason switch
        {
            ChatProviderFinishReason.Stop => "stop",
            ChatProviderFinishReason.ToolCalls => "tool_calls",
            ChatProviderFinishReason.Length => "length",
            ChatProviderFinishReason.ContentFiltered => "content_filtered",
            ChatProviderFinishReason.Safety => "safety",
            ChatProviderFinishReason.InvalidToolCall => "invalid_tool_call",
            ChatProviderFinishReason.ProviderError => "provider_error",
            ChatProviderFinishReason.ProtocolError => "protocol_error",
            ChatProviderFinishReason.Cancelled => "cancelled",
            ChatProviderFinishReason.TimedOut => "timed_out",
            ChatProviderFinishReason.Unknown => "unknown",
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
        };
}

public sealed record ChatTextEvent(string Text) : ChatProviderEvent;

public sealed record ChatThinkingEvent(string Text) : ChatProviderEvent;

/// <summary>
/// Arguments stay as raw JSON text, and Continuation is null unless the caller supplies one.
/// </summary>
public sealed record ChatToolCallEvent(
    string Id,
    string Name,
    string ArgumentsJson,
    ProviderContinuation? Continuation = null) : ChatProviderEvent;
