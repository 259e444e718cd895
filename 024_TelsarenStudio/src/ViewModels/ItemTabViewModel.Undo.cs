using AvaloniaEdit.Document;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// What the undo entries of member, note and modifier edits call to put the tab back, and the
/// project-wide lists the designer inspector offers.
/// </summary>
public partial class ItemTabViewModel
{
    /// <summary>A group of inspector changes written to the layout once, when the scope ends.</summary>
    internal IDisposable BeginInspectorPropertyEdit() => BeginDesignerLayoutEdit();

    public bool IsMobileAppFile => _project?.Type == ProjectType.Mobile
        && _sourceFile.Kind == SourceKind.Class
        && _sourceFile.Name.Equals("App", StringComparison.OrdinalIgnoreCase);

    /// <summary>The project's menu bars, with "" (none) first.</summary>
    public List<string> GetAvailableMenuBars() => GetProjectSourceNames(SourceKind.MenuBar);

    /// <summary>The project's toolbars, with "" (none) first.</summary>
    public List<string> GetAvailableToolbars() => GetProjectSourceNames(SourceKind.Toolbar);

    private List<string> GetProjectSourceNames(SourceKind kind) =>
        [.. new[] { "" }.Concat(_project?.Sources
            .Where(source => source.Kind == kind)
            .Select(source => source.Name)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>())];

    /// <summary>The project's modules changed; diagnostics are asked to refresh once.</summary>
    public void RefreshProjectLibrary() => ProjectLibraryVersion++;

    /// <summary>A source the compilation reads changed outside this tab's editors.</summary>
    public void NotifyCompilationSourceChanged() => ProjectLibraryVersion++;

    internal void RemoveMemberForUndo(MemberInfo member)
    {
        if (_parsedSource is null || !_parsedSource.Members.Remove(member)) return;
        if (ReferenceEquals(_currentMember, member)) _currentMember = null;
        FlushToSourceCode();
        if (_currentMember is null) SelectFirstMember();
    }

    internal void RestoreMemberForUndo(MemberInfo member, TextDocument? cachedDocument)
    {
        if (_parsedSource is null) return;
        if (!_parsedSource.Members.Contains(member))
        {
            int index = _parsedSource.Members.FindIndex(existing => existing.OpenerLine > member.OpenerLine);
            if (index < 0) _parsedSource.Members.Add(member);
            else _parsedSource.Members.Insert(index, member);
        }
        if (cachedDocument is not null) _documentCache.RestoreEntry(member, cachedDocument);
        _currentMember = member;
        FlushToSourceCode();
        SelectMember(_currentMember);
    }

    internal void RemoveNoteForUndo(NoteInfo note)
    {
        if (!_sourceFile.Notes.Remove(note)) return;
        if (ReferenceEquals(_currentNote, note)) _currentNote = null;
        _sourceFile.IsDirty = true;
    }

    internal void RestoreNoteForUndo(NoteInfo note)
    {
        if (!_sourceFile.Notes.Contains(note)) _sourceFile.Notes.Add(note);
        _sourceFile.IsDirty = true;
    }

    /// <summary>The note's name was set by an undo step; the name field follows when it shows that note.</summary>
    internal void ApplyNoteRename(NoteInfo note)
    {
        _sourceFile.IsDirty = true;
        RefreshNoteFromSourceFile(note);
    }

    internal void RefreshNoteFromSourceFile(NoteInfo note)
    {
        if (!ReferenceEquals(_currentNote, note)) return;
        RestoreMemberNameField(note.Name, name => NoteName = name);
        RestoreMemberNameField(note.Content, content => NoteContent = content);
    }

    internal void ApplyEventHandlerAsyncForUndo(MethodMemberInfo method, bool isAsync, string openerText)
    {
        method.IsAsync = isAsync;
        method.OpenerText = openerText;
        FlushToSourceCode();
        if (ReferenceEquals(_currentMember, method))
            SelectMember(method);
    }

    /// <summary>Puts a method back as the snapshot recorded it, with the editor document it had.</summary>
    internal void ApplyMethodAbstractnessForUndo(MethodMemberState state, TextDocument document)
    {
        var method = _parsedSource?.Members.OfType<MethodMemberInfo>().FirstOrDefault(candidate =>
            candidate.OpenerLine == state.OpenerLine && candidate.Name.Equals(state.Name, StringComparison.OrdinalIgnoreCase));
        if (method is null) return;
        method.IsAbstract = state.IsAbstract;
        method.Body = state.Body;
        method.IsAsync = state.IsAsync;
        method.AccessModifier = state.AccessModifier;
        method.OpenerText = state.OpenerText;
        method.CloserText = state.CloserText;
        method.Kind = state.Kind;
        method.ReturnType = state.ReturnType;
        method.Parameters = state.Parameters;
        method.TypeParameters = state.TypeParameters;
        method.Description = string.IsNullOrEmpty(state.Description) ? null : state.Description;
        method.IsDeprecated = state.IsDeprecated;
        method.DeprecationMessage = string.IsNullOrEmpty(state.DeprecationMessage) ? null : state.DeprecationMessage;
        _documentCache.RestoreEntry(method, document);
        _currentMember = method;
        FlushToSourceCode();
        SelectMember(_currentMember);
    }

