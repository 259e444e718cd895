/*
 * Serves a web session's TagField suggestion requests, TreeView events and the file-upload
 * lifecycle. Each request is moved onto the VM thread, either through RunOnVmThreadAsync or, when
 * the VM runs hosted web work, through an enqueued callback that completes a TaskCompletionSource.
 * Script handlers (SuggestionNeeded, UploadRequested) run either synchronously or through
 * BeginInvokeEventForHostedWeb, whose callback produces the result later. Upload records in
 * _uploadsById move from Pending/Uploading to a terminal Completed, Cancelled or Failed state
 * under _uploadSync, and the terminal state never changes afterwards. File bytes are also counted
 * in a storage total that is shared across sessions.
 */
using System.Text;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.StdLib.Web.TagField;
using Telsaren.StdLib.Web.TreeView;
using Telsaren.VM;
using static Telsaren.VM.EventRuntimeNames;

namespace Telsaren.StdLib.Web;

/// <summary>One user WebServer session and the controls created by its one-shot page.</summary>
public sealed partial class WebRuntimeSession : IDisposable
{
  /// <summary>
  /// Takes the callback-based hosted path when the VM is in hosted web execution or has hosted work
  /// available. Otherwise it computes on the VM thread, where a script RuntimeError yields a null
  /// window instead of a faulted task.
  /// </summary>
  public Task<WebTagFieldSuggestionWindow?> ReadTagFieldSuggestionsAsync(WebTagFieldSuggestionRequest request,
    CancellationToken cancellationToken) {
    if (_vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable is not null) {
      return ReadHostedTagFieldSuggestionsAsync(request, cancellationToken);
    }

    return RunOnVmThreadAsync(token => {
      try {
        return ComputeTagFieldSuggestions(request, token);
      } catch (RuntimeError) {
        return null;
      }
    }, cancellationToken);
  }

  /// <summary>
  /// The result reaches the caller through completion in one of two ways: it is set directly when
  /// the compute step returns a window, or it is set later by the hosted-web event callback. A
  /// cancellation seen when the callback starts yields null, not a cancelled task.
  /// </summary>
  private Task<WebTagFieldSuggestionWindow?> ReadHostedTagFieldSuggestionsAsync(WebTagFieldSuggestionRequest request,
    CancellationToken cancellationToken) {
    cancellationToken.ThrowIfCancellationRequested();
    TaskCompletionSource<WebTagFieldSuggestionWindow?> completion =
      new(TaskCreationOptions.RunContinuationsAsynchronously);
    _vm.EnqueueCallback(_ => {
      if (cancellationToken.IsCancellationRequested) {
        completion.TrySetResult(null);
        return;
      }

      _vm.PumpDebuggerCommands();
      try {
        // Passing completion selects the asynchronous event path in ComputeTagFieldSuggestions.
        // Only a non-null window is set here; on the event path the hosted-web callback sets the
        // result.
        WebTagFieldSuggestionWindow? window = ComputeTagFieldSuggestions(request, cancellationToken, completion);
        if (window is not null) {
          completion.TrySetResult(window);
        }
      } catch (RuntimeError) {
        completion.TrySetResult(null);
      }
    });
    using CancellationTokenRegistration registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
    return completion.Task;
  }

