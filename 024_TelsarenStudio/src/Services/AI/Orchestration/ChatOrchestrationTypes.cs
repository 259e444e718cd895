/*
 * Declares the types used for chat orchestration. They cover the compaction decision, the kind of
 * active document, an async handler delegate for run events, the reasons a run terminates, and
 * where a context limit or a token count comes from.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.AI.Orchestration;

public enum ConversationCompactionDecision
{
    Cancel,
    CompactAndContinue,
    UseRecentTurns
}

internal enum ChatActiveDocumentKind
{
    None,
    ProjectSource,
    IdeScript
}

/// <summary>
/// Returns a ValueTask, so a handler that finishes synchronously does not need to allocate a Task.
/// </summary>
internal delegate ValueTask ChatRunEventHandler(ChatRunEvent runEvent);

internal enum ChatRunTerminationReason
{
    Completed,
    EmptyResponse,
    OutputLimitReached,
    ContentFiltered,
    SafetyStopped,
    InvalidToolCall,
    ProviderError,
    Cancelled,
    UnknownProviderStop,
    ProviderProtocolError,
    ProviderTimedOut,
    ToolExecutionFailed,
    ResponseValidationFailed,
    ContextLimitReached,
    RunLimitReached
}

internal enum ChatContextLimitSource
{
    Unknown,
    Configured,
    Provider,
    WorkingContextTarget
}

internal enum ChatTokenCountSource
{
    ConservativeEstimate,
    WorkingContextEstimate,
    ProviderTokenizer
}
