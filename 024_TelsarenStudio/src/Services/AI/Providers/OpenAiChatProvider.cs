/*
 * Adapts the app's conversation and tool model to an OpenAI chat-completions streaming client, and
 * turns the streamed updates back into app events. StreamAsync converts messages with
 * ConvertMessages, registers tools through ConvertTool and BuildParameterSchema, then reads the
 * update stream supplied by either constructor. Text is yielded as it arrives. Tool-call fragments
 * are buffered by index and emitted only after the stream ends. They are followed by an optional
 * usage event and then a terminal event whose reason comes from MapFinishReason.
 */
using System;
using System.ClientModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using OpenAI;
using OpenAI.Chat;
using ChatMessage = OpenAI.Chat.ChatMessage;

namespace Telsaren.Studio.Services.AI.Providers;

/// <summary>
/// Streaming chat adapter over the OpenAI .NET SDK. Talks to any
/// OpenAI-Chat-Completions-compatible endpoint (OpenAI, OpenRouter, LM Studio,
/// Groq, Together, Ollama's /v1 surface, etc.) by overriding the base URL.
/// </summary>
public class OpenAiChatProvider : IChatProvider
{
    public ChatProviderCapabilities Capabilities { get; } = new(
        SupportsTools: true,
        SupportsParallelTools: false,
        SupportsReasoning: false,
        SupportsVision: true,
        SupportsStreaming: true,
        SupportsContinuation: false);

    /// <summary>
    /// Holds the only path to the server; StreamAsync calls it once per request and never touches a
    /// client directly.
    /// </summary>
    private readonly Func<IReadOnlyList<ChatMessage>, ChatCompletionOptions, CancellationToken, IAsyncEnumerable<StreamingChatCompletionUpdate>> _stream;

    public OpenAiChatProvider(string baseUrl, string apiKey, string model)
    {
        // A blank key is replaced with the literal "no-key", so the credential always receives
        // non-blank text.
        var client = new OpenAIClient(new ApiKeyCredential(string.IsNullOrWhiteSpace(apiKey) ? "no-key" : apiKey),
            new OpenAIClientOptions { Endpoint = new Uri(baseUrl) }).GetChatClient(model);
        _stream = (messages, chatOptions, ct) => client.CompleteChatStreamingAsync(messages, chatOptions, ct);
    }

    /// <summary>
    /// Lets code in the same assembly supply the update stream directly, skipping client
    /// construction; a null delegate is rejected at once.
    /// </summary>
    internal OpenAiChatProvider(Func<IReadOnlyList<ChatMessage>, ChatCompletionOptions, CancellationToken, IAsyncEnumerable<StreamingChatCompletionUpdate>> stream)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    public async IAsyncEnumerable<ChatProviderEvent> StreamAsync(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition>? tools,
        ChatProviderRequestOptions options,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        var sdkMessages = ConvertMessages(messages);

        var chatOptions = new ChatCompletionOptions
        {
            MaxOutputTokenCount = options.MaximumOutputTokens,
        };

        // Register tools so the model emits structured tool calls rather than
        // inventing JSON in plain text.
        if (tools is { Count: > 0 })
        {
            foreach (var tool in tools)
            {
                chatOptions.Tools.Add(ConvertTool(tool));
            }
        }

        // Many OpenAI-compatible servers ignore stream_options, so usage can be
        // absent.  Track it when present; tokens/s is nullable downstream.
        var pendingToolCalls = new Dictionary<int, (string? Id, string? Name, StringBuilder Args)>();
        int? inputTokens = null;
        int? outputTokens = null;
        string? finishReasonRaw = null;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // The token reaches both the delegate and the enumerator, so cancellation can stop the
        // request or the iteration between updates.
        await foreach (var update in _stream(sdkMessages, chatOptions, ct).WithCancellation(ct))
        {
            // Kept as the last non-null value seen; if no update ever carries one, the stream is
            // reported as incomplete at the end.
            if (update.FinishReason is not null)
            {
                finishReasonRaw = update.FinishReason.Value.ToString();
            }

            foreach (var part in update.ContentUpdate)
            {
                if (!string.IsNullOrEmpty(part.Text))
                {
                    yield return new ChatTextEvent(part.Text);
                }
            }

            // Tool calls arrive in fragments keyed by Index, with id and name usually in an early
            // fragment and arguments split across many. For example, '{"pa' then 'th":"a"}' at
            // index 0 are joined into '{"path":"a"}'.
            foreach (var toolCallUpdate in update.ToolCallUpdates)
            {
                var index = toolCallUpdate.Index;
                if (!pendingToolCalls.TryGetValue(index, out var pending))
                {
                    pending = (null, null, new StringBuilder());
                    pendingToolCalls[index] = pending;
                }
                if (toolCallUpdate.ToolCallId is not null) pending.Id = toolCallUpdate.ToolCallId;
                if (toolCallUpdate.FunctionName is not null) pending.Name = toolCallUpdate.FunctionName;
                if (toolCallUpdate.FunctionArgumentsUpdate is not null)
                {
                    pending.Args.Append(toolCallUpdate.FunctionArgumentsUpdate);
                }
                // The tuple is a value type, so changes to Id and Name exist only in the local
                // copy until it is stored back; the StringBuilder is shared either way.
                pendingToolCalls[index] = pending;
            }

            if (update.Usage is not null)
            {
                inputTokens = update.Usage.InputTokenCount;
                outputTokens = update.Usage.OutputTokenCount;
            }
        }

        // Emit any tool calls accumulated across the stream.
        foreach (var kvp in pendingToolCalls.OrderBy(p => p.Key))
        {
            var (id, name, args) = kvp.Value;
            // Missing ids or names become empty strings, and a call with no argument fragments
            // gets "{}" so the arguments still parse as a JSON object.
            yield return new ChatToolCallEvent(id ?? "", name ?? "", args.Length > 0 ? args.ToString() : "{}");
        }

        // Elapsed time runs from before the request until after the tool-call events. It therefore
        // includes the wait for the first token and any time the consumer spends on each yielded
        // event.
        stopwatch.Stop();

        // Closing usage event with tokens/s (output tokens / elapsed).
        if (inputTokens is not null || outputTokens is not null)
        {
            // For example, 200 output tokens over 4 seconds gives 50 tokens per second. The rate
            // is null when the output count is missing or zero, or no time elapsed.
            double? tokensPerSecond = outputTokens is > 0 && stopwatch.Elapsed.TotalSeconds > 0
                ? outputTokens.Value / stopwatch.Elapsed.TotalSeconds
                : null;
            yield return new ChatUsageEvent(new ChatUsage(
                InputTokens: inputTokens,
                OutputTokens: outputTokens,
                CachedInputTokens: null,
                TokensPerSecond: tokensPerSecond,
                ContextTokens: inputTokens));
        }

        // A terminal event is always yielded last when the stream completes without throwing.
        yield return finishReasonRaw is null
            ? new ChatProviderTerminalEvent(ChatProviderFinishReason.ProviderError, "incomplete_stream", FinishReasonMessage: "The OpenAI stream closed without a finish reason.")
            : new ChatProviderTerminalEvent(MapFinishReason(finishReasonRaw, pendingToolCalls.Count > 0), finishReasonRaw);
    }