  /// <summary>
  /// Builds the candidate window in up to three ways. Text shorter than SuggestionMinimumLength
  /// gets an empty window. With no script handlers, the control's own suggestion texts are used.
  /// Otherwise the texts come from the SuggestionNeeded handlers. For example, a minimum of 2 and
  /// text "a" (length 1) returns a window with no candidates.
  /// </summary>
  private WebTagFieldSuggestionWindow? ComputeTagFieldSuggestions(WebTagFieldSuggestionRequest request,
      CancellationToken cancellationToken, TaskCompletionSource<WebTagFieldSuggestionWindow?>? completion = null) {
    WebControlState? state = ResolveTagFieldSuggestionState(request);
    if (state is null) {
      return null;
    }

    string text = request.Text;
    long minimumLength = state.GetProperty("SuggestionMinimumLength").IntegerValue;
    if (text.Length < minimumLength) {
      return SourceTagFieldWindow(state, request, []);
    }

    string suggestionEvent = EventField("TagField", "SuggestionNeeded");
    // The handler list counts only when it is stored as a non-empty array under the event field
    // name.
    bool hasEventHandler = state.Instance.TryGetField(suggestionEvent, out Value eventHandlers) &&
                           eventHandlers.IsArray && eventHandlers.AsArray.Count > 0;
    if (!hasEventHandler) {
      return SourceTagFieldWindow(state, request, WebTagFieldMethods.RequireData(_vm, this, state.Instance).SuggestionTexts());
    }

    // A null completion means the caller is already on the VM thread and can block on the handler.
    if (completion is null) {
      Value handledResult = _vm.InvokeEventForHost(
        Value.Obj(state.Instance),
        "TagField",
        "SuggestionNeeded",
        [Value.Str(text)],
        cancellationToken);
      return SourceTagFieldWindow(state, request, TagFieldSuggestionValues(handledResult));
    }

    _vm.BeginInvokeEventForHostedWeb(
      Value.Obj(state.Instance),
      "TagField",
      "SuggestionNeeded",
      [Value.Str(text)],
      (result, error, cancelled) => {
        if (cancelled || error is not null) {
          completion.TrySetResult(null);
        } else {
          completion.TrySetResult(SourceTagFieldWindow(state, request, TagFieldSuggestionValues(result)));
        }
      },
      cancellationToken);
    // On the hosted path the window is delivered only by the callback above, so the null returned
    // here carries no result.
    return null;
  }

  /// <summary>
  /// Rejects requests for a page that is no longer current (activation mismatch), for unknown
  /// controls, for controls that are not TagFields and for disabled controls.
  /// </summary>
  private WebControlState? ResolveTagFieldSuggestionState(WebTagFieldSuggestionRequest request) {
    WebPageSession? page = _current;
    if (page is null || page.ActivationId != request.ActivationId ||
        !page.ById.TryGetValue(request.ControlId, out WebControlState? state) ||
        !state.IsTagField || !state.GetProperty("Enabled").BooleanValue) {
      return null;
    }
    return state;
  }

  /// <summary>
  /// Handler results that are not arrays give no suggestions, and non-string elements are dropped.
  /// For example, ["ab", 3, "ac"] becomes ["ab", "ac"].
  /// </summary>
  private static IReadOnlyList<string> TagFieldSuggestionValues(Value result) {
    if (!result.IsArray) {
      return [];
    }
    List<string> values = [];
    foreach (Value value in result.AsArray) {
      if (value.IsString) {
        values.Add(value.AsString);
      }
    }
    return values;
  }

  private static WebTagFieldSuggestionWindow SourceTagFieldWindow(WebControlState state,
    WebTagFieldSuggestionRequest request, IReadOnlyList<string> source) {
    // Filters the source by the typed text and keeps at most MaximumTrackedSelections candidates.
    string[] candidates = state.TagFieldData.PrefixMatchesFrom(source, request.Text).Take(MaximumTrackedSelections).ToArray();
    // Echoes the request's identifiers and input revision so the client can match this window to
    // the input it answers.
    return new WebTagFieldSuggestionWindow(request.ActivationId, request.ControlId, request.RequestId,
      request.InputRevision, candidates);
  }

  /// <summary>Resolves a WebServer TreeView request on the owning VM goroutine.</summary>
  public async Task<WebTreeViewEventResult> DispatchTreeViewEventAsync(WebTreeViewEventRequest request,
    CancellationToken cancellationToken) {
    cancellationToken.ThrowIfCancellationRequested();
    TaskCompletionSource<WebTreeViewEventResult> completion =
      new(TaskCreationOptions.RunContinuationsAsynchronously);
    // TreeViewCommandRuntime runs on the VM thread and is responsible for completing completion.
    // WaitAsync lets the caller's token abandon the wait.
    _vm.EnqueueCallback(new TreeViewCommandRuntime(this, request, completion, cancellationToken).Run);
    return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
  }

  public Uploads.WebUploadLimits UploadLimits => _uploadLimits;

  public event Action<WebUploadFinishedMessage>? UploadFinishedReady;
  public event Action<WebUploadControlCancelledMessage>? UploadControlCancelled;

