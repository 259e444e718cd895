/*
 * Fits pending tool results into the input budget left for the next request by limiting how many
 * characters of each result are rendered. AllocateAsync counts the conversation with payload-free
 * records to get a baseline, derives a target input size, and renders every result at its cap; if
 * that overshoots, it repeatedly divides a character budget through Share, re-renders and
 * re-counts until the count fits or the budget reaches zero. Counting uses the provider until
 * cancellation is seen, then local estimates.
 */
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Result record assembled after one shared payload allocation pass.
/// </summary>
internal sealed record ToolResultBudgetReport(
  int ContextLimit,
  ChatTokenCountSource CountSource,
  int BaselineInputTokens,
  int PayloadInputAllowance,
  double Fraction,
  long OriginalCharacters,
  long DeliveredCharacters,
  int FinalInputTokens,
  bool Fits,
  bool CancellationFallback);

/// <summary>
/// Pairs the rendered records, in pending order, with the report of the pass that produced them.
/// </summary>
internal sealed record ToolResultAllocation(
  List<ToolResultRecord> Results,
  ToolResultBudgetReport Report);

/// <summary>
/// Shares one request's pre-dispatch persistent-input budget among its pending result records.
/// </summary>
internal static class ToolResultBudgetAllocator
{
  /// <summary>
  /// Local estimate for one record in a tool message with no tool definitions, used only to compare
  /// a record's full and empty renderings.
  /// </summary>
  private static int TokenEstimate(ToolResultRecord value)
  {
    var message = new ConversationMessage { Role = ConversationRole.Tool, ToolResults = [value] };
    return ConservativeChatTokenEstimator.EstimateInputTokens([message], []);
  }

