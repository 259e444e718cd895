using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.LLM;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for the LLM types StdLibMetadata declares, handed on to the Telsaren.LLM
/// library: the LLM factories create an LLMClient over that library's LlmClient, and LLMMessage
/// instances hold its LlmMessage. The LLMMessageRole values are numbered System 0, User 1,
/// Assistant 2, Tool 3, as the metadata declares them.
/// </summary>
internal static class LLMMethods
{
    private sealed class ClientState(LlmClient client, string providerName, string baseUrl)
    {
        public LlmClient Client { get; } = client;
        public string ProviderName { get; } = providerName;
        public string BaseUrl { get; } = baseUrl;
        public bool IsClosed { get; set; }
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, ClientState> Clients = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmMessage> Messages = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmResponse> Responses = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, StrongBox<LlmRequestOptions>> Options = new();

    private const string OpenAiUrl = "https://api.openai.com/v1";
    private const string AnthropicUrl = "https://api.anthropic.com";
    private const string GeminiUrl = "https://generativelanguage.googleapis.com/v1beta";

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        RegisterFactories(registry);
        RegisterClient(registry);
        RegisterMessage(registry);
        RegisterGenerate(registry);
        RegisterResponse(registry);
        RegisterRequestOptions(registry);
    }

    private static void RegisterFactories(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeSharedMethod("LLM", "OpenAI", 2, (execution, args) =>
            Client(execution, "openai", OpenAiUrl, LlmClient.OpenAi(Text(args[0]), Text(args[1]), OpenAiUrl)));
        registry.RegisterNativeSharedMethod("LLM", "OpenAI", 3, (execution, args) =>
            Client(execution, "openai", Text(args[2]), LlmClient.OpenAi(Text(args[0]), Text(args[1]), Text(args[2]))));
        registry.RegisterNativeSharedMethod("LLM", "Anthropic", 2, (execution, args) =>
            Client(execution, "anthropic", AnthropicUrl, LlmClient.Anthropic(Text(args[0]), Text(args[1]), AnthropicUrl)));
        registry.RegisterNativeSharedMethod("LLM", "Anthropic", 3, (execution, args) =>
            Client(execution, "anthropic", Text(args[2]), LlmClient.Anthropic(Text(args[0]), Text(args[1]), Text(args[2]))));
        registry.RegisterNativeSharedMethod("LLM", "Gemini", 2, (execution, args) =>
            Client(execution, "gemini", GeminiUrl, LlmClient.Gemini(Text(args[0]), Text(args[1]), GeminiUrl)));
        registry.RegisterNativeSharedMethod("LLM", "Gemini", 3, (execution, args) =>
            Client(execution, "gemini", Text(args[2]), LlmClient.Gemini(Text(args[0]), Text(args[1]), Text(args[2]))));
        registry.RegisterNativeSharedMethod("LLM", "OpenAICompatible", 2, (execution, args) =>
            Client(execution, "openai-compatible", Text(args[1]), LlmClient.OpenAiCompatible(Text(args[0]), Text(args[1]))));
        registry.RegisterNativeSharedMethod("LLM", "OpenAICompatible", 3, (execution, args) =>
            Client(execution, "openai-compatible", Text(args[1]), LlmClient.OpenAiCompatible(Text(args[0]), Text(args[1]), Text(args[2]))));
    }

    private static void RegisterClient(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("LLMClient", "BaseURL", (_, args) => Value.Str(State(args).BaseUrl));
        registry.RegisterNativeProperty("LLMClient", "IsClosed", (_, args) => Value.Bool(State(args).IsClosed));
        registry.RegisterNativeProperty("LLMClient", "Model", (_, args) => Value.Str(State(args).Client.Model));
        registry.RegisterNativeProperty("LLMClient", "Provider", (_, args) => Value.Str(State(args).ProviderName));
        registry.RegisterNativeMethod("LLMClient", "Close", 0, (_, args) =>
        {
            var state = State(args);
            if (!state.IsClosed)
            {
                state.IsClosed = true;
                state.Client.Dispose();
            }
            return Value.NothingValue;
        });
    }

