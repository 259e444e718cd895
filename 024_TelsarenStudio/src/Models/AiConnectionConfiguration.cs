using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

/// <summary>
/// Every limit setter clamps or normalizes its input, so values read back through the setters, such
/// as during JSON deserialization, always land inside the documented ranges.
/// </summary>
public class AiConnectionConfiguration
{
    /// <summary>
    /// Minimum supported output-token value.
    /// </summary>
    public const int MinimumOutputTokens = 1;

    /// <summary>
    /// Default maximum assistant output-token value.
    /// </summary>
    public const int DefaultMaximumOutputTokens = 8_192;

    /// <summary>
    /// Upper bound for explicit assistant output-token enforcement.
    /// </summary>
    public const int MaximumOutputTokensLimit = 1_048_576;

    /// <summary>
    /// Minimum supported provider-call limit.
    /// </summary>
    public const int MinimumProviderCalls = 1;

    /// <summary>
    /// Default maximum provider calls per conversation turn.
    /// </summary>
    public const int DefaultMaximumProviderCalls = 64;

    /// <summary>
    /// Minimum provider inactivity timeout, in minutes.
    /// </summary>
    public const int MinimumProviderInactivityTimeoutMinutes = 1;

    /// <summary>
    /// Default provider inactivity timeout, in minutes.
    /// </summary>
    public const int DefaultProviderInactivityTimeoutMinutes = 15;

    /// <summary>
    /// Maximum provider inactivity timeout, in minutes.
    /// </summary>
    public const int MaximumProviderInactivityTimeoutMinutes = 1_440;

    /// <summary>
    /// Starts at 15 minutes. Null is kept as null and is never clamped, so it stays distinct from
    /// any number of minutes.
    /// </summary>
    private int? _providerInactivityTimeoutMinutes = DefaultProviderInactivityTimeoutMinutes;

    /// <summary>
    /// Minimum supported context-size value.
    /// </summary>
    public const int MinimumContextSize = 2_048;

    /// <summary>
    /// Upper bound for an explicit shared provider context window.
    /// </summary>
    public const int MaximumContextSize = 16_777_216;

    /// <summary>
    /// Context window used when automatic detection cannot learn the limit.
    /// </summary>
    public const int DefaultContextSizeOverride = 262_144;

    /// <summary>
    /// Minimum usable adaptive working-context tokens.
    /// </summary>
    public const int MinimumWorkingContextTokens = 8_192;

    /// <summary>
    /// Default adaptive working-context tokens when no provider context window is known.
    /// </summary>
    public const int DefaultWorkingContextTokens = 262_144;

    /// <summary>
    /// Upper bound for a selected working-context token size.
    /// </summary>
    public const int MaximumWorkingContextTokens = 16_777_216;

    /// <summary>
    /// Percentage of a known provider window used by automatic working-context sizing.
    /// </summary>
    public const int AutomaticWorkingContextPercentage = 95;

    /// <summary>
    /// Smallest automatic cumulative conversation-input sending limit.
    /// </summary>
    public const int AutomaticCumulativeInputTokenFloor = 500_000;

    /// <summary>
    /// Default fixed cumulative conversation-input sending limit.
    /// </summary>
    public const int DefaultFixedCumulativeInputTokens = AutomaticCumulativeInputTokenFloor;

    /// <summary>
    /// Minimum fixed cumulative conversation-input sending limit.
    /// </summary>
    public const int MinimumFixedCumulativeInputTokens = 10_000;

    /// <summary>
    /// Upper bound for a fixed cumulative conversation-input sending limit.
    /// </summary>
    public const int MaximumFixedCumulativeInputTokens = 100_000_000;

    /// <summary>
    /// Null means the context window is detected automatically. A non-null value is always within
    /// 2_048..16_777_216.
    /// </summary>
    private int? _contextSize;
    /// <summary>
    /// Null selects automatic working-context sizing in ResolveWorkingContextTokens. A non-null
    /// value is always within 8_192..16_777_216.
    /// </summary>
    private int? _workingContextTokens;
    private AiCumulativeInputLimitMode _cumulativeInputLimitMode;
    private int _fixedCumulativeInputTokens = DefaultFixedCumulativeInputTokens;
    private int _maximumOutputTokens = DefaultMaximumOutputTokens;
    private int _maximumProviderCalls = DefaultMaximumProviderCalls;
    
