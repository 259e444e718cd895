namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// The typed answer of one automation operation: the same status, code, message and revisions as
/// the wire envelope, with the result already read into its record.
/// </summary>
public sealed record AutomationOperationResult<TResult>(
    string Status,
    string? Code,
    string? Message,
    TResult? Result,
    long? CurrentSolutionRevision = null,
    long? CurrentDocumentVersion = null)
{
    /// <summary>
    /// Ordinal comparison, so only the exact lowercase "success" counts as success.
    /// </summary>
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.Ordinal);
}
