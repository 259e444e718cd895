using Telsaren.LLM;

namespace Telsaren.Studio.Services.AI.Providers;

/// <summary>
/// Chat with a local server through its OpenAI-compatible endpoint. The context size is the one the
/// connection sets, or unknown.
/// </summary>
internal abstract class LocalOpenAiCompatibleChatProvider : IChatProvider, IChatContextWindowSource, IDisposable
{
    private readonly SharedLlmChatProvider _inner;

    protected LocalOpenAiCompatibleChatProvider(string baseUrl, string modelName, int? contextSize)
    {
        _inner = new SharedLlmChatProvider(LlmClient.OpenAiCompatible(modelName, baseUrl));
        ContextWindowTokens = contextSize;
    }

    public ChatProviderCapabilities Capabilities => _inner.Capabilities;

    public int? ContextWindowTokens { get; }

    public IAsyncEnumerable<ChatProviderEvent> StreamAsync(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools,
        ChatProviderRequestOptions options,
        CancellationToken ct) => _inner.StreamAsync(messages, tools, options, ct);

    public void Dispose() => _inner.Dispose();
}
