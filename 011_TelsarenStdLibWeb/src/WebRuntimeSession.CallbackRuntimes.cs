/*
 * Nested helper classes of WebRuntimeSession that carry client requests and background results
 * onto the VM thread as queued callbacks. The ListBox and TreeView command runtimes follow the
 * same path: check cancellation, confirm the request targets the current page activation and a
 * control of the right kind, then deduplicate by request ID. Deduplication uses a SHA-256
 * fingerprint of the serialized request, kept in a per-control history capped at 256 entries,
 * before the operation runs and a TaskCompletionSource is completed. PdfLoadRuntime reads and
 * checks a PDF file, then posts either a failure or Publish through the VM callback queue. Publish
 * drops results whose generation is stale. HostedEventSnapshot holds handler and argument values
 * until it is invoked or released, and ComboBoxChangeRuntime hands a prepared combo box event to
 * hosted dispatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.StdLib.Web.PDFViewer;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.StdLib.Web.TreeView;
using Telsaren.VM;
namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession : IDisposable
{
    /// <summary>
    /// Runs one ListBox command against the current page and completes _completion exactly once,
    /// either directly through Finish or later from a virtual data change or a CellCopying handler.
    /// </summary>
    private sealed class ListBoxCommandRuntime
    {
        private readonly WebRuntimeSession _session;
        private readonly WebListBoxCommandRequest _request;
        private readonly TaskCompletionSource<WebListBoxCommandResult> _completion;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Assigned near the top of Run, before any path that calls Finish, because Finish reads it
        /// through ListBoxView; the null! initializer depends on that order.
        /// </summary>
        private WebListBoxData _data = null!;
        /// <summary>
        /// Set by the copyCell branch before the CellCopying event is raised, and read by
        /// FinishCopy after the handler returns, so the handler's Cancel and Text changes are seen.
        /// </summary>
        private WebListBoxCopyDataRuntime.State? _copyState;
        public ListBoxCommandRuntime(WebRuntimeSession session, WebListBoxCommandRequest request,
            TaskCompletionSource<WebListBoxCommandResult> completion, CancellationToken cancellationToken)
        { _session = session; _request = request; _completion = completion; _cancellationToken = cancellationToken; }
        /// <summary>
        /// The VM parameter is ignored; all work goes through _session._vm.
        /// </summary>
        public void Run(Telsaren.VM.VM unusedVm)
        {
            // Cancellation is checked before anything is looked up or recorded, so a cancelled
            // request leaves no history entry.
            if (_cancellationToken.IsCancellationRequested) { _completion.TrySetCanceled(_cancellationToken); return; }
            var page = _session._current; WebControlState? control;
            // A null result, rather than a rejected one, covers the cases with no ListBox data to
            // report: no current page, a different activation, an unknown control ID, or a control
            // that is not a ListBox.
            if (page is null || page.ActivationId != _request.ActivationId ||
                !page.ById.TryGetValue(_request.ControlId, out control) || !control.IsListBox) {
                _completion.TrySetResult(null!); return;
            }
            var data = _data = WebListBoxMethods.GetData(_session._vm, _session, control.Instance);
            // History is created lazily and kept per control, so request IDs only need to be
            // unique within one ListBox.
            var history = control.ListBoxCommands ??= new WebListBoxCommandHistory();
            // The fingerprint covers the whole serialized request, RequestId included. A retry
            // with identical fields matches its earlier entry, while the same ID with any other
            // field changed does not.
            var requestFingerprint = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(_request));
            if (history.Entries.TryGetValue(_request.RequestId, out var prior)) {
                // Same ID with different content is rejected without touching the earlier entry,
                // which keeps its own pending or finished result.
                if (!prior.Fingerprint.AsSpan().SequenceEqual(requestFingerprint)) {
                    Finish(false, "The operation identifier was reused."); return;
                }
                // A true duplicate mirrors the earlier outcome. If the earlier task faulted or was
                // cancelled, this one is cancelled rather than given a result.
                prior.Completion.ContinueWith(result => {
                    if (result.IsCompletedSuccessfully) _completion.TrySetResult(result.Result);
                    else _completion.TrySetCanceled();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                return;
            }
            // Eviction only removes entries from the head of the queue, and only once they have
            // completed. If the oldest of 256 entries is still pending, nothing is evicted even
            // when later ones are done, and the check below rejects the request.
            while (history.Order.Count >= 256 &&
                   history.Entries[history.Order.Peek()].Completion.IsCompleted)
                history.Entries.Remove(history.Order.Dequeue());
            if (history.Order.Count >= 256) { Finish(false, "Wait for earlier ListBox operations to finish."); return; }
            // Registration comes before the revision and availability checks. A rejection for a
            // stale view is therefore recorded under this ID, and a retry with the same ID
            // receives that same rejection.
            history.Order.Enqueue(_request.RequestId);
            history.Entries.Add(_request.RequestId, (requestFingerprint, _completion.Task));
            if (data.Revision != _request.Revision) { Finish(false, "The ListBox view has changed."); return; }
            // Geometry acknowledgement is handled before the Enabled and Visible check, so it is
            // accepted even while the control is disabled or hidden. Any exception from
            // AcknowledgeGeometry is reported as stale.
            if (_request.Operation == "ackGeometry") {
                try { data.AcknowledgeGeometry(_request.GeometryRevision); Finish(true); }
                catch (Exception) { Finish(false, "The ListBox geometry acknowledgement is stale."); }
                return;
            }
            if (!control.GetProperty("Enabled").BooleanValue || !control.GetProperty("Visible").BooleanValue) {
                Finish(false, "The ListBox is unavailable."); return;
            }
            // Every exception thrown inside the switch, including the range and state checks,
            // becomes the same generic rejection at the catch below.
            try {
                switch (_request.Operation) {
                    // On a single-selection ListBox, selectAll changes nothing but is still
                    // reported as accepted.
                    case "selectAll": if (data.Multiple) data.SetSelection(WebListBoxSelection.All(data.RowCount)); break;
                    case "clearSelection": data.SetSelection(WebListBoxSelection.Empty); break;
                    case "select":
                        // Row through LastRow is an inclusive range. With RowCount 6, Row 2 and
                        // LastRow 5 pass; LastRow 6, or LastRow 1 with Row 2, throws.
                        if (_request.Row < 0 || _request.LastRow < _request.Row || _request.LastRow >= data.RowCount)
                            throw new ArgumentOutOfRangeException(nameof(_request.Row));
                        if (data.Multiple) {
                            // Additive keeps the current selection as the starting point, and Flag
                            // removes the range instead of adding it. Single-selection lists
                            // ignore both and select exactly the given range.
                            var baseline = _request.Additive ? data.Selection : WebListBoxSelection.Empty;
                            var selection = _request.Flag
                                ? baseline.Excluding(_request.Row, _request.LastRow)
                                : baseline.Including(_request.Row, _request.LastRow);
                            data.SetSelection(selection);
                        } else data.SetSelection(WebListBoxSelection.Range(_request.Row, _request.LastRow));
                        break;
                    case "scroll":
                        // The ScrollChanged event is queued after the scroll has been applied to
                        // the data.
                        data.ScrollToRow(_request.Row, false);
                        _session.EnqueueControlEvent(control.Instance, "ListBox", "ScrollChanged", null);
                        break;
                    case "sort": {
                        if (!control.GetProperty("ColumnSortable").BooleanValue ||
                            data.Column(_request.Column) is not { Visible: true })
                            throw new InvalidOperationException("This column cannot be sorted.");
                        // Virtual lists do not sort locally. StartData asks the data source to
                        // apply the change and returns without Finish(true); its callback
                        // completes the request instead.
                        if (data.IsVirtual) {
                            StartData(new WebListBoxDataChange(
                                WebListBoxDataChangeKind.Sort, -1, _request.Column, -1, null, "", false,
                                _request.Flag, default, WebListBoxCellType.Normal, null));
                            return;
                        }
                        data.Sort(_request.Column, _request.Flag);
                        break;
                    }
                    case "clearSort":
                        if (data.IsVirtual) {
                            // Clearing the sort is sent as a Sort change with column -1 and the
                            // flag set.
                            StartData(new WebListBoxDataChange(
                                WebListBoxDataChangeKind.Sort, -1, -1, -1, null, "", false,
                                true, default, WebListBoxCellType.Normal, null));
                            return;
                        }
                        data.ClearSort();
                        break;
                    case "editCheck":
                    case "editText": {
                        var expected = _request.Operation == "editCheck" ? WebListBoxCellType.CheckBox : WebListBoxCellType.Editable;
                        // The key comparison ensures the row now at this index is the one the
                        // client edited. If rows moved since the client's view, the keys differ
                        // and the edit is refused.
                        if (data.Column(_request.Column) is not { Visible: true } ||
                            data.CellType(_request.Row, _request.Column) != expected ||
                            data.ResidentRow(_request.Row)?.Key != _request.Key)
                            throw new InvalidOperationException("The edited cell is unavailable or has changed.");
                        if (data.IsVirtual) {
                            StartData(new WebListBoxDataChange(_request.Operation == "editText"
                                ? WebListBoxDataChangeKind.SetText : WebListBoxDataChangeKind.SetChecked,
                                _request.Row, _request.Column, -1, null, _request.Text, _request.Flag, false,
                                default, WebListBoxCellType.Normal, null));
                            return;
                        }
                        // Local lists apply the edit directly and queue CellEdited with the row
                        // and column. The virtual branch above raises no event here.
                        data.EditRow(_request.Row, row => {
                            if (_request.Operation == "editText") row.SetText(_request.Column, _request.Text);
                            else row.SetChecked(_request.Column, _request.Flag);
                        });
                        _session.EnqueueControlEvent(control.Instance, "ListBox", "CellEdited",
                            [Value.Int(_request.Row), Value.Int(_request.Column)]);
                        break;
                    }
                    case "reorder":
                        if (!control.GetProperty("AllowDragReorder").BooleanValue)
                            throw new InvalidOperationException("Row reordering is disabled.");
                        if (data.IsVirtual) {
                            // A virtual reorder carries the current selection as the rows to move
                            // and _request.Row as the target index.
                            StartData(new WebListBoxDataChange(
                                WebListBoxDataChangeKind.Reorder, -1, -1, _request.Row, null, "", false,
                                false, default, WebListBoxCellType.Normal, data.Selection));
                            return;
                        }
                        data.Reorder(data.Selection, _request.Row);
                        break;
                    case "resizeColumn":
                        // Resizing requires the client to have acknowledged the current geometry
                        // revision, so widths computed from an outdated layout are refused.
                        if (!data.HasAcknowledgedGeometry(_request.GeometryRevision) ||
                            !control.GetProperty("HasHeaders").BooleanValue ||
                            !control.GetProperty("AllowColumnResize").BooleanValue ||
                            data.Column(_request.Column) is not { Visible: true })
                            throw new InvalidOperationException("The resized column is unavailable or has changed.");
                        // The requested width passes through ClampListBoxColumnResizeWidth before
                        // it is stored.
                        data.SetColumnPixelWidth(_request.Column, ClampListBoxColumnResizeWidth(data, control, _request.Column, _request.Width));
                        break;
                    case "reorderColumn":
                        if (!data.HasAcknowledgedGeometry(_request.GeometryRevision) ||
                            !control.GetProperty("HasHeaders").BooleanValue ||
                            !control.GetProperty("AllowColumnReorder").BooleanValue)
                            throw new InvalidOperationException("Column reordering is disabled or stale.");
                        // Column reordering checks the acknowledged geometry and header settings,
                        // but leaves column index validation to ReorderColumn; a failure there
                        // lands in the catch.
                        data.ReorderColumn(_request.Column, _request.TargetColumn);
                        break;
                    case "cellPressed":
                    case "cellDoublePressed": {
                        // The hit test is redone from the reported point, and it must agree with
                        // the row and column the client claims. A click the client mapped to cell
                        // (3,1) that the server maps to (4,1) is refused.
                        var hit = data.CellAtPoint(_request.X, _request.Y);
                        if (!data.HasAcknowledgedGeometry(_request.GeometryRevision) || hit is not { } cell || cell.Row != _request.Row || cell.Column != _request.Column ||
                            _request.Row < 0 || _request.Row >= data.RowCount ||
                            data.Column(_request.Column) is not { Visible: true })
                            throw new ArgumentOutOfRangeException(nameof(_request.Row));
                        _session.EnqueueControlEvent(control.Instance, "ListBox",
                            _request.Operation == "cellPressed"
                                ? "CellPressed"
                                : "CellDoublePressed",
                            [Value.Int(_request.Row), Value.Int(_request.Column)]);
                        break;
                    }
                    case "copyCell": {
                        if (_request.Row < 0 || _request.Row >= data.RowCount ||
                            data.Column(_request.Column) is not { Visible: true } ||
                            data.ResidentRow(_request.Row)?.Key != _request.Key)
                            throw new InvalidOperationException("The copied cell is unavailable or has changed.");
                        var row = data.ResidentRow(_request.Row)!;
                        // Create supplies the VM value passed to the handler together with the
                        // state object the handler can modify.
                        var (arguments, state) = _session._listBoxCopyData.Create(row.Text(_request.Column));
                        _copyState = state;
                        var eventArguments = new[] { Value.Int(_request.Row), Value.Int(_request.Column), arguments };
                        var owner = WebControlDescriptors.EventOwner("ListBox", "CellCopying") ?? "ListBox";
                        var vm = _session._vm;
                        // The hosted path raises CellCopying asynchronously. On error it first
                        // rejects the request, then rethrows from the callback; otherwise
                        // FinishCopy reads the state once the handler has returned.
                        if (vm.IsHostedWebExecution || vm.HostedWebWorkAvailable != null) {
                            vm.BeginInvokeEventForHostedWeb(Value.Obj(control.Instance), owner,
                                "CellCopying", eventArguments,
                                (_, error, _) => { if (error != null) { Finish(false, "The ListBox copy could not be completed."); throw error; } else FinishCopy(); });
                        } else {
                            // Outside hosted execution the handler runs synchronously, so
                            // FinishCopy can follow immediately.
                            vm.InvokeEventForHost(Value.Obj(control.Instance), owner,
                                "CellCopying", eventArguments);
                            FinishCopy();
                        }
                        // Returning here skips the shared Finish(true) below; FinishCopy or the
                        // error callback completes the request.
                        return;
                    }
                    case "headerPressed":
                        // A header press needs an acknowledged geometry and a header hit test that
                        // matches the reported column. HeaderAtPoint's result is compared directly
                        // to the column index.
                        if (!data.HasAcknowledgedGeometry(_request.GeometryRevision) ||
                            data.HeaderAtPoint(_request.X, _request.Y) != _request.Column ||
                            !control.GetProperty("HasHeaders").BooleanValue ||
                            data.Column(_request.Column) is not { Visible: true })
                            throw new ArgumentOutOfRangeException(nameof(_request.Column));
                        _session.EnqueueControlEvent(control.Instance, "ListBox", "HeaderPressed",
                            [Value.Int(_request.Column)]);
                        break;
                    default: throw new ArgumentException("Unknown ListBox operation.");
                }
                Finish(true);
            } catch (Exception) {
                Finish(false, "The ListBox operation could not be completed.");
            }
        }
        /// <summary>
        /// TrySetResult lets only the first completion count. Later Finish calls, such as the
        /// generic failure after a partial success, are ignored.
        /// </summary>
        private void Finish(bool accepted, string error = "", string? copyText = null, bool copyCancelled = false)
            => _completion.TrySetResult(new WebListBoxCommandResult(_request.ActivationId, _request.ControlId, _request.RequestId,
                ListBoxView(_data), accepted, error, copyText, copyCancelled));
        private void FinishCopy()
        {
            var result = _copyState!;
            // A cancelled copy is still reported as accepted, flagged with copyCancelled and
            // carrying no text.
            if (result.Cancel) { Finish(true, copyCancelled: true); return; }
            // The limit is counted in UTF-8 bytes, not characters. For example, 40,000 characters
            // of two-byte text encode to 80,000 bytes and are refused.
            if (Encoding.UTF8.GetByteCount(result.Text) > 65536)
                Finish(false, "The copied text exceeds the 64 KiB Web limit.");
            else Finish(true, copyText: result.Text);
        }
        /// <summary>
        /// Completion waits for the data source's callback. A null error passes the data's
        /// EditError as the message, while a non-null error is replaced by the generic text.
        /// </summary>
        private void StartData(WebListBoxDataChange change)
            => _data.ApplyDataChange(change, (accepted, error) => {
                Finish(accepted, error == null ? _data.EditError : "The ListBox operation could not be completed.");
            });
    }

    /// <summary>
    /// Predicate over markdown image contexts that matches entries with a non-null key belonging to
    /// the stored activation ID.
    /// </summary>
    private sealed class MarkdownImageActivationFilter
    {
        private readonly long _activationId;
        public MarkdownImageActivationFilter(long activationId) => _activationId = activationId;
        public bool Matches(KeyValuePair<string, WebMarkdownImageContext> pair)
            => pair.Key != null && pair.Value.ActivationId == _activationId;
    }

    /// <summary>
    /// Predicate over reservation entries that matches those whose path equals the stored string
    /// exactly, using ordinal string equality.
    /// </summary>
    private sealed class ReservationPathFilter
    {
        private readonly string _obsolete;
        public ReservationPathFilter(string obsolete) => _obsolete = obsolete;
        public bool Matches(KeyValuePair<Guid, string> pair) => pair.Value == _obsolete;
    }

    /// <summary>
    /// Loads a PDF file for one control and one load generation. Each outcome of Load is handed
    /// back through EnqueueCallback, and the generation lets the receiving side ignore results of a
    /// replaced load.
    /// </summary>
    private sealed class PdfLoadRuntime
    {
        private readonly WebRuntimeSession _session;
        private readonly WebControlState _state;
        private readonly string _fullPath;
        private readonly long _generation;
        private readonly WebPdfViewerData _pdf;
        public PdfLoadRuntime(WebRuntimeSession session, WebControlState state, string fullPath, long generation, WebPdfViewerData pdf)
        { _session = session; _state = state; _fullPath = fullPath; _generation = generation; _pdf = pdf; }
        /// <summary>
        /// Unlike the failures posted from Load, this one calls PdfFail directly, without a
        /// generation check.
        /// </summary>
        public void FailUnavailable(Telsaren.VM.VM unusedVm)
            => _session.PdfFail(_state, WebPdfViewerError.ResourceNotFound, WebPdfErrorMessages.Sanitise(3, ""));
        public void Load()
        {
            try {
                var file = new FileInfo(_fullPath);
                if (!file.Exists) {
                    _session._vm.EnqueueCallback(_ => _session.PdfFailIfCurrent(_state, _generation,
                        WebPdfViewerError.ResourceNotFound, WebPdfErrorMessages.Sanitise(3, "")));
                    return;
                }
                // Empty files and files over 16,777,216 bytes (16 MiB) are refused before reading.
                // A 20,000,000-byte file takes this branch.
                if (file.Length == 0 || file.Length > 16_777_216) {
                    _session._vm.EnqueueCallback(_ => _session.PdfFailIfCurrent(_state, _generation,
                        WebPdfViewerError.TooLarge, "The document exceeds the size or page limits."));
                    return;
                }
                var bytes = File.ReadAllBytes(_fullPath);
                // Content is checked by LooksLikePdf after the whole file is read into memory.
                if (!LooksLikePdf(bytes)) {
                    _session._vm.EnqueueCallback(_ => _session.PdfFailIfCurrent(_state, _generation,
                        WebPdfViewerError.InvalidDocument, "The document is not a valid PDF or its first page could not be prepared."));
                    return;
                }
                // CanAdmit applies the document store's budget to this owner and size. A rejection
                // reason of "session" selects the session-budget message; any other reason uses
                // the size message.
                if (!_session._pdfDocuments.CanAdmit(_pdf.DocumentOwnerId, bytes.Length, out var rejection)) {
                    _session._vm.EnqueueCallback(_ => _session.PdfFailIfCurrent(_state, _generation,
                        WebPdfViewerError.TooLarge, rejection == "session"
                            ? "The session's resident PDF document budget is full."
                            : "The document exceeds the size or page limits."));
                    return;
                }
                // The bytes are captured by the callback, so Publish runs on the VM thread with
                // the data already loaded.
                _session._vm.EnqueueCallback(_ => Publish(bytes));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) {
                _session._vm.EnqueueCallback(_ => _session.PdfFailIfCurrent(_state, _generation,
                    WebPdfViewerError.ResourceNotFound, WebPdfErrorMessages.Sanitise(3, "")));
            }
        }
        /// <summary>
        /// Runs as a VM callback. It does nothing if the control's PDF data was replaced, belongs
        /// to another generation, or has left the Loading phase since Load started.
        /// </summary>
        private void Publish(byte[] bytes)
        {
            var pdfData = _state.PdfData;
            if (pdfData == null || pdfData.Generation != _generation || pdfData.Phase != WebPdfLoadPhase.Loading) return;
            var document = _session._pdfDocuments.Publish(_pdf.DocumentOwnerId, _generation, pdfData.DocumentName, bytes);
            pdfData.Document = document.Descriptor;
            pdfData.Resolving = false;
            // After the descriptor is stored, the new state is queued for the client and the
            // deadline is started only when the viewer is visible.
            _session.EnqueuePdfStateForActiveControl(_state.Instance);
            _session.StartPdfDeadlineIfVisible(_state);
        }
    }

    /// <summary>
    /// Holds the handler snapshot, instance and arguments for one deferred event dispatch, and
    /// releases them from VM native storage exactly once.
    /// </summary>
    private sealed class HostedEventSnapshot
    {
        private readonly WebRuntimeSession _session;
        private readonly TelsarenInstance _instance;
        private readonly Value[] _handlers;
        private readonly Value[] _arguments;
        private bool _released;
        public HostedEventSnapshot(WebRuntimeSession session, TelsarenInstance instance, Value[] handlers, Value[] arguments)
        { _session = session; _instance = instance; _handlers = handlers; _arguments = arguments; }
        /// <summary>
        /// The parameter VM is used for dispatch, while release goes through the session's VM.
        /// </summary>
        public void Invoke(Telsaren.VM.VM vm)
        {
            if (_released) return;
            try {
                // A detached session skips the dispatch, but the finally block still releases the
                // held values.
                if (!_session._detached)
                    vm.BeginInvokeEventSnapshotForHostedWeb(Value.Obj(_instance), _handlers, _arguments,
                        (_, error, _) => { if (error != null) throw error; });
            } finally {
                // Release runs once dispatch has been started, not after handlers finish, and it
                // runs even when BeginInvokeEventSnapshotForHostedWeb throws.
                Release();
            }
        }
        public void Release()
        {
            // The flag makes Release idempotent. Invoke and an ExecutionEnded notification can
            // both call it without releasing values twice.
            if (_released) return;
            _released = true;
            // Release unsubscribes itself from ExecutionEnded, so the VM holds no further
            // reference to this snapshot.
            _session._vm.ExecutionEnded -= Release;
            _session._vm.ReleaseEventHandlerSnapshot(_handlers);
            _session._vm.ReleaseValueFromNativeStorage(Value.Obj(_instance));
            foreach (var argument in _arguments)
                _session._vm.ReleaseValueFromNativeStorage(argument);
        }
    }

    /// <summary>
    /// Runs one TreeView command with the same page checks, fingerprint deduplication and 256-entry
    /// history as the ListBox runtime, but every operation completes synchronously inside Run.
    /// </summary>
    private sealed class TreeViewCommandRuntime
    {
        private readonly WebRuntimeSession _session;
        private readonly WebTreeViewEventRequest _request;
        private readonly TaskCompletionSource<WebTreeViewEventResult> _completion;
        private readonly CancellationToken _cancellationToken;
        public TreeViewCommandRuntime(WebRuntimeSession session, WebTreeViewEventRequest request,
            TaskCompletionSource<WebTreeViewEventResult> completion, CancellationToken cancellationToken)
        { _session = session; _request = request; _completion = completion; _cancellationToken = cancellationToken; }
        public void Run(Telsaren.VM.VM vm)
        {
            if (_cancellationToken.IsCancellationRequested) { _completion.TrySetCanceled(_cancellationToken); return; }
            var page = _session._current; WebControlState? control;
            if (page is null || page.ActivationId != _request.ActivationId ||
                !page.ById.TryGetValue(_request.ControlId, out control) || !control.IsTreeView) {
                _completion.TrySetResult(null!); return;
            }
            var data = WebTreeViewMethods.GetData(vm, _session, control.Instance);
            // Result reads Revision and SelectedIds when it is called, so an accepted result
            // reports the state after the operation has run.
            WebTreeViewEventResult Result(bool accepted, string error = "")
                => new(_request.ActivationId, _request.ControlId, _request.RequestId, accepted, error, data.Revision, data.SelectedIds);
            var history = control.TreeViewCommands ??= new WebTreeViewCommandHistory();
            var requestFingerprint = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(_request));
            if (history.Entries.TryGetValue(_request.RequestId, out var prior)) {
                // Item1 is the stored fingerprint and Item2 the earlier request's completion task.
                if (!prior.Item1.AsSpan().SequenceEqual(requestFingerprint)) {
                    _completion.TrySetResult(Result(false, "The operation identifier was reused.")); return;
                }
                prior.Item2.ContinueWith(result => {
                    if (result.IsCompletedSuccessfully) _completion.TrySetResult(result.Result);
                    else _completion.TrySetCanceled();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                return;
            }
            // As with the ListBox, only completed entries at the queue head are evicted, so one
            // pending old request blocks new ones once 256 are held.
            while (history.Order.Count >= 256 &&
                   history.Entries[history.Order.Peek()].Item2.IsCompleted)
                history.Entries.Remove(history.Order.Dequeue());
            if (history.Order.Count >= 256) {
                _completion.TrySetResult(Result(false, "Wait for earlier TreeView operations to finish.")); return;
            }
            history.Order.Enqueue(_request.RequestId);
            history.Entries.Add(_request.RequestId, (requestFingerprint, _completion.Task));
            // The revision check comes after registration, so a retry of a stale request gets the
            // same rejection.
            if (data.Revision != _request.Revision) {
                _completion.TrySetResult(Result(false, "The TreeView view has changed.")); return;
            }
            if (!control.GetProperty("Enabled").BooleanValue || !control.GetProperty("Visible").BooleanValue) {
                _completion.TrySetResult(Result(false, "The TreeView is unavailable.")); return;
            }
            try {
                switch (_request.Operation) {
                    case "select": {
                        var node = data.Find(_request.NodeId)
                            ?? throw new InvalidOperationException("The selected node is unavailable.");
                        data.SelectIntent(node, _request.Additive, _request.AnchorId);
                        break;
                    }
                    case "selectAll": data.SelectAll(); break;
                    case "clearSelection": data.DeselectAll(); break;
                    case "toggle": {
                        var node = data.Find(_request.NodeId)
                            ?? throw new InvalidOperationException("The node is unavailable.");
                        // Toggle flips the node's current state, so two identical toggles cancel
                        // each other out.
                        data.SetExpanded(node, !node.IsExpanded);
                        break;
                    }
                    case "expand":
                    case "collapse": {
                        var node = data.Find(_request.NodeId)
                            ?? throw new InvalidOperationException("The node is unavailable.");
                        var expand = _request.Operation == "expand";
                        // Expand and collapse are idempotent. A node already in the requested
                        // state is left unchanged, and the request is still accepted.
                        if (node.IsExpanded != expand) data.SetExpanded(node, expand);
                        break;
                    }
                    case "doublePress": {
                        var node = data.Find(_request.NodeId)
                            ?? throw new InvalidOperationException("The node is unavailable.");
                        data.DoublePressed(node);
                        break;
                    }
                    case "reorder": {
                        var node = data.Find(_request.NodeId);
                        // The target is looked up only after the moved node is found, and either
                        // one missing gives the same rejection.
                        var target = node is null ? null : data.Find(_request.TargetId);
                        if (node is null || target is null)
                            throw new InvalidOperationException("The reordered node is unavailable.");
                        data.Reorder(node, target, _request.Position);
                        break;
                    }
                    case "edit": {
                        var node = data.Find(_request.NodeId)
                            ?? throw new InvalidOperationException("The edited node is unavailable.");
                        data.CommitEdit(node, _request.Text);
                        break;
                    }
                    default: throw new ArgumentException("Unknown TreeView operation.");
                }
                _completion.TrySetResult(Result(true));
            } catch (Exception) {
                _completion.TrySetResult(Result(false, "The TreeView operation could not be completed."));
            }
        }
    }

    /// <summary>
    /// Forwards one combo box change to hosted dispatch on the VM thread, or completes immediately
    /// when no event needs dispatching.
    /// </summary>
    private sealed class ComboBoxChangeRuntime
    {
        private readonly WebRuntimeSession _session;
        private readonly WebComboBoxChangeRequest _request;
        private readonly TaskCompletionSource<WebDispatchResult> _completion;
        private readonly CancellationToken _cancellationToken;
        public ComboBoxChangeRuntime(WebRuntimeSession session, WebComboBoxChangeRequest request,
            TaskCompletionSource<WebDispatchResult> completion, CancellationToken cancellationToken)
        { _session = session; _request = request; _completion = completion; _cancellationToken = cancellationToken; }
        public void Run(Telsaren.VM.VM unusedVm)
        {
            // Cancellation before running is reported as a Cancelled dispatch result, not as a
            // cancelled task as Cancel does below.
            if (_cancellationToken.IsCancellationRequested) { _completion.TrySetResult(WebDispatchResult.Cancelled()); return; }
            // Pending debugger commands are processed before the event is prepared.
            _session._vm.PumpDebuggerCommands();
            // A null event means PrepareComboBoxEvent has already produced the final result, which
            // is returned as is.
            var browserEvent = _session.PrepareComboBoxEvent(_request, out var result);
            if (browserEvent is null) { _completion.TrySetResult(result); return; }
            // From here on, hosted dispatch owns _completion and completes it.
            _session.BeginHostedDispatchOnVmThread(browserEvent, _cancellationToken, _completion);
        }
        /// <summary>
        /// Moves the task to the cancelled state unless Run or dispatch has already completed it.
        /// </summary>
        public void Cancel() => _completion.TrySetCanceled(_cancellationToken);
    }
}