  /// <summary>
  /// A lock-free reservation against the total shared across sessions. Comparing bytes with maximum
  /// - current avoids overflowing current + bytes. For example, with maximum 100, current 70 and
  /// bytes 40, 40 &gt; 30, so the reservation is refused. If another thread changes the total
  /// between the read and the CompareExchange, the loop reads it again and retries.
  /// </summary>
  private static bool TryReserveUploadStorage(long bytes, long maximum) {
    long current;
    do {
      current = Interlocked.Read(ref SharedStorageUploadBytes);
      if (bytes > maximum - current) {
        return false;
      }
    } while (Interlocked.CompareExchange(ref SharedStorageUploadBytes, current + bytes, current) != current);
    return true;
  }

  /// <summary>
  /// The StorageReserved flag makes a second release a no-op, so the session and shared totals are
  /// reduced only once per record.
  /// </summary>
  private void ReleaseUploadStorage(Uploads.WebFileUploadRecord record) {
    if (!record.StorageReserved) return;
    record.StorageReserved = false;
    _sessionUploadBytes -= record.TotalBytes;
    Interlocked.Add(ref SharedStorageUploadBytes, -record.TotalBytes);
  }

  /// <summary>
  /// A null uploadLimits keeps the existing _uploadLimits; invalid limits throw. Each session gets
  /// its own storage keyed by a new Guid, and script-side cancellation of an upload instance is
  /// routed to CancelUploadInstance.
  /// </summary>
  private void InitialiseUploads(Uploads.WebUploadLimits? uploadLimits, string? storageRoot = null) {
    if (uploadLimits is not null) {
      if (!uploadLimits.IsValid) {
        throw new ArgumentException("The upload limits are invalid.", nameof(uploadLimits));
      }
      _uploadLimits = uploadLimits;
    }
    _uploadStorage = new Uploads.WebSessionUploadStorage(Guid.NewGuid(), storageRoot);
    _fileUploads.RegisterCancel(upload => CancelUploadInstance(upload));
  }


  /// <summary>
  /// The four limits sent to the client so it can check selections before uploading.
  /// </summary>
  public WebUploadLimitsPayload UploadLimitsPayload => new(_uploadLimits.MaximumFileSizeBytes,
    _uploadLimits.MaximumSelectionBytes, _uploadLimits.MaximumFileCount, _uploadLimits.MaximumConcurrentTransfers);

  // Creates a private path for a file dropped by the browser.
  internal string CreateDragDropFilePath() => _uploadStorage.CreatePrivatePath("drag");

  /// <summary>
  /// Admission runs in two steps. PrepareAdmissionOnVmThread either returns a ready outcome, which
  /// ends admission, or a record. The record is then passed to the UploadRequested handlers, whose
  /// boolean true return stops the upload. Both branches end in one of the three FinishAdmission
  /// variants.
  /// </summary>
  public Task<WebUploadBeginOutcome> BeginUploadAsync(WebUploadBeginRequest request, CancellationToken cancellationToken) {
    cancellationToken.ThrowIfCancellationRequested();
    if (_vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable is not null) {
      TaskCompletionSource<WebUploadBeginOutcome> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
      _vm.EnqueueCallback(vm => {
        if (cancellationToken.IsCancellationRequested) {
          completion.TrySetCanceled(cancellationToken);
          return;
        }

        try {
          PreparedAdmission prepared = PrepareAdmissionOnVmThread(request);
          if (prepared.Result is not null) {
            completion.TrySetResult(prepared.Result);
            return;
          }
          _vm.BeginInvokeEventForHostedWeb(
            Value.Obj(prepared.Record!.Uploader),
            "FileUploader",
            "UploadRequested",
            [UploadValue(prepared.Record)],
            (result, error, cancelled) => completion.TrySetResult(cancelled
              ? FinishAdmissionAfterInterrupted(prepared.Record)
              : error is not null
                ? FinishAdmissionAfterError(prepared.Record)
                : FinishAdmission(prepared.Record, result is { IsBool: true, AsBool: true })),
            cancellationToken);
        } catch (Exception exception) {
          completion.TrySetException(exception);
        }
      });
      return completion.Task.WaitAsync(cancellationToken);
    }

    return RunOnVmThreadAsync(token => {
      PreparedAdmission prepared = PrepareAdmissionOnVmThread(request);
      if (prepared.Result is not null) {
        return prepared.Result;
      }

      bool cancelled;
      try {
        Value handlerResult = _vm.InvokeEventForHost(
          Value.Obj(prepared.Record!.Uploader),
          "FileUploader",
          "UploadRequested",
          [UploadValue(prepared.Record)],
          token);
        // The variable holds the handler's verdict: a true return means the handler rejected the
        // upload, not that the invocation was cancelled.
        cancelled = handlerResult is { IsBool: true, AsBool: true };
      } catch (OperationCanceledException) {
        return FinishAdmissionAfterInterrupted(prepared.Record);
      } catch (RuntimeError) {
        return FinishAdmissionAfterError(prepared.Record);
      }

      return FinishAdmission(prepared.Record, cancelled);
    }, cancellationToken);
  }

