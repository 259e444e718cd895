/*
 * Implements the assistant-facing tools for the active IDE Script tab: reading it as JSON,
 * reporting its compilation, replacing the whole buffer or the current selection, and answering
 * type, global-function, symbol and completion queries. The snapshot and edit paths read the
 * editor and view model inside _dispatcher.InvokeAsync. Each edit re-checks its target with
 * ValidateActiveIdeScriptEditTarget inside the same dispatched callback that applies it. The read
 * and compile tools go through CaptureCompiledActiveIdeScript, which waits for live compilation
 * and retries until the script id, version and compilation generations agree. Edits must echo the
 * scriptId and version from an earlier read, and a stale read produces a retry-safe
 * ide_script_context_changed failure.
 */
using System.Text;
using System.Text.Json;
using Anthropic;
using Telsaren.Compiler;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.Automation;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

public partial class AiToolProvider
{
    /// <summary>
    /// Builds the plain-text completion answer. Items are sorted with DisplayComparer before
    /// Take(25), so the 25 shown are the first in display order, not the first the provider
    /// returned.
    /// </summary>
    private static string FormatCompletions(CompletionResult result, string prefix)
    {
        var items = result.Items.OrderBy(static item => item, CompletionItem.DisplayComparer).Take(25).ToList();
        // An empty result short-circuits here, so the header lines are never written without at
        // least one suggestion.
        if (items.Count == 0) return "No completions are available at the current cursor position.";
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"Trigger: {result.Trigger}");
        if (!string.IsNullOrWhiteSpace(prefix)) builder.AppendLine($"Prefix: {prefix}");
        builder.AppendLine($"Suggestions ({items.Count} shown):");
        foreach (var item in items)
        {
            builder.Append("  "); builder.Append(item.Label);
            builder.Append(" ["); builder.Append(item.Kind); builder.Append(']');
            if (item.IsDeprecated) { builder.Append(" - "); builder.Append(item.DeprecationText); }
            // The separator depends on whether deprecation text already follows the kind. A
            // deprecated item with detail renders as "  Foo [Method] - old · detail", and a
            // non-deprecated one as "  Foo [Method] - detail".
            if (!string.IsNullOrWhiteSpace(item.Detail)) { builder.Append(item.IsDeprecated ? " · " : " - "); builder.Append(item.Detail); }
            builder.AppendLine();
            if (!string.IsNullOrWhiteSpace(item.Description)) builder.AppendLine($"    {item.Description}");
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns the compiled snapshot as a single JSON object. The scriptId and version it reports
    /// are the values that the two Replace tools require back.
    /// </summary>
    private async Task<ChatToolResult> ReadActiveIdeScript(CancellationToken ct)
    {
        // The failure is either "no IDE Script active" or "kept changing while compiling", both
        // produced by CaptureCompiledActiveIdeScript.
        var (snapshot, failure) = await CaptureCompiledActiveIdeScript(ct);
        if (failure != null) return failure;
        // The capability flags are constants, not read from the tab. Selection is serialized as
        // null when the snapshot rejected the editor selection.
        var payload = new
        {
            kind = "ideScript",
            language = "StudioScript",
            scriptId = snapshot!.ScriptId,
            version = snapshot.Version,
            tabName = snapshot.DisplayName,
            isSaved = snapshot.IsSaved,
            isDirty = snapshot.IsDirty,
            isRunning = snapshot.IsRunning,
            capabilities = new { read = true, compile = true, edit = true, save = false, run = false, debug = false },
            caret = new { offset = snapshot.CaretOffset, line = snapshot.CursorLine, column = snapshot.CursorColumn,
                lineText = snapshot.CurrentLineText, word = snapshot.WordAtCursor },
            selection = snapshot.SelectionStart is { } start
                ? new { start, length = snapshot.SelectionLength, text = snapshot.SelectedText }
                : null,
            diagnostics = snapshot.Diagnostics.Select(diagnostic => new
            {
                severity = diagnostic.SeverityLabel,
                phase = diagnostic.Phase,
                line = diagnostic.DisplayLine,
                column = diagnostic.DisplayColumn,
                message = diagnostic.Message
            }),
            text = snapshot.Source
        };
        // The Select projection over Diagnostics is enumerated by the serializer at this point,
        // and it reads from the array the snapshot already copied.
        return ChatToolResult.Succeeded(JsonSerializer.Serialize(payload));
    }

    /// <summary>
    /// Does not start a build itself. It reports the diagnostics of the live compilation that
    /// CaptureCompiledActiveIdeScript waited for.
    /// </summary>
    private async Task<ChatToolResult> CompileActiveIdeScript(CancellationToken ct)
    {
        var (snapshot, failure) = await CaptureCompiledActiveIdeScript(ct);
        if (failure != null) return failure;
        var diagnostics = snapshot!.Diagnostics;
        int errorCount = diagnostics.Count(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error);
        int warningCount = diagnostics.Count(diagnostic => diagnostic.Severity == DiagnosticSeverity.Warning);
        var builder = new System.Text.StringBuilder();
        // The summary picks success or failure from errorCount alone, so warnings never make it
        // fail. For 1 error and 2 warnings it reads "...failed for 'X' at version N: 1 error, 2
        // warnings."
        builder.AppendLine(errorCount == 0
            ? $"IDE Script compilation succeeded for '{snapshot.DisplayName}' at version {snapshot.Version}: " +
              $"0 errors, {warningCount:N0} {(warningCount == 1 ? "warning" : "warnings")}."
            : $"IDE Script compilation failed for '{snapshot.DisplayName}' " +
              $"at version {snapshot.Version}: {errorCount:N0} {(errorCount == 1 ? "error" : "errors")}, " +
              $"{warningCount:N0} {(warningCount == 1 ? "warning" : "warnings")}.");
        foreach (var diagnostic in diagnostics)
        {
            // A diagnostic without a positive DisplayLine gets no location text. The column is
            // clamped to at least 1, so a DisplayColumn of 0 prints as "Column 1".
            var location = diagnostic.DisplayLine > 0 ? $" Line {diagnostic.DisplayLine}, Column {Math.Max(1, diagnostic.DisplayColumn)}" : "";
            builder.AppendLine($"[{diagnostic.SeverityLabel}/{diagnostic.Phase}]{location}: {diagnostic.Message}");
        }
        builder.Append("The script was compiled only. It was not saved, run, or debugged.");
        return ChatToolResult.Succeeded(builder.ToString());
    }

    /// <summary>
    /// Replaces the entire buffer. The arguments are checked before dispatching, and the target
    /// check and the Replace run in one dispatched callback, so the version that was checked is the
    /// one being edited.
    /// </summary>
    private async Task<ChatToolResult> ReplaceActiveIdeScriptText(
        string scriptId, long expectedVersion, string newText, CancellationToken ct)
    {
        var arguments = ValidateIdeScriptEditArguments(scriptId, expectedVersion, newText);
        if (arguments != null) return arguments;
        return await _dispatcher.InvokeAsync(() =>
        {
            var (tab, failure) = ValidateActiveIdeScriptEditTarget(scriptId, expectedVersion);
            if (failure != null) return failure;
            // The undo group makes the whole replacement one undo step. The finally block closes
            // the group even if Replace throws, so later edits are not merged into it.
            tab!.Document.UndoStack.StartUndoGroup();
            try { tab.Document.Replace(0, tab.Document.TextLength, newText); }
            finally { tab.Document.UndoStack.EndUndoGroup(); }
            // The version is read after Replace, so the message reports the buffer's version
            // following the edit.
            return ChatToolResult.Succeeded(
                $"Replaced the active IDE Script buffer '{tab.DisplayName}'. " +
                $"The unsaved edit is undoable; the new version is {tab.ScriptDocument.Version}. The script was not saved, run, " +
                "or debugged. Use CompileActiveIdeScript to check it.");
        }, ct);
    }

    /// <summary>
    /// The double await is needed because InvokeAsync yields the Task from
    /// ApplyTestClassFromAssistantAsync. The first await obtains that task on the dispatcher, and
    /// the second waits for it to finish.
    /// </summary>
    private async Task<ChatToolResult> ApplyTestClass(string sourceName, string sourceCode, long expectedSolutionRevision, CancellationToken cancellationToken)
    {
        var result = await await _dispatcher.InvokeAsync(
            () => _vm.ApplyTestClassFromAssistantAsync(
                _focusProject?.Invoke()?.Id ?? _vm.ActiveProject?.Id,
                sourceName, sourceCode, expectedSolutionRevision, cancellationToken),
            cancellationToken);
        // Every unsuccessful result is mapped to InvalidArguments, whatever its cause, keeping the
        // result's own code, message and RetrySafe flag.
        return result.Succeeded
            ? ChatToolResult.Succeeded(result.Message)
            : new ChatToolResult(
                ChatToolResultStatus.InvalidArguments,
                result.Code,
                result.Message,
                RetrySafe: result.RetrySafe);
    }

    /// <summary>
    /// Replaces only the selected range. The range must be exactly the one that ReadActiveIdeScript
    /// reported and that the editor still shows.
    /// </summary>
    private async Task<ChatToolResult> ReplaceActiveIdeScriptSelection(
        string scriptId, long expectedVersion, int selectionStart, int selectionLength,
        string newText, CancellationToken ct)
    {
        var arguments = ValidateIdeScriptEditArguments(scriptId, expectedVersion, newText);
        if (arguments != null) return arguments;
        // A negative start or a zero or negative length is refused before any dispatcher work. An
        // empty selection cannot be used to insert text through this tool.
        if (selectionStart < 0 || selectionLength <= 0)
        {
            return ToolInvalidArguments(
                "ReplaceActiveIdeScriptSelection requires a non-empty selection with the exact start and " +
                "length returned by ReadActiveIdeScript.",
                "ide_script_selection_required");
        }
        return await _dispatcher.InvokeAsync(() =>
        {
            var (tab, failure) = ValidateActiveIdeScriptEditTarget(scriptId, expectedVersion);
            if (failure != null) return failure;
            // The range must still equal the editor's current selection and lie inside the
            // document. The check is written as start > TextLength - length so that no start +
            // length sum is formed. With TextLength 10, start 8 and length 3, 8 > 7 rejects it.
            if (_vm.CurrentEditorSelectionStart != selectionStart
                || _vm.CurrentEditorSelectionLength != selectionLength
                || selectionStart > tab!.Document.TextLength - selectionLength)
            {
                return IdeScriptChanged(
                    "The active IDE Script selection changed after it was read. Call ReadActiveIdeScript again before editing.");
            }
            // This mirrors the full-buffer replace: one undo step, with the group closed even on
            // an exception.
            tab!.Document.UndoStack.StartUndoGroup();
            try { tab.Document.Replace(selectionStart, selectionLength, newText); }
            finally { tab.Document.UndoStack.EndUndoGroup(); }
            return ChatToolResult.Succeeded(
                $"Replaced the selected text in IDE Script '{tab.DisplayName}'. " +
                $"The unsaved edit is undoable; the new version is {tab.ScriptDocument.Version}. The script was not saved, run, " +
                "or debugged. Use CompileActiveIdeScript to check it.");
        }, ct);
    }

    /// <summary>
    /// Returns null when the arguments are acceptable, otherwise the first failing check. The order
    /// is id format, version sign, length limit, then UTF-8 encodability.
    /// </summary>
    private static ChatToolResult? ValidateIdeScriptEditArguments(string scriptId, long expectedVersion, string newText)
    {
        // This only checks that the id parses as a GUID. Matching it against the active tab
        // happens later, on the dispatcher.
        if (!Guid.TryParse(scriptId, out _)) return ToolInvalidArguments("Use the exact scriptId returned by ReadActiveIdeScript.", "invalid_ide_script_id");
        if (expectedVersion < 0) return ToolInvalidArguments("expectedVersion must be the non-negative version returned by ReadActiveIdeScript.", "invalid_ide_script_version");
        // The length limit is checked before encoding, so oversized text is refused without
        // counting its bytes.
        if (newText.Length > MaximumIdeScriptCharacters) return ToolInvalidArguments($"IDE Script edits are limited to {MaximumIdeScriptCharacters:N0} characters.", "ide_script_edit_too_large");
        // The byte count is discarded; the call is made only so that an EncoderFallbackException
        // surfaces here rather than when the text is later saved.
        try { StrictUtf8.GetByteCount(newText); }
        catch (EncoderFallbackException)
        {
            return ToolInvalidArguments("The replacement contains text that cannot be saved as valid UTF-8.", "invalid_ide_script_text");
        }
        return null;
    }

    /// <summary>
    /// Must run inside a dispatched callback, because it reads the active tab and editor state. It
    /// returns a non-null tab only when every check passes. The checks are, in order: an IDE Script
    /// is active, it is the same script, the solution is writable, the version is unchanged, and it
    /// is not running. Denied results are marked retry-safe.
    /// </summary>
    private (IdeScriptTabViewModel? Tab, ChatToolResult? Failure) ValidateActiveIdeScriptEditTarget(
        string scriptId, long expectedVersion)
    {
        if (_vm.ActiveTab is not IdeScriptTabViewModel tab)
            return (null, ToolNotFound("No IDE Script is currently active. Open the intended script and call ReadActiveIdeScript again.", "active_ide_script_unavailable"));
        // The comparison is case-insensitive, like the id comparison in
        // CaptureCompiledActiveIdeScript.
        if (!tab.AiDocumentId.Equals(scriptId, StringComparison.OrdinalIgnoreCase))
            return (null, IdeScriptChanged("A different IDE Script is active from the one that was read. Call ReadActiveIdeScript again before editing."));
        if (_vm.IsSolutionReadOnlyForScript(tab))
            return (null, new ChatToolResult(ChatToolResultStatus.Denied, "solution_read_only", "The solution is read-only. No IDE Script text was changed.", RetrySafe: true));
        if (tab.ScriptDocument.Version != expectedVersion)
            return (null, IdeScriptChanged(
                $"The active IDE Script changed from version {expectedVersion} " +
                $"to {tab.ScriptDocument.Version}. Call ReadActiveIdeScript " +
                "again before editing."));
        if (tab.IsRunning)
            return (null, new ChatToolResult(ChatToolResultStatus.Denied, "ide_script_running", "The active IDE Script is running or being debugged. Stop it before applying an AI edit. No text was changed.", RetrySafe: true));
        return (tab, null);
    }

    /// <summary>
    /// Makes up to 4 attempts. Each takes a snapshot, waits for the tab's live compilation, then
    /// takes a second snapshot. It accepts the second snapshot only if the script id and version
    /// did not change and the published compilation generation has caught up with the requested
    /// one.
    /// </summary>
    private async Task<(ActiveIdeScriptSnapshot? Snapshot, ChatToolResult? Failure)> CaptureCompiledActiveIdeScript(CancellationToken ct)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            var before = await CaptureActiveIdeScriptSnapshot(ct);
            // A script that disappears before the first snapshot ends the tool at once, without
            // retrying.
            if (before == null)
                return (null, ToolNotFound("No IDE Script is currently active.", "active_ide_script_unavailable"));

            // WaitAsync(ct) lets cancellation end the wait even though WaitForLiveCompilationAsync
            // receives no token.
            await before.Tab.WaitForLiveCompilationAsync().WaitAsync(ct);
            var after = await CaptureActiveIdeScriptSnapshot(ct);
            // A keystroke during the wait changes the version, and a queued recompile leaves the
            // generations unequal; either case starts another attempt. If after is null, meaning
            // the tab closed or switched, the loop retries, and the next before snapshot reports
            // that no script is active.
            if (after != null
                && after.ScriptId.Equals(before.ScriptId, StringComparison.OrdinalIgnoreCase)
                && after.Version == before.Version
                && after.PublishedCompilationGeneration == after.RequestedCompilationGeneration)
                return (after, null);
        }

