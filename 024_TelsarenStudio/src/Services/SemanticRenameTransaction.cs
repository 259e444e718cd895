/*
 * Applies a prepared rename across sources, project settings and open editor documents as one
 * undoable workspace step, and reverses or replays it. Apply builds editor state for each tab
 * showing a renamed source and runs WorkspaceRenameAction.Execute once. Only when that succeeds is
 * the action pushed onto the undo manager and document tracking started. Execute checks that
 * sources, editor history and settings are still where the rename expects, then stages every
 * change; on any exception it restores the captured text, undo checkpoints, states and settings.
 * Typing after the rename is tracked per document, so single native edits can be undone or redone
 * separately from the rename itself.
 */
using System.Collections.Immutable;
using Telsaren.Compiler;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using Avalonia.Threading;
using AvaloniaEdit.Document;

namespace Telsaren.Studio.Services;

/// <summary>Applies and reverses confirmed renames across every open source, including documents that are not visible.</summary>
internal sealed class SemanticRenameTransaction
{
    private readonly UndoManager _undo;
    /// <summary>
    /// Invoked after each successful or rolled-back execution to refresh views that span the
    /// workspace.
    /// </summary>
    private readonly Action _refresh;

    internal SemanticRenameTransaction(UndoManager undo, Action refresh)
    {
        _undo = undo;
        _refresh = refresh;
    }

    /// <summary>Applies a prepared rename as one undoable step, rolling it back when any part fails.</summary>
    internal DiagnosticFixApplicationResult Apply(IReadOnlyList<RenameSourceMutation> sources,
        IReadOnlyList<RenameSettingMutation> settings,
        IReadOnlyList<ItemTabViewModel> tabs,
        Func<bool> isCurrent)
    {
        // A stale preparation is rejected before anything is touched, because the recorded Before
        // states may no longer match.
        if (!isCurrent())
            return DiagnosticFixApplicationResult.Rejected(
                "The solution changed while rename was being prepared. Prepare a new rename.");
        // Having nothing to change counts as success, and no undo step is pushed.
        if (sources.Count == 0 && settings.Count == 0) return DiagnosticFixApplicationResult.Applied;
        try
        {
            // Only tabs whose SourceFile is the very same object as a mutated source get editor
            // state. A source with no open tab contributes none, and a source shown in two tabs
            // contributes two.
            var editors = sources.SelectMany(source => tabs
                    .Where(t => ReferenceEquals(t.SourceFile, source.Source))
                    .Select(tab => tab.PrepareRenameEditorState(source.After.Code, source.Edits)))
                .ToArray();
            var action = new WorkspaceRenameAction(sources, settings, editors, _refresh);
            // Captured before Execute so that, if the run fails, restoreCheckpoint returns the
            // undo manager to how it was before this rename started.
            var restoreCheckpoint = _undo.CaptureRenameCheckpoint();
            // first is true, so the editor-history checks are skipped and documents apply the
            // rename fresh. The commit delegate pushes the action only after every step has
            // succeeded.
            var result = action.Execute(true, false, () => _undo.Push(action));
            if (!result.Success)
            {
                restoreCheckpoint();
                return result;
            }
            // Tracking starts only after a successful apply, so the rename's own edits are never
            // counted as user input.
            action.TrackDocuments();
            return result;
        }
        catch (Exception exception)
        {
            // Exceptions that escape preparation or Execute become a rejection instead of
            // propagating to the caller.
            return DiagnosticFixApplicationResult.Rejected("Rename could not be prepared: " + exception.Message);
        }
    }

