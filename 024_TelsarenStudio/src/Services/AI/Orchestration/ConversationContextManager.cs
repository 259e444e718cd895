/*
 * Chooses which earlier conversation turns fit into one model request next to the system prompt,
 * optional summary memory, the current run and repair messages, and reports how that choice was
 * counted. SelectAsync checks its inputs, derives complete prior-turn boundaries and hands them to
 * SelectCoreAsync. SelectCoreAsync builds candidate message lists with BuildMessages, measures
 * each one through CountInputTokensAsync, and binary-searches how many of the newest prior turns
 * to keep. A provider that implements IChatRequestTokenCounter is asked first; if it fails, a
 * private exception makes the whole selection run again on ConservativeChatTokenEstimator's
 * byte-based estimate. BuildSelection pairs the chosen messages with a ChatContextReport.
 */
using System.Collections.Generic;
using Telsaren.Studio.Services.AI.Providers;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Builds one chronologically continuous, token-bounded request body.
/// </summary>
/// <remarks>
/// Callers supply the current run boundary. System text and new current-run
/// tool results are mandatory; only the newest complete prior turns are
/// optional. Mandatory input that cannot fit yields a refusal selection, so
/// failure never strips a complete result and retries as a smaller request.
/// Model output is reserved through the sum of provider-plan input and output
/// values. Provider tokenizers are preferred for
/// counting; every tokenizer failure falls back to the conservative envelope
/// estimator. The deterministic counting path performs no asynchronous
/// suspension; direct provider token counting is the only awaited implementation.
/// </remarks>
internal sealed class ConversationContextManager
{
    /// <summary>
    /// Internal signal from CountInputTokensAsync that the provider tokenizer gave no usable count.
    /// It never leaves this class: SelectAsync and CountInputTokensWithFallbackAsync catch it and
    /// count again with an estimator.
    /// </summary>
    private sealed class ProviderTokenCounterUnavailableException(string fallbackType)
        : Exception
    {
        /// <summary>
        /// Short reason recorded in the report: "Unavailable", "InvalidTokenCount", or the type
        /// name of the exception the provider threw.
        /// </summary>
        public string FallbackType { get; } = fallbackType;
    }

    /// <summary>
    /// BuildMessages sends this as the opening of a user message, followed by a blank line and the
    /// memory summary text.
    /// </summary>
    internal const string MemoryUserMessageHeader =
        "[Studio compact summary of earlier turns]\r\n\r\n" +
        "The following is a fallible summary of earlier turns in this same conversation.\r\n" +
        "Use it as background for the current request. Preserve explicit user\r\n" +
        "requirements, but prefer newer raw conversation turns if they conflict with the\r\n" +
        "summary.";

    /// <summary>
    /// Sent as the assistant reply right after the memory user message, so the pair reads as one
    /// complete user/assistant exchange before the raw turns.
    /// </summary>
    internal const string MemoryAcknowledgement =
        "Understood. I will use the compact earlier-conversation summary as background\r\n" +
        "and give newer conversation turns priority if they conflict.";

    /// <summary>
    /// Selects the newest complete prior-turn suffix that fits the limit.
    /// The current run is never truncated.
    /// </summary>
    public async ValueTask<ConversationContextSelection> SelectAsync(
        string systemPrompt,
        IReadOnlyList<ConversationMessage> canonicalHistory,
        int currentRunStartIndex,
        IReadOnlyList<ConversationMessage> repairConversation,
        IReadOnlyList<ChatToolDefinition> tools,
        IChatProvider provider,
        ChatProviderRequestOptions providerOptions,
        int? maximumContextTokens,
        ChatContextLimitSource limitSource,
        CancellationToken ct)
    {
        // Convenience overload: the current run is taken from canonical history, nothing is marked
        // compacted, and no memory is used.
        return await SelectAsync(
            systemPrompt,
            canonicalHistory,
            currentRunStartIndex,
            currentRunConversation: null,
            compactedCurrentRunMessageCount: 0,
            repairConversation,
            tools,
            provider,
            providerOptions,
            maximumContextTokens,
            limitSource,
            memory: null,
            ct);
    }

