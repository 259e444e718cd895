using System.Text;

namespace Telsaren.Studio.Services.AI;

/// <summary>
/// The outcome of one tool call. Message carries the tool's answer on success and the reason on
/// failure; Recovery tells the model what to do next.
/// </summary>
public sealed record ChatToolResult(
    ChatToolResultStatus Status,
    string Code,
    string Message,
    string? Recovery = null,
    bool MayHaveMutatedProjectState = false,
    bool RequiresReconciliation = false,
    bool RetrySafe = false)
{
    public bool IsSuccess => Status == ChatToolResultStatus.Success;

    public static ChatToolResult Succeeded(string message) =>
        new(ChatToolResultStatus.Success, "ok", message);

    private string? _modelContent;

    /// <summary>
    /// What the model receives for this result. A success goes to the model as the bare answer;
    /// any other outcome names its status and code first, so the model can tell a failure from an
    /// answer. A copy made with a with-expression can replace it.
    /// </summary>
    public string ModelContent
    {
        get => _modelContent ??= BuildModelContent();
        init => _modelContent = value;
    }

    public string ToModelContent() => ModelContent;

    private string BuildModelContent()
    {
        if (IsSuccess)
            return Message;

        var text = new StringBuilder();
        text.Append("status=").Append(Status).Append("; code=").Append(Code)
            .Append("; mayHaveMutatedProjectState=").Append(MayHaveMutatedProjectState ? "true" : "false")
            .Append("; retrySafe=").Append(RetrySafe ? "true" : "false");
        if (RequiresReconciliation)
            text.Append("; requiresReconciliation=true");
        text.Append('\n').Append(Message);
        if (!string.IsNullOrWhiteSpace(Recovery))
            text.Append("\nRecovery: ").Append(Recovery);
        return text.ToString();
    }

    public string ToDisplayContent() =>
        IsSuccess || string.IsNullOrWhiteSpace(Recovery) ? Message : Message + "\n" + Recovery;
}
