/*
 * Resolves a file name to exactly one document in the current solution snapshot, reads its text
 * through the automation service, and returns either a read record or a tool error, never both. An
 * optional guard pins the read to an expected document id and version. The solution revision is
 * checked before and after the read, so text read from a solution that changed in between is
 * rejected instead of returned.
 */
using System;
using System.Linq;
using System.Threading;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.Automation;

namespace Telsaren.Studio.Services
{
    public partial class AiToolProvider
    {
        private async System.Threading.Tasks.Task<(AutomationDocumentRead, ChatToolResult)> ReadDocument(
            string fileName,
            bool missingFileHint,
            CancellationToken ct,
            SourceEditGuard? guard = null)
        {
            // The guard is checked before any solution access: its document id must parse as a
            // GUID and its version must be zero or more.
            if (guard != null)
            {
                SourceEditGuard candidate = guard.Value;
                if (!Guid.TryParse(candidate.DocumentId, out _) || candidate.Version < 0)
                    return (null, ToolInvalidArguments("Copy the document identity and version from a source read.", "invalid_source_guard"));
            }
            (AutomationSolutionSnapshot root, ChatToolResult error) = await GetSolutionSnapshot(ct);
            if (error != null)
                return (null, error);

            AutomationDocumentSnapshot[] matches = FindDocuments(root, fileName);
            // Two or more matches give an ambiguity error, so the SingleOrDefault below sees zero
            // or one match and cannot throw.
            if (matches.Length > 1)
                return (null, AmbiguousSource(root, fileName, matches));
            AutomationDocumentSnapshot document = matches.SingleOrDefault();
            if (document == null)
            {
                // The hint about creating a file is added only when the caller asks for it and
                // write tools are allowed in this scope.
                string notFound = missingFileHint && _allowWriteToolsInExecutionScope
                    ? $"File '{fileName}' not found. Use CreateSourceFile with an analogous placementReference or an explicit location to add a new class, module, interface, or enum file."
                    : $"File '{fileName}' not found.";
                return (null, ToolNotFound(notFound, "source_not_found"));
            }
            var read = await _automation.GetDocumentTextAsync(new DocumentGetTextParameters(document.Id), ct);
            if (!read.IsSuccess)
                return (null, FromAutomationFailure<DocumentGetTextResult>(read));
            // A revision reported by the read that differs from the snapshot's means the solution
            // changed between the snapshot and the text read.
            if (read.CurrentSolutionRevision is long solutionRevision && solutionRevision != root.SolutionRevision)
                return (null, SourceContextChanged());

            AutomationDocumentSnapshot current = read.Result.Document;
            // The id comparison ignores case; any id or version mismatch against the guard is
            // reported as a context change.
            if (guard is SourceEditGuard expected &&
                (!current.Id.Equals(expected.DocumentId, StringComparison.OrdinalIgnoreCase) ||
                 current.DocumentVersion != expected.Version))
                return (null, SourceContextChanged());
            // The returned snapshot carries the revision the read reported, or the original
            // revision when the read reported none.
            AutomationSolutionSnapshot snapshot = root with
            {
                SolutionRevision = read.CurrentSolutionRevision ?? root.SolutionRevision
            };
            return (new AutomationDocumentRead(snapshot, current, read.Result.Text), null);
        }
    }
}
