/*
 * Provides the undoable actions for a multi-file search-and-replace and for a plugin reference
 * edit, plus small records describing search matches and replacements. SearchReplacementAction
 * holds before and after states for source files, declaration settings and notes, and snapshots
 * each open tab's editor state. ApplyInitial performs the first application and rolls back if it
 * fails. Undo and Redo refuse to run unless the current state still equals the state the action
 * expects. Apply stages sources, applies settings, remaps breakpoints, publishes sources, restores
 * editors, writes notes and refreshes, gathering failures so the later steps still run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Automation;
using OllamaSharp.Models.Chat;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Holds per-file data for one designer type-reference change, keyed by the affected
    /// SourceFile, with snapshot lists for the layouts before and after.
    /// </summary>
    internal sealed class DesignerTypeReferenceChange
    {
        internal Dictionary<SourceFile, ProjectControlTypeIndex> Owners { get; } = new();
        internal Dictionary<SourceFile, string> OriginalLayouts { get; } = new();
        internal List<SourceLayoutSnapshot> Before { get; } = new();
        internal List<SourceLayoutSnapshot> After { get; } = new();
    }
    readonly record struct SearchReplacementTarget(SourceFile Source, NoteInfo Note);
    sealed record SearchNoteReplacement(SourceFile Source, NoteInfo Note, string Before, string After);
    sealed record SearchDeclaration(int SourceLine, MemberInfo Member, string ContextLine, IReadOnlyList<Telsaren.Compiler.Token> ValueTokens, int StartOffset, int EndOffset)
    {
        /// <summary>
        /// True only when the span lies entirely inside StartOffset..EndOffset and overlaps at
        /// least one value token. With StartOffset 10, EndOffset 20 and a token spanning 12 to 15,
        /// offset 11 with length 2 overlaps it and passes, while offset 10 with length 2 ends
        /// exactly at 12 and fails.
        /// </summary>
        public bool Includes(int offset, int length)
            => offset >= StartOffset && offset + length <= EndOffset && ValueTokens.Any(token => offset < token.EndOffset && offset + length > token.StartOffset);
    }
    readonly record struct SearchReplacement(SourceFile Source, NoteInfo Note, int AbsoluteOffset, int Length, string ReplacementText);
    sealed class SearchReplacementAction : ISearchReplacementAction
    {
        readonly IReadOnlyList<DeclarationSourceChange> _sources;
        readonly IReadOnlyList<DeclarationSettingsChange> _settings;
        readonly IReadOnlyList<SearchNoteReplacement> _notes;
        readonly IReadOnlyList<ItemTabViewModel> _tabs;
        readonly Action<bool> _remapBreakpoints;
        readonly Action _refresh;
        readonly Action[] _beforeEditors;
        Action[] _afterEditors;

        public SearchReplacementAction(IReadOnlyList<DeclarationSourceChange> sources, IReadOnlyList<DeclarationSettingsChange> settings,
            IReadOnlyList<SearchNoteReplacement> notes, IReadOnlyList<ItemTabViewModel> tabs, Action<bool> remapBreakpoints, Action refresh)
        {
            _sources = sources; _settings = settings; _notes = notes; _tabs = tabs;
            _remapBreakpoints = remapBreakpoints; _refresh = refresh;
            // Editor state is captured before anything is applied, so Undo can put the editors
            // back as they were before the replacement.
            _beforeEditors = _tabs.Select(t => t.CaptureSearchReplacementEditorState()).ToArray();
            _afterEditors = Array.Empty<Action>();
        }

        internal bool ApplyInitial(out string error)
        {
            try
            {
                Apply(undo: false, first: true);
                // The after-state is taken only once the first application succeeds, so Redo
                // restores the editors as they looked right after the replacement.
                _afterEditors = _tabs.Select(t => t.CaptureSearchReplacementEditorState()).ToArray();
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                var errors = new List<string> { ex.Message };
                // first: true skips the state check, because a partial application will not match
                // either the before or the after state.
                try { Apply(undo: true, first: true); }
                catch (Exception rollbackEx) { errors.Add(rollbackEx.Message); }
                error = "The replacements were rolled back: " + string.Join("; ", errors.Distinct());
                return false;
            }
        }
        public void Undo() => Apply(undo: true);
        public void Redo() => Apply(undo: false);
        /// <summary>
        /// For undo the current state must equal After, and for redo it must equal Before. The
        /// source's own IsDirty is copied into the comparison so that saving a file does not count
        /// as a later edit.
        /// </summary>
        public bool MatchesCurrentState(bool undo)
            => _sources.All(change => change.Source.CaptureAuthoredState() == (undo ? change.After : change.Before) with { IsDirty = change.Source.IsDirty })
               && _notes.All(change => change.Note.Content == (undo ? change.After : change.Before))
               && _settings.All(change => DeclarationSettings.Capture(change.Settings) == (undo ? change.After : change.Before));

        void Apply(bool undo, bool first = false)
        {
            if (!first && !MatchesCurrentState(undo))
                throw new InvalidOperationException("Undo the later source, note or project-setting edits before undoing this replacement.");
            // These pre-change states are snapshotted before staging and handed to
            // PublishAuthoredState afterwards.
            var states = _sources.ToDictionary(c => c.Source, c => c.Source.CaptureAuthoredState());
            foreach (var change in _sources)
            {
                var target = undo ? change.Before : change.After;
                // On undo or redo, a file that is currently clean is staged as dirty, so its
                // reverted content still shows as unsaved.
                if (!first && !change.Source.IsDirty) target = target with { IsDirty = true };
                change.Source.StageAuthoredState(target);
            }
            foreach (var change in _settings) (undo ? change.Before : change.After).Apply(change.Settings);
            _remapBreakpoints(undo);
            var errors = new List<Exception>();
            // Failures are collected rather than thrown, so the remaining sources, editors, notes
            // and the refresh still run. They are then raised together as one AggregateException.
            foreach (var change in _sources)
                try { change.Source.PublishAuthoredState(states[change.Source]); } catch (Exception ex) { errors.Add(ex); }
            foreach (var editor in undo ? _beforeEditors : _afterEditors)
                try { editor(); } catch (Exception ex) { errors.Add(ex); }
            foreach (var change in _notes) change.Note.Content = undo ? change.Before : change.After;
            // A note is refreshed only in a tab whose SourceFile is the very same instance as the
            // note's source.
            foreach (var tab in _tabs)
                foreach (var change in _notes.Where(n => ReferenceEquals(n.Source, tab.SourceFile)))
                    tab.RefreshNoteFromSourceFile(change.Note);
            try { _refresh(); } catch (Exception ex) { errors.Add(ex); }
            if (errors.Count > 0) throw new AggregateException(errors);
        }
    }
    /// <summary>
    /// Delegates undo and redo to the plugin edit and runs the change callback after each one.
    /// </summary>
    sealed class PluginReferenceUndoAction(SolutionPluginEdit edit, Action onChanged) : IUndoAction
    {
        SolutionPluginEdit _edit = edit;
        Action _onChanged = onChanged;
        public void Undo() { _edit.Undo(); _onChanged(); }
        public void Redo() { _edit.Redo(); _onChanged(); }
    }
}