  /// <summary>
  /// Takes _uploadSync because a disconnect, control cancel or page cancel may already have
  /// finished the record while the handler ran. Such a terminal state is reported as is. Otherwise,
  /// a handler rejection or a pending cancel request cancels the record. If neither applies, the
  /// record is admitted and becomes the active upload of its control when that control is on the
  /// current page.
  /// </summary>
  private WebUploadBeginOutcome FinishAdmission(Uploads.WebFileUploadRecord record, bool cancelledByHandler) {
    lock (_uploadSync) {
      if (record.State is Uploads.WebFileUploadStateValue.Cancelled or Uploads.WebFileUploadStateValue.Failed) {
        // A cancelled record reports "cancelled"; a failed one reports its error code name as the
        // outcome.
        return new WebUploadBeginOutcome(true, new WebUploadAdmissionMessage(record.ActivationId, record.UploadId,
          record.State == Uploads.WebFileUploadStateValue.Cancelled ? "cancelled" : record.ErrorCode.ToString(), record.ErrorCode.ToString(), record.ErrorMessage));
      }
      if (cancelledByHandler || record.CancelRequested) {
        CancelRecordLocked(record, Uploads.WebFileUploadErrorValue.None, "");
        return new WebUploadBeginOutcome(true,
          new WebUploadAdmissionMessage(record.ActivationId, record.UploadId, "cancelled", null, null));
      }

      record.Admitted = true;
      if (_current is not null && _current.ByInstance.TryGetValue(record.Uploader, out WebControlState? state)) {
        state.UploadData ??= new();
        state.UploadData.Active = record;
        UpdateIsUploadingLocked(state);
      }
      return new WebUploadBeginOutcome(true,
        new WebUploadAdmissionMessage(record.ActivationId, record.UploadId, "accepted", null, null));
    }
  }

  private WebUploadBeginOutcome FinishAdmissionAfterError(Uploads.WebFileUploadRecord record) {
    lock (_uploadSync) {
      FailRecordLocked(record, Uploads.WebFileUploadErrorValue.Unknown, "The upload request handler failed.");
      return new WebUploadBeginOutcome(true,
        new WebUploadAdmissionMessage(record.ActivationId, record.UploadId, nameof(Uploads.WebFileUploadErrorValue.Unknown),
          record.ErrorCode.ToString(), record.ErrorMessage));
    }
  }

  /// <summary>
  /// CancelRecordLocked with a non-None error routes to FailRecordLocked. The record therefore ends
  /// Failed with the Interrupted code, while the outcome text is "Interrupted".
  /// </summary>
  private WebUploadBeginOutcome FinishAdmissionAfterInterrupted(Uploads.WebFileUploadRecord record) {
    lock (_uploadSync) {
      CancelRecordLocked(record, Uploads.WebFileUploadErrorValue.Interrupted, "The upload was interrupted.");
      return new WebUploadBeginOutcome(true,
        new WebUploadAdmissionMessage(record.ActivationId, record.UploadId, "Interrupted", null, null));
    }
  }

  /// <summary>
  /// A rejection reuses the outcome string as its error code.
  /// </summary>
  private static WebUploadBeginOutcome Reject(long activationId, string uploadId, string outcome,
    string? message) => new(true, new WebUploadAdmissionMessage(activationId, uploadId, outcome, outcome, message));

