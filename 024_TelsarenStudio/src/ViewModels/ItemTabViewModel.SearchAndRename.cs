/*
 * Turns a checked rename of the whole source (the renamed text plus token edits against the full
 * source) into edits for each cached member editor document. It reparses the renamed text and
 * pairs old and new members by opener line and kind, recording each member whose name changed. For
 * every cached document it checks that the live text still equals the current body. It then moves
 * each source edit's offset into that body and confirms that applying the moved edits gives
 * exactly the renamed body. Any mismatch throws before a document change is built, so the returned
 * state holds only verified edits and each document's saved view state.
 */
using Telsaren.Studio.Models;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using System.Linq;
using System.Collections.Generic;
using Telsaren.Compiler;
using Telsaren.Studio.Services.Automation;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel : ObservableObject
{
    /// <summary>
    /// Maps a checked whole-source rename onto the live member documents. Every cached editor
    /// document must still match its member body, and every mapped token edit must reproduce the
    /// renamed body exactly; otherwise the rename is rejected before any document changes.
    /// </summary>
    internal RenameEditorState PrepareRenameEditorState(string afterCode, IReadOnlyList<DiagnosticSourceEdit> edits)
    {
        var renamedSource = _parser.Parse(afterCode)
            ?? throw new InvalidOperationException("The renamed source cannot be parsed by the member editor.");
        var currentMembers = _parsedSource?.Members ?? new List<MemberInfo>();
        var cachedDocuments = CaptureCachedMemberDocuments(currentMembers);
        var documentChanges = new List<RenameDocumentChange>();
        var renamedMembers = new List<(MemberInfo Member, string OldName, string NewName)>();

        foreach (var member in currentMembers)
        {
            // SingleOrDefault also throws if two renamed members share this opener line and kind,
            // so pairing needs a one-to-one match.
            var renamedMember = renamedSource.Members.SingleOrDefault(m => m.OpenerLine == member.OpenerLine && m.Kind == member.Kind)
                ?? throw new InvalidOperationException("A renamed member cannot be mapped to its existing editor document.");
            if (member.Name != renamedMember.Name)
                renamedMembers.Add((member, member.Name, renamedMember.Name));
        }

        foreach (var entry in cachedDocuments)
        {
            // Single throws when no renamed member, or more than one, has this opener line and
            // kind.
            var renamedMember = renamedSource.Members.Single(m => m.OpenerLine == entry.Member.OpenerLine && m.Kind == entry.Member.Kind);
            var beforeBody = GetMemberEditorBody(entry.Member, entry.Accessor);
            var afterBody = GetMemberEditorBody(renamedMember, entry.Accessor);
            if (entry.Document.Text != beforeBody)
                throw new InvalidOperationException("A member has unsynchronised editor text. Finish the current edit and try again.");

            // A computed property accessor has its own body start line, so line arithmetic below
            // must use the getter or setter start rather than the member's.
            var bodyStartLine = entry.Member is ComputedPropertyMemberInfo computedProperty && entry.Accessor is { } accessor
                ? accessor == ComputedPropertyAccessorKind.Getter ? computedProperty.GetterBodyStartLine : computedProperty.SetterBodyStartLine
                : entry.Member.GetBodyStartLine();

            var memberEdits = new List<DiagnosticSourceEdit>();
            foreach (var edit in edits)
            {
                var (sourceLine, sourceColumn) = AutomationTextCoordinates.GetLineAndColumn(SourceFile.Code, edit.StartOffset);
                var bodyLine = sourceLine - bodyStartLine + 1;
                // An edit whose line falls outside this body's lines is left out of this
                // document's edits.
                if (AutomationTextCoordinates.TryGetLineBounds(beforeBody, bodyLine, out var bodyLineStart, out var bodyLineLength) &&
                    AutomationTextCoordinates.TryGetLineBounds(SourceFile.Code, sourceLine, out var sourceLineStart, out var sourceLineLength))
                {
                    var sourceLineText = SourceFile.Code.Substring(sourceLineStart, sourceLineLength);
                    var bodyLineText = beforeBody.Substring(bodyLineStart, bodyLineLength);
                    // Member bodies are re-indented in the editor, so shift by the indentation difference.
                    var bodyOffset = bodyLineStart + sourceColumn
                        + GetLeadingWhitespace(bodyLineText).Length - GetLeadingWhitespace(sourceLineText).Length;
                    // Example: column 12, body line indented 4, source line indented 8 gives
                    // bodyLineStart + 8. The target text at that offset must equal the edit's
                    // expected text.
                    if (bodyOffset < 0 || bodyOffset + edit.Length > beforeBody.Length ||
                        beforeBody.Substring(bodyOffset, edit.Length) != edit.ExpectedText)
                    {
                        throw new InvalidOperationException("A rename token cannot be mapped to its live member document.");
                    }

                    // The stored offset is relative to the body text, not the full source.
                    memberEdits.Add(new DiagnosticSourceEdit("body", bodyOffset, edit.Length, edit.ReplacementText, edit.ExpectedText, null));
                }
            }

            if (memberEdits.Count > 0)
            {
                // The edited body is compared with the body taken from the reparsed source, so the
                // two rename paths must agree.
                var applied = SourceTextEditApplier.Apply("body", beforeBody, memberEdits, null, false);
                if (!applied.Success || applied.Text != afterBody)
                    throw new InvalidOperationException("The member-document rename does not match the checked source edits.");
            }
            else if (beforeBody != afterBody)
            {
                // An unchanged body with no edits still yields a document change below, with an
                // empty edit list.
                throw new InvalidOperationException("A changed member body has no exact editor edit mapping.");
            }

            documentChanges.Add(new RenameDocumentChange(
                entry.Document,
                beforeBody,
                afterBody,
                memberEdits,
                _documentCache.TryGetViewState(entry.Document)));
        }

        return new RenameEditorState(this, documentChanges, renamedMembers);
    }
}
