/*
 * Reports a setup attempt's outcome, message and repository state; the flags, commit id and
 * diagnostics are optional.
 */
namespace Telsaren.Studio.Services.SourceControl;

internal sealed record GitRepositorySetupResult(
    GitRepositorySetupOutcome Outcome,
    string Message,
    GitRepositoryState RepositoryState,
    bool RepositoryCreated = false,
    bool IndexRestored = false,
    string? CommitObjectId = null,
    string? DiagnosticDetail = null)
{
    /// <summary>
    /// Any outcome other than Succeeded yields false.
    /// </summary>
    public bool Succeeded => Outcome == GitRepositorySetupOutcome.Succeeded;
}
