namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// Adds up the usage of every provider round of one run: token counts, cost and calls are summed,
/// while the context size and speed follow the latest round that reports them.
/// </summary>
internal sealed class ChatUsageAccumulator
{
    private ChatUsage? _total;

    public ChatUsage AddRound(ChatUsage round)
    {
        if (_total is null)
        {
            _total = round with { PeakInputTokens = Max(round.PeakInputTokens, round.InputTokens) };
            return _total;
        }

        _total = new ChatUsage(
            OutputTokens: Sum(_total.OutputTokens, round.OutputTokens),
            InputTokens: Sum(_total.InputTokens, round.InputTokens),
            ContextSize: round.ContextSize ?? _total.ContextSize,
            TokensPerSecond: round.TokensPerSecond ?? _total.TokensPerSecond,
            CachedInputTokens: Sum(_total.CachedInputTokens, round.CachedInputTokens),
            CacheWriteInputTokens: Sum(_total.CacheWriteInputTokens, round.CacheWriteInputTokens),
            ReasoningOutputTokens: Sum(_total.ReasoningOutputTokens, round.ReasoningOutputTokens),
            CostUsd: _total.CostUsd is null && round.CostUsd is null ? null : (_total.CostUsd ?? 0) + (round.CostUsd ?? 0),
            ProviderCallCount: _total.ProviderCallCount + round.ProviderCallCount,
            PeakInputTokens: Max(_total.PeakInputTokens, Max(round.PeakInputTokens, round.InputTokens)));
        return _total;
    }

    private static int? Sum(int? a, int? b) =>
        a is null && b is null ? null : (int)Math.Min(int.MaxValue, (long)(a ?? 0) + (b ?? 0));

    private static int? Max(int? a, int? b) =>
        a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);
}
