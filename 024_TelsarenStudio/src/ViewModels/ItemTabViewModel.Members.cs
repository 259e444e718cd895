/*
 * Backs the member editor of an item tab: property-change hooks validate name edits and write
 * enum, note, description and deprecation edits back to the current source, while static helpers
 * build the member tree and flatten the parsed type members. The hooks share the
 * _suppressEditorSync flag, which stops them from writing back while the view model itself is
 * filling in fields. To build the tree, BuildMemberTree fills a category and then SortMemberTree
 * orders it. The records at the end carry cursor, parsed-field and designer clipboard data for
 * other parts of the class.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using AvaloniaEdit.Document;
using Telsaren.Compiler;
using Statement = Telsaren.Compiler.Statement;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel : ObservableObject
{
    #region Properties

    /// <summary>
    /// The four scope lists hold the same three entries in the same order, and because they are
    /// static mutable lists every tab shares the same instances.
    /// </summary>
    public static List<string> MethodScopeOptions { get; } =
        new() { "Public", "Private", "Protected" };
    public static List<string> PropertyScopeOptions { get; } =
        new() { "Public", "Private", "Protected" };
    public static List<string> ConstantScopeOptions { get; } =
        new() { "Public", "Private", "Protected" };
    public static List<string> EnumScopeOptions { get; } =
        new() { "Public", "Private", "Protected" };

    /// <summary>
    /// This is the designer's own set instance, not a copy, so both names refer to one collection.
    /// </summary>
    internal static readonly HashSet<string> BuiltInControlTypes = DesignerControlViewModel.BuiltInControlTypes;

    #endregion Properties

    /// <summary>
    /// The resolver delegate wins; if it is unset or returns null, a snapshot array of the
    /// project's sources is used, and with no project the result is an empty array.
    /// </summary>
    private IReadOnlyList<SourceFile> GetEffectiveSourceFilesForMemberTree()
        => ResolveEffectiveSourceFiles?.Invoke()
            ?? _project?.Sources.ToArray()
            ?? Array.Empty<SourceFile>();

    /// <summary>
    /// The comparison with true makes a missing project count as preview-only, because the
    /// null-conditional result is then null.
    /// </summary>
    private bool IsPreviewOnlyImportedSource(SourceFile source)
        => _project?.Sources.Contains(source) != true;

    private EditorViewState? CapturePreviousEditorState(CachedMemberDocument entry)
        => _documentCache.TryGetViewState(entry.Document);

    private int GetNoteOrdinal(NoteInfo note)
        => _sourceFile.Notes.IndexOf(note);

    #region Member Editor

    partial void OnEnumNameChanged(string value)
    {
        // Without this guard, setting EnumName from code would be handled as a user rename.
        if (_suppressEditorSync)
            return;

        // A type declaration cannot be renamed from this field, so any differing value is
        // reverted; for example, with TypeName "Colors", typing "Colours" puts "Colors" back.
        if (CurrentMember is { IsTypeDeclaration: true })
        {
            var canonicalName = ParsedSource?.TypeName ?? CurrentMember.Name;
            if (!string.Equals(value, canonicalName, StringComparison.Ordinal))
            {
                RestoreMemberNameField(canonicalName, name => EnumName = name);
            }
            return;
        }

        // The checks run in order (semantic rename, reserved name, duplicate enum name), and the
        // first helper that reports it handled the value ends the change, so only a value that
        // passes all three is flushed and committed.
        if (TryRequestSemanticMemberRename(value, name => EnumName = name))
            return;

        if (TryRejectReservedOrdinaryMemberName(value, name => EnumName = name))
            return;

        if (CurrentMember is EnumMemberInfo enumMember && HasDuplicateEnumName(value, enumMember))
        {
            RestoreMemberNameField(enumMember.Name, name => EnumName = name);
            return;
        }

        FlushEnumEdits();
        CommitMemberNameEdit(value);
    }

    partial void OnEnumScopeChanged(string value) => FlushEnumEdits();

    partial void OnIsNotePreviewModeChanged(bool value)
    {
        if (_suppressEditorSync || CurrentNote == null) return;
        CurrentNote.IsPreviewMode = value;
        _sourceFile.IsDirty = true;
    }

    partial void OnNoteNameChanged(string value) => FlushNoteEdits();
    partial void OnNoteContentChanged(string value) => FlushNoteEdits();
    partial void OnMemberDescriptionChanged(string value) => FlushDescription();
    partial void OnMemberIsDeprecatedChanged(bool value)
    {
        if (_suppressEditorSync)
            return;

        // Clearing the deprecated flag also clears the message, with the guard raised so that the
        // message hook does not flush in the middle; the one flush afterwards writes both values
        // together.
        if (!value && !string.IsNullOrEmpty(MemberDeprecationMessage))
        {
            _suppressEditorSync = true;
            MemberDeprecationMessage = string.Empty;
            _suppressEditorSync = false;
        }

        FlushDeprecationMetadata();
    }
    partial void OnMemberDeprecationMessageChanged(string value) => FlushDeprecationMetadata();

    #endregion Member Editor

    /// <summary>
    /// Direct nodes are added first in their given order, then each overload group follows: a lone
    /// node is added as is, while several nodes sharing a name are placed under a
    /// MethodOverloadGroup parent named after the first node's member.
    /// </summary>
    internal static void BuildMemberTree(
        MemberNodeViewModel category,
        List<MemberNodeViewModel> directNodes,
        Dictionary<string, List<MemberNodeViewModel>> overloadableNodes)
    {
        foreach (var node in directNodes)
            category.Children.Add(node);

        foreach (var group in overloadableNodes.Values)
        {
            if (group.Count == 1)
            {
                category.Children.Add(group[0]);
                continue;
            }

            // Multiple overloads with the same name -- wrap in an overload group
            var groupParent = new MemberNodeViewModel
            {
                Name = group[0].MemberInfo?.Name ?? "",
                NodeKind = MemberNodeKind.MethodOverloadGroup
            };

            // The cast requires every node in a group of two or more to carry a MethodMemberInfo,
            // and each overload is renamed to the same display string that it is sorted by.
            var sortedOverloads = group.OrderBy(
                node => FormatMethodOverloadDisplayName((MethodMemberInfo)node.MemberInfo!),
                StringComparer.OrdinalIgnoreCase);

            foreach (var overload in sortedOverloads)
            {
                overload.Name = FormatMethodOverloadDisplayName((MethodMemberInfo)overload.MemberInfo!);
                groupParent.Children.Add(overload);
            }

            category.Children.Add(groupParent);
        }
    }

    /// <summary>
    /// Children are sorted before their parent, so the whole subtree ends up ordered by name,
    /// ignoring case; the collection is cleared and refilled so the same instance stays bound.
    /// </summary>
    internal static void SortMemberTree(MemberNodeViewModel parent)
    {
        foreach (var child in parent.Children)
            SortMemberTree(child);

        var sorted = parent.Children
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        parent.Children.Clear();
        foreach (var child in sorted)
            parent.Children.Add(child);
    }

    /// <summary>
    /// Yields each AST node followed by the members nested in its type declarations, depth-first.
    /// </summary>
    internal static IEnumerable<Statement> FlattenTypeMembers(IEnumerable<Statement> statements)
    {
        // For a class C containing method M, followed by statement S, the sequence is C, M, S.
        foreach (var statement in statements)
        {
            yield return statement;
            IEnumerable<Statement> nested = statement switch
            {
                ClassDeclaration c => c.Members,
                ModuleDeclaration m => m.Members,
                InterfaceDeclaration i => i.Methods,
                _ => Array.Empty<Statement>()
            };
            foreach (var child in FlattenTypeMembers(nested))
                yield return child;
        }
    }

    internal readonly record struct AiCursorContext(
        CompletionContext CompletionContext,
        string FullLineText,
        string WordAtCursor,
        int WordStartColumn);

    // Designer clipboard: snapshots of copied visual controls keyed by their absolute position
    // and parent so a paste can rebase the deltas onto a fresh origin.
    private sealed record DesignerClipboardHandler(string EventName, string DeclarationText);

    private sealed record ParsedMultipleField(int SourceLineNumber, MemberInfo Member);

    /// <summary>
    /// Each copied control keeps its absolute position and parent control and tab, plus its event
    /// handlers as name and declaration text pairs.
    /// </summary>
    private sealed record DesignerClipboardEntry(
        string OriginalName,
        double AbsoluteX,
        double AbsoluteY,
        string ParentControlName,
        int ParentTabIndex,
        DesignerControlViewModel Control,
        List<DesignerClipboardHandler> Handlers);

    /// <summary>
    /// Insert point for a designer paste.
    /// </summary>
    internal readonly partial record struct DesignerPasteTarget(string ParentControlName, int ParentTabIndex);
}
