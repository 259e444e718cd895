/*
 * Carries out each automation operation against the Studio's open solution and UI. Almost every
 * operation runs as a delegate through OnUi or OnSolution on the dispatcher, and so touches the
 * solution, editor state and services on one thread. Writes take one of two paths. Source
 * creation, moving and renaming are checked against the solution revision. Text changes go through
 * EditDocument: it flushes editor edits, checks the document version, computes the new text and
 * hands it to the edit service. Results are built with Ok, Fail and the conflict helpers, and
 * successes carry the revision and version the caller needs for the next write. Documentation
 * search and reading, and the studio info, run directly without the dispatcher or a solution.
 */
using System.Collections.Immutable;
using Telsaren.Compiler;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.Automation;

using DocumentationSearchResult = Telsaren.Studio.Automation.Operations.DocumentationSearchResult;

/// <summary>
/// The Studio's automation boundary over the open solution: reads it as snapshots, and changes
/// it only through the edit, presentation and command services, so every change is undoable and
/// shows in the window. Work runs on the UI thread through the dispatcher. A write names the
/// document version or solution revision it was based on and is refused when that has moved on.
/// </summary>
internal sealed class StudioAutomationService : IStudioAutomationService
{
    /// <summary>
    /// Status string for every successful result; failures use other status strings such as
    /// "failed", "not_found", "conflict" and "invalid_arguments".
    /// </summary>
    private const string Success = "success";

    private readonly IStudioAutomationState _state;
    /// <summary>
    /// Null when the window has no edit service; every write then returns the "unavailable"
    /// failure.
    /// </summary>
    private readonly IStudioAutomationEditService? _edits;
    /// <summary>
    /// Null when the window has no presentation service; opening documents, output, notifications
    /// and script input then return "unavailable".
    /// </summary>
    private readonly IStudioAutomationPresentationService? _presentation;
    private readonly IStudioAutomationCommandService _commands;
    private readonly IStudioAutomationDispatcher _dispatcher;

    public StudioAutomationService(
        IStudioAutomationState state,
        IStudioAutomationEditService? automationEdits = null,
        IStudioAutomationPresentationService? presentation = null,
        IStudioAutomationCommandService? commands = null,
        IStudioAutomationDispatcher? dispatcher = null)
    {
        _state = state;
        _edits = automationEdits;
        _presentation = presentation;
        // Falls back to a command service named as unavailable, so save and run operations always
        // have an object to call.
        _commands = commands ?? new UnavailableStudioAutomationCommandService();
        // Defaults to the Avalonia dispatcher, which is what puts OnUi work on the UI thread.
        _dispatcher = dispatcher ?? new AvaloniaStudioAutomationDispatcher();
    }

    /// <summary>
    /// Reads only constant version values, so it succeeds even with no solution open and without
    /// going through the dispatcher.
    /// </summary>
    public Task<AutomationOperationResult<StudioGetInfoResult>> GetStudioInfoAsync(
        StudioGetInfoParameters parameters, CancellationToken cancellationToken = default) =>
        Task.FromResult(Ok(new StudioGetInfoResult(
            "Telsaren Studio",
            StudioBuildInfo.Version,
            StudioScriptingApiVersion.Current,
            AutomationApiVersion.Current,
            ExtensionHostProtocolVersion.Current)));

    public Task<AutomationOperationResult<SolutionGetSnapshotResult>> GetSolutionSnapshotAsync(
        SolutionGetSnapshotParameters parameters, CancellationToken cancellationToken = default) =>
        OnSolution(cancellationToken, solution => Ok(new SolutionGetSnapshotResult(Snapshot(solution)), solution.SolutionRevision));

    /// <summary>
    /// With PerformSave false, or when saving is not possible, it reports only whether a save could
    /// happen and does not save. Only the command state is read through the dispatcher; the save
    /// itself is awaited directly.
    /// </summary>
    public async Task<AutomationOperationResult<SolutionSaveResult>> SaveSolutionAsync(
        SolutionSaveParameters parameters, CancellationToken cancellationToken = default)
    {
        var state = await _dispatcher.InvokeAsync(_commands.GetState, cancellationToken);
        if (!parameters.PerformSave || !state.CanSaveSolution)
            return Ok(new SolutionSaveResult(state.CanSaveSolution, false));
        bool saved = await _commands.SaveSolutionAsync(cancellationToken);
        return Ok(new SolutionSaveResult(true, saved));
    }

