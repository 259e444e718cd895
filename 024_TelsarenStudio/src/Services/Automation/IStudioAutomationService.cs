/*
 * Defines the request-and-result boundary through which IDE scripts and external agents drive the
 * studio. Each operation takes a parameters object and a cancellation token, and returns an
 * AutomationOperationResult that wraps a typed result. The operations that change sources,
 * documents or editor text also take an optional invocation context. The output, notification and
 * script-input operations require one. CompleteInvocationAsync takes that same context on its own.
 */
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.Automation;

using DocumentationSearchResult = Telsaren.Studio.Automation.Operations.DocumentationSearchResult;

/// <summary>
/// Tells apart the two origins of an automation invocation: an IDE script or an external agent.
/// </summary>
internal enum AutomationInvocationOrigin
{
    IdeScript,
    ExternalAgent
}

/// <summary>
/// Resource-oriented application automation boundary.
/// </summary>
internal interface IStudioAutomationService
{
    /// <summary>
    /// Takes no invocation context. Only the create, move, rename, document edit and editor text
    /// operations here take an optional one.
    /// </summary>
    Task<AutomationOperationResult<StudioGetInfoResult>> GetStudioInfoAsync(
        StudioGetInfoParameters parameters,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<SolutionGetSnapshotResult>> GetSolutionSnapshotAsync(
        SolutionGetSnapshotParameters parameters,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a typed operation result. By contrast,
    /// IStudioAutomationCommandService.SaveSolutionAsync returns a plain bool.
    /// </summary>
    Task<AutomationOperationResult<SolutionSaveResult>> SaveSolutionAsync(
        SolutionSaveParameters parameters,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The invocation parameter comes after the cancellation token, which has a default. A caller
    /// that passes an invocation but no token must either name the argument or pass default
    /// explicitly.
    /// </summary>
    Task<AutomationOperationResult<SourceCreateResult>> CreateSourceAsync(
        SourceCreateParameters parameters,
        CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null);
    Task<AutomationOperationResult<SourceMoveResult>> MoveSourceAsync(
        SourceMoveParameters parameters,
        CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null);
    Task<AutomationOperationResult<SourceRenameResult>> RenameSourceAsync(
        SourceRenameParameters parameters,
        CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null);
    Task<AutomationOperationResult<ProjectGetActiveResult>> GetActiveProjectAsync(
        ProjectGetActiveParameters parameters,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<DocumentGetTextResult>> GetDocumentTextAsync(
        DocumentGetTextParameters parameters,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<DocumentApplyEditsResult>> ApplyDocumentEditsAsync(
        DocumentApplyEditsParameters parameters,
        CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null);
    Task<AutomationOperationResult<DocumentReplaceTextResult>> ReplaceDocumentTextAsync(
        DocumentReplaceTextParameters parameters,
        CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null);
    Task<AutomationOperationResult<EditorGetContextResult>> GetEditorContextAsync(
        EditorGetContextParameters parameters,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<EditorReplaceSelectionResult>> ReplaceEditorSelectionAsync(
        EditorReplaceSelectionParameters parameters,
        CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null);
    Task<AutomationOperationResult<EditorInsertTextResult>> InsertEditorTextAsync(
        EditorInsertTextParameters parameters,
        CancellationToken cancellationToken = default,
        AutomationInvocationContext? invocation = null);
    Task<AutomationOperationResult<EditorOpenDocumentResult>> OpenDocumentAsync(
        EditorOpenDocumentParameters parameters,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Here the invocation context comes before the cancellation token and has no default, so a
    /// caller cannot leave it out as it can with the editing operations above.
    /// </summary>
    Task<AutomationOperationResult<OutputAppendResult>> AppendOutputAsync(
        OutputAppendParameters parameters,
        AutomationInvocationContext invocation,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<OutputClearResult>> ClearOutputAsync(
        OutputClearParameters parameters,
        AutomationInvocationContext invocation,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<NotificationShowResult>> ShowNotificationAsync(
        NotificationShowParameters parameters,
        AutomationInvocationContext invocation,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<ScriptInputReadLineResult>> ReadScriptInputLineAsync(
        ScriptInputReadLineParameters parameters,
        AutomationInvocationContext invocation,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<DiagnosticsListResult>> ListDiagnosticsAsync(
        DiagnosticsListParameters parameters,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// This operation takes a parameters object. IStudioAutomationCompiler.CompileAsync instead
    /// takes sources and a target kind directly.
    /// </summary>
    Task<AutomationOperationResult<ProjectCompileResult>> CompileProjectAsync(
        ProjectCompileParameters parameters,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<RunGetStateResult>> GetRunStateAsync(
        RunGetStateParameters parameters,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Starting and stopping take parameter objects here. IStudioAutomationCommandService exposes
    /// the same actions as RunActiveProject and StopRunningProject, which return a plain bool.
    /// </summary>
    Task<AutomationOperationResult<RunStartResult>> StartRunAsync(
        RunStartParameters parameters,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<RunStopResult>> StopRunAsync(
        RunStopParameters parameters,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The result type is the one fixed by the using alias above, which points to the
    /// Automation.Operations namespace.
    /// </summary>
    Task<AutomationOperationResult<DocumentationSearchResult>> SearchDocumentationAsync(
        DocumentationSearchParameters parameters,
        CancellationToken cancellationToken = default);
    Task<AutomationOperationResult<DocumentationReadSectionResult>> ReadDocumentationSectionAsync(
        DocumentationReadSectionParameters parameters,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a plain Task with no result. It is the only member here whose required first
    /// parameter is the invocation context.
    /// </summary>
    Task CompleteInvocationAsync(AutomationInvocationContext invocation,
        CancellationToken cancellationToken = default);
}
