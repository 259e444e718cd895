using System.Net.Http;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.AI.Providers;

namespace Telsaren.Studio.Services.AI;

/// <summary>
/// Creates a provider from user settings. The model name is never inferred.
/// </summary>
public static class ChatProviderFactory
{
    /// <summary>
    /// Returns true when the settings identify a runnable provider. Runtime
    /// failures are still reported as typed events when the request is sent.
    /// </summary>
    public static bool IsConfigured(AiSettings? settings) =>
        settings is not null &&
        settings.Enabled &&
        settings.HasSelectedConnection &&
        !string.IsNullOrWhiteSpace(settings.ModelName) &&
        settings.Provider switch
        {
            AiProvider.Ollama or AiProvider.LmStudio => IsHttpEndpoint(settings.BaseUrl),
            AiProvider.OpenAi => IsHttpEndpoint(settings.BaseUrl) &&
                !string.IsNullOrWhiteSpace(settings.ApiKey),
            AiProvider.OpenAiCompatible => IsHttpEndpoint(settings.BaseUrl),
            AiProvider.Anthropic or AiProvider.Gemini => !string.IsNullOrWhiteSpace(settings.ApiKey),
            _ => false
        };

    /// <summary>
    /// Only absolute http or https URLs qualify; relative paths or other schemes make the provider
    /// unconfigured.
    /// </summary>
    private static bool IsHttpEndpoint(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Creates a chat provider. Ollama and LM Studio use their own providers; hosted
    /// and OpenAI-compatible values create an Telsaren.LLM client through the shared chat adapter.
    /// Returns null when the settings are not configured.
    /// </summary>
    public static IChatProvider? Create(AiSettings? settings)
        => Create(settings, httpClient: null);

    /// <summary>
    /// Same as <see cref="Create(AiSettings?)"/> but with an injectable shared
    /// <see cref="HttpClient"/> so the hosted-provider wrapper's request shaping can
    /// be verified end-to-end by tests without real network. Production passes null
    /// (the wrapper's per-provider default).
    /// </summary>
    internal static IChatProvider? Create(AiSettings? settings, HttpClient? httpClient)
    {
        // IsConfigured already rejects null; the separate check lets the compiler treat settings
        // as non-null.
        if (settings is null || !IsConfigured(settings)) return null;
        return settings.Provider switch
        {
            AiProvider.Ollama => new OllamaChatProvider(
                settings.BaseUrl, settings.ModelName!, settings.ContextSize),

            AiProvider.LmStudio => new LmStudioChatProvider(
                settings.BaseUrl, settings.ModelName!, settings.ContextSize),

            AiProvider.OpenAi => new SharedLlmChatProvider(
                Telsaren.LLM.LlmClient.OpenAi(settings.ModelName!, settings.ApiKey!,
                    settings.BaseUrl, httpClient)),

            AiProvider.OpenAiCompatible when !string.IsNullOrWhiteSpace(settings.BaseUrl) =>
                new SharedLlmChatProvider(
                    Telsaren.LLM.LlmClient.OpenAiCompatible(settings.ModelName!,
                        settings.BaseUrl, settings.ApiKey, httpClient),
                    settings.BaseUrl, settings.ApiKey),

            AiProvider.Anthropic => new SharedLlmChatProvider(
                Telsaren.LLM.LlmClient.Anthropic(settings.ModelName!, settings.ApiKey!,
                    httpClient: httpClient)),

            AiProvider.Gemini => new SharedLlmChatProvider(
                Telsaren.LLM.LlmClient.Gemini(settings.ModelName!, settings.ApiKey!,
                    httpClient: httpClient)),

            _ => null
        };
    }

    /// <summary>
    /// Creates a model list provider from settings.
    /// Returns null if no valid provider is selected.
    /// </summary>
    public static IModelListProvider? CreateModelLister(AiSettings? settings)
    {
        // Unlike Create, no model name is required, since listing models is how one gets chosen.
        if (settings is null || !settings.Enabled || !settings.HasSelectedConnection) return null;

        return settings.Provider switch
        {
            AiProvider.Ollama when IsHttpEndpoint(settings.BaseUrl) =>
                new OllamaModelListProvider(settings.BaseUrl),

            AiProvider.LmStudio when IsHttpEndpoint(settings.BaseUrl) =>
                new LmStudioModelListProvider(settings.BaseUrl),

            AiProvider.OpenAi when !string.IsNullOrWhiteSpace(settings.ApiKey) =>
                new OpenAiModelListProvider(settings.BaseUrl, settings.ApiKey),

            AiProvider.OpenAiCompatible when IsHttpEndpoint(settings.BaseUrl) =>
                new OpenAiModelListProvider(settings.BaseUrl!, settings.ApiKey),

            AiProvider.Anthropic when !string.IsNullOrWhiteSpace(settings.ApiKey) =>
                new AnthropicModelListProvider(settings.ApiKey),

            AiProvider.Gemini when !string.IsNullOrWhiteSpace(settings.ApiKey) =>
                new GeminiModelListProvider(settings.ApiKey),

            _ => null
        };
    }
}