    /// <summary>
    /// Order of checks: revision conflict, then edit service, name, and container project. A stale
    /// revision is therefore reported even when the other inputs are also wrong.
    /// </summary>
    public Task<AutomationOperationResult<SourceCreateResult>> CreateSourceAsync(
        SourceCreateParameters parameters, CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null) =>
        OnSolution(cancellationToken, solution =>
        {
            if (RevisionConflict<SourceCreateResult>(solution, parameters.ExpectedSolutionRevision) is { } conflict)
                return conflict;
            if (_edits is null)
                return Unavailable<SourceCreateResult>();
            if (!SourceFileNameRules.IsValidSourceItemName(parameters.Name))
                return Fail<SourceCreateResult>("invalid_arguments", "invalid_source_name", $"'{parameters.Name}' is not a valid source name.");
            // Only a Project-scoped container can resolve a project; any other scope leaves
            // project null and fails with project_not_found.
            var project = parameters.Container.Scope == AutomationSourceScope.Project
                ? solution.Projects.FirstOrDefault(p => p.Id == parameters.Container.ProjectId)
                : null;
            if (project is null)
                return Fail<SourceCreateResult>("not_found", "project_not_found", "Name an existing project for the new source.");

            // The kind is converted through its integer value, so the automation and model
            // source-kind enums must keep matching numbers. A missing parent module or text
            // becomes an empty string.
            var document = new SourceFile
            {
                Name = parameters.Name,
                Kind = (SourceKind)(int)parameters.Kind,
                Namespace = parameters.Namespace,
                Folder = parameters.Container.Folder,
                ParentModuleId = parameters.Container.ParentModuleId ?? "",
                Code = parameters.Text ?? "",
            };
            _edits.CreateSource(document, project, invocation);
            // Revision and version are read after the edit service has run, so they report the
            // values as they stand once the source exists.
            return Ok(new SourceCreateResult(DocumentSnapshot(document, project.Id)), solution.SolutionRevision, document.DocumentVersion);
        });

    public Task<AutomationOperationResult<SourceMoveResult>> MoveSourceAsync(
        SourceMoveParameters parameters, CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null) =>
        OnSolution(cancellationToken, solution =>
        {
            if (RevisionConflict<SourceMoveResult>(solution, parameters.ExpectedSolutionRevision) is { } conflict)
                return conflict;
            if (_edits is null)
                return Unavailable<SourceMoveResult>();
            // The parent is looked up like any document, shared or in a project; the project id
            // returned with it is ignored.
            var (document, projectId) = FindDocument(solution, parameters.DocumentId);
            var (parent, _) = FindDocument(solution, parameters.ParentModuleId);
            if (document is null || parent is null)
                return DocumentNotFound<SourceMoveResult>();
            // Only a document of module kind may receive another document; any other kind is
            // refused before the edit service is called.
            if (parent.Kind != SourceKind.Module)
                return Fail<SourceMoveResult>("invalid_arguments", "parent_not_module", $"'{parent.Name}' is not a module.");
            _edits.MoveSourceIntoModule(document, parent, invocation);
            return Ok(new SourceMoveResult(DocumentSnapshot(document, projectId)), solution.SolutionRevision, document.DocumentVersion);
        });

    public Task<AutomationOperationResult<SourceRenameResult>> RenameSourceAsync(
        SourceRenameParameters parameters, CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null) =>
        OnSolution(cancellationToken, solution =>
        {
            if (RevisionConflict<SourceRenameResult>(solution, parameters.ExpectedSolutionRevision) is { } conflict)
                return conflict;
            if (_edits is null)
                return Unavailable<SourceRenameResult>();
            // Lookup happens before name validation, so an unknown id is reported as not found
            // even when the new name is also invalid.
            var (document, projectId) = FindDocument(solution, parameters.DocumentId);
            if (document is null)
                return DocumentNotFound<SourceRenameResult>();
            if (!SourceFileNameRules.IsValidSourceItemName(parameters.NewName))
                return Fail<SourceRenameResult>("invalid_arguments", "invalid_source_name", $"'{parameters.NewName}' is not a valid source name.");
            _edits.RenameSource(document, parameters.NewName, invocation);
            return Ok(new SourceRenameResult(DocumentSnapshot(document, projectId)), solution.SolutionRevision, document.DocumentVersion);
        });

