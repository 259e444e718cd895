namespace Telsaren.Studio.Services.AI;

/// <summary>
/// One message of a conversation as the providers see it: plain text for the system, user and
/// assistant roles, tool calls on an assistant message and tool results on a tool message.
/// </summary>
public sealed class ConversationMessage
{
    public ConversationRole Role { get; set; }

    public string? Text { get; set; }

    public string? ThinkingText { get; set; }

    public string? ReasoningDetailsJson { get; set; }

    public ProviderContinuation? Continuation { get; set; }

    public List<ToolCallRecord>? ToolCalls { get; set; }

    public List<ToolResultRecord>? ToolResults { get; set; }
}
