/*
 * Prepares the editor side of a source rename and applies undoable typography changes to designer
 * controls. PrepareRenameEditorState matches each member of the current parse to the renamed parse
 * by opener line and kind. It then moves each file-level edit into offsets inside each cached
 * member editor document and checks that applying them gives exactly the renamed body. The
 * typography methods snapshot each control's values and explicit-property flags, apply the change,
 * and hand a restore delegate and a reapply delegate to PushPropertyUndoAction. RefreshMembers is
 * skipped on the first application but called by both delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Automation;
using AvaloniaEdit.Document;

namespace Telsaren.Studio.ViewModels
{
    public partial class ItemTabViewModel : ObservableObject
    {
        /// <summary>
        /// Builds the before and after text, local edits and saved view state for each cached
        /// member document, plus the list of renamed members. Any mismatch throws
        /// InvalidOperationException instead of returning a partial state.
        /// </summary>
        internal RenameEditorState PrepareRenameEditorState(string afterCode, IReadOnlyList<Telsaren.Compiler.DiagnosticSourceEdit> edits)
        {
            var afterSource = _parser.Parse(afterCode) ?? throw new InvalidOperationException("The renamed source cannot be parsed by the member editor.");
            // When nothing has been parsed yet, the member list is empty and no renamed names are
            // recorded.
            var currentMembers = _parsedSource?.Members ?? [];
            var documents = CaptureCachedMemberDocuments(currentMembers);
            var changes = new List<RenameDocumentChange>();
            var memberNames = new List<(MemberInfo Member, string OldName, string NewName)>();

            foreach (var currentMember in currentMembers)
            {
                // Members are matched by opener line and kind, not by name, because the name is
                // what the rename changes. SingleOrDefault also throws if two renamed members
                // share that line and kind.
                var afterMember = afterSource.Members.SingleOrDefault(member => member.OpenerLine == currentMember.OpenerLine && member.Kind == currentMember.Kind)
                    ?? throw new InvalidOperationException("A renamed member cannot be mapped to its existing editor document.");
                if (currentMember.Name != afterMember.Name)
                {
                    memberNames.Add((currentMember, currentMember.Name, afterMember.Name));
                }
            }

            foreach (var entry in documents)
            {
                var afterMember = afterSource.Members.Single(member => member.OpenerLine == entry.Member.OpenerLine && member.Kind == entry.Member.Kind);
                var beforeDocument = GetMemberEditorBody(entry.Member, entry.Accessor);
                var afterDocument = GetMemberEditorBody(afterMember, entry.Accessor);
                // A document whose text differs from the body derived from the current source
                // holds unsynchronised typing, and offsets computed from the file would not line
                // up with it.
                if (entry.Document.Text != beforeDocument)
                {
                    throw new InvalidOperationException("A member has unsynchronised editor text. Finish the current edit and try again.");
                }
                var rebaseToLine = entry.Member is ComputedPropertyMemberInfo accessorMember && entry.Accessor.HasValue
                    ? (entry.Accessor.Value == ComputedPropertyAccessorKind.Getter ? accessorMember.GetterBodyStartLine : accessorMember.SetterBodyStartLine)
                    : entry.Member.GetBodyStartLine();
                var localEdits = new List<DiagnosticSourceEdit>();
                foreach (var edit in edits)
                {
                    var (lineNumber, columnIndex) = AutomationTextCoordinates.GetLineAndColumn(SourceFile.Code, edit.StartOffset);
                    var localLine = lineNumber - rebaseToLine + 1;
                    if (!AutomationTextCoordinates.TryGetLineBounds(beforeDocument, localLine, out var start, out var length)
                        || !AutomationTextCoordinates.TryGetLineBounds(SourceFile.Code, lineNumber, out var currentStart, out var currentLength))
                    {
                        // An edit whose line falls outside this document lies elsewhere in the
                        // file and is skipped for this document.
                        continue;
                    }

                    var currentLine = SourceFile.Code.Substring(currentStart, currentLength);
                    var sourceLine = beforeDocument.Substring(start, length);
                    // The file column (1-based) is shifted by the difference in indentation between
                    // the document line and the file line. For example, file column 10, file indent 8
                    // and document indent 4 give offset 5 within the line, which is added to the
                    // line's start.
                    var localColumn = start + columnIndex - 1 + GetLeadingWhitespace(sourceLine).Length - GetLeadingWhitespace(currentLine).Length;
                    // The mapped range must lie inside the document and hold exactly the token the
                    // edit expects to replace, or the rename cannot be applied to the live text.
                    if (localColumn < 0 || localColumn + edit.Length > beforeDocument.Length
                        || beforeDocument.Substring(localColumn, edit.Length) != edit.ExpectedText)
                    {
                        throw new InvalidOperationException("A rename token cannot be mapped to its live member document.");
                    }

                    // The edit keeps its length, replacement and expected text; only its offset is
                    // rebased into the body.
                    localEdits.Add(new DiagnosticSourceEdit("body", localColumn, edit.Length, edit.ReplacementText, edit.ExpectedText));
                }

                if (localEdits.Count > 0)
                {
                    var result = SourceTextEditApplier.Apply("body", beforeDocument, localEdits);
                    // Applying the local edits must reproduce the body that the renamed source
                    // yields, so editor text and file text stay identical.
                    if (!result.Success || result.Text != afterDocument)
                    {
                        throw new InvalidOperationException("The member-document rename does not match the checked source edits.");
                    }
                }
                else if (beforeDocument != afterDocument)
                {
                    // With no mapped edits the body must be unchanged, since there is no edit that
                    // could bring the document to its new text.
                    throw new InvalidOperationException("A changed member body has no exact editor edit mapping.");
                }

                // The document cache's view state is stored with each change alongside its before
                // and after text.
                changes.Add(new RenameDocumentChange(entry.Document, beforeDocument, afterDocument, localEdits, _documentCache.TryGetViewState(entry.Document)));
            }

            return new RenameEditorState(this, changes, memberNames);
        }

        /// <summary>
        /// Writes one typography value to every given control through the write delegate, using
        /// read and IsPropertySet to snapshot what undo must restore.
        /// </summary>
        internal void ChangeDesignerTypography<T>(
            IReadOnlyList<DesignerControlViewModel> controls,
            string property,
            Func<DesignerControlViewModel, T> read,
            Action<DesignerControlViewModel, T> write,
            T value)
        {
            // The snapshot must be taken before writing, since write overwrites the value that
            // read would return.
            var before = controls.Select(control => (control, previous: read(control), set: control.IsPropertySet(property))).ToArray();
            ApplyValue(false);
            // When every control already had this value and none had the property explicitly set,
            // no undo entry is pushed.
            if (before.All(x => EqualityComparer<T>.Default.Equals(x.previous, value) && !x.set))
            {
                return;
            }
            // The restore delegate writes back each previous value where the property had been set
            // explicitly, and otherwise clears the explicit flag without writing. The reapply
            // delegate writes value again with a member refresh.
            PushPropertyUndoAction(() =>
            {
                foreach (var item in before)
                {
                    if (item.set)
                    {
                        write(item.control, item.previous);
                    }
                    else
                    {
                        item.control.ClearExplicitDesignerProperty(property);
                    }
                    item.control.NotifyTypographyPropertiesChanged();
                    // RefreshMembers runs once per control inside the loop, not once per batch.
                    RefreshMembers();
                }
            }, () => ApplyValue(true));

            // refreshMembers is false on the initial application and true when the change is
            // reapplied.
            void ApplyValue(bool refreshMembers)
            {
                foreach (var item in before)
                {
                    write(item.control, value);
                    item.control.NotifyTypographyPropertiesChanged();
                    if (refreshMembers)
                    {
                        RefreshMembers();
                    }
                }
            }
        }

        internal void ResetDesignerChartTypography(IReadOnlyList<DesignerControlViewModel> controls)
        {
            // These four names are the explicit-property flags captured and restored per control.
            var properties = new[] { "ChartTitleFontName", "ChartTitleFontSize", "ChartLegendFontName", "ChartLegendFontSize" };
            var before = controls.Select(control => (control, title: control.ChartTitleFontName, titleSize: control.ChartTitleFontSize, legend: control.ChartLegendFontName, legendSize: control.ChartLegendFontSize, set: properties.Where(control.IsPropertySet).ToHashSet())).ToArray();
            // Skips both the reset and the undo entry when no flag is set and every control
            // already has empty font names, title size 15 and legend size 11.
            if (before.All(x => x.set.Count == 0 && x.title == "" && x.titleSize == 15 && x.legend == "" && x.legendSize == 11)) return;
            // Unlike ChangeDesignerTypography, the no-op check here runs before anything is
            // written.
            ResetAll(false);
            PushPropertyUndoAction(() =>
            {
                foreach (var item in before)
                {
                    item.control.ChartTitleFontName = item.title; item.control.ChartTitleFontSize = item.titleSize; item.control.ChartLegendFontName = item.legend; item.control.ChartLegendFontSize = item.legendSize;
                    // Restoring flags as well as values makes a property that was explicit before
                    // the reset explicit again and leaves the others cleared.
                    foreach (var property in properties) { if (item.set.Contains(property)) item.control.MarkExplicitDesignerProperty(property); else item.control.ClearExplicitDesignerProperty(property); }
                    item.control.NotifyTypographyPropertiesChanged(); RefreshMembers();
                }
            }, () => ResetAll(true));

            void ResetAll(bool refreshMembers)
            {
                // Each control is reset through the single-control overload of
                // ResetDesignerChartTypography.
                foreach (var item in before) { ResetDesignerChartTypography(item.control); item.control.NotifyTypographyPropertiesChanged(); if (refreshMembers) RefreshMembers(); }
            }
        }

        internal void ResetDesignerTypography(IReadOnlyList<DesignerControlViewModel> controls)
        {
            // TabFontSize is tracked only as an explicit flag; the value snapshot holds size,
            // name, bold and italic.
            var properties = new[] { "FontSize", "TabFontSize", "FontName", "Bold", "Italic" };
            var before = controls.Select(control => (control, size: control.FontSize, family: control.FontName, bold: control.Bold, italic: control.Italic, setValues: properties.Where(control.IsPropertySet).ToHashSet())).ToArray();
            // The defaults checked are size 13, an empty font name, not bold, not italic, and no
            // explicit flags on any control.
            if (before.All(x => x.setValues.Count == 0 && x.size == 13 && x.family == "" && !x.bold && !x.italic))
            {
                return;
            }

            ResetAll(false);
            PushPropertyUndoAction(() =>
            {
                foreach (var item in before)
                {
                    item.control.FontSize = item.size;
                    item.control.FontName = item.family;
                    item.control.Bold = item.bold;
                    item.control.Italic = item.italic;
                    foreach (var property in properties)
                    {
                        if (item.setValues.Contains(property))
                        {
                            item.control.MarkExplicitDesignerProperty(property);
                        }
                        else
                        {
                            item.control.ClearExplicitDesignerProperty(property);
                        }
                    }
                    item.control.NotifyTypographyPropertiesChanged();
                    RefreshMembers();
                }
            }, () => ResetAll(true));

            void ResetAll(bool refreshMembers)
            {
                foreach (var item in before)
                {
                    // The single-control overload of ResetDesignerTypography performs the actual
                    // reset.
                    ResetDesignerTypography(item.control);
                    item.control.NotifyTypographyPropertiesChanged();
                    if (refreshMembers)
                    {
                        RefreshMembers();
                    }
                }
            }
        }
    }
}
