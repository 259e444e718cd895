using System.Text.Json;

namespace Telsaren.Studio.Services.AI.Providers;

/// <summary>
/// Lists the Gemini models the API key can use; names come back as "models/…" and are returned
/// without that prefix.
/// </summary>
public class GeminiModelListProvider : IModelListProvider
{
    private const string ModelsUrl = "https://generativelanguage.googleapis.com/v1beta/models";
    private readonly string _apiKey;

    public GeminiModelListProvider(string apiKey)
    {
        _apiKey = apiKey;
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
    {
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, ModelsUrl);
        request.Headers.Add("x-goog-api-key", _apiKey);
        using var response = await client.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return OpenAiModelListProvider.ReadIds(document.RootElement, "models", "name", "models/");
    }
}
