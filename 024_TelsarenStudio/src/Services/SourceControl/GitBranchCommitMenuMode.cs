namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// What the branch menu was opened for: Commit when the user chose to commit before switching,
/// Unset when no mode was chosen.
/// </summary>
public enum GitBranchCommitMenuMode
{
    Unset = 0,
    Commit = 1,
}
