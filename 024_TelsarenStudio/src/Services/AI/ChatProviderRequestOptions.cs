namespace Telsaren.Studio.Services.AI;

/// <summary>
/// Defaults apply when a caller sets nothing: 8192 output tokens with thinking enabled.
/// </summary>
public sealed record ChatProviderRequestOptions
{
    public const int DefaultMaximumOutputTokens = 8192;

    public int MaximumOutputTokens { get; init; } = DefaultMaximumOutputTokens;
    public ChatThinkingMode ThinkingMode { get; init; } = ChatThinkingMode.Enabled;

    /// <summary>
    /// Marks a request whose messages must not enter the user's Chat transcript.
    /// </summary>
    public bool IsInternalSummary { get; init; }
}
