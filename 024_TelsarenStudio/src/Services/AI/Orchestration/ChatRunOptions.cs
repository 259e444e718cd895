/*
 * Holds the settings for one chat run: which tools may run, the active document, how much tool
 * output is kept and shown, how many rounds and tokens a run may use, and the timeouts. Each
 * property has a default and can only be set at creation, but nothing is checked until Validate
 * runs, which throws on the first bad value it finds. A copy made with a with-expression is also
 * unchecked until Validate runs on it. ToProviderRequestOptions passes a small subset of these
 * settings on to the provider request.
 */
using System;

namespace Telsaren.Studio.Services.AI.Orchestration;

internal sealed record ChatRunOptions
{
    public bool AllowWriteTools { get; init; }

    public bool AllowNetworkTools { get; init; }

    public ChatActiveDocumentKind ActiveDocumentKind { get; init; } =
        ChatActiveDocumentKind.None;

    public string? ActiveIdeScriptId { get; init; }

    /// <summary>
    /// Zero passes Validate for both character limits; only negative values throw.
    /// </summary>
    public int DisplayToolResultCharacterLimit { get; init; } = 2_000;

    public int ModelToolResultCharacterLimit { get; init; } = 8_000;

    public int KnownContextModelToolResultCharacterLimit { get; init; } = 64_000;

    /// <summary>
    /// Validate needs a finite value above zero and at most one, so 0.5 and 1.0 pass while 0, NaN
    /// or 1.5 throw.
    /// </summary>
    public double ToolResultInputBudgetFraction { get; init; } = 0.5;

    /// <summary>
    /// Validate needs both retention caps to be at least one.
    /// </summary>
    public int MaximumStoredToolResultCharacters { get; init; } = 32_000_000;

    public int MaximumStoredToolResultCount { get; init; } = 128;

    /// <summary>
    /// Zero is allowed here; only negative values throw.
    /// </summary>
    public int MaximumResponseRepairAttempts { get; init; } = 1;

    public int MaximumProviderCalls { get; init; } = 64;

    /// <summary>
    /// Null turns this cap off. The pattern "is &lt;= 0" in Validate only matches a non-null value,
    /// so null skips the check.
    /// </summary>
    public int? MaximumCumulativeInputTokens { get; init; } = 500_000;

    public int MaximumConsecutiveCachedReadRounds { get; init; } = 3;

    /// <summary>
    /// Validate needs at least 2, so the default of 3 passes and 1 throws.
    /// </summary>
    public int MaximumRepeatedStructuralFailures { get; init; } = 3;

    public int MaximumWorkingContextTokens { get; init; } = 262_144;

    public int MaximumOutputTokens { get; init; } = 8_192;

    /// <summary>
    /// Null means the window size is not known; a set value must be positive. Validate checks this
    /// and ContextLimitSource separately and never compares them.
    /// </summary>
    public int? MaximumContextTokens { get; init; }

    public ChatContextLimitSource ContextLimitSource { get; init; } =
        ChatContextLimitSource.Unknown;

    public ChatThinkingMode ThinkingMode { get; init; } = ChatThinkingMode.Enabled;

    /// <summary>
    /// The static defaults below are set before any instance exists, so these initializers get 15
    /// minutes and 90 seconds even though the fields are declared later in the file.
    /// </summary>
    public TimeSpan? ProviderInactivityTimeout { get; init; } =
        DefaultProviderInactivityTimeout;

    public TimeSpan? ToolExecutionTimeout { get; init; } =
        DefaultToolExecutionTimeout;

    public static readonly TimeSpan DefaultProviderInactivityTimeout =
        TimeSpan.FromMinutes(15);

    public static readonly TimeSpan DefaultToolExecutionTimeout =
        TimeSpan.FromSeconds(90);

    /// <summary>
    /// Each check runs in turn and the first failure throws, so a caller learns of one problem per
    /// call.
    /// </summary>
    internal void Validate()
    {
        if (DisplayToolResultCharacterLimit < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(DisplayToolResultCharacterLimit),
                "The display tool-result limit cannot be negative.");
        }

