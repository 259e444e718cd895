/*
 * Declares the common types for chat providers. The enums cover finish reasons, thinking mode,
 * tool result status, message roles, tool cache policy and tool category. The interfaces cover
 * streaming a reply, counting input tokens, resolving a context window and listing model names.
 */
namespace Telsaren.Studio.Services.AI;

public enum ChatProviderFinishReason
{
    Stop,
    ToolCalls,
    Length,
    ContentFiltered,
    Safety,
    InvalidToolCall,
    ProviderError,
    ProtocolError,
    Cancelled,
    TimedOut,
    Unknown
}

public enum ChatThinkingMode
{
    Disabled,
    Enabled
}

public enum ChatToolResultStatus
{
    Success,
    InvalidArguments,
    Denied,
    NotFound,
    Failed,
    Cancelled,
    TimedOut,
    Skipped
}

public enum ConversationRole
{
    System,
    User,
    Assistant,
    Tool
}

public enum ToolCachePolicy
{
    None,
    ProjectState,
    Immutable
}

public enum ToolCategory
{
    Read,
    Write,
    Network
}

public interface IChatContextWindowResolver
{
    ValueTask<int?> ResolveContextWindowTokensAsync(CancellationToken ct);
}

public interface IChatContextWindowSource
{
    int? ContextWindowTokens { get; }
}

public interface IChatProvider
{
    ChatProviderCapabilities Capabilities { get; }

    /// <summary>
    /// Streams events for one request. The messages, tools and options it takes are the same three
    /// arguments that IChatRequestTokenCounter.CountInputTokensAsync takes, so a count can be made
    /// for exactly the request that is about to be streamed.
    /// </summary>
    IAsyncEnumerable<ChatProviderEvent> StreamAsync(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools,
        ChatProviderRequestOptions options,
        CancellationToken ct);
}

public interface IChatRequestTokenCounter
{
    ValueTask<int?> CountInputTokensAsync(
        IReadOnlyList<ConversationMessage> messages,
        IReadOnlyList<ChatToolDefinition> tools,
        ChatProviderRequestOptions options,
        CancellationToken ct);
}

public interface IModelListProvider
{
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct);
}
