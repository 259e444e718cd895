/*
 * Defines the records that persist an AI conversation: a document with owner, provider and model
 * details, a canonical history, an optional summary memory and a display transcript.
 * AiTranscriptMessage.FromViewModel turns a live ChatMessageEntry and each of its presentation
 * items into plain transcript parts. ToViewModel replays those parts through the entry's append
 * methods to rebuild it. Both directions copy the same token, cost and call statistics, so a field
 * added to one side must also be added to the other.
 */
using Telsaren.Studio.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.AI.ConversationPersistence;

/// <summary>
/// One presentation item. Kind decides which properties hold data: Text uses only Content; Thinking
/// uses Content and IsExpanded; ToolCall uses Name through Outcome plus IsExpanded. The rest keep
/// their empty-string defaults.
/// </summary>
internal sealed class AiTranscriptPart
{
    public AiTranscriptPartKind Kind { get; set; }
    public string Content { get; set; } = "";
    public bool IsExpanded { get; set; }
    public string Name { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string Result { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string StatusCode { get; set; } = "";
    public Telsaren.Studio.Models.ToolCallOutcome Outcome { get; set; }
}

internal sealed class AiTranscriptMessage
{
    public ChatRole Role { get; set; }
    public string Content { get; set; } = "";
    public List<AiTranscriptPart> Parts { get; set; } = new();
    public int? OutputTokens { get; set; }
    public int? InputTokens { get; set; }
    public int? ContextSize { get; set; }
    public double? TokensPerSecond { get; set; }
    public int? CachedInputTokens { get; set; }
    public int? CacheWriteInputTokens { get; set; }
    public int? ReasoningOutputTokens { get; set; }
    public decimal? CostUsd { get; set; }
    public int? ProviderCallCount { get; set; }
    public int? PeakInputTokens { get; set; }

    /// <summary>
    /// Maps each presentation item by its runtime type. Any type other than text, thinking or tool
    /// call throws, so a new item type cannot be saved until it gets a case here and in
    /// ToViewModel.
    /// </summary>
    public static AiTranscriptMessage FromViewModel(ChatMessageEntry message)
    {
        var transcript = new AiTranscriptMessage
        {
            Role = message.Role,
            Content = message.Content,
            OutputTokens = message.OutputTokens,
            InputTokens = message.InputTokens,
            ContextSize = message.ContextSize,
            TokensPerSecond = message.TokensPerSecond,
            CachedInputTokens = message.CachedInputTokens,
            CacheWriteInputTokens = message.CacheWriteInputTokens,
            ReasoningOutputTokens = message.ReasoningOutputTokens,
            CostUsd = message.CostUsd,
            ProviderCallCount = message.ProviderCallCount,
            PeakInputTokens = message.PeakInputTokens,
        };
        foreach (AssistantPresentationEntry entry in message.PresentationItems)
        {
            transcript.Parts.Add(entry switch
            {
                AssistantTextEntry text => new AiTranscriptPart
                {
                    Kind = AiTranscriptPartKind.Text,
                    Content = text.Content,
                },
                ThinkingActivityEntry thinking => new AiTranscriptPart
                {
                    Kind = AiTranscriptPartKind.Thinking,
                    Content = thinking.Content,
                    IsExpanded = thinking.IsExpanded,
                },
                ToolCallEntry tool => new AiTranscriptPart
                {
                    Kind = AiTranscriptPartKind.ToolCall,
                    Name = tool.Name,
                    Arguments = tool.Arguments,
                    Result = tool.Result,
                    StatusText = tool.StatusText,
                    StatusCode = tool.StatusCode,
                    Outcome = tool.Outcome,
                    IsExpanded = tool.IsExpanded,
                },
                _ => throw new InvalidOperationException(
                    $"Unsupported persisted AI presentation entry '{entry.GetType().Name}'."),
            });
        }
        return transcript;
    }

    public ChatMessageEntry ToViewModel()
    {
        // Starts from only the role and replays the parts in their saved order, so the entry
        // rebuilds its presentation items in that order.
        var message = new ChatMessageEntry { Role = Role };
        foreach (AiTranscriptPart part in Parts)
        {
            switch (part.Kind)
            {
                case AiTranscriptPartKind.Text: message.AppendText(part.Content); break;
                case AiTranscriptPartKind.Thinking: message.AppendThinking(part.Content, part.IsExpanded); break;
                case AiTranscriptPartKind.ToolCall: message.AddToolCall(new ToolCallEntry
                {
                    Name = part.Name,
                    Arguments = part.Arguments,
                    Result = part.Result,
                    StatusText = part.StatusText,
                    StatusCode = part.StatusCode,
                    Outcome = part.Outcome,
                    IsExpanded = part.IsExpanded,
                }); break;
                // A Kind value outside the three known ones throws rather than being skipped.
                default:
                    throw new InvalidOperationException(
                        $"Unsupported persisted AI presentation kind '{part.Kind}'.");
            }
        }
        // The saved Content is assigned only when there are no parts. With a single text part
        // "Hi", the content comes from AppendText and the stored Content is not used.
        if (Parts.Count == 0) message.Content = Content;
        // Statistics are set after the replay, so the saved values overwrite anything the append
        // calls set.
        message.OutputTokens = OutputTokens;
        message.InputTokens = InputTokens;
        message.ContextSize = ContextSize;
        message.TokensPerSecond = TokensPerSecond;
        message.CachedInputTokens = CachedInputTokens;
        message.CacheWriteInputTokens = CacheWriteInputTokens;
        message.ReasoningOutputTokens = ReasoningOutputTokens;
        message.CostUsd = CostUsd;
        message.ProviderCallCount = ProviderCallCount;
        message.PeakInputTokens = PeakInputTokens;
        return message;
    }
}

/// <summary>
/// Summary record held as ActiveMemory. It carries its own provider compatibility key and source
/// hash, along with an index into canonical history and a turn count.
/// </summary>
internal sealed class AiConversationMemory
{
    public string ProviderCompatibilityKey { get; set; } = "";
    public string SourceProjectionSha256 { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public int ThroughCanonicalMessageIndex { get; set; }
    public int SourceTurnCount { get; set; }
    public string Summary { get; set; } = "";
    public bool WasUserEdited { get; set; }
}

internal sealed class AiConversationDocument
{
    public const int CurrentSchemaVersion = 2;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// Each new instance gets a fresh GUID in hyphenated "D" form, and its three timestamps are
    /// read from the clock at construction. Values read from storage replace these defaults.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string OwnerSolutionId { get; set; } = "";
    public string OwnerSolutionName { get; set; } = "";
    public string OwnerSolutionPath { get; set; } = "";
    /// <summary>
    /// This property has no default, so it is null unless set. The same holds for ConnectionName
    /// and ActiveMemory.
    /// </summary>
    public string FocusProjectId { get; set; }
    public string FocusProjectName { get; set; } = "";
    public string Title { get; set; } = "New conversation";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastOpenedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string ProviderCompatibilityKey { get; set; } = "";
    public string ProviderName { get; set; } = "";
    public string ConnectionName { get; set; }
    public string ModelName { get; set; } = "";
    public bool IsArchived { get; set; }
    public bool IsInterrupted { get; set; }
    public List<ConversationMessage> CanonicalHistory { get; set; } = new();
    public AiConversationMemory ActiveMemory { get; set; }
    public List<AiTranscriptMessage> Transcript { get; set; } = new();
}
