/*
 * Enumerations shared by provider requests, stream events, error reporting and capability
 * reporting; they carry no behaviour of their own.
 */
namespace Telsaren.LLM;

public enum LlmProviderKind
{
    OpenAi,
    Anthropic,
    Gemini,
    OpenAiCompatible
}

public enum LlmErrorKind
{
    Provider,
    Authentication,
    RateLimit,
    Timeout,
    Cancelled,
    Transport,
    Protocol,
    InvalidRequest,
    UnsupportedCapability,
    Persistence
}

public enum LlmRole
{
    System,
    User,
    Assistant,
    Tool
}

public enum LlmContentKind
{
    Text,
    ReasoningSummary,
    Image,
    File,
    Unknown
}

public enum LlmStreamEventKind
{
    Text,
    Reasoning,
    ToolCall,
    Usage,
    Completed
}

/// <summary>
/// Default is the zero member here and in LlmReasoningEffort, so an uninitialised setting holds
/// Default.
/// </summary>
public enum LlmReasoningMode
{
    Default,
    Disabled,
    Enabled
}

public enum LlmReasoningEffort
{
    Default,
    Low,
    Medium,
    High
}

public enum LlmToolChoice
{
    Auto,
    None,
    Required
}

public enum LlmFinishReason
{
    Stop,
    ToolCalls,
    Length,
    ContentFiltered,
    Safety,
    InvalidToolCall,
    Unknown
}

/// <summary>
/// Unknown comes first, so an unset or default LlmSupport value reads as Unknown rather than
/// Supported.
/// </summary>
public enum LlmSupport
{
    Unknown,
    Supported,
    Unsupported
}
