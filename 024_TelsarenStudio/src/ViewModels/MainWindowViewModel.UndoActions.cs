/*
 * Undo records for the main window view model: one wraps a solution plugin-reference edit, the
 * other groups a search replacement across source files, project settings and notes.
 * SearchReplacementAction snapshots each open tab's editor state when built, applies the
 * replacement through ApplyInitial, then snapshots again so undo and redo can restore either side.
 * Apply stages source state and settings, remaps breakpoints, publishes sources, restores editors,
 * writes notes and refreshes, gathering failures into one AggregateException. Undo and redo run
 * only while the live state still equals what the opposite step left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Compiler;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>Undo record for one solution plugin-reference edit; every
    /// undo or redo is followed by the change callback.</summary>
    private sealed class PluginReferenceUndoAction : IUndoAction
    {
        private readonly SolutionPluginEdit _edit;
        private readonly Action _onChanged;

        public PluginReferenceUndoAction(SolutionPluginEdit edit, Action onChanged)
        {
            _edit = edit;
            _onChanged = onChanged;
        }

        public void Undo() { _edit.Undo(); _onChanged(); }

        public void Redo() { _edit.Redo(); _onChanged(); }
    }

    /// <summary>An undoable project-source replacement transaction. It
    /// applies source text, project settings and note text as one group,
    /// and collects every individual restoration failure rather than
    /// stopping at the first exception.</summary>
    private sealed class SearchReplacementAction : ISearchReplacementAction
    {
        private IReadOnlyList<DeclarationSourceChange> _sources;
        private IReadOnlyList<DeclarationSettingsChange> _settings;
        private IReadOnlyList<SearchNoteReplacement> _notes;
        private IReadOnlyList<ItemTabViewModel> _tabs;
        private Action<bool> _remapBreakpoints;
        private Action _refresh;
        private readonly Action[] _beforeEditors;
        private Action[] _afterEditors;

        public SearchReplacementAction(IReadOnlyList<DeclarationSourceChange> sources,
            IReadOnlyList<DeclarationSettingsChange> settings,
            IReadOnlyList<SearchNoteReplacement> notes,
            IReadOnlyList<ItemTabViewModel> tabs,
            Action<bool> remapBreakpoints, Action refresh)
        {
            _sources = sources; _settings = settings;
            _notes = notes; _tabs = tabs; _remapBreakpoints = remapBreakpoints;
            _refresh = refresh;
            // Editors are restored per tab, independent of selection.
            _beforeEditors = tabs.Select(t => t.CaptureSearchReplacementEditorState()).ToArray();
            // Stays empty until ApplyInitial succeeds, so no after-state editor restore exists
            // before then.
            _afterEditors = Array.Empty<Action>();
        }

        internal bool ApplyInitial(out string error)
        {
            try
            {
                // With first set, the state guard is skipped and each source keeps its captured
                // dirty flag instead of being forced dirty.
                Apply(false, true);
                // Captured after Apply, so these snapshots hold the replaced text that redo later
                // restores.
                _afterEditors = _tabs
                    .Select(t => t.CaptureSearchReplacementEditorState()).ToArray();
                // The open editors show the replaced text, as they do after a redo.
                foreach (var restore in _afterEditors)
                    restore();
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                var failures = new List<string> { ex.Message };
                // Rollback uses the same restoration path as undo, including
                // project notes and editor snapshots.
                try { Apply(true, true); }
                catch (Exception rollback) { failures.Add(rollback.Message); }
                // Distinct drops a rollback message that repeats the original failure's message.
                error = "The replacements were rolled back: "
                    + string.Join("; ", failures.Distinct());
                return false;
            }
        }

        public void Undo() { Apply(true, false); }
        public void Redo() { Apply(false, false); }

        /// Latest-state guard for failed staged undo attempts.
        public bool MatchesCurrentState(bool undo)
        {
            // Undo expects the After states and redo the Before states; the expected source state
            // takes the live dirty flag, so only a dirty-flag difference never blocks the step.
            return _sources.All(change => change.Source.CaptureAuthoredState()
                    == (undo ? change.After : change.Before)
                    with { IsDirty = change.Source.IsDirty })
                && _notes.All(change => change.Note.Content
                    == (undo ? change.After : change.Before))
                && _settings.All(change => DeclarationSettings.Capture(change.Settings)
                    == (undo ? change.After : change.Before));
        }

        private void Apply(bool undo, bool first = false)
        {
            // Only later undo and redo are guarded; the initial apply and its rollback pass first
            // as true.
            if (!first && !MatchesCurrentState(undo))
                throw new InvalidOperationException(
                    "Undo the later source, note or project-setting edits before undoing this replacement.");
            // Live states are captured before any staging and handed to PublishAuthoredState
            // afterwards; ToDictionary throws if two changes name the same source, before anything
            // is staged.
            var liveLanguages = _sources.ToDictionary(c => c.Source,
                c => c.Source.CaptureAuthoredState());
            foreach (var change in _sources)
            {
                var desiredState = undo ? change.Before : change.After;
                // A source that is currently clean is marked dirty, since undo or redo changes it
                // away from what it held.
                if (!first && !change.Source.IsDirty)
                    desiredState = desiredState with { IsDirty = true };
                change.Source.StageAuthoredState(desiredState);
            }
            // Settings are applied directly, without staging, before breakpoints are remapped.
            foreach (var change in _settings) (undo ? change.Before : change.After).Apply(change.Settings);

            // Runs after all sources are staged and before any is published.
            _remapBreakpoints(undo);
            var failures = new List<Exception>();
            foreach (var change in _sources)
            {
                // Each publish has its own try, so one failing source does not stop the others
                // from publishing.
                try { change.Source.PublishAuthoredState(liveLanguages[change.Source]); }
                catch (Exception ex) { failures.Add(ex); }
            }
            // Run every editor restore even after a failure, then report the
            // aggregate failure.
            foreach (var action in undo ? _beforeEditors : _afterEditors)
            {
                try { action(); }
                catch (Exception ex) { failures.Add(ex); }
            }
            foreach (var change in _notes)
                change.Note.Content = undo ? change.Before : change.After;
            // Every tab showing a note's source file reloads that note after the note content is
            // written.
            foreach (var tab in _tabs)
                foreach (var note in _notes.Where(n => ReferenceEquals(n.Source, tab.SourceFile)))
                    tab.RefreshNoteFromSourceFile(note.Note);
            try { _refresh(); }
            catch (Exception ex) { failures.Add(ex); }
            // Raised only after the refresh has run, carrying every collected failure.
            if (failures.Count > 0) throw new AggregateException(failures);
        }
    }

    private sealed record SearchNoteReplacement(
        SourceFile Source, NoteInfo Note, string Before, string After);

    /// <summary>
    /// AbsoluteOffset and Length locate the text to replace within the source.
    /// </summary>
    private readonly record struct SearchReplacement(
        SourceFile Source, NoteInfo Note, int AbsoluteOffset, int Length,
        string ReplacementText);


    /// <summary>One editor declaration. Only source tokens covered by
    /// <see cref="ValueTokens" /> may be matched by a replacement.</summary>
    private sealed record SearchDeclaration(
        int SourceLine, MemberInfo Member, string ContextLine,
        IReadOnlyList<Token> ValueTokens, int StartOffset, int EndOffset)
    {
        /// <summary>
        /// The range must lie inside the declaration and overlap a value token, whose end offset is
        /// exclusive. With StartOffset 10, EndOffset 30 and a token 12 to 15, offset 14 length 3
        /// matches, while offset 15 length 2 does not because 15 is not below 15.
        /// </summary>
        public bool Includes(int offset, int length) =>
            offset >= StartOffset && offset + length <= EndOffset
            && ValueTokens.Any(token => offset < token.EndOffset
                && offset + length > token.StartOffset);
    }
}