    public Task<AutomationOperationResult<ProjectGetActiveResult>> GetActiveProjectAsync(
        ProjectGetActiveParameters parameters, CancellationToken cancellationToken = default) =>
        OnSolution(cancellationToken, solution =>
            Ok(new ProjectGetActiveResult(_state.ActiveProject is { } active ? ProjectSnapshot(active) : null), solution.SolutionRevision));

    public Task<AutomationOperationResult<DocumentGetTextResult>> GetDocumentTextAsync(
        DocumentGetTextParameters parameters, CancellationToken cancellationToken = default) =>
        OnSolution(cancellationToken, solution =>
        {
            // Pending editor edits are flushed first, so the text and version returned include
            // what the user has typed but not yet committed.
            _state.FlushOpenEditorEdits();
            var (document, projectId) = FindDocument(solution, parameters.DocumentId);
            if (document is null)
                return DocumentNotFound<DocumentGetTextResult>();
            string text = document.Code ?? "";
            int start = 0;
            int length = text.Length;
            if (parameters.Range is { } range)
            {
                // The range must lie inside the text. For example, with 10 characters, Start 8
                // Length 2 returns the last two characters, while Start 8 Length 3 ends at 11 and
                // fails. The result also reports the start and the full text length.
                if (range.Start < 0 || range.Length < 0 || range.Start + range.Length > text.Length)
                    return Fail<DocumentGetTextResult>("invalid_arguments", "invalid_range", "The range lies outside the document.");
                (start, length) = (range.Start, range.Length);
            }

            return Ok(new DocumentGetTextResult(DocumentSnapshot(document, projectId), text.Substring(start, length), start, text.Length),
                solution.SolutionRevision, document.DocumentVersion);
        });

    public Task<AutomationOperationResult<DocumentApplyEditsResult>> ApplyDocumentEditsAsync(
        DocumentApplyEditsParameters parameters, CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null) =>
        EditDocument(parameters.DocumentId, parameters.ExpectedDocumentVersion, invocation, cancellationToken, text =>
        {
            // Edits are applied from the end of the text backwards, so each one's offsets still
            // refer to the text the caller read; overlapping edits are refused.
            int limit = text.Length;
            var edited = text;
            // Default edit arrays count as no edits. For example, on "abcdef", edits (4,2,"X") and
            // (1,2,"Y") give "abcdX" with limit 4, then "aYdX". An edit at (3,2) would end at 5,
            // past the limit of 4, so the whole change is refused and nothing is applied.
            foreach (var edit in (parameters.Edits.IsDefault ? [] : parameters.Edits).OrderByDescending(e => e.Start))
            {
                if (edit.Start < 0 || edit.Length < 0 || edit.Start + edit.Length > limit)
                    return null;
                edited = edited.Remove(edit.Start, edit.Length).Insert(edit.Start, edit.NewText ?? "");
                limit = edit.Start;
            }
            return edited;
        }, document => new DocumentApplyEditsResult(document.Id));

    /// <summary>
    /// Replaces the whole document text; the version check in EditDocument is the only guard, and a
    /// null text empties the document.
    /// </summary>
    public Task<AutomationOperationResult<DocumentReplaceTextResult>> ReplaceDocumentTextAsync(
        DocumentReplaceTextParameters parameters, CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null) =>
        EditDocument(parameters.DocumentId, parameters.ExpectedDocumentVersion, invocation, cancellationToken,
            _ => parameters.Text ?? "", document => new DocumentReplaceTextResult(document.Id));

    public Task<AutomationOperationResult<EditorGetContextResult>> GetEditorContextAsync(
        EditorGetContextParameters parameters, CancellationToken cancellationToken = default) =>
        OnSolution(cancellationToken, solution =>
        {
            var editor = _state.GetEditorState();
            if (editor?.Document is not { } document)
                return Fail<EditorGetContextResult>("not_found", "no_active_editor", "No source editor is active.");
            // The member's range covers only the start of its opener line, with zero length.
            var member = editor.SelectedMember is { } selected
                ? new AutomationSelectedMember(selected.Name, selected.Kind.ToString(), MemberRange(document.Code ?? "", selected))
                : null!;
            var context = new AutomationEditorContext(
                editor.Project?.Id ?? "",
                document.Id,
                editor.CaretOffset,
                new AutomationTextRange(editor.SelectionStart ?? editor.CaretOffset ?? 0, editor.SelectionLength),
                member);
            return Ok(new EditorGetContextResult(context), solution.SolutionRevision, document.DocumentVersion);
        });

