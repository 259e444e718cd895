using Telsaren.LLM.Providers;

namespace Telsaren.LLM;

/// <summary>
/// One model at one provider: builds the request, streams the adapter's events to the caller and
/// returns the completed response.
/// </summary>
public sealed class LlmClient : IDisposable
{
    private readonly ILlmProviderAdapter _adapter;

    private LlmClient(LlmProviderKind provider, string model, ILlmProviderAdapter adapter)
    {
        if (string.IsNullOrWhiteSpace(model))
            throw new ArgumentException("A model name is required.", nameof(model));
        Provider = provider;
        Model = model;
        _adapter = adapter;
    }

    public LlmProviderKind Provider { get; }

    public string Model { get; }

    public LlmCapabilities Capabilities => _adapter.Capabilities;

    /// <summary>
    /// True when the model cannot run with reasoning switched off.
    /// </summary>
    public bool RequiresReasoning => _adapter is OpenAiCompatibleProvider compatible && compatible.RequiresReasoning(Model);

    public static LlmClient OpenAi(string model, string apiKey, string baseUrl, HttpClient? httpClient = null) =>
        new(LlmProviderKind.OpenAi, model, new OpenAiProvider(apiKey, baseUrl, httpClient));

    public static LlmClient OpenAiCompatible(string model, string baseUrl, string? apiKey = null, HttpClient? httpClient = null) =>
        new(LlmProviderKind.OpenAiCompatible, model, new OpenAiCompatibleProvider(baseUrl, apiKey, httpClient));

    public static LlmClient Anthropic(string model, string apiKey, string baseUrl, HttpClient? httpClient = null) =>
        new(LlmProviderKind.Anthropic, model, new AnthropicProvider(apiKey, baseUrl, httpClient));

    public static LlmClient Gemini(string model, string apiKey, string baseUrl, HttpClient? httpClient = null) =>
        new(LlmProviderKind.Gemini, model, new GeminiProvider(apiKey, baseUrl, httpClient));

    /// <summary>
    /// Streams one turn: each event goes to onEvent as it arrives, and the completed response is
    /// returned. A stream that ends without one is a protocol error.
    /// </summary>
    public async Task<LlmResponse> GenerateWithToolsAsync(
        IReadOnlyList<LlmMessage> messages,
        IReadOnlyList<LlmToolDefinition> tools,
        LlmRequestOptions options,
        Func<LlmStreamEvent, ValueTask> onEvent,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(onEvent);
        var request = new LlmProviderRequest
        {
            Model = Model,
            Messages = messages,
            Tools = tools ?? [],
            Options = options ?? new LlmRequestOptions()
        };

        LlmResponse? response = null;
        await foreach (var streamEvent in _adapter.StreamAsync(request, cancellationToken).ConfigureAwait(false))
        {
            if (streamEvent is LlmCompletedStreamEvent completed)
                response = completed.Response;
            await onEvent(streamEvent).ConfigureAwait(false);
        }

        return response ?? throw new LlmException(
            LlmErrorKind.Protocol, "The stream ended without a completed response.", _adapter.ProviderId, "incomplete_stream");
    }

    public void Dispose() => (_adapter as IDisposable)?.Dispose();
}
