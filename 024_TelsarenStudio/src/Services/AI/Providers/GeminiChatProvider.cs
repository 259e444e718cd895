/*
 * Adapts the app's conversation messages and tool definitions into Google GenAI requests, and
 * turns the streamed Gemini responses back into chat provider events. StreamAsync converts the
 * history with ConvertMessages and builds a GenerateContentConfig with optional thinking and tool
 * declarations. It then enumerates the stream delegate and yields text, thinking and tool-call
 * events as parts arrive. Usage counts and the latest finish reason are collected across chunks
 * and emitted after the stream ends as a usage event followed by a terminal event. Thought
 * signatures on function calls travel as base64 continuation payloads tagged "gemini", so later
 * turns can send them back.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Google.GenAI;
using Google.GenAI.Types;

namespace Telsaren.Studio.Services.AI.Providers;

/// <summary>
/// Chat provider implementation for Google AI's Gemini.
/// </summary>
public class GeminiChatProvider : IChatProvider
{
    /// <summary>
    /// Every request goes through this delegate. The public constructor binds it to a real Client,
    /// while the internal one accepts any delegate, so StreamAsync behaves the same either way.
    /// </summary>
    private readonly Func<string, List<Content>, GenerateContentConfig, CancellationToken, IAsyncEnumerable<GenerateContentResponse>>
        _stream;
    private readonly string _model;
    /// <summary>
    /// This value is both the continuation tag checked in DecodeThoughtSignature and the substring
    /// searched for in UsesThinkingLevels.
    /// </summary>
    private const string ContinuationProvider = "gemini";
    public ChatProviderCapabilities Capabilities { get; }
        = new(
            Tools: true,
            Reasoning: true,
            Vision: true,
            Images: true,
            Files: true,
            Audio: false);
    public GeminiChatProvider(string apiKey, string model)
    {
        // The lambda captures this client, so it lives as long as the provider does.
        var client = new Client(apiKey: apiKey);
        _stream = (requestedModel, contents, config, ct) =>
            client.Models.GenerateContentStreamAsync(requestedModel, contents, config, ct);
        _model = model;
    }
    /// <summary>
    /// Only the stream delegate is null-checked here; the model string is stored as given.
    /// </summary>
    internal GeminiChatProvider(
        string model,
        Func<string, List<Content>, GenerateContentConfig, CancellationToken, IAsyncEnumerable<GenerateContentResponse>>
            stream)
    {
        _model = model;
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }
    public async IAsyncEnumerable<ChatProviderEvent> StreamAsync(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools,
        ChatProviderRequestOptions options,
        [EnumeratorCancellation] CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Only the last system message survives conversion, because each one replaces the previous
        // instruction.
        var (systemInstruction, contents) = ConvertMessages(messages);
        var config = new GenerateContentConfig { MaxOutputTokens = options.MaximumOutputTokens };
        if (systemInstruction is not null) config.SystemInstruction = systemInstruction;
        // When thinking is not enabled, no ThinkingConfig is sent and the service's default
        // applies.
        if (options.ThinkingMode == ChatThinkingMode.Enabled) config.ThinkingConfig = CreateThinkingConfiguration(_model);
        if (tools is { Count: > 0 })
        {
            // All tool definitions go into a single Tool as a list of function declarations.
            config.Tools = new List<Tool> { new() { FunctionDeclarations = ConvertTools(tools) } };
        }
        // Each chunk that reports a usage field overwrites the stored value, so the last reported
        // count wins.
        int? promptTokens = null, completionTokens = null, cachedTokens = null, reasoningTokens = null;
        var receivedFunctionCall = false;
        // This stays null until some candidate reports a finish reason. Later chunks without one
        // keep the earlier value.
        string? finishCode = null;
        var stopwatch = Stopwatch.StartNew();
        await foreach (var response in _stream(_model, contents, config, ct).WithCancellation(ct))
        {
            ct.ThrowIfCancellationRequested();
            if (response?.UsageMetadata is not null)
            {
                if (response.UsageMetadata.PromptTokenCount is { } promptCount) promptTokens = promptCount;
                if (response.UsageMetadata.CandidatesTokenCount is { } candidateCount)
                    completionTokens = candidateCount;
                if (response.UsageMetadata.CachedContentTokenCount is { } cachedCount)
                    cachedTokens = cachedCount;
                if (response.UsageMetadata.ThoughtsTokenCount is { } thoughtsCount)
                    reasoningTokens = thoughtsCount;
            }
            if (response?.Candidates is not { Count: > 0 } candidates)
            {
                continue;
            }
            // Only the first candidate is read; any others are ignored.
            var candidate = candidates[0];
            finishCode = candidate.FinishReason?.ToString() ?? finishCode;
            // A chunk with no parts can still have set finishCode above before it is skipped.
            if (candidate.Content?.Parts is not { } candidateParts) continue;
            foreach (var part in candidateParts)
            {
                if (part.FunctionCall is not null)
                {
                    // This flag lets MapFinishReason turn a plain "stop" into ToolCalls.
                    receivedFunctionCall = true;
                    yield return ConvertFunctionCall(part);
                }
                else if (part.Text is not null)
                {
                    if (part.Thought == true)
                    {
                        // Thought text is dropped when thinking is disabled, even if the model
                        // sends it.
                        if (options.ThinkingMode == ChatThinkingMode.Enabled) yield return new ChatThinkingEvent(part.Text);
                    }
                    else
                    {
                        yield return new ChatTextEvent(part.Text);
                    }
                }
            }
        }
        stopwatch.Stop();
        // The usage event is sent only if a prompt or completion count arrived.
        if (promptTokens.HasValue || completionTokens.HasValue)
        {
            // The timing includes the wait for the first chunk. For example, 300 completion tokens
            // over 2.0 seconds gives 150 tokens per second. A missing or zero count gives null.
            double? completionTokensPerSecond = completionTokens > 0 && stopwatch.Elapsed.TotalSeconds > 0
                ? completionTokens.Value / stopwatch.Elapsed.TotalSeconds
                : null;
            yield return new ChatUsageEvent(new ChatUsage(
                completionTokens,
                promptTokens,
                null,
                completionTokensPerSecond,
                cachedTokens,
                null,
                reasoningTokens,
                null,
                1,
                promptTokens));
        }
        // If no candidate ever reported a finish reason, the stream is treated as a provider error
        // with code "incomplete_stream" instead of a normal finish.
        yield return finishCode is null
            ? new ChatProviderTerminalEvent(ChatProviderFinishReason.ProviderError, "incomplete_stream", "The Gemini stream closed without a candidate finish reason.", null)
            : new ChatProviderTerminalEvent(MapFinishReason(finishCode, receivedFunctionCall), finishCode);
    }
    private static ThinkingConfig CreateThinkingConfiguration(string model)
    {
        var configuration = new ThinkingConfig { IncludeThoughts = true };
        // Models at major version 3 or above get ThinkingLevel.Medium; all others get a
        // ThinkingBudget of -1.
        if (UsesThinkingLevels(model)) configuration.ThinkingLevel = ThinkingLevel.Medium;
        else configuration.ThinkingBudget = -1;
        return configuration;
    }
    internal static bool UsesThinkingLevels(string model)
    {
        // Worked examples: "models/gemini-2.5-flash" normalizes to "models/gemini-2-5-flash".
        // Splitting from "gemini" gives gemini, 2, 5, flash, so the first integer is 2 and the
        // result is false. "gemini-3-pro" gives 3, so the result is true. A name with no integer
        // segment, or without "gemini", gives false.
        var normalized = model.ToLowerInvariant().Replace('.', '-');
        var geminiIndex = normalized.IndexOf(ContinuationProvider, StringComparison.Ordinal);
        if (geminiIndex < 0) return false;
        var version = normalized[geminiIndex..].Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(part => int.TryParse(part, out _));
        return int.TryParse(version, out var major) && major >= 3;
    }
    private static ChatProviderFinishReason MapFinishReason(string providerFinishCode, bool hasToolCalls)
    {
        // Removing underscores and lowercasing lets "MAX_TOKENS" and "MaxTokens" both become
        // "maxtokens" and map to Length.
        var normalized = providerFinishCode.Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();
        // Any code not listed maps to Unknown rather than throwing.
        return normalized switch
        {
            "stop" => hasToolCalls ? ChatProviderFinishReason.ToolCalls : ChatProviderFinishReason.Completed,
            "maxtokens" => ChatProviderFinishReason.Length,
            "safety" or "imagesafety" => ChatProviderFinishReason.Safety,
            "spii" or "blocklist" or "recitation" or "prohibitedcontent" or "imageprohibitedcontent" or "imagerecitation"
                => ChatProviderFinishReason.ContentFiltered,
            "malformedfunctioncall" or "unexpectedtoolcall" => ChatProviderFinishReason.InvalidToolCall,
            _ => ChatProviderFinishReason.Unknown
        };
    }
    private static (Content? SystemInstruction, List<Content> Contents) ConvertMessages(
        IReadOnlyList<ConversationMessage> messages)
    {
        Content? systemInstruction = null;
        var contents = new List<Content>();
        foreach (var message in messages)
        {
            switch (message.Role)
            {
                case ConversationRole.System:
                    systemInstruction = new Content
                    {
                        Parts = [new Part { Text = message.Text ?? "" }]
                    };
                    break;
                case ConversationRole.User:
                    contents.Add(new Content
                    {
                        Role = "user",
                        Parts = [new Part { Text = message.Text ?? "" }]
                    });
                    break;
                case ConversationRole.Assistant:
                    var parts = new List<Part>();
                    // Empty assistant text is left out, so a tool-only turn carries just function
                    // call parts.
                    if (!string.IsNullOrEmpty(message.Text))
                    {
                        parts.Add(new Part { Text = message.Text });
                    }
                    if (message.ToolCalls is not null)
                    {
                        foreach (var tc in message.ToolCalls)
                        {
                            // Invalid JSON in the arguments throws a JsonException and aborts the
                            // whole conversion.
                            var args = !string.IsNullOrEmpty(tc.ArgumentsJson)
                                ? JsonSerializer.Deserialize<Dictionary<string, object?>>(tc.ArgumentsJson)
                                : new Dictionary<string, object?>();
                            parts.Add(new Part
                            {
                                ThoughtSignature = DecodeThoughtSignature(tc.Continuation),
                                FunctionCall = new FunctionCall
                                {
                                    Name = tc.Name,
                                    Id = tc.Id,
                                    Args = args
                                }
                            });
                        }
                    }
                    contents.Add(new Content { Role = "model", Parts = parts });
                    break;
                case ConversationRole.Tool:
                    // A tool message with null results adds nothing to the request.
                    if (message.ToolResults is not null)
                    {
                        // Each result is wrapped under an "output" key, and all results of one
                        // message are sent together as a single user turn.
                        var responseParts = message.ToolResults.Select(tr => new Part
                        {
                            FunctionResponse = new FunctionResponse
                            {
                                Name = tr.Name,
                                Id = tr.CallId,
                                Response = new Dictionary<string, object?> { ["output"] = tr.Result }
                            }
                        }).ToList();
                        contents.Add(new Content { Role = "user", Parts = responseParts });
                    }
                    break;
            }
        }
        return (systemInstruction, contents);
    }
    private static ChatToolCallEvent ConvertFunctionCall(Part part)
    {
        // StreamAsync only calls this for parts that have a FunctionCall, so the throw guards
        // other callers.
        var fc = part.FunctionCall ?? throw new ArgumentException("The part does not contain a function call.", nameof(part));
        var argsJson = fc.Args is not null
            ? JsonSerializer.Serialize(fc.Args)
            : "{}";
        // A missing call id is replaced by the first 8 hex characters of a new GUID, so the call
        // can still be matched to its result.
        return new ChatToolCallEvent(
            fc.Id ?? Guid.NewGuid().ToString("N")[..8],
            fc.Name ?? "",
            argsJson,
            part.ThoughtSignature is { Length: > 0 }
                ? new ProviderContinuation(ContinuationProvider, Convert.ToBase64String(part.ThoughtSignature))
                : null);
    }
    private static byte[]? DecodeThoughtSignature(ProviderContinuation? continuation)
    {
        // A continuation from another provider, or a blank payload, yields no signature. Bad
        // base64 also yields null instead of failing the request.
        if (continuation?.Provider != ContinuationProvider || string.IsNullOrWhiteSpace(continuation.Payload)) return null;
        try { return Convert.FromBase64String(continuation.Payload); }
        catch (FormatException) { return null; }
    }
    private static List<FunctionDeclaration> ConvertTools(IReadOnlyList<ChatToolDefinition> tools)
    {
        // Any parameter type other than string, number, integer or boolean falls back to String.
        // Duplicate parameter names in one tool make ToDictionary throw.
        return tools.Select(t => new FunctionDeclaration
        {
            Name = t.Name,
            Description = t.Description,
            Parameters = new Schema
            {
                Type = Google.GenAI.Types.Type.Object,
                Properties = t.Parameters.ToDictionary(
                    p => p.Name,
                    p => new Schema
                    {
                        Type = p.Type == "string" ? Google.GenAI.Types.Type.String :
                               p.Type == "number" ? Google.GenAI.Types.Type.Number :
                               p.Type == "integer" ? Google.GenAI.Types.Type.Integer :
                               p.Type == "boolean" ? Google.GenAI.Types.Type.Boolean : Google.GenAI.Types.Type.String,
                        Description = p.Description
                    }),
                Required = t.Parameters.Where(p => p.Required).Select(p => p.Name).ToList()
            }
        }).ToList();
    }
}
