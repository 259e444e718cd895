/*
 * Handles browser reports for PDF viewer controls, radio-button group exclusivity, tab moves, tab
 * input eligibility and tag-field edits. PDF reports are checked against the current page
 * activation, the control and the viewer's load generation before they change properties; the
 * resulting state snapshots are queued and later drained into one batch event. Viewer data is
 * retired when a page activation replaces the controls, and reset when the session is disposed.
 * Tag-field edits are admitted by a strictly rising client sequence. They are then either applied
 * directly, or split into candidates that each pass through the TagParsing handler, synchronously
 * on the VM thread or through chained hosted callbacks that end in the same finishing steps.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Telsaren.StdLib;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.PDFViewer;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession : IDisposable
{
    /// <summary>
    /// Debugger commands are pumped on the VM thread before the report is applied, so the report
    /// runs after any queued debugger work.
    /// </summary>
    public Task<WebDispatchResult> DispatchPdfReportAsync(WebPdfReportRequest request, CancellationToken cancellationToken)
        => RunOnVmThreadAsync(_ => { _vm.PumpDebuggerCommands(); return ApplyPdfReport(request); }, cancellationToken);

    private WebDispatchResult ApplyPdfReport(WebPdfReportRequest request)
    {
        // _current is read once, so every check below and the returned activation id refer to the
        // same page even if the field is replaced.
        var current = _current;
        // An activation mismatch means the report came from a page that has since been replaced.
        if (current is null || request.ActivationId != current.ActivationId)
            return WebDispatchResult.StalePage();
        if (!current.ById.TryGetValue(request.ControlId!, out var state) ||
            !state.IsPdfViewer)
            return WebDispatchResult.UnknownControl();
        // A generation mismatch means the report belongs to an earlier load, since
        // RetirePdfViewersForPage increments Generation. It is then acknowledged as Applied with
        // no effect rather than rejected.
        var data = state.PdfData;
        if (data is null || request.Generation != data.Generation)
            return WebDispatchResult.Applied(current.ActivationId, Array.Empty<WebPatch>());
        switch (request.Kind)
        {
            case "ready":
                // A ready report is accepted only while Loading, so a duplicate or late ready
                // report changes nothing.
                if (data.Phase != WebPdfLoadPhase.Loading)
                    return WebDispatchResult.Applied(current.ActivationId, Array.Empty<WebPatch>());
                // Page counts outside 1 to 1000 turn the load into a TooLarge failure. For
                // example, 0 or 1001 pages fail, while 1 and 1000 succeed.
                if (request.PageCount is < 1 or > 1000)
                    PdfFail(state, WebPdfViewerError.TooLarge, "The document exceeds the size or page limits.");
                else PdfSucceed(state, request.PageCount, ClampPdfMeasurement(request.EffectiveZoom));
                break;
            case "failed":
                if (data.Phase != WebPdfLoadPhase.Loading) return WebDispatchResult.Applied(current.ActivationId, Array.Empty<WebPatch>());
                // An unrecognised error code makes the whole event invalid instead of failing the
                // viewer with an unknown error.
                if (!WebPdfViewerProtocol.TryErrorValue(request.ErrorCode, out var code)) return WebDispatchResult.InvalidEvent();
                PdfFail(state, (WebPdfViewerError)code, WebPdfErrorMessages.Sanitise(code, request.ErrorMessage));
                break;
            case "pageChanged":
                // The page change is ignored unless the viewer is loaded, the index lies inside
                // the reported count, that count equals the stored PageCount, and the index
                // differs from the current one. With PageCount 5, index 5 is rejected, and
                // re-reporting the current page raises no event.
                if (data.Phase != WebPdfLoadPhase.Loaded || request.PageIndex < 0 || request.PageIndex >= request.PageCount || request.PageCount != state.GetProperty("PageCount").IntegerValue || state.GetProperty("PageIndex").IntegerValue == request.PageIndex) break;
                state.SetProperty("PageIndex", WebPropertyValue.Integer(request.PageIndex));
                // The state snapshot is queued before the PageChanged event, so both leave in the
                // same dispatch.
                EnqueuePdfStateForActiveControl(state.Instance);
                EnqueueControlEvent(state.Instance, "PDFViewer", "PageChanged");
                break;
            case "zoomApplied":
                // A zoom outside 0.1 to 8, a non-finite zoom, an unknown zoom mode or an unloaded
                // viewer makes the report a silent no-op.
                if (!WebPdfViewerProtocol.TryZoomModeValue(request.ZoomMode, out var mode) ||
                    !double.IsFinite(request.Zoom) || request.Zoom < 0.1 || request.Zoom > 8 ||
                    data.Phase != WebPdfLoadPhase.Loaded) break;
                PdfZoomApplied(state, request.Zoom, mode);
                break;
            case "effectiveZoom":
                if (data.Phase != WebPdfLoadPhase.Loaded) break;
                state.SetProperty("EffectiveZoom", WebPropertyValue.Double(ClampPdfMeasurement(request.EffectiveZoom)));
                EnqueuePdfStateForActiveControl(state.Instance);
                break;
        }
        // Every case ends here with an empty patch list; viewer changes leave only through queued
        // snapshots and events.
        return WebDispatchResult.Applied(current.ActivationId, Array.Empty<WebPatch>());
    }

    /// <summary>
    /// Non-finite or non-positive values become 0; anything else is clamped to 0.1 through 8. For
    /// example, NaN gives 0, -3 gives 0, 0.05 gives 0.1 and 12 gives 8.
    /// </summary>
    private static double ClampPdfMeasurement(double value)
        => !double.IsFinite(value) || value <= 0 ? 0 : Math.Clamp(value, 0.1, 8);

    /// <summary>
    /// Only PDF viewers present on the current page are queued; other instances are ignored.
    /// </summary>
    internal void EnqueuePdfStateForActiveControl(TelsarenInstance instance)
    {
        var current = _current;
        if (current is null || !current.ByInstance.TryGetValue(instance, out var state) || !state.IsPdfViewer)
            return;
        _pendingPdfControls.Add(instance);
        // With no dispatch in progress the notification is posted at once; during a dispatch the
        // entry just waits in the pending collection.
        if (_dispatchDepth == 0) PostPatchNotification();
    }

    /// <summary>
    /// Builds snapshots only for pending instances that are still on the given page and still carry
    /// PDF data; all others are dropped. The pending collection is cleared either way, so stale
    /// entries never carry over to a later drain.
    /// </summary>
    private List<WebPdfViewerStateSnapshot> DrainPdfStates(WebPageSession current)
    {
        var snapshots = new List<WebPdfViewerStateSnapshot>();
        if (_pendingPdfControls.Count == 0) return snapshots;
        foreach (var instance in _pendingPdfControls)
        {
            if (!current.ByInstance.TryGetValue(instance, out var state) || state.PdfData is null) continue;
            snapshots.Add(state.PdfData.CreateSnapshot(state));
        }
        _pendingPdfControls.Clear();
        return snapshots;
    }

    private void NotifyPdfStates(WebPageSession current)
    {
        // PdfStatesDrained fires only when at least one snapshot exists, and the batch is tagged
        // with the page's activation id.
        var snapshots = DrainPdfStates(current);
        if (snapshots.Count > 0)
            PdfStatesDrained?.Invoke(new WebPdfViewerStateBatch(current.ActivationId, snapshots));
    }

    /// <summary>
    /// Each viewer is reset to Empty and its document is dropped. Generation is incremented so that
    /// in-flight reports for the old load fail the generation check in ApplyPdfReport. Documents
    /// owned by the control are revoked, and the viewer leaves the tracking map.
    /// </summary>
    private void RetirePdfViewersForPage(IEnumerable<WebControlState> states)
    {
        foreach (var state in states)
        {
            var data = state.PdfData;
            if (data is null) continue;
            StopPdfDeadline(data);
            data.Generation++;
            data.Phase = WebPdfLoadPhase.Empty;
            data.Document = null;
            data.Resolving = false;
            data.DocumentName = "";
            ResetPdfDocumentStateProperties(state);
            _pdfDocuments.RevokeForControl(data.DocumentOwnerId);
            _pdfStatesByInstance.Remove(state.Instance);
        }
    }

    private void PreparePdfViewersForActivation(WebPageSession session)
    {
        // ToArray materialises the viewers missing from the new session first, so the filter does
        // not enumerate the map while RetirePdfViewersForPage removes entries from it.
        RetirePdfViewersForPage(_pdfStatesByInstance.Values
            .Where(state => !session.ByInstance.ContainsKey(state.Instance)).ToArray());
        // Every viewer on the new page is registered. A viewer still Loading with a document gets
        // its deadline started again if it is visible.
        foreach (var state in session.ByInstance.Values.Where(state => state.IsPdfViewer))
        {
            _pdfStatesByInstance[state.Instance] = state;
            var data = state.PdfData;
            if (data is { Phase: WebPdfLoadPhase.Loading, Document: not null })
                StartPdfDeadlineIfVisible(state);
        }
    }

    public bool TryServePdfDocument(string documentId, out WebPdfDocument? document)
        => _pdfDocuments.TryServeAny(documentId, out document);

    /// <summary>
    /// Under _stateLock each tracked viewer is stopped and emptied, but Generation is not
    /// incremented. The document store and the pending list are then cleared outright rather than
    /// per control.
    /// </summary>
    private void DisposePdfViewer()
    {
        lock (_stateLock)
        {
            foreach (var state in _pdfStatesByInstance.Values)
            {
                var data = state.PdfData;
                if (data is null) continue;
                StopPdfDeadline(data);
                data.Phase = WebPdfLoadPhase.Empty;
                data.Document = null;
                data.Resolving = false;
            }
            _pdfStatesByInstance.Clear();
        }
        _pdfDocuments.Clear();
        _pendingPdfControls.Clear();
    }

    /// <summary>
    /// All radios on the page share one peers array. Within each group name, compared
    /// case-insensitively, only the last checked radio in list order keeps Checked. For example,
    /// with A, B and C in group "g" and A and C checked, A is unchecked and C stays. Radios with an
    /// empty group name are never touched.
    /// </summary>
    private static void PrepareRadioButtons(IReadOnlyList<WebControlState> controls)
    {
        var radios = controls.Where(state => state.Type == "RadioButton").ToArray();
        foreach (var radio in radios) radio.RadioPeers = radios;
        var selected = new Dictionary<string, WebControlState>(StringComparer.OrdinalIgnoreCase);
        foreach (var radio in radios)
        {
            var group = radio.GetProperty("GroupName").StringValue!;
            if (group.Length == 0 || !radio.GetProperty("Checked").BooleanValue) continue;
            if (selected.TryGetValue(group, out var previous))
                previous.SetProperty("Checked", WebPropertyValue.Boolean(false));
            selected[group] = radio;
        }
    }

    internal void SetRadioProperty(WebControlState state, string property, WebPropertyValue value, bool browser = false)
    {
        // The change is detected before the property is written, because comparing afterwards
        // would always find equality.
        var changed = !state.GetProperty(property).ContentEquals(value);
        state.SetProperty(property, value);
        var cleared = new List<WebControlState>();
        var group = state.GetProperty("GroupName").StringValue!;
        // Peer clearing runs whichever property was set, so giving a checked radio a group name
        // can also uncheck radios already checked in that group.
        if (state.GetProperty("Checked").BooleanValue && group.Length > 0)
            foreach (var peer in state.RadioPeers.Where(peer => !ReferenceEquals(peer, state) &&
                         peer.GetProperty("Checked").BooleanValue &&
                         string.Equals(group, peer.GetProperty("GroupName").StringValue, StringComparison.OrdinalIgnoreCase)))
            {
                peer.SetProperty("Checked", WebPropertyValue.Boolean(false));
                cleared.Add(peer);
            }

        // Patches for cleared peers are queued before the radio's own patch, and all patches
        // precede the CheckedChanged events.
        foreach (var peer in cleared)
            EnqueuePropertyPatchForActiveControl(peer.Instance, "Checked", WebPropertyValue.Boolean(false));
        if (changed) EnqueuePropertyPatchForActiveControl(state.Instance, property, value);
        foreach (var peer in cleared)
            if (IsActiveControl(peer.Instance)) EnqueueControlEvent(peer.Instance, "RadioButton", "CheckedChanged");
        // The radio's own CheckedChanged is raised only for host-side changes, because
        // browser-originated checks are left to the caller. Peers unchecked as a side effect
        // always raise theirs when active.
        if (!browser && changed && property == "Checked" && IsActiveControl(state.Instance))
            EnqueueControlEvent(state.Instance, "RadioButton", "CheckedChanged");
    }

    internal void MoveTab(WebControlState state, long source, long destination, bool userInitiated)
    {
        // Both indices are validated before any state changes, so an invalid move leaves the panel
        // untouched.
        state.RequireTabIndex(source);
        state.RequireTabIndex(destination);
        if (source == destination) return;
        // The selected index and the moved tab's id are captured before the move, because the move
        // can change both positions.
        var previous = state.GetProperty("SelectedTabIndex").IntegerValue;
        var tab = state.TabId(source);
        state.MoveTab(source, destination);
        // All six tab properties are patched together so the browser sees a consistent order,
        // captions, masks, selection and revision.
        foreach (var name in new[] { "TabOrder", "TabCaptions", "HiddenTabMask", "NonClosableTabMask", "SelectedTabIndex", "TabRevision" })
            EnqueuePropertyPatchForActiveControl(state.Instance, name, state.GetProperty(name));
        if (!IsActiveControl(state.Instance)) return;
        EnqueueCapturedTabEvent(state.Instance, "TabReordered", Value.Str(tab), Value.Int(source), Value.Int(destination), Value.Bool(userInitiated));
        // TabChanged follows TabReordered only when the move shifted the selected index.
        if (previous != state.GetProperty("SelectedTabIndex").IntegerValue)
            EnqueueCapturedTabEvent(state.Instance, "TabChanged");
    }

    private void EnqueueCapturedTabEvent(TelsarenInstance instance, string eventName, params Value[] arguments)
    {
        // Nothing is queued when the event field is absent or its handler snapshot is empty.
        if (!instance.TryGetField(EventRuntimeNames.EventField("TabPanel", eventName), out var handler)) return;
        var handlers = _vm.CaptureEventHandlerSnapshot(handler);
        if (handlers.Length == 0) return;
        // The instance and the arguments are retained so they stay rooted while the callback waits
        // in the queue.
        _vm.RetainValueForNativeStorage(Value.Obj(instance));
        foreach (var argument in arguments) _vm.RetainValueForNativeStorage(argument);
        var released = false;
        // The roots are released exactly once, by whichever comes first: the callback's finally
        // block or the VM's ExecutionEnded event. The released flag guards against a double
        // release, and releasing also unsubscribes from ExecutionEnded.
        Action? releaseDuringCallback = null; void releaseCapturedTabCallbackRoots() { if (released) return; released = true; _vm.ExecutionEnded -= releaseDuringCallback; _vm.ReleaseValueFromNativeStorage(Value.Obj(instance)); foreach (var argument in arguments) _vm.ReleaseValueFromNativeStorage(argument); } releaseDuringCallback = () => releaseCapturedTabCallbackRoots(); _vm.ExecutionEnded += releaseDuringCallback;
        // Each captured handler is called with the instance first, followed by the event
        // arguments.
        _vm.EnqueueCallback(vm => { try { foreach (var callback in handlers) vm.CallFromNative(callback, new[] { Value.Obj(instance) }.Concat(arguments).ToArray()); } finally { releaseCapturedTabCallbackRoots(); } });
    }

    /// <summary>
    /// Walks up the parent chain. Any invisible or disabled control on the way makes input
    /// ineligible. A tab or page panel ancestor also requires the child to sit in its selected
    /// slot. The walk succeeds when it reaches a parent that is not on the page.
    /// </summary>
    private static bool TabInputEligible(WebPageSession current, WebControlState state)
    {
        var cursor = state;
        while (true)
        {
            if (!cursor.GetProperty("Visible").BooleanValue || !cursor.GetProperty("Enabled").BooleanValue) return false;
            var parent = cursor.Parent;
            if (parent is null || !current.ByInstance.TryGetValue(parent, out var container)) return true;
            if (container.IsTabPanel || container.IsPagePanel)
            {
                // The checked cast throws OverflowException if the stored selected index exceeds
                // the int range.
                var index = checked((int)container.GetProperty(container.IsTabPanel ? "SelectedTabIndex" : "SelectedPanelIndex").IntegerValue);
                if (!container.SlotChildren(index).Contains(cursor.Instance)) return false;
            }
            cursor = container;
        }
    }

    public Task<WebDispatchResult> DispatchTagFieldEditAsync(WebTagFieldEditRequest request, CancellationToken cancellationToken)
    {
        // Hosted web execution takes the callback-based path, because parsing handlers may not run
        // synchronously there.
        if (_vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable is not null)
            return DispatchHostedTagFieldEditAsync(request, cancellationToken);
        return RunOnVmThreadAsync(token =>
        {
            _vm.PumpDebuggerCommands();
            // Cancellation and runtime errors are turned into dispatch results. Error text is
            // sanitised against a snapshot of the session secrets.
            try { return ApplyTagFieldEdit(request, token); }
            catch (OperationCanceledException) { return WebDispatchResult.Cancelled(); }
            catch (RuntimeError error) { return WebDispatchResult.RuntimeErrorResult(WebErrorSanitiser.ToSafeError(error, SnapshotSecrets())); }
        }, cancellationToken);
    }

    private Task<WebDispatchResult> DispatchHostedTagFieldEditAsync(WebTagFieldEditRequest request, CancellationToken cancellationToken)
    {
        // A request already cancelled throws before any work is queued.
        cancellationToken.ThrowIfCancellationRequested();
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the VM thread
        // when the result is set there.
        var completion = new TaskCompletionSource<WebDispatchResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _vm.EnqueueCallback(_ =>
        {
            // Cancellation is checked again when the queued callback runs, since it may run much
            // later.
            if (cancellationToken.IsCancellationRequested) { completion.TrySetResult(WebDispatchResult.Cancelled()); return; }
            _vm.PumpDebuggerCommands();
            var current = _current;
            if (!AdmitTagFieldEdit(current, request, out var state, out var failure))
            { completion.TrySetResult(failure); return; }
            // Parsing operations continue asynchronously and complete the task themselves; the
            // others finish in this same callback.
            if (request.Operation is "commit" or "comma" or "paste")
            { BeginHostedTagFieldCommit(current, state, request, cancellationToken, completion); return; }
            completion.TrySetResult(ApplyNonParsingTagFieldEdit(current, state, request));
        });
        using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        return completion.Task;
    }

    /// <summary>
    /// The checks run in order: stale page, unknown or non-tag control, disabled control, then
    /// sequence. A disabled control gets an empty Applied result and does not advance the sequence.
    /// </summary>
    private bool AdmitTagFieldEdit([NotNullWhen(true)] WebPageSession? current, WebTagFieldEditRequest request, [NotNullWhen(true)] out WebControlState? state, out WebDispatchResult failure)
    {
        state = null; failure = WebDispatchResult.InvalidEvent();
        if (current is null || current.ActivationId != request.ActivationId)
        { failure = WebDispatchResult.StalePage(); return false; }
        if (!current.ById.TryGetValue(request.ControlId, out state) || !state.IsTagField)
        { failure = WebDispatchResult.UnknownControl(); return false; }
        if (!state.GetProperty("Enabled").BooleanValue)
        { failure = WebDispatchResult.Applied(current.ActivationId, Array.Empty<WebPatch>()); return false; }
        // Sequences must strictly increase. With LastClientSequence 7, a request with 7 is
        // InvalidSequence, while 8 is admitted and becomes the new last value.
        if (request.ClientSequence <= current.LastClientSequence)
        { failure = WebDispatchResult.InvalidSequence(); return false; }
        current.LastClientSequence = request.ClientSequence;
        return true;
    }

    private WebDispatchResult ApplyTagFieldEdit(WebTagFieldEditRequest request, CancellationToken cancellationToken)
    {
        var current = _current;
        if (!AdmitTagFieldEdit(current, request, out var state, out var failure))
            return failure;

        if (request.Operation is not ("commit" or "comma" or "paste"))
            return ApplyNonParsingTagFieldEdit(current, state, request);

        // A read-only field, or a comma press with ParseOnComma off, returns Applied with no
        // patches and leaves the editor text untouched.
        var data = Telsaren.StdLib.Web.TagField.WebTagFieldMethods.RequireData(_vm, this, state.Instance); var segments = TagFieldCommitSegments(state, request, out var editorText, out var earlyExit); if (earlyExit) return WebDispatchResult.Applied(current.ActivationId, Array.Empty<WebPatch>()); var added = new List<int>(); var remainderIndex = -1;
        for (var i = 0; i < segments.Length; i++)
        {
            // A verdict of -1 skips an empty candidate. -2 stops the loop and keeps the rest as
            // editor text. A false answer from the TagParsing handler also stops it there.
            var candidate = TagFieldCandidate(request.Operation, segments[i]);
            var verdict = CheckTagFieldCandidate(state, data, candidate);
            if (verdict == -1) continue;
            if (verdict == -2)
            {
                remainderIndex = i;
                break;
            }
            if (!InvokeTagFieldParsingSynchronously(state.Instance, candidate, cancellationToken))
            { remainderIndex = i; break; }
            // The recorded index is the new tag's position at the end of the data. A commit adds
            // at most one tag.
            data.Add(candidate); added.Add(data.Count - 1);
            if (request.Operation == "commit") break;
        }
        return FinishTagFieldCommit(current, state, data, editorText, segments, added, remainderIndex, request.Operation, true);
    }

    private string[] TagFieldCommitSegments(WebControlState state, WebTagFieldEditRequest request, out string editorText, out bool earlyExit)
    {
        editorText = request.Text;
        // The early exit covers read-only fields and comma presses when ParseOnComma is false.
        earlyExit = state.GetProperty("ReadOnly").BooleanValue || (request.Operation == "comma" && !state.GetProperty("ParseOnComma").BooleanValue);
        return earlyExit ? Array.Empty<string>() : SplitTagFieldSegments(request);
    }

    private void BeginHostedTagFieldCommit(WebPageSession current, WebControlState state, WebTagFieldEditRequest request, CancellationToken cancellationToken, TaskCompletionSource<WebDispatchResult> completion)
    {
        var data = Telsaren.StdLib.Web.TagField.WebTagFieldMethods.RequireData(_vm, this, state.Instance);
        var segments = TagFieldCommitSegments(state, request, out var editorText, out var earlyExit);
        if (earlyExit) { completion.TrySetResult(WebDispatchResult.Applied(current.ActivationId, Array.Empty<WebPatch>())); return; }
        ContinueHostedTagFieldCommit(current, state, request, data, segments, 0, editorText, Array.Empty<int>(), cancellationToken, completion);
    }

    /// <summary>
    /// Skipped candidates are handled in the loop. Each candidate that needs a handler call
    /// continues in that call's completion, so the chain advances one accepted tag at a time.
    /// </summary>
    private void ContinueHostedTagFieldCommit(WebPageSession current, WebControlState state, WebTagFieldEditRequest request, Telsaren.StdLib.Web.TagField.WebTagFieldData data, string[] segments, int segmentIndex, string editorText, IReadOnlyList<int> added, CancellationToken cancellationToken, TaskCompletionSource<WebDispatchResult> completion)
    {
        while (segmentIndex < segments.Length)
        {
            var candidate = TagFieldCandidate(request.Operation, segments[segmentIndex]);
            var verdict = CheckTagFieldCandidate(state, data, candidate);
            if (verdict == -1) { segmentIndex++; continue; }
            // The candidate's index is kept for the callback, which uses it as the remainder start
            // on rejection and as the base for the next step.
            var candidateIndex = segmentIndex;
            if (verdict == -2) { FinishHostedTagFieldCommit(current, state, editorText, segments, added, candidateIndex, request.Operation, true, completion); return; }
            BeginTagFieldCallback(state.Instance, "TagParsing", new[] { Value.Str(candidate) }, cancellationToken, accepted =>
            {
                if (!accepted) { FinishHostedTagFieldCommit(current, state, editorText, segments, added, candidateIndex, request.Operation, true, completion); return; }
                data.Add(candidate);
                // Append and ToArray make a new list for each step instead of mutating the
                // caller's list.
                var nextAdded = added.Append(data.Count - 1).ToArray();
                if (request.Operation == "commit") { FinishHostedTagFieldCommit(current, state, editorText, segments, nextAdded, -1, request.Operation, true, completion); return; }
                ContinueHostedTagFieldCommit(current, state, request, data, segments, candidateIndex + 1, editorText, nextAdded, cancellationToken, completion);
            }, error => completion.TrySetResult(WebDispatchResult.RuntimeErrorResult(WebErrorSanitiser.ToSafeError(error, SnapshotSecrets()))), () => completion.TrySetResult(WebDispatchResult.Cancelled()));
            return;
        }
        // Reached when every remaining segment was skipped; finishing without a remainder.
        FinishHostedTagFieldCommit(current, state, editorText, segments, added, -1, request.Operation, true, completion);
    }

    private void FinishHostedTagFieldCommit(WebPageSession current, WebControlState state, string editorText, string[] segments, IReadOnlyList<int> added, int remainderIndex, string operation, bool includeEditorPatch, TaskCompletionSource<WebDispatchResult> completion)
    {
        FinaliseTagFieldCommit(state, state.TagFieldData, editorText, segments, added, remainderIndex, operation);
        completion.TrySetResult(CompleteTagFieldEdit(current, state, includeEditorPatch));
    }

    private WebDispatchResult ApplyNonParsingTagFieldEdit(WebPageSession current, WebControlState state, WebTagFieldEditRequest request)
    {
        var data = Telsaren.StdLib.Web.TagField.WebTagFieldMethods.RequireData(_vm, this, state.Instance);
        switch (request.Operation)
        {
            case "remove":
                // Removal needs a writable field and an index in range. TagRemoved reports that
                // the close button was used.
                if (!state.GetProperty("ReadOnly").BooleanValue && request.Index >= 0 && request.Index < data.Count)
                { data.Remove(checked((int)request.Index)); state.SetProperty("Tags", WebPropertyValue.StringList(data.Texts)); state.SetProperty("TagCount", WebPropertyValue.Integer(data.Count)); FireTagFieldMutationEvents(state.Instance, request.Index, true); }
                break;
            case "backspace":
                // Backspace removes the last tag and reports that no close button was used.
                if (!state.GetProperty("ReadOnly").BooleanValue && data.Count > 0)
                { var removed = data.Count - 1; data.Remove(removed); state.SetProperty("Tags", WebPropertyValue.StringList(data.Texts)); state.SetProperty("TagCount", WebPropertyValue.Integer(data.Count)); FireTagFieldMutationEvents(state.Instance, removed, false); }
                break;
            case "press":
                // Pressing a tag raises TagPressed even on a read-only field, as long as the index
                // is in range.
                if (request.Index >= 0 && request.Index < data.Count) EnqueueControlEvent(state.Instance, "TagField", "TagPressed", Value.Int(request.Index));
                break;
        }
        // Unrecognised operations change nothing but still return the Tags collection patch.
        return CompleteTagFieldEdit(current, state, includeEditorPatch: false);
    }

    /// <summary>
    /// Only paste splits on commas. For example, "a, b,,c" gives "a", " b", "" and "c"; the empty
    /// segment is skipped later.
    /// </summary>
    private static string[] SplitTagFieldSegments (WebTagFieldEditRequest request) => request.Operation == "paste" ? request.Text.Split(',') : new[] { request.Text };
    /// <summary>
    /// For a comma press, one trailing comma is dropped before trimming. For example, "red ," gives
    /// "red", and "a,b," gives "a,b".
    /// </summary>
    private static string TagFieldCandidate (string operation, string segment) => operation == "comma" && segment.Length > 0 && segment[^1] == ',' ? segment[..^1].Trim() : segment.Trim();
    /// <summary>
    /// Returns -1 for an empty candidate, to be skipped. Returns -2 to stop: text longer than 1024
    /// characters, a duplicate found by IndexOf when AllowDuplicates is false, or a positive
    /// MaximumTags already reached. Returns 0 to accept. With MaximumTags 3 and three tags the
    /// result is -2; a MaximumTags of 0 means no limit.
    /// </summary>
    private static int CheckTagFieldCandidate(WebControlState state, Telsaren.StdLib.Web.TagField.WebTagFieldData data, string candidate)
    {
        if (candidate.Length == 0) return -1;
        if (candidate.Length > 1024) return -2;
        if (!state.GetProperty("AllowDuplicates").BooleanValue && data.IndexOf(candidate, false) >= 0) return -2;
        var maximum = state.GetProperty("MaximumTags").IntegerValue;
        if (maximum > 0 && data.Count >= maximum) return -2;
        return 0;
    }

    private WebDispatchResult FinishTagFieldCommit(WebPageSession current, WebControlState state, Telsaren.StdLib.Web.TagField.WebTagFieldData data, string editorText, string[] segments, List<int> added, int remainderIndex, string operation, bool includeEditorPatch)
    {
        FinaliseTagFieldCommit(state, data, editorText, segments, added, remainderIndex, operation);
        return CompleteTagFieldEdit(current, state, includeEditorPatch);
    }

    private void FinaliseTagFieldCommit(WebControlState state, Telsaren.StdLib.Web.TagField.WebTagFieldData data, string editorText, string[] segments, IReadOnlyList<int> added, int remainderIndex, string operation)
    {
        state.SetProperty("Tags", WebPropertyValue.StringList(data.Texts));
        state.SetProperty("TagCount", WebPropertyValue.Integer(data.Count));
        // With a remainder, the editor keeps the unprocessed segments rejoined with commas. For
        // example, pasting "a,b,c" where "b" is a duplicate adds "a" and leaves "b,c". Otherwise a
        // paste clears the editor, and a commit or comma press clears it only if a tag was added.
        var edited = remainderIndex >= 0 ? string.Join(",", segments[remainderIndex..]) : operation == "paste" ? "" : added.Count > 0 ? "" : editorText;
        // EditorText is written only when it differs, with a length cap of 65536 passed to the
        // value.
        if (!state.GetProperty("EditorText").StringValue!.Equals(edited, StringComparison.Ordinal)) state.SetProperty("EditorText", WebPropertyValue.String(edited, 65536));
        // One TagAdded event is queued per added index, then a single Changed event if anything
        // was added.
        foreach (var index in added) EnqueueControlEvent(state.Instance, "TagField", "TagAdded", Value.Int(index));
        if (added.Count > 0) EnqueueControlEvent(state.Instance, "TagField", "Changed");
    }

    private WebDispatchResult CompleteTagFieldEdit(WebPageSession current, WebControlState state, bool includeEditorPatch)
    {
        // The whole Tags collection is replaced rather than patched item by item; the editor patch
        // is added only for parsing operations.
        EnqueueCollectionPatchForActiveControl(state.Instance, WebPatchOperationKind.ReplaceCollection, "Tags", state.GetProperty("Tags"));
        if (includeEditorPatch) EnqueuePropertyPatchForActiveControl(state.Instance, "EditorText", state.GetProperty("EditorText"));
        return CompleteAppliedDispatch(current);
    }

    private void FireTagFieldMutationEvents(TelsarenInstance instance, long removedIndex, bool viaCloseButton)
    {
        EnqueueControlEvent(instance, "TagField", "TagRemoved", Value.Int(removedIndex), Value.Bool(viaCloseButton));
        EnqueueControlEvent(instance, "TagField", "Changed");
    }

    private bool InvokeTagFieldParsingSynchronously(TelsarenInstance instance, string candidate, CancellationToken cancellationToken)
    {
        var result = _vm.InvokeEventForHost(Value.Obj(instance), "TagField", "TagParsing", new[] { Value.Str(candidate) }, cancellationToken);
        // Only an explicit false from the handler rejects the candidate; a non-boolean result
        // counts as acceptance.
        return !result.IsBool || result.AsBool;
    }

    private void BeginTagFieldCallback(TelsarenInstance instance, string eventName, Value[] arguments, CancellationToken cancellationToken, Action<bool> onCompleted, Action<RuntimeError> onError, Action onCancelled)
    {
        // Hosted execution reports through one completion callback, in which cancellation takes
        // precedence over an error. Otherwise the handler runs synchronously and its outcome is
        // mapped to the same three callbacks.
        if (_vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable is not null)
        {
            _vm.BeginInvokeEventForHostedWeb(Value.Obj(instance), "TagField", eventName, arguments, (result, error, cancelled) =>
            {
                if (cancelled) onCancelled();
                else if (error is not null) onError(error);
                else onCompleted(!result.IsBool || result.AsBool);
            }, cancellationToken);
            return;
        }
        Value result;
        try { result = _vm.InvokeEventForHost(Value.Obj(instance), "TagField", eventName, arguments, cancellationToken); }
        catch (OperationCanceledException) { onCancelled(); return; }
        catch (RuntimeError error) { onError(error); return; }
        onCompleted(!result.IsBool || result.AsBool);
    }
    /// <summary>
    /// Copies the secrets under _stateLock so the sanitiser works on a stable array.
    /// </summary>
    private string[] SnapshotSecrets() { lock (_stateLock) return _secrets.ToArray(); }
}
