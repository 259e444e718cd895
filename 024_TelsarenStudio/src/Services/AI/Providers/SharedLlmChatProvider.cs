/*
 * Adapts an LlmClient to the studio's chat-provider interfaces. StreamAsync converts conversation
 * messages and tool definitions into the client's request types, runs the generation on a
 * background pump, and turns the client's stream events into chat events that are read back
 * through a channel. Stored continuation data is reshaped for each backend on the way out (Gemini
 * thought signatures, older Anthropic thinking blocks, OpenAI-compatible reasoning details) and
 * serialized back to strings on the way in. Separately, an optional metadata endpoint is queried
 * once for the model's context window, and Dispose releases the client, that metadata HTTP client
 * and any transport handed in.
 */
using Telsaren.LLM;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Telsaren.Studio.Services.AI.Providers;

internal sealed class SharedLlmChatProvider : IChatProvider, IChatContextWindowSource, IChatContextWindowResolver, IDisposable
{
    private readonly LlmClient _client;
    private readonly HttpClient? _modelMetadataClient;
    private readonly HttpClient? _ownedTransport;
    /// <summary>
    /// Set before the first metadata request is sent, so a failed or unmatched lookup is not
    /// retried; later calls just return whatever ContextWindowTokens holds.
    /// </summary>
    private bool _contextWindowResolutionAttempted;

    public SharedLlmChatProvider(LlmClient client, string? modelMetadataBaseUrl = null, string? modelMetadataApiKey = null,
        HttpClient? ownedTransport = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _ownedTransport = ownedTransport;
        if (!string.IsNullOrWhiteSpace(modelMetadataBaseUrl))
        {
            _modelMetadataClient = new HttpClient { BaseAddress = new Uri(modelMetadataBaseUrl.TrimEnd('/') + "/", UriKind.Absolute) };
            if (!string.IsNullOrWhiteSpace(modelMetadataApiKey))
                _modelMetadataClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", modelMetadataApiKey);
        }

        // Any capability the adapter does not mark Unsupported is reported as available; native
        // context size is reported only when a metadata endpoint was configured.
        var capabilities = client.Capabilities;
        Capabilities = new(
            IsAvailable(capabilities.ToolCalling),
            IsAvailable(capabilities.ReasoningSummary),
            IsAvailable(capabilities.Continuation),
            IsAvailable(capabilities.ParallelToolCalling),
            IsAvailable(capabilities.Usage),
            CanReportNativeContextSize: _modelMetadataClient is not null);
    }

    public ChatProviderCapabilities Capabilities { get; }

    /// <summary>
    /// Null until ResolveContextWindowTokensAsync finds a positive limit for the configured model.
    /// </summary>
    public int? ContextWindowTokens { get; private set; }

    public async ValueTask<int?> ResolveContextWindowTokensAsync(CancellationToken ct)
    {
        if (_contextWindowResolutionAttempted || _modelMetadataClient is null)
            return ContextWindowTokens;

        _contextWindowResolutionAttempted = true;
        try
        {
            // The response must be an object with a "data" array of model objects; a non-success
            // status, a missing array or no matching id yields null and leaves ContextWindowTokens
            // untouched.
            using var response = await _modelMetadataClient.GetAsync("models", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            var root = document.RootElement;
            if (!root.TryGetProperty("data", out var models) || models.ValueKind != JsonValueKind.Array)
                return null;

            foreach (var model in models.EnumerateArray())
            {
                // Ids are matched case-sensitively against the client's model name; only the first
                // match is used, and its result is returned even when no limit is found.
                if (!model.TryGetProperty("id", out var idElement) ||
                    !string.Equals(idElement.GetString(), _client.Model, StringComparison.Ordinal))
                    continue;

                // The first positive integer among these fields wins, and then
                // top_provider.context_length is tried. For example,
                // {"context_length":0,"max_model_len":32768} gives 32768 because ReadPositiveInt
                // rejects zero.
                ContextWindowTokens = ReadPositiveInt(model, "context_length")
                    ?? ReadPositiveInt(model, "max_context_length")
                    ?? ReadPositiveInt(model, "max_model_len");
                if (ContextWindowTokens is null &&
                    model.TryGetProperty("top_provider", out var topProvider) &&
                    topProvider.ValueKind == JsonValueKind.Object)
                    ContextWindowTokens = ReadPositiveInt(topProvider, "context_length");
                return ContextWindowTokens;
            }
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            // Network, parse and cancellation failures all read as unknown. Because the attempt
            // flag is already set, a cancelled first lookup is not repeated either.
            return null;
        }
    }

    public async IAsyncEnumerable<ChatProviderEvent> StreamAsync(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools,
        ChatProviderRequestOptions options,
        [EnumeratorCancellation] CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(options);
        // The channel decouples the client's callback-driven stream from this iterator: PumpAsync
        // is the only writer and this method is the only reader, which matches the single-reader
        // and single-writer options. Because the channel is unbounded, writes from the callback do
        // not wait on the consumer.
        var events = Channel.CreateUnbounded<ChatProviderEvent>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true,
        });

