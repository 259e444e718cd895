/*
 * Locates, describes and edits source documents in an automation solution snapshot, and turns
 * diagnostics and automation failures into chat tool results. Documents live either in the
 * solution's shared set or inside a project. A document's scope is that shared set or its own
 * project, and dotted names are built by following ParentModuleId links within that scope. A
 * reference matches a document by id, bare name or dotted name. Placement text combines scope,
 * parent module and folder, and is used to tell apart ambiguous matches.
 */
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.Automation;
using System.Collections.Immutable;
using System.Text;

namespace Telsaren.Studio.Services;

public partial class AiToolProvider
{
    /// <summary>
    /// Lazily yields shared documents first, then each project's documents in project order; a null
    /// solution yields nothing.
    /// </summary>
    private IEnumerable<AutomationDocumentSnapshot> GetDocumentsInFocus(AutomationSolutionSnapshot? solution)
    {
        if (solution is null)
        {
            yield break;
        }

        foreach (var document in solution.SharedDocuments)
        {
            yield return document;
        }

        foreach (var project in solution.Projects)
        {
            foreach (var document in project.Documents)
            {
                yield return document;
            }
        }
    }

    /// <summary>
    /// Each candidate is matched against its own scope, so a dotted name resolves only among its
    /// siblings. The scope array is rebuilt for every document, and all matches are returned, so
    /// ambiguity is left for the caller to judge.
    /// </summary>
    private AutomationDocumentSnapshot[] FindDocuments(AutomationSolutionSnapshot solution, string reference) =>
        GetDocumentsInFocus(solution)
            .Where(document => MatchesDocumentReference(
                document,
                GetDocumentsInDocumentScope(solution, document).ToArray(),
                reference))
            .ToArray();

