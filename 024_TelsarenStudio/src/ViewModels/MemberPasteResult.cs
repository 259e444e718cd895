namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Describes the outcome of a member paste attempt.
/// </summary>
internal sealed record MemberPasteResult(
    MemberPasteOutcome Outcome,
    string ErrorMessage = "",
    IReadOnlyList<(string OldName, string NewName)>? RenamedMembers = null)
{
    /// <summary>
    /// Only the Pasted outcome counts as success; ErrorMessage defaults to empty and RenamedMembers
    /// to null.
    /// </summary>
    internal bool Succeeded => Outcome == MemberPasteOutcome.Pasted;
}
