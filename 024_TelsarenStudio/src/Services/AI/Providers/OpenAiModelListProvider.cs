using System.Net.Http.Headers;
using System.Text.Json;

namespace Telsaren.Studio.Services.AI.Providers;

/// <summary>
/// Lists the models of an OpenAI or OpenAI-compatible server: GET {baseUrl}/models, whose data
/// entries carry the model ids.
/// </summary>
public class OpenAiModelListProvider : IModelListProvider
{
    private readonly string _modelsUrl;
    private readonly string? _apiKey;

    public OpenAiModelListProvider(string? baseUrl, string? apiKey)
    {
        _modelsUrl = (string.IsNullOrWhiteSpace(baseUrl) ? "https://api.openai.com/v1" : baseUrl).TrimEnd('/') + "/models";
        _apiKey = apiKey;
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
    {
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, _modelsUrl);
        if (!string.IsNullOrWhiteSpace(_apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        using var response = await client.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return ReadIds(document.RootElement, "data", "id", "");
    }

    /// <summary>
    /// The named string property of every entry of the named array, without the prefix, sorted
    /// case-insensitively so the list does not shuffle between refreshes.
    /// </summary>
    internal static IReadOnlyList<string> ReadIds(JsonElement root, string arrayName, string idName, string prefix)
    {
        if (!root.TryGetProperty(arrayName, out var entries) || entries.ValueKind != JsonValueKind.Array)
            return [];
        return entries.EnumerateArray()
            .Select(entry => entry.TryGetProperty(idName, out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!.StartsWith(prefix, StringComparison.Ordinal) ? id[prefix.Length..] : id)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
