/*
 * Immutable records hold the result of fitting a conversation into a model's context window: the
 * chosen messages paired with a report of token estimates, counts of kept, dropped and compacted
 * messages, and flags derived from those counts.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services.AI.Orchestration;

internal sealed record ChatContextReport(
    int? MaximumContextTokens,
    ChatContextLimitSource LimitSource,
    int EstimatedInputTokens,
    int ReservedOutputTokens,
    int EstimatedTotalTokens,
    ChatTokenCountSource TokenCountSource,
    string? TokenCounterFallbackType,
    int IncludedPriorTurnCount,
    int OmittedPriorTurnCount,
    int IncludedPriorMessageCount,
    int OmittedPriorMessageCount,
    int ProjectedPriorMessageCount,
    int CurrentRunMessageCount,
    int CompactedCurrentRunMessageCount,
    int RepairMessageCount,
    int SummarizedPriorTurnCount,
    bool ConversationMemoryIncluded,
    bool Fits)
{
    public bool LimitKnown => MaximumContextTokens.HasValue;

    /// <summary>
    /// Looks only at omitted prior turns, so omitted prior messages alone leave this false.
    /// </summary>
    public bool WasTrimmed => OmittedPriorTurnCount > 0;

    /// <summary>
    /// Either count is enough: zero projected prior messages and two compacted current-run messages
    /// still gives true.
    /// </summary>
    public bool WasCompacted => ProjectedPriorMessageCount > 0 || CompactedCurrentRunMessageCount > 0;
}

internal sealed record ConversationContextSelection(
    IReadOnlyList<ConversationMessage> Messages,
    ChatContextReport Report);

internal sealed record ConversationTokenCount(
    int Tokens,
    ChatTokenCountSource Source,
    string? ProviderFallbackType);

internal sealed record ConversationMemoryContext(
    int ThroughCanonicalMessageIndex,
    string SourceProjectionSha256,
    int SourceTurnCount,
    string Summary);