    /// <summary>
    /// The AI provider.
    /// </summary>
    public virtual AiProvider Provider { get; set; }
    
    /// <summary>
    /// The base URL for the provider.
    /// </summary>
    public virtual string BaseUrl { get; set; } = "http://localhost:11434";
    
    /// <summary>
    /// Optional API key.
    /// </summary>
    public virtual string ApiKey { get; set; } = "";
    
    /// <summary>
    /// The model name to use.
    /// </summary>
    public virtual string ModelName { get; set; } = "llama3.2";
    
    /// <summary>
    /// Gets or sets whether assistant thinking should be enabled.
    /// </summary>
    public virtual bool EnableThinking { get; set; } = true;

    /// <summary>
    /// Maximum tokens the provider may generate for one assistant request.
    /// </summary>
    public virtual int MaximumOutputTokens
    {
        get => _maximumOutputTokens;
        // Out-of-range values are clamped rather than rejected. For example, 0 becomes 1 and
        // 2_000_000 becomes 1_048_576.
        set => _maximumOutputTokens = Math.Clamp(
            value,
            MinimumOutputTokens,
            MaximumOutputTokensLimit);
    }
    
    /// <summary>
    /// Maximum provider calls while answering one conversation turn.
    /// </summary>
    public virtual int MaximumProviderCalls
    {
        get => _maximumProviderCalls;
        // Only a lower bound applies, so 0 or a negative value becomes 1 and large values are kept
        // as given.
        set => _maximumProviderCalls = Math.Max(MinimumProviderCalls, value);
    }

    /// <summary>
    /// Maximum quiet period, in minutes, while waiting for a provider response.
    /// Streaming output or tool progress resets the period.
    /// </summary>
    public virtual int? ProviderInactivityTimeoutMinutes
    {
        // A non-null value is clamped to 1..1_440 minutes. For example, 0 becomes 1 and 5_000
        // becomes 1_440.
        get => _providerInactivityTimeoutMinutes;
        set => _providerInactivityTimeoutMinutes = value is null
            ? null
            : Math.Clamp(
                value.Value,
                MinimumProviderInactivityTimeoutMinutes,
                MaximumProviderInactivityTimeoutMinutes);
    }

    /// <summary>
    /// The configured context-size override, or null to detect it automatically.
    /// </summary>
    public virtual int? ContextSize
    {
        get => _contextSize;
        set => _contextSize = value is null
            ? null
            : Math.Clamp(
                value.Value,
                MinimumContextSize,
                MaximumContextSize);
    }

    /// <summary>
    /// Requested adaptive working-context size, or null to use automatic mode.
    /// </summary>
    public virtual int? WorkingContextTokens
    {
        get => _workingContextTokens;
        set => _workingContextTokens = value is null
            ? null
            : Math.Clamp(
                value.Value,
                MinimumWorkingContextTokens,
                MaximumWorkingContextTokens);
    }

    /// <summary>
    /// Determines how cumulative conversation-input tokens are limited.
    /// </summary>
    public virtual AiCumulativeInputLimitMode CumulativeInputLimitMode
    {
        get => _cumulativeInputLimitMode;
        // A numeric value that is not a defined member, for example one read from JSON, falls back
        // to Automatic. This keeps the switch in ResolveMaximumCumulativeInputTokens from reaching
        // its throwing arm through this setter.
        set => _cumulativeInputLimitMode = Enum.IsDefined(value)
            ? value
            : AiCumulativeInputLimitMode.Automatic;
    }

    /// <summary>
    /// Fixed cumulative conversation-input tokens to send to the provider.
    /// </summary>
    public virtual int FixedCumulativeInputTokens
    {
        get => _fixedCumulativeInputTokens;
        // The value is clamped to 10_000..100_000_000, so a fixed limit can never be zero or
        // unbounded. NoLimit is the only way to remove the limit.
        set => _fixedCumulativeInputTokens = Math.Clamp(
            value,
            MinimumFixedCumulativeInputTokens,
            MaximumFixedCumulativeInputTokens);
    }