    public Task<AutomationOperationResult<EditorReplaceSelectionResult>> ReplaceEditorSelectionAsync(
        EditorReplaceSelectionParameters parameters, CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null) =>
        EditDocument(parameters.DocumentId, parameters.ExpectedDocumentVersion, invocation, cancellationToken, text =>
        {
            // The edit applies only if the editor still shows this document with exactly the
            // expected selection. Any drift makes the edit function return null, reported as
            // edit_out_of_range rather than as a conflict.
            var range = parameters.ExpectedSelection;
            var editor = _state.GetEditorState();
            if (editor?.Document?.Id != parameters.DocumentId ||
                (editor.SelectionStart ?? editor.CaretOffset) != range.Start || editor.SelectionLength != range.Length ||
                range.Start < 0 || range.Start + range.Length > text.Length)
                return null;
            return text.Remove(range.Start, range.Length).Insert(range.Start, parameters.Text ?? "");
        }, (document, projectId) => new EditorReplaceSelectionResult(DocumentSnapshot(document, projectId)));

    public Task<AutomationOperationResult<EditorInsertTextResult>> InsertEditorTextAsync(
        EditorInsertTextParameters parameters, CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null) =>
        EditDocument(parameters.DocumentId, parameters.ExpectedDocumentVersion, invocation, cancellationToken, text =>
        {
            var editor = _state.GetEditorState();
            int caret = parameters.ExpectedCaretOffset;
            // The caret must still sit at the expected offset. Offsets may equal the text length,
            // so inserting at the very end is allowed.
            if (editor?.Document?.Id != parameters.DocumentId || editor.CaretOffset != caret || caret < 0 || caret > text.Length)
                return null;
            return text.Insert(caret, parameters.Text ?? "");
        }, (document, projectId) => new EditorInsertTextResult(DocumentSnapshot(document, projectId)));

    public Task<AutomationOperationResult<EditorOpenDocumentResult>> OpenDocumentAsync(
        EditorOpenDocumentParameters parameters, CancellationToken cancellationToken = default) =>
        OnSolution(cancellationToken, solution =>
        {
            // Lookup comes before the presentation check, so an unknown id is reported as not
            // found even in a window without a presentation service.
            var (document, _) = FindDocument(solution, parameters.DocumentId);
            if (document is null)
                return DocumentNotFound<EditorOpenDocumentResult>();
            if (_presentation is null)
                return Unavailable<EditorOpenDocumentResult>();
            _presentation.OpenDocument(document, parameters.RevealRange);
            return Ok(new EditorOpenDocumentResult(), solution.SolutionRevision, document.DocumentVersion);
        });

    public Task<AutomationOperationResult<OutputAppendResult>> AppendOutputAsync(
        OutputAppendParameters parameters, AutomationInvocationContext invocation,
        CancellationToken cancellationToken = default) =>
        OnUi(cancellationToken, () =>
        {
            if (_presentation is null)
                return Unavailable<OutputAppendResult>();
            // The invocation context decides how much of the text is accepted. Only the accepted
            // part reaches the output panel, and the result reports the retained count.
            var reservation = invocation.ReserveOutput(parameters.Text ?? "");
            _presentation.AppendOutput(invocation.CallerId, invocation.InvocationId, reservation.AcceptedText);
            return Ok(new OutputAppendResult(reservation.RetainedCharacterCount));
        });

    public Task<AutomationOperationResult<OutputClearResult>> ClearOutputAsync(
        OutputClearParameters parameters, AutomationInvocationContext invocation,
        CancellationToken cancellationToken = default) =>
        OnUi(cancellationToken, () =>
        {
            if (_presentation is null)
                return Unavailable<OutputClearResult>();
            // Retention is reset before the panel is cleared, so later appends in this invocation
            // are counted from zero.
            invocation.ResetOutputRetention();
            _presentation.ClearOutput(invocation.CallerId, invocation.InvocationId);
            return Ok(new OutputClearResult());
        });