    /// <summary>
    /// Matches both snake_case wire codes and lower-cased joined names such as "toolcalls", since
    /// the raw value comes from the SDK's finish-reason ToString. A "stop" that arrived with
    /// buffered tool calls is reported as ToolCalls; null or unrecognised codes map to Unknown.
    /// </summary>
    private static ChatProviderFinishReason MapFinishReason(string? providerFinishCode, bool hasToolCalls)
    {
        return providerFinishCode?.ToLowerInvariant() switch
        {
            "stop" => hasToolCalls ? ChatProviderFinishReason.ToolCalls : ChatProviderFinishReason.Stop,
            "length" => ChatProviderFinishReason.Length,
            "content_filter" or "contentfilter" => ChatProviderFinishReason.ContentFiltered,
            "function_call" or "tool_calls" or "toolcalls" or "functioncall" => ChatProviderFinishReason.ToolCalls,
            _ => ChatProviderFinishReason.Unknown,
        };
    }

    private static List<ChatMessage> ConvertMessages(IReadOnlyList<ConversationMessage> messages)
    {
        var output = new List<ChatMessage>();
        foreach (var msg in messages)
        {
            switch (msg.Role)
            {
                case ConversationRole.System:
                    output.Add(new SystemChatMessage(msg.Text ?? ""));
                    break;
                case ConversationRole.User:
                    output.Add(new UserChatMessage(msg.Text ?? ""));
                    break;
                case ConversationRole.Assistant:
                    // An assistant turn that made tool calls is rebuilt from those calls, so the
                    // server can match the tool results that follow by call id. Any text is
                    // appended as an extra content part.
                    if (msg.ToolCalls is { Count: > 0 })
                    {
                        var assistant = new AssistantChatMessage(msg.ToolCalls.Select(tc =>
                            ChatToolCall.CreateFunctionToolCall(tc.Id, tc.Name, BinaryData.FromString(tc.ArgumentsJson))).ToList());
                        if (!string.IsNullOrEmpty(msg.Text))
                        {
                            assistant.Content.Add(ChatMessageContentPart.CreateTextPart(msg.Text));
                        }
                        output.Add(assistant);
                    }
                    else
                    {
                        output.Add(new AssistantChatMessage(msg.Text ?? ""));
                    }
                    break;
                // Each tool result becomes its own message keyed by call id. A tool turn with null
                // results adds nothing, and roles outside the four cases are dropped.
                case ConversationRole.Tool:
                    if (msg.ToolResults is not null)
                    {
                        foreach (var result in msg.ToolResults)
                        {
                            output.Add(new ToolChatMessage(result.CallId, result.Result));
                        }
                    }
                    break;
            }
        }
        return output;
    }

    /// <summary>
    /// Translates a Studio <see cref="ChatToolDefinition"/> into the
    /// OpenAI SDK's <see cref="ChatTool"/> via a JSON parameter schema.
    /// </summary>
    private static ChatTool ConvertTool(ChatToolDefinition tool)
    {
        var jsonSchema = BuildParameterSchema(tool.Parameters);
        return ChatTool.CreateFunctionTool(tool.Name, tool.Description, BinaryData.FromString(jsonSchema));
    }

    /// <summary>
    /// Writes a JSON Schema object listing each parameter's type and description. For example, one
    /// required string "path" produces
    /// {"type":"object","properties":{"path":{"type":"string","description":"..."}},"required":["path"]}.
    /// The "required" array is omitted when no parameter is required.
    /// </summary>
    private static string BuildParameterSchema(List<ChatToolParameter> parameters)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("type", "object");
        writer.WritePropertyName("properties");
        writer.WriteStartObject();
        foreach (var p in parameters)
        {
            writer.WritePropertyName(p.Name);
            writer.WriteStartObject();
            writer.WriteString("type", p.Type);
            writer.WriteString("description", p.Description);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
        var required = parameters.Where(p => p.Required).Select(p => p.Name).ToList();
        if (required.Count > 0)
        {
            writer.WritePropertyName("required");
            writer.WriteStartArray();
            foreach (var name in required) writer.WriteStringValue(name);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
        // The writer buffers output, so it must be flushed before the stream's bytes are read.
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
