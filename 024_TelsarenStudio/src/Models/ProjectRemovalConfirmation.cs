namespace Telsaren.Studio.Models;

/// <summary>
/// The wording of the question asked before a project is removed from a solution or workspace.
/// </summary>
public sealed class ProjectRemovalConfirmation
{
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public string ConfirmLabel { get; init; } = "OK";
    public bool ShowRenameToggle { get; init; }
}
