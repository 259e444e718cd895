/*
 * Holds the settings for reaching a model provider, with defaults for the token and timeout limits
 * and the output-token limit kept within a fixed range.
 */
using System;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

public class ProviderCredentials
{
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string ModelName { get; set; } = "";
    public int MaximumOutputTokens
    {
        get => _maximumOutputTokens;
        // Out-of-range values are clamped, not rejected: 0 becomes 1, and 2000000 becomes 1048576.
        set => _maximumOutputTokens = Math.Clamp(value, 1, 1048576);
    }
    public int? ContextSize { get; set; }
    public int? WorkingContextTokens { get; set; }
    public AiCumulativeInputLimitMode CumulativeInputLimitMode { get; set; }
    public int FixedCumulativeInputTokens { get; set; } = 500000;
    public int? ProviderInactivityTimeoutMinutes { get; set; } = 15;

    /// <summary>
    /// Starts at 8192, which is already inside the clamp range.
    /// </summary>
    private int _maximumOutputTokens = 8192;
}
