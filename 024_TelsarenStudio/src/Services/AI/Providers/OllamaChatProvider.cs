namespace Telsaren.Studio.Services.AI.Providers;

/// <summary>
/// Chat with a local Ollama server through its OpenAI-compatible endpoint.
/// </summary>
internal sealed class OllamaChatProvider(string baseUrl, string modelName, int? contextSize)
    : LocalOpenAiCompatibleChatProvider(baseUrl, modelName, contextSize);