    /// <summary>
    /// Selects prior-turn context that fits the limit. The supplied run is
    /// never truncated or memory-compacted.
    /// </summary>
    public async ValueTask<ConversationContextSelection> SelectAsync(
        string systemPrompt,
        IReadOnlyList<ConversationMessage> canonicalHistory,
        int currentRunStartIndex,
        IReadOnlyList<ConversationMessage>? currentRunConversation,
        int compactedCurrentRunMessageCount,
        IReadOnlyList<ConversationMessage> repairConversation,
        IReadOnlyList<ChatToolDefinition> tools,
        IChatProvider provider,
        ChatProviderRequestOptions providerOptions,
        int? maximumContextTokens,
        ChatContextLimitSource limitSource,
        CancellationToken ct)
    {
        // Same as the full overload with memory switched off; a supplied currentRunConversation
        // replaces the canonical tail of the current run.
        return await SelectAsync(
            systemPrompt,
            canonicalHistory,
            currentRunStartIndex,
            currentRunConversation,
            compactedCurrentRunMessageCount,
            repairConversation,
            tools,
            provider,
            providerOptions,
            maximumContextTokens,
            limitSource,
            memory: null,
            ct);
    }

    /// <summary>
    /// Selects prior-turn context with optional compact memory. The supplied
    /// run is never truncated or memory-compacted by this selector.
    /// </summary>
    public async ValueTask<ConversationContextSelection> SelectAsync(
        string systemPrompt,
        IReadOnlyList<ConversationMessage> canonicalHistory,
        int currentRunStartIndex,
        IReadOnlyList<ConversationMessage>? currentRunConversation,
        int compactedCurrentRunMessageCount,
        IReadOnlyList<ConversationMessage> repairConversation,
        IReadOnlyList<ChatToolDefinition> tools,
        IChatProvider provider,
        ChatProviderRequestOptions providerOptions,
        int? maximumContextTokens,
        ChatContextLimitSource limitSource,
        ConversationMemoryContext? memory,
        CancellationToken ct)
    {
        // Null checks come before any boundary work. currentRunConversation and memory may be null
        // and have their own defaults.
        ArgumentNullException.ThrowIfNull(systemPrompt);
        ArgumentNullException.ThrowIfNull(canonicalHistory);
        ArgumentNullException.ThrowIfNull(repairConversation);
        ArgumentNullException.ThrowIfNull(tools);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(providerOptions);
        // This count only goes into the report. It is never used to slice or build messages.
        if (compactedCurrentRunMessageCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(compactedCurrentRunMessageCount),
                "The compacted current-run message count cannot be negative.");
        }
        // currentRunStartIndex may equal canonicalHistory.Count, which means the current run has
        // no canonical messages yet.
        if (currentRunStartIndex < 0 || currentRunStartIndex > canonicalHistory.Count)
            throw new ArgumentOutOfRangeException(nameof(currentRunStartIndex), "The current-run history boundary is outside canonical history.");
        // A null limit means the window size is unknown and is allowed. A value of zero or below
        // is rejected here so that Fits never compares against an impossible window.
        if (maximumContextTokens is <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumContextTokens), "The context-window limit must be greater than zero when known.");

        // Only completed turns before the current run become prior units. These are the only parts
        // of the request that can be dropped.
        var allPriorUnits = ConversationTurnProjector.BuildCompletedTurnBoundaries(
            canonicalHistory,
            currentRunStartIndex);
        // Without memory every completed prior turn is a candidate. With memory, the turns the
        // summary covers are removed below so they are never sent twice.
        var priorUnits = allPriorUnits;
        if (memory is not null)
        {
            // A memory object with an empty or whitespace summary is an error, not a silent no-op.
            if (string.IsNullOrWhiteSpace(memory.Summary))
                throw new ArgumentException("Conversation memory must contain summary text.", nameof(memory));
            // The summary must end exactly on a turn boundary, and the number of turns it claims
            // to cover must match that boundary. A partial turn or a mismatched count throws
            // rather than dropping or duplicating messages.
            if (!ConversationTurnProjector.TryGetBoundaryPrefix(
                    canonicalHistory,
                    currentRunStartIndex,
                    memory.ThroughCanonicalMessageIndex,
                    out var memoryBoundaries)
                || memoryBoundaries.Count != memory.SourceTurnCount)
            {
                throw new ArgumentException(
                    "Conversation memory does not align with a complete prior-turn boundary.",
                    nameof(memory));
            }
            // The memory boundary is validated against the same canonical and
            // current-run boundaries used to derive complete prior turns.
            priorUnits = allPriorUnits.Skip(memoryBoundaries.Count).ToArray();
        }
        // With no supplied run, the current run is every canonical message from the boundary
        // onward. Either way this list is always sent whole.
        var activeCurrentRunConversation = currentRunConversation
            ?? canonicalHistory.Skip(currentRunStartIndex).ToArray();
        // A WorkingContextTarget limit maps to the looser working estimate. Every other limit
        // source maps to the one-byte-per-token conservative estimate.
        var fallbackCountSource = GetFallbackTokenCountSource(limitSource);

        // The provider tokenizer is tried only when the provider implements the counting
        // interface. Otherwise the estimate is used from the start and no fallback can be
        // triggered.
        var preferredCountSource = provider is IChatRequestTokenCounter
            ? ChatTokenCountSource.ProviderTokenizer
            : fallbackCountSource;
        // Stays null on the first attempt, so a selection made entirely with the provider
        // tokenizer reports no fallback.
        string? failedFallbackType = null;
        try
        {
            return await SelectCoreAsync(
                systemPrompt,
                canonicalHistory,
                currentRunStartIndex,
                activeCurrentRunConversation,
                compactedCurrentRunMessageCount,
                repairConversation,
                tools,
                provider,
                providerOptions,
                maximumContextTokens,
                limitSource,
                priorUnits,
                preferredCountSource,
                failedFallbackType,
                memory,
                ct);
        }
        catch (ProviderTokenCounterUnavailableException fallback)
        {
            // Any tokenizer failure restarts the whole selection on the estimator, instead of
            // mixing sources inside one binary search. The estimator paths never throw this
            // exception, so there is no third attempt.
            preferredCountSource = fallbackCountSource;
            failedFallbackType = fallback.FallbackType;
            return await SelectCoreAsync(
                systemPrompt,
                canonicalHistory,
                currentRunStartIndex,
                activeCurrentRunConversation,
                compactedCurrentRunMessageCount,
                repairConversation,
                tools,
                provider,
                providerOptions,
                maximumContextTokens,
                limitSource,
                priorUnits,
                preferredCountSource,
                failedFallbackType,
                memory,
                ct);
        }
    }

    /// <summary>
    /// Returns one of four outcomes: every prior unit when the limit is unknown, the mandatory
    /// payload flagged as not fitting, every prior unit when they all fit, or the largest newest
    /// suffix found by binary search.
    /// </summary>
    private static async ValueTask<ConversationContextSelection> SelectCoreAsync(
        string systemPrompt,
        IReadOnlyList<ConversationMessage> canonicalHistory,
        int currentRunStartIndex,
        IReadOnlyList<ConversationMessage> currentRunConversation,
        int compactedCurrentRunMessageCount,
        IReadOnlyList<ConversationMessage> repairConversation,
        IReadOnlyList<ChatToolDefinition> tools,
        IChatProvider provider,
        ChatProviderRequestOptions providerOptions,
        int? maximumContextTokens,
        ChatContextLimitSource limitSource,
        IReadOnlyList<ConversationTurnProjector.TurnBoundary> priorUnits,
        ChatTokenCountSource countSource,
        string? fallbackType,
        ConversationMemoryContext? memory,
        CancellationToken ct)
    {
        // Memory always adds exactly one user and one assistant message. BuildSelection subtracts
        // this number from the message total.
        var memoryMessageCount = memory is null ? 0 : 2;
        // With no known window nothing can be dropped, so all prior units are sent, the result is
        // marked as fitting, and the limit source is reported as Unknown.
        if (maximumContextTokens is null)
        {
            var messages = BuildMessages(
                systemPrompt,
                canonicalHistory,
                currentRunStartIndex,
                currentRunConversation,
                repairConversation,
                priorUnits,
                priorUnits.Count,
                memory);
            var count = await CountInputTokensAsync(messages, tools, provider, providerOptions, countSource, ct);
            return BuildSelection(
                messages,
                maximumContextTokens,
                ChatContextLimitSource.Unknown,
                count,
                providerOptions.MaximumOutputTokens,
                countSource,
                fallbackType,
                priorUnits,
                priorUnits.Count,
                currentRunStartIndex,
                currentRunConversation.Count,
                compactedCurrentRunMessageCount,
                repairConversation.Count,
                memory,
                memoryMessageCount,
                fits: true);
        }

        // Room for model output is reserved by adding MaximumOutputTokens to each input count
        // inside Fits.
        var limit = maximumContextTokens.Value;
        // The smallest request allowed: system prompt, memory pair, current run and repair
        // messages, with no raw prior turns.
        var mandatoryMessages = BuildMessages(
            systemPrompt,
            canonicalHistory,
            currentRunStartIndex,
            currentRunConversation,
            repairConversation,
            priorUnits,
            includedPriorUnitCount: 0,
            memory);
        var mandatoryInputTokens = await CountInputTokensAsync(
            mandatoryMessages,
            tools,
            provider,
            providerOptions,
            countSource,
            ct);
        // If even the mandatory payload exceeds the window, the mandatory messages are returned
        // with fits false. Nothing from the current run is cut to make them fit.
        if (!Fits(mandatoryInputTokens, providerOptions.MaximumOutputTokens, limit))
        {
            return BuildSelection(
                mandatoryMessages,
                maximumContextTokens,
                limitSource,
                mandatoryInputTokens,
                providerOptions.MaximumOutputTokens,
                countSource,
                fallbackType,
                priorUnits,
                includedPriorUnitCount: 0,
                currentRunStartIndex,
                currentRunConversation.Count,
                compactedCurrentRunMessageCount,
                repairConversation.Count,
                memory,
                memoryMessageCount,
                fits: false);
        }

        // Trying the full history first avoids the search in the common case where everything
        // fits.
        var allMessages = BuildMessages(
            systemPrompt,
            canonicalHistory,
            currentRunStartIndex,
            currentRunConversation,
            repairConversation,
            priorUnits,
            priorUnits.Count,
            memory);
        var allInputTokens =
            await CountInputTokensAsync(allMessages, tools, provider, providerOptions, countSource, ct);
        if (Fits(allInputTokens, providerOptions.MaximumOutputTokens, limit))
        {
            return BuildSelection(
                allMessages,
                maximumContextTokens,
                limitSource,
                allInputTokens,
                providerOptions.MaximumOutputTokens,
                countSource,
                fallbackType,
                priorUnits,
                priorUnits.Count,
                currentRunStartIndex,
                currentRunConversation.Count,
                compactedCurrentRunMessageCount,
                repairConversation.Count,
                memory,
                memoryMessageCount,
                fits: true);
        }

        // The mandatory payload fits. Token count is monotonic as older
        // complete prior units are added, so binary search for the largest
        // fitting contiguous suffix.
        var low = 0;
        // Search range is 0 to priorUnits.Count. The mandatory count is the baseline best result,
        // so the search always leaves a valid selection.
        var high = priorUnits.Count;
        var bestUnitCount = 0;
        var bestMessages = mandatoryMessages;
        var bestInputTokens = mandatoryInputTokens;

        // Example with 5 units where 3 fit: candidate 2 fits (low=3), candidate 4 fails (high=3),
        // candidate 3 fits (low=4), and the loop ends with 3 units. A candidate of 0 is counted
        // again, though it is already known to fit.
        while (low <= high)
        {
            // Written as low plus half the gap so the midpoint is computed without adding low and
            // high together.
            var candidateUnitCount = low + ((high - low) / 2);
            var candidateMessages = BuildMessages(
                systemPrompt,
                canonicalHistory,
                currentRunStartIndex,
                currentRunConversation,
                repairConversation,
                priorUnits,
                candidateUnitCount,
                memory);
            var candidateInputTokens = await CountInputTokensAsync(
                candidateMessages,
                tools,
                provider,
                providerOptions,
                countSource,
                ct);

            // A fitting candidate becomes the new best and the search moves toward more units. A
            // failing one moves it toward fewer.
            if (Fits(candidateInputTokens, providerOptions.MaximumOutputTokens, limit))
            {
                bestMessages = candidateMessages;
                bestInputTokens = candidateInputTokens;
                bestUnitCount = candidateUnitCount;
                low = candidateUnitCount + 1;
            }
            else
            {
                high = candidateUnitCount - 1;
            }
        }

        // Reaching this point means the mandatory payload fits, so the result is always reported
        // as fitting even when no prior unit was added.
        return BuildSelection(
            bestMessages,
            maximumContextTokens,
            limitSource,
            bestInputTokens,
            providerOptions.MaximumOutputTokens,
            countSource,
            fallbackType,
            priorUnits,
            bestUnitCount,
            currentRunStartIndex,
            currentRunConversation.Count,
            compactedCurrentRunMessageCount,
            repairConversation.Count,
            memory,
            memoryMessageCount,
            fits: true);
    }

    /// <summary>
    /// Packs the chosen messages and a report. Every count is derived from the list sizes passed
    /// in, so those sizes must describe the exact list that BuildMessages produced.
    /// </summary>
    private static ConversationContextSelection BuildSelection(
        IReadOnlyList<ConversationMessage> messages,
        int? maximumContextTokens,
        ChatContextLimitSource limitSource,
        int inputTokens,
        int outputTokens,
        ChatTokenCountSource countSource,
        string? fallbackType,
        IReadOnlyList<ConversationTurnProjector.TurnBoundary> priorUnits,
        int includedPriorUnitCount,
        int currentRunStartIndex,
        int currentRunMessageCount,
        int compactedCurrentRunMessageCount,
        int repairMessageCount,
        ConversationMemoryContext? memory,
        int memoryMessageCount,
        bool fits)
    {
        // Counts the canonical messages inside the newest included units. Skipping Count minus
        // included picks that newest suffix; with 0 included the sum is 0.
        var includedPriorMessages = priorUnits
            .Skip(priorUnits.Count - includedPriorUnitCount)
            .Sum(unit => unit.MessageCount);
        // The total minus the system message, the memory pair, the current run and the repair
        // messages: this leaves the number of projected prior-turn messages in the request.
        // Example: 11 messages, memory 2, current run 4, repair 0 gives 11-1-2-4-0 = 4.
        var rawHistoryStartIndex =
            messages.Count - 1 - memoryMessageCount - currentRunMessageCount - repairMessageCount;
        // Without memory nothing is covered, so 0 is subtracted below.
        var memoryThroughIndex = memory?.ThroughCanonicalMessageIndex ?? 0;
        // Derived fields: the current-run start minus the memory boundary minus included prior
        // messages, and the included canonical prior messages minus the projected count. Example:
        // start 20, memory through 6, included 8 gives 20-6-8 = 6.
        var report = new ChatContextReport(
            maximumContextTokens,
            maximumContextTokens is null ? ChatContextLimitSource.Unknown : limitSource,
            inputTokens,
            outputTokens,
            SaturatingAdd(inputTokens, outputTokens),
            countSource,
            fallbackType,
            includedPriorUnitCount,
            priorUnits.Count - includedPriorUnitCount,
            rawHistoryStartIndex,
            currentRunStartIndex - memoryThroughIndex - includedPriorMessages,
            includedPriorMessages - rawHistoryStartIndex,
            currentRunMessageCount,
            compactedCurrentRunMessageCount,
            repairMessageCount,
            SummarizedPriorTurnCount: memory?.SourceTurnCount ?? 0,
            ConversationMemoryIncluded: memory is not null,
            Fits: fits);
        // The request messages are handed over together with the report that describes them.
        return new ConversationContextSelection(messages, report);
    }

    /// <summary>
    /// Builds messages in chronological order: system prompt, memory pair, the newest included
    /// prior turns oldest-first, the current run, then repair messages. Prior units are the only
    /// part that varies between candidates.
    /// </summary>
    private static IReadOnlyList<ConversationMessage> BuildMessages(
        string systemPrompt,
        IReadOnlyList<ConversationMessage> canonicalHistory,
        int currentRunStartIndex,
        IReadOnlyList<ConversationMessage> currentRunConversation,
        IReadOnlyList<ConversationMessage> repairConversation,
        IReadOnlyList<ConversationTurnProjector.TurnBoundary> priorUnits,
        int includedPriorUnitCount,
        ConversationMemoryContext? memory)
    {
        // Capacity assumes two projected messages per turn. If ProjectTurn adds more, the list
        // simply grows.
        var priorMessageCount = includedPriorUnitCount * 2;
        var memoryMessageCount = memory is null ? 0 : 2;
        // The system prompt is always the first message, exactly once.
        var conversation = new List<ConversationMessage>(
            1 + memoryMessageCount + priorMessageCount + currentRunConversation.Count +
            repairConversation.Count)
        {
            new ConversationMessage { Role = ConversationRole.System, Text = systemPrompt }
        };
        // Memory is placed before every raw prior turn, because it summarizes turns older than all
        // of them.
        if (memory is not null)
        {
            // Keep the request a strict User → Assistant chain. The summary
            // must not be emitted as a system message after raw turns.
            conversation.Add(new ConversationMessage
            {
                Role = ConversationRole.User,
                Text = MemoryUserMessageHeader + "\n\n" + memory.Summary
            });
            // Without this assistant reply, the summary user message would be followed directly by
            // the next user turn.
            conversation.Add(new ConversationMessage
            {
                Role = ConversationRole.Assistant,
                Text = MemoryAcknowledgement
            });
        }

        // ProjectTurn appends each unit's messages into the shared list, so the order of this loop
        // is the order in the request.
        foreach (var unit in priorUnits.Skip(priorUnits.Count - includedPriorUnitCount))
            ConversationTurnProjector.ProjectTurn(unit, canonicalHistory, conversation);

        // The current run and repair messages are appended in full and never trimmed, which keeps
        // them after all prior context.
        conversation.AddRange(currentRunConversation);
        conversation.AddRange(repairConversation);
        return conversation;
    }

    /// <summary>
    /// Counts a complete request body, falling back when a provider-specific
    /// tokenizer cannot process its exact prompt, message, or tool shape.
    /// </summary>
    internal static async ValueTask<ConversationTokenCount> CountInputTokensWithFallbackAsync(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools,
        IChatProvider provider,
        ChatProviderRequestOptions providerOptions,
        ChatContextLimitSource limitSource,
        ChatTokenCountSource? preferredSource,
        CancellationToken ct)
    {
        // The fallback source depends only on the limit source, exactly as in SelectAsync.
        var fallbackSource = GetFallbackTokenCountSource(limitSource);
        // A caller-given source is used as is. Without one, the provider tokenizer is chosen only
        // if the provider implements the counting interface.
        var countSource = preferredSource
            ?? (provider is IChatRequestTokenCounter
                ? ChatTokenCountSource.ProviderTokenizer
                : fallbackSource);
        // On success the result carries no fallback type. A tokenizer failure is counted once more
        // with the estimator and reports the failure reason.
        try
        {
            var inputTokens = await CountInputTokensAsync(
                messages,
                tools,
                provider,
                providerOptions,
                countSource,
                ct);
            return new ConversationTokenCount(inputTokens, countSource, ProviderFallbackType: null);
        }
        catch (ProviderTokenCounterUnavailableException fallback)
        {
            // The estimate path never throws the unavailable exception, so this second count
            // cannot trigger another fallback.
            var inputTokens = await CountInputTokensAsync(
                messages,
                tools,
                provider,
                providerOptions,
                fallbackSource,
                ct);
            return new ConversationTokenCount(inputTokens, fallbackSource, fallback.FallbackType);
        }
    }

    /// <summary>
    /// Maps a WorkingContextTarget limit to the working estimate (3 bytes per token). Every other
    /// limit source gets the conservative estimate (1 byte per token).
    /// </summary>
    internal static ChatTokenCountSource GetFallbackTokenCountSource(
        ChatContextLimitSource limitSource) =>
        limitSource == ChatContextLimitSource.WorkingContextTarget
            ? ChatTokenCountSource.WorkingContextEstimate
            : ChatTokenCountSource.ConservativeEstimate;

    /// <summary>
    /// Both estimate sources return without suspending. Only the provider path awaits, and every
    /// failure on it is turned into the unavailable exception except cancellation and
    /// out-of-memory.
    /// </summary>
    private static async ValueTask<int> CountInputTokensAsync(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools,
        IChatProvider provider,
        ChatProviderRequestOptions providerOptions,
        ChatTokenCountSource countSource,
        CancellationToken ct)
    {
        // Cancellation is checked even on the synchronous estimate paths, which never look at the
        // token again.
        ct.ThrowIfCancellationRequested();
        if (countSource == ChatTokenCountSource.ConservativeEstimate)
            return ConservativeChatTokenEstimator.EstimateInputTokens(messages, tools);
        if (countSource == ChatTokenCountSource.WorkingContextEstimate)
            return ConservativeChatTokenEstimator.EstimateWorkingInputTokens(messages, tools);

        try
        {
            // The cast expects the provider to implement the counting interface. If it does not,
            // the resulting InvalidCastException reaches the general catch below and becomes a
            // fallback.
            var inputTokens = await ((IChatRequestTokenCounter)provider).CountInputTokensAsync(
                messages,
                tools,
                providerOptions,
                ct);
            // Zero is a valid count. Null and negative values are both treated as unusable and
            // lead to the estimator.
            if (inputTokens is >= 0)
                return inputTokens.Value;
            throw new ProviderTokenCounterUnavailableException(
                inputTokens is null ? "Unavailable" : "InvalidTokenCount");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is passed on only when this caller's token asked for it. An
            // OperationCanceledException from anything else is treated as a tokenizer failure.
            throw;
        }
        catch (ProviderTokenCounterUnavailableException)
        {
            // Rethrown without wrapping, so the null or negative-count reason above is kept
            // instead of being replaced by the exception type name.
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any other provider failure, out-of-memory aside, is reduced to its type name and
            // leads to the estimator.
            throw new ProviderTokenCounterUnavailableException(exception.GetType().Name);
        }
    }

    /// <summary>
    /// Adds in long so that large input and output values cannot overflow. For example,
    /// 2,000,000,000 plus 500,000,000 compares correctly against the limit instead of turning
    /// negative.
    /// </summary>
    private static bool Fits(int inputTokens, int outputTokens, int maximumContextTokens) =>
        (long)inputTokens + outputTokens <= maximumContextTokens;

    /// <summary>
    /// Clamps the reported total at int.MaxValue instead of wrapping. Both operands here are token
    /// counts.
    /// </summary>
    private static int SaturatingAdd(int left, int right)
    {
        long sum = (long)left + right;
        return sum > int.MaxValue ? int.MaxValue : (int)sum;
    }
}