        // The pump starts without being awaited. Its completion is seen only through the channel,
        // and the loop below ends when the writer is completed.
        _ = PumpAsync();

        // Cancelling ct stops the reading here, and the pump gets the same token through the
        // client call.
        await foreach (var providerEvent in events.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            yield return providerEvent;

        async Task PumpAsync()
        {
            try
            {
                // Internal summaries on models that require reasoning get reasoning at low effort
                // with the summary hidden; otherwise reasoning follows ThinkingMode. For example,
                // IsInternalSummary false with ThinkingMode Enabled gives Default mode, Default
                // effort and an exposed summary. Enabled with IsInternalSummary true and
                // RequiresReasoning false gives Default mode but no exposed summary.
                var effortReasoning = options.IsInternalSummary && _client.RequiresReasoning;
                // Message and tool conversion run inside the try. A conversion error such as an
                // unknown role therefore reaches the general catch, and the reader sees it as a
                // faulted channel.
                await _client.GenerateWithToolsAsync(
                    messages.Select(ConvertMessage).ToList(),
                    (tools ?? []).Select(ConvertTool).ToList(),
                    new LlmRequestOptions
                    {
                        MaximumOutputTokens = options.MaximumOutputTokens,
                        ReasoningMode = effortReasoning || options.ThinkingMode == ChatThinkingMode.Enabled
                            ? LlmReasoningMode.Default
                            : LlmReasoningMode.Disabled,
                        ReasoningEffort = effortReasoning ? LlmReasoningEffort.Low : LlmReasoningEffort.Default,
                        ExposeReasoningSummary = !options.IsInternalSummary && options.ThinkingMode == ChatThinkingMode.Enabled,
                    },
                    streamEvent => WriteAsync(events.Writer, streamEvent, ct),
                    ct).ConfigureAwait(false);
            }
            catch (LlmException ex)
            {
                // Client errors become a terminal event rather than an exception.
                // CancellationToken.None keeps this final write from being cancelled by the same
                // token.
                await events.Writer.WriteAsync(MapException(ex), CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await events.Writer.WriteAsync(new ChatProviderTerminalEvent(ChatProviderFinishReason.Cancelled, "cancelled"), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any other failure completes the writer with the exception, so the reader sees it.
                events.Writer.TryComplete(ex);
            }
            finally
            {
                // Ends the reader's loop after a terminal event or a normal finish; after
                // TryComplete(ex) this second call has no effect.
                events.Writer.TryComplete();
            }
        }
    }

    public void Dispose()
    {
        // Disposing the provider also disposes the LlmClient passed to its constructor and the
        // optional transport, so the provider owns both.
        _client.Dispose();
        _modelMetadataClient?.Dispose();
        _ownedTransport?.Dispose();
    }

    /// <summary>
    /// Accepts only JSON numbers that fit in an int and are above zero; a string "4096", 0, -1,
    /// 4096.5 or 5000000000 all give null.
    /// </summary>
    private static int? ReadPositiveInt(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out var number) &&
            number > 0)
            return number;
        return null;
    }

    private static bool IsAvailable(LlmCapability capability) => capability.AdapterSupport != LlmSupport.Unsupported;