    public Task<AutomationOperationResult<NotificationShowResult>> ShowNotificationAsync(
        NotificationShowParameters parameters, AutomationInvocationContext invocation,
        CancellationToken cancellationToken = default) =>
        OnUi(cancellationToken, () =>
        {
            if (_presentation is null)
                return Unavailable<NotificationShowResult>();
            // Each invocation may show a bounded number of notifications; past the limit the call
            // fails with status "failed" and nothing is shown.
            if (!invocation.TryReserveNotification())
                return Fail<NotificationShowResult>("failed", "notification_limit",
                    $"An invocation may show at most {AutomationInvocationContext.MaximumNotifications} notifications.");
            _presentation.ShowNotification(invocation.CallerId, parameters.Message ?? "", parameters.Severity);
            return Ok(new NotificationShowResult());
        });

    public async Task<AutomationOperationResult<ScriptInputReadLineResult>> ReadScriptInputLineAsync(
        ScriptInputReadLineParameters parameters, AutomationInvocationContext invocation,
        CancellationToken cancellationToken = default)
    {
        if (_presentation is null)
            return Unavailable<ScriptInputReadLineResult>();
        // The dispatcher only starts the read on the UI thread and hands back its task. Awaiting
        // that task happens after the dispatcher call, so waiting for the user's line does not
        // hold the UI thread.
        var read = await _dispatcher.InvokeAsync(
            () => _presentation.ReadInputLineAsync(invocation.CallerId, invocation.InvocationId, cancellationToken),
            cancellationToken);
        return Ok(new ScriptInputReadLineResult(await read));
    }

    /// <summary>
    /// Unlike compile, this reads the current diagnostics without flushing editor edits first.
    /// </summary>
    public Task<AutomationOperationResult<DiagnosticsListResult>> ListDiagnosticsAsync(
        DiagnosticsListParameters parameters, CancellationToken cancellationToken = default) =>
        OnSolution(cancellationToken, solution =>
            Ok(new DiagnosticsListResult(Diagnostics(solution, parameters.ProjectId)), solution.SolutionRevision));

    /// <summary>
    /// The Studio compiles the open solution in the background as it changes; the compile result
    /// is that analysis once the open editors' edits are flushed into it.
    /// </summary>
    public Task<AutomationOperationResult<ProjectCompileResult>> CompileProjectAsync(
        ProjectCompileParameters parameters, CancellationToken cancellationToken = default) =>
        OnSolution(cancellationToken, solution =>
        {
            // An unknown project id fails before editor edits are flushed.
            if (solution.Projects.All(p => p.Id != parameters.ProjectId))
                return Fail<ProjectCompileResult>("not_found", "project_not_found", "No project has that id.");
            _state.FlushOpenEditorEdits();
            var diagnostics = Diagnostics(solution, parameters.ProjectId);
            // Success means no diagnostic has Error severity, so an empty list counts as a
            // successful compile.
            return Ok(new ProjectCompileResult(diagnostics.All(d => d.Severity != AutomationDiagnosticSeverity.Error), diagnostics),
                solution.SolutionRevision);
        });

    public Task<AutomationOperationResult<RunGetStateResult>> GetRunStateAsync(
        RunGetStateParameters parameters, CancellationToken cancellationToken = default) =>
        OnUi(cancellationToken, () =>
        {
            var state = _commands.GetState();
            // All three flags come from the command state on the UI thread.
            return Ok(new RunGetStateResult(state.CanStopRunningProject, state.CanRunActiveProject, state.CanStopRunningProject));
        });

    public Task<AutomationOperationResult<RunStartResult>> StartRunAsync(
        RunStartParameters parameters, CancellationToken cancellationToken = default) =>
        OnUi(cancellationToken, () => _commands.RunActiveProject()
            ? Ok(new RunStartResult())
            : Fail<RunStartResult>("failed", "run_unavailable", "The active project cannot be run now."));

