namespace Telsaren.Studio.Services.AI.Orchestration;

/// <summary>
/// The model requested a tool call.
/// </summary>
internal sealed record ChatRunToolStartedEvent(
    int Sequence,
    string CallId,
    string Name,
    string ArgumentsJson) : ChatRunEvent;

/// <summary>
/// A tool call finished.
/// </summary>
internal sealed record ChatRunToolCompletedEvent(
    int Sequence,
    string CallId,
    string Name,
    ChatToolResultStatus Status,
    string Code,
    string DisplayResult,
    bool IsTruncated,
    bool MayHaveMutatedProjectState,
    bool RetrySafe) : ChatRunEvent;

/// <summary>
/// A usage update for the run.
/// </summary>
internal sealed record ChatRunUsageUpdatedEvent(
    ChatUsage Usage) : ChatRunEvent;

/// <summary>
/// A context-window decision for the run.
/// </summary>
internal sealed record ChatRunContextDecisionEvent(
    ChatContextReport Report) : ChatRunEvent;

/// <summary>
/// A validation warning raised during the run.
/// </summary>
internal sealed record ChatRunValidationWarningEvent(
    string Message) : ChatRunEvent;

/// <summary>
/// The terminal event of a run stream.
/// </summary>
internal sealed record ChatRunTerminalEvent(
    ChatRunOutcome Outcome) : ChatRunEvent;
