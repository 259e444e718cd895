/*
 * Holds the nested types an item tab uses while a semantic rename rewrites its member editor
 * documents. RenameEditorState wraps one rename. Begin saves the tab's editor-sync and
 * source-change suppression flags and raises them, and End puts them back, so callers pair the two
 * around the edits. WatchDocuments re-reports the tab's current cached member documents whenever
 * the active document changes. CaptureDocumentBaseline pairs a document's live text with the
 * matching body slice of the authored source, and EditScope runs a finish action on disposal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Compiler;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel : ObservableObject
{
    sealed record MemberControlDescriptor(
        string Name,
        string ControlType,
        MemberScope Scope,
        IReadOnlyList<EventDefinitionItem> Events);

    sealed record SearchReloadState(
        List<MemberInfo> Members,
        MemberInfo? Member,
        ComputedPropertyAccessorKind? Accessor,
        TextDocument Document,
        List<CachedMemberDocument> Documents,
        Dictionary<TextDocument, EditorViewState?> ViewStates);

    sealed class EditScope : IDisposable
    {
        private Action? _finish;

        public EditScope(Action finish) => _finish = finish;

        /// <summary>
        /// Exchange clears the field before invoking, so the finish action runs at most once even
        /// if Dispose is called again or from two threads at once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _finish, null)?.Invoke();
    }

    internal sealed record RenameDocumentChange(
        TextDocument Document,
        string Before,
        string After,
        IReadOnlyList<DiagnosticSourceEdit> Edits,
        EditorViewState? ViewState)
    {
        internal object AfterBoundary { get; set; }
    }

    internal sealed partial class RenameEditorState
    {
        private readonly ItemTabViewModel _tab;
        private readonly IReadOnlyList<RenameDocumentChange> _documents;
        private readonly IReadOnlyList<(MemberInfo Member, string Before, string After)> _memberRenames;
        private bool _oldEditorSuppression;
        private bool _oldSourceSuppression;

        public RenameEditorState(
            ItemTabViewModel tab,
            IReadOnlyList<RenameDocumentChange> documents,
            IReadOnlyList<(MemberInfo Member, string Before, string After)> memberRenames)
        {
            _tab = tab;
            _documents = documents;
            _memberRenames = memberRenames;
        }

        internal IReadOnlyList<RenameDocumentChange> Documents => _documents;

        /// <summary>
        /// Recomputed on each read from the tab's current parsed members; with no parsed source, an
        /// empty member list is passed in.
        /// </summary>
        internal IEnumerable<TextDocument> CurrentDocuments =>
            _tab.CaptureCachedMemberDocuments(_tab._parsedSource?.Members ?? new List<MemberInfo>())
                .Select(entry => entry.Document);

        internal void WatchDocuments(Action<TextDocument> watch)
        {
            // The handler holds the callback, this state and the tab only weakly, so the tab's
            // event subscription does not keep them alive; once the callback or state has been
            // collected, the next event unsubscribes the handler.
            var weak = new WeakReference<Action<TextDocument>>(watch);
            var owner = new WeakReference<RenameEditorState>(this);
            var weakTab = new WeakReference<ItemTabViewModel>(_tab);
            // Declared before assignment so the lambda can refer to itself when removing itself
            // from the event.
            Action changed = null;
            changed = () =>
            {
                if (weak.TryGetTarget(out var action) && owner.TryGetTarget(out var state))
                {
                    foreach (var document in state.CurrentDocuments)
                        action(document);
                }
                else if (weakTab.TryGetTarget(out var tab))
                {
                    tab.ActiveDocumentChanged -= changed;
                }
            };
            _tab.ActiveDocumentChanged += changed;
        }

        internal void Begin()
        {
            // Saved so End restores whatever suppression was already in force, instead of clearing
            // flags an outer operation had set.
            _oldEditorSuppression = _tab._suppressEditorSync;
            _oldSourceSuppression = _tab._suppressSourceChanged;
            _tab.IsApplyingSemanticRename = true;
            _tab._suppressEditorSync = true;
            _tab._suppressSourceChanged = true;
        }

        internal void End()
        {
            _tab._suppressEditorSync = _oldEditorSuppression;
            _tab._suppressSourceChanged = _oldSourceSuppression;
            _tab.IsApplyingSemanticRename = false;
        }

        internal (string Text, string BodyText) CaptureDocumentBaseline(TextDocument document)
        {
            // Single throws unless the document matches exactly one of the cached member
            // documents.
            var entry = _tab.CaptureCachedMemberDocuments(_tab._parsedSource?.Members ?? new List<MemberInfo>())
                .Single(candidate => candidate.Document == document);
            // A computed property entry with an accessor uses that accessor's own body start and
            // closer lines; every other entry uses the member's body start and closer line.
            var bodyStart = entry.Member is ComputedPropertyMemberInfo computed && entry.Accessor is { } accessor
                ? (accessor == ComputedPropertyAccessorKind.Getter
                    ? computed.GetterBodyStartLine
                    : computed.SetterBodyStartLine)
                : entry.Member.GetBodyStartLine();
            var bodyEnd = entry.Member is ComputedPropertyMemberInfo closing && entry.Accessor is { } endAccessor
                ? (endAccessor == ComputedPropertyAccessorKind.Getter
                    ? closing.GetterCloserLine
                    : closing.SetterCloserLine)
                : entry.Member.CloserLine;
            // Both lines are turned into character offsets in the authored code; if either fails
            // to map, no baseline can be taken and the method throws.
            if (!TryGetLineStartOffset(_tab.SourceFile.Code, bodyStart, out var start) ||
                !TryGetLineStartOffset(_tab.SourceFile.Code, bodyEnd, out var end))
                throw new InvalidOperationException("The member body no longer maps to authored source.");
            var liveText = document.Text;
            var expectedText = _tab.SourceFile.Code;
            // The slice runs from offset start up to end, so a start of 40 and an end of 100 give
            // the 60 characters between them.
            return (liveText, expectedText.Substring(start, end - start));
        }
    }
}