        // This is reached only after 4 unstable attempts.
        return (null, IdeScriptChanged("The active IDE Script kept changing while Studio compiled it. Pause editing and call the tool again."));
    }

    /// <summary>
    /// Callers that need only the guarantee of a settled compilation use this, and the snapshot is
    /// discarded.
    /// </summary>
    private async Task<ChatToolResult?> EnsureActiveIdeScriptCompilation(CancellationToken ct)
        => (await CaptureCompiledActiveIdeScript(ct)).Failure;

    /// <summary>
    /// The cast to a nullable tuple gives both arms of the conditional the same type, so a
    /// non-script tab yields null rather than a default tuple.
    /// </summary>
    private async Task<(string ScriptId, long Version)?> GetActiveIdeScriptIdentity(CancellationToken ct)
    {
        return await _dispatcher.InvokeAsync(() => _vm.ActiveTab is IdeScriptTabViewModel tab
            ? (tab.AiDocumentId, tab.ScriptDocument.Version)
            : ((string ScriptId, long Version)?)null, ct);
    }

    /// <summary>
    /// Copies everything a read needs in one dispatched call, so text, caret, selection and
    /// diagnostics describe the same moment.
    /// </summary>
    private async Task<ActiveIdeScriptSnapshot?> CaptureActiveIdeScriptSnapshot(CancellationToken ct)
    {
        return await _dispatcher.InvokeAsync(() =>
        {
            if (_vm.ActiveTab is not IdeScriptTabViewModel tab) return null;
            var text = tab.Document.Text;
            // A missing caret counts as offset 0. Any offset is clamped into 0..text.Length, so
            // the Substring calls below stay in range.
            var caret = Math.Clamp(_vm.CurrentEditorCaretOffset ?? 0, 0, text.Length);
            var (line, column) = AutomationTextCoordinates.GetLineAndColumn(text, caret);
            AutomationTextCoordinates.TryGetLineBounds(text, line, out var lineStart, out var lineLength);
            // The editor selection is kept only if its start is non-negative, its length is
            // positive and it ends inside the text. Otherwise start is null and length 0. For
            // example, start 5 with length 0 becomes no selection.
            var selectionStart = _vm.CurrentEditorSelectionStart is { } start && start >= 0 && _vm.CurrentEditorSelectionLength > 0 && start <= text.Length - _vm.CurrentEditorSelectionLength ? start : (int?)null;
            var selectionLength = selectionStart == null ? 0 : _vm.CurrentEditorSelectionLength;
            // IsSaved means the tab has a file path, which is separate from IsDirty. ToArray
            // copies the live diagnostics, so the snapshot does not change if they are updated
            // later.
            return new ActiveIdeScriptSnapshot(
                tab,
                tab.AiDocumentId,
                tab.ScriptDocument.Version,
                tab.LatestRequestedCompilationGeneration,
                tab.LatestCompilationGeneration,
                tab.DisplayName,
                tab.FilePath is not null,
                tab.IsDirty,
                tab.IsRunning,
                text,
                caret,
                line,
                column,
                text.Substring(lineStart, lineLength),
                selectionStart,
                selectionLength,
                selectionStart is { } safeStart ? text.Substring(safeStart, selectionLength) : "",
                GetWordAtOffset(text, caret),
                tab.LiveDiagnostics.ToArray());
        }, ct);
    }

    /// <summary>
    /// The hover provider is tried first, with the text of the caret's line and the column where
    /// the identifier starts. If it returns nothing, the name is looked up as a type in the API
    /// catalog and the latest type check.
    /// </summary>
    private string GetCurrentIdeScriptSymbolInfo()
    {
        CheckSemanticTarget("GetCurrentSymbolInfo");
        if (_vm.ActiveTab is not IdeScriptTabViewModel tab) return "No IDE Script is currently active.";
        var text = tab.Document.Text;
        var offset = Math.Clamp(_vm.CurrentEditorCaretOffset ?? 0, 0, text.Length);
        var word = GetWordAtOffset(text, offset);
        if (string.IsNullOrWhiteSpace(word)) return "There is no identifier under the IDE Script caret.";
        var line = AutomationTextCoordinates.GetLineAndColumn(text, offset).Line;
        AutomationTextCoordinates.TryGetLineBounds(text, line, out var lineStart, out var lineLength);
        var lineText = text.Substring(lineStart, lineLength);
        // The column is where the word starts, not where the caret is. Max(0) keeps it
        // non-negative if that start falls before the line start.
        var column = Math.Max(0, GetWordStartOffset(text, offset) - lineStart);
        var context = tab.CreateCompletionContext(CompletionTrigger.StatementLevel, offset);
        var rich = tab.HoverInfoProvider.Resolve(tab.CompletionProvider, context, word, lineText, column, true, true);
        if (!string.IsNullOrWhiteSpace(rich)) return rich;
        // TryFormatTypeInfoCore returns true with a "No type check data" message when no type
        // check exists, so that text is passed through rather than reported as not found.
        return !TryFormatTypeInfoCore(word, tab.LatestTypeCheckResult, tab.BuiltInApiCatalog, "StudioScript API", out var info)
            ? "No StudioScript symbol information found for '" + word + "'."
            : info;
    }

    /// <summary>
    /// The mode and the line text from line start up to the caret decide the completion trigger.
    /// The provider's own context prefix is echoed in the answer.
    /// </summary>
    private string GetCurrentIdeScriptCompletions(string mode)
    {
        CheckSemanticTarget("GetCompletionsAtCursor");
        if (_vm.ActiveTab is not IdeScriptTabViewModel tab) return "No IDE Script is currently active.";
        var text = tab.Document.Text;
        var caret = Math.Clamp(_vm.CurrentEditorCaretOffset ?? 0, 0, text.Length);
        var line = AutomationTextCoordinates.GetLineAndColumn(text, caret).Line;
        AutomationTextCoordinates.TryGetLineBounds(text, line, out var lineStart, out _);
        var prefixText = text.Substring(lineStart, caret - lineStart);
        var trigger = ResolveCompletionTrigger(mode, prefixText);
        var context = tab.CreateCompletionContext(trigger, caret);
        return FormatCompletions(tab.CompletionProvider.GetCompletions(context, KeywordCasing.Canonical), context.Prefix);
    }

    /// <summary>
    /// Context changes use Failed rather than Denied and are marked retry-safe, because re-reading
    /// the script is expected to succeed.
    /// </summary>
    private static ChatToolResult IdeScriptChanged(string message)
        => new(ChatToolResultStatus.Failed, "ide_script_context_changed", message, RetrySafe: true);

    /// <summary>
    /// Lists diagnostics through the automation service for the focused project of the current
    /// solution snapshot, not for the IDE Script buffer.
    /// </summary>
    private async Task<ChatToolResult> GetErrorsAndWarnings(CancellationToken ct)
    {
        var (solution, failure) = await GetSolutionSnapshot(ct);
        if (failure != null) return failure;
        var diagnostics = await _automation.ListDiagnosticsAsync(
            new DiagnosticsListParameters(GetFocusProjectId(solution!)), ct);
        return !diagnostics.IsSuccess
            ? FromAutomationFailure<DiagnosticsListResult>(diagnostics)
            : await FormatDiagnostics(solution!, diagnostics.Result!.Diagnostics, ct, false);
    }

    /// <summary>
    /// Waits for a settled compilation only when an IDE Script is active at the identity check. The
    /// active tab is examined again inside the dispatched lookup, which picks the StudioScript or
    /// the application catalog.
    /// </summary>
    private async Task<string> GetTypeInfo(string typeName, CancellationToken ct)
    {
        if ((await GetActiveIdeScriptIdentity(ct)).HasValue)
        {
            var failure = await EnsureActiveIdeScriptCompilation(ct);
            if (failure != null) return failure.ToModelContent();
        }
        return await _dispatcher.InvokeAsync(() =>
    {
        CheckSemanticTarget("GetTypeInfo");
        if (_vm.ActiveTab is IdeScriptTabViewModel tab)
            return TryFormatTypeInfoCore(typeName, tab.LatestTypeCheckResult, tab.BuiltInApiCatalog,
                "StudioScript API", out var scriptInfo)
                ? scriptInfo
                : "Type '" + typeName + "' not found in the StudioScript profile.";
        return TryFormatTypeInfoCore(typeName, _vm.CompletionProvider.LatestTypeCheckResult,
                _vm.CompletionProvider.BuiltInApiCatalog, "Application API", out var info)
            ? info
            : "Type '" + typeName + "' not found.";
    }, ct);
    }

    /// <summary>
    /// A blank name is refused before any dispatcher work. The lookup then uses the active IDE
    /// Script's completion provider, or the view model's provider when no script tab is active.
    /// </summary>
    private async Task<string> LookupGlobalFunction(string functionName, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(functionName)) return "Provide a global function name.";
        if ((await GetActiveIdeScriptIdentity(ct)).HasValue)
        {
            var failure = await EnsureActiveIdeScriptCompilation(ct);
            if (failure != null) return failure.ToModelContent();
        }
        return await _dispatcher.InvokeAsync(() =>
    {
        CheckSemanticTarget("LookupGlobalFunction");
        var provider = _vm.ActiveTab is IdeScriptTabViewModel tab ? tab.CompletionProvider : _vm.CompletionProvider;
        var info = HoverInfoProvider.ResolveGlobalFunctionInfo(
            functionName, provider.LatestTypeCheckResult, includeDescriptions: true,
            builtInApiCatalog: provider.BuiltInApiCatalog);
        return string.IsNullOrWhiteSpace(info) ? "Global function '" + functionName + "' not found." : info;
    }, ct);
    }

    /// <summary>
    /// Resolution order: a blank name is not found, then the built-in catalog is tried, then
    /// missing type-check data yields true with an explanatory message, then the class registry is
    /// consulted.
    /// </summary>
    private static bool TryFormatTypeInfoCore(
        string typeName, TypeCheckResult? result, IBuiltInApiCatalog? catalog,
        string catalogKind, out string info)
    {
        info = ""; if (string.IsNullOrWhiteSpace(typeName)) return false;
        if (TryFormatCatalogTypeInfo(typeName, catalog, catalogKind, out info)) return true;
        if (result == null) { info = "No type check data available (compile the project first)."; return true; }
        if (!result.ClassRegistry.TryGetValue(typeName, out var type)) return false;
        var sb = new System.Text.StringBuilder();
        // The output is one block: name, kind and parent, then properties and method signatures
        // sorted case-insensitively by name. A class with one property "Count" of type Integer
        // adds "  Count As Integer".
        sb.AppendLine($"Type: {type.Name}"); sb.AppendLine($"Kind: {GetTypeKind(type.Name, result)}");
        if (type.Parent != null) sb.AppendLine($"Inherits: {type.Parent.Name}");
        if (result.ClassProperties.TryGetValue(type.Name, out var props) && props.Count > 0)
        {
            sb.AppendLine("\nProperties:");
            foreach (var (p, t) in props.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine($"  {p} As {t.Name}");
        }
        if (result.ClassMethodSignatures.TryGetValue(type.Name, out var methods) && methods.Count > 0)
        {
            sb.AppendLine("\nMethods:");
            // Overloads keep their stored order under each method name, and each signature's
            // description is printed indented beneath it when present.
            foreach (var (name, sigs) in methods.OrderBy(m => m.Key, StringComparer.OrdinalIgnoreCase))
                foreach (var sig in sigs)
                {
                    sb.AppendLine($"  {CompletionProvider.FormatMemberDetail(sig)}");
                    if (!string.IsNullOrWhiteSpace(sig.Description)) sb.AppendLine($"    {sig.Description}");
                }
        }
        info = sb.ToString().TrimEnd(); return true;
    }
}
