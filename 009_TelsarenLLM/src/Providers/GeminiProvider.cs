/*
 * Turns a provider-neutral request into a Gemini streamGenerateContent call read as server-sent
 * events, and turns the streamed chunks back into neutral stream events. StreamAsync validates the
 * options and tools, then builds the body through BuildPayload, which uses AddContent,
 * BuildContentPart and BuildTool. While the stream runs it gathers raw response parts, tool calls,
 * usage and the finish reason across chunks. Text is yielded as it arrives, and reasoning too when
 * exposed. Tool calls wait until the stream ends, and a single completed event comes last. The
 * gathered raw parts go into a continuation envelope so that AddContent can replay the model turn
 * unchanged on a later request.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telsaren.LLM.Providers;

public sealed class GeminiProvider : HttpProviderAdapter, ILlmProviderAdapter
{
  private const string ProviderName = "gemini";
  private readonly string _apiKey;
  private readonly string _baseUrl;

  public string ProviderId => ProviderName;

  public LlmCapabilities Capabilities { get; } = new(
      LlmCapabilities.AdapterSupports(),
      LlmCapabilities.AdapterSupports(),
      LlmCapabilities.AdapterSupports(),
      LlmCapabilities.AdapterSupports(),
      LlmCapabilities.AdapterSupports(),
      LlmCapabilities.AdapterSupports(),
      LlmCapabilities.AdapterSupports());

  /// <summary>
  /// The base is told whether the client was created here (httpClient is null). The key is checked
  /// only after the base constructor has already received it.
  /// </summary>
  public GeminiProvider(string apiKey, string baseUrl = "https://generativelanguage.googleapis.com/v1beta", HttpClient? httpClient = null)
      : base(httpClient ?? new HttpClient(), ProviderName, httpClient is null, apiKey)
  {
    _apiKey = string.IsNullOrWhiteSpace(apiKey) ? throw new ArgumentException("A Gemini API key is required.", nameof(apiKey)) : apiKey;
    _baseUrl = baseUrl;
  }

  public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
      LlmProviderRequest request,
      [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(request);
    request.Options.Validate();
    foreach (var tool in request.Tools)
    {
      tool.Validate();
    }

    // The model name is escaped as a single path segment, so a name containing "/" or "?" cannot
    // change the path or the query.
    var builder = new UriBuilder(ResolveEndpoint(_baseUrl, "v1beta", $"models/{Uri.EscapeDataString(request.Model)}:streamGenerateContent"))
    {
      Query = "alt=sse",
    };
    using HttpRequestMessage message = CreateJsonRequest(builder.Uri, BuildPayload(request));
    message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
    message.Headers.TryAddWithoutValidation("x-goog-api-key", _apiKey);
    using HttpResponseMessage response = await SendAsync(message, cancellationToken).ConfigureAwait(false);
    string? requestId = Redact(ReadRequestId(response));
    var contentParts = new JsonArray();
    var toolCalls = new List<LlmToolCall>();
    // These values carry across chunks, and a later chunk replaces them only when it supplies its
    // own value.
    var responseId = string.Empty;
    var finishReason = string.Empty;
    LlmUsage? usage = null;

    await foreach (var sse in ReadSseAsync(response, cancellationToken).ConfigureAwait(false))
    {
      if (sse.Data == "[DONE]")
      {
        break;
      }

      JsonObject payload = ParseEventObject(sse.Data, ProviderName);
      // An error object inside a chunk ends the stream. The error code comes from status, then
      // from the numeric code, then falls back to "stream_error".
      if (payload["error"] is JsonObject error)
      {
        throw new LlmException(
            LlmErrorKind.Provider,
            Redact(error["message"]?.GetValue<string>() ?? "The Gemini stream failed."),
            ProviderName,
            Redact(error["status"]?.GetValue<string>() ?? error["code"]?.ToString() ?? "stream_error"),
            RequestId: requestId);
      }

      responseId = Redact(payload["responseId"]?.GetValue<string>() ?? responseId);
      // Each chunk that carries usageMetadata yields its own usage event and replaces the stored
      // value, so the completed response reports the last one.
      if (payload["usageMetadata"] is JsonObject usageMetadata)
      {
        usage = ParseUsage(usageMetadata);
        yield return new LlmUsageStreamEvent(usage);
      }

      // Only the first candidate is read; chunks with no candidate or no parts still update the
      // values above.
      if (payload["candidates"] is not JsonArray { Count: > 0 } candidates
          || candidates[0] is not JsonObject candidate)
      {
        continue;
      }

      finishReason = candidate["finishReason"]?.GetValue<string>() ?? finishReason;
      if (candidate["content"]?["parts"] is not JsonArray parts)
      {
        continue;
      }

      foreach (JsonNode? node in parts)
      {
        if (node is not JsonObject part)
        {
          continue;
        }

        // Every object part is kept in its raw form before filtering, including thoughts and
        // function calls, so the replayed turn matches what the model sent.
        contentParts.Add(part.DeepClone());
        if (part["functionCall"] is JsonObject call)
        {
          // A call with no id is numbered by its position among this response's calls: the second
          // one becomes "call_1".
          string id = call["id"]?.GetValue<string>() ?? $"call_{toolCalls.Count}";
          string arguments = call["args"]?.ToJsonString(JsonDefaults.SerializerOptions) ?? "{}";
          // A part that has a thoughtSignature is kept whole, so AddContent can send it back
          // unchanged instead of rebuilding the functionCall.
          LlmContinuationEnvelope? continuation = part["thoughtSignature"] is null
              ? null
              : new LlmContinuationEnvelope(
                  ProviderName,
                  request.Model,
                  new JsonObject { ["part"] = part.DeepClone() });
          var toolCall = new LlmToolCall
          {
            Id = id,
            Name = call["name"]?.GetValue<string>() ?? "",
            ArgumentsJson = arguments,
            Continuation = continuation,
          };
          toolCalls.Add(toolCall);
          continue;
        }

        string text = part["text"]?.GetValue<string>() ?? "";
        if (text.Length == 0)
        {
          continue;
        }

        // Thought text is yielded only when ExposeReasoningSummary is set. Otherwise it is dropped
        // here but still kept in contentParts.
        if (part["thought"]?.GetValue<bool>() == true)
        {
          if (request.Options.ExposeReasoningSummary)
          {
            yield return new LlmReasoningStreamEvent(text);
          }
        }
        else
        {
          yield return new LlmTextStreamEvent(text);
        }
      }
    }

    // A stream that ends, or hits "[DONE]", before any candidate reports a finish reason counts as
    // incomplete.
    if (string.IsNullOrWhiteSpace(finishReason))
    {
      throw new LlmException(LlmErrorKind.Protocol, "The Gemini stream ended without a finish reason.", ProviderName, "incomplete_stream", RequestId: "");
    }

    // Passing whether calls were seen lets a plain "STOP" become ToolCalls.
    LlmFinishReason mappedFinish = MapFinishReason(finishReason, toolCalls.Count > 0);
    if (mappedFinish == LlmFinishReason.ToolCalls)
    {
      foreach (LlmToolCall toolCall in toolCalls)
      {
        // Arguments are checked only after the stream ends, so a bad call fails after its text was
        // already yielded.
        ValidateJsonObject(toolCall.ArgumentsJson, toolCall.Id, ProviderName);
        yield return new LlmToolCallStreamEvent(toolCall);
      }
    }
    else
    {
      // Calls gathered under any other finish reason, such as a truncated MAX_TOKENS turn, are
      // dropped from the final message.
      toolCalls.Clear();
    }

    var providerMetadata = new JsonObject { ["responseId"] = responseId };
    var turnContinuation = new LlmContinuationEnvelope(
        ProviderName,
        request.Model,
        new JsonObject
        {
          ["content"] = new JsonObject
          {
            ["role"] = "model",
            ["parts"] = contentParts,
          },
        });
    // The continuation is attached only for Stop or ToolCalls, so truncated or filtered turns are
    // not replayed. The message gets its own copy of the metadata because a JsonNode can belong to
    // only one parent.
    var completed = new LlmResponse
    {
      Message = new LlmMessage
      {
        Role = LlmRole.Assistant,
        ToolCalls = toolCalls,
        Continuation = mappedFinish is LlmFinishReason.Stop or LlmFinishReason.ToolCalls ? turnContinuation : null,
        ProviderMetadata = (JsonObject)providerMetadata.DeepClone(),
      },
      FinishReason = mappedFinish,
      ProviderFinishReason = finishReason,
      Usage = usage ?? new LlmUsage(),
      RequestId = string.IsNullOrEmpty(requestId) ? responseId : requestId,
      ProviderMetadata = providerMetadata,
    };
    yield return new LlmCompletedStreamEvent(completed);
  }

  /// <summary>
  /// Underscores are removed and case is lowered before matching: "MAX_TOKENS" becomes "maxtokens"
  /// and maps to Length. A null or unlisted code maps to Unknown.
  /// </summary>
  internal static LlmFinishReason MapFinishReason(string code, bool hasToolCalls)
  {
    var normalized = code?.Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();
    return normalized switch
    {
      "stop" => hasToolCalls ? LlmFinishReason.ToolCalls : LlmFinishReason.Stop,
      "maxtokens" => LlmFinishReason.Length,
      "safety" or "imagesafety" => LlmFinishReason.Safety,
      "spii" or "blocklist" or "recitation" or "prohibitedcontent" or "imageprohibitedcontent" or "imagerecitation" => LlmFinishReason.ContentFiltered,
      "malformedfunctioncall" or "unexpectedtoolcall" => LlmFinishReason.InvalidToolCall,
      _ => LlmFinishReason.Unknown,
    };
  }

  /// <summary>
  /// The generation is the first numeric token after dots become dashes. "gemini-2.5-flash" yields
  /// 2, so this is false; "gemini-3-pro" yields 3, so this is true. A name with no numeric token
  /// gives false.
  /// </summary>
  internal static bool UsesThinkingLevels(string model)
  {
    string token = model.ToLowerInvariant().Replace('.', '-').Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(part => int.TryParse(part, out _)) ?? "";
    return int.TryParse(token, out int generation) && generation >= 3;
  }

  private static JsonObject BuildPayload(LlmProviderRequest request)
  {
    var contents = new JsonArray();
    JsonObject? system = null;
    foreach (LlmMessage message in request.Messages)
    {
      if (message.Role == LlmRole.System)
      {
        // Each system message replaces the previous one, so only the last is sent.
        system = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = message.Text }) };
        continue;
      }
      AddContent(contents, message);
    }

    var generationConfig = new JsonObject { ["maxOutputTokens"] = request.Options.MaximumOutputTokens };
    if (request.Options.ReasoningMode == LlmReasoningMode.Enabled)
    {
      var thinking = new JsonObject { ["includeThoughts"] = request.Options.ExposeReasoningSummary };
      // Models at generation 3 or later get a named level taken from the effort. Older models get
      // a thinkingBudget of -1 instead.
      if (UsesThinkingLevels(request.Model))
      {
        thinking["thinkingLevel"] = ReasoningEffortCode(request.Options.ReasoningEffort).ToUpperInvariant();
      }
      else
      {
        thinking["thinkingBudget"] = -1;
      }
      generationConfig["thinkingConfig"] = thinking;
    }
    else if (request.Options.ReasoningMode == LlmReasoningMode.Disabled)
    {
      // Modes other than Enabled and Disabled add no thinkingConfig at all.
      generationConfig["thinkingConfig"] = new JsonObject { ["thinkingBudget"] = 0 };
    }

    var payload = new JsonObject
    {
      ["contents"] = contents,
      ["generationConfig"] = generationConfig,
    };
    if (system is not null)
    {
      payload["systemInstruction"] = system;
    }
    // Without tools, neither tools nor toolConfig is sent, so ToolChoice has no effect.
    if (request.Tools.Count > 0)
    {
      payload["tools"] = new JsonArray(new JsonObject
      {
        ["functionDeclarations"] = new JsonArray([.. request.Tools.Select(BuildTool)]),
      });
      payload["toolConfig"] = new JsonObject
      {
        ["functionCallingConfig"] = new JsonObject
        {
          ["mode"] = request.Options.ToolChoice switch
          {
            LlmToolChoice.None => "NONE",
            LlmToolChoice.Required => "ANY",
            _ => "AUTO",
          },
        },
      };
    }
    ApplyProviderOptions(payload, request.Options.ProviderOptions, "contents", "generationConfig", "systemInstruction", "tools", "toolConfig");
    return payload;
  }

  private static JsonNode BuildTool(LlmToolDefinition tool)
  {
    var declaration = new JsonObject
    {
      ["name"] = tool.Name,
      ["description"] = tool.Description,
      ["parameters"] = tool.ParametersSchema.DeepClone(),
    };
    ApplyProviderOptions(declaration, tool.ProviderOptions, "name", "description", "parameters");
    return declaration;
  }

  private static void AddContent(JsonArray target, LlmMessage message)
  {
    // An assistant message whose continuation came from this provider is replayed verbatim, and
    // its Content and ToolCalls are ignored.
    if (message.Role == LlmRole.Assistant
        && message.Continuation?.Provider == ProviderName
        && message.Continuation.Payload["content"] is JsonObject content)
    {
      target.Add(content.DeepClone());
      return;
    }

    var parts = new JsonArray();
    if (message.Role == LlmRole.Tool)
    {
      // Tool results go out under the "user" role. Each result's content, success flag and code
      // are wrapped in the response object.
      foreach (LlmToolResult result in message.ToolResults)
      {
        parts.Add(new JsonObject
        {
          ["functionResponse"] = new JsonObject
          {
            ["id"] = result.CallId,
            ["name"] = result.Name,
            ["response"] = new JsonObject
            {
              ["output"] = result.Content,
              ["success"] = result.IsSuccess,
              ["code"] = result.Code,
            },
          },
        });
      }
      target.Add(new JsonObject { ["role"] = "user", ["parts"] = parts });
      return;
    }

    // Reasoning summaries are never sent back to the model.
    foreach (LlmContentPart part in message.Content.Where(part => part.Kind != LlmContentKind.ReasoningSummary))
    {
      parts.Add(BuildContentPart(part));
    }
    foreach (LlmToolCall call in message.ToolCalls)
    {
      if (call.Continuation?.Provider == ProviderName && call.Continuation.Payload["part"] is JsonObject continued)
      {
        parts.Add(continued.DeepClone());
        continue;
      }
      parts.Add(new JsonObject
      {
        ["functionCall"] = new JsonObject
        {
          ["id"] = call.Id,
          ["name"] = call.Name,
          ["args"] = JsonNode.Parse(call.ArgumentsJson)!,
        },
      });
    }
    target.Add(new JsonObject
    {
      ["role"] = message.Role == LlmRole.User ? "user" : "model",
      ["parts"] = parts,
    });
  }

  private static JsonNode BuildContentPart(LlmContentPart part)
  {
    // Unknown parts with ProviderData are passed through raw. Any other unmatched kind is sent as
    // text.
    return part.Kind switch
    {
      LlmContentKind.Text => new JsonObject { ["text"] = part.Text },
      LlmContentKind.Image or LlmContentKind.File => new JsonObject
      {
        ["inlineData"] = new JsonObject
        {
          ["mimeType"] = part.MimeType,
          ["data"] = part.Data,
        },
      },
      LlmContentKind.Unknown when part.ProviderData is not null => part.ProviderData.DeepClone(),
      _ => new JsonObject { ["text"] = part.Text },
    };
  }

  /// <summary>
  /// When totalTokenCount is missing it is derived: input 10 with no output count gives 10, and if
  /// both counts are missing the total stays null.
  /// </summary>
  private static LlmUsage ParseUsage(JsonObject usage)
  {
    long? input = usage["promptTokenCount"]?.GetValue<long?>();
    long? output = usage["candidatesTokenCount"]?.GetValue<long?>();
    return new LlmUsage(
        input,
        output,
        usage["cachedContentTokenCount"]?.GetValue<long?>(),
        null,
        usage["thoughtsTokenCount"]?.GetValue<long?>(),
        usage["totalTokenCount"]?.GetValue<long?>() ?? (input is null && output is null ? null : (input ?? 0) + (output ?? 0)));
  }
}
