/*
 * Binds the script-facing LLM types to the Telsaren.LLM library by registering native methods and
 * properties that read or build library objects paired with VM instances. Each pairing lives in a
 * ConditionalWeakTable keyed by the instance, so getters look the object up and new results are
 * wrapped in fresh instances through Attach. GenerateAsync and a conversation's SendAsync and
 * ContinueAsync all run through Turn inside a SocketOperation that completes the script's Task. A
 * conversation's history, tools and pending calls sit in a ConversationState under a lock, because
 * a send runs off the script's thread and posts events and tool executions back to it. Library
 * failures reach scripts as LLMException errors built by LlmError.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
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
    /// <summary>
    /// Per-LLMClient state: the library client plus the provider name and base URL the factory was
    /// given, which the script reads back through LLMClient's properties.
    /// </summary>
    private sealed class ClientState(LlmClient client, string providerName, string baseUrl)
    {
        public LlmClient Client { get; } = client;
        public string ProviderName { get; } = providerName;
        public string BaseUrl { get; } = baseUrl;
        /// <summary>
        /// Set once by LLMClient.Close and never cleared; GenerateAsync and Idle refuse to use a
        /// client once it is set.
        /// </summary>
        public bool IsClosed { get; set; }
        /// <summary>The whole-request timeout as the script set it; Duration.Infinite until then.</summary>
        public Value Timeout { get; set; } = Value.Duration(DurationMath.InfiniteTicks);
    }

    /// <summary>
    /// Each table pairs a VM instance with the library object it stands for; an entry lasts only as
    /// long as its instance, so the tables never keep script objects alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, ClientState> Clients = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmMessage> Messages = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmResponse> Responses = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmContentPart> Parts = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmToolCall> Calls = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmToolResult> Results = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmUsage> Usages = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmCapabilities> CapabilitySets = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmCapability> Capabilities = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmToolDefinition> Definitions = new();
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmStreamEvent> StreamEvents = new();
    /// <summary>An LLMTool (a script subclass) and the definition its constructor was given.</summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, LlmToolDefinition> AutomaticTools = new();
    /// <summary>
    /// Keyed by the LLMConversation instance; StartConversation fills it for both the constructor
    /// and Deserialise.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, ConversationState> Conversations = new();

    /// <summary>
    /// Default base URLs for the two-argument factories; the three-argument forms take the URL from
    /// their third string instead.
    /// </summary>
    private const string OpenAiUrl = "https://api.openai.com/v1";
    private const string AnthropicUrl = "https://api.anthropic.com";
    private const string GeminiUrl = "https://generativelanguage.googleapis.com/v1beta";

    /// <summary>
    /// The VM entry point; it wraps the VM in a registry so the same registration code can serve
    /// any IExecutionNativeRegistry.
    /// </summary>
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // Each Register step only adds entries to the registry, and none depends on another having
        // run, so the order here is not significant.
        RegisterFactories(registry);
        RegisterClient(registry);
        RegisterMessage(registry);
        RegisterGenerate(registry);
        RegisterResponse(registry);
        RegisterContent(registry);
        RegisterTools(registry);
        RegisterConversation(registry);
    }

    private static void RegisterFactories(IExecutionNativeRegistry registry)
    {
        // Both strings go to the library factory in the order the script passed them; Factory
        // turns the library's refusal of a missing value into an LLMException.
        registry.RegisterNativeSharedMethod("LLM", "OpenAI", 2, Factory("openai", (execution, args) =>
            Client(execution, "openai", OpenAiUrl, LlmClient.OpenAi(Text(args[0]), Text(args[1]), OpenAiUrl))));
        registry.RegisterNativeSharedMethod("LLM", "OpenAI", 3, Factory("openai", (execution, args) =>
            Client(execution, "openai", Text(args[2]), LlmClient.OpenAi(Text(args[0]), Text(args[1]), Text(args[2])))));
        registry.RegisterNativeSharedMethod("LLM", "Anthropic", 2, Factory("anthropic", (execution, args) =>
            Client(execution, "anthropic", AnthropicUrl, LlmClient.Anthropic(Text(args[0]), Text(args[1]), AnthropicUrl))));
        registry.RegisterNativeSharedMethod("LLM", "Anthropic", 3, Factory("anthropic", (execution, args) =>
            Client(execution, "anthropic", Text(args[2]), LlmClient.Anthropic(Text(args[0]), Text(args[1]), Text(args[2])))));
        registry.RegisterNativeSharedMethod("LLM", "Gemini", 2, Factory("gemini", (execution, args) =>
            Client(execution, "gemini", GeminiUrl, LlmClient.Gemini(Text(args[0]), Text(args[1]), GeminiUrl))));
        registry.RegisterNativeSharedMethod("LLM", "Gemini", 3, Factory("gemini", (execution, args) =>
            Client(execution, "gemini", Text(args[2]), LlmClient.Gemini(Text(args[0]), Text(args[1]), Text(args[2])))));
        // Unlike the other providers, this one has no default URL: the second string is passed to
        // the library and also recorded as BaseURL, and the three-argument form adds a third
        // string for the library.
        registry.RegisterNativeSharedMethod("LLM", "OpenAICompatible", 2, Factory("openai-compatible", (execution, args) =>
            Client(execution, "openai-compatible", Text(args[1]), LlmClient.OpenAiCompatible(Text(args[0]), Text(args[1])))));
        registry.RegisterNativeSharedMethod("LLM", "OpenAICompatible", 3, Factory("openai-compatible", (execution, args) =>
            Client(execution, "openai-compatible", Text(args[1]), LlmClient.OpenAiCompatible(Text(args[0]), Text(args[1]), Text(args[2])))));
    }

    private static void RegisterClient(IExecutionNativeRegistry registry)
    {
        // Every client property resolves its state through State, which raises a TypeMismatch
        // error when the receiver is not an instance made by one of the factories.
        registry.RegisterNativeProperty("LLMClient", "BaseURL", (_, args) => Value.Str(State(args).BaseUrl));
        registry.RegisterNativeProperty("LLMClient", "IsClosed", (_, args) => Value.Bool(State(args).IsClosed));
        registry.RegisterNativeProperty("LLMClient", "Model", (_, args) => Value.Str(State(args).Client.Model));
        registry.RegisterNativeProperty("LLMClient", "Provider", (_, args) => Value.Str(State(args).ProviderName));
        // Each read creates a new LLMCapabilities instance over the library's set, so two reads
        // give two distinct script objects that wrap the same data.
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
        // The library's LlmSupport value becomes its integer, which matches the script's
        // LLMSupport numbering.
        registry.RegisterNativeProperty("LLMCapability", "AdapterSupport", (_, args) =>
            Value.Int((int)Get(args[0], Capabilities, "LLMCapability").AdapterSupport));
        // Each of the library's adapters sends image and file parts. What a model supports the
        // library does not know, so the effective support is Supported only where both are.
        registry.RegisterNativeProperty("LLMCapabilities", "Multimodal", (execution, args) =>
            Attach(execution, "LLMCapability", Capabilities, LlmCapabilities.AdapterSupports()));
        // Model support is never known here, so this always reads as Unknown regardless of the
        // receiver.
        registry.RegisterNativeProperty("LLMCapability", "ModelSupport", (_, _) => Value.Int((int)LlmSupport.Unknown));
        // Follows from ModelSupport always being Unknown: an adapter that cannot send a capability
        // makes it Unsupported, and any other adapter support leaves it Unknown.
        registry.RegisterNativeProperty("LLMCapability", "EffectiveSupport", (_, args) =>
            Value.Int((int)(Get(args[0], Capabilities, "LLMCapability").AdapterSupport == LlmSupport.Unsupported ? LlmSupport.Unsupported : LlmSupport.Unknown)));
        // Returns the Value exactly as stored by the setter, or Duration.Infinite when the script
        // never set one.
        registry.RegisterNativeProperty("LLMClient", "Timeout", (_, args) => State(args).Timeout);
        registry.RegisterNativePropertySetter("LLMClient", "Timeout", (_, args) =>
        {
            // The value is checked as it is set, so a wrong one fails here and not at the request.
            DurationBackend.ToTimerTimeSpan(args[1], "LLMClient.Timeout", allowInfinite: true, minimumMilliseconds: 1);
            // Only the script value is kept; GenerateAsync and Converse convert it afresh when
            // each request starts, so a change affects later requests and not one already running.
            State(args).Timeout = args[1];
            return Value.NothingValue;
        });
        // Closing twice is harmless: the library client is disposed only on the first call, and
        // IsClosed stays true afterwards.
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
        // Each shared factory builds a message with the given role and a single text part,
        // refusing a non-string argument through Text.
        registry.RegisterNativeSharedMethod("LLMMessage", "System", 1, (execution, args) => TextMessage(execution, LlmRole.System, args[0]));
        registry.RegisterNativeSharedMethod("LLMMessage", "User", 1, (execution, args) => TextMessage(execution, LlmRole.User, args[0]));
        registry.RegisterNativeSharedMethod("LLMMessage", "Assistant", 1, (execution, args) => TextMessage(execution, LlmRole.Assistant, args[0]));
        // Arity 2 counts the script's arguments; args[0] is the instance being constructed,
        // args[1] the role number and args[2] the array of content parts.
        registry.RegisterNativeMethod("LLMMessage", "Constructor", 2, (_, args) =>
        {
            // The role integer is cast straight to LlmRole, relying on the shared numbering; every
            // content item must be an LLMContentPart instance, or the whole constructor fails.
            Messages.AddOrUpdate(args[0].AsObject, new LlmMessage { Role = (LlmRole)args[1].AsIntegral, Content = Items(args[2], Parts, "LLMContentPart") });
            return Value.NothingValue;
        });
        // A tool message carries only tool results, taken from an Array(Of LLMToolResult); its
        // content stays whatever LlmMessage defaults to.
        registry.RegisterNativeSharedMethod("LLMMessage", "Tool", 1, (execution, args) =>
            MessageValue(execution, new LlmMessage { Role = LlmRole.Tool, ToolResults = Items(args[0], Results, "LLMToolResult") }));
        registry.RegisterNativeProperty("LLMMessage", "Role", (_, args) => Value.Int((int)Message(args).Role));
        // Collection properties build a new array of new instances on each read, so changing the
        // returned array does not change the message.
        registry.RegisterNativeProperty("LLMMessage", "Content", (execution, args) => Array(execution, Message(args).Content, Parts, "LLMContentPart"));
        registry.RegisterNativeProperty("LLMMessage", "ToolCalls", (execution, args) => Array(execution, Message(args).ToolCalls, Calls, "LLMToolCall"));
        registry.RegisterNativeProperty("LLMMessage", "ToolResults", (execution, args) => Array(execution, Message(args).ToolResults, Results, "LLMToolResult"));
        registry.RegisterNativeProperty("LLMMessage", "Text", (_, args) => Value.Str(Message(args).Text));
        // A message without a reasoning summary reads as an empty string, never Nothing.
        registry.RegisterNativeProperty("LLMMessage", "ReasoningSummary", (_, args) => Value.Str(Message(args).ReasoningSummary ?? ""));
    }

    /// <summary>
    /// GenerateAsync streams one turn through the client and completes its Task with an
    /// LLMResponse. The two-argument form takes either request options or a cancellation token.
    /// </summary>
    private static void RegisterGenerate(IExecutionNativeRegistry registry)
    {
        // args[0] is the client and args[1] the messages; the one-argument form uses default
        // options and a token that never cancels.
        registry.RegisterNativeMethod("LLMClient", "GenerateAsync", 1, (execution, args) =>
            Generate(execution, args[0], args[1], new LlmRequestOptions(), CancellationToken.None));
        // Only an object whose class is named exactly LLMRequestOptions is taken as options;
        // anything else is handed to GetCancellationToken as a token.
        registry.RegisterNativeMethod("LLMClient", "GenerateAsync", 2, (execution, args) =>
            IsRequestOptions(args[2])
                ? Generate(execution, args[0], args[1], RequestOptions(args[2]), CancellationToken.None)
                : Generate(execution, args[0], args[1], new LlmRequestOptions(), execution.GetCancellationToken(args[2])));
        registry.RegisterNativeMethod("LLMClient", "GenerateAsync", 3, (execution, args) =>
            Generate(execution, args[0], args[1], RequestOptions(args[2]), execution.GetCancellationToken(args[3])));
    }

    private static Value Generate(ITelsarenExecution execution, Value client, Value messages, LlmRequestOptions options, CancellationToken token)
    {
        // Looks the receiver up directly in Clients, with the same error as State; the checks
        // below all run before any request starts, so their errors are thrown by the call and not
        // through the Task.
        var state = client.IsObject && Clients.TryGetValue(client.AsObject, out var found)
            ? found
            : throw new RuntimeError("Expected an LLMClient.", SourceLocation.None, ErrorCategory.TypeMismatch);
        if (state.IsClosed)
            throw new RuntimeError("The LLMClient is closed.", SourceLocation.None, ErrorCategory.InvalidArgument);
        if (!messages.IsArray || messages.AsArray is not TelsarenArray array)
            throw new RuntimeError("GenerateAsync expects Array(Of LLMMessage).", SourceLocation.None, ErrorCategory.TypeMismatch);
        // Every element must be an LLMMessage instance; one wrong element fails the call, and an
        // empty array passes through as an empty list for the library.
        var list = array.Select(item => item.IsObject && Messages.TryGetValue(item.AsObject, out var message)
            ? message
            : throw new RuntimeError("GenerateAsync expects Array(Of LLMMessage).", SourceLocation.None, ErrorCategory.TypeMismatch)).ToList();
        // Options are validated against the client's provider here, so an unsupported option fails
        // before anything is sent.
        options.Validate(state.Client.Provider);
        // The stored Timeout is converted once per call, and SocketOperation.Start is given the
        // resulting span for the whole request.
        var timeout = DurationBackend.ToTimerTimeSpan(state.Timeout, "LLMClient.Timeout", allowInfinite: true, minimumMilliseconds: 1);
        return SocketOperation.Start(execution, client, timeout,
            async operation =>
            {
                // The linked source cancels the turn when either the operation's own token or the
                // script's token fires; it is disposed when the lambda finishes.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(operation, token);
                // A plain generate offers no tools and ignores every stream event; only the
                // gathered response matters, and Start's Response and LlmError turn its outcome
                // into the Task's result or error.
                return await Turn(state.Client, list, [], options, _ => { }, linked.Token).ConfigureAwait(false);
            },
            Response,
            LlmError);
    }

    /// <summary>
    /// Streams one turn through the library. Its providers send the reply's text and reasoning
    /// only as stream events, so they are gathered here into the completed response's message
    /// (reasoning first, as a reply streams them); onEvent sees each event, the Completed one
    /// with that response.
    /// </summary>
    private static async Task<LlmResponse> Turn(
        LlmClient client,
        IReadOnlyList<LlmMessage> messages,
        IReadOnlyList<LlmToolDefinition> tools,
        LlmRequestOptions options,
        Action<LlmStreamEvent> onEvent,
        CancellationToken token)
    {
        // Builders for the streamed text and reasoning; they are read only when the Completed
        // event arrives, by which point every delta has been appended.
        var text = new StringBuilder();
        var reasoning = new StringBuilder();
        LlmResponse? gathered = null;
        // The library calls this callback once per event, in stream order; returning a completed
        // ValueTask means the handler never holds the stream up.
        await client.GenerateWithToolsAsync(messages, tools, options, streamEvent =>
        {
            if (streamEvent is LlmTextStreamEvent textEvent)
                text.Append(textEvent.Text);
            else if (streamEvent is LlmReasoningStreamEvent reasoningEvent)
                reasoning.Append(reasoningEvent.Text);
            else if (streamEvent is LlmCompletedStreamEvent completed)
            {
                // Replaces the completed message's content with at most two parts: reasoning, then
                // text. For example, reasoning "plan" and text deltas "Hel" and "lo" give
                // [ReasoningSummary "plan", Text "Hello"], and any empty builder adds no part.
                List<LlmContentPart> content = [];
                if (reasoning.Length > 0) content.Add(LlmContentPart.FromReasoningSummary(reasoning.ToString()));
                if (text.Length > 0) content.Add(LlmContentPart.FromText(text.ToString()));
                // Records are copied with with-expressions, so the library's own response object
                // is left as it was and only the gathered copy is kept.
                gathered = completed.Response with { Message = completed.Response.Message with { Content = content } };
                // The handler is given a new Completed event over the gathered response, so a
                // Streamed listener sees the same content that the Task returns.
                streamEvent = new LlmCompletedStreamEvent(gathered);
            }
            onEvent(streamEvent);
            return ValueTask.CompletedTask;
        }, token).ConfigureAwait(false);
        // gathered is assigned only in the Completed branch, so the result is the response carried
        // by the stream's Completed event.
        return gathered!;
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
        // Every response property resolves the receiver through ResponseOf; Text and
        // ReasoningSummary come from the response's message, which Turn has already rebuilt from
        // the stream.
        registry.RegisterNativeProperty("LLMResponse", "Text", (_, args) => Value.Str(ResponseOf(args).Message.Text));
        registry.RegisterNativeProperty("LLMResponse", "FinishReason", (_, args) => Value.Int((int)ResponseOf(args).FinishReason));
        registry.RegisterNativeProperty("LLMResponse", "ProviderFinishReason", (_, args) => Value.Str(ResponseOf(args).ProviderFinishReason));
        registry.RegisterNativeProperty("LLMResponse", "ReasoningSummary", (_, args) => Value.Str(ResponseOf(args).Message.ReasoningSummary ?? ""));
        registry.RegisterNativeProperty("LLMResponse", "RequestID", (_, args) => Value.Str(ResponseOf(args).RequestId ?? ""));
        // True whenever the reply's message holds at least one tool call, whether or not those
        // calls are automatic.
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
        // Wraps the same library message in a new LLMMessage instance, so it can be added to a
        // conversation or passed to GenerateAsync.
        registry.RegisterNativeProperty("LLMResponse", "Message", (execution, args) => MessageValue(execution, ResponseOf(args).Message));
        // Json deep-clones the metadata, so edits to the returned JSONItem do not reach the
        // response.
        registry.RegisterNativeProperty("LLMResponse", "ProviderMetadata", (execution, args) => Json(execution, ResponseOf(args).ProviderMetadata));
    }

    /// <summary>
    /// Used as SocketOperation's success mapper and by the Streamed event's Response property; each
    /// call makes a new instance over the given response.
    /// </summary>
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

    /// <summary>
    /// Reads args[0], the receiver of an LLMResponse property; any other object, or a non-object,
    /// raises TypeMismatch.
    /// </summary>
    private static LlmResponse ResponseOf(ReadOnlySpan<Value> args)
        => args[0].IsObject && Responses.TryGetValue(args[0].AsObject, out var response)
            ? response
            : throw new RuntimeError("Expected an LLMResponse.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// A class-name test and not a table lookup, since LLMRequestOptions is an ordinary VM class
    /// with no attached library object.
    /// </summary>
    private static bool IsRequestOptions(Value value)
        => value.IsObject && value.AsObject.Class?.Name == "LLMRequestOptions";

    /// <summary>
    /// An LLMRequestOptions is a VM class whose properties are fields; those that the library
    /// models are read into its request options, the enumerations by their shared numbering.
    /// </summary>
    private static LlmRequestOptions RequestOptions(Value value)
    {
        // Refuses anything that is not an LLMRequestOptions instance, since the field reads below
        // would otherwise fail on an arbitrary object.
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
            ProviderOptions = JSONItemMethods.CloneNode(fields.GetField("ProviderOptions")) as JsonObject,
        };
    }

    /// <summary>
    /// A factory whose missing API key or model, which the library refuses as it makes the
    /// client, is raised as an LLMException.
    /// </summary>
    private static ExecutionNativeFn Factory(string providerName, ExecutionNativeFn create) => (execution, args) =>
    {
        // Only ArgumentException is caught; any other exception from the library factory
        // propagates unchanged.
        try
        {
            return create(execution, args);
        }
        catch (ArgumentException error)
        {
            // A refused apiKey parameter maps to Authentication and every other refused argument
            // to InvalidRequest, both with the provider code "invalid_client" and the original
            // exception kept as the inner one.
            throw LlmError(new LlmException(error.ParamName == "apiKey" ? LlmErrorKind.Authentication : LlmErrorKind.InvalidRequest,
                error.Message, providerName, "invalid_client", innerException: error));
        }
    };

    /// <summary>
    /// The factories' shared last step: a new LLMClient instance paired with its library client and
    /// the name and URL to report.
    /// </summary>
    private static Value Client(ITelsarenExecution execution, string providerName, string baseUrl, LlmClient client)
    {
        var instance = execution.CreateNativeInstance("LLMClient");
        Clients.AddOrUpdate(instance.AsObject, new ClientState(client, providerName, baseUrl));
        return instance;
    }

    /// <summary>
    /// Shared by System, User and Assistant; the text must be a String, or Text raises TypeMismatch
    /// before any message is made.
    /// </summary>
    private static Value TextMessage(ITelsarenExecution execution, LlmRole role, Value text)
        => MessageValue(execution, new LlmMessage { Role = role, Content = [LlmContentPart.FromText(Text(text))] });

    /// <summary>The library's items of an Array(Of typeName), each attached to its instance.</summary>
    private static List<T> Items<T>(Value value, ConditionalWeakTable<TelsarenInstance, T> table, string typeName) where T : class
    {
        // Only a TelsarenArray is accepted; a Nothing or any other value fails with the element
        // type named in the message.
        if (!value.IsArray || value.AsArray is not TelsarenArray array)
            throw new RuntimeError($"Expected Array(Of {typeName}).", SourceLocation.None, ErrorCategory.TypeMismatch);
        // Elements are converted in array order; the first one not found in the table fails the
        // whole call, and an empty array yields an empty list.
        return array.Select(item => item.IsObject && table.TryGetValue(item.AsObject, out var found)
            ? found
            : throw new RuntimeError($"Expected Array(Of {typeName}).", SourceLocation.None, ErrorCategory.TypeMismatch)).ToList();
    }

    /// <summary>
    /// The reverse of Items: each library item gets a fresh instance of typeName, so repeated reads
    /// build new arrays of new instances.
    /// </summary>
    private static Value Array<T>(ITelsarenExecution execution, IEnumerable<T> items, ConditionalWeakTable<TelsarenInstance, T> table, string typeName) where T : class
        => execution.CreateArray(items.Select(item => Attach(execution, typeName, table, item)).ToArray());

    /// <summary>
    /// Always creates a new instance; AddOrUpdate pairs it with the item, and several instances may
    /// end up sharing one library object.
    /// </summary>
    private static Value Attach<T>(ITelsarenExecution execution, string typeName, ConditionalWeakTable<TelsarenInstance, T> table, T item) where T : class
    {
        var instance = execution.CreateNativeInstance(typeName);
        table.AddOrUpdate(instance.AsObject, item);
        return instance;
    }

    /// <summary>
    /// The common lookup behind most properties; a value made by a different type's constructor is
    /// absent from this table and fails the same way as a non-object.
    /// </summary>
    private static T Get<T>(Value value, ConditionalWeakTable<TelsarenInstance, T> table, string typeName) where T : class
        => value.IsObject && table.TryGetValue(value.AsObject, out var found)
            ? found
            : throw new RuntimeError($"Expected an {typeName}.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static void RegisterContent(IExecutionNativeRegistry registry)
    {
        // Each shared factory builds a library part and attaches it to a new LLMContentPart; Text
        // and ReasoningSummary go through the library's own constructors.
        registry.RegisterNativeSharedMethod("LLMContentPart", "Text", 1, (execution, args) =>
            Attach(execution, "LLMContentPart", Parts, LlmContentPart.FromText(Text(args[0]))));
        registry.RegisterNativeSharedMethod("LLMContentPart", "ReasoningSummary", 1, (execution, args) =>
            Attach(execution, "LLMContentPart", Parts, LlmContentPart.FromReasoningSummary(Text(args[0]))));
        // Image and File take the MIME type first and the data second, both as strings stored
        // without any check here.
        registry.RegisterNativeSharedMethod("LLMContentPart", "Image", 2, (execution, args) =>
            Attach(execution, "LLMContentPart", Parts, new LlmContentPart { Kind = LlmContentKind.Image, MimeType = Text(args[0]), Data = Text(args[1]) }));
        registry.RegisterNativeSharedMethod("LLMContentPart", "File", 2, (execution, args) =>
            Attach(execution, "LLMContentPart", Parts, new LlmContentPart { Kind = LlmContentKind.File, MimeType = Text(args[0]), Data = Text(args[1]) }));
        // The part's kind number follows the library's LlmContentKind numbering.
        registry.RegisterNativeProperty("LLMContentPart", "Kind", (_, args) => Value.Int((int)Get(args[0], Parts, "LLMContentPart").Kind));
        registry.RegisterNativeProperty("LLMContentPart", "Text", (_, args) => Value.Str(Get(args[0], Parts, "LLMContentPart").Text));
        // Optional fields read as empty strings when unset, so a text part reports MimeType and
        // Data as "".
        registry.RegisterNativeProperty("LLMContentPart", "MimeType", (_, args) => Value.Str(Get(args[0], Parts, "LLMContentPart").MimeType ?? ""));
        registry.RegisterNativeProperty("LLMContentPart", "Data", (_, args) => Value.Str(Get(args[0], Parts, "LLMContentPart").Data ?? ""));
        // A part of a type the library does not model: the provider's type name plus a copied JSON
        // payload.
        registry.RegisterNativeSharedMethod("LLMContentPart", "Unknown", 2, (execution, args) =>
            Attach(execution, "LLMContentPart", Parts, new LlmContentPart
            {
                Kind = LlmContentKind.Unknown, ProviderType = Text(args[0]), ProviderData = JSONItemMethods.CloneNode(args[1])
            }));
        registry.RegisterNativeProperty("LLMContentPart", "ProviderType", (_, args) => Value.Str(Get(args[0], Parts, "LLMContentPart").ProviderType ?? ""));
        // Json returns Nothing when the part carries no provider data.
        registry.RegisterNativeProperty("LLMContentPart", "ProviderData", (execution, args) =>
            Json(execution, Get(args[0], Parts, "LLMContentPart").ProviderData));
    }

    /// <summary>A tool result's content is the value's text, as the script would print it.</summary>
    private static void RegisterTools(IExecutionNativeRegistry registry)
    {
        // Tool call properties read the attached library call; these only come from a response, a
        // message or a stream event.
        registry.RegisterNativeProperty("LLMToolCall", "ID", (_, args) => Value.Str(Get(args[0], Calls, "LLMToolCall").Id));
        registry.RegisterNativeProperty("LLMToolCall", "Name", (_, args) => Value.Str(Get(args[0], Calls, "LLMToolCall").Name));
        registry.RegisterNativeProperty("LLMToolCall", "Arguments", (execution, args) =>
            Json(execution, JsonNode.Parse(Get(args[0], Calls, "LLMToolCall").ArgumentsJson)));
        // Succeeded and Failed differ only in IsSuccess; both take the LLMToolCall being answered
        // and the content value.
        registry.RegisterNativeSharedMethod("LLMToolResult", "Succeeded", 2, (execution, args) => ToolResult(execution, args[0], args[1], true));
        registry.RegisterNativeSharedMethod("LLMToolResult", "Failed", 2, (execution, args) => ToolResult(execution, args[0], args[1], false));
        registry.RegisterNativeProperty("LLMToolResult", "CallID", (_, args) => Value.Str(Get(args[0], Results, "LLMToolResult").CallId));
        registry.RegisterNativeProperty("LLMToolResult", "Name", (_, args) => Value.Str(Get(args[0], Results, "LLMToolResult").Name));
        registry.RegisterNativeProperty("LLMToolResult", "IsSuccess", (_, args) => Value.Bool(Get(args[0], Results, "LLMToolResult").IsSuccess));
        registry.RegisterNativeProperty("LLMToolResult", "Content", (_, args) => Value.Str(Get(args[0], Results, "LLMToolResult").Content));
        // Code reads as an empty string when the result has none; ToolResult itself never sets it.
        registry.RegisterNativeProperty("LLMToolResult", "Code", (_, args) => Value.Str(Get(args[0], Results, "LLMToolResult").Code ?? ""));
    }

    /// <summary>
    /// An LLMConversation: the history (the library's LlmConversation, which also serialises it),
    /// the tools on offer and, after a turn that asked for manually handled tools, the calls still
    /// to be answered. A send runs on the client off the script's thread; the Gate guards what
    /// both sides read.
    /// </summary>
    private sealed class ConversationState(ClientState client, LlmConversation history)
    {
        /// <summary>
        /// The client's state, shared with the LLMClient instance, so closing the client also makes
        /// Idle refuse the conversation.
        /// </summary>
        public ClientState Client { get; } = client;
        public LlmConversation History { get; } = history;
        /// <summary>
        /// Locked around every read or change of History, Tools, Automatic, Pending and
        /// AutomaticResults, because the send loop touches them from another thread.
        /// </summary>
        public object Gate { get; } = new();
        public List<LlmToolDefinition> Tools { get; } = [];
        /// <summary>The automatic tools by name; the instances are kept in the conversation's $tools field.</summary>
        public Dictionary<string, Value> Automatic { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Manual calls from the last turn that still need answers; SendAsync is refused while any
        /// remain, and ContinueAsync must answer each one.
        /// </summary>
        public List<LlmToolCall> Pending { get; } = [];
        /// <summary>Results of automatic tools called in the same turn as pending manual ones.</summary>
        public List<LlmToolResult> AutomaticResults { get; } = [];
        /// <summary>
        /// The running send's own cancellation source, which Cancel and Close fire; Finish clears
        /// it.
        /// </summary>
        public CancellationTokenSource? Active { get; set; }
        /// <summary>
        /// Set by Converse before the request starts and cleared by Finish, on both success and
        /// failure; Idle refuses changes and sends while it is set.
        /// </summary>
        public bool IsBusy { get; set; }
        public bool IsClosed { get; set; }
    }

    private static void RegisterConversation(IExecutionNativeRegistry registry)
    {
        // LLMToolDefinition(name, description, parametersSchema[, strict[, providerOptions]]); a
        // schema of Nothing is an object with no declared properties.
        for (var arity = 3; arity <= 5; arity++)
            registry.RegisterNativeMethod("LLMToolDefinition", "Constructor", arity, (_, args) =>
            {
                var definition = new LlmToolDefinition
                {
                    Name = Text(args[1]),
                    Description = Text(args[2]),
                    ParametersSchema = JSONItemMethods.CloneNode(args[3]) as JsonObject ?? new JsonObject { ["type"] = "object" },
                    Strict = args.Length > 4 && args[4].AsBool,
                    ProviderOptions = args.Length > 5 ? JSONItemMethods.CloneNode(args[5]) as JsonObject : null,
                };
                try
                {
                    // The library checks the definition as it is constructed, and its LlmException
                    // is turned into a script LLMException.
                    definition.Validate();
                }
                catch (LlmException error)
                {
                    throw LlmError(error);
                }
                // The definition is paired with the instance only once it has passed validation.
                Definitions.AddOrUpdate(args[0].AsObject, definition);
                return Value.NothingValue;
            });
        registry.RegisterNativeProperty("LLMToolDefinition", "Name", (_, args) => Value.Str(Get(args[0], Definitions, "LLMToolDefinition").Name));
        registry.RegisterNativeProperty("LLMToolDefinition", "Description", (_, args) => Value.Str(Get(args[0], Definitions, "LLMToolDefinition").Description));
        registry.RegisterNativeProperty("LLMToolDefinition", "Strict", (_, args) => Value.Bool(Get(args[0], Definitions, "LLMToolDefinition").Strict));
        registry.RegisterNativeProperty("LLMToolDefinition", "ParametersSchema", (execution, args) =>
            Json(execution, Get(args[0], Definitions, "LLMToolDefinition").ParametersSchema));
        registry.RegisterNativeProperty("LLMToolDefinition", "ProviderOptions", (execution, args) =>
            Json(execution, Get(args[0], Definitions, "LLMToolDefinition").ProviderOptions));

        // A script class inheriting LLMTool passes its definition to Super.Constructor and
        // overrides ExecuteAsync.
        registry.RegisterNativeMethod("LLMTool", "Constructor", 1, (_, args) =>
        {
            // Pairs the subclass instance with the definition object itself, not with a copy, so
            // the same definition serves AddAutomaticTool and the Definition property.
            AutomaticTools.AddOrUpdate(args[0].AsObject, Get(args[1], Definitions, "LLMToolDefinition"));
            return Value.NothingValue;
        });
        registry.RegisterNativeProperty("LLMTool", "Definition", (execution, args) =>
            Attach(execution, "LLMToolDefinition", Definitions, Get(args[0], AutomaticTools, "LLMTool")));
        // The base implementation always fails, naming the script type, so only an override can
        // answer a call.
        registry.RegisterNativeMethod("LLMTool", "ExecuteAsync", 2, (_, args) =>
            throw new RuntimeError($"{args[0].TypeName} must override LLMTool.ExecuteAsync.", SourceLocation.None, ErrorCategory.General));

        // These properties read the LLMStreamEvent instances that Converse attaches to each
        // Streamed event.
        registry.RegisterNativeProperty("LLMStreamEvent", "Kind", (_, args) => Value.Int((int)Get(args[0], StreamEvents, "LLMStreamEvent").Kind));
        // Text and reasoning deltas both report their text; every other event kind reads as an
        // empty string.
        registry.RegisterNativeProperty("LLMStreamEvent", "Text", (_, args) => Value.Str(Get(args[0], StreamEvents, "LLMStreamEvent") switch
        {
            LlmTextStreamEvent text => text.Text,
            LlmReasoningStreamEvent reasoning => reasoning.Text,
            _ => "",
        }));
        // Each of these properties gives Nothing when the event is of a different kind.
        registry.RegisterNativeProperty("LLMStreamEvent", "ToolCall", (execution, args) =>
            Get(args[0], StreamEvents, "LLMStreamEvent") is LlmToolCallStreamEvent call ? Attach(execution, "LLMToolCall", Calls, call.ToolCall) : Value.NothingValue);
        registry.RegisterNativeProperty("LLMStreamEvent", "Usage", (execution, args) =>
            Get(args[0], StreamEvents, "LLMStreamEvent") is LlmUsageStreamEvent usage ? Attach(execution, "LLMUsage", Usages, usage.Usage) : Value.NothingValue);
        registry.RegisterNativeProperty("LLMStreamEvent", "Response", (execution, args) =>
            Get(args[0], StreamEvents, "LLMStreamEvent") is LlmCompletedStreamEvent completed ? Response(execution, completed.Response) : Value.NothingValue);

        registry.RegisterNativeMethod("LLMConversation", "Constructor", 1, (execution, args) =>
        {
            // A new conversation starts with an empty library history; StartConversation raises an
            // error if args[1] is not an LLMClient.
            StartConversation(execution, args[0], args[1], new LlmConversation());
            return Value.NothingValue;
        });
        registry.RegisterNativeSharedMethod("LLMConversation", "Deserialise", 2, (execution, args) =>
        {
            var client = ClientOf(args[0]);
            LlmConversation history;
            try
            {
                // Parsing uses the client's provider name; a library failure becomes an
                // LLMException before any instance is created.
                history = LlmConversation.Deserialise(Text(args[1]), client.ProviderName);
            }
            catch (LlmException error)
            {
                throw LlmError(error);
            }
            // The instance is created here because a shared method has no receiver;
            // StartConversation then pairs it with the parsed history.
            var conversation = execution.CreateNativeInstance("LLMConversation");
            StartConversation(execution, conversation, args[0], history);
            return conversation;
        });
        registry.RegisterNativeMethod("LLMConversation", "Serialise", 0, (_, args) =>
        {
            var state = Conversation(args[0]);
            // Serialising under the Gate keeps a send in progress from adding messages while the
            // history is being written.
            lock (state.Gate) return Value.Str(state.History.Serialise());
        });
        registry.RegisterNativeProperty("LLMConversation", "Instructions", (_, args) => Value.Str(Conversation(args[0]).History.Instructions));
        registry.RegisterNativePropertySetter("LLMConversation", "Instructions", (_, args) =>
        {
            var state = Conversation(args[0]);
            // Instructions may change even during a send, since only the Gate is taken and not
            // Idle; the loop reads them at the start of each round.
            lock (state.Gate) state.History.Instructions = Text(args[1]);
            return Value.NothingValue;
        });
        // Read without the Gate; the flag changes only on Converse's start and in Finish.
        registry.RegisterNativeProperty("LLMConversation", "IsBusy", (_, args) => Value.Bool(Conversation(args[0]).IsBusy));
        registry.RegisterNativeProperty("LLMConversation", "IsAwaitingToolResults", (_, args) =>
        {
            var state = Conversation(args[0]);
            lock (state.Gate) return Value.Bool(state.Pending.Count > 0);
        });
        registry.RegisterNativeProperty("LLMConversation", "Messages", (execution, args) =>
        {
            var state = Conversation(args[0]);
            // The history is copied inside the lock and each message wrapped outside the library
            // list, so the array reflects one moment of the history.
            lock (state.Gate) return Array(execution, state.History.Messages.ToList(), Messages, "LLMMessage");
        });
        registry.RegisterNativeMethod("LLMConversation", "AddMessage", 1, (_, args) =>
        {
            // Idle raises an error when the conversation or its client is closed, or a send is
            // running, before anything is added.
            var state = Idle(args[0]);
            lock (state.Gate) state.History.Messages.Add(Get(args[1], Messages, "LLMMessage"));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("LLMConversation", "AddTool", 1, (_, args) =>
        {
            var state = Idle(args[0]);
            // A manual tool: calls to it are never executed here and always become pending.
            lock (state.Gate) state.Tools.Add(Get(args[1], Definitions, "LLMToolDefinition"));
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("LLMConversation", "AddAutomaticTool", 1, (execution, args) =>
        {
            var state = Idle(args[0]);
            // Only LLMTool instances whose constructor ran are accepted, since AutomaticTools
            // holds their definitions.
            var definition = Get(args[1], AutomaticTools, "LLMTool");
            lock (state.Gate)
            {
                state.Tools.Add(definition);
                // Keyed by the definition's name, which is how the send loop matches a returned
                // call to its tool instance.
                state.Automatic[definition.Name] = args[1];
            }
            // Stores the current automatic tool instances in the conversation's non-shared $tools
            // field after each addition.
            execution.SetMetadataField(args[0].AsObject, "$tools", execution.CreateArray(state.Automatic.Values.ToArray()), shared: false);
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("LLMConversation", "Cancel", 0, (_, args) =>
        {
            // Does nothing when no send is running; otherwise the send's linked token fires and
            // its Task fails through LlmError.
            Conversation(args[0]).Active?.Cancel();
            return Value.NothingValue;
        });
        registry.RegisterNativeMethod("LLMConversation", "Close", 0, (execution, args) =>
        {
            var state = Conversation(args[0]);
            // Closing is not reversible: the flag makes Idle refuse later changes and sends, while
            // the client itself stays open for other uses.
            state.IsClosed = true;
            state.Active?.Cancel();
            lock (state.Gate) state.Automatic.Clear();
            // Clears the field set by AddAutomaticTool, matching the cleared dictionary.
            execution.SetMetadataField(args[0].AsObject, "$tools", Value.NothingValue, shared: false);
            return Value.NothingValue;
        });

        // SendAsync(prompt[, options | token]) and SendAsync(prompt, options, token); ContinueAsync
        // the same with the results for the pending tool calls.
        foreach (var name in new[] { "SendAsync", "ContinueAsync" })
        {
            // The one-argument form uses no options value, which makes Converse fall back to
            // default options and eight tool rounds.
            registry.RegisterNativeMethod("LLMConversation", name, 1, (execution, args) =>
                Converse(execution, args[0], name, args[1], Value.NothingValue, CancellationToken.None));
            registry.RegisterNativeMethod("LLMConversation", name, 2, (execution, args) =>
                IsRequestOptions(args[2])
                    ? Converse(execution, args[0], name, args[1], args[2], CancellationToken.None)
                    : Converse(execution, args[0], name, args[1], Value.NothingValue, execution.GetCancellationToken(args[2])));
            registry.RegisterNativeMethod("LLMConversation", name, 3, (execution, args) =>
                Converse(execution, args[0], name, args[1], args[2], execution.GetCancellationToken(args[3])));
        }
    }

    private static void StartConversation(ITelsarenExecution execution, Value conversation, Value client, LlmConversation history)
    {
        // The conversation shares the client's ClientState, so a client closed later also stops
        // this conversation.
        Conversations.AddOrUpdate(conversation.AsObject, new ConversationState(ClientOf(client), history));
        // Stores the client on the conversation's non-shared $client field.
        execution.SetMetadataField(conversation.AsObject, "$client", client, shared: false);
    }

    /// <summary>
    /// One send or continuation: the new message joins the history and the client is asked,
    /// each stream event raising Streamed. Calls of automatic tools are answered by their
    /// ExecuteAsync and the client asked again, up to MaximumToolRounds; calls of other tools stay
    /// pending for ContinueAsync. The Task gives the last LLMResponse.
    /// </summary>
    private static Value Converse(ITelsarenExecution execution, Value conversation, string method, Value input, Value optionsValue, CancellationToken token)
    {
        // Checks closed and busy before anything changes, so a refused call leaves the history
        // untouched.
        var state = Idle(conversation);
        var options = optionsValue.IsNothing ? new LlmRequestOptions() : RequestOptions(optionsValue);
        // MaximumToolRounds is read only from a real options object; with none, eight rounds of
        // automatic tool calls are allowed before further calls are left pending.
        var rounds = optionsValue.IsNothing ? 8 : optionsValue.AsObject.GetField("MaximumToolRounds").AsIntegral;
        options.Validate(state.Client.Client.Provider);
        LlmMessage message;
        lock (state.Gate)
        {
            // The history is changed under the Gate, so a concurrent Serialise or Messages read
            // sees it either before or after the new message.
            if (method == "SendAsync")
            {
                if (state.Pending.Count > 0)
                    throw LlmError(new LlmException(LlmErrorKind.InvalidRequest, "The conversation is awaiting tool results; call ContinueAsync.", state.Client.ProviderName, "tool_results_pending"));
                message = new LlmMessage { Role = LlmRole.User, Content = [LlmContentPart.FromText(Text(input))] };
            }
            else
            {
                var results = Items(input, Results, "LLMToolResult");
                // Every pending call needs a result with a matching CallId; extra results are
                // accepted. For example, pending calls a and b with results for a and c fail,
                // since b has none.
                if (state.Pending.Count == 0 || state.Pending.Any(call => results.All(result => result.CallId != call.Id)))
                    throw LlmError(new LlmException(LlmErrorKind.InvalidRequest, "ContinueAsync needs a result for each pending tool call.", state.Client.ProviderName, "tool_results_missing"));
                // Results from automatic tools run in the same turn come first, so the tool
                // message answers every call that turn made.
                message = new LlmMessage { Role = LlmRole.Tool, ToolResults = [.. state.AutomaticResults, .. results] };
                state.Pending.Clear();
                state.AutomaticResults.Clear();
            }
            // The new message joins the history before the request is built, so the first round
            // sends it.
            state.History.Messages.Add(message);
        }

        // A separate source for this send only, so Cancel and Close can stop it without touching
        // the script's token.
        var active = new CancellationTokenSource();
        var events = execution.CreateNativeCallbacks();
        state.Active = active;
        state.IsBusy = true;
        var timeout = DurationBackend.ToTimerTimeSpan(state.Client.Timeout, "LLMClient.Timeout", allowInfinite: true, minimumMilliseconds: 1);
        // Runs on both success and failure; it makes the conversation idle again and frees this
        // send's resources.
        void Finish()
        {
            state.IsBusy = false;
            state.Active = null;
            active.Dispose();
            // Disposing the callbacks is itself posted, so it happens on the script's side through
            // the same callbacks that carry the Streamed events.
            events.Post(_ => events.Dispose());
        }
        return SocketOperation.Start(execution, conversation, timeout,
            async operation =>
            {
                // The send stops when the operation's token, the script's token or this send's own
                // source fires.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(operation, token, active.Token);
                // Each pass is one request; the loop continues only after automatic tools have
                // answered every call in the last reply.
                for (var round = 0; ; round++)
                {
                    List<LlmMessage> request;
                    List<LlmToolDefinition> tools;
                    lock (state.Gate)
                    {
                        // Non-empty instructions go in front as a system message built for this
                        // request only, never stored in the history; request and tools are
                        // snapshots taken under the Gate.
                        request = [.. state.History.Instructions.Length > 0 ? [new LlmMessage { Role = LlmRole.System, Content = [LlmContentPart.FromText(state.History.Instructions)] }] : (LlmMessage[])[], .. state.History.Messages];
                        tools = [.. state.Tools];
                    }
                    var response = await Turn(state.Client.Client, request, tools, options,
                        streamEvent => events.Post(owner => ExecutionEvents.Raise(owner, conversation, "LLMConversation", "Streamed",
                            [Attach(owner, "LLMStreamEvent", StreamEvents, streamEvent)])),
                        linked.Token).ConfigureAwait(false);
                    var automatic = new List<(LlmToolCall Call, Value Tool)>();
                    lock (state.Gate)
                    {
                        // The reply is recorded before its calls are sorted, so the history always
                        // holds the message that made them.
                        state.History.Messages.Add(response.Message);
                        foreach (var call in response.Message.ToolCalls)
                        {
                            // A call is automatic only while round is below the limit and its name
                            // names an automatic tool. With a limit of 8, rounds 0 to 7 may
                            // execute tools, and calls in round 8 all become pending.
                            if (round < rounds && state.Automatic.TryGetValue(call.Name, out var tool)) automatic.Add((call, tool));
                            else state.Pending.Add(call);
                        }
                    }
                    // Stops when the reply made no calls, or when every call it made is left
                    // pending for ContinueAsync.
                    if (response.Message.ToolCalls.Count == 0 || automatic.Count == 0)
                        return response;
                    var results = new List<LlmToolResult>();
                    foreach (var (call, tool) in automatic)
                        results.Add(await Execute(events, tool, call, linked.Token).ConfigureAwait(false));
                    lock (state.Gate)
                    {
                        // When manual calls are also pending, the automatic results are held back
                        // to be sent with ContinueAsync's results, and this reply ends the send.
                        if (state.Pending.Count > 0)
                        {
                            state.AutomaticResults.AddRange(results);
                            return response;
                        }
                        // With every call answered, the results join the history and the loop asks
                        // the client again.
                        state.History.Messages.Add(new LlmMessage { Role = LlmRole.Tool, ToolResults = results });
                    }
                }
            },
            (owner, response) =>
            {
                // Finish runs before the result is wrapped, so the conversation is already idle
                // when the script's Task completes.
                Finish();
                return Response(owner, response);
            },
            error =>
            {
                Finish();
                return LlmError(error);
            });
    }

    /// <summary>
    /// Runs an automatic tool's ExecuteAsync on the script's thread; what its Task gives, as the
    /// script would print it, is the result, and a failure is a failed result.
    /// </summary>
    private static Task<LlmToolResult> Execute(IExecutionNativeCallbacks events, Value tool, LlmToolCall call, CancellationToken token)
    {
        // Continuations run asynchronously, so completing the source on the script's side does not
        // run the send loop there.
        var done = new TaskCompletionSource<LlmToolResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Builds a result answering this call, copying its ID and name.
        LlmToolResult Result(bool success, string content)
            => new() { CallId = call.Id, Name = call.Name, IsSuccess = success, Content = content };
        var posted = events.Post(owner =>
        {
            try
            {
                // ExecuteAsync receives a new LLMToolCall instance and a script cancellation token
                // over the send's linked token.
                var result = owner.InvokeMemberOwned(tool, "ExecuteAsync",
                    [Attach(owner, "LLMToolCall", Calls, call), owner.CreateCancellationToken(token)]);
                if (!result.IsTask)
                {
                    // A result that is not a Task counts as an immediate success; a String is used
                    // as it is and any other value is stringified as the script would print it.
                    done.TrySetResult(Result(true, result.IsString ? result.AsString : owner.StringifyValue(result)));
                    owner.ReleaseValue(result);
                    return;
                }
                // A Task result is awaited through OnCompleted; its value is converted only once
                // its state is known.
                result.AsTask.OnCompleted(task =>
                {
                    // Completed gives a success; Faulted gives a failure carrying the error's
                    // message, or a stock one when there is none; any other state counts as
                    // cancellation.
                    done.TrySetResult(task.State switch
                    {
                        TaskState.Completed => Result(true, task.Result.IsString ? task.Result.AsString : owner.StringifyValue(task.Result)),
                        TaskState.Faulted => Result(false, task.Error?.Message ?? "The tool failed."),
                        _ => Result(false, "The tool was cancelled."),
                    });
                    owner.ReleaseValue(result);
                });
            }
            catch (RuntimeError error)
            {
                // An error thrown while calling ExecuteAsync, including the base method's override
                // error, becomes a failed result instead of failing the send.
                done.TrySetResult(Result(false, error.Message));
            }
        });
        // When the post is refused, the Task is cancelled and the awaiting send loop fails through
        // LlmError.
        if (!posted) done.TrySetCanceled();
        return done.Task;
    }

    /// <summary>
    /// The same lookup as State, but over a single value, for the conversation's client argument.
    /// </summary>
    private static ClientState ClientOf(Value client)
        => client.IsObject && Clients.TryGetValue(client.AsObject, out var state)
            ? state
            : throw new RuntimeError("Expected an LLMClient.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static ConversationState Conversation(Value conversation) => Get(conversation, Conversations, "LLMConversation");

    /// <summary>The conversation, when it may take a change or a send: open, its client open, and not busy.</summary>
    private static ConversationState Idle(Value conversation)
    {
        var state = Conversation(conversation);
        // A closed client closes its conversations as well, since every send would go through that
        // client.
        if (state.IsClosed || state.Client.IsClosed)
            throw new RuntimeError("The LLMConversation is closed.", SourceLocation.None, ErrorCategory.InvalidArgument);
        if (state.IsBusy)
            throw LlmError(new LlmException(LlmErrorKind.InvalidRequest, "The LLMConversation is busy with another send.", state.Client.ProviderName, "busy"));
        return state;
    }

    private static Value ToolResult(ITelsarenExecution execution, Value call, Value content, bool success)
    {
        // The call must be an LLMToolCall instance; its ID and name are copied so the result
        // answers that call.
        var toolCall = Get(call, Calls, "LLMToolCall");
        return Attach(execution, "LLMToolResult", Results, new LlmToolResult
        {
            CallId = toolCall.Id,
            Name = toolCall.Name,
            IsSuccess = success,
            Content = content.IsString ? content.AsString : execution.StringifyValue(content),
        });
    }

    /// <summary>A JSONItem over a copy of the node; Nothing when there is none.</summary>
    private static Value Json(ITelsarenExecution execution, JsonNode? node)
        => node is null ? Value.NothingValue : JSONItemMethods.CreateInstance(execution, node.DeepClone());

    /// <summary>
    /// Every string argument passes through here, so a Nothing or any non-string fails with
    /// TypeMismatch and never reaches the library.
    /// </summary>
    private static string Text(Value value)
        => value.IsString ? value.AsString : throw new RuntimeError("Expected a String.", SourceLocation.None, ErrorCategory.TypeMismatch);

    private static ClientState State(ReadOnlySpan<Value> args)
        => args[0].IsObject && Clients.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw new RuntimeError("Expected an LLMClient.", SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// Reads args[0], the receiver of an LLMMessage property; messages from factories,
    /// constructors, responses and conversations all appear in this table.
    /// </summary>
    private static LlmMessage Message(ReadOnlySpan<Value> args)
        => args[0].IsObject && Messages.TryGetValue(args[0].AsObject, out var message)
            ? message
            : throw new RuntimeError("Expected an LLMMessage.", SourceLocation.None, ErrorCategory.TypeMismatch);
}