    public Task<AutomationOperationResult<RunStopResult>> StopRunAsync(
        RunStopParameters parameters, CancellationToken cancellationToken = default) =>
        OnUi(cancellationToken, () => _commands.StopRunningProject()
            ? Ok(new RunStopResult())
            : Fail<RunStopResult>("failed", "nothing_running", "No project is running."));

    public Task<AutomationOperationResult<DocumentationSearchResult>> SearchDocumentationAsync(
        DocumentationSearchParameters parameters, CancellationToken cancellationToken = default)
    {
        // The result count is clamped: 0 becomes 1 and 100 becomes 25.
        int max = Math.Clamp(parameters.MaxResults, 1, 25);
        // Runs directly on the calling thread against the documentation index, not through the
        // dispatcher, and needs no open solution.
        var results = DocsIndex.Instance.SearchDetailed(parameters.Query ?? "")
            .Take(max)
            .Select(match => new DocumentationSearchResultEntry(
                match.Section.Id,
                Title(match.Section),
                Category(match.Section),
                DocsIndex.CreateCompactPreview(match.Section.Content),
                (DocumentationMatchQuality)(int)match.MatchKind,
                match.MatchedTermCount,
                match.QueryTermCount))
            .ToImmutableArray();
        return Task.FromResult(Ok(new DocumentationSearchResult(results)));
    }

    public Task<AutomationOperationResult<DocumentationReadSectionResult>> ReadDocumentationSectionAsync(
        DocumentationReadSectionParameters parameters, CancellationToken cancellationToken = default)
    {
        var section = DocsIndex.Instance.GetSection(parameters.SectionId ?? "");
        if (section is null)
            return Task.FromResult(Fail<DocumentationReadSectionResult>("not_found", "section_not_found", "No documentation section has that id."));
        int total = section.Content.Length;
        // The offset must point inside the content, except that an empty section accepts offset 0.
        if (parameters.Offset < 0 || (total > 0 && parameters.Offset >= total))
            return Task.FromResult(Fail<DocumentationReadSectionResult>("invalid_arguments", "invalid_offset", $"The offset must be between 0 and {Math.Max(0, total - 1)}."));
        // The length is clamped to 1..64,000, then cut to what remains. For example, content of
        // 100,000 characters read at offset 0 returns 64,000 and reports 64,000 as the next
        // offset; read at offset 90,000 it returns 10,000 with no next offset. An empty section
        // returns an empty slice.
        int length = Math.Min(Math.Clamp(parameters.MaxCharacters, 1, 64_000), total - parameters.Offset);
        int end = parameters.Offset + length;
        return Task.FromResult(Ok(new DocumentationReadSectionResult(
            section.Id, Title(section), section.Content.Substring(parameters.Offset, length), parameters.Offset, total,
            end < total ? end : null)));
    }

    /// <summary>
    /// Without an edit service there is nothing to complete. Otherwise the edit service's
    /// completion runs on the UI thread; the true value returned there is discarded.
    /// </summary>
    public Task CompleteInvocationAsync(AutomationInvocationContext invocation, CancellationToken cancellationToken = default) =>
        _edits is null
            ? Task.CompletedTask
            : _dispatcher.InvokeAsync(() => { _edits.CompleteInvocation(invocation); return true; }, cancellationToken).AsTask();

    /// <summary>
    /// Adapter for callers whose result needs only the document; the project id is dropped.
    /// </summary>
    private Task<AutomationOperationResult<TResult>> EditDocument<TResult>(
        string documentId, long expectedVersion, AutomationInvocationContext? invocation, CancellationToken cancellationToken,
        Func<string, string?> edit, Func<SourceFile, TResult> result) =>
        EditDocument(documentId, expectedVersion, invocation, cancellationToken, edit, (document, _) => result(document));

