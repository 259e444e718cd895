/*
 * Carries the state of a semantic rename across a tab's member editors and writes edited member
 * bodies back into the tab's authored source file. Begin and End bracket the edit, setting the
 * tab's rename and suppression flags and then restoring the flags saved by Begin. For each editor
 * document, CaptureDocumentBaseline records its text next to the authored slice it maps to.
 * SynchroniseDocument later uses that pair to splice the document back into the source. Documents
 * are matched to members by reference, through the tab's cached member documents.
 */
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;
using Telsaren.TestProtocol;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel : ObservableObject
{
    private sealed partial record ToolbarHandlerDescriptor;

    private sealed record MemberControlDescriptor(
        string Name,
        string ControlType,
        MemberScope Scope,
        IReadOnlyList<EventDefinitionItem> Events);

    private sealed record SearchReloadState(
        List<MemberInfo>? Members,
        MemberInfo? Member,
        ComputedPropertyAccessorKind? Accessor,
        TextDocument? Document,
        List<CachedMemberDocument>? Documents,
        Dictionary<TextDocument, EditorViewState?>? ViewStates);

    /// <summary>
    /// Runs the given callback when disposed; the swap to null means repeated or concurrent Dispose
    /// calls invoke it at most once.
    /// </summary>
    private sealed class EditScope(Action finish) : IDisposable
    {
        private Action? _finish = finish;

        public void Dispose() => Interlocked.Exchange(ref _finish, null)?.Invoke();
    }

    /// <summary>
    /// One editor document touched by a rename: its text before and after, the edits that were
    /// applied, and the view state to restore.
    /// </summary>
    internal sealed record RenameDocumentChange(
        TextDocument Document,
        string Before,
        string After,
        IReadOnlyList<DiagnosticSourceEdit> Edits,
        EditorViewState? ViewState)
    {
        /// <summary>
        /// Unlike the positional values, this can be set after construction.
        /// </summary>
        internal object? AfterBoundary { get; set; }
    }

    internal sealed partial class RenameEditorState(
        ItemTabViewModel tab,
        IReadOnlyList<RenameDocumentChange> documents,
        IReadOnlyList<(MemberInfo Member, string Old, string New)> memberRenames)
    {
        /// <summary>
        /// Flag values seen by Begin, so End can put back whatever was set before rather than
        /// forcing them off.
        /// </summary>
        private bool _oldEditorSuppression, _oldSourceSuppression;

        internal IReadOnlyList<RenameDocumentChange> Documents => documents;

        /// <summary>
        /// Rebuilt on every read from the tab's current parsed members, so it follows reparses; it
        /// is empty when nothing has been parsed.
        /// </summary>
        internal IEnumerable<TextDocument> CurrentDocuments => tab
            .CaptureCachedMemberDocuments(tab._parsedSource?.Members ?? [])
            .Select(entry => entry.Document);

        internal void WatchDocuments(Action<TextDocument> watch)
        {
            // Only weak references are captured, so the subscription keeps neither the watcher,
            // this state nor the tab alive. Once the watcher or this state is collected, the next
            // ActiveDocumentChanged removes the handler.
            var weak = new WeakReference<Action<TextDocument>>(watch);
            var owner = new WeakReference<RenameEditorState>(this);
            var weakTab = new WeakReference<ItemTabViewModel>(tab);
            Action? changed = null;
            changed = () =>
            {
                if (weak.TryGetTarget(out var current) && owner.TryGetTarget(out var state))
                {
                    foreach (var document in state.CurrentDocuments) current(document);
                    return;
                }
                if (weakTab.TryGetTarget(out var currentTab)) currentTab.ActiveDocumentChanged -= changed!;
            };
            tab.ActiveDocumentChanged += changed;
        }

        /// <summary>
        /// Nested calls would overwrite the saved flags, so each Begin needs its own End.
        /// </summary>
        internal void Begin()
        {
            _oldEditorSuppression = tab._suppressEditorSync;
            _oldSourceSuppression = tab._suppressSourceChanged;
            tab.IsApplyingSemanticRename = true;
            tab._suppressEditorSync = true;
            tab._suppressSourceChanged = true;
        }

        internal void End()
        {
            tab._suppressEditorSync = _oldEditorSuppression;
            tab._suppressSourceChanged = _oldSourceSuppression;
            tab.IsApplyingSemanticRename = false;
        }

        /// <summary>
        /// Throws unless exactly one cached entry holds this document instance.
        /// </summary>
        internal (string Current, string Authored) CaptureDocumentBaseline(TextDocument document)
        {
            var entry = tab.CaptureCachedMemberDocuments(tab._parsedSource?.Members ?? [])
                .Single(e => ReferenceEquals(e.Document, document));
            // Accessor documents of a computed property map to that accessor's own body and closer
            // lines; any other member uses its whole body.
            var start = entry.Member is ComputedPropertyMemberInfo computed && entry.Accessor is { } accessor
                ? accessor == ComputedPropertyAccessorKind.Getter ? computed.GetterBodyStartLine : computed.SetterBodyStartLine
                : entry.Member.GetBodyStartLine();
            var end = entry.Member is ComputedPropertyMemberInfo computedEnd && entry.Accessor is { } endAccessor
                ? endAccessor == ComputedPropertyAccessorKind.Getter ? computedEnd.GetterCloserLine : computedEnd.SetterCloserLine
                : entry.Member.CloserLine;
            // The slice runs from the start of the body line to the start of the closer line, so
            // the closer line is left out.
            if (!TryGetLineStartOffset(tab.SourceFile.Code, start, out var startOffset) ||
                !TryGetLineStartOffset(tab.SourceFile.Code, end, out var endOffset))
                throw new InvalidOperationException("The member body no longer maps to authored source.");
            return (document.Text, tab.SourceFile.Code[startOffset..endOffset]);
        }

        internal void SynchroniseDocument(TextDocument document, (string Current, string Authored) baseline)
        {
            // Line numbers are read from the member before its body is overwritten below.
            var entry = tab.CaptureCachedMemberDocuments(tab._parsedSource?.Members ?? [])
                .SingleOrDefault(entry => ReferenceEquals(entry.Document, document)) ??
                throw new InvalidOperationException("The member document is no longer part of this source.");
            var member = entry.Member;
            var bodyStart = member.GetBodyStartLine();
            var bodyEnd = member.CloserLine;
            if (member is ComputedPropertyMemberInfo computed && entry.Accessor is { } accessor)
            {
                bodyStart = accessor == ComputedPropertyAccessorKind.Getter
                    ? computed.GetterBodyStartLine : computed.SetterBodyStartLine;
                bodyEnd = accessor == ComputedPropertyAccessorKind.Getter
                    ? computed.GetterCloserLine : computed.SetterCloserLine;
                SetComputedAccessorBody(computed, accessor, document.Text);
            }
            else member.Body = document.Text;
            var code = tab.SourceFile.Code;
            if (!TryGetLineStartOffset(code, bodyStart, out var start) ||
                !TryGetLineStartOffset(code, bodyEnd, out var end))
                throw new InvalidOperationException("The member body no longer maps to authored source.");
            // An untouched document puts back the authored slice exactly as it was. Empty text
            // removes the body lines. Any other text gets one trailing line break, which is CRLF
            // if the file contains any CRLF; for example, "x = 1" becomes "x = 1\r\n".
            var replacement = document.Text == baseline.Current ? baseline.Authored
                : document.Text.Length == 0 ? "" : document.Text + (code.Contains("\r\n") ? "\r\n" : "\n");
            // Only the lines between the body start and the closer line are replaced; the rest of
            // the source is kept as it is.
            tab.ApplyUpdatedSourceCode(code[..start] + replacement + code[end..]);
        }
    }
}
