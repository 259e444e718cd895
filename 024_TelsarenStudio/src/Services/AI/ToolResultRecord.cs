namespace Telsaren.Studio.Services.AI;

/// <summary>
/// The answer to one tool call as it is sent back to the provider.
/// </summary>
public sealed class ToolResultRecord
{
    public string CallId { get; set; } = "";

    public string Name { get; set; } = "";

    public string Result { get; set; } = "";

    public ChatToolResultStatus Status { get; set; }

    public string Code { get; set; } = "";

    public bool IsTruncated { get; set; }

    public bool MayHaveMutatedProjectState { get; set; }

    public bool RetrySafe { get; set; }
}
