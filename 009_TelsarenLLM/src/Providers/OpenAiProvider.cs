/*
 * Sends a provider-neutral LLM request as one streaming JSON POST to an endpoint built from
 * baseUrl, and turns the server-sent events that come back into neutral stream events. StreamAsync
 * validates the request, builds the body through BuildPayload, AddInput, BuildTool and
 * BuildInputContentPart, then reads the SSE messages. Text and reasoning deltas are yielded as
 * they arrive. Output items and function-call fragments are gathered per output index until the
 * stream ends. A terminal response event is then required; its status is mapped to a finish
 * reason, and the gathered tool calls are checked and yielded. The last event is a completed
 * response whose continuation envelope AddInput replays verbatim on the next turn.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Telsaren.LLM;

namespace Telsaren.LLM.Providers;

/// <summary>
/// Serves both as the HTTP adapter (through its base class) and as the neutral provider contract,
/// keyed by the provider id "openai".
/// </summary>
public sealed class OpenAiProvider : HttpProviderAdapter, ILlmProviderAdapter
{
    private const string ProviderName = "openai";
    private readonly string _apiKey;
    private readonly Uri _endpoint;

    /// <summary>
    /// Each of the seven capability arguments is the same LlmCapabilities.AdapterSupports() value.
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
    /// When no client is passed, a new HttpClient is created, and the third base argument is true
    /// only in that case. The base constructor receives apiKey before the blank check below runs.
    /// </summary>
    public OpenAiProvider(string apiKey, string baseUrl = "https://api.openai.com/v1", HttpClient? httpClient = null)
        : base(httpClient ?? new HttpClient(), ProviderName, httpClient is null, apiKey)
    {
        // Null, empty and whitespace-only keys are all rejected with an ArgumentException.
        _apiKey = string.IsNullOrWhiteSpace(apiKey)
            ? throw new ArgumentException("An OpenAI API key is required.", nameof(apiKey))
            : apiKey;
        _endpoint = ResolveEndpoint(baseUrl, "v1", "responses");
    }

    public string ProviderId => ProviderName;

    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmProviderRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Options.Validate();
        foreach (var tool in request.Tools)
            tool.Validate();

        // Options and every tool are validated before any request is built, so invalid input fails
        // without a network call.
        using var httpRequest = CreateJsonRequest(_endpoint, BuildPayload(request));
        httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        // The response stays open for the whole enumeration and is disposed when the iterator
        // finishes or is abandoned.
        using var response = await SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        var requestId = Redact(ReadRequestId(response));
        // Sorted by output index so the final output array follows server order, not arrival
        // order. For example, items arriving for index 1 and then index 0 end up as [item0,
        // item1].
        var outputItems = new SortedDictionary<int, JsonNode?>();
        var toolCalls = new SortedDictionary<int, ToolCallAccumulator>();
        var finishReason = "";
        var responseId = "";
        var status = "";
        // This becomes true only when a terminal event carries a response object with a non-blank
        // status. Without it, the stream is treated as truncated.
        var finishAccepted = false;
        var usage = new LlmUsage(null, null, null, null, null, null);
        var providerMetadata = new JsonObject();

        await foreach (var message in ReadSseAsync(response, cancellationToken).ConfigureAwait(false))
        {
            // The "[DONE]" sentinel ends reading. Any later data is ignored.
            if (message.Data == "[DONE]")
                break;

            var payload = ParseEventObject(message.Data, ProviderName);
            // The type field inside the JSON wins, and the SSE event name is used only when that
            // field is absent.
            var eventType = payload["type"]?.GetValue<string>() ?? message.Event;
            switch (eventType)
            {
                case "response.output_text.delta":
                    var text = (payload["delta"]?.GetValue<string>() ?? "");
                    // Empty deltas are dropped, so consumers never see zero-length text events.
                    if (text.Length > 0)
                        yield return new LlmTextStreamEvent(text);
                    break;
                case "response.reasoning_text.delta":
                case "response.reasoning_summary_text.delta":
                    var reasoning = payload["delta"]?.GetValue<string>() ?? "";
                    if (reasoning.Length > 0)
                        yield return new LlmReasoningStreamEvent(reasoning);
                    break;
                case "response.output_item.added":
                case "response.output_item.done":
                {
                    // Without output_index, the item goes to the slot equal to the current count.
                    // With slots 0 and 1 filled, it lands at 2.
                    var outputIndex = payload["output_index"]?.GetValue<int>() ?? outputItems.Count;
                    if (payload["item"] is not JsonObject item)
                        break;
                    // Cloned because a JsonNode can belong to only one parent, and this node still
                    // belongs to payload.
                    outputItems[outputIndex] = item.DeepClone();
                    if (item["type"]?.GetValue<string>() == "function_call")
                    {
                        var call = GetToolCall(toolCalls, outputIndex);
                        call.ItemId = item["id"]?.GetValue<string>() ?? call.ItemId;
                        call.CallId = item["call_id"]?.GetValue<string>() ?? call.CallId;
                        call.Name = item["name"]?.GetValue<string>() ?? call.Name;
                        // Only the .done form of the item carries final arguments. They replace
                        // whatever deltas were appended for this index.
                        if (eventType.EndsWith(".done", StringComparison.Ordinal)
                            && item["arguments"] is JsonValue argumentsValue
                            && argumentsValue.TryGetValue<string>(out var arguments))
                        {
                            call.Arguments.Clear();
                            call.Arguments.Append(arguments);
                        }
                    }
                    break;
                }
                case "response.function_call_arguments.delta":
                {
                    // Argument deltas without an output_index all collect into the call at index
                    // 0.
                    var outputIndex = payload["output_index"]?.GetValue<int>() ?? 0;
                    var call = GetToolCall(toolCalls, outputIndex);
                    call.ItemId = payload["item_id"]?.GetValue<string>() ?? call.ItemId;
                    call.Arguments.Append(payload["delta"]?.GetValue<string>() ?? "");
                    break;
                }
                case "response.function_call_arguments.done":
                {
                    var outputIndex = payload["output_index"]?.GetValue<int>() ?? 0;
                    var call = GetToolCall(toolCalls, outputIndex);
                    call.ItemId = payload["item_id"]?.GetValue<string>() ?? call.ItemId;
                    call.Name = payload["name"]?.GetValue<string>() ?? call.Name;
                    // The complete arguments string replaces the concatenated deltas, so a lost or
                    // duplicated delta does not corrupt the result.
                    if (payload["arguments"] is JsonValue argumentsValue
                        && argumentsValue.TryGetValue<string>(out var arguments))
                    {
                        call.Arguments.Clear();
                        call.Arguments.Append(arguments);
                    }
                    break;
                }
                case "response.completed":
                case "response.incomplete":
                case "response.failed":
                    // A terminal event without a response object is skipped, leaving
                    // finishAccepted unchanged.
                    if (payload["response"] is not JsonObject terminalResponse)
                        break;
                    responseId = Redact(terminalResponse["id"]?.GetValue<string>() ?? responseId);
                    status = terminalResponse["status"]?.GetValue<string>() ?? status;
                    finishAccepted = !string.IsNullOrWhiteSpace(status);
                    // An incomplete reason wins over the status. An incomplete response with
                    // reason "max_output_tokens" maps to Length, while a completed one yields
                    // "completed".
                    finishReason = terminalResponse["incomplete_details"]?["reason"]?.GetValue<string>() ?? status;
                    // Usage is emitted as soon as it is known, before tool calls and the completed
                    // event.
                    if (terminalResponse["usage"] is JsonObject terminalUsage)
                    {
                        usage = ParseUsage(terminalUsage);
                        yield return new LlmUsageStreamEvent(usage);
                    }
                    // The terminal output list overwrites the collected items by position in the
                    // array. Function calls found there get their arguments replaced, with "{}"
                    // when the field is missing.
                    if (terminalResponse["output"] is JsonArray terminalOutput)
                    {
                        for (var index = 0; index < terminalOutput.Count; index++)
                        {
                            if (terminalOutput[index] is not { } item)
                                continue;
                            outputItems[index] = item.DeepClone();
                            if (item is not JsonObject terminalToolCall
                                || terminalToolCall["type"]?.GetValue<string>() != "function_call")
                                continue;
                            var call = GetToolCall(toolCalls, index);
                            call.ItemId = terminalToolCall["id"]?.GetValue<string>() ?? call.ItemId;
                            call.CallId = terminalToolCall["call_id"]?.GetValue<string>() ?? call.CallId;
                            call.Name = terminalToolCall["name"]?.GetValue<string>() ?? call.Name;
                            call.Arguments.Clear();
                            call.Arguments.Append(terminalToolCall["arguments"]?.GetValue<string>() ?? "{}");
                        }
                    }

                    providerMetadata = new JsonObject
                    {
                        ["status"] = status,
                        ["model"] = terminalResponse["model"]?.DeepClone(),
                        ["serviceTier"] = terminalResponse["service_tier"]?.DeepClone()
                    };
                    // A failed response throws after its fields are read, so the exception carries
                    // the redacted error message, error code and response id.
                    if (eventType == "response.failed")
                    {
                        throw new LlmException(
                            LlmErrorKind.Provider,
                            Redact(terminalResponse["error"]?["message"]?.GetValue<string>() ?? "The OpenAI response failed."),
                            ProviderName,
                            Redact(terminalResponse["error"]?["code"]?.GetValue<string>() ?? "response_failed"),
                            null,
                            responseId);
                    }
                    break;
                // An error event aborts the stream immediately, with fallback message and code
                // texts when the payload lacks them.
                case "error":
                    throw new LlmException(
                        LlmErrorKind.Provider,
                        Redact(payload["message"]?.GetValue<string>() ?? "The OpenAI stream failed."),
                        ProviderName,
                        Redact(payload["code"]?.GetValue<string>() ?? "stream_error"),
                        null,
                        responseId);
            }
        }

        // Reached when the stream closes or sends "[DONE]" without an accepted terminal response.
        // No response id is attached in this case.
        if (!finishAccepted)
        {
            throw new LlmException(
                LlmErrorKind.Protocol,
                "The OpenAI stream ended without a terminal response.",
                ProviderName,
                "incomplete_stream",
                null,
                "");
        }

        // Whether any call was collected decides if "completed" maps to ToolCalls or Stop.
        var finish = MapFinishReason(finishReason, toolCalls.Count > 0);
        var completedToolCalls = new List<LlmToolCall>();
        foreach (var (outputIndex, call) in toolCalls)
        {
            // The finish reason is fixed, so any other outcome breaks out on the first call and no
            // tool calls are yielded.
            if (finish != LlmFinishReason.ToolCalls)
                break;

            // If no arguments were streamed, the arguments field of the stored output item for the
            // same index is used.
            if (call.Arguments.Length == 0
                && outputItems.TryGetValue(outputIndex, out var completedOutput)
                && completedOutput is JsonObject completedToolCall)
            {
                call.Arguments.Append(completedToolCall["arguments"]?.GetValue<string>() ?? "{}");
            }

            // Id fallback order is call_id, then item id, then a synthetic id. A call at index 3
            // with neither id becomes "call_3".
            var callId = call.CallId ?? call.ItemId ?? $"call_{outputIndex}";
            var arguments = call.Arguments.Length == 0 ? "{}" : call.Arguments.ToString();
            // Arguments are passed to ValidateJsonObject together with the call id before the call
            // is yielded.
            ValidateJsonObject(arguments, callId, ProviderName);
            var toolCall = new LlmToolCall
            {
                Id = callId,
                Name = call.Name ?? "",
                ArgumentsJson = arguments
            };
            completedToolCalls.Add(toolCall);
            yield return new LlmToolCallStreamEvent(toolCall);
        }

        // The output items are cloned again in index order, so the continuation owns its own
        // nodes.
        var outputArray = new JsonArray(outputItems.Values.Select(static value => value?.DeepClone()).ToArray());
        var continuation = new LlmContinuationEnvelope(
            ProviderName,
            request.Model,
            new JsonObject
            {
                ["responseId"] = responseId,
                ["output"] = outputArray
            });

        // A continuation is attached only for ToolCalls or Stop. The message gets a clone of the
        // metadata because the same JsonObject cannot have two parents. RequestId falls back to
        // the response id when the header value is empty.
        yield return new LlmCompletedStreamEvent(new LlmResponse
        {
            Message = new LlmMessage
            {
                Role = LlmRole.Assistant,
                ToolCalls = completedToolCalls,
                Continuation = finish is LlmFinishReason.ToolCalls or LlmFinishReason.Stop ? continuation : null,
                ProviderMetadata = (JsonObject)providerMetadata.DeepClone()
            },
            FinishReason = finish,
            ProviderFinishReason = finishReason,
            Usage = usage,
            RequestId = string.IsNullOrEmpty(requestId) ? responseId : requestId,
            ProviderMetadata = providerMetadata
        });
    }

    /// <summary>
    /// Codes are compared in lower case, and null or unlisted codes give Unknown. For example,
    /// "Completed" with tool calls gives ToolCalls, and "failed" gives Unknown. The "incomplete"
    /// status itself counts as Length.
    /// </summary>
    internal static LlmFinishReason MapFinishReason(string? code, bool hasToolCalls)
    {
        return code?.ToLowerInvariant() switch
        {
            "completed" when hasToolCalls => LlmFinishReason.ToolCalls,
            "completed" => LlmFinishReason.Stop,
            "max_output_tokens" or "max_tokens" or "incomplete" => LlmFinishReason.Length,
            "content_filter" => LlmFinishReason.ContentFiltered,
            "safety" => LlmFinishReason.Safety,
            _ => LlmFinishReason.Unknown
        };
    }

    /// <summary>
    /// The body always asks for streaming, opts out of server-side storage and requests encrypted
    /// reasoning content. Messages are added in the order they appear in the request.
    /// </summary>
    private static JsonObject BuildPayload(LlmProviderRequest request)
    {
        var input = new JsonArray();
        foreach (var message in request.Messages)
            AddInput(input, message);

        var payload = new JsonObject
        {
            ["model"] = request.Model,
            ["stream"] = true,
            ["store"] = false,
            ["input"] = input,
            ["max_output_tokens"] = request.Options.MaximumOutputTokens,
            ["include"] = new JsonArray("reasoning.encrypted_content")
        };
        // The reasoning object is sent only in Enabled mode, and the summary field only when
        // summaries should be exposed.
        if (request.Options.ReasoningMode == LlmReasoningMode.Enabled)
        {
            var reasoning = new JsonObject
            {
                ["effort"] = ReasoningEffortCode(request.Options.ReasoningEffort)
            };
            if (request.Options.ExposeReasoningSummary)
                reasoning["summary"] = "auto";
            payload["reasoning"] = reasoning;
        }

        // tools and tool_choice are both left out when there are no tools.
        if (request.Tools.Count > 0)
        {
            payload["tools"] = new JsonArray(request.Tools.Select(BuildTool).ToArray());
            payload["tool_choice"] = ToolChoiceCode(request.Options.ToolChoice);
        }

        // Provider options are merged last, together with the names of every key this method has
        // already set.
        ApplyProviderOptions(
            payload,
            request.Options.ProviderOptions,
            "model",
            "stream",
            "store",
            "input",
            "max_output_tokens",
            "include",
            "reasoning",
            "tools",
            "tool_choice");
        return payload;
    }

    /// <summary>
    /// The schema is cloned so the caller's tool definition keeps its own node.
    /// </summary>
    private static JsonNode BuildTool(LlmToolDefinition tool)
    {
        var definition = new JsonObject
        {
            ["type"] = "function",
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["parameters"] = tool.ParametersSchema.DeepClone(),
            ["strict"] = tool.Strict
        };
        // Tool provider options are merged after the fixed fields, with those field names passed
        // along.
        ApplyProviderOptions(definition, tool.ProviderOptions, "type", "name", "description", "parameters", "strict");
        return definition;
    }

    private static void AddInput(JsonArray input, LlmMessage message)
    {
        // An assistant turn carrying this provider's continuation is replayed from the stored
        // output items. Its text and tool calls are not sent a second time.
        if (message.Role == LlmRole.Assistant
            && message.Continuation?.Provider == ProviderName
            && message.Continuation.Payload["output"] is JsonArray output)
        {
            foreach (var value in output)
                input.Add(value?.DeepClone());
            return;
        }

        // Each tool result becomes one function_call_output item. A failed result with code
        // "timeout" and content "x" is sent as "Tool failed (timeout): x".
        if (message.Role == LlmRole.Tool)
        {
            foreach (var result in message.ToolResults)
            {
                input.Add(new JsonObject
                {
                    ["type"] = "function_call_output",
                    ["call_id"] = result.CallId,
                    ["output"] = result.IsSuccess
                        ? result.Content
                        : $"Tool failed ({result.Code}): {result.Content}"
                });
            }
            return;
        }

        // Content is sent as a part array only when some part is an image, a file or of unknown
        // kind. Otherwise it is sent as the plain Text string. Reasoning summary parts are dropped
        // from the array form.
        var content = message.Content.Any(part => part.Kind is LlmContentKind.Image or LlmContentKind.File or LlmContentKind.Unknown)
            ? (JsonNode)new JsonArray(message.Content
                .Where(part => part.Kind != LlmContentKind.ReasoningSummary)
                .Select(BuildInputContentPart)
                .ToArray())
            : JsonValue.Create(message.Text);
        // Tool messages have already returned above, so any role other than system or user is sent
        // as assistant.
        input.Add(new JsonObject
        {
            ["type"] = "message",
            ["role"] = message.Role switch
            {
                LlmRole.System => "system",
                LlmRole.User => "user",
                _ => "assistant"
            },
            ["content"] = content
        });
        // Without a replayable continuation, the assistant's tool calls follow its message as
        // separate function_call items.
        if (message.Role == LlmRole.Assistant)
        {
            foreach (var call in message.ToolCalls)
            {
                input.Add(new JsonObject
                {
                    ["type"] = "function_call",
                    ["call_id"] = call.Id,
                    ["name"] = call.Name,
                    ["arguments"] = call.ArgumentsJson
                });
            }
        }
    }

    /// <summary>
    /// Images and files are sent inline as base64 data URLs built from MimeType and Data. An
    /// unknown part with ProviderData is sent as a raw clone. Any other case falls back to an
    /// input_text part.
    /// </summary>
    private static JsonNode BuildInputContentPart(LlmContentPart part)
    {
        return part.Kind switch
        {
            LlmContentKind.Text => new JsonObject
            {
                ["type"] = "input_text",
                ["text"] = part.Text
            },
            LlmContentKind.Image => new JsonObject
            {
                ["type"] = "input_image",
                ["image_url"] = $"data:{part.MimeType};base64,{part.Data}"
            },
            LlmContentKind.File => new JsonObject
            {
                ["type"] = "input_file",
                ["file_data"] = $"data:{part.MimeType};base64,{part.Data}"
            },
            LlmContentKind.Unknown when part.ProviderData is not null => part.ProviderData.DeepClone(),
            _ => new JsonObject
            {
                ["type"] = "input_text",
                ["text"] = part.Text
            }
        };
    }

    /// <summary>
    /// The total is taken from total_tokens when present, otherwise computed from input and output
    /// with missing sides counted as zero. Input 10 and output null give 10, and both null give
    /// null.
    /// </summary>
    private static LlmUsage ParseUsage(JsonObject usage)
    {
        var input = usage["input_tokens"]?.GetValue<long?>();
        var output = usage["output_tokens"]?.GetValue<long?>();
        var cachedInput = usage["input_tokens_details"]?["cached_tokens"]?.GetValue<long?>();
        var reasoning = usage["output_tokens_details"]?["reasoning_tokens"]?.GetValue<long?>();
        return new LlmUsage(
            input,
            output,
            cachedInput,
            CacheWriteInputTokens: null,
            reasoning,
            usage["total_tokens"]?.GetValue<long?>()
                ?? (input is null && output is null ? (long?)null : (input ?? 0) + (output ?? 0)));
    }

    /// <summary>
    /// Returns the accumulator for an index, creating and storing one on first use, so every event
    /// for the same index updates one object.
    /// </summary>
    private static ToolCallAccumulator GetToolCall(IDictionary<int, ToolCallAccumulator> calls, int index)
    {
        if (calls.TryGetValue(index, out var call))
            return call;
        call = new ToolCallAccumulator();
        calls[index] = call;
        return call;
    }

    /// <summary>
    /// Collects the pieces of one function call across events. Arguments grows through deltas and
    /// is replaced by complete values.
    /// </summary>
    private sealed class ToolCallAccumulator
    {
        public string? ItemId { get; set; }
        public string? CallId { get; set; }
        public string? Name { get; set; }
        public StringBuilder Arguments { get; } = new();
    }
}
