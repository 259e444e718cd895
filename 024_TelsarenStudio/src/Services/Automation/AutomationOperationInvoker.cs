/*
 * Turns one external call into one typed call on the automation service. The id selects a
 * descriptor. The descriptor's required capability must be in the granted set, and the JSON
 * parameters are read into the descriptor's parameter type. The service method matching the
 * descriptor then runs with a token linked to the caller's and set to fire at the deadline. Every
 * path ends in an AutomationInvocationResult: early checks and deadline expiry go through Failure,
 * and service results go through From, which turns the typed result into JSON. The invocation
 * context given at construction is handed only to the operations that change the solution or talk
 * to the user.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Automation.Operations;

namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Runs one automation operation named by its id for a caller outside the Studio: reads the JSON
/// parameters into the operation's parameter record, checks the capability it needs, calls the
/// automation service before the deadline and returns the outcome with the result as JSON.
/// </summary>
internal sealed class AutomationOperationInvoker
{
    /// <summary>
    /// Service that carries out every operation; this class only validates, converts and
    /// dispatches.
    /// </summary>
    private readonly IStudioAutomationService _service;
    /// <summary>
    /// Per-invocation context passed on to edits, output, notifications and input reads so the
    /// service can attribute and limit them.
    /// </summary>
    private readonly AutomationInvocationContext _invocation;

    public AutomationOperationInvoker(IStudioAutomationService service, AutomationInvocationContext invocation)
    {
        _service = service;
        _invocation = invocation;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure is returned: known id, granted
    /// capability, deadline not yet passed, then parameters that deserialize. Only then is the
    /// service called.
    /// </summary>
    public async Task<AutomationInvocationResult> InvokeAsync(
        string operationId,
        JsonElement parameters,
        IImmutableSet<string> grantedCapabilities,
        DateTimeOffset deadlineUtc,
        CancellationToken cancellationToken)
    {
        // An id with no descriptor fails before any capability or deadline check, so the message
        // never names a capability.
        if (!AutomationOperations.TryGet(operationId, out var descriptor))
            return Failure("invalid_arguments", "unknown_operation", $"Unknown automation operation '{operationId}'.");
        // Capabilities are compared as strings in the granted set, so the set's own comparer
        // decides case sensitivity.
        if (!grantedCapabilities.Contains(descriptor.RequiredCapability))
            return Failure("permission_denied", "capability_required", $"The operation needs the '{descriptor.RequiredCapability}' capability.");

        // Time left is measured once here and reused for the timer below. For example, a deadline
        // 2 s away gives a 2 s CancelAfter; a deadline already reached fails with no service call.
        var remaining = deadlineUtc - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
            return Failure("timed_out", "deadline_exceeded", "The request's deadline passed before it started.");

        object? arguments;
        try
        {
            // Absent or JSON null parameters are read as an empty object, so operations whose
            // parameter records need no fields still get an instance.
            arguments = parameters.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                ? JsonSerializer.Deserialize("{}", descriptor.ParametersType, AutomationJson.Options)
                : parameters.Deserialize(descriptor.ParametersType, AutomationJson.Options);
        }
        catch (JsonException exception)
        {
            // Malformed or mistyped JSON is reported with the serializer's own message rather than
            // thrown to the caller.
            return Failure("invalid_arguments", "invalid_parameters", exception.Message);
        }

        // Guards against the deserializer returning null, so the casts in the switch below never
        // see a null argument.
        if (arguments is null)
            return Failure("invalid_arguments", "invalid_parameters", "The operation's parameters are missing.");

        // The linked source fires on either the caller's cancellation or the deadline; disposing
        // it at the end of the method stops its timer.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // TimeSpan overload of CancelAfter, so the deadline is enforced relative to the moment
        // measured above, not to the wall clock.
        timeout.CancelAfter(remaining);
        var ct = timeout.Token;
        try
        {
            // The switch value is unused; each arm matches on descriptor equality and casts the
            // arguments to that descriptor's parameter type. The output, notification and input
            // operations take the invocation before the token, while the edit operations take it
            // after.
            return operationId switch
            {
                _ when descriptor == StudioOperations.GetInfo => From(await _service.GetStudioInfoAsync((StudioGetInfoParameters)arguments, ct)),
                _ when descriptor == SolutionOperations.GetSnapshot => From(await _service.GetSolutionSnapshotAsync((SolutionGetSnapshotParameters)arguments, ct)),
                _ when descriptor == SolutionOperations.Save => From(await _service.SaveSolutionAsync((SolutionSaveParameters)arguments, ct)),
                _ when descriptor == SolutionOperations.CreateSource => From(await _service.CreateSourceAsync((SourceCreateParameters)arguments, ct, _invocation)),
                _ when descriptor == SolutionOperations.MoveSource => From(await _service.MoveSourceAsync((SourceMoveParameters)arguments, ct, _invocation)),
                _ when descriptor == SolutionOperations.RenameSource => From(await _service.RenameSourceAsync((SourceRenameParameters)arguments, ct, _invocation)),
                _ when descriptor == ProjectOperations.GetActive => From(await _service.GetActiveProjectAsync((ProjectGetActiveParameters)arguments, ct)),
                _ when descriptor == ProjectOperations.ListDiagnostics => From(await _service.ListDiagnosticsAsync((DiagnosticsListParameters)arguments, ct)),
                _ when descriptor == ProjectOperations.Compile => From(await _service.CompileProjectAsync((ProjectCompileParameters)arguments, ct)),
                _ when descriptor == DocumentOperations.GetText => From(await _service.GetDocumentTextAsync((DocumentGetTextParameters)arguments, ct)),
                _ when descriptor == DocumentOperations.ApplyEdits => From(await _service.ApplyDocumentEditsAsync((DocumentApplyEditsParameters)arguments, ct, _invocation)),
                _ when descriptor == DocumentOperations.ReplaceText => From(await _service.ReplaceDocumentTextAsync((DocumentReplaceTextParameters)arguments, ct, _invocation)),
                _ when descriptor == EditorOperations.GetContext => From(await _service.GetEditorContextAsync((EditorGetContextParameters)arguments, ct)),
                _ when descriptor == EditorOperations.ReplaceSelection => From(await _service.ReplaceEditorSelectionAsync((EditorReplaceSelectionParameters)arguments, ct, _invocation)),
                _ when descriptor == EditorOperations.InsertText => From(await _service.InsertEditorTextAsync((EditorInsertTextParameters)arguments, ct, _invocation)),
                _ when descriptor == EditorOperations.OpenDocument => From(await _service.OpenDocumentAsync((EditorOpenDocumentParameters)arguments, ct)),
                _ when descriptor == StudioOperations.AppendOutput => From(await _service.AppendOutputAsync((OutputAppendParameters)arguments, _invocation, ct)),
                _ when descriptor == StudioOperations.ClearOutput => From(await _service.ClearOutputAsync((OutputClearParameters)arguments, _invocation, ct)),
                _ when descriptor == StudioOperations.ShowNotification => From(await _service.ShowNotificationAsync((NotificationShowParameters)arguments, _invocation, ct)),
                _ when descriptor == ScriptOperations.ReadInputLine => From(await _service.ReadScriptInputLineAsync((ScriptInputReadLineParameters)arguments, _invocation, ct)),
                _ when descriptor == RunOperations.GetState => From(await _service.GetRunStateAsync((RunGetStateParameters)arguments, ct)),
                _ when descriptor == RunOperations.Start => From(await _service.StartRunAsync((RunStartParameters)arguments, ct)),
                _ when descriptor == RunOperations.Stop => From(await _service.StopRunAsync((RunStopParameters)arguments, ct)),
                _ when descriptor == DocumentationOperations.Search => From(await _service.SearchDocumentationAsync((DocumentationSearchParameters)arguments, ct)),
                _ when descriptor == DocumentationOperations.ReadSection => From(await _service.ReadDocumentationSectionAsync((DocumentationReadSectionParameters)arguments, ct)),
                _ => Failure("invalid_arguments", "unknown_operation", $"Unknown automation operation '{operationId}'.")
            };
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Reached only when the deadline timer fired and the caller did not cancel. A caller's
            // own cancellation, or a cancellation raised inside the service for another reason,
            // propagates as an exception instead.
            return Failure("timed_out", "deadline_exceeded", "The operation did not complete before the request's deadline.");
        }
    }

    /// <summary>
    /// The result is turned into JSON only on success with a non-null value, so a failed operation
    /// carries status, code, message and any revision or version, with no result payload.
    /// </summary>
    private static AutomationInvocationResult From<TResult>(AutomationOperationResult<TResult> result) => new(
        result.Status,
        result.Code,
        result.Message,
        result.IsSuccess && result.Result is not null
            ? JsonSerializer.SerializeToElement(result.Result, AutomationJson.Options)
            : null,
        result.CurrentSolutionRevision,
        result.CurrentDocumentVersion);

    /// <summary>
    /// Failures raised here carry no result, solution revision or document version.
    /// </summary>
    private static AutomationInvocationResult Failure(string status, string code, string message) =>
        new(status, code, message, null, null, null);
}