    private LlmMessage ConvertMessage(ConversationMessage message)
    {
        var content = new List<LlmContentPart>();
        // Reasoning text is placed before the visible text. Empty strings add no part, so a
        // message with neither text has empty content.
        if (!string.IsNullOrEmpty(message.ThinkingText))
            content.Add(LlmContentPart.FromReasoningSummary(message.ThinkingText));
        if (!string.IsNullOrEmpty(message.Text))
            content.Add(LlmContentPart.FromText(message.Text));

        // Blank argument strings become "{}", so every converted call carries JSON object text.
        var toolCalls = (message.ToolCalls ?? []).Select(call => new LlmToolCall
        {
            Id = call.Id,
            Name = call.Name,
            ArgumentsJson = string.IsNullOrWhiteSpace(call.ArgumentsJson) ? "{}" : call.ArgumentsJson,
            Continuation = ConvertToolContinuation(call),
        }).ToList();
        return new LlmMessage
        {
            Role = message.Role switch
            {
                ConversationRole.System => LlmRole.System,
                ConversationRole.User => LlmRole.User,
                ConversationRole.Assistant => LlmRole.Assistant,
                ConversationRole.Tool => LlmRole.Tool,
                _ => throw new ArgumentOutOfRangeException(nameof(message.Role)),
            },
            Content = content,
            ToolCalls = toolCalls,
            ToolResults = (message.ToolResults ?? []).Select(result => new LlmToolResult
            {
                CallId = result.CallId,
                Name = result.Name,
                IsSuccess = result.Status == ChatToolResultStatus.Success,
                Content = result.Result,
                Code = result.Code,
            }).ToList(),
            Continuation = ConvertMessageContinuation(message, toolCalls),
        };
    }

    /// <summary>
    /// A stored continuation takes priority; it keeps its recorded provider name but is tagged with
    /// the current model. Reasoning details are used only when nothing is stored and the client is
    /// OpenAI-compatible.
    /// </summary>
    private LlmContinuationEnvelope? ConvertMessageContinuation(ConversationMessage message, IReadOnlyList<LlmToolCall> calls)
    {
        if (message.Continuation is not null)
        {
            var payload = ParseOpaquePayload(message.Continuation.Payload);
            // For Anthropic clients, payloads holding a "ThinkingBlocks" array are rebuilt into a
            // content list; other providers pass such payloads through unchanged.
            if (_client.Provider == LlmProviderKind.Anthropic && payload["ThinkingBlocks"] is JsonArray legacyBlocks)
                payload = ConvertLegacyAnthropicContinuation(message, calls, legacyBlocks);
            return new LlmContinuationEnvelope(
                message.Continuation.Provider,
                _client.Model,
                payload);
        }

        if (_client.Provider == LlmProviderKind.OpenAiCompatible &&
            !string.IsNullOrWhiteSpace(message.ReasoningDetailsJson))
        {
            // A details value that parses to anything other than a JSON array is ignored, and the
            // method returns null.
            if (JsonNode.Parse(message.ReasoningDetailsJson) is JsonArray details)
            {
                return new LlmContinuationEnvelope(
                    "openai-compatible",
                    _client.Model,
                    new JsonObject { ["reasoningDetails"] = details });
            }
        }

        return null;
    }

    private LlmContinuationEnvelope? ConvertToolContinuation(ToolCallRecord call)
    {
        if (call.Continuation is null)
            return null;
        // For Gemini, the stored payload is used as the raw thought-signature string rather than
        // parsed as JSON. It is wrapped with the call's id, name and arguments in a functionCall
        // part.
        if (_client.Provider == LlmProviderKind.Gemini && call.Continuation.Provider == "gemini")
        {
            JsonNode? argumentsNode;
            try
            {
                argumentsNode = JsonNode.Parse(call.ArgumentsJson) ?? new JsonObject();
            }
            catch (JsonException)
            {
                // Arguments that cannot be parsed fall back to an empty object, so the part is
                // still built.
                argumentsNode = new JsonObject();
            }

            return new LlmContinuationEnvelope(
                "gemini",
                _client.Model,
                new JsonObject
                {
                    ["part"] = new JsonObject
                    {
                        ["thoughtSignature"] = call.Continuation.Payload,
                        ["functionCall"] = new JsonObject
                        {
                            ["id"] = call.Id,
                            ["name"] = call.Name,
                            ["args"] = argumentsNode,
                        },
                    },
                });
        }
        // Every other combination, including Gemini-tagged data on a different client, passes
        // through ParseOpaquePayload.
        return new LlmContinuationEnvelope(
            call.Continuation.Provider,
            _client.Model,
            ParseOpaquePayload(call.Continuation.Payload));
    }