    /// <summary>
    /// Applies one text change to a document through the edit service after checking the version
    /// the caller read; edit returns null when the change does not fit the current text.
    /// </summary>
    private Task<AutomationOperationResult<TResult>> EditDocument<TResult>(
        string documentId, long expectedVersion, AutomationInvocationContext? invocation, CancellationToken cancellationToken,
        Func<string, string?> edit, Func<SourceFile, string?, TResult> result) =>
        OnSolution(cancellationToken, solution =>
        {
            // Steps are ordered: check the service, flush editor edits so the text and version are
            // current, then find the document, check the version, compute the text and apply it.
            // Flushing after the version check would compare against stale state.
            if (_edits is null)
                return Unavailable<TResult>();
            _state.FlushOpenEditorEdits();
            var (document, projectId) = FindDocument(solution, documentId);
            if (document is null)
                return DocumentNotFound<TResult>();
            // An unflushed source draft counts as a conflict even when the version matches. The
            // conflict result carries the current revision and version so the caller can read
            // again.
            if (document.DocumentVersion != expectedVersion || _state.HasUncommittedSourceDraft(documentId))
                return new AutomationOperationResult<TResult>("conflict", "document_version_conflict",
                    "The document changed after it was read.", default, solution.SolutionRevision, document.DocumentVersion);
            // A null code is treated as empty text, so offsets are validated against length 0.
            var newText = edit(document.Code ?? "");
            if (newText is null)
                return Fail<TResult>("invalid_arguments", "edit_out_of_range", "The edit does not fit the document's current text or editor state.");
            _edits.ApplyDocumentText(document, newText, invocation);
            // The version is read after ApplyDocumentText, so the caller receives the value to
            // name in its next edit.
            return Ok(result(document, projectId), solution.SolutionRevision, document.DocumentVersion);
        });

    private Task<AutomationOperationResult<TResult>> OnSolution<TResult>(
        CancellationToken cancellationToken, Func<TelsarenSolution, AutomationOperationResult<TResult>> operation) =>
        OnUi(cancellationToken, () => _state.CurrentSolution is { } solution
            ? operation(solution)
            : Fail<TResult>("not_found", "no_solution", "No solution is open in Telsaren Studio."));

    private Task<AutomationOperationResult<TResult>> OnUi<TResult>(
        CancellationToken cancellationToken, Func<AutomationOperationResult<TResult>> operation) =>
        _dispatcher.InvokeAsync(operation, cancellationToken).AsTask();

    /// <summary>
    /// Returns null when the revision matches, which lets callers write it as an `is { } conflict`
    /// pattern. A mismatch carries the current revision.
    /// </summary>
    private static AutomationOperationResult<TResult>? RevisionConflict<TResult>(TelsarenSolution solution, long expectedRevision) =>
        solution.SolutionRevision == expectedRevision
            ? null
            : new AutomationOperationResult<TResult>("conflict", "solution_revision_conflict",
                "The solution changed after it was read.", default, solution.SolutionRevision);

    /// <summary>
    /// Successes leave code and message null; revision and version are included only when passed.
    /// </summary>
    private static AutomationOperationResult<TResult> Ok<TResult>(TResult result, long? solutionRevision = null, long? documentVersion = null) =>
        new(Success, null, null, result, solutionRevision, documentVersion);

    /// <summary>
    /// Plain failures carry no revision or version; the conflict results are built separately.
    /// </summary>
    private static AutomationOperationResult<TResult> Fail<TResult>(string status, string code, string message) =>
        new(status, code, message, default);

    private static AutomationOperationResult<TResult> DocumentNotFound<TResult>() =>
        Fail<TResult>("not_found", "document_not_found", "No source document has that id.");

    private static AutomationOperationResult<TResult> Unavailable<TResult>() =>
        Fail<TResult>("failed", "unavailable", "This operation is not available in this Studio window.");

    /// <summary>
    /// Shared documents get a null project id. With no active project, the active id is an empty
    /// string.
    /// </summary>
    private AutomationSolutionSnapshot Snapshot(TelsarenSolution solution) => new(
        solution.Id,
        solution.Name,
        _state.ActiveProject?.Id ?? "",
        solution.SolutionRevision,
        [.. solution.SharedCode.Select(document => DocumentSnapshot(document, null))],
        [.. solution.Projects.Select(ProjectSnapshot)]);

    private static AutomationProjectSnapshot ProjectSnapshot(TelsarenProject project) => new(
        project.Id,
        project.Name,
        (AutomationProjectKind)(int)project.Type,
        [.. project.Sources.Select(document => DocumentSnapshot(document, project.Id))]);

