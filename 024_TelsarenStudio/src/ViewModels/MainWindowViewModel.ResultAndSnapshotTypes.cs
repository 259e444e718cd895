using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// One flattened find-in-files hit. Carries enough metadata to (a) drive
/// the tree-view hierarchy (File → Type → Member → Line) and (b) reopen
/// the source at the exact line + highlight the matched range.
/// </summary>
public record SearchResultEntry(
    string File,
    string SourceKey,
    int    SourceLine,     // 1-based line in the .ov source. Navigation target.
    int?   DisplayLine,    // 1-based authored line shown in Find Results.
    string MemberName,     // Empty for Headings sections; method name for ObjectiveCode.
    string ContextLine,    // The full line of source the match lives on (unstripped).
    int    MatchColumn,    // 0-based column of the match start within ContextLine.
    int    MatchLength,    // Length of the matched substring (0 = no highlight).
    int?   NavigationSourceLine = null, // Exact 1-based code line for the editor you opened.
    bool   HighlightMatch = true,       // Whether opening should visually mark the hit.
    bool   RevealMetadataPanel = false, // Ask the editor to disclose Notes/Metadata below the hit.
    string SourceId = "", // Saved-source identity. Drift-free replacement anchor (no collision).
    long   SnapshotVersion = 0, // Saved-source version the hit was taken from.
    int    AbsoluteOffset = -1, // Code-stream offset the hit starts at (absolute within the file).
    string SearchTerm = "",     // The literal needle that matched.
    bool   MatchCaseUsed = false,
    SolutionSearchContent SearchContentUsed = SolutionSearchContent.Code,
    SolutionSearchScope SearchScopeUsed = SolutionSearchScope.CurrentProject,
    NoteInfo? Note = null
)
{
    /// <summary>
    /// True when this hit carries a stable code-text anchor (identity + code
    /// offset).
    /// </summary>
    public bool HasReplacementAnchor => SourceId.Length > 0 && AbsoluteOffset >= 0;
    /// <summary>
    /// A hit is a note result exactly when Note is set; the defaulted search fields still describe
    /// the search that produced it.
    /// </summary>
    public bool IsNoteResult => Note != null;
    /// <summary>
    /// DisplayLine is nullable, so a hit can lack an authored line even though SourceLine is always
    /// set for navigation.
    /// </summary>
    public bool HasDisplayLine => DisplayLine != null;
    /// <summary>
    /// Returns empty rather than "Line " when there is no authored line, e.g. DisplayLine 12 gives
    /// "Line 12".
    /// </summary>
    public string DisplayLineText => DisplayLine == null ? "" : $"Line {DisplayLine}";

    /// <summary>
    /// Human name for Find Results (see TelsarenSolution.FormatEventHandlerName).
    /// </summary>
    public string DisplayMemberName => TelsarenSolution.FormatEventHandlerName(MemberName);
}

public partial class MainWindowViewModel
{
    /// <summary>
    /// Explicit values keep each column's number fixed if members are reordered, since casts to and
    /// from int depend on them.
    /// </summary>
    private enum PragmaSortColumn
    {
        Type = 0,
        Location = 1,
        Line = 2,
        Message = 3,
    }
}

/// <summary>
/// Pairs the window source with its menu bar layout text, kept as a record for value equality.
/// </summary>
internal sealed record MenuBarReferenceSnapshot(SourceFile WindowSource, string Layout);
internal sealed record ToolbarReferenceSnapshot(SourceFile WindowSource, string Layout);
/// <summary>
/// Holds the project together with its default window name at the time the snapshot was taken.
/// </summary>
internal sealed record DefaultWindowReferenceSnapshot(TelsarenProject Project, string DefaultWindow);