    /// <summary>
    /// Resolves the usable working-context size for the enabled window source.
    /// </summary>
    /// <param name="maximumContextTokens">A known provider-confirmed maximum, or null.</param>
    /// <returns>The working-context tokens available when inherited by a conversation.</returns>
    public int ResolveWorkingContextTokens(int? maximumContextTokens)
    {
        // An explicit working size is capped by the detected window. For example, a configured
        // 262_144 with a detected 131_072 yields 131_072. The detected value itself is not
        // clamped, so the result can fall below 8_192.
        if (WorkingContextTokens is { } configuredWorkingContext)
        {
            return maximumContextTokens is { } detectedContext
                ? Math.Min(configuredWorkingContext, detectedContext)
                : configuredWorkingContext;
        }

        // With no known window the result is 262_144. Otherwise it is 95% of the window, rounded
        // down, computed in long because 16_777_216 * 95 overflows int. For example, 131_072
        // becomes 124_518. The lower clamp is 1, not the 8_192 minimum.
        return maximumContextTokens is not { } maximumContext
            ? DefaultWorkingContextTokens
            : (int)Math.Clamp(
                (long)maximumContext * AutomaticWorkingContextPercentage / 100L,
                1L,
                MaximumWorkingContextTokens);
    }

    /// <summary>
    /// Resolves the maximum cumulative conversation input enforced for new turns.
    /// </summary>
    /// <param name="resolvedWorkingContextTokens">Current working-context tokens for automatic mode.</param>
    /// <returns>Maximum cumulative input tokens, or null when no limit applies.</returns>
    public int? ResolveMaximumCumulativeInputTokens(
        int? resolvedWorkingContextTokens = null) => CumulativeInputLimitMode switch
        {
            AiCumulativeInputLimitMode.Automatic => CalculateAutomaticCumulativeInputTokenLimit(
                resolvedWorkingContextTokens ?? WorkingContextTokens ?? DefaultWorkingContextTokens),
            AiCumulativeInputLimitMode.Fixed => FixedCumulativeInputTokens,
            AiCumulativeInputLimitMode.NoLimit => null,
            _ => throw new ArgumentOutOfRangeException()
        };

    /// <summary>
    /// Calculates the automatic cumulative input limit from the resolved active
    /// working-context size: the larger of twice that size or the fixed 500k floor.
    /// </summary>
    public static int CalculateAutomaticCumulativeInputTokenLimit(int workingContextTokens)
    {
        // The input is clamped before doubling, so both the result and the long product fit in
        // int. For example, 4_096 is raised to 8_192, giving 16_384, and the 500_000 floor then
        // applies.
        int clampedWorkingContextTokens = Math.Clamp(
            workingContextTokens,
            MinimumWorkingContextTokens,
            MaximumWorkingContextTokens);
        // Automatic mode returns at least 500_000 tokens. For example, 300_000 working tokens give
        // 600_000, and the cap of 16_777_216 gives 33_554_432.
        return (int)Math.Max(
            AutomaticCumulativeInputTokenFloor,
            (long)clampedWorkingContextTokens * 2L);
    }

    /// <summary>
    /// Gets the default URL for a provider.
    /// </summary>
    /// <param name="provider">The provider.</param>
    /// <returns>The default base URL.</returns>
    public static string GetDefaultUrl(AiProvider provider)
    {
        // OpenAiCompatible, Gemini and any undefined value get an empty URL, so the caller has to
        // supply one.
        return provider switch
        {
            AiProvider.Ollama => "http://localhost:11434",
            AiProvider.LmStudio => "http://localhost:1234",
            AiProvider.OpenAi => "https://api.openai.com/v1",
            AiProvider.Anthropic => "https://api.anthropic.com",
            AiProvider.OpenAiCompatible => "",
            _ => ""
        };
    }
    
    /// <summary>
    /// Gets the display name for a provider.
    /// </summary>
    /// <param name="provider">The provider.</param>
    /// <returns>The display name.</returns>
    public static string GetProviderName(AiProvider provider)
    {
        // Undefined enum values return "Unknown" rather than throwing, which keeps the Description
        // text usable for any stored value.
        return provider switch
        {
            AiProvider.Ollama => "Ollama",
            AiProvider.LmStudio => "LM Studio",
            AiProvider.OpenAi => "OpenAI",
            AiProvider.Anthropic => "Anthropic",
            AiProvider.Gemini => "Gemini",
            AiProvider.OpenAiCompatible => "OpenAI Compatible",
            _ => "Unknown"
        };
    }
}
