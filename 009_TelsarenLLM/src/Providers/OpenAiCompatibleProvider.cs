/*
 * Streams chat completions from OpenAI-style endpoints. StreamAsync turns a request into a JSON
 * payload through BuildPayload, posts it, and folds the server-sent chunks into text, reasoning,
 * usage and tool-call events, ending with one completed event that carries the assembled response.
 * The endpoint host, resolved once in the constructor, picks a reasoning dialect. That dialect
 * decides both which request keys carry thinking settings and how earlier assistant reasoning is
 * replayed in the message history. A continuation envelope keeps the streamed reasoning text and
 * details so AddMessage can send them back on the next turn.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

namespace Telsaren.LLM.Providers;

/// <summary>
/// HTTP adapter for OpenRouter, OpenAI, Z.AI, DeepSeek,
/// and other OpenAI chat-completions-compatible endpoints.
/// </summary>
public sealed class OpenAiCompatibleProvider : HttpProviderAdapter, ILlmProviderAdapter
{
    /// <summary>
    /// Fixed for the lifetime of an instance, this choice controls how reasoning settings are
    /// written into the payload and how prior reasoning is echoed on assistant messages.
    /// </summary>
    private enum ReasoningDialect
    {
        OpenAiChatCompletions,
        OpenRouter,
        DeepSeek,
        Zai
    }

    private const string ProviderName = "openai-compatible";
    private readonly string _apiKey;
    private readonly Uri _endpoint;
    private readonly ReasoningDialect _reasoningDialect;

    /// <summary>
    /// Every capability slot is filled with the same AdapterSupports() value.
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
    /// The third base argument is true only when the HttpClient was created here. The dialect comes
    /// from the resolved endpoint's host, so a base URL on any unrecognised host gets the plain
    /// chat-completions dialect.
    /// </summary>
    public OpenAiCompatibleProvider(
        string baseUrl,
        string? apiKey = null,
        HttpClient? httpClient = null)
        : base(httpClient ?? new HttpClient(), ProviderName, httpClient is null, apiKey)
    {
        // An empty key means no Authorization header is added in StreamAsync.
        _apiKey = apiKey ?? "";
        _endpoint = ResolveEndpoint(baseUrl, "v1", "chat/completions", true);
        _reasoningDialect = ResolveReasoningDialect(_endpoint.Host);
    }

    public string ProviderId => ProviderName;

    /// <summary>
    /// Only the Zai dialect can demand reasoning. The first model ID, or any ID that starts with it
    /// plus a hyphen, always requires it. The three other listed IDs require it only when the
    /// endpoint path starts with the coding prefix. A model from the second group on a Zai endpoint
    /// with any other path returns false.
    /// </summary>
    public bool RequiresReasoning(string model)
    {
        if (_reasoningDialect != ReasoningDialect.Zai)
        {
            return false;
        }

        if (model.Equals("glm-5.3", StringComparison.OrdinalIgnoreCase) ||
            model.StartsWith("glm-5.3-", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return _endpoint.AbsolutePath.StartsWith(
                   "/api/coding/paas/",
                   StringComparison.OrdinalIgnoreCase) &&
               (model.Equals("glm-5.2", StringComparison.OrdinalIgnoreCase) ||
                model.Equals("glm-5.1", StringComparison.OrdinalIgnoreCase) ||
                model.Equals("glm-4.7", StringComparison.OrdinalIgnoreCase));
    }

    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmProviderRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Options and tools are validated before any network traffic, so invalid input fails
        // without a request being sent.
        ArgumentNullException.ThrowIfNull(request);
        request.Options.Validate(LlmProviderKind.OpenAiCompatible);
        foreach (var tool in request.Tools) tool.Validate();

        var payload = BuildPayload(request);
        using var httpRequest = CreateJsonRequest(_endpoint, payload);
        httpRequest.Headers.Accept.Add(new("text/event-stream"));
        if (!string.IsNullOrWhiteSpace(_apiKey))
            httpRequest.Headers.Authorization = new("Bearer", _apiKey);

        using var response = await SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        var requestId = Redact(ReadRequestId(response));
        // A sorted map keyed by the provider's index emits tool calls in index order, whatever
        // order their fragments arrived in.
        var tools = new SortedDictionary<int, ToolCallAccumulator>();
        var reasoningDetails = new JsonArray();
        var finishReasonCode = "";
        var responseId = "";
        var reasoningContent = new StringBuilder();
        var usage = new LlmUsage();
        var finishReason = LlmFinishReason.Unknown;

        await foreach (var message in ReadSseAsync(response, cancellationToken).ConfigureAwait(false))
        {
            // The sentinel ends reading at once, and anything after it is ignored.
            if (message.Data == "[DONE]") break;
            var chunk = ParseEventObject(message.Data, ProviderName);
            // An error object inside the stream aborts it as a Protocol error. Its message and
            // code are redacted, with fallback text when either is absent.
            if (chunk["error"] is JsonObject errorObject)
                throw new LlmException(
                    LlmErrorKind.Protocol,
                    Redact(errorObject["message"]?.GetValue<string>() ??
                           "The OpenAI-compatible stream failed."),
                    ProviderName,
                    Redact(errorObject["code"]?.ToString() ?? "stream_error"),
                    RequestId: requestId);

            // A chunk without an id keeps the last id seen.
            responseId = Redact(chunk["id"]?.GetValue<string>() ?? responseId);

            // Each usage object replaces the previous one entirely and yields its own event, so a
            // consumer may receive several usage events.
            if (chunk["usage"] is JsonObject usageObject)
            {
                usage = ParseUsage(usageObject);
                yield return new LlmUsageStreamEvent(usage);
            }

            // Only the first choice is read, and chunks with no usable choice or delta are
            // skipped.
            if (chunk["choices"] is not JsonArray choices || choices.Count == 0) continue;
            if (choices[0] is not JsonObject choice) continue;
            // The latest non-null finish reason wins, because later chunks may omit it.
            finishReasonCode = choice["finish_reason"]?.GetValue<string>() ?? finishReasonCode;
            if (choice["delta"] is not JsonObject delta) continue;

            if (delta["content"] is JsonValue contentValue &&
                contentValue.TryGetValue<string>(out var text) &&
                !string.IsNullOrEmpty(text))
            {
                yield return new LlmTextStreamEvent(text);
            }

            // "reasoning_content" is checked first, and the loop breaks on the first non-empty
            // value, so one delta never contributes both keys. The text is always kept for the
            // continuation, even when it is not exposed as events.
            foreach (var key in new[] { "reasoning_content", "reasoning" })
            {
                if (delta[key] is JsonValue reasoningValue &&
                    reasoningValue.TryGetValue<string>(out var reasoning) &&
                    !string.IsNullOrEmpty(reasoning))
                {
                    reasoningContent.Append(reasoning);
                    if (!request.Options.ExposeReasoningSummary)
                        break;

                    yield return new LlmReasoningStreamEvent(reasoning);
                    break;
                }
            }

            // Nodes are deep-cloned because a System.Text.Json node can belong to only one parent.
            // A non-array value is appended as a single element.
            if (delta["reasoning_details"] is JsonArray details)
            {
                foreach (var detail in details) reasoningDetails.Add(detail?.DeepClone());
            }
            else if (delta["reasoning_details"] is { } detail)
            {
                reasoningDetails.Add(detail.DeepClone());
            }

            if (delta["tool_calls"] is JsonArray calls)
            {
                foreach (var rawCall in calls)
                {
                    if (rawCall is not JsonObject call) continue;
                    // A fragment without an index uses the current count as its key. With keys 0
                    // and 1 present, it opens entry 2 rather than extending an earlier call.
                    var index = call["index"]?.GetValue<int>() ?? tools.Count;
                    if (!tools.TryGetValue(index, out var accumulator))
                    {
                        accumulator = new();
                        tools[index] = accumulator;
                    }

                    // The first id and name seen are kept, while argument text is concatenated
                    // across every fragment for that index.
                    accumulator.Id ??= call["id"]?.GetValue<string>();
                    if (call["function"] is JsonObject function)
                    {
                        accumulator.Name ??= function["name"]?.GetValue<string>();
                        accumulator.Arguments.Append(function["arguments"]?.GetValue<string>() ?? "");
                    }
                }
            }
        }
        // Text and reasoning events already yielded stay delivered, but no completed event follows
        // when the stream never reported a finish reason.
        if (string.IsNullOrWhiteSpace(finishReasonCode))
            throw new LlmException(
                LlmErrorKind.Protocol,
                "The OpenAI-compatible stream ended without a finish reason.",
                ProviderName,
                "incomplete_stream");

        // Fragments are only turned into tool calls when the mapped reason is ToolCalls. For
        // example, on a length finish the partial calls are dropped.
        finishReason = MapFinishReason(finishReasonCode, tools.Count > 0);
        var toolCalls = new List<LlmToolCall>();
        foreach (var (index, accumulator) in tools)
        {
            if (finishReason != LlmFinishReason.ToolCalls) break;
            // A missing id becomes "call_" plus the index, and empty arguments become "{}". The
            // arguments are checked by ValidateJsonObject before any event is yielded.
            var id = accumulator.Id ?? $"call_{index}";
            var arguments = accumulator.Arguments.Length == 0 ? "{}" : accumulator.Arguments.ToString();
            ValidateJsonObject(arguments, id, ProviderName);
            var toolCall = new LlmToolCall
            {
                Id = id,
                Name = accumulator.Name ?? "",
                ArgumentsJson = arguments
            };
            toolCalls.Add(toolCall);
            yield return new LlmToolCallStreamEvent(toolCall);
        }

        // The continuation always holds the details array and the response id. The reasoning text
        // is added only when some was streamed.
        var continuationPayload = new JsonObject
        {
            ["reasoningDetails"] = reasoningDetails,
            ["responseId"] = responseId
        };
        if (reasoningContent.Length > 0) continuationPayload["reasoningContent"] = reasoningContent.ToString();
        var continuation = new LlmContinuationEnvelope(ProviderName, request.Model, continuationPayload);
        var metadata = new JsonObject { ["responseId"] = responseId };
        // A continuation is attached only for Stop or ToolCalls. The message gets its own clone of
        // the metadata because one node cannot have two parents. RequestId falls back to the
        // response id when no header id was read.
        var completeResponse = new LlmResponse
        {
            Message = new() {
                Role = LlmRole.Assistant,
                ToolCalls = toolCalls,
                Continuation = finishReason is LlmFinishReason.Stop or LlmFinishReason.ToolCalls
                    ? continuation
                    : null,
                ProviderMetadata = (JsonObject)metadata.DeepClone()
            },
            FinishReason = finishReason,
            ProviderFinishReason = finishReasonCode,
            Usage = usage,
            RequestId = string.IsNullOrEmpty(requestId) ? responseId : requestId,
            ProviderMetadata = metadata
        };
        yield return new LlmCompletedStreamEvent(completeResponse);
    }

    /// <summary>
    /// Matching ignores case, and a null code maps to Unknown. "stop" becomes ToolCalls when any
    /// tool fragments were gathered, so "STOP" with hasToolCalls true yields ToolCalls.
    /// </summary>
    internal static LlmFinishReason MapFinishReason(string? code, bool hasToolCalls) =>
        code?.ToLowerInvariant() switch
        {
            "stop" => hasToolCalls ? LlmFinishReason.ToolCalls : LlmFinishReason.Stop,
            "length" or "max_tokens" => LlmFinishReason.Length,
            "content_filter" => LlmFinishReason.ContentFiltered,
            "tool_calls" or "function_call" => LlmFinishReason.ToolCalls,
            "safety" => LlmFinishReason.Safety,
            _ => LlmFinishReason.Unknown
        };

    /// <summary>
    /// The include_usage option asks for usage data in the stream. max_tokens is sent only for
    /// positive limits. The key list given to ApplyProviderOptions names the payload's own keys,
    /// and it includes only the reasoning keys this request actually wrote.
    /// </summary>
    private JsonObject BuildPayload(LlmProviderRequest request)
    {
        var messages = new JsonArray();
        foreach (var message in request.Messages)
            AddMessage(messages, message, request.Options.ReasoningMode);
        var payload = new JsonObject
        {
            ["model"] = request.Model,
            ["stream"] = true,
            ["stream_options"] = new JsonObject { ["include_usage"] = true },
            ["messages"] = messages
        };
        if (request.Options.MaximumOutputTokens > 0)
            payload["max_tokens"] = request.Options.MaximumOutputTokens;
        var reasoningKeys = ApplyReasoningOptions(payload, request);
        if (request.Tools.Count > 0)
        {
            payload["tools"] = new JsonArray(request.Tools.Select(BuildTool).ToArray());
            payload["tool_choice"] = ToolChoiceCode(request.Options.ToolChoice);
        }

        var reservedKeys = new List<string>
        {
            "model", "stream", "stream_options", "messages", "tools", "tool_choice", "max_tokens"
        };
        reservedKeys.AddRange(reasoningKeys);
        ApplyProviderOptions(payload, request.Options.ProviderOptions, reservedKeys.ToArray());
        return payload;
    }

    /// <summary>
    /// Returns the payload keys it wrote. Before writing anything, it throws when the model
    /// requires reasoning but the request disables it. Default mode writes nothing and returns an
    /// empty list.
    /// </summary>
    private IReadOnlyList<string> ApplyReasoningOptions(JsonObject payload, LlmProviderRequest request)
    {
        var options = request.Options;
        if (RequiresReasoning(request.Model) && options.ReasoningMode == LlmReasoningMode.Disabled)
        {
            throw new LlmException(
                LlmErrorKind.UnsupportedCapability,
                "The configured GLM model requires thinking and cannot disable it. Enable thinking or select another model.",
                ProviderName,
                "thinking_required");
        }
        if (options.ReasoningMode == LlmReasoningMode.Default) return [];
        switch (_reasoningDialect)
        {
            case ReasoningDialect.Zai:
                payload["thinking"] = new JsonObject {
                    ["type"] = options.ReasoningMode == LlmReasoningMode.Disabled
                        ? "disabled" : "enabled"
                };
                if (options.ReasoningMode == LlmReasoningMode.Enabled &&
                    (RequiresReasoning(request.Model) || request.Model.Equals(
                        "glm-5.2", StringComparison.OrdinalIgnoreCase)))
                {
                    // Low maps to "low" only for models that require reasoning, and otherwise
                    // rises to "high". Medium and High both send "high", and any other effort
                    // sends "max". For example, Low with the second listed model on a non-coding
                    // path sends "high".
                    payload["reasoning_effort"] = options.ReasoningEffort switch {
                        LlmReasoningEffort.Low when RequiresReasoning(request.Model) => "low",
                        LlmReasoningEffort.Low => "high",
                        LlmReasoningEffort.Medium or LlmReasoningEffort.High => "high",
                        _ => "max"
                    };
                    return ["thinking", "reasoning_effort"];
                }
                return ["thinking"];
            // Disabled mode sends enabled false. An effort is added only when reasoning is enabled
            // and the effort is not Default.
            case ReasoningDialect.OpenRouter:
                var reasoning = new JsonObject {
                    ["enabled"] = options.ReasoningMode == LlmReasoningMode.Enabled
                };
                if (options.ReasoningMode == LlmReasoningMode.Enabled &&
                    options.ReasoningEffort != LlmReasoningEffort.Default)
                    reasoning["effort"] = ReasoningEffortCode(options.ReasoningEffort);
                payload["reasoning"] = reasoning;
                return ["reasoning"];
            // Mirrors the Zai "thinking" object, but reasoning_effort is sent only for a
            // non-default effort and is mapped through ReasoningEffortCode.
            case ReasoningDialect.DeepSeek:
                payload["thinking"] = new JsonObject {
                    ["type"] = options.ReasoningMode == LlmReasoningMode.Enabled
                        ? "enabled" : "disabled"
                };
                if (options.ReasoningMode == LlmReasoningMode.Enabled &&
                    options.ReasoningEffort != LlmReasoningEffort.Default)
                {
                    payload["reasoning_effort"] = ReasoningEffortCode(options.ReasoningEffort);
                    return ["thinking", "reasoning_effort"];
                }

                return ["thinking"];
            // Disabled sends "none". Any other mode sends ReasoningEffortCode's value, even for a
            // Default effort.
            default:
                payload["reasoning_effort"] = options.ReasoningMode == LlmReasoningMode.Disabled
                    ? "none" : ReasoningEffortCode(options.ReasoningEffort);
                return ["reasoning_effort"];
        }
    }

    /// <summary>
    /// A Tool message expands into one "tool" message per result, and failed results are prefixed
    /// with their code. Content becomes a part array only when some part is an image, file or
    /// unknown kind, with reasoning-summary parts left out. Otherwise it is the message's plain
    /// text.
    /// </summary>
    private void AddMessage(JsonArray target, LlmMessage message, LlmReasoningMode reasoningMode)
    {
        if (message.Role == LlmRole.Tool)
        {
            foreach (var result in message.ToolResults)
            {
                target.Add(
                    new JsonObject {
                        ["role"] = "tool",
                        ["tool_call_id"] = result.CallId,
                        ["content"] =
                        result.IsSuccess ? result.Content : "Tool failed (" + result.Code + "): " + result.Content
                    });
            }

            return;
        }

        var node = new JsonObject {
            ["role"] = message.Role switch {
                LlmRole.System => "system", LlmRole.User => "user", _ => "assistant"
            },
            ["content"] = message.Content.Any(part => part.Kind is LlmContentKind.Image or
                    LlmContentKind.File or LlmContentKind.Unknown)
                ? new JsonArray(
                    message.Content
                        .Where(part => part.Kind != LlmContentKind.ReasoningSummary)
                        .Select(BuildChatContentPart).ToArray())
                : JsonValue.Create(message.Text)
        };
        if (message.Role == LlmRole.Assistant && message.ToolCalls.Count > 0)
        {
            node["tool_calls"] = new JsonArray(
                message.ToolCalls.Select(call => new JsonObject {
                    ["id"] = call.Id,
                    ["type"] = "function",
                    ["function"] = new JsonObject {
                        ["name"] = call.Name,
                        ["arguments"] = call.ArgumentsJson
                    }
                }).ToArray());
        }

        // Reasoning is replayed on assistant messages unless the request disables it. The Zai
        // dialect always replays it.
        if (message.Role == LlmRole.Assistant &&
            (reasoningMode != LlmReasoningMode.Disabled ||
             _reasoningDialect == ReasoningDialect.Zai))
        {
            // Only a continuation produced under this provider name is trusted. Otherwise the
            // message's ReasoningSummary supplies the text.
            var continuation = message.Continuation?.Provider == ProviderName
                ? message.Continuation.Payload
                : null;
            var reasoningContent = continuation?["reasoningContent"]?.GetValue<string>() ??
                                   message.ReasoningSummary;

            // These two dialects always get a reasoning_content key, even when the text is null.
            // The others prefer cloned details, then fall back to plain reasoning text.
            if (_reasoningDialect is ReasoningDialect.Zai or ReasoningDialect.DeepSeek)
            {
                node["reasoning_content"] = reasoningContent;
            }
            else if (continuation?["reasoningDetails"] is JsonArray details && details.Count > 0)
            {
                node["reasoning_details"] = details.DeepClone();
            }
            else if (!string.IsNullOrEmpty(reasoningContent))
            {
                node["reasoning"] = reasoningContent;
            }
        }

        target.Add(node);
    }

    /// <summary>
    /// Images and files are sent as base64 data URIs built from the MIME type and data. An unknown
    /// part with provider data is passed through as a clone, and every other kind becomes a text
    /// part.
    /// </summary>
    private static JsonNode BuildChatContentPart(LlmContentPart part) =>
        part.Kind switch
        {
            LlmContentKind.Text => new JsonObject { ["type"] = "text", ["text"] = part.Text },
            LlmContentKind.Image => new JsonObject {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject { ["url"] = "data:" + part.MimeType + ";base64," + part.Data }
            },
            LlmContentKind.File => new JsonObject {
                ["type"] = "file",
                ["file"] = new JsonObject { ["file_data"] = "data:" + part.MimeType + ";base64," + part.Data }
            },
            LlmContentKind.Unknown when part.ProviderData is not null => part.ProviderData.DeepClone(),
            _ => new JsonObject { ["type"] = "text", ["text"] = part.Text }
        };

    /// <summary>
    /// Tool provider options are merged into the function object, with its four own keys named as
    /// exclusions.
    /// </summary>
    private static JsonNode BuildTool(LlmToolDefinition tool)
    {
        var function = new JsonObject {
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["parameters"] = tool.ParametersSchema.DeepClone(),
            ["strict"] = tool.Strict
        };
        ApplyProviderOptions(function, tool.ProviderOptions, "name", "description", "parameters", "strict");
        return new JsonObject { ["type"] = "function", ["function"] = function };
    }

    /// <summary>
    /// Two dialects need an exact host match. DeepSeek also matches any subdomain of its domain,
    /// and every other host gets the default dialect.
    /// </summary>
    private static ReasoningDialect ResolveReasoningDialect(string host)
    {
        if (string.Equals(host, "api.z.ai", StringComparison.OrdinalIgnoreCase))
            return ReasoningDialect.Zai;
        if (string.Equals(host, "openrouter.ai", StringComparison.OrdinalIgnoreCase))
            return ReasoningDialect.OpenRouter;
        return string.Equals(host, "api.deepseek.com", StringComparison.OrdinalIgnoreCase) ||
               host.EndsWith(".deepseek.com", StringComparison.OrdinalIgnoreCase)
            ? ReasoningDialect.DeepSeek
            : ReasoningDialect.OpenAiChatCompletions;
    }

    /// <summary>
    /// The total comes from total_tokens when present, otherwise from the sum of whichever counts
    /// exist. For example, prompt 10 with no completion or total gives 10, and neither count gives
    /// null.
    /// </summary>
    private static LlmUsage ParseUsage(JsonObject usage)
    {
        var input = usage["prompt_tokens"]?.GetValue<long?>();
        var output = usage["completion_tokens"]?.GetValue<long?>();
        return new(
            input,
            output,
            usage["prompt_tokens_details"]?["cached_tokens"]?.GetValue<long?>(),
            null,
            usage["completion_tokens_details"]?["reasoning_tokens"]?.GetValue<long?>(),
            usage["total_tokens"]?.GetValue<long?>() ??
            (input.HasValue || output.HasValue ? (input ?? 0) + (output ?? 0) : null));
    }

    /// <summary>
    /// Gathers the fragments of one streamed tool call under its index until the stream ends.
    /// </summary>
    private sealed class ToolCallAccumulator
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public StringBuilder Arguments { get; } = new();
    }
}
