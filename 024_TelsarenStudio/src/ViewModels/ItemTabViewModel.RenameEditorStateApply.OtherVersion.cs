/*
 * Applies a rename's text edits to each changed document and then brings the rest of the tab in
 * line with it. ApplyDocuments performs the edits once as a single undo group per document, and on
 * later calls replays that group through the document's undo stack. Refresh renames the matching
 * parsed members and reloads the designer and source views. It then stores each document's caret
 * and folding view state, remapped through the edits unless undoing.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Compiler;
using Telsaren.Studio.Editor;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel : ObservableObject
{
    internal sealed partial class RenameEditorState
    {
        internal void ApplyDocuments(bool firstApplication, bool undo)
        {
            // Documents whose Before and After are equal get no edits and no undo step.
            foreach (var change in upv.Where(d => d.Before != d.After))
            {
                if (!firstApplication)
                {
                    // One Undo or Redo reverts or reapplies the whole group recorded on the first
                    // application.
                    if (undo) change.Document.UndoStack.Undo();
                    else change.Document.UndoStack.Redo();
                    continue;
                }

                // The finally block closes the group even if a Replace throws, so the undo stack
                // is never left with an open group.
                change.Document.UndoStack.StartUndoGroup(new object());
                try
                {
                    using (change.Document.RunUpdate())
                    {
                        // Replacing from the last edit backwards keeps earlier offsets valid: with
                        // edits at 10 (3 chars becoming 5) and 40, doing 40 first leaves 10
                        // untouched.
                        foreach (var edit in change.Edits.OrderByDescending(e => e.StartOffset))
                            change.Document.Replace(edit.StartOffset, edit.Length, edit.ReplacementText);
                    }
                }
                finally
                {
                    change.Document.UndoStack.EndUndoGroup();
                }
                change.AfterBoundary = EditorUndoCheckpoint.UndoBoundary(change.Document);
            }
        }

        /// <summary>
        /// Renames the parsed members, reloads the designer and source views, and
        /// remaps each document's caret and folding offsets through the rename edits.
        /// </summary>
        internal void Refresh(bool undo)
        {
            foreach (var (member, before, after) in upw)
            {
                // SingleOrDefault throws if two members share opener line and kind; a member with
                // no match, or no parsed source, is skipped.
                var embedded = upu._parsedSource?.Members.SingleOrDefault(m =>
                    m.OpenerLine == member.OpenerLine && m.Kind == member.Kind);
                if (embedded is null)
                    continue;

                var name = undo ? before : after;
                // The cache is renamed while embedded.Name still holds the old name.
                upu._documentCache.Rename(embedded, embedded.Name, name);
                embedded.Name = name;
            }

            // The selection is kept as indexes; indexes at or past the reloaded control count are
            // dropped.
            var selectedControlIndexes = upu.SelectedDesignerControls
                .Select(c => upu.DesignerControls.IndexOf(c))
                .Where(i => i >= 0)
                .ToArray();
            if (upu.IsDesignerLayoutFile)
            {
                upu.LoadDesignerLayout();
                upu.SetSelection(selectedControlIndexes.Where(i => i < upu.DesignerControls.Count).Select(i => upu.DesignerControls[i]).ToArray());
            }

            upu._webDesigner?.Load();
            upu._mobileDesigner?.Load();
            upu.ReloadFromSourceFile();

            foreach (var change in upv)
            {
                if (change.ViewState is { } state)
                {
                    // An offset inside an edit maps to its new start plus the distance, capped at
                    // the replacement length: for edit 10–15 replaced by "ab", 13 maps to
                    // Map(10)+2.
                    int Map(int offset)
                    {
                        var map = new SourceEditOffsetMap(change.Edits);
                        var containing = change.Edits.FirstOrDefault(e =>
                            e.StartOffset <= offset && offset < e.EndOffset);
                        if (containing is not null)
                        {
                            return map.Map("body", containing.StartOffset) +
                                   Math.Min(offset - containing.StartOffset, containing.ReplacementText.Length);
                        }
                        return map.Map("body", offset);
                    }
                    // When undoing, the saved state is stored unchanged.
                    var viewState = undo
                        ? state
                        : state with
                        {
                            CaretOffset = Map(state.CaretOffset),
                            CollapsedFoldingStartOffsets = state.CollapsedFoldingStartOffsets.Select(Map).ToArray(),
                        };
                    upu._documentCache.TrySaveViewState(change.Document, viewState);
                }
            }
            upu.NotifyTabHeaderChanged();
            // These flags are still set when Refresh returns.
            upu._suppressEditorSync = true;
            upu._suppressSourceChanged = true;
        }
    }
}
