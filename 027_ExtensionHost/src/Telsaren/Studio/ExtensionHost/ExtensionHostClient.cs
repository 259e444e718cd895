/*
 * Exposes each Studio automation operation as a blocking request/response exchange over one shared
 * stream. Every public operation builds a parameter record and passes it to Invoke. Under a lock,
 * Invoke writes an envelope carrying the extension id, the granted capabilities and a deadline. It
 * then reads one reply and checks the protocol version and request id before returning the typed
 * result. Non-success replies become RuntimeError values whose exception type comes from
 * StudioScriptExceptionMap. Long text is split into chunks for output.append requests and for
 * SendOutput's one-way output frames, and both paths share the same lock.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Automation.Protocol;
using Telsaren.Studio.Automation.Scripting;
using Telsaren.VM;

namespace Telsaren.Studio.ExtensionHost;

internal sealed class ExtensionHostClient
{
    /// <summary>
    /// Chunk limit counted in UTF-16 chars, not bytes; ChunkOutput may cut one less to keep a
    /// surrogate pair whole.
    /// </summary>
    private const int MaximumOutputChunkCharacters = 65_536;
    /// <summary>
    /// Per-request cap; Invoke lowers it to the invocation deadline when that comes sooner.
    /// </summary>
    private static readonly TimeSpan DefaultOperationTimeout = TimeSpan.FromSeconds(30);

    private readonly Stream _stream;
    private readonly string _extensionId;
    private readonly ImmutableArray<string> _grantedCapabilities;
    private readonly DateTimeOffset _invocationDeadlineUtc;
    /// <summary>
    /// Held by Invoke across both the write and the read, so the reply it reads belongs to the
    /// request it just sent. SendOutput holds it around each frame it writes.
    /// </summary>
    private readonly object _transportGate;

    public ExtensionHostClient(Stream stream, string extensionId, ImmutableArray<string> grantedCapabilities, DateTimeOffset invocationDeadlineUtc)
    {
        _stream = stream;
        _extensionId = extensionId;
        _grantedCapabilities = grantedCapabilities;
        _invocationDeadlineUtc = invocationDeadlineUtc;
        _transportGate = new object();
    }

    public StudioGetInfoResult GetStudioInfo()
        => Invoke<StudioGetInfoParameters, StudioGetInfoResult>("studio.get-info", new());

    public EditorGetContextResult GetEditorContext()
        => Invoke<EditorGetContextParameters, EditorGetContextResult>("editor.get-context", new());

    public EditorReplaceSelectionResult ReplaceEditorSelection(string documentId, long expectedDocumentVersion, AutomationTextRange expectedSelection, string text)
        => Invoke<EditorReplaceSelectionParameters, EditorReplaceSelectionResult>(
            "editor.replace-selection",
            new(documentId, expectedDocumentVersion, expectedSelection, text));

    public EditorInsertTextResult InsertEditorText(string documentId, long expectedDocumentVersion, int expectedCaretOffset, string text)
        => Invoke<EditorInsertTextParameters, EditorInsertTextResult>(
            "editor.insert-text",
            new(documentId, expectedDocumentVersion, expectedCaretOffset, text));

    public void OpenDocument(string documentId, AutomationTextRange? revealRange)
        => Invoke<EditorOpenDocumentParameters, EditorOpenDocumentResult>(
            "editor.open-document",
            new(documentId, revealRange));

    public SolutionGetSnapshotResult GetSolutionSnapshot()
        => Invoke<SolutionGetSnapshotParameters, SolutionGetSnapshotResult>(
            "solution.get-snapshot",
            new());

    /// <summary>
    /// Sends the same solution.save operation as SaveSolution, but with false instead of true, and
    /// returns the reply.
    /// </summary>
    public SolutionSaveResult GetSolutionSaveState()
        => Invoke<SolutionSaveParameters, SolutionSaveResult>("solution.save", new(false));

    public void SaveSolution()
        => Invoke<SolutionSaveParameters, SolutionSaveResult>("solution.save", new(true));

    /// <summary>
    /// Returns null only when the error maps to StudioUnavailableException; other RuntimeErrors and
    /// stream failures still propagate.
    /// </summary>
    public SolutionGetSnapshotResult? TryGetSolutionSnapshot()
    {
        try
        {
            return GetSolutionSnapshot();
        }
        catch (RuntimeError exception) when (string.Equals(exception.ExceptionTypeName, "StudioUnavailableException", StringComparison.Ordinal))
        {
            return null;
        }
    }

    public ProjectGetActiveResult GetActiveProject()
        => Invoke<ProjectGetActiveParameters, ProjectGetActiveResult>(
            "project.get-active",
            new());

    public DocumentGetTextResult GetDocumentText(string documentId, AutomationTextRange? range = null)
        => Invoke<DocumentGetTextParameters, DocumentGetTextResult>(
            "document.get-text",
            new(documentId, range));

    public DocumentReplaceTextResult ReplaceDocumentText(string documentId, long expectedDocumentVersion, string text)
        => Invoke<DocumentReplaceTextParameters, DocumentReplaceTextResult>(
            "document.replace-text",
            new(documentId, expectedDocumentVersion, text));

    public DocumentApplyEditsResult ApplyDocumentEdits(
        string documentId,
        long expectedDocumentVersion,
        ImmutableArray<AutomationTextEdit> edits)
        => Invoke<DocumentApplyEditsParameters, DocumentApplyEditsResult>(
            "document.apply-edits",
            new(documentId, expectedDocumentVersion, edits));

    public SourceCreateResult CreateSource(SourceCreateParameters parameters)
        => Invoke<SourceCreateParameters, SourceCreateResult>("source.create", parameters);

    public SourceRenameResult RenameSource(SourceRenameParameters parameters)
        => Invoke<SourceRenameParameters, SourceRenameResult>("source.rename", parameters);

    public SourceMoveResult MoveSource(SourceMoveParameters parameters)
        => Invoke<SourceMoveParameters, SourceMoveResult>("source.move", parameters);

    public DiagnosticsListResult ListDiagnostics(string? projectId)
        => Invoke<DiagnosticsListParameters, DiagnosticsListResult>(
            "diagnostics.list",
            new(projectId));

    public ProjectCompileResult CompileProject(string projectId)
        => Invoke<ProjectCompileParameters, ProjectCompileResult>(
            "project.compile",
            new(projectId));

    public RunGetStateResult GetRunState()
        => Invoke<RunGetStateParameters, RunGetStateResult>(
            "run.get-state",
            new());

    public void StartRun()
        => Invoke<RunStartParameters, RunStartResult>("run.start", new());

    public void StopRun()
        => Invoke<RunStopParameters, RunStopResult>("run.stop", new());

    /// <summary>
    /// Sends one output.append per chunk and returns the last reply. For example, 150,000 chars go
    /// out as 65,536 + 65,536 + 18,928. Empty text yields no chunks, so the fallback still sends
    /// one request with an empty string.
    /// </summary>
    public OutputAppendResult AppendOutput(string text)
    {
        OutputAppendResult? result = null;
        foreach (var chunk in ChunkOutput(text))
        {
            result = Invoke<OutputAppendParameters, OutputAppendResult>(
                "output.append",
                new(chunk));
        }

        return result ?? Invoke<OutputAppendParameters, OutputAppendResult>(
            "output.append",
            new(string.Empty));
    }

    public void ShowNotification(string message, AutomationNotificationSeverity severity)
        => Invoke<NotificationShowParameters, NotificationShowResult>(
            "notification.show",
            new(message, severity));

    public void ClearOutput()
        => Invoke<OutputClearParameters, OutputClearResult>("output.clear", new());

    /// <summary>
    /// The reply's Text is returned as-is and may be null.
    /// </summary>
    public string? ReadInputLine()
        => Invoke<ScriptInputReadLineParameters, ScriptInputReadLineResult>(
            "script.input.read-line",
            new()).Text;

    /// <summary>
    /// Unlike AppendOutput, empty or null text sends nothing, and these output frames expect no
    /// reply. The stream tag is "stderr" or "stdout" depending on isError.
    /// </summary>
    public void SendOutput(string invocationId, string text, bool isError)
    {
        if (string.IsNullOrEmpty(text))
            return;
        foreach (var chunk in ChunkOutput(text))
        {
            var message = new ExtensionHostOutputMessage(
                1,
                "output",
                invocationId,
                isError ? "stderr" : "stdout",
                chunk);
            // The lock is taken per chunk, so each frame is written whole, and a request from
            // Invoke is never written in the middle of a frame.
            lock (_transportGate)
                ExtensionHostMessageSerializer.WriteAsync(_stream, message).AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Lazily yields consecutive slices covering the text in order; empty text yields nothing.
    /// </summary>
    private static IEnumerable<string> ChunkOutput(string text)
    {
        var start = 0;
        while (start < text.Length)
        {
            var length = Math.Min(MaximumOutputChunkCharacters, text.Length - start);
            // Keeps a surrogate pair together. For example, with a high surrogate at index 65,535
            // and its low surrogate at 65,536, the first slice is 65,535 chars and the next slice
            // starts at the high surrogate. A cut at the very end of the text is never shortened.
            if (start + length < text.Length && char.IsHighSurrogate(text[start + length - 1]) && char.IsLowSurrogate(text[start + length]))
                length--;
            yield return text[start..(start + length)];
            start += length;
        }
    }

    /// <summary>
    /// Callers must expect RuntimeError for any reply that is not a well-formed success, and
    /// exceptions from the serializer or stream when the transport fails.
    /// </summary>
    private TResult Invoke<TParameters, TResult>(string operationId, TParameters parameters)
        where TParameters : class
        where TResult : class
    {
        lock (_transportGate)
        {
            // A fresh id per request; the reply must echo it exactly, or it is rejected.
            var requestId = Guid.NewGuid().ToString("D");
            // Uses the earlier of now + 30 s and the invocation deadline. For example, if the
            // invocation deadline is 10 s away, the request carries that 10 s deadline.
            var operationDeadline = DateTimeOffset.UtcNow + DefaultOperationTimeout;
            if (_invocationDeadlineUtc < operationDeadline)
                operationDeadline = _invocationDeadlineUtc;
            var request = new AutomationRequestEnvelope<TParameters>(
                1,
                requestId,
                _extensionId,
                operationId,
                _grantedCapabilities,
                operationDeadline,
                parameters);

            // Blocks on the async serializer; the reply is read right away while the lock is still
            // held.
            ExtensionHostMessageSerializer.WriteAsync(_stream, request).AsTask().GetAwaiter().GetResult();
            using var document = ExtensionHostMessageSerializer.ReadAsync(_stream).AsTask().GetAwaiter().GetResult();

            AutomationResponseEnvelope<TResult>? response;
            try
            {
                // A null document is treated the same as a reply that cannot be parsed.
                response = document is null
                    ? null
                    : document.RootElement.Deserialize<AutomationResponseEnvelope<TResult>>(AutomationJson.Options);
            }
            catch (JsonException)
            {
                // A parse failure becomes a null response, so it is reported through the
                // malformed-response error below rather than as a JsonException.
                response = null;
            }

            // Checked before the status, so a mismatched or wrong-version reply is never trusted,
            // even if it claims success.
            if (response is null || response.ProtocolVersion != 1 || !string.Equals(response.RequestId, requestId, StringComparison.Ordinal))
                throw CreateOperationError("failed", "malformed_request", "Studio returned an invalid automation response.", null, null);

            // Any status other than the exact string "success" is passed on with its code for
            // exception mapping.
            if (!string.Equals(response.Status, "success", StringComparison.Ordinal))
                throw CreateOperationError(response.Status, response.Code, response.Message, response.CurrentSolutionRevision, response.CurrentDocumentVersion);
            // A success reply without a result is still an error, but it keeps the revision and
            // version fields the reply reported.
            if (response.Result is null)
                throw CreateOperationError(
                    "failed",
                    "malformed_request",
                    "Studio returned an automation response without a result.",
                    response.CurrentSolutionRevision,
                    response.CurrentDocumentVersion);
            return response.Result;
        }
    }

    /// <summary>
    /// Builds the error without throwing; callers throw it. Code defaults to "operation_failed".
    /// Only StudioConflictException gets CurrentSolutionRevision and CurrentDocumentVersion, each
    /// -1 when the reply gave none. A blank or whitespace-only message is replaced with a generic
    /// one.
    /// </summary>
    private static RuntimeError CreateOperationError(string status, string? code, string? message, long? currentSolutionRevision, long? currentDocumentVersion)
    {
        var exceptionType = StudioScriptExceptionMap.GetExceptionType(status, code);
        var extraFields = new Dictionary<string, Value>
        {
            ["Code"] = Value.Str(code ?? "operation_failed"),
        };
        if (string.Equals(exceptionType, "StudioConflictException", StringComparison.Ordinal))
        {
            extraFields["CurrentSolutionRevision"] = Value.Int(currentSolutionRevision ?? -1);
            extraFields["CurrentDocumentVersion"] = Value.Int(currentDocumentVersion ?? -1);
        }

        return new RuntimeError(
            string.IsNullOrWhiteSpace(message) ? "Studio could not complete the requested operation." : message,
            SourceLocation.None,
            ErrorCategory.General,
            exceptionType)
        {
            ExtraFields = extraFields,
        };
    }
}
