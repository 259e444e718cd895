/*
 * Finds every occurrence of SearchText in a project's source files and their notes, and appends
 * one SearchResultEntry per hit to SearchResults. SearchSourceFile picks code search, note search
 * or both from SearchContent. Each search walks the text line by line, restarting IndexOf one
 * character past each hit, and keeps a running offset so every result also carries an absolute
 * character position. The shared SearchState, passed by ref, supplies the parser and string
 * comparison and collects the ids of files that matched. SearchOpenTabMember searches a tab's
 * editor text and maps each hit back to positions in the file's full code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Telsaren.Compiler;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Editing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Telsaren.Studio.Services;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services.Automation;
using Telsaren.StdLib.Desktop;
using Telsaren.VM;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Snapshots a tab for the workspace state: ViewMode is filled only for designer layout files,
    /// and all three member fields are null when the tab has no current member.
    /// </summary>
    private ProjectWorkspaceTabState CreateWorkspaceTabState(ItemTabViewModel tab) => new()
    {
        SourceKey = GetSourceWorkspaceKey(tab.SourceFile),
        LegacySourceKey = GetPreviousSourceWorkspaceKey(tab.SourceFile),
        ViewMode = tab.IsDesignerLayoutFile ? tab.WindowViewMode.ToString() : null,
        IsDesignerViewActive = tab.IsDesignerViewActive,
        SelectedMemberName = tab.CurrentMemberInfo?.Name,
        SelectedMemberKind = tab.CurrentMemberInfo?.Kind.ToString(),
        SelectedMemberIsAbstract = tab.CurrentMemberInfo?.IsAbstract
    };
    private RuntimeBackendSelection ResolveRuntimeBackend(TelsarenProject project) => _runService.ResolveBackend(project);
    private static readonly TimeSpan EditorCompilerDebounce = TimeSpan.FromMilliseconds(150);

    private static readonly string[] ImageAssetReferenceAttributeNames = new[]
    {
        "imageAsset",
        "backdropImageAsset",
        "assetName",
        "backdropAssetName",
        "iconAsset"
    };

    /// <summary>
    /// Built with OrdinalIgnoreCase, so an extension such as ".PNG" or ".Jpeg" matches the
    /// lowercase entries.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".bmp",
        ".gif",
        ".tif",
        ".tiff",
        ".webp",
        ".svg"
    };

    /// <summary>
    /// Pairs three mobile execution targets with the label text stored alongside each.
    /// </summary>
    private static readonly MobileTargetOption[] PreviewTargetChoices =
    {
        new(MobileExecutionTarget.MobilePreview, "Mobile Preview"),
        new(MobileExecutionTarget.IosSimulator, "iOS Simulator"),
        new(MobileExecutionTarget.IosDevice, "iOS Device")
    };

    /// <summary>
    /// Reads only the SearchContent property, not the state argument; true for CodeAndNotes and
    /// CodeOnly.
    /// </summary>
    private bool SearchIncludesCode(ref SearchState state)
    {
        return SearchContent == SolutionSearchContent.CodeAndNotes || SearchContent == SolutionSearchContent.CodeOnly;
    }

    /// <summary>
    /// Reads only the SearchContent property; true for NotesOnly and CodeAndNotes, so CodeOnly
    /// skips notes.
    /// </summary>
    private bool SearchIncludesNotes(ref SearchState state)
    {
        return SearchContent == SolutionSearchContent.NotesOnly || SearchContent == SolutionSearchContent.CodeAndNotes;
    }

    private void SearchSourceCode(SourceFile file, TelsarenProject ownerProject, ref SearchState state)
    {
        var source = file.Code;
        // A null or empty file yields no results and leaves state untouched.
        if (string.IsNullOrEmpty(source)) return;
        var navigationKey = GetSourceNavigationKey(file);
        var fileId = file.Id;
        var sourceVersion = file.DocumentVersion;
        // Splitting on '\n' removes one character per line, which is why offset later grows by the
        // line length plus 1; for code "ab\ncd" the second line starts at offset 3.
        var lines = source.Split('\n');
        // The file is parsed once, and its member ranges and declaration map are reused for every
        // match below.
        var parsedFile = state.parser.Parse(source);
        var fixedEventHandlerNames = GetHiddenHandlerMemberNames(file, ownerProject);
        var declarationsByLine = BuildSearchDeclarations(source, parsedFile, fixedEventHandlerNames);
        var offset = 0;
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var lineText = lines[lineIndex];
            var lineNumber = lineIndex + 1;
            var column = 0;
            // Advancing column to matchIndex + 1 rather than past the whole match finds
            // overlapping hits: "aa" in "aaa" is reported at 0 and at 1.
            while (column < lineText.Length)
            {
                var matchIndex = lineText.IndexOf(SearchText, column, state.comparison);
                if (matchIndex < 0)
                    break;

                // When the line has an entry in the declaration map, a match survives only if that
                // entry is non-null and covers the absolute range offset + matchIndex for
                // SearchText.Length; a null entry drops every match on the line.
                if (declarationsByLine.TryGetValue(lineNumber, out var lineDeclaration) &&
                    (lineDeclaration == null ||
                    !lineDeclaration.Includes(offset + matchIndex, SearchText.Length)))
                {
                    column = matchIndex + 1;
                    continue;
                }

                var memberName = "";
                int? sourceLine = lineNumber;
                int? descriptionLine = null;
                var usesMemberDetail = false;
                MemberInfo? descriptionMember = null;

                if (parsedFile != null)
                {
                    // The first member whose opener-to-closer line range contains the line wins,
                    // and its editor line replaces the raw file line.
                    foreach (var member in parsedFile.Members)
                    {
                        if (lineNumber >= member.OpenerLine && lineNumber <= member.CloserLine)
                        {
                            memberName = member.Name;
                            sourceLine = GetMemberEditorLine(member, lineNumber);
                            break;
                        }
                    }

                    // A line outside every member body may belong to a member's description; hits
                    // there in fixed event handlers are skipped, and the rest point at the
                    // member's opener line with no source line.
                    if (string.IsNullOrEmpty(memberName))
                    {
                        descriptionMember = FindDescriptionMember(parsedFile, lineNumber);
                        if (descriptionMember != null)
                        {
                            if (IsFixedEventHandler(descriptionMember, fixedEventHandlerNames))
                            {
                                column = matchIndex + 1;
                                continue;
                            }

                            memberName = descriptionMember.Name;
                            sourceLine = null;
                            descriptionLine = descriptionMember.OpenerLine;
                            usesMemberDetail = true;
                        }
                    }
                }

                // A declaration entry takes precedence over both earlier lookups for the member
                // name and the line used for navigation.
                if (lineDeclaration != null)
                {
                    memberName = lineDeclaration.Member?.Name ?? "";
                    sourceLine = null;
                    descriptionLine = lineDeclaration.SourceLine;
                }

                // Display text prefers the declaration's context line, then the description form
                // of the line, then the trimmed raw line.
                var display = lineDeclaration?.ContextLine
                    ?? (usesMemberDetail
                        ? GetSearchResultDescriptionLine(lineText)
                        : lineText.Trim());
                // Long lines are cut to their first 120 characters plus "...", so the shown text
                // is at most 123 characters.
                if (display.Length > 120) display = display[..120] + "...";
                // The column is 1-based; the tenth argument is true only for a plain code hit with
                // no description or declaration, and the eleventh also requires
                // UsesCollapsibleMetadataPanel to accept the member.
                SearchResults.Add(new SearchResultEntry(
                    file.Name,
                    navigationKey,
                    lineNumber,
                    sourceLine,
                    memberName,
                    display,
                    matchIndex + 1,
                    SearchText.Length,
                    descriptionLine,
                    !usesMemberDetail && lineDeclaration == null,
                    (lineDeclaration?.Member ?? descriptionMember) is not null && UsesCollapsibleMetadataPanel(lineDeclaration?.Member ?? descriptionMember!),
                    fileId,
                    sourceVersion,
                    offset + matchIndex,
                    SearchText,
                    SearchMatchCase,
                    SearchContent,
                    SearchScope));
                // Adds the file's id to the shared state once per match, not once per file.
                state.matchedSourceIds.Add(fileId);

                column = matchIndex + 1;
            }

            offset += lineText.Length + 1;
        }
    }

    /// <summary>
    /// Searches the editor text of a tab showing a single member; it does nothing when there is no
    /// current member or the text is empty.
    /// </summary>
    private void SearchOpenTabMember(ItemTabViewModel tab, ref SearchState state)
    {
        var member = tab.CurrentMemberInfo;
        var sourceText = tab.EditorText;
        if (member == null || string.IsNullOrEmpty(sourceText))
            return;

        var file = tab.SourceFile;
        var navigationKey = GetSourceNavigationKey(file);
        var sourceVersion = file.DocumentVersion;
        var lines = sourceText.Split('\n');
        var offset = 0;
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var lineText = lines[lineIndex];
            var column = 0;
            while (column < lineText.Length)
            {
                var matchIndex = lineText.IndexOf(SearchText, column, state.comparison);
                if (matchIndex < 0)
                    break;

                // The hit's offset in the editor text is translated to an offset in file.Code, and
                // line and column are derived from that code. The 1-based editor line is passed as
                // the second line value.
                var sourceOffset = tab.GetSourceOffset(offset + matchIndex);
                var (sourceLine, sourceColumn) = AutomationTextCoordinates.GetLineAndColumn(file.Code, sourceOffset);
                var display = lineText.Trim();
                if (display.Length > 120) display = display[..120] + "...";
                SearchResults.Add(new SearchResultEntry(
                    file.Name,
                    navigationKey,
                    sourceLine,
                    lineIndex + 1,
                    member.Name,
                    display,
                    sourceColumn + 1,
                    SearchText.Length,
                    null,
                    true,
                    false,
                    file.Id,
                    sourceVersion,
                    sourceOffset,
                    SearchText,
                    SearchMatchCase,
                    SearchContent,
                    SearchScope));
                // As with code hits, the file id is added once for every match.
                state.matchedSourceIds.Add(file.Id);

                column = matchIndex + 1;
            }

            offset += lineText.Length + 1;
        }
    }

    /// <summary>
    /// Searches one note's content. The same 1-based line goes in both line slots, and the offset
    /// is relative to the note content rather than the file code.
    /// </summary>
    private void SearchNote(SourceFile file, NoteInfo note, ref SearchState state)
    {
        var content = note.Content;
        if (string.IsNullOrEmpty(content)) return;

        var navigationKey = GetSourceNavigationKey(file);
        var lines = content.Split('\n');
        var offset = 0;
        for (var li = 0; li < lines.Length; li++)
        {
            var lineText = lines[li];
            var col = 0;
            while (col < lineText.Length)
            {
                var matchIdx = lineText.IndexOf(SearchText, col, state.comparison);
                if (matchIdx < 0) break;

                var display = lineText.Trim();
                if (display.Length > 120) display = display[..120] + "...";
                // The note itself and its own DocumentVersion go with each entry, and the member
                // slot is "Note: " followed by the note name.
                SearchResults.Add(new SearchResultEntry(
                    file.Name,
                    navigationKey,
                    li + 1,
                    li + 1,
                    "Note: " + note.Name,
                    display,
                    matchIdx + 1,
                    SearchText.Length,
                    null,
                    false,
                    false,
                    file.Id,
                    note.DocumentVersion,
                    offset + matchIdx,
                    SearchText,
                    SearchMatchCase,
                    SearchContent,
                    SearchScope,
                    note));
                state.matchedSourceIds.Add(file.Id);

                col = matchIdx + 1;
            }
            offset += lineText.Length + 1;
        }
    }

    /// <summary>
    /// Code hits are appended before note hits, and notes follow the order of file.Notes, which
    /// fixes the order of entries in SearchResults.
    /// </summary>
    private void SearchSourceFile(SourceFile file, TelsarenProject ownerProject, ref SearchState state)
    {
        if (SearchIncludesCode(ref state))
            SearchSourceCode(file, ownerProject, ref state);

        if (!SearchIncludesNotes(ref state))
            return;

        foreach (var note in file.Notes)
            SearchNote(file, note, ref state);
    }
}
