/*
 * Builds a chat provider or a model-listing provider from the user's AI settings, or returns null
 * when the settings cannot support one. IsConfigured is the gate for Create: it requires the
 * feature enabled, a selected connection, a model name, and per-provider URL and key rules. Hosted
 * providers share one construction path that either uses a supplied HttpClient or creates its own.
 * Model listers apply their own looser checks and need no model name.
 */
using Telsaren.Studio.Services.AI.Providers;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.AI;

public static class ChatProviderFactory
{
    /// <summary>
    /// Ollama and LM Studio need only a valid http(s) base URL. An OpenAI-compatible server needs
    /// the URL, but its key may be empty.
    /// </summary>
    public static bool IsConfigured(AiSettings? settings)
    {
        if (settings is null || !settings.Enabled ||
            !settings.HasSelectedConnection ||
            string.IsNullOrWhiteSpace(settings.ModelName))
        {
            return false;
        }

        // Anthropic and Gemini need only a key because Create falls back to their public endpoints
        // when the connection names none. OpenAi needs both an absolute http(s) URL and a key.
        return settings.Provider switch
        {
            AiProvider.Ollama or AiProvider.LmStudio => IsHttpEndpoint(settings.BaseUrl),
            AiProvider.OpenAi => IsHttpEndpoint(settings.BaseUrl) &&
                !string.IsNullOrWhiteSpace(settings.ApiKey),
            AiProvider.OpenAiCompatible => IsHttpEndpoint(settings.BaseUrl),
            AiProvider.Anthropic or AiProvider.Gemini => !string.IsNullOrWhiteSpace(settings.ApiKey),
            _ => false,
        };
    }

    private static bool IsHttpEndpoint(string? endpoint)
    {
        return Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Public entry with no client supplied, so each hosted provider creates its own HttpClient.
    /// </summary>
    public static IChatProvider? Create(AiSettings? settings) => Create(settings, null);

    /// <summary>
    /// A hosted provider goes to the connection's base URL when one is set, else to its public
    /// endpoint.
    /// </summary>
    private static string HostedEndpoint(string? baseUrl, string publicEndpoint) =>
        string.IsNullOrWhiteSpace(baseUrl) ? publicEndpoint : baseUrl;

    /// <summary>
    /// Returns null for any settings that IsConfigured rejects. Local providers get the base URL,
    /// model and context size; hosted ones go through Hosted with a callback that builds the client
    /// on the chosen transport.
    /// </summary>
    internal static IChatProvider? Create(AiSettings? settings, HttpClient? httpClient)
    {
        if (settings is null ||
            !IsConfigured(settings))
        {
            return null;
        }

        return settings.Provider switch
        {
            AiProvider.Ollama => new OllamaChatProvider(
                settings.BaseUrl,
                settings.ModelName,
                settings.ContextSize),
            AiProvider.LmStudio => new LmStudioChatProvider(
                settings.BaseUrl,
                settings.ModelName,
                settings.ContextSize),
            AiProvider.OpenAi => Hosted(transport => Telsaren.LLM.LlmClient.OpenAi(
                settings.ModelName,
                settings.ApiKey!,
                settings.BaseUrl!,
                transport)),
            AiProvider.OpenAiCompatible when !string.IsNullOrWhiteSpace(settings.BaseUrl) =>
                Hosted(transport => Telsaren.LLM.LlmClient.OpenAiCompatible(
                    settings.ModelName, settings.BaseUrl, settings.ApiKey, transport),
                    settings.BaseUrl, settings.ApiKey),
            AiProvider.Anthropic => Hosted(transport => Telsaren.LLM.LlmClient.Anthropic(
                settings.ModelName, settings.ApiKey!, HostedEndpoint(settings.BaseUrl, "https://api.anthropic.com"),
                transport)),
            AiProvider.Gemini => Hosted(transport => Telsaren.LLM.LlmClient.Gemini(
                settings.ModelName, settings.ApiKey!,
                HostedEndpoint(settings.BaseUrl, "https://generativelanguage.googleapis.com/v1beta"), transport)),
            _ => null
        };

        // Only the OpenAI-compatible branch passes a metadata base URL and key; the other hosted
        // branches leave both null.
        SharedLlmChatProvider Hosted(Func<HttpClient, Telsaren.LLM.LlmClient> createClient,
            string? metadataBaseUrl = null, string? metadataApiKey = null)
        {
            // Without a caller client, a new one is made with an infinite timeout, so HttpClient's
            // default 100-second limit cannot cut off a long streamed reply. That client is passed
            // on as ownedTransport, while a caller-supplied client goes with ownedTransport set to
            // null.
            HttpClient? ownedTransport = httpClient is null
                ? new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan }
                : null;
            var transport = httpClient ?? ownedTransport!;
            try
            {
                return new SharedLlmChatProvider(createClient(transport),
                    metadataBaseUrl, metadataApiKey, ownedTransport);
            }
            catch
            {
                // If the client or the provider constructor throws, the self-made client is
                // disposed before rethrowing; a caller's client is left alone.
                ownedTransport?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Does not use IsConfigured and needs no model name. OpenAI needs only a key and passes a
    /// possibly empty BaseUrl along. Anthropic and Gemini listers receive only the key, so a custom
    /// BaseUrl never reaches them.
    /// </summary>
    public static IModelListProvider? CreateModelLister(AiSettings? settings)
    {
        if (settings is null ||
            !settings.Enabled ||
            !settings.HasSelectedConnection)
            return null;

        return settings.Provider switch
        {
            AiProvider.Ollama when IsHttpEndpoint(settings.BaseUrl) => new OllamaModelListProvider(settings.BaseUrl!),
            AiProvider.LmStudio when IsHttpEndpoint(settings.BaseUrl) => new LmStudioModelListProvider(settings.BaseUrl!),
            AiProvider.OpenAi when !string.IsNullOrWhiteSpace(settings.ApiKey) =>
                new OpenAiModelListProvider(settings.BaseUrl, settings.ApiKey),
            AiProvider.OpenAiCompatible when IsHttpEndpoint(settings.BaseUrl) =>
                new OpenAiModelListProvider(settings.BaseUrl, settings.ApiKey),
            AiProvider.Anthropic when !string.IsNullOrWhiteSpace(settings.ApiKey) =>
                new AnthropicModelListProvider(settings.ApiKey),
            AiProvider.Gemini when !string.IsNullOrWhiteSpace(settings.ApiKey) =>
                new GeminiModelListProvider(settings.ApiKey),
            _ => null
        };
    }
}
