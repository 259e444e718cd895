namespace Telsaren.Studio.Models;

/// <summary>
/// The workspace of one solution as saved in the preferences: navigator expansion, open tabs, the
/// active tab and its caret and selection. The oldest states (by SavedAtUtc) are trimmed first.
/// </summary>
public sealed class ProjectWorkspaceState
{
    public DateTimeOffset SavedAtUtc { get; set; }
    public Dictionary<string, bool> NavigatorExpansion { get; set; } = new(StringComparer.Ordinal);
    public List<ProjectWorkspaceTabState> OpenTabs { get; set; } = new();
    public string? ActiveTabKey { get; set; }
    public string? ActiveTabLegacyKey { get; set; }
    public int? ActiveSourceCaretOffset { get; set; }
    public int? ActiveSourceSelectionStart { get; set; }
    public int ActiveSourceSelectionLength { get; set; }
}

/// <summary>
/// One saved tab: the key of its source, localisation table or solution script, and for item tabs
/// the designer view mode and the selected member.
/// </summary>
public sealed class ProjectWorkspaceTabState
{
    public string? SourceKey { get; set; }
    public string? LegacySourceKey { get; set; }
    public bool IsDesignerViewActive { get; set; }
    public string? ViewMode { get; set; }
    public string? SelectedMemberName { get; set; }
    public string? SelectedMemberKind { get; set; }
    public bool? SelectedMemberIsAbstract { get; set; }
}
