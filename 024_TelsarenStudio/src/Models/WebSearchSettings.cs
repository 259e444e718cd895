using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

/// <summary>
/// The assistant's web search: whether it is on, which engine it uses and one API key per engine,
/// so switching engines keeps each engine's key.
/// </summary>
public sealed class WebSearchSettings
{
    public bool Enabled { get; set; }

    public WebSearchEngine Engine { get; set; } = WebSearchEngine.ExaFree;

    public Dictionary<WebSearchEngine, string> ApiKeys { get; set; } = [];

    /// <summary>
    /// The selected engine's key, or an empty string.
    /// </summary>
    [JsonIgnore]
    public string ApiKey => GetApiKey(Engine);

    /// <summary>
    /// True when the selected engine has the key it needs.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => !Engine.RequiresApiKey() || !string.IsNullOrWhiteSpace(ApiKey);

    public string GetApiKey(WebSearchEngine engine) =>
        ApiKeys.TryGetValue(engine, out var key) ? key : "";

    /// <summary>
    /// A blank key removes the engine's stored key.
    /// </summary>
    public void SetApiKey(WebSearchEngine engine, string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            ApiKeys.Remove(engine);
        else
            ApiKeys[engine] = apiKey.Trim();
    }
}

public static class WebSearchEngineExtensions
{
    public static string DisplayName(this WebSearchEngine engine) => engine switch
    {
        WebSearchEngine.Kagi => "Kagi",
        WebSearchEngine.Brave => "Brave Search",
        WebSearchEngine.Tavily => "Tavily",
        WebSearchEngine.Exa => "Exa",
        WebSearchEngine.ExaFree => "Exa (free)",
        _ => engine.ToString()
    };

    /// <summary>
    /// Only the free Exa endpoint works without a key.
    /// </summary>
    public static bool RequiresApiKey(this WebSearchEngine engine) => engine != WebSearchEngine.ExaFree;

    public static string ApiKeyPlaceholder(this WebSearchEngine engine) =>
        engine.RequiresApiKey() ? $"{engine.DisplayName()} API key" : "No API key needed";

    public static string ConfigurationDescription(this WebSearchEngine engine) =>
        engine.RequiresApiKey()
            ? $"Searches with {engine.DisplayName()}. Enter the API key from your {engine.DisplayName()} account."
            : $"Searches with {engine.DisplayName()}, which needs no API key.";
}
