namespace Telsaren.Studio.Services.AI.Providers;

/// <summary>
/// Chat with a local LM Studio server through its OpenAI-compatible endpoint.
/// </summary>
internal sealed class LmStudioChatProvider(string baseUrl, string modelName, int? contextSize)
    : LocalOpenAiCompatibleChatProvider(baseUrl, modelName, contextSize);
