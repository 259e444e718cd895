using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

/// <summary>
/// The AI assistant's web search choice. Each engine keeps its own API key, so switching engines
/// and back restores the key entered for that engine.
/// </summary>
public sealed class WebSearchSettings
{
    public bool Enabled { get; set; }
    public WebSearchEngine Engine { get; set; }
    public Dictionary<WebSearchEngine, string> ApiKeys { get; set; } = new();

    /// <summary>
    /// The key of the selected engine.
    /// </summary>
    [JsonIgnore]
    public string? ApiKey => GetApiKey(Engine);

    [JsonIgnore]
    public bool IsConfigured => !Engine.RequiresApiKey() || !string.IsNullOrWhiteSpace(ApiKey);

    public string? GetApiKey(WebSearchEngine engine) =>
        ApiKeys.TryGetValue(engine, out var key) ? key : null;

    /// <summary>
    /// A blank key removes the engine's stored key.
    /// </summary>
    public void SetApiKey(WebSearchEngine engine, string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            ApiKeys.Remove(engine);
        else
            ApiKeys[engine] = key.Trim();
    }

    public void SelectEngine(WebSearchEngine engine) => Engine = engine;
}

public static class WebSearchEngineExtensions
{
    public static string DisplayName(this WebSearchEngine engine) => engine switch
    {
        WebSearchEngine.ExaFree => "Exa (free)",
        _ => engine.ToString(),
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
            : $"Searches with {engine.DisplayName()}. No account or API key is needed.";
}