    /// <summary>Combines every open-document text replacement into one user-visible workspace undo step.</summary>
    internal sealed class WorkspaceRenameAction : IUndoAction
    {
        private IReadOnlyList<RenameSourceMutation> _sources;
        private IReadOnlyList<RenameSettingMutation> _settings;
        private Action _refresh;
        /// <summary>
        /// Counter stamped into _lastEdits on each user edit, so the most recently edited document
        /// can be picked.
        /// </summary>
        private long _sequence;
        /// <summary>
        /// True while this action itself changes documents, so the Changed handlers and the watch
        /// callback ignore those edits.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Starts true because the action is built for a rename that is about to be applied; Undo
        /// and Redo flip it.
        /// </summary>
        private bool _isApplied = true;
        /// <summary>
        /// Undo boundary of each watched document when tracking began or Redo ran. A different
        /// current boundary means newer user edits exist.
        /// </summary>
        private readonly Dictionary<TextDocument, object> _afterBoundaries = new();
        private readonly Dictionary<TextDocument, long> _lastEdits = new();
        /// <summary>
        /// Documents whose native edit was undone through UndoPendingDocument, newest on top,
        /// waiting for RedoPendingDocument.
        /// </summary>
        private readonly Stack<TextDocument> _pendingRedo = new();
        private Action<TextDocument> _watchDocument;
        private readonly IReadOnlyList<ItemTabViewModel.RenameEditorState> _editors;
        /// <summary>
        /// Texts captured when a document is first watched, handed to editors when a native undo or
        /// redo is synchronised.
        /// </summary>
        private readonly Dictionary<TextDocument, (string Before, string After)> _documentBaselines = new();

        /// <summary>Gets the edited document whose newest native input can be reversed independently.</summary>
        internal TextDocument PendingUndoDocument => _afterBoundaries.Keys
            .Where(d => EditorUndoCheckpoint.UndoBoundary(d) != _afterBoundaries[d])
            .OrderByDescending(d => _lastEdits.GetValueOrDefault(d)).FirstOrDefault();

        /// <summary>Undoes one independent native document operation.</summary>
        internal void UndoPendingDocument(TextDocument document)
        {
            // _applying is set so the Changed handler does not treat the undo as fresh input and
            // clear _pendingRedo.
            _applying = true;
            try { document.UndoStack.Undo(); }
            finally { _applying = false; }
            // Queued only after the undo succeeds; if Undo throws, the document is not queued for
            // redo.
            _pendingRedo.Push(document);
            // Every editor currently holding the document is resynchronised, using the baseline
            // captured when the document was first watched.
            foreach (var editor in _editors.Where(e => e.CurrentDocuments.Contains(document)))
                editor.SynchroniseDocument(document, _documentBaselines[document]);
        }

        /// <summary>
        /// Redoes the most recently undone independent native document operation.
        /// </summary>
        internal bool RedoPendingDocument()
        {
            // Nothing is redone in three cases: the whole rename has been undone, no document is
            // queued, or the document's own redo history is gone.
            if (!_isApplied || !_pendingRedo.TryPeek(out var document) || !document.UndoStack.CanRedo) return false;
            _applying = true;
            try { document.UndoStack.Redo(); }
            finally { _applying = false; }
            // Popped only after Redo succeeds, so a failed redo leaves the document queued.
            _pendingRedo.Pop();
            foreach (var editor in _editors.Where(e => e.CurrentDocuments.Contains(document)))
                editor.SynchroniseDocument(document, _documentBaselines[document]);
            return true;
        }

        /// <summary>Begins watching every affected document for later user input.</summary>
        internal void TrackDocuments()
        {
            // Handlers hold only a weak reference, so subscriptions on long-lived documents do not
            // keep this action alive; once it is collected, they do nothing.
            var weak = new WeakReference<WorkspaceRenameAction>(this);
            _watchDocument = document =>
            {
                // Documents already in _afterBoundaries are skipped, so each document gets one
                // Changed handler however often it is reported.
                if (!weak.TryGetTarget(out var current) || current._applying ||
                    current._afterBoundaries.ContainsKey(document)) return;
                current._afterBoundaries[document] = EditorUndoCheckpoint.UndoBoundary(document);
                current._documentBaselines[document] = current._editors
                    .First(e => e.CurrentDocuments.Contains(document)).CaptureDocumentBaseline(document);
                document.Changed += (_, _) =>
                {
                    if (weak.TryGetTarget(out var current) && !current._applying)
                    {
                        // Each user edit stamps a higher sequence. For example, edits to A and
                        // then B give A=1 and B=2, which makes B the PendingUndoDocument.
                        current._lastEdits[document] = ++current._sequence;
                        // A newly visible edit belongs above every older branch from prior undo presses.
                        current._pendingRedo.Clear();
                    }
                };
            };
            foreach (var editor in _editors)
            {
                // Documents already open are watched now, and the same callback is passed to each
                // editor's WatchDocuments.
                foreach (var document in editor.CurrentDocuments) _watchDocument(document);
                editor.WatchDocuments(_watchDocument);
            }
        }

