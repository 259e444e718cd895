/*
 * Lists model IDs from the Anthropic API through a client built once from the API key, reading the
 * items of the one page that a single list call returns.
 */
using Anthropic;
using Anthropic.Models.Models;

namespace Telsaren.Studio.Services.AI.Providers;

public class AnthropicModelListProvider : IModelListProvider
{
    private readonly AnthropicClient _client;

    public AnthropicModelListProvider(string apiKey)
    {
        _client = new AnthropicClient { ApiKey = apiKey };
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
    {
        var page = await _client.Models.List(cancellationToken: ct);
        var ids = new List<string>();
        foreach (var m in page.Items)
        {
            // Null, empty or whitespace IDs are dropped, so the result can be shorter than the
            // page.
            if (!string.IsNullOrWhiteSpace(m.ID))
                ids.Add(m.ID);
        }
        return ids;
    }
}
