/*
 * Records how a chat run ended, as a termination reason and an optional message, and turns that
 * reason into a fixed lowercase code string with underscores.
 */
using System;

namespace Telsaren.Studio.Services.AI.Orchestration;

internal sealed record ChatRunOutcome(
    ChatRunTerminationReason Reason,
    string? Message = null)
{
    /// <summary>
    /// Each listed reason maps to its own fixed string. Reading Code for any other value, such as
    /// one cast from an unlisted integer, throws ArgumentOutOfRangeException, so a new enum member
    /// needs its own arm here.
    /// </summary>
    public string Code => Reason switch
    {
        ChatRunTerminationReason.Completed => "completed",
        ChatRunTerminationReason.EmptyResponse => "empty_response",
        ChatRunTerminationReason.OutputLimitReached => "output_limit_reached",
        ChatRunTerminationReason.ContentFiltered => "content_filtered",
        ChatRunTerminationReason.SafetyStopped => "safety_stopped",
        ChatRunTerminationReason.InvalidToolCall => "invalid_tool_call",
        ChatRunTerminationReason.ProviderError => "provider_error",
        ChatRunTerminationReason.Cancelled => "cancelled",
        ChatRunTerminationReason.UnknownProviderStop => "unknown_provider_stop",
        ChatRunTerminationReason.ProviderProtocolError => "provider_protocol_error",
        ChatRunTerminationReason.ProviderTimedOut => "provider_timed_out",
        ChatRunTerminationReason.ToolExecutionFailed => "tool_execution_failed",
        ChatRunTerminationReason.ResponseValidationFailed => "response_validation_failed",
        ChatRunTerminationReason.ContextLimitReached => "context_limit_reached",
        ChatRunTerminationReason.RunLimitReached => "run_limit_reached",
        _ => throw new ArgumentOutOfRangeException(nameof(Reason), Reason, null)
    };
}