  /// <summary>
  /// Backslashes become '/' so that Path.GetFileName strips Windows-style directories on any
  /// platform. Only letters, digits and a short list of punctuation are kept. For example,
  /// "C:\a\..\x&lt;y&gt;.txt" becomes "x&lt;y&gt;.txt" and then "xy.txt". The result may be empty.
  /// </summary>
  internal static string SanitiseUploadFileName(string fileName) {
    string candidate = Path.GetFileName(fileName.Replace('\\', '/'));
    StringBuilder safe = new(candidate.Length);
    foreach (char character in candidate) {
      if (char.IsLetterOrDigit(character) || character is ' ' or '(' or ')' or '[' or ']' or '.' or '_' or '-' or '+' or '\'') {
        safe.Append(character);
      }
    }
    string result = safe.ToString().Trim().TrimEnd('.').Trim();
    // Names over 128 characters are cut so the extension survives. For example, a 130-character
    // name ending in ".txt" keeps a 124-character stem plus ".txt". When the extension alone is
    // 128 characters or longer, the first 128 characters are kept instead.
    if (result.Length > 128) {
      string extension = Path.GetExtension(result);
      int stemLength = 128 - extension.Length;
      result = stemLength > 0 ? result[..stemLength] + extension : result[..128];
    }
    return result;
  }

  /// <summary>
  /// Finishes an admitted upload after all its bytes have arrived. Unknown or mismatched
  /// identifiers, or a record that was never admitted, give (false, null). A record that is already
  /// terminal reports its outcome again, so repeated completion calls are harmless.
  /// </summary>
  public Task<WebUploadCompleteOutcome> CompleteUploadAsync(WebUploadCompleteRequest request,
    CancellationToken cancellationToken) {
    return RunOnVmThreadAsync(_ => {
      lock (_uploadSync) {
        if (!_uploadsById.TryGetValue(request.UploadId, out Uploads.WebFileUploadRecord? record)) {
          return new WebUploadCompleteOutcome(false, null);
        }
        if (record.ActivationId != request.ActivationId || record.ControlId != request.ControlId) {
          return new WebUploadCompleteOutcome(false, null);
        }
        if (record.State is Uploads.WebFileUploadStateValue.Completed or Uploads.WebFileUploadStateValue.Cancelled or Uploads.WebFileUploadStateValue.Failed) {
          return new WebUploadCompleteOutcome(true, TerminalMessage(record));
        }
        if (!record.Admitted) {
          return new WebUploadCompleteOutcome(false, null);
        }

        // Checks run in order: declared size, then the lowercase hex SHA-256 against
        // ExpectedSha256, then a flush to disk. The first failure marks the record Failed with
        // InvalidFile or StorageUnavailable.
        if (record.BytesReceived != record.TotalBytes) {
          FailRecordLocked(record, Uploads.WebFileUploadErrorValue.InvalidFile, "The uploaded size did not match its declared size.");
        } else if (!Convert.ToHexStringLower(record.Hash!.GetHashAndReset())
                          .Equals(record.ExpectedSha256, StringComparison.Ordinal)) {
          FailRecordLocked(record, Uploads.WebFileUploadErrorValue.InvalidFile, "The uploaded content did not match its digest.");
        } else {
          try {
            record.Stream!.Flush();
          } catch (IOException) {
            FailRecordLocked(record, Uploads.WebFileUploadErrorValue.StorageUnavailable, "The private upload file could not be committed.");
          }
        }

        // Reached only when every check passed, because a failure makes the record terminal.
        if (record.State is Uploads.WebFileUploadStateValue.Pending or Uploads.WebFileUploadStateValue.Uploading) {
          // Sends a final progress event when the last notified byte count lags behind the bytes
          // actually received.
          if (record.BytesReceived != record.LastNotifiedBytes) {
            PostUploadEvent(record, "UploadProgressed");
          }
          // The temporary file is published before the Completed transition, and that transition
          // posts UploadFinished. Completed is the only terminal state that keeps the temporary
          // file and the storage reservation.
          _fileUploads.PublishTemporaryFile(UploadValue(record), _vm.CreateFileSystemItemForHost(record.TemporaryPath!));
          TransitionRecordLocked(record, Uploads.WebFileUploadStateValue.Completed);
        }

        return new WebUploadCompleteOutcome(true, TerminalMessage(record));
      }
    }, cancellationToken);
  }

