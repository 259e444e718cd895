namespace Telsaren.Studio.Models;

/// <summary>
/// What the add-project dialog starts from: the names already taken, the type to offer first,
/// and the applications (command-line and desktop projects) a Worker project can belong to.
/// </summary>
public sealed record AddProjectDialogRequest(
    IReadOnlyList<string> ExistingProjectNames,
    ProjectType DefaultType,
    IReadOnlyList<AddProjectApplicationOption> MobileApplications,
    string? DefaultApplicationProjectId);

public sealed record AddProjectApplicationOption(string Id, string Name);