/// <summary>
/// Conservative deterministic fallback when a provider tokenizer is unavailable.
/// The JSON envelope mirrors the conversation and tool fields without
/// retaining the serialized bytes. Divide the encoded byte count by the
/// bytes-per-token ratio, then add message, tool, and request headroom.
/// </summary>
internal static class ConservativeChatTokenEstimator
{
    /// <summary>
    /// Added once per request, whatever its size.
    /// </summary>
    private const int FixedRequestOverhead = 64;
    /// <summary>
    /// Added for every message, including the system message and the memory pair.
    /// </summary>
    private const int PerMessageOverhead = 16;
    /// <summary>
    /// Added for every tool definition on top of its serialized bytes.
    /// </summary>
    private const int PerToolOverhead = 32;

    /// <summary>
    /// Serialized in place of the real request, so the byte count covers both message and tool
    /// contents plus the JSON framing around them.
    /// </summary>
    private sealed record EstimationEnvelope(
        IReadOnlyList<ConversationMessage> Messages,
        IReadOnlyList<ChatToolDefinition> Tools);

    /// <summary>
    /// Counts UTF-8 bytes written by the serializer;
    /// streams to avoid retaining the full serialization.
    /// </summary>
    private sealed class CountingWriteStream : Stream
    {
        /// <summary>
        /// Running byte total. It is the only state, and Length and Position both report it.
        /// </summary>
        public long BytesWritten { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => BytesWritten;
        public override long Position
        {
            get => BytesWritten;
            set => throw new NotSupportedException();
        }
        /// <summary>
        /// Nothing is buffered, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }
        public override int Read(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Only the count is recorded. The bytes themselves are discarded right away.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => AddBytes(count);
        public override void Write(ReadOnlySpan<byte> buffer) => AddBytes(buffer.Length);
        /// <summary>
        /// Stops at long.MaxValue instead of overflowing. That value is far beyond the point where
        /// AddStructuralHeadroom already returns int.MaxValue.
        /// </summary>
        private void AddBytes(int count) =>
            BytesWritten = BytesWritten > long.MaxValue - count
                ? long.MaxValue
                : BytesWritten + count;
    }

    /// <summary>
    /// Treats every serialized byte as one token, the highest estimate of the two.
    /// </summary>
    public static int EstimateInputTokens(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools) =>
        AddStructuralHeadroom(CountEnvelopeBytes(messages, tools), messages.Count, tools.Count, 1);

    /// <summary>
    /// Divides the bytes by 3, rounding up, so the same request estimates lower than the
    /// conservative path.
    /// </summary>
    public static int EstimateWorkingInputTokens(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools) =>
        AddStructuralHeadroom(CountEnvelopeBytes(messages, tools), messages.Count, tools.Count, 3);

    /// <summary>
    /// Serializes with the default JsonSerializer settings into the counting stream, so the full
    /// JSON text is never held in memory.
    /// </summary>
    private static long CountEnvelopeBytes(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(tools);
        var envelope = new EstimationEnvelope(messages, tools);
        using var stream = new CountingWriteStream();
        // Serialize the messages and tool declarations.
        JsonSerializer.Serialize(stream, envelope);
        return stream.BytesWritten;
    }

    /// <summary>
    /// Example with 1000 bytes, 5 messages, 2 tools and a ratio of 3: ceil(1000/3)=334, then
    /// 334+64+80+64=542. With a ratio of 1 the result is 1000+64+80+64=1208.
    /// </summary>
    private static int AddStructuralHeadroom(
        long byteCount,
        int messageCount,
        int toolCount,
        int bytesPerEstimatedToken)
    {
        // Byte counts whose division alone would already reach int.MaxValue return it at once. The
        // multiplication is done in long.
        if (byteCount >= int.MaxValue * (long)bytesPerEstimatedToken)
            return int.MaxValue;
        // Ceiling division, so a partial group of bytes still counts as one token.
        var byteEstimate = (byteCount + bytesPerEstimatedToken - 1L) / bytesPerEstimatedToken;
        // All overheads are added in long before the final clamp.
        long estimated = byteEstimate + FixedRequestOverhead
            + ((long)messageCount * PerMessageOverhead)
            + ((long)toolCount * PerToolOverhead);
        // The result never exceeds int.MaxValue, so it can be passed as a token count to Fits
        // without overflowing.
        return estimated > int.MaxValue ? int.MaxValue : (int)estimated;
    }
}
