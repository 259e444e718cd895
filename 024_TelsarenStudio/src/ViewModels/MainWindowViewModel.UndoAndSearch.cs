/*
 * Routes Undo and Redo to the right history for the active tab, drives Back and Forward
 * navigation, and runs text searches over code and notes. The search fills the shared
 * SearchResults list and the found-file id set that the replace commands work from. ApplyUndoRedo
 * chooses between a document's own undo stack and the global _undoManager. The choice depends on
 * the tab type and on whether the last action was solution-wide. The same class also copies
 * analysis errors to the clipboard and adds IDE scripts to the solution, reporting every outcome
 * through StatusText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Automation;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    private static readonly TimeSpan EditorCompilerDebounce = TimeSpan.FromMilliseconds(150);

    private static readonly string[] ImageAssetReferenceAttributeNames =
    {
        "imageAsset",
        "backdropImageAsset",
        "assetName",
        "backdropAssetName",
        "iconAsset"
    };

    /// <summary>
    /// Extensions are compared with OrdinalIgnoreCase, so ".PNG" and ".png" both match the ".png"
    /// entry.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".svg"
    };

    /// <summary>
    /// Each execution target is paired with its display label, and the choices keep the order of
    /// this array.
    /// </summary>
    private static readonly MobileTargetOption[] PreviewTargetChoices =
    {
        new MobileTargetOption(MobileExecutionTarget.MobilePreview, "Mobile Preview"),
        new MobileTargetOption(MobileExecutionTarget.IosSimulator, "iOS Simulator"),
        new MobileTargetOption(MobileExecutionTarget.IosDevice, "iOS Device")
    };

    /// <summary>
    /// CanExecute is bound to CanUndo, so the command is disabled whenever CanUndo is false, and
    /// ApplyUndoRedo checks it again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => ApplyUndoRedo(redo: false);

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => ApplyUndoRedo(redo: true);

    /// <summary>
    /// One Undo or Redo step, by the rules of <see cref="CanUndo"/>/<see cref="CanRedo"/>: a script
    /// or code tab's own document history first unless the last action was solution-wide, a
    /// pending inspector rename is committed before undo, and otherwise the global history.
    /// </summary>
    private void ApplyUndoRedo(bool redo)
    {
        // This repeats the command's own availability test, so a direct call with nothing to apply
        // returns without touching any history or notifying.
        if (redo ? !CanRedo : !CanUndo)
            return;
        switch (ActiveTab)
        {
            case IdeScriptTabViewModel script:
            {
                // A script tab prefers its document's stack. It falls back to the global history
                // only when the last action was global and the next global action is not a script
                // change owned by another tab.
                var stack = script.Document.UndoStack;
                var documentCan = redo ? stack.CanRedo : stack.CanUndo;
                // For example, if the document can undo, the last action was global and the next
                // global undo belongs to this tab, the global history is used. If that action
                // belongs to another tab, the document stack is used. If the document has no step,
                // the global history is used without the ownership check.
                if (documentCan && !(_undoManager.LastActionWasGlobal && CanUseGlobalScriptUndo(script, redo)))
                {
                    if (redo) stack.Redo(); else stack.Undo();
                }
                else if (redo) _undoManager.RedoGlobal();
                else _undoManager.UndoGlobal();
                break;
            }
            case LocalisationEditorViewModel localisation:
                // An invalid draft is dropped first; only then does the global history move.
                if (!redo && localisation.DiscardInvalidDraft())
                    break;
                if (redo) _undoManager.RedoGlobal(); else _undoManager.UndoGlobal();
                break;
            // With a note selected in an item tab, only the search-replacement history is tried.
            // Its results are ignored and the global history is not used.
            case ItemTabViewModel { IsNoteSelected: true }:
                if (redo) _undoManager.TryRedoSearchReplacement(); else _undoManager.TryUndoSearchReplacement();
                break;
            default:
                // The pending rename is committed before undoing, so the undo never begins while
                // the inspector still holds an uncommitted rename. Redo does not commit.
                if (!redo && Inspector.HasPendingRename)
                    Inspector.CommitPendingRename();
                var documentCanApply = redo ? ActiveItemTabCanRedoDocument() : ActiveItemTabCanUndoDocument();
                // Unlike the script-tab case, there is no ownership check here. Any global last
                // action sends the step to the global history, even when the document could apply
                // it.
                if (documentCanApply && !_undoManager.LastActionWasGlobal &&
                    ActiveTab is ItemTabViewModel { ActiveDocument: { } document })
                {
                    if (redo) document.UndoStack.Redo(); else document.UndoStack.Undo();
                }
                else if (redo) _undoManager.RedoGlobal();
                else _undoManager.UndoGlobal();
                break;
        }
        // This runs after every branch that reaches the end, so CanUndo and CanRedo, and the
        // commands bound to them, are re-evaluated.
        NotifyUndoRedoAvailabilityChanged();
    }

    /// <summary>The active code tab's document has an undo step of its own.</summary>
    private bool ActiveItemTabCanUndoDocument() =>
        ActiveTab is ItemTabViewModel { IsNoteSelected: false, ActiveDocument.UndoStack.CanUndo: true };

    /// <summary>The active code tab's document has a redo step of its own.</summary>
    private bool ActiveItemTabCanRedoDocument() =>
        ActiveTab is ItemTabViewModel { IsNoteSelected: false, ActiveDocument.UndoStack.CanRedo: true };

    /// <summary>
    /// Whether the global history may step while <paramref name="tab"/> is active: its next
    /// action is not a script change owned by another tab.
    /// </summary>
    private bool CanUseGlobalScriptUndo(IdeScriptTabViewModel tab, bool redo) =>
        (redo ? _undoManager.NextRedoAction : _undoManager.NextUndoAction) is not ChangeSolutionIdeScriptAction { OwnershipTab: { } owner } ||
        ReferenceEquals(owner, tab);

    [RelayCommand(CanExecute = nameof(CanNavigateBack))]
    private void NavigateBack()
    {
        // The place being left is recorded first, so Forward can return here. An empty back
        // history does nothing.
        RecordNavigation(CreateNavigationEntry());
        var entry = _navigationHistory.GoBack();
        // Navigation state is refreshed before the null check, so the Back and Forward
        // availability updates even when there was nothing to go back to.
        RefreshNavigationState();
        if (entry is null)
            return;

        // The flag is raised only while the jump runs and is cleared in finally, so an exception
        // from NavigateToHistoryEntry cannot leave it set.
        _navigationHistory.IsNavigating = true;
        try { NavigateToHistoryEntry(entry); }
        finally { _navigationHistory.IsNavigating = false; }
    }

    [RelayCommand(CanExecute = nameof(CanNavigateForward))]
    private void NavigateForward()
    {
        // Unlike NavigateBack, the current place is not recorded before moving forward.
        var entry = _navigationHistory.GoForward();
        RefreshNavigationState();
        if (entry is null)
            return;

        _navigationHistory.IsNavigating = true;
        try { NavigateToHistoryEntry(entry); }
        finally { _navigationHistory.IsNavigating = false; }
    }

    [RelayCommand]
    private void SetSearchContent(string? value)
    {
        // Enum.TryParse is case-sensitive here. Null or unknown text, or a change requested while
        // a search is running, leaves SearchContent unchanged. A numeric string such as "1" also
        // parses, to the member with that value.
        if (Enum.TryParse<SolutionSearchContent>(value, out var content) && !IsSearching)
            SearchContent = content;
    }

    [RelayCommand]
    private void SetSearchScope(string? value)
    {
        // The scope setter follows the same rules: unparsable input or a running search leaves
        // SearchScope as it was.
        if (Enum.TryParse<SolutionSearchScope>(value, out var scope) && !IsSearching)
            SearchScope = scope;
    }

    [RelayCommand]
    private void ExecuteSearch()
    {
        // Empty text clears results and stops without raising IsSearching.
        if (string.IsNullOrEmpty(SearchText))
        {
            SearchResults.Clear();
            StatusText = Ui("StatusEnterSearchText", "Enter text to search");
            return;
        }

        var text = SearchText;
        var matchCase = SearchMatchCase;
        var scope = SearchScope;
        // IsSearching is raised before the results are cleared and is lowered only after all files
        // are scanned.
        IsSearching = true;
        StatusText = Ui("StatusSearching", "Searching...");
        var results = SearchResults;
        results.Clear();
        // The found-file ids are rebuilt from matchedSourceIds at the end. Because both use sets,
        // a file with many matches is listed once.
        _foundFileIds.Clear();

        var parser = new SourceMemberParser();
        // Case matching is fixed once for the whole run. Ordinal requires exact case, and
        // OrdinalIgnoreCase lets "Foo" match "foo".
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var matchedSourceIds = new HashSet<string>(StringComparer.Ordinal);

        var project = ApplicationProject;
        // The current editor and the current member search only when the selected tab is an
        // ItemTabViewModel, otherwise they end with zero matches. CurrentProject with no
        // application project falls through to the whole solution.
        if (scope is SolutionSearchScope.CurrentEditor or SolutionSearchScope.CurrentClassOrModule)
        {
            // CurrentEditor and CurrentClassOrModule take the same path and both search only the
            // active tab's current member text.
            if (ActiveTab is ItemTabViewModel memberTab)
                SearchCurrentMember(memberTab);
        }
        else if (scope == SolutionSearchScope.CurrentProject && project is not null)
        {
            foreach (var source in GetSourceFiles(project))
                SearchSourceFile(source, project);
        }
        else if (CurrentSolution is not null)
        {
            foreach (var proj in CurrentSolution.Projects)
            {
                foreach (var source in GetSourceFiles(proj))
                    SearchSourceFile(source, proj);
            }
        }

        foreach (var sourceId in matchedSourceIds)
            _foundFileIds.Add(sourceId);

        IsSearching = false;
        // The count covers every result added in this run, including note matches.
        StatusText = Ui("StatusSearchReplaceCount", "{0} match(es). Use Replace All to write changes to disk.", results.Count);

        bool IncludesCode() =>
            SearchContent is SolutionSearchContent.Code or SolutionSearchContent.CodeAndNotes;

        bool IncludesNotes() =>
            SearchContent is SolutionSearchContent.Notes or SolutionSearchContent.CodeAndNotes;

        void SearchSourceCode(SourceFile file, TelsarenProject ownerProject)
        {
            var code = file.Code;
            if (string.IsNullOrEmpty(code))
                return;

            var navigationKey = GetSourceNavigationKey(file);
            var sourceId = file.Id;
            var documentVersion = file.DocumentVersion;
            // Lines are split on '\n' only. Adding Length + 1 to lineOffset restores the removed
            // newline, so lineOffset + index is an offset into the whole code. For example, in
            // "ab\ncd" the second line starts at offset 3.
            var lines = code.Split('\n');
            var parsed = parser.Parse(code);
            var hiddenHandlers = GetHiddenHandlerMemberNames(file, ownerProject);
            var declarations = BuildSearchDeclarations(code, parsed, hiddenHandlers);
            var lineOffset = 0;
            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var lineText = lines[lineIndex];
                var lineNumber = lineIndex + 1;
                var start = 0;
                while (start < lineText.Length)
                {
                    // Moving start to index + 1 after each hit allows overlapping matches.
                    // Searching "aa" in "aaa" finds columns 1 and 2.
                    var index = lineText.IndexOf(SearchText, start, comparison);
                    if (index < 0)
                        break;

                    // A line listed in declarations is searched only inside its declaration span.
                    // A null entry hides every match on that line. A declared name is found, but
                    // only the declaration's value tokens are replaced.
                    if (declarations.TryGetValue(lineNumber, out var declaration) &&
                        (declaration is null || lineOffset + index < declaration.StartOffset ||
                         lineOffset + index + SearchText.Length > declaration.EndOffset))
                    {
                        // For example, with a declaration span of 10 to 20, a 4-character match at
                        // offset 18 would end at 22, which is past the span, so the search skips
                        // it and moves on.
                        start = index + 1;
                        continue;
                    }

                    var memberName = "";
                    int? editorLine = lineNumber;
                    int? sourceLine = null;
                    var isDescription = false;
                    MemberInfo? descriptionMember = null;
                    if (parsed is not null)
                    {
                        foreach (var member in parsed.Members)
                        {
                            // The first member whose opener-to-closer line range contains this
                            // line wins, and the line is translated into that member's editor
                            // line.
                            if (lineNumber >= member.OpenerLine && lineNumber <= member.CloserLine)
                            {
                                memberName = member.Name;
                                editorLine = GetMemberEditorLine(member, lineNumber);
                                break;
                            }
                        }

                        if (string.IsNullOrEmpty(memberName))
                        {
                            // A line outside every member body may still belong to a member's
                            // description. Such matches carry only a source line and no editor
                            // line.
                            descriptionMember = FindDescriptionMember(parsed, lineNumber);
                            if (descriptionMember is not null)
                            {
                                // Description matches on event handlers listed in hiddenHandlers
                                // are not reported.
                                if (IsFixedEventHandler(descriptionMember, hiddenHandlers))
                                {
                                    start = index + 1;
                                    continue;
                                }

                                memberName = descriptionMember.Name;
                                editorLine = null;
                                sourceLine = descriptionMember.OpenerLine;
                                isDescription = true;
                            }
                        }
                    }

                    // A declaration overrides whatever member and line the member scan chose, and
                    // it reports a source line instead of an editor line.
                    if (declaration is not null)
                    {
                        memberName = declaration.Member?.Name ?? "";
                        editorLine = null;
                        sourceLine = declaration.SourceLine;
                    }

                    var context = declaration?.ContextLine ??
                                  (isDescription ? GetSearchResultDescriptionLine(lineText) : lineText.Trim());
                    // Context is capped at 120 characters plus "...", so a 150-character line
                    // becomes 123 characters.
                    if (context.Length > 120)
                        context = context.Substring(0, 120) + "...";

                    var resultMember = declaration?.Member ?? descriptionMember;
                    // The reported column is index + 1, so the first character of a line is column
                    // 1.
                    SearchResults.Add(new SearchResultEntry(
                        file.Name,
                        navigationKey,
                        lineNumber,
                        editorLine,
                        memberName,
                        context,
                        index + 1,
                        SearchText.Length,
                        sourceLine,
                        !isDescription && declaration is null,
                        resultMember is not null && UsesCollapsibleMetadataPanel(resultMember),
                        sourceId,
                        documentVersion,
                        declaration is null || declaration.Includes(lineOffset + index, SearchText.Length) ? lineOffset + index : -1,
                        SearchText,
                        SearchMatchCase,
                        SearchContent,
                        SearchScope,
                        (NoteInfo?)null));
                    matchedSourceIds.Add(sourceId);
                    start = index + 1;
                }

                lineOffset += lineText.Length + 1;
            }
        }

        // This searches the tab's editor text rather than the saved code. Each hit's editor offset
        // is mapped back to a source-file offset, and line and column are recomputed against the
        // file's Code.
        void SearchCurrentMember(ItemTabViewModel tab)
        {
            var member = tab.CurrentMemberInfo;
            var editorText = tab.EditorText;
            if (member is null || string.IsNullOrEmpty(editorText))
                return;

            var sourceFile = tab.SourceFile;
            var navigationKey = GetSourceNavigationKey(sourceFile);
            var documentVersion = sourceFile.DocumentVersion;
            var lines = editorText.Split('\n');
            var lineOffset = 0;
            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var lineText = lines[lineIndex];
                var start = 0;
                while (start < lineText.Length)
                {
                    var index = lineText.IndexOf(SearchText, start, comparison);
                    if (index < 0)
                        break;

                    var sourceOffset = tab.GetSourceOffset(lineOffset + index);
                    // The column is shifted by one when the result is stored, matching the 1-based
                    // columns of the other searches, while lineIndex + 1 keeps the editor line.
                    var (line, column) = AutomationTextCoordinates.GetLineAndColumn(sourceFile.Code, sourceOffset);
                    var context = lineText.Trim();
                    if (context.Length > 120)
                        context = context.Substring(0, 120) + "...";

                    SearchResults.Add(new SearchResultEntry(
                        sourceFile.Name,
                        navigationKey,
                        line,
                        lineIndex + 1,
                        member.Name,
                        context,
                        column + 1,
                        SearchText.Length,
                        null,
                        true,
                        false,
                        sourceFile.Id,
                        documentVersion,
                        sourceOffset,
                        SearchText,
                        SearchMatchCase,
                        SearchContent,
                        SearchScope,
                        (NoteInfo?)null));
                    matchedSourceIds.Add(sourceFile.Id);
                    start = index + 1;
                }

                lineOffset += lineText.Length + 1;
            }
        }

        // Note hits use line numbers and offsets relative to the note's own content. Their member
        // label is "Note: " followed by the note name, and they carry the note's own document
        // version.
        void SearchNote(SourceFile file, NoteInfo note)
        {
            var noteContent = note.Content;
            if (string.IsNullOrEmpty(noteContent))
                return;

            var navigationKey = GetSourceNavigationKey(file);
            var lines = noteContent.Split('\n');
            var lineOffset = 0;
            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var lineText = lines[lineIndex];
                var start = 0;
                while (start < lineText.Length)
                {
                    var index = lineText.IndexOf(SearchText, start, comparison);
                    if (index < 0)
                        break;

                    var context = lineText.Trim();
                    if (context.Length > 120)
                        context = context.Substring(0, 120) + "...";

                    SearchResults.Add(new SearchResultEntry(
                        file.Name,
                        navigationKey,
                        lineIndex + 1,
                        lineIndex + 1,
                        "Note: " + note.Name,
                        context,
                        index + 1,
                        SearchText.Length,
                        null,
                        false,
                        false,
                        file.Id,
                        note.DocumentVersion,
                        lineOffset + index,
                        SearchText,
                        SearchMatchCase,
                        SearchContent,
                        SearchScope,
                        note));
                    matchedSourceIds.Add(file.Id);
                    start = index + 1;
                }

                lineOffset += lineText.Length + 1;
            }
        }

        // Code is searched before notes, and SearchContent decides which of the two run.
        void SearchSourceFile(SourceFile file, TelsarenProject ownerProject)
        {
            if (IncludesCode())
                SearchSourceCode(file, ownerProject);

            if (!IncludesNotes())
                return;

            foreach (var note in file.Notes)
                SearchNote(file, note);
        }
    }

    [RelayCommand]
    private void SearchReplaceAll()
    {
        // The task is discarded, so the command returns at once and ReplaceAllAsync finishes on
        // its own.
        _ = ReplaceAllAsync();
    }

    [RelayCommand(CanExecute = nameof(CanReplaceSelected))]
    private void ReplaceSelected()
    {
        // As with Replace All, the asynchronous replace is started and not awaited.
        _ = ReplaceSelectedAsync();
    }

    [RelayCommand]
    private void NavigateToSearchResult(SearchResultEntry? entry)
    {
        // A null entry, for example when no result is selected, is ignored.
        if (entry == null)
            return;

        OpenSearchResult(entry);
    }

    [RelayCommand]
    private async Task CopySelectedErrorAsync()
    {
        // With no selected error the command returns and leaves StatusText unchanged.
        if (SelectedAnalysisError == null)
            return;

        var clipboardContent = FormatErrorForClipboard(SelectedAnalysisError);
        // The failure message is shown when CopyTextToClipboardAsync reports false. A thrown
        // exception instead shows a message that includes the exception text.
        var notFoundMessage = Ui("StatusCouldNotCopyError", "Could not copy selected error.");

        try
        {
            var copied = await CopyTextToClipboardAsync(clipboardContent);
            StatusText = copied ? Ui("StatusCopiedSelectedError", "Copied selected error.") : notFoundMessage;
        }
        catch (Exception ex)
        {
            StatusText = Ui("StatusCouldNotCopyErrorBody", "Could not copy selected error: {0}", ex.Message);
        }
    }

    [RelayCommand]
    private async Task CopyAllErrorsAsync()
    {
        if (AnalysisErrors.Count == 0)
        {
            StatusText = Ui("StatusNoErrorsToCopy", "No errors to copy.");
            return;
        }

        // Errors are separated by a blank line, which is two platform newlines between each
        // formatted error.
        var clipboardContent = string.Join(
            Environment.NewLine + Environment.NewLine,
            AnalysisErrors.Select(FormatErrorForClipboard));
        var notFoundMessage = Ui("StatusCouldNotCopyAllErrors", "Could not copy all errors.");

        try
        {
            var copied = await CopyTextToClipboardAsync(clipboardContent);
            // The copied count is read from AnalysisErrors.Count when the status is written.
            StatusText = copied ? Ui("StatusCopiedAllErrors", "Copied {0} error(s).", AnalysisErrors.Count) : notFoundMessage;
        }
        catch (Exception ex)
        {
            StatusText = Ui("StatusCouldNotCopyAllErrors", "Could not copy all errors: {0}", ex.Message);
        }
    }


    [RelayCommand(CanExecute = nameof(CanAddCurrentScriptToSolution))]
    private async Task AddCurrentScriptToSolution()
    {
        // Rechecked for the same reason as other guarded commands; the active tab must also be
        // the personal script.
        if (!CanAddCurrentScriptToSolution || ActiveTab is not IdeScriptTabViewModel script)
            return;

        await AddPersonalIdeScriptToSolutionAsync(script);
    }

    [RelayCommand(CanExecute = nameof(CanAddSolutionIdeScript))]
    private void NewSolutionIdeScript()
    {
        // The availability is checked again here, so a direct call made when adding is not allowed
        // does nothing.
        if (!CanAddSolutionIdeScript)
            return;

        AddNewSolutionIdeScript();
    }

}
