/*
 * Maps each tool-result status to a machine code and a readable name through two switches over the
 * same eight members; the two differ in handling a value outside them, where ToCode throws and
 * ToDisplayName falls back to the enum's own name.
 */
namespace Telsaren.Studio.Services.AI;

/// <summary>
/// Stable machine-readable codes and readable names for tool-result statuses.
/// </summary>
public static class ChatToolResultStatusExtensions
{
    /// <summary>
    /// Codes are lowercase snake_case; an unlisted value, such as a cast integer, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string ToCode(this ChatToolResultStatus status) => status switch
    {
        ChatToolResultStatus.Success => "success",
        ChatToolResultStatus.InvalidArguments => "invalid_arguments",
        ChatToolResultStatus.Denied => "denied",
        ChatToolResultStatus.NotFound => "not_found",
        ChatToolResultStatus.Failed => "failed",
        ChatToolResultStatus.Cancelled => "cancelled",
        ChatToolResultStatus.TimedOut => "timed_out",
        ChatToolResultStatus.Skipped => "skipped",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
    };

    public static string ToDisplayName(this ChatToolResultStatus status) => status switch
    {
        ChatToolResultStatus.Success => "Succeeded",
        ChatToolResultStatus.InvalidArguments => "Invalid arguments",
        ChatToolResultStatus.Denied => "Denied",
        ChatToolResultStatus.NotFound => "Not found",
        ChatToolResultStatus.Failed => "Failed",
        ChatToolResultStatus.Cancelled => "Cancelled",
        ChatToolResultStatus.TimedOut => "Timed out",
        ChatToolResultStatus.Skipped => "Skipped",
        _ => status.ToString()
    };
}