    private static void RegisterMessage(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeSharedMethod("LLMMessage", "System", 1, (execution, args) => TextMessage(execution, LlmRole.System, args[0]));
        registry.RegisterNativeSharedMethod("LLMMessage", "User", 1, (execution, args) => TextMessage(execution, LlmRole.User, args[0]));
        registry.RegisterNativeSharedMethod("LLMMessage", "Assistant", 1, (execution, args) => TextMessage(execution, LlmRole.Assistant, args[0]));
        registry.RegisterNativeProperty("LLMMessage", "Role", (_, args) => Value.Int(Role(Message(args).Role)));
        registry.RegisterNativeProperty("LLMMessage", "Text", (_, args) => Value.Str(Message(args).Text));
        registry.RegisterNativeProperty("LLMMessage", "ReasoningSummary", (_, args) => Value.Str(Message(args).ReasoningSummary ?? ""));
    }

    /// <summary>
    /// GenerateAsync streams one turn through the client and completes its Task with an
    /// LLMResponse. The two-argument form takes either request options or a cancellation token.
    /// </summary>
    private static void RegisterGenerate(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("LLMClient", "GenerateAsync", 1, (execution, args) =>
            Generate(execution, args[0], args[1], new LlmRequestOptions(), CancellationToken.None));
        registry.RegisterNativeMethod("LLMClient", "GenerateAsync", 2, (execution, args) =>
            args[2].IsObject && Options.TryGetValue(args[2].AsObject, out var options)
                ? Generate(execution, args[0], args[1], options.Value!, CancellationToken.None)
                : Generate(execution, args[0], args[1], new LlmRequestOptions(), execution.GetCancellationToken(args[2])));
        registry.RegisterNativeMethod("LLMClient", "GenerateAsync", 3, (execution, args) =>
            Generate(execution, args[0], args[1], RequestOptions(args[2]), execution.GetCancellationToken(args[3])));
    }