        public WorkspaceRenameAction(IReadOnlyList<RenameSourceMutation> sources,
            IReadOnlyList<RenameSettingMutation> settings,
            IReadOnlyList<ItemTabViewModel.RenameEditorState> editors,
            Action refresh)
        {
            _sources = sources; _settings = settings; _refresh = refresh;
            _editors = editors;
        }

        public void Undo()
        {
            // Undo and Redo must alternate; a repeated call throws before any state is checked.
            if (!_isApplied) throw new InvalidOperationException("The rename has already been undone.");
            // Undo returns nothing, so a rejected Execute is raised as an
            // InvalidOperationException carrying its message, after Execute has rolled back.
            Require(Execute(false, true));
            // Marked undone only after Execute succeeds.
            _isApplied = false;
        }

        public void Redo()
        {
            if (_isApplied) throw new InvalidOperationException("The rename has already been applied.");
            Require(Execute(false, false));
            _isApplied = true;
            // After a replay, the current undo boundaries become the new reference, so
            // PendingUndoDocument starts with no pending user edit.
            foreach (var change in _editors.SelectMany(e => e.Documents))
                _afterBoundaries[change.Document] = EditorUndoCheckpoint.UndoBoundary(change.Document);
        }

        private static void Require(DiagnosticFixApplicationResult result)
        {
            if (!result.Success) throw new InvalidOperationException(result.Error);
        }

