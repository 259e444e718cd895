/*
 * Drains queued VM output after a dispatch and hands it to subscribers, and answers browser
 * reports for markdown viewers, list boxes, notifications and dialogs. CompleteAppliedDispatch
 * empties the pending patch, chart, tree view, markdown and canvas queues for the current page and
 * raises one event per kind tagged with its activation id. If a replacement document was produced
 * during the dispatch, that document is returned instead. Markdown reports from the browser run on
 * the VM thread and are dropped when their activation id or control no longer matches the current
 * page. Markdown image tokens live in two maps under one lock, so lookups can run off the VM
 * thread.
 */
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Dialogs;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.StdLib.Web.Notifications;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

/// <summary>
/// Owns one VM instance and its browser page session.
///
/// The VM remains single-threaded. Browser calls enqueue callbacks onto the VM
/// thread and wait for that scheduler cycle to complete before returning. No
/// JavaScript callback ever calls into TelsarenInstance or mutates VM state.
/// </summary>
public sealed partial class WebRuntimeSession : IDisposable
{
    /// <summary>
    /// Ends a dispatch that ran against the current page. Patches and chart snapshots are drained
    /// before the replacement check, so a replacement discards them. In that case navigation, tree
    /// view, markdown, PDF and canvas output is left queued. When handled is null it is passed
    /// through unchanged to the Applied result.
    /// </summary>
    private WebDispatchResult CompleteAppliedDispatch(WebPageSession current, bool? handled = null)
    {
        List<WebPatch> patches = DrainPatchesSnapshot();
        List<WebChartSnapshot> charts = DrainChartSnapshots(current);
        WebRenderDocument? replacement = _replacementDuringDispatch;
        // Clearing the field here means a replacement is reported only once, by the first dispatch
        // that completes after it was set.
        _replacementDuringDispatch = null;
        if (replacement is not null)
        {
            return WebDispatchResult.Replaced(replacement);
        }

        if (patches.Count > 0)
        {
            PatchesDrained?.Invoke(new(current.ActivationId, patches));
        }

        if (charts.Count > 0)
        {
            ChartSnapshotsDrained?.Invoke(new(current.ActivationId, charts));
        }

        DrainNavigationBarSnapshots(current);
        List<WebTreeViewSnapshot> treeSnapshots = DrainTreeViewSnapshots(current);
        if (treeSnapshots.Count > 0)
        {
            TreeViewSnapshotsDrained?.Invoke(new(current.ActivationId, treeSnapshots));
        }

        List<WebMarkdownDelivery> markdownDeliveries = DrainMarkdownDeliveries(current);
        if (markdownDeliveries.Count > 0)
        {
            MarkdownDeliveriesDrained?.Invoke(new(current.ActivationId, markdownDeliveries));
        }

        NotifyPdfStates(current);
        DrainCanvasFrames(current.ActivationId);
        return WebDispatchResult.Applied(current.ActivationId, patches, handled);
    }

    /// <summary>
    /// Empties the whole canvas queue but raises CanvasFrameReady only for frames of the given
    /// activation. Frames queued for any other activation are discarded.
    /// </summary>
    private void DrainCanvasFrames(long activationId)
    {
        if (_pendingCanvasFrames.Count == 0)
        {
            return;
        }

        // The matching frames are copied to an array before the clear so that they survive it and
        // the events fire on a stable list.
        WebCanvasFrameMessage[] frames = _pendingCanvasFrames
            .Where(frame => frame.ActivationId == activationId)
            .ToArray();
        _pendingCanvasFrames.Clear();
        foreach (WebCanvasFrameMessage frame in frames)
        {
            CanvasFrameReady?.Invoke(frame);
        }
    }

    public event Action<WebInAppNotificationShowMessage>? InAppNotificationShowReady;
    public event Action<WebInAppNotificationDismissMessage>? InAppNotificationDismissReady;
    public event Action<WebInAppNotificationDismissAllMessage>? InAppNotificationDismissAllReady;
    public event Action<WebInAppNotificationPositionMessage>? InAppNotificationPositionReady;

