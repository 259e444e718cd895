/*
 * Streams a chat reply from Anthropic's Messages API and turns the SDK's raw stream events into
 * the application's provider events. StreamAsync first builds one MessageCreateParams from the
 * transcript, tools and options through ConvertMessages, ConvertTools and
 * CreateThinkingConfiguration. It then walks the event stream once, yielding text, thinking and
 * tool-call deltas as they arrive while it collects usage counters, the stop reason and thinking
 * blocks. After the stream ends it emits a usage event when counters were reported, then exactly
 * one terminal event. Thinking blocks travel between turns as a JSON continuation payload that
 * StreamAsync serializes and AddThinkingBlocks replays into the next request's assistant message.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Anthropic;
using Anthropic.Models.Messages;

namespace Telsaren.Studio.Services.AI.Providers;

/// <summary>
/// Chat provider backed by Anthropic's Messages API via the official Anthropic SDK.
/// Supports streaming text and tool_use blocks.
/// </summary>
public class AnthropicChatProvider : IChatProvider
{
    public ChatProviderCapabilities Capabilities { get; } = new(
        SupportsStreaming: true,
        SupportsTextDeltas: true,
        SupportsToolDeltas: true,
        SupportsParallelToolCalls: true,
        SupportsSafetyFinishReason: true,
        SupportsLogProbabilities: false);

    /// <summary>
    /// Tags continuation payloads created here; AddThinkingBlocks ignores any continuation whose
    /// Provider differs, so payloads from other providers are never replayed.
    /// </summary>
    private const string ContinuationProvider = "anthropic";
    /// <summary>
    /// Both kind strings are written into serialized continuation payloads and compared on replay,
    /// so changing either makes existing payloads skip those blocks.
    /// </summary>
    private const string ThinkingBlockKind = "thinking";
    private const string RedactedThinkingBlockKind = "redacted_thinking";
    /// <summary>
    /// Budget limits for fixed-budget thinking, used only when the model does not use adaptive
    /// thinking; CreateThinkingConfiguration combines them with the output limit.
    /// </summary>
    private const int DefaultManualThinkingBudgetTokens = 4096;
    private const int MinimumManualThinkingBudgetTokens = 1024;

    /// <summary>
    /// Source of the raw event stream for one request: either the SDK client or a function given to
    /// the internal constructor.
    /// </summary>
    private readonly Func<MessageCreateParams, IAsyncEnumerable<RawMessageStreamEvent>> _stream;
    private readonly string _model;

    public AnthropicChatProvider(string apiKey, string model)
    {
        var client = new AnthropicClient { ApiKey = apiKey };
        // The lambda captures the client, so one client serves every request this provider makes.
        _stream = (MessageCreateParams parameters) => client.Messages.CreateStreaming(parameters);
        _model = model;
    }

    /// <summary>
    /// Lets a caller supply the event source in place of the SDK client; unlike the public
    /// constructor it rejects a null source up front.
    /// </summary>
    internal AnthropicChatProvider(
        string model,
        Func<MessageCreateParams, IAsyncEnumerable<RawMessageStreamEvent>> stream)
    {
        _model = model;
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    public async IAsyncEnumerable<ChatProviderEvent> StreamAsync(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition>? tools,
        ChatProviderRequestOptions options,
        [EnumeratorCancellation] CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);

        var (systemPrompt, messageParams) = ConvertMessages(messages);

        // An empty or null system prompt is sent as no system field, and an empty or null tool
        // list as no tools.
        var parameters = new MessageCreateParams
        {
            Model = _model,
            Messages = messageParams,
            MaxTokens = options.MaximumOutputTokens,
            System = string.IsNullOrEmpty(systemPrompt) ? null : systemPrompt,
            Thinking = CreateThinkingConfiguration(_model, options),
            Tools = tools is { Count: > 0 } ? ConvertTools(tools) : null
        };

        int? reportedReasoning = null;
        int? reportedOutput = null;
        int? inputTokens = null;
        int? cacheCreation = null;
        int? cacheRead = null;
        // Thinking and redacted-thinking blocks keyed by content-block index, so deltas land on
        // the right block and the final payload can be ordered by position.
        var blocks = new Dictionary<long, AnthropicThinkingBlockState>();
        // Set when any tool_use block starts; it decides whether a Stop finish may carry a
        // continuation.
        var hasToolCalls = false;
        // The end of the method requires both a stop event and a non-null stop reason; a stream
        // ending without them is reported as incomplete.
        var stopObserved = false;
        string? stopReason = null;
        // Started before enumeration begins, so the measured time includes waiting for the first
        // event, not only generation.
        var throughput = Stopwatch.StartNew();
        ProviderContinuation? actionableContinuation = null;

        await foreach (var evt in _stream(parameters).WithCancellation(ct))
        {
            if (evt.TryPickContentBlockDelta(out var contentDelta))
            {
                if (contentDelta.Delta.TryPickThinking(out var thinkingDelta))
                {
                    // A delta can arrive for an index with no recorded start, in which case a
                    // plain thinking block is created; the text is accumulated for the
                    // continuation even when it is not passed on as an event.
                    GetOrCreateThinkingBlock(blocks, contentDelta.Index).Thinking += thinkingDelta.Thinking;
                    if (options.ThinkingMode == ChatThinkingMode.Enabled)
                    {
                        yield return new ChatThinkingEvent(thinkingDelta.Thinking ?? "");
                    }
                }

                else if (contentDelta.Delta.TryPickSignature(out var signatureDelta))
                {
                    // Signature chunks are appended in arrival order; AddThinkingBlocks later
                    // drops a thinking block whose signature stays blank.
                    GetOrCreateThinkingBlock(blocks, contentDelta.Index).Signature += signatureDelta.Signature;
                }

                else if (contentDelta.Delta.TryPickText(out var textDelta))
                {
                    // Null text becomes an empty string so consumers never receive a null delta.
                    yield return new ChatTextEvent(textDelta.Text ?? "");
                }

                else if (contentDelta.Delta.TryPickInputJson(out var jsonDelta))
                {
                    // Argument JSON fragments carry no call id, name or block index, so a consumer
                    // can match them only to the tool call whose start event came before them.
                    yield return new ChatToolCallDeltaEvent(
                        CallId: null,
                        Name: null,
                        ArgumentsDelta: jsonDelta.PartialJson ?? "");
                }
                continue;
            }

            if (evt.TryPickContentBlockStart(out var contentStart))
            {
                if (contentStart.ContentBlock.TryPickThinking(out var thinkingBlock))
                {
                    // A start event replaces any entry already at this index, including one
                    // created early by a delta.
                    blocks[contentStart.Index] = new AnthropicThinkingBlockState
                    {
                        Index = contentStart.Index,
                        Kind = ThinkingBlockKind,
                        Thinking = thinkingBlock.Thinking,
                        Signature = thinkingBlock.Signature
                    };
                }

                else if (contentStart.ContentBlock.TryPickRedactedThinking(out var redactedBlock))
                {
                    blocks[contentStart.Index] = new AnthropicThinkingBlockState
                    {
                        Index = contentStart.Index,
                        Kind = RedactedThinkingBlockKind,
                        Data = redactedBlock.Data
                    };
                }

                else if (contentStart.ContentBlock.TryPickToolUse(out var toolUse))
                {
                    // The start event announces the call id and name with empty arguments; the
                    // arguments follow as input_json deltas.
                    hasToolCalls = true;
                    yield return new ChatToolCallDeltaEvent(
                        CallId: toolUse.ID,
                        Name: toolUse.Name,
                        ArgumentsDelta: "");
                }
                continue;
            }

            // Block stop events are ignored; collected blocks are only finalized once the whole
            // stream ends.
            if (evt.TryPickContentBlockStop(out _))
            {
                continue;
            }

            // Usage events (token counters + cache info).
            if (evt.TryPickDelta(out var deltaEvt))
            {
                // A delta without a stop reason keeps the previous one, so a later delta cannot
                // erase it.
                stopReason = deltaEvt.Delta.StopReason?.Raw() ?? stopReason;
                if (deltaEvt.Usage is not null)
                {
                    // Each usage report overwrites the earlier values rather than adding to them,
                    // so the counts are those of the last delta event; an absent input or cache
                    // count becomes null.
                    reportedOutput = (int)deltaEvt.Usage.OutputTokens;
                    inputTokens = deltaEvt.Usage.InputTokens is long v1 ? (int)v1 : null;
                    cacheCreation = deltaEvt.Usage.CacheCreationInputTokens is long v2 ? (int)v2 : null;
                    cacheRead = deltaEvt.Usage.CacheReadInputTokens is long v3 ? (int)v3 : null;
                }
                continue;
            }

            // Stream completion.
            if (evt.TryPickStop(out _))
            {
                // The stop event only marks completion; the reason itself comes from the earlier
                // delta event.
                stopObserved = true;
            }
        }

        throughput.Stop();
        // Usage is emitted before the terminal event, on the incomplete-stream path too, whenever
        // output or input counts were reported.
        if (reportedOutput.HasValue || inputTokens.HasValue)
        {
            // Example: 500 output tokens over 2.5 seconds gives 200 tokens per second; zero tokens
            // or zero elapsed time gives no rate.
            double? rate = reportedOutput is > 0 && throughput.Elapsed.TotalSeconds > 0
                ? reportedOutput.Value / throughput.Elapsed.TotalSeconds
                : null;
            // Context size is reported as the same input count, while cache reads and cache
            // creation go into their own fields.
            yield return new ChatUsageEvent(new ChatUsage(
                OutputTokens: reportedOutput,
                InputTokens: inputTokens,
                ReasoningTokens: reportedReasoning,
                TokensPerSecond: rate,
                CachedInputTokens: cacheRead,
                CacheCreationInputTokens: cacheCreation,
                ContextTokens: inputTokens));
        }

        // An incomplete stream gets no continuation, so any thinking blocks collected so far are
        // dropped.
        if (!stopObserved || stopReason == null)
        {
            yield return new ChatProviderTerminalEvent(
                ChatProviderFinishReason.ProviderError,
                "incomplete_stream",
                "The Anthropic stream closed before its message-stop event.");
            yield break;
        }

        var finish = MapFinishReason(stopReason, hasToolCalls);

        // Blocks are ordered by content index so replay puts them back in the order the model
        // produced them.
        if (blocks.Count > 0)
        {
            var blockState = new AnthropicContinuationState
            {
                ThinkingBlocks = blocks.Values
                    .OrderBy(block => block.Index)
                    .ToList()
            };
            actionableContinuation = new ProviderContinuation(
                ContinuationProvider,
                JsonSerializer.Serialize(blockState));
        }

        // A continuation is kept only for a tool-use finish or a plain stop with no tool calls; a
        // length, safety or unknown finish, or a stop reason arriving alongside tool calls, gets
        // none.
        var continuation = finish == ChatProviderFinishReason.ToolCalls || (finish == ChatProviderFinishReason.Stop && !hasToolCalls)
            ? actionableContinuation
            : null;

        yield return new ChatProviderTerminalEvent(finish, stopReason, Continuation: continuation);
    }

    /// <summary>
    /// Map an Anthropic stop_reason to a normalized finish reason.
    /// Anthropic returns one of:
    ///   end_turn | max_tokens | stop_sequence | tool_use | refusal | pause_turn
    /// </summary>
    private static ChatProviderFinishReason MapFinishReason(string? providerFinishCode, bool hasToolCalls)
    {
        // Underscores are removed and case is ignored, so "end_turn", "END_TURN" and "endturn" all
        // map to Stop; pause_turn and any unlisted value become Unknown.
        var normalized = providerFinishCode?.Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();
        return normalized switch
        {
            "endturn" or "stopsequence" => ChatProviderFinishReason.Stop,
            "maxtokens" => ChatProviderFinishReason.Length,
            "tooluse" => ChatProviderFinishReason.ToolCalls,
            "refusal" => ChatProviderFinishReason.Safety,
            null => ChatProviderFinishReason.Unknown,
            _ => ChatProviderFinishReason.Unknown
        };
    }

    /// <summary>
    /// Convert transcript messages to Anthropic message params.
    /// System messages are concatenated into the system prompt string.
    /// Tool result messages become user messages with tool_result content blocks.
    /// Assistant messages with tool calls become tool_use content blocks.
    /// </summary>
    private static (string? System, IReadOnlyList<MessageParam> Messages) ConvertMessages(
        IReadOnlyList<ConversationMessage> messages)
    {
        // Each System message replaces the previous value, so only the last one's text is sent.
        string? systemPrompt = null;
        var messageParams = new List<MessageParam>();

        foreach (var msg in messages)
        {
            switch (msg.Role)
            {
                case ConversationRole.System:
                    systemPrompt = msg.Text;
                    break;

                case ConversationRole.User:
                    // A null user text is sent as an empty string.
                    messageParams.Add(new MessageParam
                    {
                        Role = Role.User,
                        Content = msg.Text ?? ""
                    });
                    break;

                case ConversationRole.Assistant:
                    // Blocks are built in a fixed order: replayed thinking first, then text, then
                    // one tool_use block per call.
                    var assistantBlocks = new List<ContentBlockParam>();
                    AddThinkingBlocks(msg.Continuation, assistantBlocks);

                    // Text content block.
                    if (!string.IsNullOrEmpty(msg.Text))
                    {
                        assistantBlocks.Add(new ContentBlockParam(new TextBlockParam(msg.Text)));
                    }

                    // Tool-use blocks.
                    if (msg.ToolCalls != null)
                    {
                        foreach (var tc in msg.ToolCalls)
                        {
                            // Blank argument JSON becomes an empty input object; otherwise the
                            // JSON is parsed into a property map, so it has to be a JSON object.
                            var input = !string.IsNullOrWhiteSpace(tc.ArgumentsJson)
                                ? System.Text.Json.JsonSerializer
                                    .Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(tc.ArgumentsJson)
                                : null;
                            assistantBlocks.Add(new ContentBlockParam(new ToolUseBlockParam
                            {
                                ID = tc.Id,
                                Name = tc.Name,
                                Input = input ?? new Dictionary<string, System.Text.Json.JsonElement>()
                            }));
                        }
                    }

                    // With no blocks at all, the message falls back to its plain text, which may
                    // be empty.
                    messageParams.Add(new MessageParam
                    {
                        Role = Role.Assistant,
                        Content = assistantBlocks.Count > 0
                            ? new MessageParamContent(assistantBlocks)
                            : msg.Text ?? ""
                    });
                    break;

                case ConversationRole.Tool:
                    // Tool results are sent as user messages with tool_result blocks.
                    if (msg.ToolResults != null)
                    {
                        // All results of one tool message share a single user message with one
                        // tool_result block per result, matched to its call by CallId; a tool
                        // message with null ToolResults adds nothing to the request.
                        var resultBlocks = msg.ToolResults.Select(tr =>
                            (ContentBlockParam)new ToolResultBlockParam(tr.CallId)
                            {
                                Content = tr.Result
                            }).ToList();

                        messageParams.Add(new MessageParam
                        {
                            Role = Role.User,
                            Content = new MessageParamContent(resultBlocks)
                        });
                    }
                    break;
            }
        }

        return (systemPrompt, messageParams);
    }

    /// <summary>
    /// The JSON shape stored in continuation payloads; renaming its properties makes existing
    /// payloads read back with an empty block list.
    /// </summary>
    private sealed class AnthropicContinuationState
    {
        public List<AnthropicThinkingBlockState> ThinkingBlocks { get; init; } = [];
    }

    /// <summary>
    /// Thinking and Signature are settable because deltas append to them; Data holds the opaque
    /// content of a redacted block and stays empty for ordinary thinking blocks.
    /// </summary>
    private sealed class AnthropicThinkingBlockState
    {
        public long Index { get; init; }
        public string Kind { get; init; } = "";
        public string Thinking { get; set; } = "";
        public string Signature { get; set; } = "";
        public string Data { get; init; } = "";
    }

    /// <summary>
    /// Returns the block at the index, or creates and stores a plain thinking block there, so
    /// deltas that arrive without a start event are still kept.
    /// </summary>
    private static AnthropicThinkingBlockState GetOrCreateThinkingBlock(
        Dictionary<long, AnthropicThinkingBlockState> blocks,
        long index)
    {
        if (blocks.TryGetValue(index, out var existing))
        {
            return existing;
        }

        var created = new AnthropicThinkingBlockState
        {
            Index = index,
            Kind = ThinkingBlockKind
        };
        blocks[index] = created;
        return created;
    }

    private static ThinkingConfigParam? CreateThinkingConfiguration(
        string model,
        ChatProviderRequestOptions options)
    {
        // Unspecified and Disabled build no thinking configuration; any other mode builds one,
        // and the mode itself only decides whether reasoning text is passed on as events.
        if (options.ThinkingMode == ChatThinkingMode.Unspecified
            || options.ThinkingMode == ChatThinkingMode.Disabled)
        {
            return null;
        }

        // Adaptive models get a configuration with no token budget.
        if (UsesAdaptiveThinking(model))
        {
            return new ThinkingConfigAdaptive();
        }

        // The budget must stay below the output limit. With 8000 output tokens it is 4096 and with
        // 2000 it is 1999; with 1000 it would be 999, below the 1024 minimum, so thinking is left
        // off entirely.
        var budget = Math.Min(DefaultManualThinkingBudgetTokens, options.MaximumOutputTokens - 1);
        return budget < MinimumManualThinkingBudgetTokens
            ? null
            : new ThinkingConfigEnabled { BudgetTokens = budget };
    }

    /// <summary>
    /// Manual thinking is fixed-budget for the 4.0/4.5-era models and adaptive
    /// for newer model families, including Claude Mythos Preview.
    /// </summary>
    internal static bool UsesAdaptiveThinking(string model)
    {
        // Dots become dashes so "4.6" and "4-6" read the same, and text before "claude" is cut off
        // so a prefix cannot contribute numbers; an id without "claude" never uses adaptive
        // thinking.
        var normalized = model.ToLowerInvariant().Replace('.', '-');
        var claudeIndex = normalized.IndexOf("claude", StringComparison.Ordinal);
        if (claudeIndex < 0)
        {
            return false;
        }

        var claudeModel = normalized[claudeIndex..];
        if (claudeModel.Contains("mythos-preview", StringComparison.Ordinal))
        {
            return true;
        }

        // Take the first two numeric parts of the id as major and minor version.
        var versionParts = claudeModel.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => int.TryParse(part, out _))
            .Select(int.Parse)
            .Take(2)
            .ToArray();
        // Example: "claude-opus-4-6" yields 4 and 6, and "claude-3-haiku" yields only 3; an id
        // with no numeric part at all is treated as non-adaptive.
        if (versionParts.Length == 0)
        {
            return false;
        }

        var major = versionParts[0];
        // Any major version of 5 or above is adaptive regardless of model family.
        if (major >= 5)
        {
            return true;
        }

        // Ids without a minor version put a date in that field ("4-20250514");
        // treat such values as minor version 0.
        var minor = versionParts.Length > 1 && versionParts[1] < 100
            ? versionParts[1]
            : 0;
        // Version 4 needs minor 6 or higher and a sonnet or opus family. "claude-opus-4-6" passes,
        // while "claude-haiku-4-6" and "claude-opus-4-5" do not, and any major below 4 fails.
        return major == 4 && minor >= 6
               && (claudeModel.Contains("sonnet", StringComparison.Ordinal)
                   || claudeModel.Contains("opus", StringComparison.Ordinal));
    }

    private static void AddThinkingBlocks(
        ProviderContinuation? continuation,
        List<ContentBlockParam> contentBlocks)
    {
        // Replay is skipped for a missing continuation, one tagged by another provider, or a blank
        // payload.
        if (continuation?.Provider != ContinuationProvider
            || string.IsNullOrWhiteSpace(continuation.Payload))
        {
            return;
        }

        AnthropicContinuationState? state;
        try
        {
            state = JsonSerializer.Deserialize<AnthropicContinuationState>(continuation.Payload);
        }
        catch (JsonException)
        {
            // A malformed payload is ignored, so the assistant message is sent with only its text
            // and tool calls.
            return;
        }

        // A payload of JSON null, or one whose block list is null, also adds nothing.
        if (state?.ThinkingBlocks is not { } thinkingBlocks)
        {
            return;
        }

        foreach (var block in thinkingBlocks.OrderBy(item => item.Index))
        {
            // Thinking blocks need a non-blank signature and redacted blocks need non-blank data;
            // blocks failing the check, or of any other kind, are dropped silently.
            if (block.Kind == ThinkingBlockKind
                && !string.IsNullOrWhiteSpace(block.Signature))
            {
                contentBlocks.Add(new ContentBlockParam(new ThinkingBlockParam
                {
                    Thinking = block.Thinking,
                    Signature = block.Signature
                }));
            }
            else if (block.Kind == RedactedThinkingBlockKind
                     && !string.IsNullOrWhiteSpace(block.Data))
            {
                contentBlocks.Add(new ContentBlockParam(
                    new RedactedThinkingBlockParam(block.Data)));
            }
        }
    }

    /// <summary>
    /// Convert Telsaren tool definitions to Anthropic tool params.
    /// </summary>
    private static IReadOnlyList<ToolUnion> ConvertTools(IReadOnlyList<ChatToolDefinition> tools)
    {
        return tools.Select(t =>
        {
            // Each parameter becomes a schema property that holds only its type and description.
            var properties = new Dictionary<string, System.Text.Json.JsonElement>();
            var required = new List<string>();
            foreach (var p in t.Parameters)
            {
                var propDef = new Dictionary<string, object>
                {
                    ["type"] = p.Type,
                    ["description"] = p.Description
                };
                properties[p.Name] = System.Text.Json.JsonSerializer.SerializeToElement(propDef);
                if (p.Required) required.Add(p.Name);
            }

            // The input schema is always an object; the required list is added only when at least
            // one parameter is required.
            var inputSchema = new Dictionary<string, System.Text.Json.JsonElement>
            {
                ["type"] = System.Text.Json.JsonSerializer.SerializeToElement("object"),
                ["properties"] = System.Text.Json.JsonSerializer.SerializeToElement(properties)
            };
            if (required.Count > 0)
            {
                inputSchema["required"] = System.Text.Json.JsonSerializer.SerializeToElement(required);
            }

            return new ToolUnion(new Tool
            {
                Name = t.Name,
                Description = t.Description,
                InputSchema = new InputSchema(inputSchema)
            });
        }).ToList();
    }
}