        if (ModelToolResultCharacterLimit < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ModelToolResultCharacterLimit),
                "The model tool-result limit cannot be negative.");
        }

        // All six conditions in this check report ToolResultInputBudgetFraction as the parameter
        // name, whichever one failed.
        if (KnownContextModelToolResultCharacterLimit < 0 ||
            !double.IsFinite(ToolResultInputBudgetFraction) ||
            ToolResultInputBudgetFraction <= 0 ||
            ToolResultInputBudgetFraction > 1 ||
            MaximumStoredToolResultCharacters <= 0 ||
            MaximumStoredToolResultCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ToolResultInputBudgetFraction),
                "Tool-result budgets and snapshot retention must be positive; the fraction must be at most one.");
        }

        if (MaximumResponseRepairAttempts < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximumResponseRepairAttempts),
                "The maximum response-repair count cannot be negative.");
        }

        if (MaximumProviderCalls <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximumProviderCalls),
                "The maximum provider-call count must be greater than zero.");
        }

        if (MaximumCumulativeInputTokens is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximumCumulativeInputTokens),
                "The cumulative input-token limit must be greater than zero when enabled.");
        }

        if (MaximumConsecutiveCachedReadRounds <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximumConsecutiveCachedReadRounds),
                "The cached-read round limit must be greater than zero.");
        }

        // With a limit of 1 the run would stop at the first failure, so Validate needs at least
        // two.
        if (MaximumRepeatedStructuralFailures <= 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximumRepeatedStructuralFailures),
                "The repeated structural-failure limit must be greater than one.");
        }

        if (MaximumWorkingContextTokens <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximumWorkingContextTokens),
                "The working-context target must be greater than zero.");
        }

        if (MaximumOutputTokens <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximumOutputTokens),
                "The maximum output-token count must be greater than zero.");
        }

        // Enum.IsDefined rejects values cast from integers that match no declared member, for
        // example (ChatActiveDocumentKind)99.
        if (!Enum.IsDefined(ActiveDocumentKind))
        {
            throw new ArgumentOutOfRangeException(
                nameof(ActiveDocumentKind),
                "The active document kind is not recognised.");
        }

        // Null means no script is active; any other text must pass Guid.TryParse.
        if (ActiveIdeScriptId is not null && !Guid.TryParse(ActiveIdeScriptId, out _))
        {
            throw new ArgumentException(
                "The active IDE Script ID must be a GUID when supplied.",
                nameof(ActiveIdeScriptId));
        }

        if (MaximumContextTokens is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaximumContextTokens),
                "The context-window limit must be greater than zero when known.");
        }

        if (!Enum.IsDefined(ContextLimitSource))
        {
            throw new ArgumentOutOfRangeException(
                nameof(ContextLimitSource),
                "The context-limit source is not recognised.");
        }

        if (!Enum.IsDefined(ThinkingMode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(ThinkingMode),
                "The thinking mode is not recognised.");
        }

        // Null turns the timeout off; a zero or negative span throws and does not mean no limit.
        if (ProviderInactivityTimeout is { } providerTimeout &&
            providerTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ProviderInactivityTimeout),
                "The provider inactivity timeout must be greater than zero when enabled.");
        }

        if (ToolExecutionTimeout is { } toolTimeout &&
            toolTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ToolExecutionTimeout),
                "The tool execution timeout must be greater than zero when enabled.");
        }
    }

    /// <summary>
    /// Only the output-token cap and the thinking mode are copied to the request; no other setting
    /// goes with it.
    /// </summary>
    internal ChatProviderRequestOptions ToProviderRequestOptions()
    {
        return new ChatProviderRequestOptions
        {
            MaximumOutputTokens = MaximumOutputTokens,
            ThinkingMode = ThinkingMode
        };
    }
}
