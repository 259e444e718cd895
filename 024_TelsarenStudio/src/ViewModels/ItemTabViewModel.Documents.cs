using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The member editor documents the tab keeps, its header, and reloading after the source changed
/// outside the member editors.
/// </summary>
public partial class ItemTabViewModel
{
    /// <summary>Raised when the member document the editor shows is replaced.</summary>
    public event Action? ActiveDocumentChanged;

    /// <summary>The sources the tab resolves names against; null falls back to the project's.</summary>
    public Func<IReadOnlyList<SourceFile>>? ResolveEffectiveSourceFiles { get; set; }

    public string TabHeader => FileName + (_sourceFile.IsDirty ? " *" : "");

    public string TabToolTip => $"{_project?.Name ?? "Shared"} / {FileName}";

    /// <summary>The App class of a Web project, which names the default page.</summary>
    public bool IsWebAppFile => _project?.Type == ProjectType.Web
        && _sourceFile.Kind == SourceKind.Class
        && _sourceFile.Name.Equals("App", StringComparison.OrdinalIgnoreCase);

    public string DefaultWebPage => _project?.BuildSettings.DefaultWebPage ?? "";

    public void NotifyTabHeaderChanged()
    {
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(TabHeader));
        OnPropertyChanged(nameof(TabToolTip));
    }

    /// <summary>Parses the source again, keeping the member shown at the same position.</summary>
    private void RefreshMembers()
    {
        int currentIndex = _currentMember is null || _parsedSource is null ? -1 : _parsedSource.Members.IndexOf(_currentMember);
        _parsedSource = _parser.Parse(_sourceFile.Code);
        _currentMember = _parsedSource is not null && currentIndex >= 0 && currentIndex < _parsedSource.Members.Count
            ? _parsedSource.Members[currentIndex]
            : null;
        _documentCache.PruneStaleEntries(_parsedSource?.Members ?? []);
        OnPropertyChanged(nameof(ParsedSource));
    }

    /// <summary>Reloads the members and the editor fields from the source file's current text.</summary>
    internal void ReloadFromSourceFile()
    {
        RefreshMembers();
        SelectMember(_currentMember, _currentComputedAccessor);
        NotifyTabHeaderChanged();
        ActiveDocumentChanged?.Invoke();
    }

    /// <summary>The editor documents already open for these members, one per computed accessor.</summary>
    private List<CachedMemberDocument> CaptureCachedMemberDocuments(IEnumerable<MemberInfo> members)
    {
        var entries = new List<CachedMemberDocument>();
        foreach (var member in members)
        {
            if (member is ComputedPropertyMemberInfo)
            {
                if (_documentCache.TryGetDocument(member, MemberDocumentCache.ComputedGetterSuffix) is { } getter)
                    entries.Add(new CachedMemberDocument(member, ComputedPropertyAccessorKind.Getter, getter));
                if (_documentCache.TryGetDocument(member, MemberDocumentCache.ComputedSetterSuffix) is { } setter)
                    entries.Add(new CachedMemberDocument(member, ComputedPropertyAccessorKind.Setter, setter));
            }
            else if (_documentCache.TryGetDocument(member) is { } document)
            {
                entries.Add(new CachedMemberDocument(member, null, document));
            }
        }
        return entries;
    }

    private static string GetMemberEditorBody(MemberInfo member, ComputedPropertyAccessorKind? accessor) =>
        member is ComputedPropertyMemberInfo computed && accessor is { } kind
            ? GetComputedAccessorBody(computed, kind)
            : member.Body;

    /// <summary>Offset of the first character of a 1-based line; false past the last line.</summary>
    private static bool TryGetLineStartOffset(string source, int line, out int offset)
    {
        offset = 0;
        if (line < 1) return false;
        for (int current = 1; current < line; current++)
        {
            int newline = source.IndexOf('\n', offset);
            if (newline < 0) return false;
            offset = newline + 1;
        }
        return true;
    }

    private static string GetLeadingWhitespace(string line) => line[..(line.Length - line.TrimStart().Length)];

    /// <summary>"Name(Integer, String)": an overload told apart by its parameter types.</summary>
    private static string FormatMethodOverloadDisplayName(MethodMemberInfo method) =>
        $"{method.Name}({string.Join(", ", method.Parameters.Select(parameter => parameter.TypeName))})";

    /// <summary>
    /// Edits are written to the source as they are made, so this only writes the parsed members
    /// once more; a parameter draft that does not parse stays out.
    /// </summary>
    internal void SynchroniseForSemanticRename()
    {
        if (!HasUncommittedSourceDraft) FlushToSourceCode();
    }

    /// <summary>
    /// Records which member the editors show; the returned step reloads the source and shows that
    /// member again after a search replacement is undone or redone.
    /// </summary>
    internal Action CaptureSearchReplacementEditorState()
    {
        int index = _currentMember is null || _parsedSource is null ? -1 : _parsedSource.Members.IndexOf(_currentMember);
        var accessor = _currentComputedAccessor;
        return () =>
        {
            RefreshMembers();
            var members = _parsedSource?.Members;
            SelectMember(members is not null && index >= 0 && index < members.Count ? members[index] : null, accessor);
            NotifyTabHeaderChanged();
        };
    }
}