    /// <summary>
    /// The code change that deleting menu or toolbar items makes here: the handler methods named
    /// are taken out. Nothing is written until <see cref="ApplyToolbarHandlerCodeChange"/>.
    /// </summary>
    internal ToolbarHandlerCodeChange PrepareMenuToolbarHandlerCodeChange(IEnumerable<string> removedMethods)
    {
        var names = removedMethods.ToHashSet(StringComparer.OrdinalIgnoreCase);
        string before = _sourceFile.Code;
        var parsed = _parser.Parse(before);
        if (parsed is null || names.Count == 0) return new ToolbarHandlerCodeChange(this, before, before, []);
        var removed = parsed.Members.OfType<MethodMemberInfo>().Where(method => names.Contains(method.Name)).ToList<MemberInfo>();
        var entries = removed.Select(member => new DeletedMemberEntry(
            member,
            _documentCache.TryGetDocument(member) ?? new TextDocument(member.Body),
            null!,
            null!)).ToList();
        parsed.Members.RemoveAll(removed.Contains);
        return new ToolbarHandlerCodeChange(this, before, _parser.Reassemble(parsed), entries);
    }

    internal void ApplyToolbarHandlerCodeChange(ToolbarHandlerCodeChange change, bool restore)
    {
        ApplyUpdatedSourceCode(restore ? change.Before : change.After, null);
        SelectMember(_currentMember);
    }

    /// <summary>Supplies the project's control types (name and base type) to the inspector; set by the window.</summary>
    public Func<IReadOnlyList<(string Name, string Base)>>? GetProjectControls { get; set; }

    /// <summary>Supplies the resource names the inspector offers; null falls back to the project's files.</summary>
    public Func<IReadOnlyList<string>>? GetProjectResourceNames { get; set; }

    /// <summary>The image assets the tab resolves names against; null falls back to the project's.</summary>
    public Func<IReadOnlyList<ImageAsset>>? ResolveEffectiveImageAssets { get; set; }

    public IReadOnlyList<ImageAsset> EffectiveImageAssets =>
        ResolveEffectiveImageAssets?.Invoke() ?? _project?.ImageAssets.ToArray() ?? [];

    /// <summary>Deletes a member as one undoable step.</summary>
    public void DeleteMember(MemberInfo member)
    {
        if (_parsedSource is null || !_parsedSource.Members.Contains(member)) return;
        var document = _documentCache.TryGetDocument(member) ?? new TextDocument(member.Body);
        RemoveMemberForUndo(member);
        _undoManager.Push(new DeleteMemberAction(this, member, document));
    }

    /// <summary>Deletes a menu handler's method here and sets the menu bar's layout without its binding, as one undoable step.</summary>
    internal void DeleteMenuHandler(MemberInfo member, SourceFile menuBar, string oldLayout, string newLayout)
    {
        var action = new DeleteMenuHandlerAction(this, member, _documentCache.TryGetDocument(member) ?? new TextDocument(member.Body), menuBar, oldLayout, newLayout);
        action.Redo();
        _undoManager.Push(action);
    }

    /// <summary>Shows the member holding this source range and asks the editor to highlight it.</summary>
    public void RevealSourceRange(int start, int length)
    {
        string code = _sourceFile.Code;
        int clamped = Math.Clamp(start, 0, code.Length);
        int line = 1 + code.AsSpan(0, clamped).Count('\n');
        if (SelectMemberAtSourceLine(line) is not { } landed) return;
        int lineStart = code.LastIndexOf('\n', Math.Max(0, clamped - 1)) + 1;
        if (clamped == 0) lineStart = 0;
        PendingScrollLine = landed;
        // Like navigation to a diagnostic: the highlight is a column and length on the line.
        PendingHighlight = landed == line ? (clamped - lineStart, Math.Max(0, length)) : null;
    }

    /// <summary>
    /// Deletes the members selected in the member sidebar (the shown member when none is) after
    /// they were copied to the clipboard; each deletion is its own undo step.
    /// </summary>
    public void CutSelectedMemberSidebarSelection()
    {
        var members = _selectedMemberNodes.Select(node => node.MemberInfo).OfType<MemberInfo>().Distinct().ToList();
        if (members.Count == 0 && _currentMember is { } current) members.Add(current);
        foreach (var member in members)
            DeleteMember(member);
    }
}