    /// <summary>
    /// The reference is trimmed and compared case-insensitively, so " calendar " matches a document
    /// named "Calendar". The dotted name is only built when the id and bare-name checks both fail.
    /// </summary>
    private static bool MatchesDocumentReference(
        AutomationDocumentSnapshot document,
        IReadOnlyCollection<AutomationDocumentSnapshot> scope,
        string reference) =>
        document.Id.Equals(reference.Trim(), StringComparison.OrdinalIgnoreCase)
        || document.Name.Equals(reference.Trim(), StringComparison.OrdinalIgnoreCase)
        || GetQualifiedDocumentName(document, scope).Equals(
            reference.Trim(),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists every match as "documentId=… (placement)" separated by "; " under the code
    /// "ambiguous_source", so the assistant can retry with an exact id.
    /// </summary>
    private static ChatToolResult AmbiguousSource(
        AutomationSolutionSnapshot solution,
        string reference,
        IEnumerable<AutomationDocumentSnapshot> matches) =>
        ToolInvalidArguments(
            $"Source reference '{reference}' is ambiguous. Copy the intended documentId: " +
            string.Join("; ", matches.Select(d => $"documentId={d.Id} ({DescribeDocumentPlacement(solution, d)})")),
            "ambiguous_source");

    /// <summary>
    /// Sends the snapshot's DocumentVersion with the new text, so the request is tied to the
    /// version that was read.
    /// </summary>
    private Task<AutomationOperationResult<DocumentReplaceTextResult>> ReplaceDocumentText(
        AutomationDocumentSnapshot document,
        string text,
        CancellationToken ct) =>
        _automation.ReplaceDocumentTextAsync(
            new DocumentReplaceTextParameters(document.Id, document.DocumentVersion, text),
            ct);

    private async Task<ChatToolResult> FormatDiagnostics(
        AutomationSolutionSnapshot solution,
        IEnumerable<AutomationDiagnostic> diagnostics,
        CancellationToken ct,
        bool errorsOnly = false)
    {
        // Materialized once because the sequence is counted twice and then enumerated again.
        var values = diagnostics.ToArray();
        // An empty input reports success even when only errors were requested.
        if (values.Length == 0) return ChatToolResult.Succeeded("No errors or warnings.");
        // Both counts are taken before any filtering, so the errors-only summary still reports
        // warnings.
        int errorCount = values.Count(item => item.Severity == AutomationDiagnosticSeverity.Error);
        int warningCount = values.Count(item => item.Severity == AutomationDiagnosticSeverity.Warning);
        if (errorsOnly)
        {
            // With no errors only a summary is returned; for example, one warning gives "0 errors,
            // 1 warning." followed by the hint to fetch details.
            if (errorCount == 0)
                return ChatToolResult.Succeeded($"Compilation succeeded: 0 errors, {warningCount:N0} {(warningCount == 1 ? "warning" : "warnings")}. {(warningCount > 0 ? "Warning details were omitted; use GetErrorsAndWarnings only if they are relevant." : "")}");
            // Warnings are dropped from the detailed list, although they stay in the header count.
            values = values.Where(item => item.Severity == AutomationDiagnosticSeverity.Error).ToArray();
        }
        // Ids are keyed case-insensitively, and ToDictionary throws if two documents share an id
        // that differs only in case.
        var documents = solution.SharedDocuments.Concat(solution.Projects.SelectMany(project => project.Documents)).ToDictionary(document => document.Id, StringComparer.OrdinalIgnoreCase);
        // Each document's text is fetched at most once per call, however many diagnostics point
        // into it.
        var textByDocument = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        foreach (var diagnostic in values)
        {
            string phase = FormatDiagnosticPhase(diagnostic.Code);
            // Diagnostics with no document id, or with an id absent from the snapshot, are printed
            // without a name or line.
            if (diagnostic.DocumentId is null || !documents.TryGetValue(diagnostic.DocumentId, out var document))
            {
                sb.AppendLine($"[{phase}] {diagnostic.Message}");
                continue;
            }
            if (!textByDocument.TryGetValue(document.Id, out var text))
            {
                var response = await _automation.GetDocumentTextAsync(new DocumentGetTextParameters(document.Id, null), ct);
                // A single failed text fetch abandons all output gathered so far and returns the
                // mapped failure.
                if (!response.IsSuccess) return FromAutomationFailure(response);
                text = response.Result.Text;
                textByDocument.Add(document.Id, text);
            }
            if (diagnostic.Range is { } range)
            {
                // Only the line of the range's start offset is shown; the column is discarded.
                int line = AutomationTextCoordinates.GetLineAndColumn(text, range.Start).Line;
                sb.AppendLine($"[{phase}] {document.Name} Line {line}: {diagnostic.Message}");
            }
            else
            {
                sb.AppendLine($"[{phase}] {document.Name}: {diagnostic.Message}");
            }
        }
        if (errorsOnly)
            sb.Insert(0, $"Compilation failed: {errorCount:N0} {(errorCount == 1 ? "error" : "errors")}, {warningCount:N0} {(warningCount == 1 ? "warning" : "warnings")}.\n");
        // TrimEnd drops the newline left by the last AppendLine.
        return ChatToolResult.Succeeded(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Splits the code on '_' and '-', drops empty pieces and capitalizes each piece's first
    /// letter: "parse_error" gives "Parse Error" and "type--check" gives "Type Check". A blank or
    /// null code gives "Diagnostic".
    /// </summary>
    private static string FormatDiagnosticPhase(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return "Diagnostic";
        }
        return string.Join(' ', code
            .Split(['_', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
    }

    // The identifier-shaped run containing `offset`, or "" when the
    // caret isn't on a word -- whitespace, punctuation. A caret sitting just past a word's end still selects
    // that word.
    private static string GetWordAtOffset(string text, int offset)
    {
        if (text.Length is 0) return "";
        offset = Math.Clamp(offset, 0, text.Length);
        int start = offset;
        // Steps back one place when the caret is at the end, or when it is on a non-identifier
        // character right after one. In "foo bar", offset 3 (the space) moves to 2 and yields
        // "foo", and offset 7 yields "bar".
        if (start == text.Length || (start > 0 && !IsIdentifierCharacter(text[start]) && IsIdentifierCharacter(text[start - 1])))
            start--;
        // After that step, a caret still off any identifier character yields "".
        if (!IsIdentifierCharacter(text[start])) return "";
        // The end is set one past start, then both bounds grow outward over identifier characters.
        int end = start + 1;
        while (start > 0 && IsIdentifierCharacter(text[start - 1])) start--;
        while (end < text.Length && IsIdentifierCharacter(text[end])) end++;
        return text[start..end];
    }

    // The start of the identifier-shaped run `offset` is inside. A caret just past a
    // run's end resolves to that run.
    private static int GetWordStartOffset(string text, int offset)
    {
        if (text.Length is 0) return 0;
        offset = Math.Clamp(offset, 0, text.Length);
        // Uses the same step-back rule as GetWordAtOffset but never checks the result. In "a  b",
        // offset 2 returns 2. In "foo.bar", offset 5 returns 4.
        if (offset == text.Length || offset > 0 && !IsIdentifierCharacter(text[offset]) && IsIdentifierCharacter(text[offset - 1]))
            offset--;
        while (offset > 0 && IsIdentifierCharacter(text[offset - 1])) offset--;
        return offset;
    }

    /// <summary>
    /// Unicode letters and digits plus underscore; characters such as '$' or '-' end a word.
    /// </summary>
    private static bool IsIdentifierCharacter(char character) =>
        char.IsLetterOrDigit(character) || character == '_';

    // Maps a typed automation failure to the ChatToolResult the coding assistant uses.
    private static ChatToolResult FromAutomationFailure<TResult>(AutomationOperationResult<TResult> response)
    {
        // Callers must check IsSuccess first; passing a success throws.
        if (response.IsSuccess)
        {
            throw new InvalidOperationException("A successful automation result is not a tool failure.");
        }
        // Any other status string, including "conflict", maps to Failed.
        var status = response.Status switch
        {
            "invalid_arguments" => ChatToolResultStatus.InvalidArguments,
            "permission_denied" => ChatToolResultStatus.Denied,
            "not_found" => ChatToolResultStatus.NotFound,
            "cancelled" => ChatToolResultStatus.Cancelled,
            "timed_out" => ChatToolResultStatus.TimedOut,
            _ => ChatToolResultStatus.Failed
        };
        // This recovery hint is attached only to the "conflict" status.
        const string conflictRecovery = "The Studio state changed after the AI assistant read it. Read the current source, review the developer's changes, then retry with the new identity and version.";
        // A missing code falls back to "automation_operation_failed". The last flag is true only
        // for the four statuses listed, the same value ToolInvalidArguments and ToolNotFound pass.
        return new ChatToolResult(
            status,
            response.Code ?? "automation_operation_failed",
            response.Message,
            response.Status == "conflict" ? conflictRecovery : null,
            false,
            response.Status is "invalid_arguments" or "permission_denied" or "not_found" or "conflict");
    }

    private static ChatToolResult ToolInvalidArguments(string message, string code) =>
        new(ChatToolResultStatus.InvalidArguments, code, message, null, false, true);

    private static ChatToolResult ToolNotFound(string message, string code) =>
        new(ChatToolResultStatus.NotFound, code, message, null, false, true);

    /// <summary>
    /// Trims the name and removes one trailing ".objobasic" ignoring case: "Main.OBJOBASIC " gives
    /// "Main", and "a.objobasic.objobasic" gives "a.objobasic".
    /// </summary>
    private static string NormalizeSourceFileName(string fileName)
    {
        var normalized = fileName.Trim();
        const string extension = ".objobasic";
        return normalized.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? normalized[..^extension.Length]
            : normalized;
    }

    private static bool IsValidSourceFileName(string name) =>
        SourceFileNameRules.IsValidSourceItemName(name);

    /// <summary>
    /// A project target whose id matches no project, or is null, yields an empty sequence rather
    /// than throwing.
    /// </summary>
    private static IEnumerable<AutomationDocumentSnapshot> GetDocumentsInTarget(
        AutomationSolutionSnapshot solution,
        AutomationSourceContainer target)
    {
        if (target.Scope == AutomationSourceScope.Solution)
        {
            return solution.SharedDocuments;
        }
        return solution.Projects
            .FirstOrDefault(project => project.Id.Equals(target.ProjectId, StringComparison.OrdinalIgnoreCase))
            ?.Documents ?? ImmutableArray<AutomationDocumentSnapshot>.Empty;
    }

    /// <summary>
    /// A null ProjectId means the document is shared; a project that no longer exists yields an
    /// empty scope.
    /// </summary>
    private static IEnumerable<AutomationDocumentSnapshot> GetDocumentsInDocumentScope(
        AutomationSolutionSnapshot solution,
        AutomationDocumentSnapshot document)
    {
        if (document.ProjectId is null)
        {
            return solution.SharedDocuments;
        }
        return solution.Projects
            .FirstOrDefault(project => project.Id.Equals(document.ProjectId, StringComparison.OrdinalIgnoreCase))
            ?.Documents ?? ImmutableArray<AutomationDocumentSnapshot>.Empty;
    }

    // A module name dotted like a namespace ("Booking.Calendar") matches the root-relative
    // dotted paths of nested modules, not just a bare module name with no separator.
    private IEnumerable<AutomationDocumentSnapshot> FindModulesInConversationScope(
        AutomationSolutionSnapshot solution,
        string requestedName)
    {
        // Shared documents are searched first, then only the focus project, or every project when
        // there is no focus. Each scope is its own lookup set for dotted names, and the search is
        // lazy, so it runs on every enumeration.
        var scopes = new List<IReadOnlyCollection<AutomationDocumentSnapshot>> { solution.SharedDocuments };
        var focusProjectId = GetFocusProjectId(solution);
        scopes.AddRange(focusProjectId is null
            ? solution.Projects.Select(project => (IReadOnlyCollection<AutomationDocumentSnapshot>)project.Documents)
            : solution.Projects
                .Where(project => project.Id.Equals(
                    focusProjectId,
                    StringComparison.OrdinalIgnoreCase))
                .Select(project => (IReadOnlyCollection<AutomationDocumentSnapshot>)project.Documents));
        foreach (var documents in scopes)
        foreach (var document in documents.Where(d =>
                     d.Kind == AutomationSourceKind.Module &&
                     MatchesDocumentReference(d, documents, requestedName)))
        {
            yield return document;
        }
    }

    /// <summary>
    /// Take(2) stops after a second match. Zero matches and two or more both return null, so
    /// ambiguity looks the same as not found.
    /// </summary>
    private static AutomationDocumentSnapshot? FindModule(
        IReadOnlyCollection<AutomationDocumentSnapshot> documents,
        string requestedName)
    {
        var matches = documents.Where(d =>
                d.Kind == AutomationSourceKind.Module &&
                MatchesDocumentReference(
                    d,
                    documents,
                    requestedName)).Take(2).ToArray();
        return matches is { Length: 1 } ? matches[0] : null;
    }

    private static string GetQualifiedDocumentName(
        AutomationDocumentSnapshot document,
        IReadOnlyCollection<AutomationDocumentSnapshot> documents)
    {
        // Root documents use their bare name, and the scope is not indexed at all.
        if (string.IsNullOrWhiteSpace(document.ParentModuleId))
        {
            return document.Name;
        }

        // Blank ids are skipped, and ids that are equal ignoring case make ToDictionary throw.
        var byId = documents
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Id))
            .ToDictionary(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase);
        var nameParts = new Stack<string>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = document;
        nameParts.Push(current.Name);
        // Walks up through the parents, pushing each name so that the join reads root-first:
        // Calendar under Booking gives "Booking.Calendar". The walk stops at a parent missing from
        // the scope, leaving a shorter path. The visited set stops it once it returns to a
        // document already seen, so a cycle cannot loop forever.
        while (!string.IsNullOrWhiteSpace(current.ParentModuleId) &&
               visited.Add(current.Id) &&
               byId.TryGetValue(current.ParentModuleId!, out var parent))
        {
            nameParts.Push(parent.Name);
            current = parent;
        }
        return string.Join('.', nameParts);
    }

    private static string DescribeDocumentPlacement(
        AutomationSolutionSnapshot solution,
        AutomationDocumentSnapshot document)
    {
        // Produces text such as "project 'App', module 'Booking', folder 'Ui'", using the raw
        // project id when no project has that id.
        var documents = GetDocumentsInDocumentScope(solution, document).ToArray();
        string scope = document.ProjectId is null
            ? "shared code"
            : $"project '{solution.Projects.FirstOrDefault(project => project.Id.Equals(document.ProjectId, StringComparison.OrdinalIgnoreCase))?.Name ?? document.ProjectId}'";
        string module = GetQualifiedDocumentName(document, documents);
        // If the dotted name equals the bare name the document is at root. Otherwise the module
        // part is everything before the last dot: "Booking.Calendar" gives module 'Booking'.
        string location = module.Equals(document.Name, StringComparison.OrdinalIgnoreCase)
            ? "root"
            : $"module '{module[..module.LastIndexOf('.')]}'";
        string folder = string.IsNullOrWhiteSpace(document.Folder) ? "" : $", folder '{document.Folder}'";
        return $"{scope}, {location}{folder}";
    }

    /// <summary>
    /// Mirrors DescribeDocumentPlacement for a container that is to receive a document, so the
    /// parent module's full dotted name is shown.
    /// </summary>
    private static string DescribeTargetPlacement(
        AutomationSolutionSnapshot solution,
        AutomationSourceContainer target)
    {
        string scope = target.Scope == AutomationSourceScope.Solution
            ? "shared code"
            : $"project '{solution.Projects.FirstOrDefault(project => project.Id.Equals(target.ProjectId, StringComparison.OrdinalIgnoreCase))?.Name ?? target.ProjectId}'";
        string module = GetParentModuleQualifiedName(solution, target);
        string location = string.IsNullOrWhiteSpace(module) ? "root" : $"module '{module}'";
        string folder = string.IsNullOrWhiteSpace(target.Folder) ? "" : $", folder '{target.Folder}'";
        return $"{scope}, {location}{folder}";
    }

    /// <summary>
    /// Returns "shared" for solution scope, otherwise the project's name, falling back to
    /// "activeProject" when no project has the target's id.
    /// </summary>
    private static string GetLocationArgument(
        AutomationSolutionSnapshot solution,
        AutomationSourceContainer target)
    {
        if (target.Scope == AutomationSourceScope.Solution)
        {
            return "shared";
        }
        var project = solution.Projects.FirstOrDefault(project => project.Id.Equals(
            target.ProjectId,
            StringComparison.OrdinalIgnoreCase));
        return project?.Name ?? "activeProject";
    }

    /// <summary>
    /// Returns "" for no parent, and the raw ParentModuleId when that parent is missing from the
    /// target's documents. Otherwise it returns the parent's own dotted name, so Calendar under
    /// Booking gives "Booking.Calendar".
    /// </summary>
    private static string GetParentModuleQualifiedName(
        AutomationSolutionSnapshot solution,
        AutomationSourceContainer target)
    {
        if (string.IsNullOrWhiteSpace(target.ParentModuleId))
        {
            return "";
        }
        var documents = GetDocumentsInTarget(solution, target).ToArray();
        var parent = documents.FirstOrDefault(document => document.Id.Equals(
            target.ParentModuleId,
            StringComparison.OrdinalIgnoreCase));
        return parent is null ? target.ParentModuleId! : GetQualifiedDocumentName(parent, documents);
    }

    /// <summary>
    /// Compares project, folder and parent module ids ignoring case, with null equal to null. Scope
    /// is not checked, so a shared document, whose ProjectId is null, matches any target whose
    /// ProjectId is null.
    /// </summary>
    private static bool IsSamePlacement(
        AutomationDocumentSnapshot document,
        AutomationSourceContainer target) =>
        string.Equals(document.ProjectId, target.ProjectId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(document.Folder, target.Folder, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(document.ParentModuleId, target.ParentModuleId, StringComparison.OrdinalIgnoreCase);
}
