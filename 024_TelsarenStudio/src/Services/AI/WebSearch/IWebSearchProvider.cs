namespace Telsaren.Studio.Services.AI.WebSearch;

/// <summary>
/// Interface for web search providers.
/// </summary>
public interface IWebSearchProvider
{
    /// <summary>
    /// Execute a web search and return up to <paramref name="maxResults"/> results.
    /// </summary>
    Task<List<WebSearchResult>> SearchAsync(string query, int maxResults, CancellationToken ct);
}