    /// <summary>
    /// Each forwarding lambda reads the public event when the message arrives, so handlers attached
    /// to this session after initialisation still receive it.
    /// </summary>
    private void InitialiseInAppNotifications()
    {
        _inAppNotifications = new(_vm);
        _inAppNotifications.ShowReady += message => InAppNotificationShowReady?.Invoke(message);
        _inAppNotifications.DismissReady += message => InAppNotificationDismissReady?.Invoke(message);
        _inAppNotifications.DismissAllReady += message => InAppNotificationDismissAllReady?.Invoke(message);
        _inAppNotifications.PositionReady += message => InAppNotificationPositionReady?.Invoke(message);
    }

    /// <summary>
    /// Latest channel-independent notification placement owned by the VM.
    /// </summary>
    public WebInAppNotificationPositionMessage CurrentInAppNotificationPosition => _inAppNotifications.CurrentPositionMessage;

    /// <summary>
    /// The generation and notification id from the browser are passed through as they are; deciding
    /// whether the dismissal still applies is left to the notification owner.
    /// </summary>
    public void CompleteInAppNotificationDismissal(WebInAppNotificationDismissedRequest request)
    {
        _inAppNotifications.CompleteClientDismissal(request.Generation, request.NotificationId);
    }

    public void ResetInAppNotificationsForDisconnect()
    {
        // Once the lifecycle has ended, a disconnect no longer resets notification state.
        if (_lifecycleEnded)
        {
            return;
        }

        _inAppNotifications.ResetForDisconnect();
    }

    /// <summary>
    /// The pending patch list belongs to the VM thread, so the drain runs there and the caller
    /// waits for that cycle to finish.
    /// </summary>
    public Task<IReadOnlyList<WebPatch>> TakePendingPatchesAsync(CancellationToken cancellationToken) =>
        RunOnVmThreadAsync<IReadOnlyList<WebPatch>>(_ => DrainPatchesSnapshot(), cancellationToken);

    /// <summary>
    /// Returns a copy and then clears the queue, so each patch is handed out once. With nothing
    /// queued it returns a new empty list.
    /// </summary>
    private List<WebPatch> DrainPatchesSnapshot()
    {
        if (_pendingPatches.Count == 0)
        {
            return [];
        }

        List<WebPatch> patches = [.. _pendingPatches];
        _pendingPatches.Clear();
        return patches;
    }

    /// <summary>
    /// Turns each chart control marked as changed into a snapshot from its current state. Controls
    /// no longer on the page, or without chart data, are skipped. Sorting by ControlId keeps the
    /// order stable whatever order the controls were marked in.
    /// </summary>
    private List<WebChartSnapshot> DrainChartSnapshots(WebPageSession current)
    {
        if (_pendingChartControls.Count == 0)
        {
            return [];
        }

        List<WebChartSnapshot> snapshots = _pendingChartControls
            .Select(instance => current.ByInstance.TryGetValue(instance, out WebControlState? state) && state.ChartData is not null
                ? state.ChartData.CreateSnapshot(state.Id)
                : null)
            .Where(snapshot => snapshot is not null)
            .Cast<WebChartSnapshot>()
            .OrderBy(snapshot => snapshot.ControlId)
            .ToList();
        _pendingChartControls.Clear();
        return snapshots;
    }

    /// <summary>
    /// Same shape as the chart drain. Controls missing from the current page, or without tree data,
    /// produce no snapshot, and the pending set is cleared either way.
    /// </summary>
    private List<WebTreeViewSnapshot> DrainTreeViewSnapshots(WebPageSession current)
    {
        if (_pendingTreeViewControls.Count == 0)
        {
            return [];
        }

        List<WebTreeViewSnapshot> snapshots = _pendingTreeViewControls
            .Select(instance => current.ByInstance.TryGetValue(instance, out WebControlState? state) && state.TreeViewData is not null
                ? state.TreeViewData.CreateSnapshot(state.Id)
                : null)
            .Where(snapshot => snapshot is not null)
            .Cast<WebTreeViewSnapshot>()
            .OrderBy(snapshot => snapshot.ControlId)
            .ToList();
        _pendingTreeViewControls.Clear();
        return snapshots;
    }

