namespace Telsaren.Studio.Services.AI.WebSearch;

/// <summary>
/// One hit of a web search; PublishedAt is null when the engine gives no date.
/// </summary>
public sealed record WebSearchResult(
    string Title,
    string Url,
    string? Snippet = null,
    DateTimeOffset? PublishedAt = null);