  internal static async ValueTask<ToolResultAllocation> AllocateAsync(
    IReadOnlyList<PendingToolResult> pending,
    ToolResultSnapshotStore store,
    IReadOnlyList<ConversationMessage> selectedMessages,
    ConversationMessage assistantMessage,
    IReadOnlyList<ChatToolDefinition> tools,
    IChatProvider provider,
    ChatRunOptions options,
    ChatContextReport context,
    CancellationToken ct)
  {
    // Without a reported maximum, the working-context option is the limit and its source is
    // treated as Unknown.
    var limit = context.MaximumContextTokens ?? options.MaximumWorkingContextTokens;
    ChatContextLimitSource limitSource = context.MaximumContextTokens.HasValue
      ? context.LimitSource
      : ChatContextLimitSource.Unknown;
    // If cancellation is already requested, no provider count is attempted at all.
    var localOnly = ct.IsCancellationRequested;
    var cancellationFallback = localOnly;
    var prefix = selectedMessages.Append(assistantMessage).ToArray();

    // Counts the prefix plus one tool message carrying the given records. A cancellation during a
    // provider count switches this and every later count to the local estimator and marks the
    // report as a cancellation fallback.
    async ValueTask<ConversationTokenCount> countAsync(List<ToolResultRecord> values)
    {
      var messages = prefix.Append(new ConversationMessage { Role = ConversationRole.Tool, ToolResults = values })
        .ToArray();
      if (localOnly)
      {
        ChatTokenCountSource source = ConversationContextManager.GetFallbackTokenCountSource(limitSource);
        return new(source == ChatTokenCountSource.WorkingContextEstimate
          ? ConservativeChatTokenEstimator.EstimateWorkingInputTokens(messages, tools)
          : ConservativeChatTokenEstimator.EstimateInputTokens(messages, tools), source, "CancelledAllocationLocalFallback");
      }

      try
      {
        return await ConversationContextManager.CountInputTokensWithFallbackAsync(
          messages,
          tools,
          provider,
          options.ToProviderRequestOptions(),
          limitSource,
          preferredSource: null,
          ct: ct);
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested)
      {
        localOnly = true;
        cancellationFallback = true;
        ChatTokenCountSource source = ConversationContextManager.GetFallbackTokenCountSource(limitSource);
        return new(source == ChatTokenCountSource.WorkingContextEstimate
          ? ConservativeChatTokenEstimator.EstimateWorkingInputTokens(messages, tools)
          : ConservativeChatTokenEstimator.EstimateInputTokens(messages, tools), source, "CancelledAllocationLocalFallback");
      }
    }

    // Records without payload text measure the fixed cost of the results themselves.
    var metadataOnly = pending.Select(p => new ToolResultRecord
    {
      CallId = p.Call.Id,
      Name = p.Call.Name,
      Status = p.Result.Status,
      Code = p.Result.Code,
      MayHaveMutatedProjectState = p.Result.MayHaveMutatedProjectState,
      RetrySafe = p.Result.RetrySafe
    }).ToList();
    var baseline = await countAsync(metadataOnly);
    // Example: limit 100000, output 8000, baseline 2000, fraction 0.5 gives floor(90000 * 0.5) =
    // 45000, so targetInput is 47000; a baseline past the limit yields zero allowance.
    var inputAllowance = (int)Math.Floor(Math.Max(
      0L,
      (long)limit - options.MaximumOutputTokens - baseline.Tokens) * options.ToolResultInputBudgetFraction);
    var targetInput = baseline.Tokens + (long)inputAllowance;
    var perResult = options.MaximumContextTokens.HasValue
      ? options.KnownContextModelToolResultCharacterLimit
      : options.ModelToolResultCharacterLimit;
    var caps = pending.Select(p => Math.Min(p.RequestedLength, perResult)).ToArray();
    var delivered = caps;

    List<ToolResultRecord> RenderDelivered(int[] lengths) => pending
      .Select((p, i) => p.Render(lengths[i], store))
      .ToList();

    var results = RenderDelivered(delivered);
    var count = await countAsync(results);
    if (count.Tokens > targetInput)
    {
      // Results whose full rendering costs no more than their empty rendering keep their full length.
      var pinned = pending.Select((p, i) =>
        caps[i] == p.RequestedLength && TokenEstimate(p.Render(caps[i], store)) <= TokenEstimate(p.Render(0, store))
          ? caps[i]
          : 0).ToArray();
      var metadataCount = await countAsync(RenderDelivered(pinned));
      var payloadTokens = Math.Max(0, targetInput - metadataCount.Tokens);
      // The remaining token budget becomes a character budget at 3, 4 or 1 characters per token,
      // depending on how the count was produced.
      var charactersPerToken = metadataCount.Source == ChatTokenCountSource.WorkingContextEstimate
        ? 3
        : metadataCount.Source == ChatTokenCountSource.ProviderTokenizer
          ? 4 : 1;
      var characters = (int)Math.Min(int.MaxValue, payloadTokens * charactersPerToken);
      for (var attempt = 0; ; attempt++)
      {
        delivered = Share(
          [.. caps.Select((cap, i) => cap - pinned[i])],
          characters)
          .Select((amount, i) => amount + pinned[i]).ToArray();
        results = RenderDelivered(delivered);
        count = await countAsync(results);
        // The loop can end on a zero budget while still over target; the report's Fits flag shows
        // that case.
        if (count.Tokens <= targetInput || characters == 0) break;
        var denominator = Math.Max(1L, (long)count.Tokens - metadataCount.Tokens);
        // Example: 40000 characters that used 12500 payload tokens against a 10000 token budget
        // shrink to 40000 * 10000 / 12500 = 32000. Capping at characters - 1 keeps the budget
        // strictly falling, and after the eighth attempt it drops to zero so the next pass ends
        // with only pinned lengths.
        characters = attempt >= 7
          ? 0
          : (int)Math.Min(characters - 1L, (long)characters * payloadTokens / denominator);
      }
    }

    // DeliveredCharacters measures each delivered length against the result's source text from its
    // page start; Fits checks final input plus reserved output against the limit.
    var report = new ToolResultBudgetReport(
      limit,
      count.Source,
      baseline.Tokens,
      inputAllowance,
      options.ToolResultInputBudgetFraction,
      pending.Sum(p => (long)p.RequestedLength),
      pending.Select((p, i) => (long)ToolResultSnapshotStore.SafeLength(
        p.Page?.Snapshot.Text ?? p.Snapshot?.Text ?? p.FullText,
        p.Page?.Start ?? 0,
        delivered[i])).Sum(),
      count.Tokens,
      (long)count.Tokens + options.MaximumOutputTokens <= limit,
      cancellationFallback);
    return new(results, report);
  }

  /// <summary>
  /// Divides the budget in rounds, giving each active slot an equal quantum of at least one without
  /// passing its cap; full slots drop out. Example: caps [5, 100, 100], budget 60 gives rounds of
  /// 20, 7 and 1, ending at [5, 28, 27].
  /// </summary>
  internal static int[] Share(int[] caps, int budget)
  {
    int[] result = new int[caps.Length];
    var active = Enumerable.Range(0, caps.Length).Where(i => caps[i] > 0).ToList();
    while (budget > 0 && active.Count > 0)
    {
      var quantum = Math.Max(1, budget / active.Count);
      foreach (var index in active.ToArray())
      {
        var grant = Math.Min(Math.Min(quantum, caps[index] - result[index]), budget);
        result[index] += grant;
        budget -= grant;
        if (result[index] == caps[index]) active.Remove(index);
        if (budget == 0) break;
      }
    }
    return result;
  }
}
