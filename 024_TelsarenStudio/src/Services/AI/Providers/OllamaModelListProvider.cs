/*
 * Lists the model names held by an Ollama server at the given base URL, dropping blank names and
 * sorting the rest case-insensitively so repeated calls return the same order for the same set of
 * models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OllamaSharp;

namespace Telsaren.Studio.Services.AI.Providers;

public class OllamaModelListProvider : IModelListProvider
{
    private readonly OllamaApiClient _client;

    public OllamaModelListProvider(string baseUrl)
    {
        _client = new OllamaApiClient(new Uri(baseUrl), "");
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
    {
        // The cancellation token is passed through, so cancelling aborts the list request itself.
        var models = await _client.ListLocalModelsAsync(ct);
        // Stable ordering so the UI list doesn't shuffle on refresh.
        return models
            .Select(m => m.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
