/*
 * Pins AI tool calls to the solution, IDE Script and editor target captured when a turn begins,
 * and builds the version strings and text the read-side tools return. BeginExecutionScope records
 * that scope and resets the network-tool counters, EndExecutionScope clears it, and
 * ValidateExecutionScope checks each tool call against the live view model, returning a denial or
 * null. GetProjectStateVersion fingerprints only the state a given tool consulted, using SHA-256
 * over solution, document or structure identity, so a caller can tell when an answer went stale.
 * The read tools work from a solution snapshot or from automation reads, and the symbol and
 * completion tools run their view-model work through the dispatcher.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.AI.Orchestration;
using Telsaren.Studio.Services.Automation;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

public partial class AiToolProvider
{
    /// <summary>
    /// Establishes the exact solution for a provider-level tool enforcement scope. Call it only
    /// from the single UI-thread remote execution coordinator around one logical turn/chain.
    /// </summary>
    internal void BeginExecutionScope(
        string solutionId,
        bool allowWriteTools = true,
        string? activeIdeScriptId = null,
        EditorTargetSnapshot? editorTarget = null)
    {
        // The solution id must parse as a GUID and is stored in canonical "D" form. For example, a
        // braced or upper-case input is saved as plain lower-case hyphenated text, which the
        // case-insensitive comparisons later match against.
        if (!Guid.TryParse(solutionId, out var parsedSolutionId))
        {
            throw new ArgumentException("An AI tool execution scope requires a solution GUID.", nameof(solutionId));
        }

        // A null script id means no IDE Script is pinned. A non-null id must parse, and the
        // Guid.Empty default is never stored, because a null id stores null.
        var parsedScriptId = Guid.Empty;
        if (activeIdeScriptId is not null && !Guid.TryParse(activeIdeScriptId, out parsedScriptId))
        {
            throw new ArgumentException("An AI tool execution scope requires a valid IDE Script GUID.", nameof(activeIdeScriptId));
        }

        // The fields are assigned only after both checks pass, so a thrown ArgumentException
        // leaves the previous scope unchanged.
        _executionEditorTarget = editorTarget;
        _executionSolutionId = parsedSolutionId.ToString("D");
        _executionIdeScriptId = activeIdeScriptId is null ? null : parsedScriptId.ToString("D");
        _allowWriteToolsInExecutionScope = allowWriteTools;
        // Cached network results and the web-search and page-fetch counters start from zero in
        // each new scope. They are reset under the same gate the network tools use.
        lock (_networkToolGate)
        {
            _networkToolResults.Clear();
            _webSearchCalls = 0;
            _webPageFetchCalls = 0;
        }
    }

    internal void EndExecutionScope(string solutionId)
    {
        // The scope is cleared only when the caller names the solution that is stored, ignoring
        // case. The stored value is the "D" form, so a stale or mismatched end call leaves the
        // current scope in place.
        if (string.Equals(_executionSolutionId, solutionId, StringComparison.OrdinalIgnoreCase))
        {
            _executionEditorTarget = null;
            _executionSolutionId = null;
            _executionIdeScriptId = null;
            // Outside a scope, write tools count as allowed again.
            _allowWriteToolsInExecutionScope = true;
            lock (_networkToolGate)
            {
                _networkToolResults.Clear();
                _webSearchCalls = 0;
                _webPageFetchCalls = 0;
            }
        }
    }

    /// <summary>
    /// Returns null when the tool may run, and otherwise a result to send back instead. The checks
    /// run in order: the solution still matches, then the frozen semantic target, then the pinned
    /// IDE Script.
    /// </summary>
    private ChatToolResult? ValidateExecutionScope(string toolName)
    {
        // Applies only while a scope is active. If no solution is loaded, the null id differs from
        // the scoped one, so the call is also denied.
        if (!string.IsNullOrWhiteSpace(_executionSolutionId) &&
            !string.Equals(_vm.CurrentSolution?.Id, _executionSolutionId, StringComparison.OrdinalIgnoreCase))
        {
            return new ChatToolResult(
                ChatToolResultStatus.Denied,
                "solution_context_changed",
                "The tool was not run because Studio loaded a different solution after this response began. Start a new request in the loaded solution.");
        }

        // For tools in FrozenSemanticTools, any non-null result from SemanticTargetFailure stops
        // the call before the script check.
        if (FrozenSemanticTools.Contains(toolName))
        {
            var failure = SemanticTargetFailure(toolName);
            if (failure is not null) return failure;
        }

        // The solution equality test cannot distinguish scripts in the same solution. Require the
        // exact active IDE Script for mutating script tools and the exact current editor target for
        // generic semantic context shared by IDE Scripts and project source editors.
        if (!string.IsNullOrWhiteSpace(_executionIdeScriptId) &&
            IdeScriptContextSensitiveTools.Contains(toolName) &&
            !(toolName == "GetCurrentContext" && _executionEditorTarget is not null) &&
            (_vm.ActiveTab is not IdeScriptTabViewModel activeScript ||
             !activeScript.AiDocumentId.Equals(_executionIdeScriptId, StringComparison.OrdinalIgnoreCase)))
        {
            // This is reached when a script is pinned, the tool is script-sensitive and the active
            // tab is not that same script. GetCurrentContext skips the check when an editor target
            // was captured, because it then answers from the captured JSON rather than the live
            // tab.
            return new ChatToolResult(
                ChatToolResultStatus.Denied,
                "ide_script_context_changed",
                "The IDE Script tool was not run because a different editor tab became active after this response began. Start a new request for the newly active tab.");
        }

        return null;
    }

    /// <summary>
    /// A missing key or a null value both become the empty string.
    /// </summary>
    private static string GetString(Dictionary<string, object> args, string key) =>
        args.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";
    /// <summary>
    /// The expected version falls back to -1 when it is absent or cannot be converted.
    /// </summary>
    private static SourceEditGuard GetSourceEditGuard(Dictionary<string,object> args) =>
        new(GetString(args, "expectedDocumentId"), GetLongInteger(args, "expectedVersion"));

    /// <summary>
    /// Marked with RequiresReconciliation so the caller knows the model must re-read the source
    /// before retrying.
    /// </summary>
    private static ChatToolResult SourceContextChanged() => new(
        ChatToolResultStatus.Failed,
        "version_conflict",
        "The source or solution changed after it was read. No changes were made. Read the current source, review the developer's changes, then retry with its new identity and version.",
        RequiresReconciliation: true);

    /// <summary>
    /// The header ends in a newline so ReadSourceFile can append the source text directly after it.
    /// </summary>
    private static string FormatSourceObservation(AutomationDocumentRead read) =>
        $"documentId={read.Document.Id}; documentVersion={read.Document.DocumentVersion}; " +
        $"solutionId={read.Solution.Id}; solutionRevision={read.Solution.SolutionRevision}\n";

    private static string FormatWriteReceipt<TResult>(string message, string documentId,
        AutomationOperationResult<TResult> response) =>
        $"{message}\ndocumentId={documentId}; documentVersion={response.CurrentDocumentVersion}; " +
        $"solutionRevision={response.CurrentSolutionRevision}";

    /// <summary>
    /// Convert.ToInt32 accepts numeric strings and boxed numbers. Text such as "abc" or a value
    /// such as 3000000000 falls back to defaultValue, while other exception types are not caught
    /// here.
    /// </summary>
    private static int GetInteger(Dictionary<string, object> args, string key, int defaultValue)
    {
        if (!args.TryGetValue(key, out var v) || v is null) return defaultValue;
        try { return Convert.ToInt32(v); }
        catch (Exception ex) when (ex is FormatException or OverflowException) { return defaultValue; }
    }
    /// <summary>
    /// Same conversion as GetInteger, but 64-bit and defaulting to -1.
    /// </summary>
    private static long GetLongInteger(Dictionary<string, object> args, string key, long defaultValue = -1)
    {
        if (!args.TryGetValue(key, out var v) || v is null) return defaultValue;
        try { return Convert.ToInt64(v); }
        catch (Exception ex) when (ex is FormatException or OverflowException) { return defaultValue; }
    }

    /// <summary>
    /// Identify the live studio state a tool answer describes so the loops can drop a stale answer
    /// when that state moves before delivery. This fingerprints the consulted state itself rather
    /// than enumerating which mutators invalidate it.
    /// </summary>
    private string? GetProjectStateVersion(string toolName, string argumentsJson)
    {
        // The pattern binds before &&, so the branch needs both one of the three tool names and an
        // active IDE Script tab. The key includes the script version and compilation generation,
        // so an edit or a recompile changes it. With no script tab, these tools fall through to
        // the solution-level default below.
        if (toolName is "CompileActiveIdeScript" or "GetTypeInfo" or "LookupGlobalFunction" &&
            _vm.ActiveTab is IdeScriptTabViewModel script)
        {
            return $"ide-script:{script.AiDocumentId}:{script.ScriptDocument.Version}:{script.LatestCompilationGeneration}";
        }
        // With no solution loaded there is nothing to fingerprint, so the result is null.
        if (_vm.CurrentSolution is not { } solution) return null;
        // File reads are keyed on their fileName argument and inspections on typeNames. Any other
        // tool uses solution id plus revision, so every revision bump invalidates it.
        return toolName switch
        {
            "GetProjectStructure" => "structure:" + ComputeStructureFingerprint(solution),
            "ReadSourceFile" or "ReadMemberCode" or "ListMembers" =>
                GetDocumentVersion(solution, GetJsonString(argumentsJson, "fileName"), false),
            "InspectSourceTypes" => GetInspectionVersion(solution, GetJsonString(argumentsJson, "typeNames")),
            _ => $"solution:{solution.Id}:{solution.SolutionRevision}"
        };
    }

    /// <summary>
    /// Joins solution id and revision with a placement-aware version for each name SplitToolList
    /// returns when given 8, then hashes the result so the key has a fixed length however many
    /// names there are.
    /// </summary>
    private string GetInspectionVersion(TelsarenSolution solution, string? typeNamesText)
    {
        var state = new StringBuilder();
        state.Append(solution.Id).Append('|').Append(solution.SolutionRevision).Append('|');
        foreach (var name in SplitToolList(typeNamesText, 8))
        {
            state.Append(GetDocumentVersion(solution, name, true)).Append('|');
        }
        return "inspection:" + ComputeFingerprint(state.ToString());
    }

    /// <summary>
    /// An unresolved file yields a marker carrying solution id and revision, so it changes when the
    /// solution does. A resolved file hashes id, name and document version, plus project, kind,
    /// folder and parent module when placement is requested.
    /// </summary>
    private string GetDocumentVersion(TelsarenSolution solution, string? fileName, bool includePlacement)
    {
        var source = FindLiveSourceFile(solution, fileName);
        if (source is null) return $"missing:{solution.Id}:{solution.SolutionRevision}";
        var state = $"{solution.Id}|{source.Id}|{source.Name}|{source.DocumentVersion}";
        if (includePlacement)
        {
            // The owning project is found by reference containment, so a shared-code file matches
            // no project and is reported as "shared".
            var project = solution.Projects.FirstOrDefault(candidate => candidate.Sources.Contains(source));
            state += $"|{project?.Id ?? "shared"}|{source.Kind}|{source.Folder}|{source.ParentModuleId}";
        }
        return $"document:{solution.SolutionRevision}:{ComputeFingerprint(state)}";
    }

    private SourceFile? FindLiveSourceFile(TelsarenSolution solution, string? reference)
    {
        // The focus comes from the _focusProject delegate when one is set, otherwise from the view
        // model's active project.
        var focus = _focusProject is null ? _vm.ActiveProject : _focusProject();
        // Shared code is always searched. With no focus project, every project's sources are
        // searched too.
        var scopes = new List<IReadOnlyCollection<SourceFile>> { solution.SharedCode };
        scopes.AddRange(focus is null ? solution.Projects.Select(p => p.Sources) : [focus.Sources]);
        // Matches by id, simple name or dotted qualified name, trimmed and ignoring case. Take(2)
        // is enough to spot ambiguity: for example, two unfocused projects each holding "Utils"
        // give two hits, so null is returned, and zero hits also give null.
        var exact = scopes.SelectMany(scope => scope.Where(source =>
            source.Id.Equals(reference!.Trim(), StringComparison.OrdinalIgnoreCase) ||
            source.Name.Equals(reference.Trim(), StringComparison.OrdinalIgnoreCase) ||
            GetQualifiedSourceName(source, scope)
                .Equals(reference.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Take(2)
            .ToArray();
        return exact.Length == 1 ? exact[0] : null;
    }
    /// <summary>
    /// Builds a dotted name by walking ParentModuleId within the same scope, so "Helpers" under
    /// module "Core" becomes "Core.Helpers".
    /// </summary>
    private static string GetQualifiedSourceName(SourceFile source, IReadOnlyCollection<SourceFile> scope)
    {
        var segments = new Stack<string>();
        var visited = new HashSet<string>();
        segments.Push(source.Name);
        // The visited set ends the walk if parent links loop back. A parent missing from the scope
        // stops the walk early and leaves a shorter name.
        while (!string.IsNullOrEmpty(source.ParentModuleId) && visited.Add(source.Id))
        {
            var parent = scope.FirstOrDefault(s => s.Id == source.ParentModuleId);
            if (parent is null) break;
            segments.Push(parent.Name);
            source = parent;
        }
        return string.Join('.', segments);
    }

    /// <summary>Change when a source is added, removed, renamed or moved between projects.</summary>
    private string ComputeStructureFingerprint(TelsarenSolution solution)
    {
        var state = new StringBuilder();
        // The label is the active project name when no delegate is set. Otherwise it is the
        // delegate's project id, or "whole-solution" when the delegate returns null.
        var focus = _focusProject is null ? solution.ActiveProjectName : _focusProject()?.Id ?? "whole-solution";
        state.Append(solution.Id).Append('|').Append(solution.SolutionRevision).Append('|').Append(focus).Append('|');
        AppendStructureFingerprint(state, "shared", solution.SharedCode);
        // A null focus project puts every project into the fingerprint. Otherwise only the project
        // with the matching id is included.
        var focusProject = _focusProject is null
            ? solution.Projects.FirstOrDefault(project => project.Name.Equals(solution.ActiveProjectName, StringComparison.OrdinalIgnoreCase))
            : _focusProject();
        IEnumerable<TelsarenProject> projects = focusProject is null
            ? solution.Projects
            : solution.Projects.Where(project => project.Id.Equals(focusProject?.Id, StringComparison.OrdinalIgnoreCase));
        foreach (var project in projects)
        {
            state.Append("project:").Append(project.Id).Append(':').Append(project.Name).Append(':')
                .Append(project.Type).Append('|');
            AppendStructureFingerprint(state, project.Id, project.Sources);
        }
        return ComputeFingerprint(state.ToString());
    }

    /// <summary>
    /// Sources are appended in enumeration order, so reordering them also changes the fingerprint,
    /// as do changes to name, kind, folder or parent.
    /// </summary>
    private static void AppendStructureFingerprint(StringBuilder state, string scope, IEnumerable<SourceFile> sources)
    {
        foreach (var source in sources)
        {
            state.Append(scope).Append(':').Append(source.Id).Append(':').Append(source.Name).Append(':')
                .Append(source.Kind).Append(':').Append(source.Folder).Append(':')
                .Append(source.ParentModuleId).Append('|');
        }
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, rendered as 64 upper-case hex characters.
    /// </summary>
    private static string ComputeFingerprint(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Blank input is parsed as "{}". Malformed JSON, a missing property or a non-string value all
    /// give the empty string.
    /// </summary>
    private static string GetJsonString(string argumentsJson, string propertyName)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            return document.RootElement.TryGetProperty(propertyName, out var value) &&
                value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        }
        catch (JsonException) { return ""; }
    }

    // ---- read-side tools ------------------------------------------------------

    private async Task<ChatToolResult> GetProjectStructure(CancellationToken ct)
    {
        // A snapshot failure is returned unchanged. The CreateSourceFile location hints are shown
        // only while write tools are allowed in the scope.
        var (snapshot, failure) = await GetSolutionSnapshot(ct);
        if (failure is not null) return failure;
        var sb = new StringBuilder();
        sb.AppendLine($"solutionId={snapshot.Id}; solutionRevision={snapshot.SolutionRevision}");
        sb.AppendLine(_allowWriteToolsInExecutionScope
            ? "Shared Code (CreateSourceFile location='shared'):"
            : "Shared Code:");
        AppendStructureDocuments(sb, snapshot.SharedDocuments);
        // A null focus id lists every project in the snapshot.
        var focusProjectId = GetFocusProjectId(snapshot);
        var scopedProjects = focusProjectId is null
            ? snapshot.Projects
            : snapshot.Projects.Where(project =>
                project.Id.Equals(focusProjectId, StringComparison.OrdinalIgnoreCase));
        foreach (var project in scopedProjects)
        {
            sb.AppendLine(_allowWriteToolsInExecutionScope
                ? $"\nProject: {project.Name} ({project.Kind}; " +
                  $"CreateSourceFile location='{project.Name}')"
                : $"\nProject: {project.Name} ({project.Kind})");
            AppendStructureDocuments(sb, project.Documents);
        }
        return ChatToolResult.Succeeded(sb.ToString());
    }

    private static void AppendStructureDocuments(
        StringBuilder builder, IEnumerable<AutomationDocumentSnapshot> sourceDocuments)
    {
        // The documents are copied to an array so GetQualifiedDocumentName can look up parents in
        // the same set during the loop.
        var documents = sourceDocuments.ToArray();
        foreach (var document in documents)
        {
            var qualifiedName = GetQualifiedDocumentName(document, documents);
            // The module path is everything before the last dot. For example, "Core.Net.Http" is
            // reported as nested in "Core.Net".
            var nameInfo = qualifiedName.Equals(document.Name, StringComparison.Ordinal)
                ? "" : $" [nested in module: {qualifiedName[..qualifiedName.LastIndexOf('.')]}; " +
                       $"qualified name: {qualifiedName}]";
            var folderInfo = string.IsNullOrEmpty(document.Folder) ? "" : $" [folder: {document.Folder}]";
            builder.AppendLine($"  - {document.Name} ({document.Kind}){nameInfo}{folderInfo} " +
                               $"[documentId={document.Id}; documentVersion={document.DocumentVersion}]");
        }
    }

    /// <summary>
    /// Collects the source text of each parsed member in the focus documents. If no snapshot can be
    /// taken, it returns an empty context rather than failing.
    /// </summary>
    internal async Task<ChatResponseValidationContext> CaptureResponseValidationContextAsync(
        CancellationToken ct = default)
    {
        // Open SourcePath and other ordinary code-entity member names must become valid call
        // targets for the duration of the turn, even when their IDE Script container closes
        // before validation.
        var (snapshot, failure) = await GetSolutionSnapshot(ct);
        if (failure is not null) return new ChatResponseValidationContext([]);
        var documents = GetDocumentsInFocus(snapshot).ToArray();
        var members = new List<ChatProjectMemberSource>();
        var parser = new SourceMemberParser();
        foreach (var document in documents)
        {
            var text = await _automation.GetDocumentTextAsync(
                new DocumentGetTextParameters(document.Id), ct);
            // Documents whose text cannot be read, or whose text does not parse, are skipped.
            if (!text.IsSuccess || parser.Parse(text.Result.Text) is not { } parsed) continue;
            // CRLF is normalised first and then lone CR, so each line index matches the parser's
            // line numbering.
            var lines = text.Result.Text
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n');
            foreach (var member in parsed.Members)
            {
                // Member lines are 1-based. An opener of 3 and a closer of 5 take lines[2..5],
                // which is three lines, and ranges outside the text are skipped.
                var first = member.OpenerLine - 1;
                var last = member.CloserLine - 1;
                if (first < 0 || last < first || last >= lines.Length) continue;
                members.Add(new ChatProjectMemberSource(
                    document.Name, member.Name, string.Join('\n', lines[first..(last + 1)])));
            }
        }
        return new ChatResponseValidationContext(members);
    }

    private async Task<ChatToolResult> ReadSourceFile(string fileName, CancellationToken ct)
    {
        // The identity header from FormatSourceObservation precedes the text, giving the model the
        // id and version that later edits must quote.
        var (read, failure) = await ReadDocument(fileName, false, ct);
        return failure ?? ChatToolResult.Succeeded(FormatSourceObservation(read) + read.Text);
    }

    /// <summary>
    /// Answers from the first available source: the captured editor target, then a live IDE Script
    /// snapshot, then the automation editor context.
    /// </summary>
    private async Task<ChatToolResult> GetCurrentContext(CancellationToken ct)
    {
        if (_executionEditorTarget is not null)
        {
            return ChatToolResult.Succeeded(_executionEditorTarget.ContextJson);
        }
        if (await CaptureActiveIdeScriptSnapshot(ct) is { } script)
        {
            return ChatToolResult.Succeeded(JsonSerializer.Serialize(new
            {
                kind = "ideScript", apiSurface = "StudioScript", name = script.DisplayName, documentId = script.ScriptId,
                version = script.Version, isSaved = script.IsSaved, isDirty = script.IsDirty,
                isRunning = script.IsRunning, activeMember = "(script)", activeMemberKind = "IDE Script",
                caret = script.CaretOffset, line = script.CursorLine, column = script.CursorColumn,
                currentLine = script.CurrentLineText,
                selectionStart = script.SelectionStart, selectionLength = script.SelectionLength,
                selectedText = script.SelectedText, wordAtCursor = script.WordAtCursor
            }));
        }
        var contextResult = await _automation.GetEditorContextAsync(new EditorGetContextParameters(), ct);
        if (!contextResult.IsSuccess) return FromAutomationFailure(contextResult);
        var context = contextResult.Result.Context;
        // With no open document, it returns a placeholder object with empty fields instead of
        // failing.
        if (context.DocumentId is null)
        {
            return ChatToolResult.Succeeded(JsonSerializer.Serialize(new { kind = "", name = "(none)", documentId = "", line = 0, column = 0, currentLine = "",
                selectedText = "", wordAtCursor = "" }));
        }
        var documentResult = await _automation.GetDocumentTextAsync(
            new DocumentGetTextParameters(context.DocumentId), ct);
        if (!documentResult.IsSuccess) return FromAutomationFailure(documentResult);
        var document = documentResult.Result.Document;
        var text = documentResult.Result.Text;
        // A null caret is treated as 0, and any caret is clamped to the text length before it is
        // turned into a line and column.
        var caret = Math.Clamp(context.CaretOffset ?? 0, 0, text.Length);
        var (cursorLine, cursorColumn) = AutomationTextCoordinates.GetLineAndColumn(text, caret);
        AutomationTextCoordinates.TryGetLineBounds(text, cursorLine, out var lineStart, out var lineLength);
        // A selection is used only when both start and length are non-negative and it ends inside
        // the text. For example, length 10 with start 8 and length 3 gives "".
        var selectedText = context.Selection is { Start: >= 0, Length: >= 0 } range && range.Start <= text.Length - range.Length
            ? text.Substring(range.Start, range.Length)
            : "";
        return ChatToolResult.Succeeded(JsonSerializer.Serialize(new
        {
            kind = "projectSource", apiSurface = "Application", name = document.Name, documentId = document.Id,
            version = document.DocumentVersion,
            solutionRevision = documentResult.CurrentSolutionRevision,
            activeMember = context.SelectedMember?.Name ?? "(none)",
            activeMemberKind = context.SelectedMember?.Kind ?? "", line = cursorLine,
            column = cursorColumn, currentLine = text.Substring(lineStart, lineLength),
            selectedText,
            wordAtCursor = GetWordAtOffset(text, caret)
        }));
    }

    /// <summary>
    /// For an IDE Script, a non-null result from EnsureActiveIdeScriptCompilation is returned in
    /// place of symbol info. Otherwise the lookup runs on the dispatcher.
    /// </summary>
    private async Task<string> GetCurrentSymbolInfo(CancellationToken ct)
    {
        if (await GetActiveIdeScriptIdentity(ct) is not null)
        {
            var compile = await EnsureActiveIdeScriptCompilation(ct);
            if (compile is not null) return compile.ToModelContent();
            return await _dispatcher.InvokeAsync(() => GetCurrentIdeScriptSymbolInfo(), ct);
        }

        return await _dispatcher.InvokeAsync(() =>
        {
            // The editor path checks the semantic target first, then needs an item tab, a cursor
            // context and a word under the caret.
            CheckSemanticTarget(nameof(GetCurrentSymbolInfo));
            if (_vm.ActiveTab is not ItemTabViewModel tvm)
            {
                return "No source file is currently open.";
            }

            if (!tvm.TryGetAiCursorContext(
                    _vm.CursorLine,
                    _vm.CursorColumn,
                    CompletionTrigger.StatementLevel,
                    out var context,
                    _vm.GetSourceNavigationKey(tvm.SourceFile)))
            {
                return "No symbol context is available for the current editor position.";
            }

            if (string.IsNullOrWhiteSpace(context.WordAtCursor))
            {
                return "There is no identifier under the caret.";
            }

            var info = _vm.HoverInfoProvider.Resolve(
                _vm.CompletionProvider,
                context.CompletionContext,
                context.WordAtCursor,
                context.FullLineText,
                context.WordStartColumn,
                true,
                true);

            // Hover info is preferred. If it is blank, the type-check catalog lookup is tried, and
            // only after that is the not-found message given.
            return !string.IsNullOrWhiteSpace(info)
                ? info
                : TryFormatTypeInfoCore(context.WordAtCursor,
                                      _vm.CompletionProvider.LatestTypeCheckResult,
                                      _vm.CompletionProvider.BuiltInApiCatalog,
                                      "Application API",
                                      out var typeInfo)
                    ? typeInfo
                    : $"No symbol information found for '{context.WordAtCursor}'.";
        }, ct);
    }

    /// <summary>
    /// Follows the same IDE Script and compilation routing as GetCurrentSymbolInfo.
    /// </summary>
    private async Task<string> GetCompletionsAtCursor(string mode, CancellationToken ct)
    {
        if (await GetActiveIdeScriptIdentity(ct) is not null)
        {
            var compile = await EnsureActiveIdeScriptCompilation(ct);
            if (compile is not null) return compile.ToModelContent();
            return await _dispatcher.InvokeAsync(() => GetCurrentIdeScriptCompletions(mode), ct);
        }

        return await _dispatcher.InvokeAsync(() =>
        {
            CheckSemanticTarget(nameof(GetCompletionsAtCursor));
            if (_vm.ActiveTab is not ItemTabViewModel tvm)
            {
                return "No source file is currently open.";
            }

            // The trigger is derived from the requested mode and the current line text, and then
            // passed to the cursor-context lookup.
            var trigger = ResolveCompletionTrigger(mode, _vm.CurrentEditorLineText);
            return tvm.TryGetAiCursorContext(
                _vm.CursorLine,
                _vm.CursorColumn,
                trigger,
                out var context,
                _vm.GetSourceNavigationKey(tvm.SourceFile))
                ? FormatCompletions(
                    _vm.CompletionProvider.GetCompletions(context.CompletionContext, KeywordCasing.Canonical),
                    context.CompletionContext.Prefix) : "No completion context is available for the current editor position.";
        }, ct);
    }
}
