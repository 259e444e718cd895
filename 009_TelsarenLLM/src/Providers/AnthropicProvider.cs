/*
 * Turns a provider-neutral request into a streaming Messages API call and turns the server-sent
 * events it gets back into text, reasoning, tool-call, usage and completion events. BuildPayload
 * moves system messages into a top-level field and rebuilds the other messages through AddMessage.
 * StreamAsync then keeps per-index ContentBlockAccumulator objects and some locals for usage, stop
 * reason and ids. Only after the stream ends does it check that it completed, map the finish
 * reason and emit tool calls, usage and the final response. The continuation envelope saved on the
 * response lets AddMessage replay the provider's native content blocks on the next turn.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telsaren.LLM.Providers;

/// <summary>Native streaming adapter for Anthropic's Messages API.</summary>
public sealed class AnthropicProvider : HttpProviderAdapter, ILlmProviderAdapter
{
    /// <summary>
    /// Used as the adapter id, in error reports and as the provider tag on continuation envelopes;
    /// AddMessage replays a continuation only when its provider equals this value.
    /// </summary>
    private const string ProviderName = "anthropic";
    private readonly string _apiKey;
    private readonly Uri _endpoint;

    /// <summary>
    /// Each of the seven constructor arguments is AdapterSupports().
    /// </summary>
    public LlmCapabilities Capabilities { get; } = new(
        LlmCapabilities.AdapterSupports(),
        LlmCapabilities.AdapterSupports(),
        LlmCapabilities.AdapterSupports(),
        LlmCapabilities.AdapterSupports(),
        LlmCapabilities.AdapterSupports(),
        LlmCapabilities.AdapterSupports(),
        LlmCapabilities.AdapterSupports());

    /// <summary>
    /// The base constructor runs before the blank-key check, so it receives the key even when that
    /// key is empty. The third base argument is true only when this constructor created the
    /// HttpClient itself.
    /// </summary>
    public AnthropicProvider(
        string apiKey,
        string baseUrl = "https://api.anthropic.com",
        HttpClient? httpClient = null)
        : base(httpClient ?? new HttpClient(), ProviderName, httpClient is null, apiKey)
    {
        _apiKey = string.IsNullOrWhiteSpace(apiKey)
            ? throw new ArgumentException("An Anthropic API key is required.", nameof(apiKey))
            : apiKey;
        // Resolved once from the base URL with the v1 and messages segments; every request goes to
        // this endpoint.
        _endpoint = ResolveEndpoint(baseUrl, "v1", "messages");
    }

    public string ProviderId => ProviderName;

    /// <summary>
    /// An async iterator, so none of the body runs, including validation, until the caller starts
    /// enumerating. Text and reasoning are yielded as they arrive. Tool calls, usage and the
    /// completed response come only after the stream has ended and passed the completeness check.
    /// </summary>
    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmProviderRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // Options and tools are checked before the payload is built or any request is sent, so
        // invalid input fails without a network call.
        ArgumentNullException.ThrowIfNull(request);
        request.Options.Validate();
        foreach (var tool in request.Tools)
        {
            tool.Validate();
        }

        // BuildPayload can throw LlmException before sending, for example when the thinking budget
        // is too small.
        using var httpRequest = CreateJsonRequest(_endpoint, BuildPayload(request));
        httpRequest.Headers.Accept.Add(new("text/event-stream"));
        httpRequest.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
        httpRequest.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
        using var response = await SendAsync(httpRequest, cancellationToken)
            .ConfigureAwait(false);
        // The header request id takes priority for the final RequestId; responseId from
        // message_start fills in when it is empty.
        var requestId = Redact(ReadRequestId(response));
        // Sorted by block index, so the replayed content array follows the provider's block order
        // even if blocks were added out of order.
        var blocks = new SortedDictionary<int, ContentBlockAccumulator>();
        var toolCalls = new List<LlmToolCall>();
        var responseId = "";
        var providerStopReason = "";
        long? inputTokens = null;
        long? outputTokens = null;
        long? cacheReadTokens = null;
        long? cacheCreationTokens = null;
        // The stream counts as complete only when message_stop arrived and a non-blank stop reason
        // was recorded.
        var sawStop = false;

        await foreach (var message in ReadSseAsync(response, cancellationToken)
                           .ConfigureAwait(false))
        {
            // The sentinel only ends the loop early; the completeness check after the loop still
            // applies.
            if (message.Data == "[DONE]") break;
            var item = ParseEventObject(message.Data, ProviderName);
            // The type field in the JSON payload wins, and the SSE event name is the fallback.
            var eventType = item["type"]?.GetValue<string>() ?? message.Event;
            switch (eventType)
            {
                // A message_start whose message is not an object fails the guard, matches no other
                // case and is ignored.
                case "message_start" when item["message"] is JsonObject messageObj:
                    responseId = Redact(messageObj["id"]?.GetValue<string>() ?? responseId);
                    if (messageObj["usage"] is JsonObject startUsage)
                    {
                        // Input and cache token counts come only from message_start; a later
                        // message_start would overwrite them.
                        inputTokens = startUsage["input_tokens"]?.GetValue<long?>();
                        cacheReadTokens = startUsage["cache_read_input_tokens"]?.GetValue<long?>();
                        cacheCreationTokens =
                            startUsage["cache_creation_input_tokens"]?.GetValue<long?>();
                    }
                    break;

                case "content_block_start":
                {
                    // A missing index falls back to the number of blocks seen so far, e.g. 2 after
                    // two blocks. An existing index is replaced by the new accumulator.
                    var index = item["index"]?.GetValue<int>() ?? blocks.Count;
                    var block = item["content_block"] as JsonObject ?? [];
                    var accumulator = new ContentBlockAccumulator(block);
                    blocks[index] = accumulator;
                    // The accumulator constructor already copied this initial text into its
                    // builder, so later deltas append after it rather than duplicating it.
                    var initialText = block["text"]?.GetValue<string>() ?? "";
                    if (accumulator.Type == "text" && initialText.Length > 0)
                    {
                        yield return new LlmTextStreamEvent(initialText);
                    }
                    else if (accumulator.Type == "thinking" && initialText.Length > 0 &&
                             request.Options.ExposeReasoningSummary)
                    {
                        // Thinking text is still accumulated when ExposeReasoningSummary is off;
                        // only the event is withheld.
                        yield return new LlmReasoningStreamEvent(initialText);
                    }
                    break;
                }

                case "content_block_delta":
                {
                    // A delta with no index counts as index 0. A delta for an unknown index gets
                    // an accumulator with an empty type, so its text is kept.
                    var index = item["index"]?.GetValue<int>() ?? 0;
                    if (!blocks.TryGetValue(index, out var block))
                    {
                        block = new ContentBlockAccumulator([]);
                        blocks[index] = block;
                    }
                    // A delta that is not an object is skipped, with no change to any block.
                    if (item["delta"] is not JsonObject delta)
                    {
                        break;
                    }
                    switch (delta["type"]?.GetValue<string>())
                    {
                        case "text_delta":
                            var textDelta = delta["text"]?.GetValue<string>() ?? "";
                            block.Text.Append(textDelta);
                            if (textDelta.Length > 0)
                                yield return new LlmTextStreamEvent(textDelta);
                            break;
                        case "thinking_delta":
                            var thinkingDelta = delta["thinking"]?.GetValue<string>() ?? "";
                            block.Thinking.Append(thinkingDelta);
                            if (thinkingDelta.Length > 0 &&
                                request.Options.ExposeReasoningSummary)
                            {
                                yield return new LlmReasoningStreamEvent(thinkingDelta);
                            }
                            break;
                        // Signatures are never yielded; they are kept so ToJson can write them
                        // back into a thinking block.
                        case "signature_delta":
                            block.Signature.Append(
                                delta["signature"]?.GetValue<string>() ?? "");
                            break;
                        // Argument fragments are only concatenated here. Whether they form valid
                        // JSON is decided at block stop and in ToJson.
                        case "input_json_delta":
                            block.Arguments.Append(
                                delta["partial_json"]?.GetValue<string>() ?? "");
                            break;
                    }
                    break;
                }

                // Only tool_use blocks produce a result at stop; text and thinking blocks finish
                // silently.
                case "content_block_stop":
                {
                    var index = item["index"]?.GetValue<int>() ?? 0;
                    if (blocks.TryGetValue(index, out var block) &&
                        block.Type == "tool_use")
                    {
                        // Streamed fragments take priority, then the start block's input, then
                        // "{}". For example, fragments {"a": and 1} give {"a":1}.
                        var arguments = block.Arguments.Length > 0
                            ? block.Arguments.ToString()
                            : block.Raw["input"]?.ToJsonString(JsonDefaults.SerializerOptions)
                              ?? "{}";
                        // Falls back to an id built from the index, e.g. tool_3 for block 3.
                        var callId = block.Raw["id"]?.GetValue<string>() ?? $"tool_{index}";
                        // Each call's envelope carries only its own block's JSON, not the whole
                        // message content.
                        var continuation = new LlmContinuationEnvelope(
                            ProviderName, request.Model, block.ToJson());
                        var call = new LlmToolCall
                        {
                            Id = callId,
                            Name = block.Raw["name"]?.GetValue<string>() ?? "",
                            ArgumentsJson = arguments,
                            Continuation = continuation
                        };
                        toolCalls.Add(call);
                    }
                    break;
                }

                case "message_delta":
                    if (item["delta"] is JsonObject deltaObj)
                    {
                        // A message_delta without stop_reason keeps the earlier value.
                        providerStopReason =
                            deltaObj["stop_reason"]?.GetValue<string>() ?? providerStopReason;
                    }
                    if (item["usage"] is JsonObject usageDelta)
                    {
                        // Output tokens are replaced by the latest delta, not summed across
                        // deltas.
                        outputTokens = usageDelta["output_tokens"]?.GetValue<long?>() ?? outputTokens;
                    }
                    break;

                case "message_stop":
                    sawStop = true;
                    break;

                case "error":
                    // Error events end the stream at once with a provider error. This uses
                    // responseId, not the header request id.
                    throw new LlmException(
                        LlmErrorKind.Provider,
                        Redact(item["error"]?["message"]?.GetValue<string>()
                               ?? "The Anthropic stream failed."),
                        ProviderName,
                        Redact(item["error"]?["type"]?.GetValue<string>() ?? "stream_error"),
                        RequestId: responseId);
            }
        }

        if (!sawStop || string.IsNullOrWhiteSpace(providerStopReason))
        {
            throw new LlmException(
                LlmErrorKind.Protocol,
                "The Anthropic stream ended without both a message_stop event and a stop reason.",
                ProviderName,
                "incomplete_stream",
                RequestId: responseId);
        }

        // Mapped case-insensitively from the last recorded stop reason.
        var finishReason = MapFinishReason(providerStopReason, toolCalls.Count > 0);
        // True when any tool_use block was seen, regardless of the finish reason.
        var hasOriginalNativeContent = blocks.Values.Any(
            block => block.Type == "tool_use");
        // Tool calls are emitted only for a tool-use finish, each after its arguments pass the
        // JSON-object check. Otherwise they are cleared, so a max_tokens stop in the middle of a
        // tool block leaves the message with no calls.
        if (finishReason == LlmFinishReason.ToolCalls)
        {
            foreach (var call in toolCalls)
            {
                HttpProviderAdapter.ValidateJsonObject(call.ArgumentsJson, call.Id, ProviderName);
                yield return new LlmToolCallStreamEvent(call);
            }
        }
        else
        {
            toolCalls.Clear();
        }

        // Every accumulated block, including thinking blocks with their signatures, is rebuilt in
        // index order for replay.
        JsonNode[] contentNodes = [.. blocks.Values.Select(block => block.ToJson())];
        var nativeContent = new JsonArray(contentNodes);
        // The total treats a missing side as zero and is null only when both are unknown, e.g. 12
        // input and no output gives 12.
        var usage = new LlmUsage(
            inputTokens,
            outputTokens,
            cacheReadTokens,
            cacheCreationTokens,
            TotalTokens: inputTokens is null && outputTokens is null
                ? null
                : (inputTokens ?? 0) + (outputTokens ?? 0));
        // No usage event is emitted when neither input nor output tokens were reported.
        if (usage.InputTokens is not null || usage.OutputTokens is not null)
        {
            yield return new LlmUsageStreamEvent(usage);
        }
        var metadata = new JsonObject
        {
            ["responseId"] = responseId
        };
        var continuationPayload = new LlmContinuationEnvelope(
            ProviderName, request.Model, new JsonObject { ["content"] = nativeContent });
        var completedResponse = new LlmResponse
        {
            Message = new LlmMessage
            {
                Role = LlmRole.Assistant,
                ToolCalls = toolCalls,
                Continuation = finishReason == LlmFinishReason.ToolCalls ||
                               (finishReason == LlmFinishReason.Stop && !hasOriginalNativeContent)
                    ? continuationPayload
                    : null,
                ProviderMetadata = (JsonObject)metadata.DeepClone()
            },
            FinishReason = finishReason,
            ProviderFinishReason = providerStopReason,
            Usage = usage,
            RequestId = string.IsNullOrEmpty(requestId) ? responseId : requestId,
            ProviderMetadata = metadata
        };
        yield return new LlmCompletedStreamEvent(completedResponse);
    }

    /// <summary>
    /// Case-insensitive, e.g. END_TURN maps to Stop; null or any unlisted code maps to Unknown.
    /// </summary>
    internal static LlmFinishReason MapFinishReason(string? code, bool hasToolCalls) =>
        code?.ToLowerInvariant() switch
        {
            "end_turn" or "stop_sequence" => LlmFinishReason.Stop,
            "max_tokens" => LlmFinishReason.Length,
            "tool_use" => LlmFinishReason.ToolCalls,
            "refusal" => LlmFinishReason.Safety,
            _ => LlmFinishReason.Unknown
        };

    /// <summary>
    /// Collects one content block: a detached copy of its start object plus builders that the
    /// stream's deltas append to.
    /// </summary>
    private sealed class ContentBlockAccumulator
    {
        public ContentBlockAccumulator(JsonObject raw)
        {
            // Deep-cloned so the block is detached from the parsed event and can later be cloned
            // into new JSON trees.
            Raw = (JsonObject)raw.DeepClone();
            Type = Raw["type"]?.GetValue<string>() ?? "";
            // The builders start from the block's initial values so that deltas append after them.
            Text.Append(Raw["text"]?.GetValue<string>() ?? "");
            Thinking.Append(Raw["thinking"]?.GetValue<string>() ?? "");
            Signature.Append(Raw["signature"]?.GetValue<string>() ?? "");
        }

        public string Type { get; }
        public JsonObject Raw { get; }
        public StringBuilder Text { get; } = new();
        public StringBuilder Thinking { get; } = new();
        public StringBuilder Signature { get; } = new();
        public StringBuilder Arguments { get; } = new();

        /// <summary>
        /// Produces the native block by writing the accumulated text, thinking or arguments over a
        /// copy of the start object. Other types come back unchanged.
        /// </summary>
        public JsonObject ToJson()
        {
            var json = (JsonObject)Raw.DeepClone();
            if (Type == "text")
            {
                json["text"] = Text.ToString();
            }
            else if (Type == "thinking")
            {
                json["thinking"] = Thinking.ToString();
                // The signature is written even when empty.
                json["signature"] = Signature.ToString();
            }
            else if (Type == "tool_use" && Arguments.Length > 0)
            {
                // Streamed arguments that are not valid JSON (cut off mid-stream) keep the input
                // from the start payload.
                try
                {
                    json["input"] = JsonNode.Parse(Arguments.ToString());
                }
                catch (JsonException)
                {
                }
            }
            return json;
        }
    }

    /// <summary>
    /// Reads up to two integers from the model name after lowercasing it and turning dots into
    /// dashes. For example, abc-4.6-opus becomes abc-4-6-opus and gives 4 and 6, so it returns
    /// true. Any major of 5 or more is true; a major of 4 needs a minor of at least 6 plus sonnet
    /// or opus in the name.
    /// </summary>
    internal static bool UsesAdaptiveThinking(string model)
    {
        var normalized = model.ToLowerInvariant().Replace('.', '-');
        var numbers = normalized.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Where(static part => int.TryParse(part, out _))
            .Select(int.Parse)
            .Take(2)
            .ToArray();
        if (numbers.Length == 0) return false;
        if (numbers[0] >= 5) return true;
        // A second number of 100 or more counts as minor 0, so a long numeric suffix is not read
        // as a minor version.
        var minor = numbers.Length > 1 && numbers[1] < 100 ? numbers[1] : 0;
        return numbers[0] == 4 && minor >= 6 &&
               (normalized.Contains("sonnet", StringComparison.Ordinal) ||
                normalized.Contains("opus", StringComparison.Ordinal));
    }

    /// <summary>
    /// System messages are joined into the top-level system field, and all other messages go
    /// through AddMessage in their original order.
    /// </summary>
    private static JsonObject BuildPayload(LlmProviderRequest request)
    {
        var messages = new JsonArray();
        var systemText = "";
        foreach (var message in request.Messages)
        {
            if (message.Role == LlmRole.System)
            {
                // Two system messages "A" and "B" become "A", a blank line, then "B".
                systemText = string.IsNullOrEmpty(systemText)
                    ? message.Text
                    : systemText + "\n\n" + message.Text;
            }
            else
            {
                AddMessage(messages, message);
            }
        }
        var payload = new JsonObject
        {
            ["model"] = request.Model,
            ["stream"] = true,
            ["max_tokens"] = request.Options.MaximumOutputTokens,
            ["messages"] = messages
        };
        if (!string.IsNullOrEmpty(systemText)) payload["system"] = systemText;
        if (request.Options.ReasoningMode == LlmReasoningMode.Enabled)
        {
            // Models that pass UsesAdaptiveThinking get adaptive thinking with an effort level;
            // all others get a fixed token budget.
            if (UsesAdaptiveThinking(request.Model))
            {
                payload["thinking"] = new JsonObject { ["type"] = "adaptive" };
                payload["output_config"] = new JsonObject
                {
                    ["effort"] = HttpProviderAdapter.ReasoningEffortCode(request.Options.ReasoningEffort)
                };
            }
            else
            {
                // The budget is one token below the output limit, capped at 16000. A limit of 4096
                // gives 4095, 20000 gives 16000, and 1024 gives 1023, which is rejected.
                var budget = Math.Min(16000, request.Options.MaximumOutputTokens - 1);
                if (budget < 1024)
                {
                    throw new LlmException(
                        LlmErrorKind.UnsupportedCapability,
                        "Anthropic thinking requires MaximumOutputTokens to exceed 1024 for this model.",
                        ProviderName,
                        "thinking_budget_too_small");
                }
                payload["thinking"] = new JsonObject
                {
                    ["type"] = "enabled",
                    ["budget_tokens"] = budget
                };
            }
        }
        if (request.Tools.Count > 0)
        {
            payload["tools"] = new JsonArray([.. request.Tools.Select(BuildTool)]);
            // Tool choice is sent only when tools exist, so ToolChoice has no effect on a request
            // without tools.
            payload["tool_choice"] = new JsonObject
            {
                ["type"] = request.Options.ToolChoice switch
                {
                    LlmToolChoice.None => "none",
                    LlmToolChoice.Required => "any",
                    _ => "auto"
                }
            };
        }
        // Runs last, once every built-in field is set, and receives the names of those fields.
        HttpProviderAdapter.ApplyProviderOptions(
            payload,
            request.Options.ProviderOptions,
            "model", "stream", "max_tokens", "messages", "system", "thinking",
            "output_config", "tools", "tool_choice");
        return payload;
    }

    /// <summary>
    /// The schema is deep-cloned because a JsonNode that already has a parent cannot be added to
    /// another tree.
    /// </summary>
    private static JsonNode BuildTool(LlmToolDefinition tool)
    {
        var json = new JsonObject
        {
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["input_schema"] = tool.ParametersSchema.DeepClone(),
            ["strict"] = tool.Strict
        };
        HttpProviderAdapter.ApplyProviderOptions(
            json,
            tool.ProviderOptions,
            "name", "description", "input_schema", "strict");
        return json;
    }

    private static void AddMessage(JsonArray target, LlmMessage message)
    {
        // Assistant turns that carry this provider's continuation are replayed from the saved
        // native blocks, cloned so the stored envelope is not re-parented.
        if (message.Role == LlmRole.Assistant &&
            message.Continuation?.Provider == ProviderName &&
            message.Continuation.Payload["content"] is JsonArray nativeContent)
        {
            target.Add(new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = nativeContent.DeepClone()
            });
            return;
        }
        if (message.Role == LlmRole.Tool)
        {
            // Tool results go out as one user message of tool_result blocks. A failure with code
            // timeout and content x becomes "Tool failed (timeout): x" with is_error true.
            target.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = new JsonArray([
                    .. message.ToolResults.Select(result => new JsonObject
                    {
                        ["type"] = "tool_result",
                        ["tool_use_id"] = result.CallId,
                        ["content"] = result.IsSuccess
                            ? result.Content
                            : $"Tool failed ({result.Code}): {result.Content}",
                        ["is_error"] = !result.IsSuccess
                    })
                ])
            });
            return;
        }
        var content = new JsonArray();
        // Reasoning summaries are dropped when a turn is rebuilt from generic content.
        foreach (var part in message.Content.Where(part =>
                     part.Kind != LlmContentKind.ReasoningSummary))
        {
            content.Add(BuildContentPart(part));
        }
        foreach (var call in message.ToolCalls)
        {
            content.Add(new JsonObject
            {
                ["type"] = "tool_use",
                ["id"] = call.Id,
                ["name"] = call.Name,
                ["input"] = JsonNode.Parse(call.ArgumentsJson)
            });
        }
        target.Add(new JsonObject
        {
            ["role"] = message.Role == LlmRole.User ? "user" : "assistant",
            ["content"] = content
        });
    }

    /// <summary>
    /// Images map to image blocks and files to document blocks, both with base64 sources. Unknown
    /// parts with provider data pass through as cloned JSON; anything else becomes text.
    /// </summary>
    private static JsonNode BuildContentPart(LlmContentPart part) => part.Kind switch
    {
        LlmContentKind.Text => new JsonObject { ["type"] = "text", ["text"] = part.Text },
        LlmContentKind.Image => new JsonObject
        {
            ["type"] = "image",
            ["source"] = Base64Source(part)
        },
        LlmContentKind.File => new JsonObject
        {
            ["type"] = "document",
            ["source"] = Base64Source(part)
        },
        LlmContentKind.Unknown when part.ProviderData is not null => part.ProviderData.DeepClone(),
        _ => new JsonObject { ["type"] = "text", ["text"] = part.Text }
    };

    private static JsonObject Base64Source(LlmContentPart part) => new()
    {
        ["type"] = "base64",
        ["media_type"] = part.MimeType,
        ["data"] = part.Data
    };
}