    /// <summary>
    /// An empty parent module id is reported as null, and the length is that of the current code, 0
    /// when there is none.
    /// </summary>
    private static AutomationDocumentSnapshot DocumentSnapshot(SourceFile document, string? projectId) => new(
        document.Id,
        document.Name,
        (AutomationSourceKind)(int)document.Kind,
        projectId,
        document.Folder ?? "",
        string.IsNullOrEmpty(document.ParentModuleId) ? null : document.ParentModuleId,
        document.DocumentVersion,
        document.Code?.Length ?? 0);

    /// <summary>
    /// The document with that id, shared or in a project, with its project's id (null when shared).
    /// </summary>
    private static (SourceFile? Document, string? ProjectId) FindDocument(TelsarenSolution solution, string? documentId)
    {
        // A null or empty id never matches any document.
        if (string.IsNullOrEmpty(documentId))
            return (null, null);
        // Ids are compared ordinally and ignoring case. Shared code is searched before projects,
        // so a shared document wins over a project document with the same id.
        if (solution.SharedCode.FirstOrDefault(d => string.Equals(d.Id, documentId, StringComparison.OrdinalIgnoreCase)) is { } shared)
            return (shared, null);
        foreach (var project in solution.Projects)
        {
            if (project.Sources.FirstOrDefault(d => string.Equals(d.Id, documentId, StringComparison.OrdinalIgnoreCase)) is { } document)
                return (document, project.Id);
        }
        return (null, null);
    }

    /// <summary>
    /// The current analysis, each diagnostic placed on the document whose name its file names;
    /// with a project id, only that project's and the shared documents' diagnostics.
    /// </summary>
    private ImmutableArray<AutomationDiagnostic> Diagnostics(TelsarenSolution solution, string? projectId)
    {
        // One flat list pairs each document with its project id, null for shared code, so every
        // diagnostic can be matched against it.
        var documents = solution.SharedCode.Select(d => (Document: d, ProjectId: (string?)null))
            .Concat(solution.Projects.SelectMany(p => p.Sources.Select(d => (Document: d, ProjectId: (string?)p.Id))))
            .ToList();
        var diagnostics = ImmutableArray.CreateBuilder<AutomationDiagnostic>();
        foreach (var error in _state.CurrentDiagnostics)
        {
            // Diagnostics are matched to documents by file name without extension, ignoring case.
            // The first document with that name wins, and a diagnostic with no match gets an empty
            // document id.
            var name = Path.GetFileNameWithoutExtension(error.File ?? "");
            var owner = documents.FirstOrDefault(d => string.Equals(d.Document.Name, name, StringComparison.OrdinalIgnoreCase));
            // With a project id, only diagnostics owned by another project's document are skipped.
            // Shared-code and unmatched diagnostics are always kept.
            if (projectId is not null && owner.Document is not null && owner.ProjectId is not null && owner.ProjectId != projectId)
                continue;
            diagnostics.Add(new AutomationDiagnostic(
                owner.Document?.Id ?? "",
                error.Severity switch
                {
                    DiagnosticSeverity.Warning => AutomationDiagnosticSeverity.Warning,
                    DiagnosticSeverity.Info => AutomationDiagnosticSeverity.Information,
                    _ => AutomationDiagnosticSeverity.Error
                },
                error.Code ?? error.Phase,
                error.Message,
                new AutomationTextRange(Math.Max(0, error.StartOffset), Math.Max(0, error.EndOffset - error.StartOffset))));
        }
        return diagnostics.ToImmutable();
    }

    private static AutomationTextRange MemberRange(string text, MemberInfo member)
    {
        // The result of TryGetLineBounds is not checked; the start it writes out becomes the range
        // start.
        AutomationTextCoordinates.TryGetLineBounds(text, member.OpenerLine, out int start, out _);
        return new AutomationTextRange(start, 0);
    }

    private static string Title(DocSection section)
    {
        // The title is the last breadcrumb part. For example, "Language > Types > Records" gives
        // "Records"; a breadcrumb with no separator is returned whole.
        int at = section.Breadcrumb.LastIndexOf(" > ", StringComparison.Ordinal);
        return at < 0 ? section.Breadcrumb : section.Breadcrumb[(at + 3)..];
    }

    private static string Category(DocSection section)
    {
        // The category is the first breadcrumb part, so the same example gives "Language".
        int at = section.Breadcrumb.IndexOf(" > ", StringComparison.Ordinal);
        return at < 0 ? section.Breadcrumb : section.Breadcrumb[..at];
    }
}
