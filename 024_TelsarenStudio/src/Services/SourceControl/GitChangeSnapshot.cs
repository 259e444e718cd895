/*
 * Holds an immutable snapshot of Git changes: per-source line diffs keyed by source id, change
 * kinds keyed by navigator item key, and grouped logical items with a changed count. Lookups
 * return Unchanged or None when a key is absent. GitLogicalItemKey builds the prefixed string keys
 * for logical items.
 */
namespace Telsaren.Studio.Services.SourceControl;

using Telsaren.Studio.Models;

internal sealed record GitSourceChange(
    string SourceId,
    string ProjectId,
    string CurrentRepositoryPath,
    string? BaselineRepositoryPath,
    GitLogicalChangeKind ChangeKind,
    LineDiffResult LineDiff);

internal sealed record GitLogicalChangeGroup(
    string Key,
    GitLogicalItemKind ItemKind,
    string DisplayName,
    string ScopeDescription,
    GitLogicalChangeKind ChangeKind,
    IReadOnlyList<string> RepositoryPaths);

internal sealed record GitChangeSnapshot(
    bool IsAvailable,
    string? HeadObjectId,
    IReadOnlyDictionary<string, GitSourceChange> Sources,
    IReadOnlyDictionary<string, GitLogicalChangeKind> NavigatorItems,
    IReadOnlyList<GitLogicalChangeGroup> LogicalItems,
    int ChangedItemCount,
    string? UnavailableReason = null)
{
    /// <summary>
    /// Empty case-insensitive dictionaries mean every lookup on an unavailable snapshot falls
    /// through to its default without special handling.
    /// </summary>
    public static GitChangeSnapshot Unavailable(string? reason = null) =>
        new(
            false,
            null,
            new Dictionary<string, GitSourceChange>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, GitLogicalChangeKind>(StringComparer.OrdinalIgnoreCase),
            Array.Empty<GitLogicalChangeGroup>(),
            0,
            reason);

    /// <summary>
    /// A source id with no entry reports every line as Unchanged; otherwise the one-based line
    /// number goes unchanged to that source's LineDiff.
    /// </summary>
    public GitLineChangeKind GetLineChange(string sourceId, int oneBasedSourceLine)
    {
        if (!Sources.TryGetValue(sourceId, out var source))
            return GitLineChangeKind.Unchanged;
        return source.LineDiff.GetChange(oneBasedSourceLine);
    }

    /// <summary>
    /// A key with no entry yields None rather than throwing.
    /// </summary>
    public GitLogicalChangeKind GetNavigatorChange(string key) =>
        NavigatorItems.TryGetValue(key, out var change) ? change : GitLogicalChangeKind.None;
}

internal static class GitLogicalItemKey
{
    public const string Solution = "solution";
    public const string Shared = "shared";

    public static string Theme(string projectId, string themeId) => $"theme:{projectId}:{themeId}";
    public static string ThemeRoot(string projectId) => $"theme-root:{projectId}";
    public static string Project(string projectId) => $"project:{projectId}";
    public static string IdeScript(string scriptId) => $"ide-script:{scriptId}";
    public static string Source(string sourceId) => $"source:{sourceId}";
    public static string Image(string ownerId, string logicalPath) => $"image:{ownerId}:{Normalize(logicalPath)}";
    public static string Resource(string ownerId, string relativePath) => $"resource:{ownerId}:{Normalize(relativePath)}";
    public static string AssetRoot(string ownerId) => $"asset-root:{ownerId}";
    public static string ResourceRoot(string ownerId) => $"resource-root:{ownerId}";
    /// <summary>
    /// A null project maps to the "shared" owner, so its images and resources get keys such as
    /// "asset-root:shared".
    /// </summary>
    public static string OwnerId(TelsarenProject? project) => project?.Id ?? Shared;

    /// <summary>
    /// Backslashes become slashes, then outer slashes are trimmed, so "\\img\\a.png" and
    /// "img/a.png/" both give "img/a.png".
    /// </summary>
    private static string Normalize(string value) =>
        value.Replace('\\', '/').Trim('/');
}
