/*
 * Immutable records carry a chat run's inputs, the context plan built for it, and the streamed
 * events it emits, such as text, thinking deltas and text resets.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Studio.Services.AI;

namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Only the message, prompt, provider and options are required; the rest default to null, including
/// an async refresher that rebuilds the validation context under a cancellation token.
/// </summary>
internal sealed record ChatRunRequest(
    string UserMessage,
    string SystemPrompt,
    IChatProvider Provider,
    ChatRunOptions Options,
    ChatResponseValidationContext? ResponseValidationContext = null,
    ChatRunDiagnosticMetadata? DiagnosticMetadata = null,
    ChatUsage? InitialUsage = null,
    ConversationMemoryContext? Memory = null,
    Func<CancellationToken, Task<ChatResponseValidationContext>>? ResponseValidationContextRefresher = null);

internal sealed record ChatRunContextPlan(
    ChatContextReport ContextReport,
    int OmittedCompletedPriorTurnCount,
    int? CompactionBoundaryCanonicalMessageIndex,
    int CompactionSourceTurnCount,
    IReadOnlyList<ConversationMessage> ProjectedSource,
    string ProjectedSourceSha256,
    int EffectiveContextLimit,
    ChatContextLimitSource EffectiveContextLimitSource)
{
    public string? PreviousMemorySummary { get; init; }

    /// <summary>
    /// Left uninitialized, this is an empty array rather than null.
    /// </summary>
    public IReadOnlyList<ConversationMessage> NewProjectedSource { get; init; } = Array.Empty<ConversationMessage>();

    /// <summary>
    /// Omitting 2 completed turns gives true; omitting 0 gives false.
    /// </summary>
    public bool RequiresCompactionDecision => OmittedCompletedPriorTurnCount > 0;
}

internal abstract record ChatRunEvent;

internal sealed record ChatRunTextDeltaEvent(string Text) : ChatRunEvent;

/// <summary>
/// Carries no data; the event type alone signals the reset.
/// </summary>
internal sealed record ChatRunTextResetEvent : ChatRunEvent;

internal sealed record ChatRunThinkingDeltaEvent(string Text) : ChatRunEvent;