    /// <summary>
    /// Copies the list box data into a flat view. Selection.First is taken as the selected row
    /// index, so the reported row is whatever the selection considers first.
    /// </summary>
    private static WebListBoxView ListBoxView(WebListBoxData data)
    {
        long revision = data.Revision;
        long rowCount = data.RowCount;
        int columnCount = data.Columns.Count;
        long selectedCount = data.Selection.Count;
        long selectedRowIndex = data.Selection.First;
        long topVisibleRowIndex = data.TopVisibleRowIndex;
        int sortedColumn = data.SortedColumn;
        bool sortAscending = data.SortAscending;
        bool isVirtual = data.IsVirtual;
        bool isLoading = data.IsLoading;
        string? loadError = data.LoadError;
        int rowHeight = data.RowHeight;
        int headerHeight = data.HeaderHeight;
        return new WebListBoxView(
            revision,
            rowCount,
            columnCount,
            selectedCount,
            selectedRowIndex,
            topVisibleRowIndex,
            sortedColumn,
            sortAscending,
            isVirtual,
            isLoading,
            loadError,
            rowHeight,
            data.FrozenColumnCount,
            data.ScrollX,
            data.ScrollY,
            data.Multiple,
            headerHeight,
            data.ScrollRequestId
        );
    }

    public async Task<WebListBoxCommandResult> DispatchListBoxCommandAsync(WebListBoxCommandRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the VM
        // thread when the command completes the source there.
        TaskCompletionSource<WebListBoxCommandResult> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _vm.EnqueueCallback(new ListBoxCommandRuntime(this, request, completion, cancellationToken).Run);
        // Cancellation stops only the wait. A callback already queued still runs on the VM thread.
        return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the image lock rather than the VM thread, so it can be called straight from a request
    /// thread. Blank tokens are rejected before the lock is taken.
    /// </summary>
    public bool IsMarkdownImageToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        lock (_markdownImageLock)
        {
            return _markdownImageTokens.ContainsKey(token);
        }
    }

    /// <summary>
    /// On any failure the outputs stay null and empty and the method returns false. For example,
    /// with three registered URLs, index 2 yields the third URL, while index 3 or -1 returns false.
    /// </summary>
    public bool TryGetMarkdownImage(string token, int imageIndex, out WebMarkdownImageContext? context, out string url)
    {
        context = null;
        url = "";
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        lock (_markdownImageLock)
        {
            if (!_markdownImageTokens.TryGetValue(token, out WebMarkdownImageContext? imageContext)
                || imageIndex < 0
                || imageIndex >= imageContext.ImageUrls.Count)
            {
                return false;
            }

            context = imageContext;
            url = imageContext.ImageUrls[imageIndex];
            return true;
        }
    }

    /// <summary>
    /// Keeps at most one token per control and caps the number of tokens retained. If this control
    /// already had a token, that token is removed first, so a re-render replaces it rather than
    /// counting against the cap.
    /// </summary>
    internal void RegisterMarkdownImageToken(string token, long activationId, Guid controlId,
        long revision, IReadOnlyList<string> imageUrls, string basePath, int maximumImageDownloadSize)
    {
        lock (_markdownImageLock)
        {
            if (_markdownTokensByControl.TryGetValue(controlId, out string? obsolete))
            {
                _ = _markdownImageTokens.Remove(obsolete);
            }

            // Evicts entries until there is room, taking whichever key the token map yields first.
            // It also drops any control entry that still points at the evicted token, so both maps
            // stay consistent.
            while (_markdownImageTokens.Count >= MaximumRetainedMarkdownImageTokens)
            {
                string oldest = _markdownImageTokens.Keys.First();
                _ = _markdownImageTokens.Remove(oldest);
                foreach (Guid obsoleteControl in _markdownTokensByControl
                    .Where(pair => pair.Value == oldest).Select(pair => pair.Key).ToArray())
                {
                    _ = _markdownTokensByControl.Remove(obsoleteControl);
                }
            }

            _markdownImageTokens[token] = new(activationId, controlId, revision, imageUrls, basePath, maximumImageDownloadSize);
            _markdownTokensByControl[controlId] = token;
        }
    }