    private static Value Generate(ITelsarenExecution execution, Value client, Value messages, LlmRequestOptions options, CancellationToken token)
    {
        var state = client.IsObject && Clients.TryGetValue(client.AsObject, out var found)
            ? found
            : throw new RuntimeError("Expected an LLMClient.", SourceLocation.None, ErrorCategory.TypeMismatch);
        if (state.IsClosed)
            throw new RuntimeError("The LLMClient is closed.", SourceLocation.None, ErrorCategory.InvalidArgument);
        if (!messages.IsArray || messages.AsArray is not TelsarenArray array)
            throw new RuntimeError("GenerateAsync expects Array(Of LLMMessage).", SourceLocation.None, ErrorCategory.TypeMismatch);
        var list = array.Select(item => item.IsObject && Messages.TryGetValue(item.AsObject, out var message)
            ? message
            : throw new RuntimeError("GenerateAsync expects Array(Of LLMMessage).", SourceLocation.None, ErrorCategory.TypeMismatch)).ToList();
        options.Validate(state.Client.Provider);
        return SocketOperation.Start(execution, client, Timeout.InfiniteTimeSpan,
            async operation =>
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(operation, token);
                return await state.Client.GenerateWithToolsAsync(list, [], options, _ => ValueTask.CompletedTask, linked.Token).ConfigureAwait(false);
            },
            Response);
    }

    private static void RegisterResponse(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("LLMResponse", "Text", (_, args) => Value.Str(ResponseOf(args).Message.Text));
        registry.RegisterNativeProperty("LLMResponse", "FinishReason", (_, args) => Value.Int((int)ResponseOf(args).FinishReason));
        registry.RegisterNativeProperty("LLMResponse", "ProviderFinishReason", (_, args) => Value.Str(ResponseOf(args).ProviderFinishReason));
        registry.RegisterNativeProperty("LLMResponse", "ReasoningSummary", (_, args) => Value.Str(ResponseOf(args).Message.ReasoningSummary ?? ""));
        registry.RegisterNativeProperty("LLMResponse", "RequestID", (_, args) => Value.Str(ResponseOf(args).RequestId ?? ""));
        registry.RegisterNativeProperty("LLMResponse", "RequiresToolResults", (_, args) => Value.Bool(ResponseOf(args).Message.ToolCalls.Count > 0));
        registry.RegisterNativeProperty("LLMResponse", "Message", (execution, args) => MessageValue(execution, ResponseOf(args).Message));
    }

    /// <summary>The options that map one to one onto the library's request options.</summary>
    private static void RegisterRequestOptions(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("LLMRequestOptions", "Constructor", 0, (_, args) =>
        {
            Options.AddOrUpdate(args[0].AsObject, new StrongBox<LlmRequestOptions>(new LlmRequestOptions()));
            return Value.NothingValue;
        });
        registry.RegisterNativeProperty("LLMRequestOptions", "MaximumOutputTokens", (_, args) => Value.Int(RequestOptions(args[0]).MaximumOutputTokens));
        registry.RegisterNativePropertySetter("LLMRequestOptions", "MaximumOutputTokens", (_, args) =>
        {
            var box = OptionsBox(args[0]);
            box.Value = box.Value! with { MaximumOutputTokens = checked((int)args[1].AsIntegral) };
            return Value.NothingValue;
        });
        registry.RegisterNativeProperty("LLMRequestOptions", "ExposeReasoningSummary", (_, args) => Value.Bool(RequestOptions(args[0]).ExposeReasoningSummary));
        registry.RegisterNativePropertySetter("LLMRequestOptions", "ExposeReasoningSummary", (_, args) =>
        {
            var box = OptionsBox(args[0]);
            box.Value = box.Value! with { ExposeReasoningSummary = args[1].AsBool };
            return Value.NothingValue;
        });
    }

    private static Value Response(ITelsarenExecution execution, LlmResponse response)
    {
        var instance = execution.CreateNativeInstance("LLMResponse");
        Responses.AddOrUpdate(instance.AsObject, response);
        return instance;
    }

    private static Value MessageValue(ITelsarenExecution execution, LlmMessage message)
    {
        var instance = execution.CreateNativeInstance("LLMMessage");
        Messages.AddOrUpdate(instance.AsObject, message);
        return instance;
    }

    private static LlmResponse ResponseOf(ReadOnlySpan<Value> args)
        => args[0].IsObject && Responses.TryGetValue(args[0].AsObject, out var response)
            ? response
            : throw new RuntimeError("Expected an LLMResponse.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static StrongBox<LlmRequestOptions> OptionsBox(Value value)
        => value.IsObject && Options.TryGetValue(value.AsObject, out var box)
            ? box
            : throw new RuntimeError("Expected an LLMRequestOptions.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static LlmRequestOptions RequestOptions(Value value) => OptionsBox(value).Value!;

    private static Value Client(ITelsarenExecution execution, string providerName, string baseUrl, LlmClient client)
    {
        var instance = execution.CreateNativeInstance("LLMClient");
        Clients.AddOrUpdate(instance.AsObject, new ClientState(client, providerName, baseUrl));
        return instance;
    }

    private static Value TextMessage(ITelsarenExecution execution, LlmRole role, Value text)
        => MessageValue(execution, new LlmMessage { Role = role, Content = [LlmContentPart.FromText(Text(text))] });

    private static long Role(LlmRole role) => role switch
    {
        LlmRole.System => 0,
        LlmRole.User => 1,
        LlmRole.Assistant => 2,
        _ => 3,
    };

    private static string Text(Value value)
        => value.IsString ? value.AsString : throw new RuntimeError("Expected a String.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static ClientState State(ReadOnlySpan<Value> args)
        => args[0].IsObject && Clients.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw new RuntimeError("Expected an LLMClient.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static LlmMessage Message(ReadOnlySpan<Value> args)
        => args[0].IsObject && Messages.TryGetValue(args[0].AsObject, out var message)
            ? message
            : throw new RuntimeError("Expected an LLMMessage.", SourceLocation.None, ErrorCategory.TypeMismatch);
}