    private static JsonObject ConvertLegacyAnthropicContinuation(
        ConversationMessage message,
        IReadOnlyList<LlmToolCall> calls,
        JsonArray legacyBlocks)
    {
        var content = new JsonArray();
        // Blocks are ordered by Index, and a missing Index counts as 0. For example, a thinking
        // block at Index 2 and a redacted_thinking block at Index 1 come out redacted first.
        // Non-object entries and kinds other than these two are dropped.
        foreach (var block in legacyBlocks.OfType<JsonObject>().OrderBy(
            block => block["Index"]?.GetValue<long>() ?? 0))
        {
            var kind = block["Kind"]?.GetValue<string>() ?? "";
            if (kind == "thinking")
            {
                content.Add(new JsonObject
                {
                    ["type"] = "thinking",
                    ["thinking"] = block["Thinking"]?.GetValue<string>() ?? "",
                    ["signature"] = block["Signature"]?.GetValue<string>() ?? "",
                });
                continue;
            }
            if (kind == "redacted_thinking")
            {
                content.Add(new JsonObject
                {
                    ["type"] = "redacted_thinking",
                    ["data"] = block["Data"]?.GetValue<string>() ?? "",
                });
            }
        }

        // The resulting list is thinking blocks, then the message text, then one tool_use block
        // per converted call in its original order.
        if (!string.IsNullOrEmpty(message.Text))
        {
            content.Add(new JsonObject { ["type"] = "text", ["text"] = message.Text });
        }

        foreach (var call in calls)
        {
            JsonNode? input;
            try
            {
                input = JsonNode.Parse(call.ArgumentsJson) ?? new JsonObject();
            }
            catch (JsonException)
            {
                // Unparseable arguments become an empty input object, so the tool_use block is
                // still emitted.
                input = new JsonObject();
            }

            content.Add(new JsonObject
            {
                ["type"] = "tool_use",
                ["id"] = call.Id,
                ["name"] = call.Name,
                ["input"] = input,
            });
        }

        return new JsonObject { ["content"] = content };
    }

    private static JsonObject ParseOpaquePayload(string? payload)
    {
        // Empty or whitespace payloads become an empty object. A JSON object is returned as
        // parsed; any other JSON value or invalid text is kept as a string under "value", so both
        // "abc" and "[1]" give an object with that original text under "value".
        if (string.IsNullOrWhiteSpace(payload))
            return [];
        try
        {
            return JsonNode.Parse(payload) as JsonObject ?? new JsonObject { ["value"] = payload };
        }
        catch (JsonException)
        {
            return new JsonObject { ["value"] = payload };
        }
    }