  /// <summary>
  /// Cancels only records that are still pending or uploading. A record that already finished just
  /// reports its existing terminal message.
  /// </summary>
  public Task<WebUploadCompleteOutcome> CancelUploadAsync(WebUploadCancelRequest request,
    CancellationToken cancellationToken) {
    return RunOnVmThreadAsync(_ => {
      lock (_uploadSync) {
        if (!_uploadsById.TryGetValue(request.UploadId, out Uploads.WebFileUploadRecord? record)) {
          return new WebUploadCompleteOutcome(false, null);
        }
        if (record.ActivationId != request.ActivationId || record.ControlId != request.ControlId) {
          return new WebUploadCompleteOutcome(false, null);
        }
        if (record.State is Uploads.WebFileUploadStateValue.Pending or Uploads.WebFileUploadStateValue.Uploading) {
          CancelRecordLocked(record, Uploads.WebFileUploadErrorValue.None, "");
        }
        return new WebUploadCompleteOutcome(true, TerminalMessage(record));
      }
    }, cancellationToken);
  }

  /// <summary>
  /// Reached through the callback registered in InitialiseUploads. An instance with no record is
  /// ignored.
  /// </summary>
  private void CancelUploadInstance(TelsarenInstance upload) {
    Uploads.WebFileUploadRecord? record = _fileUploads.TryGet(upload);
    if (record is null) {
      return;
    }
    lock (_uploadSync) {
      if (record.State is Uploads.WebFileUploadStateValue.Pending or Uploads.WebFileUploadStateValue.Uploading) {
        CancelRecordLocked(record, Uploads.WebFileUploadErrorValue.None, "");
      }
    }
  }

  /// <summary>
  /// The notification is built under _stateLock but raised outside it. The uploader's unfinished
  /// records are then cancelled under _uploadSync.
  /// </summary>
  internal void CancelUploadsForControl(TelsarenInstance uploader) {
    WebUploadControlCancelledMessage? notification = null;
    lock (_stateLock) {
      if (_current is not null && _current.ByInstance.TryGetValue(uploader, out WebControlState? state)) {
        notification = new WebUploadControlCancelledMessage(_current.ActivationId, state.Id);
      }
    }
    if (notification is not null) {
      UploadControlCancelled?.Invoke(notification);
    }

    lock (_uploadSync) {
      foreach (Uploads.WebFileUploadRecord record in _uploadsById.Values.Where(record => ReferenceEquals(record.Uploader, uploader)).ToArray()) {
        if (record.State is Uploads.WebFileUploadStateValue.Pending or Uploads.WebFileUploadStateValue.Uploading) {
          CancelRecordLocked(record, Uploads.WebFileUploadErrorValue.None, "");
        }
      }
    }
  }

  /// <summary>
  /// Fails every unfinished upload with Interrupted. If the session lifecycle ends before the
  /// VM-thread operation finishes, the method returns without awaiting that operation.
  /// </summary>
  public async Task FailActiveUploadsForDisconnectAsync(CancellationToken cancellationToken) {
    if (_lifecycleEnded || _uploadsDisposed) return;
    Task<int> operation = RunOnVmThreadAsync(_ => {
      lock (_uploadSync) {
        foreach (Uploads.WebFileUploadRecord record in _uploadsById.Values
          .Where(record => record.State is Uploads.WebFileUploadStateValue.Pending or Uploads.WebFileUploadStateValue.Uploading).ToArray()) {
          FailRecordLocked(record, Uploads.WebFileUploadErrorValue.Interrupted, "The connection was lost before the upload completed.");
        }
      }
      return 0;
    }, cancellationToken);
    if (await Task.WhenAny(operation, _lifecycleEndSource.Task) != operation) return;
    await operation;
  }

