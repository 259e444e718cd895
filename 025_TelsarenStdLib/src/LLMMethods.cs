using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.LLM;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for the LLM types StdLibMetadata declares, handed on to the Telsaren.LLM
/// library: the LLM factories create an LLMClient over that library's LlmClient, and LLMMessage
/// instances hold its LlmMessage. The LLM enumerations number their values in the order the
/// metadata declares them, which is the library's order, so they convert by casting.
/// </summary>
internal static class LLMMethods
{
    private sealed class ClientState(LlmClient client, string providerName, string baseUrl)
    {
        public LlmClient Client { get; } = client;
        public string ProviderName { get; } = providerName;
        public string BaseUrl { get; } = baseUrl;
        public bool IsClosed { get; set; }
        /// <summary>The whole-request timeout as the script set it; Duration.Infinite until then.</summary>
        public Value Timeout { get; set; } = Value.Duration(DurationMath.InfiniteTicks);
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, ClientState> Clients = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmMessage> Messages = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmResponse> Responses = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmContentPart> Parts = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmToolCall> Calls = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmToolResult> Results = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmUsage> Usages = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmCapabilities> CapabilitySets = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmCapability> Capabilities = new();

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
        RegisterContent(registry);
        RegisterTools(registry);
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
        registry.RegisterNativeProperty("LLMClient", "Capabilities", (execution, args) =>
            Attach(execution, "LLMCapabilities", CapabilitySets, State(args).Client.Capabilities));
        // The capabilities the library's adapters report; LLMSupport numbers its values in the
        // library's order.
        foreach (var (name, capability) in new (string, Func<LlmCapabilities, LlmCapability>)[]
        {
            ("Continuation", set => set.Continuation),
            ("ParallelToolCalling", set => set.ParallelToolCalling),
            ("ReasoningSummary", set => set.ReasoningSummary),
            ("Streaming", set => set.Streaming),
            ("ToolCalling", set => set.ToolCalling),
            ("Usage", set => set.Usage),
        })
            registry.RegisterNativeProperty("LLMCapabilities", name, (execution, args) =>
                Attach(execution, "LLMCapability", Capabilities, capability(Get(args[0], CapabilitySets, "LLMCapabilities"))));
        registry.RegisterNativeProperty("LLMCapability", "AdapterSupport", (_, args) =>
            Value.Int((int)Get(args[0], Capabilities, "LLMCapability").AdapterSupport));
        registry.RegisterNativeProperty("LLMClient", "Timeout", (_, args) => State(args).Timeout);
        registry.RegisterNativePropertySetter("LLMClient", "Timeout", (_, args) =>
        {
            // The value is checked as it is set, so a wrong one fails here and not at the request.
            DurationBackend.ToTimerTimeSpan(args[1], "LLMClient.Timeout", allowInfinite: true, minimumMilliseconds: 1);
            State(args).Timeout = args[1];
            return Value.NothingValue;
        });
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
        registry.RegisterNativeMethod("LLMMessage", "Constructor", 2, (_, args) =>
        {
            Messages.AddOrUpdate(args[0].AsObject, new LlmMessage { Role = (LlmRole)args[1].AsIntegral, Content = Items(args[2], Parts, "LLMContentPart") });
            return Value.NothingValue;
        });
        registry.RegisterNativeSharedMethod("LLMMessage", "Tool", 1, (execution, args) =>
            MessageValue(execution, new LlmMessage { Role = LlmRole.Tool, ToolResults = Items(args[0], Results, "LLMToolResult") }));
        registry.RegisterNativeProperty("LLMMessage", "Role", (_, args) => Value.Int((int)Message(args).Role));
        registry.RegisterNativeProperty("LLMMessage", "Content", (execution, args) => Array(execution, Message(args).Content, Parts, "LLMContentPart"));
        registry.RegisterNativeProperty("LLMMessage", "ToolCalls", (execution, args) => Array(execution, Message(args).ToolCalls, Calls, "LLMToolCall"));
        registry.RegisterNativeProperty("LLMMessage", "ToolResults", (execution, args) => Array(execution, Message(args).ToolResults, Results, "LLMToolResult"));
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
            IsRequestOptions(args[2])
                ? Generate(execution, args[0], args[1], RequestOptions(args[2]), CancellationToken.None)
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
        var timeout = DurationBackend.ToTimerTimeSpan(state.Timeout, "LLMClient.Timeout", allowInfinite: true, minimumMilliseconds: 1);
        return SocketOperation.Start(execution, client, timeout,
            async operation =>
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(operation, token);
                return await state.Client.GenerateWithToolsAsync(list, [], options, _ => ValueTask.CompletedTask, linked.Token).ConfigureAwait(false);
            },
            Response,
            LlmError);
    }

    /// <summary>
    /// A library failure is raised as an LLMException carrying its fields; LLMErrorKind numbers its
    /// values in the library's order.
    /// </summary>
    private static RuntimeError LlmError(Exception error) => error is LlmException llm
        ? new RuntimeError(llm.Message, SourceLocation.None, ErrorCategory.General, "LLMException")
        {
            ExtraFields = new Dictionary<string, Value>
            {
                ["Kind"] = Value.Int((int)llm.Kind),
                ["Provider"] = Value.Str(llm.Provider),
                ["ProviderCode"] = Value.Str(llm.ProviderCode ?? ""),
                ["StatusCode"] = Value.Int(llm.StatusCode ?? 0),
                ["RequestID"] = Value.Str(llm.RequestId ?? ""),
            },
        }
        : error as RuntimeError ?? new RuntimeError(error.Message, SourceLocation.None, ErrorCategory.General);

    private static void RegisterResponse(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("LLMResponse", "Text", (_, args) => Value.Str(ResponseOf(args).Message.Text));
        registry.RegisterNativeProperty("LLMResponse", "FinishReason", (_, args) => Value.Int((int)ResponseOf(args).FinishReason));
        registry.RegisterNativeProperty("LLMResponse", "ProviderFinishReason", (_, args) => Value.Str(ResponseOf(args).ProviderFinishReason));
        registry.RegisterNativeProperty("LLMResponse", "ReasoningSummary", (_, args) => Value.Str(ResponseOf(args).Message.ReasoningSummary ?? ""));
        registry.RegisterNativeProperty("LLMResponse", "RequestID", (_, args) => Value.Str(ResponseOf(args).RequestId ?? ""));
        registry.RegisterNativeProperty("LLMResponse", "RequiresToolResults", (_, args) => Value.Bool(ResponseOf(args).Message.ToolCalls.Count > 0));
        registry.RegisterNativeProperty("LLMResponse", "Content", (execution, args) => Array(execution, ResponseOf(args).Message.Content, Parts, "LLMContentPart"));
        registry.RegisterNativeProperty("LLMResponse", "ToolCalls", (execution, args) => Array(execution, ResponseOf(args).Message.ToolCalls, Calls, "LLMToolCall"));
        registry.RegisterNativeProperty("LLMResponse", "Usage", (execution, args) => Attach(execution, "LLMUsage", Usages, ResponseOf(args).Usage));
        // A count the provider did not report reads as zero.
        foreach (var (name, count) in new (string, Func<LlmUsage, long?>)[]
        {
            ("CacheWriteInputTokens", usage => usage.CacheWriteInputTokens),
            ("CachedInputTokens", usage => usage.CachedInputTokens),
            ("InputTokens", usage => usage.InputTokens),
            ("OutputTokens", usage => usage.OutputTokens),
            ("ReasoningTokens", usage => usage.ReasoningTokens),
            ("TotalTokens", usage => usage.TotalTokens),
        })
            registry.RegisterNativeProperty("LLMUsage", name, (_, args) => Value.Int(count(Get(args[0], Usages, "LLMUsage")) ?? 0));
        registry.RegisterNativeProperty("LLMResponse", "Message", (execution, args) => MessageValue(execution, ResponseOf(args).Message));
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

    private static bool IsRequestOptions(Value value)
        => value.IsObject && value.AsObject.Class?.Name == "LLMRequestOptions";

    /// <summary>
    /// An LLMRequestOptions is a VM class whose properties are fields; those that the library
    /// models are read into its request options, the enumerations by their shared numbering.
    /// </summary>
    private static LlmRequestOptions RequestOptions(Value value)
    {
        if (!IsRequestOptions(value))
            throw new RuntimeError("Expected an LLMRequestOptions.", SourceLocation.None, ErrorCategory.TypeMismatch);
        var fields = value.AsObject;
        return new LlmRequestOptions
        {
            MaximumOutputTokens = checked((int)fields.GetField("MaximumOutputTokens").AsIntegral),
            ReasoningMode = (LlmReasoningMode)fields.GetField("ReasoningMode").AsIntegral,
            ReasoningEffort = (LlmReasoningEffort)fields.GetField("ReasoningEffort").AsIntegral,
            ExposeReasoningSummary = fields.GetField("ExposeReasoningSummary").AsBool,
            ToolChoice = (LlmToolChoice)fields.GetField("ToolChoice").AsIntegral,
        };
    }

    private static Value Client(ITelsarenExecution execution, string providerName, string baseUrl, LlmClient client)
    {
        var instance = execution.CreateNativeInstance("LLMClient");
        Clients.AddOrUpdate(instance.AsObject, new ClientState(client, providerName, baseUrl));
        return instance;
    }

    private static Value TextMessage(ITelsarenExecution execution, LlmRole role, Value text)
        => MessageValue(execution, new LlmMessage { Role = role, Content = [LlmContentPart.FromText(Text(text))] });

    /// <summary>The library's items of an Array(Of typeName), each attached to its instance.</summary>
    private static List<T> Items<T>(Value value, ConditionalWeakTable<TelsarenInstance, T> table, string typeName) where T : class
    {
        if (!value.IsArray || value.AsArray is not TelsarenArray array)
            throw new RuntimeError($"Expected Array(Of {typeName}).", SourceLocation.None, ErrorCategory.TypeMismatch);
        return array.Select(item => item.IsObject && table.TryGetValue(item.AsObject, out var found)
            ? found
            : throw new RuntimeError($"Expected Array(Of {typeName}).", SourceLocation.None, ErrorCategory.TypeMismatch)).ToList();
    }

    private static Value Array<T>(ITelsarenExecution execution, IEnumerable<T> items, ConditionalWeakTable<TelsarenInstance, T> table, string typeName) where T : class
        => execution.CreateArray(items.Select(item => Attach(execution, typeName, table, item)).ToArray());

    private static Value Attach<T>(ITelsarenExecution execution, string typeName, ConditionalWeakTable<TelsarenInstance, T> table, T item) where T : class
    {
        var instance = execution.CreateNativeInstance(typeName);
        table.AddOrUpdate(instance.AsObject, item);
        return instance;
    }

    private static T Get<T>(Value value, ConditionalWeakTable<TelsarenInstance, T> table, string typeName) where T : class
        => value.IsObject && table.TryGetValue(value.AsObject, out var found)
            ? found
            : throw new RuntimeError($"Expected an {typeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static void RegisterContent(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeSharedMethod("LLMContentPart", "Text", 1, (execution, args) =>
            Attach(execution, "LLMContentPart", Parts, LlmContentPart.FromText(Text(args[0]))));
        registry.RegisterNativeSharedMethod("LLMContentPart", "ReasoningSummary", 1, (execution, args) =>
            Attach(execution, "LLMContentPart", Parts, LlmContentPart.FromReasoningSummary(Text(args[0]))));
        registry.RegisterNativeSharedMethod("LLMContentPart", "Image", 2, (execution, args) =>
            Attach(execution, "LLMContentPart", Parts, new LlmContentPart { Kind = LlmContentKind.Image, MimeType = Text(args[0]), Data = Text(args[1]) }));
        registry.RegisterNativeSharedMethod("LLMContentPart", "File", 2, (execution, args) =>
            Attach(execution, "LLMContentPart", Parts, new LlmContentPart { Kind = LlmContentKind.File, MimeType = Text(args[0]), Data = Text(args[1]) }));
        registry.RegisterNativeProperty("LLMContentPart", "Kind", (_, args) => Value.Int((int)Get(args[0], Parts, "LLMContentPart").Kind));
        registry.RegisterNativeProperty("LLMContentPart", "Text", (_, args) => Value.Str(Get(args[0], Parts, "LLMContentPart").Text));
        registry.RegisterNativeProperty("LLMContentPart", "MimeType", (_, args) => Value.Str(Get(args[0], Parts, "LLMContentPart").MimeType ?? ""));
        registry.RegisterNativeProperty("LLMContentPart", "Data", (_, args) => Value.Str(Get(args[0], Parts, "LLMContentPart").Data ?? ""));
    }

    /// <summary>A tool result's content is the value's text, as the script would print it.</summary>
    private static void RegisterTools(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("LLMToolCall", "ID", (_, args) => Value.Str(Get(args[0], Calls, "LLMToolCall").Id));
        registry.RegisterNativeProperty("LLMToolCall", "Name", (_, args) => Value.Str(Get(args[0], Calls, "LLMToolCall").Name));
        registry.RegisterNativeSharedMethod("LLMToolResult", "Succeeded", 2, (execution, args) => ToolResult(execution, args[0], args[1], true));
        registry.RegisterNativeSharedMethod("LLMToolResult", "Failed", 2, (execution, args) => ToolResult(execution, args[0], args[1], false));
        registry.RegisterNativeProperty("LLMToolResult", "CallID", (_, args) => Value.Str(Get(args[0], Results, "LLMToolResult").CallId));
        registry.RegisterNativeProperty("LLMToolResult", "Name", (_, args) => Value.Str(Get(args[0], Results, "LLMToolResult").Name));
        registry.RegisterNativeProperty("LLMToolResult", "IsSuccess", (_, args) => Value.Bool(Get(args[0], Results, "LLMToolResult").IsSuccess));
        registry.RegisterNativeProperty("LLMToolResult", "Content", (_, args) => Value.Str(Get(args[0], Results, "LLMToolResult").Content));
        registry.RegisterNativeProperty("LLMToolResult", "Code", (_, args) => Value.Str(Get(args[0], Results, "LLMToolResult").Code ?? ""));
    }

    private static Value ToolResult(ITelsarenExecution execution, Value call, Value content, bool success)
    {
        var toolCall = Get(call, Calls, "LLMToolCall");
        return Attach(execution, "LLMToolResult", Results, new LlmToolResult
        {
            CallId = toolCall.Id,
            Name = toolCall.Name,
            IsSuccess = success,
            Content = content.IsString ? content.AsString : execution.StringifyValue(content),
        });
    }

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
