/*
 * Applies and reverts a rename across the tab's cached member editor documents and its authored
 * source. SynchroniseDocument writes one member document's text back into its member model. It
 * then splices that text into the source between the body's start line and closer line.
 * ApplyDocuments replays the recorded edits on each changed document as one undo group the first
 * time, and on later calls steps each document's undo stack instead. Refresh then re-applies names
 * to the parsed members, reloads the designers and the source, and stores remapped editor view
 * states.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using Telsaren.Compiler;
using AvaloniaEdit.Document;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel : ObservableObject
{
    internal sealed partial class RenameEditorState
    {
        internal void SynchroniseDocument(TextDocument document, (string Old, string New) baseline)
        {
            // The cached entry is found by reference identity with the document, and
            // SingleOrDefault throws if more than one entry holds it.
            var entry = _tab.CaptureCachedMemberDocuments(_tab._parsedSource?.Members ?? new List<MemberInfo>())
                .SingleOrDefault(entry => ReferenceEquals(entry.Document, document));
            if (entry is null) throw new InvalidOperationException("The member document is no longer part of this source.");
            var member = entry.Member;
            // These are line numbers, which TryGetLineStartOffset turns into character offsets
            // further down.
            var bodyStart = member.GetBodyStartLine();
            var bodyEnd = member.CloserLine;
            // When a computed property is edited through a single accessor, only that accessor's
            // line span and body are replaced.
            if (member is ComputedPropertyMemberInfo computed && entry.Accessor is { } accessor)
            {
                bodyStart = accessor == ComputedPropertyAccessorKind.Getter ? computed.GetterBodyStartLine : computed.SetterBodyStartLine;
                bodyEnd = accessor == ComputedPropertyAccessorKind.Getter ? computed.GetterCloserLine : computed.SetterCloserLine;
                SetComputedAccessorBody(computed, accessor, document.Text);
            }
            else
            {
                member.Body = document.Text;
            }
            var source = _tab.SourceFile.Code;
            if (!TryGetLineStartOffset(source, bodyStart, out var start) || !TryGetLineStartOffset(source, bodyEnd, out var end))
                throw new InvalidOperationException("The member body no longer maps to authored source.");

            // If the document still equals baseline.Old, the baseline's New text is used. An empty
            // document removes the body lines. Otherwise a line break is appended, CRLF if the
            // source contains any, because the replaced span ends at the start of the closer line.
            var body = document.Text == baseline.Old ? baseline.New
                : document.Text.Length == 0 ? ""
                : document.Text + (source.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n");
            _tab.ApplyUpdatedSourceCode(source[..start] + body + source[end..], null);
        }

        internal void ApplyDocuments(bool firstApplication, bool undo)
        {
            // Documents whose Before equals After are skipped.
            foreach (var d in _documents.Where(d => d.Before != d.After))
            {
                if (!firstApplication)
                {
                    // Later applications rely on the undo group recorded the first time.
                    if (undo) d.Document.UndoStack.Undo(); else d.Document.UndoStack.Redo();
                    continue;
                }
                d.Document.UndoStack.StartUndoGroup(new object());
                try
                {
                    using var update = d.Document.RunUpdate();
                    // Edits are applied from the highest start offset down so earlier offsets stay
                    // valid. With edits at 10 and 40, replacing at 40 first leaves offset 10
                    // unchanged.
                    foreach (var e in d.Edits.OrderByDescending(e => e.StartOffset))
                        d.Document.Replace(e.StartOffset, e.Length, e.ReplacementText);
                }
                finally { d.Document.UndoStack.EndUndoGroup(); }
                d.AfterBoundary = EditorUndoCheckpoint.UndoBoundary(d.Document);
            }
        }

        internal void Refresh(bool undo)
        {
            foreach (var (member, oldName, newName) in _memberRenames)
            {
                // Members are matched by opener line and kind rather than by name, since the name
                // is what changed; a member that is not found is skipped.
                var source = _tab._parsedSource?.Members.SingleOrDefault(m => m.OpenerLine == member.OpenerLine && m.Kind == member.Kind);
                if (source == null) continue;
                var name = undo ? oldName : newName;
                _tab._documentCache.Rename(source, source.Name, name);
                source.Name = name;
            }
            // The selection is kept as indices because LoadDesignerLayout rebuilds the controls,
            // and indices past the new count are dropped.
            var selected = _tab.SelectedDesignerControls
                .Select(c => _tab.DesignerControls.IndexOf(c)).Where(i => i >= 0).ToArray();
            if (_tab.IsDesignerLayoutFile)
            {
                _tab.LoadDesignerLayout();
                _tab.SetSelection(selected.Where(i => i < _tab.DesignerControls.Count).Select(i => _tab.DesignerControls[i]).ToArray());
            }
            _tab._webDesigner?.Load();
            _tab._mobileDesigner?.Load();
            _tab.ReloadFromSourceFile();
            foreach (var change in _documents)
            {
                if (change.ViewState is { } state)
                {
                    var map = new SourceEditOffsetMap(change.Edits);
                    // An offset inside an edited range maps to the mapped edit start plus its
                    // distance into the range, clamped to the replacement length. For an edit at 5
                    // of length 6 replaced by "ab", offset 9 becomes Map(5)+2.
                    int Map(int offset)
                    {
                        var edit = change.Edits.FirstOrDefault(e => e.StartOffset <= offset && offset < e.EndOffset);
                        if (edit == null) return map.Map("body", offset);
                        return map.Map("body", edit.StartOffset) + Math.Min(offset - edit.StartOffset, edit.ReplacementText.Length);
                    }
                    // On undo the saved state is restored as it is, while on redo the caret and
                    // folding offsets are mapped through the edits.
                    var restored = undo ? state : state with
                    {
                        CaretOffset = Map(state.CaretOffset),
                        CollapsedFoldingStartOffsets = state.CollapsedFoldingStartOffsets.Select(Map).ToArray()
                    };
                    _tab._documentCache.TrySaveViewState(change.Document, restored);
                }
            }
            _tab.NotifyTabHeaderChanged();
            _tab._suppressEditorSync = _tab._suppressSourceChanged = true;
        }
    }
}