  /// <summary>Cancels the unfinished uploads of a page.</summary>
  private void CancelUploadsForActivation(long activationId) {
    lock (_uploadSync) {
      foreach (Uploads.WebFileUploadRecord record in _uploadsById.Values.Where(record => record.ActivationId == activationId && record.State is Uploads.WebFileUploadStateValue.Pending or Uploads.WebFileUploadStateValue.Uploading).ToArray()) {
        CancelRecordLocked(record, Uploads.WebFileUploadErrorValue.None, "");
      }
    }
  }

  /// <summary>
  /// Does nothing once the record is terminal. Setting CancelRequested lets FinishAdmission see a
  /// cancel that arrives while the UploadRequested handler runs. A None error means a plain cancel
  /// with a cleared error; any other error makes the record Failed.
  /// </summary>
  private void CancelRecordLocked(Uploads.WebFileUploadRecord record,
    Uploads.WebFileUploadErrorValue error, string message) {
    if (record.State is Uploads.WebFileUploadStateValue.Completed or Uploads.WebFileUploadStateValue.Cancelled or Uploads.WebFileUploadStateValue.Failed) {
      return;
    }
    record.CancelRequested = true;
    if (error == Uploads.WebFileUploadErrorValue.None) {
      record.ErrorCode = Uploads.WebFileUploadErrorValue.None;
      record.ErrorMessage = "";
      TransitionRecordLocked(record, Uploads.WebFileUploadStateValue.Cancelled);
    } else {
      FailRecordLocked(record, error, message);
    }
  }

  /// <summary>
  /// The terminal-state check keeps the first error code and message; later failures do not
  /// overwrite them.
  /// </summary>
  private void FailRecordLocked(Uploads.WebFileUploadRecord record, Uploads.WebFileUploadErrorValue error, string message) {
    if (record.State is Uploads.WebFileUploadStateValue.Completed or Uploads.WebFileUploadStateValue.Cancelled or Uploads.WebFileUploadStateValue.Failed) {
      return;
    }
    record.ErrorCode = error;
    record.ErrorMessage = message;
    TransitionRecordLocked(record, Uploads.WebFileUploadStateValue.Failed);
  }

  /// <summary>
  /// Callers hold _uploadSync, and _stateLock is taken inside it. A non-terminal target only
  /// changes State. A terminal target releases the stream and the hash, ignoring stream
  /// IOExceptions. For Cancelled and Failed it also deletes the private file and returns the
  /// storage reservation.
  /// </summary>
  private void TransitionRecordLocked(Uploads.WebFileUploadRecord record, Uploads.WebFileUploadStateValue target) {
    if (record.State is Uploads.WebFileUploadStateValue.Completed or Uploads.WebFileUploadStateValue.Cancelled or Uploads.WebFileUploadStateValue.Failed) {
      return;
    }
    record.State = target;
    if (target is Uploads.WebFileUploadStateValue.Pending or Uploads.WebFileUploadStateValue.Uploading) return;

    try { record.Stream?.Dispose(); } catch (IOException) { }
    record.Stream = null;
    record.Hash?.Dispose();
    record.Hash = null;
    if (target != Uploads.WebFileUploadStateValue.Completed) {
      _uploadStorage.DeleteFile(record.TemporaryPath!);
      record.TemporaryPath = null;
      ReleaseUploadStorage(record);
    }
    lock (_stateLock) {
      // If this record is its control's active upload, the active slot is cleared. IsUploading is
      // then updated on the VM thread, directly or through an enqueued callback.
      if (_current is not null && _current.ByInstance.TryGetValue(record.Uploader, out WebControlState? state)) {
        if (ReferenceEquals(state.UploadData?.Active, record)) {
          state.UploadData!.Active = null;
          if (_vm.IsOnVmThread) UpdateIsUploadingLocked(state);
          else _vm.EnqueueCallback(_ => UpdateIsUploadingLocked(state));
        }
      }
    }
    // FinishedEventFired ensures the host's UploadFinishedReady and the script's UploadFinished
    // fire once per record.
    if (!record.FinishedEventFired) {
      record.FinishedEventFired = true;
      _vm.EnqueueCallback(_ => UploadFinishedReady?.Invoke(TerminalMessage(record)));
      PostUploadEvent(record, "UploadFinished");
    }
  }

}
