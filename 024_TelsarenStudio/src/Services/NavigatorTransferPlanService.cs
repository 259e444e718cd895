using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Immutable destination request for a navigator file-transfer operation.
/// </summary>
internal sealed record NavigatorTransferDestination(
    TelsarenSolution Solution,
    TelsarenProject? Project,
    string Folder,
    SourceFile? ParentModule = null,
    SourceBuildScope BuildScope = SourceBuildScope.Application)
{
    /// <summary>
    /// Without a project the destination is the solution's shared code, so a null Project places
    /// the transfer outside every project; the planner must record this same collection in its
    /// before/after snapshots.
    /// </summary>
    internal System.Collections.ObjectModel.ObservableCollection<SourceFile> Collection =>
        Project?.Sources ?? Solution.SharedCode;

    /// <summary>
    /// Follows the same rule as Collection: the shared empty-folder list when Project is null. It
    /// returns the live list, so changes made through it alter the solution or project directly.
    /// </summary>
    internal List<string> EmptyFolders =>
        Project?.EmptyFolders ?? Solution.EmptySharedFolders;
}

/// <summary>
/// Exact before/after contents of one source collection.
/// </summary>
internal sealed record NavigatorCollectionChange(
    System.Collections.ObjectModel.ObservableCollection<SourceFile> Collection,
    SourceFile[] Before,
    SourceFile[] After);

/// <summary>
/// Full placement snapshot for one source created or moved by a transfer.
/// A difference in the dirty flag alone does not count as a change.
/// </summary>
internal sealed record NavigatorPlacementChange(
    SourceFile Source,
    SourcePlacementState Before,
    SourcePlacementState After);

/// <summary>
/// Before/after contents of one empty-folder list.
/// </summary>
internal sealed record NavigatorFolderChange(
    List<string> Folders,
    string[] Before,
    string[] After);

/// <summary>
/// Complete result of planning one navigator transfer.
/// </summary>
internal sealed record NavigatorTransferPlan(
    TelsarenSolution Solution,
    long Revision,
    bool IsCopy,
    IReadOnlyList<SourceFile> Sources,
    IReadOnlyList<SourceFile> Roots,
    IReadOnlyList<NavigatorCollectionChange> Collections,
    IReadOnlyList<NavigatorPlacementChange> Placements,
    IReadOnlyList<NavigatorFolderChange> Folders)
{
    // Only collection, placement and folder differences count; Revision and
    // Solution are not compared.
    internal bool HasChanges =>
        Collections.Any(change => !change.Before.AsSpan().SequenceEqual(change.After)) ||
        Placements.Any(change => change.Before with { IsDirty = true } != change.After with { IsDirty = true }) ||
        Folders.Any(change => !change.Before.AsSpan().SequenceEqual(change.After));
}