    /// <summary>
    /// Removes every token registered under the given activation, together with the control entries
    /// that point at those tokens. Tokens of other activations are untouched.
    /// </summary>
    internal void ClearMarkdownImageTokens(long activationId)
    {
        lock (_markdownImageLock)
        {
            foreach (string obsolete in _markdownImageTokens
                .Where(pair => pair.Value.ActivationId == activationId).Select(pair => pair.Key).ToArray())
            {
                _ = _markdownImageTokens.Remove(obsolete);
                foreach (Guid controlId in _markdownTokensByControl
                    .Where(pair => pair.Value == obsolete).Select(pair => pair.Key).ToArray())
                {
                    _ = _markdownTokensByControl.Remove(controlId);
                }
            }
        }
    }

    /// <summary>
    /// Finds the imageToken field by a plain text search of the UTF-8 payload instead of parsing
    /// it. It accepts only the 32 characters right after the key, and only if all of them are
    /// digits or lowercase a to f. Otherwise it returns null.
    /// </summary>
    private static string? ExtractImageToken(WebMarkdownDocument document)
    {
        string payload = System.Text.Encoding.UTF8.GetString(document.Payload);
        const string Key = "\"imageToken\":\"";
        int start = payload.IndexOf(Key, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        start += Key.Length;
        // Guards Substring: a payload that ends fewer than 32 characters after the key yields null
        // rather than throwing.
        if (start + 32 > payload.Length)
        {
            return null;
        }

        string token = payload.Substring(start, 32);
        return token.All(character =>
                (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'))
            ? token
            : null;
    }

    /// <summary>
    /// Builds one delivery per changed markdown viewer on the current page. Controls that are gone,
    /// or that have no viewer data, are skipped.
    /// </summary>
    private List<WebMarkdownDelivery> DrainMarkdownDeliveries(WebPageSession current)
    {
        if (_pendingMarkdownControls.Count == 0)
        {
            return [];
        }

        List<WebMarkdownDelivery> deliveries = [];
        foreach (TelsarenInstance instance in _pendingMarkdownControls)
        {
            if (!current.ByInstance.TryGetValue(instance, out WebControlState? state) || state.MarkdownViewerData is null)
            {
                continue;
            }

            var data = state.MarkdownViewerData;
            // Both Ensure calls run before Document is read, so the revision compared below is the
            // current one.
            data.EnsureDocument();
            data.EnsureCurrent();
            WebMarkdownDocument? document = data.Document;
            if (document is null)
            {
                continue;
            }

            // The commands are copied before ClearPendingCommands so that the delivery still
            // carries them after the clear.
            WebMarkdownPendingCommand[] commands = [.. data.PendingCommands];
            // A control marked again with no new revision and no queued commands sends nothing.
            if (document.Revision == data.LastDeliveredRevision && commands.Length == 0)
            {
                continue;
            }

            data.ClearPendingCommands();
            data.LastDeliveredRevision = document.Revision;
            // Image tokens are registered only for documents that contain images. The URLs come
            // from the first item of each image entry, and BasePath and MaximumImageDownloadSize
            // are read from the control's properties.
            if (document.Projection.Images.Count > 0)
            {
                RegisterMarkdownImageToken(
                    ExtractImageToken(document) ?? "",
                    current.ActivationId,
                    state.Id,
                    document.Revision,
                    [.. document.Projection.Images.Select(image => image.Item1)],
                    state.GetProperty("BasePath").StringValue,
                    (int)state.GetProperty("MaximumImageDownloadSize").IntegerValue);
            }

            deliveries.Add(new(state.Id, document, commands));
        }

        _pendingMarkdownControls.Clear();
        // Sorting by ControlId gives a stable delivery order, matching the chart and tree view
        // drains.
        deliveries.Sort((left, right) => left.ControlId.CompareTo(right.ControlId));
        return deliveries;
    }

    /// <summary>
    /// Accepts a selection only in canonical form: every index is a valid row, the list is strictly
    /// ascending with no duplicates, Single mode has at most one entry, and the anchor is the first
    /// index or -1 when nothing is selected. For example, with 10 rows, [2, 5] needs an anchor of
    /// 2, while [5, 2] or [2, 2] is rejected.
    /// </summary>
    private static bool IsCanonicalListBoxSelection(
        WebControlState state,
        long selectedRowIndex,
        IReadOnlyList<long> selectedRowIndexes)
    {
        if (selectedRowIndexes.Any(index => index < 0 || index >= state.ChoiceRows.Count) ||
            !selectedRowIndexes.SequenceEqual(selectedRowIndexes.Distinct().Order()) ||
            state.GetProperty("SelectionMode").StringValue.Equals("Single", StringComparison.Ordinal) &&
            selectedRowIndexes.Count > 1)
        {
            return false;
        }

        long expectedAnchor = selectedRowIndexes.Count == 0 ? -1 : selectedRowIndexes[0];
        return selectedRowIndex == expectedAnchor;
    }

    /// <summary>
    /// Maps a browser value to a VM value. The enum names Left, Right and Middle become 0, 1 and 2.
    /// Any other kind or enum name gives NothingValue, and the method returns false.
    /// </summary>
    private static bool TryToVmValue(WebBrowserEventValue supplied, out Value value)
    {
        value = supplied.Kind switch
        {
            WebControlValueKind.String => Value.Str(supplied.StringValue),
            WebControlValueKind.Boolean => Value.Bool(supplied.BooleanValue),
            WebControlValueKind.Integer => Value.Int(supplied.IntegerValue),
            WebControlValueKind.Double => Value.Dbl(supplied.DoubleValue),
            WebControlValueKind.Enum when supplied.StringValue == "Left" => Value.Int(0L),
            WebControlValueKind.Enum when supplied.StringValue == "Right" => Value.Int(1L),
            WebControlValueKind.Enum when supplied.StringValue == "Middle" => Value.Int(2L),
            _ => Value.NothingValue
        };

        return supplied.Kind is WebControlValueKind.String
                   or WebControlValueKind.Boolean
                   or WebControlValueKind.Integer
                   or WebControlValueKind.Double
               || supplied.Kind == WebControlValueKind.Enum
                  && supplied.StringValue is "Left" or "Right" or "Middle";
    }

    /// <summary>
    /// Compared case-insensitively. SearchField counts as bounded text here but is not listed as
    /// selectable below.
    /// </summary>
    private static bool IsBoundedTextControl(string type)
    {
        return type.Equals("TextField", StringComparison.OrdinalIgnoreCase) ||
               type.Equals("TextArea", StringComparison.OrdinalIgnoreCase) ||
               type.Equals("SearchField", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSelectableTextControl(string type)
    {
        return type.Equals("TextField", StringComparison.OrdinalIgnoreCase) ||
               type.Equals("TextArea", StringComparison.OrdinalIgnoreCase);
    }

    public async Task ApplyMarkdownViewerStateAsync(WebMarkdownStateRequest request, CancellationToken cancellationToken)
    {
        _ = await RunOnVmThreadAsync(_ =>
        {
            WebPageSession? current = _current;
            // Reports for an older activation, an unknown control, or a control that is not a
            // markdown viewer are dropped without effect.
            if (current is null || current.ActivationId != request.ActivationId
                || !current.ById.TryGetValue(request.ControlId, out WebControlState? state)
                || !state.IsMarkdownViewer
                || state.MarkdownViewerData is not { } data)
            {
                return Value.NothingValue;
            }

            // The dark mode report is applied before the revision check, so it is kept even when
            // the rest of the report refers to an older document.
            data.SetReportedMode(request.Dark);
            WebMarkdownProjection? projection = data.Document?.Projection;
            // Selection and scroll state is applied only when the report matches the current
            // document revision and, if a selection is present, that selection fits the current
            // runs.
            if (projection is null || request.Revision != data.Document!.Revision
                || request.HasSelection && !IsValidSelection(projection, request))
            {
                return Value.NothingValue;
            }

            data.ApplyStateReport(
                request.Revision,
                request.HasSelection,
                request.StartRun,
                request.StartOffset,
                request.EndRun,
                request.EndOffset,
                request.ScrollX,
                request.ScrollY,
                request.AppliedCommandId);
            return Value.NothingValue;
        }, cancellationToken);
    }

    public async Task ApplyMarkdownRenderAcknowledgementAsync(
        WebMarkdownRenderAcknowledgementRequest request,
        CancellationToken cancellationToken)
    {
        _ = await RunOnVmThreadAsync(_ =>
        {
            WebPageSession? current = _current;
            if (current is null || current.ActivationId != request.ActivationId ||
                !current.ById.TryGetValue(request.ControlId, out WebControlState? state) ||
                !state.IsMarkdownViewer ||
                state.MarkdownViewerData is not { } data)
            {
                return Value.NothingValue;
            }

            // The revision, success flag and error are passed on as they are; comparing them with
            // the current document is left to the viewer data.
            data.ApplyRenderAcknowledgement(request.Revision, request.Ok, request.Error);
            return Value.NothingValue;
        }, cancellationToken);
    }

    public async Task ApplyMarkdownCommandResultAsync(WebMarkdownCommandResultRequest request, CancellationToken cancellationToken)
    {
        _ = await RunOnVmThreadAsync(_ =>
        {
            WebPageSession? current = _current;
            if (current is null || current.ActivationId != request.ActivationId)
            {
                return Value.NothingValue;
            }

            if (!current.ById.TryGetValue(request.ControlId, out WebControlState? state))
            {
                return Value.NothingValue;
            }

            return Value.NothingValue;
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the current page directly, without going through the VM thread. It returns null when
    /// there is no page, the instance is not on it, the control is not a markdown viewer, or it has
    /// no viewer data.
    /// </summary>
    internal string? ResolveMarkdownLinkForEvent(TelsarenInstance instance, int linkIndex)
    {
        WebPageSession? current = _current;
        return !(current is not null &&
                 current.ByInstance.TryGetValue(instance, out WebControlState? state) &&
                 state.IsMarkdownViewer) ||
               state.MarkdownViewerData is not { } data
            ? null
            : data.ResolveLink(linkIndex);
    }

    /// <summary>
    /// Checks that both run indexes are inside the run list and that each offset is no greater than
    /// its run's length. An offset equal to the length marks the end of that run.
    /// </summary>
    private static bool IsValidSelection(WebMarkdownProjection projection, WebMarkdownStateRequest request)
    {
        return request.StartRun < projection.Runs.Count && request.EndRun < projection.Runs.Count &&
               request.StartOffset <= projection.Runs[request.StartRun].Length &&
               request.EndOffset <= projection.Runs[request.EndRun].Length;
    }

    public event Action<WebMessageDialogShowMessage>? DialogShowReady;

    /// <summary>
    /// As with notifications, the forwarding lambda reads DialogShowReady when the message is
    /// raised, so handlers attached later are still called.
    /// </summary>
    private void InitialiseMessageDialogs()
    {
        _dialogs = new(_vm, this);
        _dialogs.ShowReady += message => DialogShowReady?.Invoke(message);
    }

    /// <summary>
    /// Latest retained modal request owned by the VM.
    /// </summary>
    public WebMessageDialogShowMessage? CurrentDialogShowMessage => _dialogs.CurrentShowMessage;
}