        internal DiagnosticFixApplicationResult Execute(bool first, bool undo, Action commit = null)
        {
            foreach (var source in _sources)
            {
                var expected = undo ? source.After : source.Before;
                // Authored state must equal the expected side except for IsDirty, which is copied
                // from the live source, so saving alone does not block undo or redo.
                if (source.Source.CaptureAuthoredState() != expected with { IsDirty = source.Source.IsDirty })
                    return DiagnosticFixApplicationResult.Rejected(
                        "Undo the later source edits before undoing this rename.");
            }
            // On undo or redo, each changed document's undo boundary (when undoing) or redo
            // boundary (when redoing) must match the one recorded after the rename. This way, user
            // history interleaved with the rename blocks the operation.
            if (!first)
                foreach (var change in _editors.SelectMany(e => e.Documents).Where(d => d.Before != d.After))
                {
                    var current = undo ? EditorUndoCheckpoint.UndoBoundary(change.Document)
                        : EditorUndoCheckpoint.RedoBoundary(change.Document);
                    if (current != change.AfterBoundary)
                        return DiagnosticFixApplicationResult.Rejected(
                            "The editor history changed after this rename. No source was changed.");
                }
            foreach (var setting in _settings)
            {
                // Settings must still hold the values of the side being left: After when undoing,
                // Before when applying or redoing.
                var expectedWindow = undo ? setting.AfterWindow : setting.BeforeWindow;
                var expectedPage = undo ? setting.AfterPage : setting.BeforePage;
                var expectedHandler = undo ? setting.AfterHandler : setting.BeforeHandler;
                if (setting.Settings.DefaultWindow != expectedWindow || setting.Settings.DefaultWebPage != expectedPage ||
                    setting.Settings.WebRequestHandler != expectedHandler)
                    return DiagnosticFixApplicationResult.Rejected(
                        "Undo the later project-setting changes before undoing this rename.");
            }

            // Snapshots taken before any mutation feed the rollback path below.
            var sourceStates = _sources.ToDictionary(s => s.Source, s => s.Source.CaptureAuthoredState());
            // DistinctBy keeps one snapshot per document even when several editors share it, so
            // rollback restores each document once.
            var documentStates = _editors.SelectMany(e => e.Documents).DistinctBy(d => d.Document)
                .Select(d => (d.Document, d.Document.Text, new EditorUndoCheckpoint(d.Document))).ToArray();

            // Begin is called on every editor before mutation; the finally block calls End in
            // reverse order.
            _applying = true; foreach (var editor in _editors) editor.Begin();
            try
            {
                foreach (var source in _sources)
                {
                    var state = undo ? source.Before : source.After;
                    // A replayed change on a saved source is marked dirty, because its text now
                    // differs from what was saved.
                    if (!first && !source.Source.IsDirty) state = state with { IsDirty = true };
                    source.Source.StageAuthoredState(state);
                }
                foreach (var setting in _settings) setting.Apply(undo);
                var notifications = new List<EditorDocumentNotifications>();
                try
                {
                    // Notification scopes open before editors apply text, so errors raised by
                    // document change handlers are collected and rethrown together as one
                    // AggregateException.
                    foreach (var snapshot in documentStates) notifications.Add(new EditorDocumentNotifications(snapshot.Document));
                    foreach (var editor in _editors) editor.ApplyDocuments(first, undo);
                    var exceptions = notifications.SelectMany(n => n.Errors).ToArray();
                    if (exceptions.Length != 0) throw new AggregateException(exceptions);
                }
                finally { foreach (var notification in notifications) notification.Dispose(); }
                foreach (var editor in _editors) editor.Refresh(undo);
                // Each source is published with the state captured before staging.
                foreach (var source in _sources) source.Source.PublishAuthoredState(sourceStates[source.Source]);
                _refresh();
                // commit runs last, so the undo step is pushed only when everything above
                // succeeded.
                commit?.Invoke();
                return DiagnosticFixApplicationResult.Applied;
            }
            catch (Exception exception)
            {
                // Rollback restores the staged states and applies settings in the opposite
                // direction, then restores each document's text and undo checkpoint.
                foreach (var source in _sources) source.Source.StageAuthoredState(sourceStates[source.Source]);
                foreach (var setting in _settings) setting.Apply(!undo);
                var errors = new List<string> { exception.Message };
                foreach (var (document, text, checkpoint) in documentStates)
                    try
                    {
                        using var notifications = new EditorDocumentNotifications(document);
                        // Text is replaced whole only if it changed; the checkpoint is restored in
                        // finally even when the replacement throws.
                        if (document.Text != text) document.Replace(0, document.TextLength, text);
                        errors.AddRange(notifications.Errors.Select(error => error.Message));
                    }
                    catch (Exception documentException) { errors.Add(documentException.Message); }
                    finally { checkpoint.Restore(); }
                // Each later rollback step catches its own failure, so one error does not stop the
                // rest.
                foreach (var editor in _editors)
                    try { editor.Refresh(!undo); } catch (Exception refreshError) { errors.Add(refreshError.Message); }
                foreach (var source in _sources)
                    try { source.Source.PublishAuthoredState(undo ? source.Before : source.After); }
                    catch (Exception stateError) { errors.Add(stateError.Message); }
                try { _refresh(); } catch (Exception refreshError) { errors.Add(refreshError.Message); }
                // Duplicate messages are collapsed; for example, errors x, x and y produce "Rename
                // was rolled back: x; y".
                return DiagnosticFixApplicationResult.Rejected(
                    "Rename was rolled back: " + string.Join("; ", errors.Distinct()));
            }
            finally { foreach (var editor in _editors.Reverse()) editor.End(); _applying = false; }
        }
    }
}
