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

    private const string OpenAiUrl = "https://api.openai.com/v1";
    private const string AnthropicUrl = "https://api.anthropic.com";
    private const string GeminiUrl = "https://generativelanguage.googleapis.com/v1beta";

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        RegisterFactories(registry);
        RegisterClient(registry);
        RegisterMessage(registry);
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

    private static Value Client(ITelsarenExecution execution, string providerName, string baseUrl, LlmClient client)
    {
        var instance = execution.CreateNativeInstance("LLMClient");
        Clients.AddOrUpdate(instance.AsObject, new ClientState(client, providerName, baseUrl));
        return instance;
    }

    private static Value TextMessage(ITelsarenExecution execution, LlmRole role, Value text)
    {
        var instance = execution.CreateNativeInstance("LLMMessage");
        Messages.AddOrUpdate(instance.AsObject, new LlmMessage { Role = role, Content = [LlmContentPart.FromText(Text(text))] });
        return instance;
    }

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