    private static LlmToolDefinition ConvertTool(ChatToolDefinition tool)
    {
        // Builds a flat JSON Schema object. For example, a parameter with Name "path", Type
        // "string" and Required true yields properties.path with its type and description, and
        // required becomes ["path"].
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var parameter in tool.Parameters)
        {
            properties[parameter.Name] = new JsonObject
            {
                ["type"] = parameter.Type,
                ["description"] = parameter.Description,
            };
            if (parameter.Required)
                required.Add(parameter.Name);
        }

        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
        };
        // The required array is left out entirely when no parameter is required.
        if (required.Count > 0)
            schema["required"] = required;

        return new LlmToolDefinition
        {
            Name = tool.Name,
            Description = tool.Description,
            ParametersSchema = schema,
        };
    }

    private static async ValueTask WriteAsync(
        ChannelWriter<ChatProviderEvent> writer,
        LlmStreamEvent streamEvent,
        CancellationToken cancellationToken)
    {
        // Stream events that have no chat equivalent map to null and are dropped here.
        var mapped = MapEvent(streamEvent);
        if (mapped is not null)
            await writer.WriteAsync(mapped, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A completed response becomes the terminal event carrying the final message continuation. The
    /// caller can store that continuation as a string and hand it back on the next request.
    /// </summary>
    private static ChatProviderEvent? MapEvent(LlmStreamEvent streamEvent) => streamEvent switch
    {
        LlmTextStreamEvent text => new ChatTextEvent(text.Text),
        LlmReasoningStreamEvent reasoning => new ChatThinkingEvent(reasoning.Text),
        LlmToolCallStreamEvent toolCall => new ChatToolCallEvent(
            toolCall.ToolCall.Id,
            toolCall.ToolCall.Name,
            toolCall.ToolCall.ArgumentsJson,
            ConvertContinuation(toolCall.ToolCall.Continuation)),
        LlmUsageStreamEvent usage => new ChatUsageEvent(ConvertUsage(usage.Usage)),
        LlmCompletedStreamEvent completed => new ChatProviderTerminalEvent(
            MapFinishReason(completed.Response.FinishReason),
            completed.Response.ProviderFinishReason,
            Continuation: ConvertContinuation(completed.Response.Message.Continuation)),
        _ => null,
    };

    /// <summary>
    /// The payload object is serialized back to a JSON string, which ParseOpaquePayload reads again
    /// when the message is sent later.
    /// </summary>
    private static ProviderContinuation? ConvertContinuation(LlmContinuationEnvelope? continuation) =>
        continuation is null ? null : new ProviderContinuation(
            continuation.Provider,
            continuation.Payload.ToJsonString());

    /// <summary>
    /// Token counts are narrowed to int and clamped; for example, 3,000,000,000 becomes
    /// int.MaxValue (2,147,483,647). PeakInputTokens reuses InputTokens, because one call gives a
    /// single depth.
    /// </summary>
    private static ChatUsage ConvertUsage(LlmUsage usage) => new(
        OutputTokens: ToInt32(usage.OutputTokens),
        InputTokens: ToInt32(usage.InputTokens),
        ContextSize: null,
        TokensPerSecond: null,
        CachedInputTokens: ToInt32(usage.CachedInputTokens),
        CacheWriteInputTokens: ToInt32(usage.CacheWriteInputTokens),
        ReasoningOutputTokens: ToInt32(usage.ReasoningTokens),
        CostUsd: null,
        ProviderCallCount: 1,
        PeakInputTokens: ToInt32(usage.InputTokens));

    /// <summary>
    /// Clamps at both ends: -3,000,000,000 becomes int.MinValue, and null stays null.
    /// </summary>
    private static int? ToInt32(long? value)
    {
        if (value is null)
            return null;
        return value.Value switch
        {
            > int.MaxValue => int.MaxValue,
            < int.MinValue => int.MinValue,
            _ => (int)value.Value,
        };
    }

    /// <summary>
    /// Any reason not listed maps to Unknown.
    /// </summary>
    private static ChatProviderFinishReason MapFinishReason(LlmFinishReason reason) => reason switch
    {
        LlmFinishReason.Stop => ChatProviderFinishReason.Stop,
        LlmFinishReason.ToolCalls => ChatProviderFinishReason.ToolCalls,
        LlmFinishReason.Length => ChatProviderFinishReason.Length,
        LlmFinishReason.ContentFiltered => ChatProviderFinishReason.ContentFiltered,
        LlmFinishReason.Safety => ChatProviderFinishReason.Safety,
        LlmFinishReason.InvalidToolCall => ChatProviderFinishReason.InvalidToolCall,
        _ => ChatProviderFinishReason.Unknown,
    };

    /// <summary>
    /// Kinds other than the three listed become ProviderError. The code falls back to the kind's
    /// name when the provider code is blank, for example "Timeout".
    /// </summary>
    private static ChatProviderTerminalEvent MapException(LlmException exception) => new(
        exception.Kind switch
        {
            LlmErrorKind.Cancelled => ChatProviderFinishReason.Cancelled,
            LlmErrorKind.Timeout => ChatProviderFinishReason.TimedOut,
            LlmErrorKind.Protocol => ChatProviderFinishReason.ProtocolError,
            _ => ChatProviderFinishReason.ProviderError,
        },
        string.IsNullOrWhiteSpace(exception.ProviderCode) ? exception.Kind.ToString() : exception.ProviderCode,
        exception.Message);
}
