/*
 * Extends the web session with three host-facing areas that each move their work onto the VM
 * thread. Client dialog results and browser notification callbacks are marshalled through
 * RunOnVmThreadAsync. NavigationBar gestures are admitted, bound to designer identities and turned
 * into queued page activations or refreshed bar snapshots. PDFViewer controls follow a load state
 * machine: PdfAcceptLoad bumps the control's generation, revokes the previous document and marks
 * it loading, then bytes reach _pdfDocuments.Publish either directly or from a background file
 * read, and a one-shot timer fails a load that is still loading when it fires. Asynchronous paths
 * re-check generation and phase on the VM thread, so results from a superseded or cleared load are
 * dropped.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.StdLib.Web.NavigationBar;
using Telsaren.StdLib.Web.Notifications;
using Telsaren.StdLib.Web.PDFViewer;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession : IDisposable
{
    // Client-window dialog results are accepted by the HTTP host and dispatched onto the VM
    // callback executor, preserving the same one-thread contract as browser events.
    public Task DispatchDialogResultAsync(
        Telsaren.StdLib.Web.Protocol.WebDialogResultRequest request,
        CancellationToken cancellationToken) =>
        RunOnVmThreadAsync<object?>(_ =>
        {
            // CompleteClientResult yields a nullable pair; when it is null, nothing is dispatched
            // and nothing is released.
            var dispatch = _dialogs.CompleteClientResult(request.DialogId, request.Button);
            if (dispatch is { } resolved)
            {
                // The dismissal is dispatched before ReleaseRetained runs, so the retained dialog
                // is still held while the dismissal is delivered.
                _dialogs.DispatchDismissed(resolved.Item1, resolved.Item2);
                _dialogs.ReleaseRetained(resolved.Item1);
            }
            return null;
        }, cancellationToken);

    // Whenever browser presentation ends, pending dialog results are discarded.
    private void DropMessageDialogsForPresentationLoss()
        => _dialogs.DropAllPending();

    /// <summary>
    /// Raised from DrainNavigationBarSnapshots with one batch per drain, and only when at least one
    /// queued bar is still on the drained page.
    /// </summary>
    public event Action<WebNavigationBarSnapshotBatch>? NavigationBarSnapshotsDrained;

    // Queues a whole-control replacement for a NavigationBar on the active page. Controls that
    // are not part of the active page are skipped.
    internal void EnqueueNavigationBarSnapshotForActiveControl(TelsarenInstance instance)
    {
        // Only the current page is consulted; with no page, or an instance the page does not
        // track, the request is dropped rather than queued.
        var page = _current;
        if (page is null || !page.ByInstance.ContainsKey(instance))
            return;

        _pendingNavigationBars.Add(instance);
        // While a dispatch is in progress (_dispatchDepth non-zero), no notification is posted
        // here and the entry simply stays in the pending collection.
        if (_dispatchDepth == 0)
            PostPatchNotification();
    }

    private void DrainNavigationBarSnapshots(WebPageSession page)
    {
        // Each pending bar still present on this page becomes a whole-bar snapshot keyed by its
        // control id, taken at drain time rather than at enqueue time.
        var updates = _pendingNavigationBars
            .Where(page.ByInstance.ContainsKey)
            .Select(instance => new WebNavigationBarUpdate(
                page.ByInstance[instance].Id,
                WebNavigationBarMethods.Bar(instance).SnapshotBar()))
            .ToArray();
        // The whole pending collection is cleared, so entries for instances not on this page are
        // discarded, not carried over to a later drain.
        _pendingNavigationBars.Clear();
        if (updates.Length != 0)
            NavigationBarSnapshotsDrained?.Invoke(new WebNavigationBarSnapshotBatch(page.ActivationId, updates));
    }

    // A sticky NavigationBar must be placed directly on a page.
    internal void ValidateNavigationSticky(TelsarenInstance instance, bool sticky)
    {
        if (!sticky) return;
        // A bar with no parent passes; one whose parent's class name is not a deployed page is
        // rejected. The parent is cast to VM.TelsarenObject to reach its class.
        if (GetOrCreateState(instance).Parent is { } parent
            && _deployment.FindPage(((VM.TelsarenObject)parent).Class.Name) is null)
        {
            throw new RuntimeError(
                "NavigationBar.Sticky requires a root-grid placement.",
                SourceLocation.None, ErrorCategory.General);
        }
    }

    // Binds the designer-generated item identities to the bar's nodes once per bar.
    private void PrepareNavigationBar(TelsarenInstance page, WebDeploymentControl control, WebControlState state)
    {
        // Stricter than ValidateNavigationSticky: the parent must be this exact page instance,
        // compared by reference.
        if (state.GetProperty("Sticky").BooleanValue && !ReferenceEquals(state.Parent, page))
        {
            throw new RuntimeError(
                $"NavigationBar '{control.Name}' supports Sticky only on the root grid.",
                SourceLocation.None, ErrorCategory.General);
        }

        var navigation = WebNavigationBarMethods.Bar(state.Instance);
        // Identity binding is skipped for bars already bound, so each bar's nodes are rewritten at
        // most once.
        if (navigation.DesignerIdentityBound) return;
        var items = new List<(WebNavigationNode Node, Guid Id)>();
        // A null NavigationItems list is treated as empty, in which case no node changes but the
        // bar is still marked bound.
        foreach (var identity in control.NavigationItems ?? [])
        {
            // The generated field is looked up on the bar instance first and then on the page; a
            // missing field or a non-object value both throw.
            if ((!state.Instance.TryGetField(identity.Name, out var value)
                    && !page.TryGetField(identity.Name, out value))
                || !value.IsObject)
            {
                throw new InvalidOperationException($"NavigationBar '{control.Name}' is missing generated item '{identity.Name}'.");
            }
            var node = WebNavigationBarMethods.Node(value);
            // Kind must match the designer's record exactly, otherwise the identity would be
            // attached to the wrong sort of node.
            if (node.Content.Kind != identity.Kind)
                throw new InvalidOperationException($"Navigation item '{identity.Name}' has the wrong kind.");
            items.Add((node, identity.Id));
        }
        // Mutation starts only after the first loop has validated every item, so any throw above
        // leaves all nodes and the selection untouched.
        foreach (var (node, id) in items)
        {
            // The selection is compared against the node's old id before that id is replaced, so a
            // selected item keeps its selection under its new identity.
            if (navigation.SelectedId == node.Content.Id)
                navigation.SelectedId = id;
            // Content is replaced with a copy carrying the designer id rather than changed in
            // place.
            node.Content = node.Content with { Id = id };
        }
        // Published only after every identity has been validated.
        navigation.DesignerIdentityBound = true;
    }

    /// <summary>
    /// Single throws when no node, or more than one node, carries the event's item id, so callers
    /// must only use this for ids known to exist once.
    /// </summary>
    private static WebNavigationNode NavigationNode(WebControlState state, WebBrowserEvent evt)
        => WebNavigationBarMethods.Bar(state.Instance).Descendants.Single(
            item => evt.NavigationItemId == item.Content.Id);

    /// <summary>
    /// An event with no item id comes from the bar itself; otherwise the matching node's own
    /// instance is the event source.
    /// </summary>
    private static TelsarenInstance NavigationEventSource(WebControlState state, WebBrowserEvent evt)
        => evt.NavigationItemId is null ? state.Instance : NavigationNode(state, evt).Instance;

    // Activating a leaf item queues its target page on the VM.
    private WebDispatchResult NavigateToItem(WebPageSession page, WebControlState state, WebBrowserEvent evt)
    {
        var node = NavigationNode(state, evt);
        // The activation is only queued on the VM; the returned result carries no patches, and the
        // page switch happens when the VM processes the queue.
        _vm.EnqueueWebPageActivation(node.WebPage);
        return WebDispatchResult.Applied(page.ActivationId, Array.Empty<WebPatch>());
    }

    /// <summary>Validates a navigation gesture before it is queued to the one VM thread.</summary>
    private bool TryAdmitNavigationActivation(
        WebPageSession page,
        WebControlState state,
        WebBrowserEvent evt,
        out WebDispatchResult failure)
    {
        // Every rejection reports InvalidEvent except a non-increasing client sequence, which
        // reports InvalidSequence.
        failure = WebDispatchResult.InvalidEvent();
        // Only a payload-free Pressed event on a NavigationBar is considered; anything else fails
        // before the sequence number is recorded.
        if (state.Type != "NavigationBar" || evt.EventName != "Pressed" || evt.Payload.Count != 0) return false;
        // Sequence numbers must strictly increase: with LastClientSequence 7, an event numbered 7
        // is rejected and 8 is accepted.
        if (evt.ClientSequence <= page.LastClientSequence)
        {
            failure = WebDispatchResult.InvalidSequence();
            return false;
        }
        // The sequence is recorded before the remaining checks, so a gesture rejected below still
        // uses up its number and cannot be replayed.
        page.LastClientSequence = evt.ClientSequence;

        var navigation = WebNavigationBarMethods.Bar(state.Instance);
        // A stale gesture refreshes the browser's copy of the bar instead of activating.
        if (evt.NavigationRevision != navigation.Revision)
        {
            // The snapshot makes the browser receive the current revision; the gesture itself
            // fails with InvalidEvent.
            EnqueueNavigationBarSnapshotForActiveControl(state.Instance);
            return false;
        }
        // FirstOrDefault tolerates an unknown item id here, unlike NavigationNode, which later
        // assumes the id has already been admitted.
        var node = navigation.Descendants.FirstOrDefault(
            item => evt.NavigationItemId == item.Content.Id);
        // Only a leaf of kind Item qualifies, with no URL and either an action or a target page;
        // groups and link items cannot be activated this way.
        if (node is null || node.Content.Kind != "Item"
            || (!node.IsAction && node.WebPage.Length == 0) || node.Content.URL.Length != 0 || node.Children.Count != 0)
        {
            return false;
        }
        // Walks from the node up to, but not including, the bar node; every item on that path must
        // be enabled and visible.
        for (var ancestor = node; !ancestor.IsBar; ancestor = ancestor.Parent!)
        {
            if (!ancestor.Content.Enabled || !ancestor.Content.Visible) return false;
        }

        // Leaf activation is also a Web control event, so it is legal only while the form and every
        // ancestor control remain visible and enabled, and inactive-tab/panel content cannot be
        // selected through a disconnected DOM fragment.
        var current = state;
        while (true)
        {
            // The first pass checks the bar control itself, and later passes check each enclosing
            // control the page tracks.
            if (!current.GetProperty("Visible").BooleanValue || !current.GetProperty("Enabled").BooleanValue)
                return false;
            // The walk ends at the first parent that is missing or is not tracked by this page.
            if (current.Parent is not { } parent || !page.ByInstance.TryGetValue(parent, out var parentState))
                break;
            if (parentState.IsTabPanel || parentState.IsPagePanel)
            {
                // The checked cast throws OverflowException if the stored index does not fit in an
                // int.
                var index = checked((int)parentState.GetProperty(parentState.IsTabPanel
                    ? "SelectedTabIndex"
                    : "SelectedPanelIndex").IntegerValue);
                // A control outside the selected tab or panel slot is unreachable, even if it and
                // its ancestors are visible and enabled.
                if (!parentState.SlotChildren(index).Contains(current.Instance)) return false;
            }
            current = parentState;
        }
        return true;
    }

    // --- Browser notifications ---
    //
    // Every call into the notification runtime happens on the VM thread. The host thread
    // only receives the raw output events.
    public event Action<WebNotificationShowMessage>? NotificationShowReady;
    /// <summary>
    /// Forwarded from the notification runtime; the host decides how the permission prompt reaches
    /// the browser.
    /// </summary>
    public event Action<WebNotificationPermissionRequestMessage>? NotificationPermissionRequestReady;

    private void InitialiseNotifications()
    {
        // Must run before any notification method is used, since every other notification member
        // dereferences _notifications.
        _notifications = new WebNotificationRuntime(_vm, this);
        // The lambdas read the session's event when the runtime raises, so subscribers added after
        // initialisation still receive messages.
        _notifications.ShowReady += message => NotificationShowReady?.Invoke(message);
        _notifications.PermissionRequestReady +=
            message => NotificationPermissionRequestReady?.Invoke(message);
    }

    // The browser's current permission state.
    public void ReportNotificationPermissionState(WebReadyMessage ready)
        => _notifications.ReportPermissionState(ready.NotificationPermission);

    // The browser's permission answer for an outstanding prompt.
    public void CompleteNotificationPermission(WebNotificationPermissionResultRequest request)
        => _notifications.CompletePermissionRequest(request.RequestId, request.Permission);

    /// <summary>
    /// Click, close and failure reports arrive on the host thread and are each replayed on the VM
    /// thread through RunOnVmThreadAsync.
    /// </summary>
    public Task DispatchNotificationClickedAsync(
        WebNotificationClickedRequest request,
        CancellationToken cancellationToken)
        => RunOnVmThreadAsync<object?>(_ =>
        {
            _notifications.DispatchNotificationClicked(request.NotificationId);
            return null;
        }, cancellationToken);

    public Task DispatchNotificationClosedAsync(
        WebNotificationClosedRequest request,
        CancellationToken cancellationToken)
        => RunOnVmThreadAsync<object?>(_ =>
        {
            _notifications.DispatchNotificationClosed(request.NotificationId);
            return null;
        }, cancellationToken);

    public Task DispatchNotificationFailedAsync(
        WebNotificationFailedRequest request,
        CancellationToken cancellationToken)
        => RunOnVmThreadAsync<object?>(_ =>
        {
            _notifications.DispatchNotificationFailed(request.NotificationId, request.Permission);
            return null;
        }, cancellationToken);

    // Once the lifecycle has ended this is a no-op.
    public void CancelPendingNotificationPermission()
    {
        // After the lifecycle has ended, the notification runtime is no longer called.
        if (_lifecycleEnded) return;
        _notifications.CancelPendingPermissionRequest();
    }

    // --- Web graphics and PDF viewer hosting ---

    /// <summary>
    /// Raised when a batch of PDF viewer states may be delivered.
    /// </summary>
    public event Action<Telsaren.StdLib.Web.PDFViewer.WebPdfViewerStateBatch>? PdfStatesDrained;

    /// <summary>
    /// Volatile read and write let a rotation on one thread become visible to readers on other
    /// threads without a lock.
    /// </summary>
    public string PdfCapability => System.Threading.Volatile.Read(ref _pdfCapability);

    public void RotatePdfCapability() => System.Threading.Volatile.Write(ref _pdfCapability, NewPdfCapability());

    /// <summary>
    /// 32 random bytes give a 64-character lower-case hex string.
    /// </summary>
    private static string NewPdfCapability() => Convert.ToHexString(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public bool IsPdfCapability(string candidate)
    {
        // Rejects empty, wrong-length or non-hex input before parsing, so FromHexString below only
        // receives valid hex of the expected length.
        if (string.IsNullOrEmpty(candidate) || candidate.Length != PdfCapability.Length || !candidate.All(Uri.IsHexDigit)) return false;
        // Comparing decoded bytes makes an upper-case candidate match the lower-case capability.
        var expected = Convert.FromHexString(PdfCapability);
        var supplied = Convert.FromHexString(candidate);
        // FixedTimeEquals takes the same time wherever the two byte arrays differ.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, supplied);
    }

    /// <summary>LoadBytes snapshots the instance's MemoryBlock bytes immediately, then publishes
    /// the copy for the browser.</summary>
    internal void PdfLoadBytes(TelsarenInstance instance, Value data, string fileName)
    {
        var state = GetOrCreateState(instance);
        var pdf = PdfDataOf(state);
        // A null MemoryBlockBridge makes the conditional call yield null, which is not true, so a
        // missing bridge fails the same way as a non-block value or an empty block.
        if (_vm.MemoryBlockBridge?.TryGetBytes(data, out var source) != true || source.LongLength == 0)
        {
            throw new RuntimeError(
                "PDFViewer.Load requires a MemoryBlock containing PDF data.",
                SourceLocation.None, ErrorCategory.General);
        }
        // The file name is validated before the budget check, so an invalid name throws instead of
        // producing a LoadFailed event.
        var validatedName = ValidatePdfFileName(fileName);
        // An over-budget document is not thrown back to the script: the load is accepted, then
        // failed, leaving the viewer in Failed with TooLarge and raising LoadFailed.
        if (!_pdfDocuments.CanAdmit(pdf.DocumentOwnerId, source.Length, out var reason))
        {
            PdfAcceptLoad(state, validatedName, isResource: false);
            PdfFail(
                state,
                WebPdfViewerError.TooLarge,
                reason == "session"
                    ? "The session's resident PDF document budget is full."
                    : "The document exceeds the size or page limits.");
            return;
        }

        // The copy separates the published bytes from the array TryGetBytes returned, so later
        // changes to that array do not reach the browser.
        var snapshot = new byte[source.Length];
        Array.Copy(source, snapshot, source.Length);
        PdfBeginLoad(state, validatedName, isResource: false, snapshot);
    }

    internal void PdfLoadResource(TelsarenInstance instance, string resourceName, bool explicitReload)
    {
        var state = GetOrCreateState(instance);
        var pdf = PdfDataOf(state);
        // Name validation and the deployment lookup both throw to the script before any viewer
        // state is touched.
        if (!WebPdfResourceNames.IsValid(resourceName)) throw new RuntimeError(
            "PDFViewer resource names must be canonical project-relative paths.",
            SourceLocation.None, ErrorCategory.General);
        var found = CanonicalDeployedResource(resourceName);
        if (found is not (var canonical, var originalName)) throw new RuntimeError(
            $"The PDF resource '{resourceName}' is not deployed with this application.",
            SourceLocation.None, ErrorCategory.General);

        // Reloading the resource already shown, compared case-insensitively, is a no-op unless the
        // caller asked for an explicit reload.
        if (!explicitReload && state.GetProperty("ResourceName").StringValue.Equals(canonical, StringComparison.OrdinalIgnoreCase))
            return;

        // The document name shown is derived from the canonical path, while the resolver below is
        // handed the deployed entry as listed.
        PdfAcceptLoad(state, WebPdfResourceNames.FileNameOfResource(canonical), isResource: true);
        state.SetProperty("ResourceName", WebPropertyValue.String(
            canonical,
            WebControlDescriptors.Property(state.Type, "ResourceName").MaximumStringLength));
        EnqueuePdfStateForActiveControl(instance);
        // pdf.Generation was just incremented by PdfAcceptLoad, so the background read is tied to
        // this load and ignored if another load replaces it.
        ResolvePdfResourceInBackground(state, originalName, pdf.Generation);
    }

    internal void PdfClear(TelsarenInstance instance)
    {
        var state = GetOrCreateState(instance);
        // Unlike the other PDF methods, a non-PDF control is ignored here instead of throwing.
        if (!state.IsPdfViewer) return;
        var pdf = PdfDataOf(state);
        StopPdfDeadline(pdf);
        // Generation is not incremented; background reads and deadlines are still rejected because
        // they require the Loading phase.
        pdf.Phase = WebPdfLoadPhase.Empty;
        pdf.Document = null;
        pdf.DocumentName = "";
        pdf.Resolving = false;
        // Revoking the owner's document means the previously published bytes no longer belong to
        // this viewer.
        _pdfDocuments.RevokeForControl(pdf.DocumentOwnerId);
        ResetPdfDocumentStateProperties(state);
        state.SetProperty("DocumentName", WebPropertyValue.String(
            "", WebControlDescriptors.Property(state.Type, "DocumentName").MaximumStringLength));
        state.SetProperty("ResourceName", WebPropertyValue.String(
            "", WebControlDescriptors.Property(state.Type, "ResourceName").MaximumStringLength));
        EnqueuePdfStateForActiveControl(instance);
    }

    internal void PdfNavigate(TelsarenInstance instance, int pageIndex)
    {
        var state = GetOrCreateState(instance);
        var pdf = PdfDataOf(state);
        // The checked cast throws OverflowException for a stored count outside int range.
        var pageCount = checked((int)state.GetProperty("PageCount").IntegerValue);
        if (pdf.Phase != WebPdfLoadPhase.Loaded || pageCount == 0)
            throw new RuntimeError("PDFViewer.PageIndex requires a loaded document.", SourceLocation.None, ErrorCategory.General);
        // Valid indices are 0 to PageCount minus 1: with 3 pages, 2 is accepted and 3 throws.
        if (pageIndex < 0 || pageIndex >= pageCount)
            throw new RuntimeError($"Invalid page index: {pageIndex}.", SourceLocation.None, ErrorCategory.General);
        // Re-selecting the current page sends no patch and raises no PageChanged event.
        if (checked((int)state.GetProperty("PageIndex").IntegerValue) == pageIndex) return;
        state.SetProperty("PageIndex", WebPropertyValue.Integer(pageIndex));
        // The order is command patch, then state, then event, so the browser is told to navigate
        // before the script's handler runs.
        EnqueueCommandPatchForActiveControl(instance, WebPatchOperationKind.NavigatePdf, pageIndex);
        EnqueuePdfStateForActiveControl(instance);
        EnqueueControlEvent(instance, "PDFViewer", "PageChanged");
    }

    /// <summary>A script's zoom or zoom mode for a PDFViewer; the other keeps its value.</summary>
    internal void PdfSetZoom(TelsarenInstance instance, double? zoom, int? zoomMode)
    {
        var state = GetOrCreateState(instance);
        // Called only for its type check and lazy creation, so a non-PDF control throws before the
        // zoom is applied.
        PdfDataOf(state);
        // A mode is valid only as an index into ZoomModeNames: with three names, 0 to 2 are
        // accepted.
        if (zoomMode is { } mode && !WebPdfViewerProtocol.ZoomModeNames.Select((_, index) => index).Contains(mode))
            throw new RuntimeError("PDFViewer.ZoomMode requires a PDFZoomMode value.", SourceLocation.None, ErrorCategory.InvalidArgument);
        // A null argument keeps the stored value, so setting only the zoom preserves the mode and
        // vice versa.
        PdfZoomApplied(state, zoom ?? state.GetProperty("Zoom").DoubleValue,
            zoomMode ?? checked((int)state.GetProperty("ZoomMode").IntegerValue));
    }

    private void PdfZoomApplied(WebControlState state, double zoom, int zoomMode)
    {
        // Change is measured before the writes; Double.Equals treats NaN as equal to NaN, unlike
        // ==.
        var changed = !state.GetProperty("Zoom").DoubleValue.Equals(zoom)
            || checked((int)state.GetProperty("ZoomMode").IntegerValue) != zoomMode;
        state.SetProperty("Zoom", WebPropertyValue.Double(zoom));
        state.SetProperty("ZoomMode", WebPropertyValue.Enum(
            WebPdfViewerProtocol.ZoomModeName(zoomMode), WebPdfViewerProtocol.ZoomModeNames));
        // The state is queued even when nothing changed, so the browser is still sent the current
        // zoom values.
        EnqueuePdfStateForActiveControl(state.Instance);
        // The event is raised only when the zoom actually changed.
        if (changed) EnqueueControlEvent(state.Instance, "PDFViewer", "ZoomChanged");
    }

    private WebPdfViewerData PdfDataOf(WebControlState state)
    {
        if (!state.IsPdfViewer)
            throw new InvalidOperationException($"Web control '{state.Type}' is not a PDFViewer.");
        // PdfData is created on first use, so every viewer that reaches this method has a data
        // record afterwards.
        return state.PdfData ??= new WebPdfViewerData();
    }

    private static string ValidatePdfFileName(string fileName)
    {
        if (!WebPdfResourceNames.IsValidFileName(fileName))
            throw new RuntimeError("PDFViewer.Load requires a plain file name of at most 128 characters ending in .pdf.",
                SourceLocation.None, ErrorCategory.General);
        return fileName;
    }

    private (string Canonical, string OriginalName)? CanonicalDeployedResource(string resourceName)
    {
        // The request is normalised by dropping leading slashes, using forward slashes and
        // stripping at most one recognised prefix, the first in PdfResourcePrefixes that matches.
        var requestedNormalized = resourceName.TrimStart('/').Replace('\\', '/');
        var requestedRelative = requestedNormalized;
        foreach (var prefix in PdfResourcePrefixes)
        {
            if (requestedNormalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                requestedRelative = requestedNormalized[prefix.Length..];
                break;
            }
        }
        // Deployed resources are scanned in order and the first match wins; entries without a
        // recognised prefix are never returned.
        foreach (var original in _deployment.Resources)
        {
            var relative = original.TrimStart('/').Replace('\\', '/');
            var hadPrefix = false;
            foreach (var prefix in PdfResourcePrefixes)
            {
                if (!relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                relative = relative[prefix.Length..];
                hadPrefix = true;
                break;
            }
            // A request such as "a/b.pdf" matches a deployed "/<prefix>a/b.pdf" whether the caller
            // writes it with or without the prefix, ignoring case.
            if (!hadPrefix) continue;
            // Accept the name with or without its resource prefix; the deployed value is
            // returned unchanged alongside the canonical name.
            if (relative.Equals(requestedRelative, StringComparison.OrdinalIgnoreCase)
                || relative.Equals(requestedNormalized, StringComparison.OrdinalIgnoreCase))
                return (relative, original);
        }
        return null;
    }

    private void PdfAcceptLoad(WebControlState state, string documentName, bool isResource)
    {
        var pdf = PdfDataOf(state);
        StopPdfDeadline(pdf);
        // Incrementing the generation invalidates every deadline callback and background read
        // started for an earlier load.
        pdf.Generation++;
        pdf.Phase = WebPdfLoadPhase.Loading;
        pdf.Document = null;
        pdf.DocumentName = documentName;
        pdf.Resolving = isResource;
        // The previous document is revoked before the new one is published, so the owner never has
        // two documents live through this path.
        _pdfDocuments.RevokeForControl(pdf.DocumentOwnerId);
        ResetPdfDocumentStateProperties(state);
        state.SetProperty("DocumentName", WebPropertyValue.String(
            documentName, WebControlDescriptors.Property(state.Type, "DocumentName").MaximumStringLength));
        state.SetProperty("IsLoading", WebPropertyValue.Boolean(true));
        // Records the state under its instance when a load begins.
        _pdfStatesByInstance[state.Instance] = state;
    }

    private void PdfBeginLoad(WebControlState state, string documentName, bool isResource, byte[] snapshot)
    {
        var pdf = PdfDataOf(state);
        PdfAcceptLoad(state, documentName, isResource);
        // A byte load clears ResourceName, so a later PdfLoadResource of the formerly shown
        // resource is not treated as a reload of the current one.
        if (!isResource)
            state.SetProperty("ResourceName", WebPropertyValue.String(
                "", WebControlDescriptors.Property(state.Type, "ResourceName").MaximumStringLength));
        // The owner generation is part of the published document, so an older in-flight
        // request cannot satisfy the replacement load.
        var document = _pdfDocuments.Publish(pdf.DocumentOwnerId, pdf.Generation, documentName, snapshot);
        // The descriptor, not the bytes, is what the viewer's data keeps.
        pdf.Document = document.Descriptor;
        pdf.Resolving = false;
        EnqueuePdfStateForActiveControl(state.Instance);
        // The deadline is started only after the document is published, so the timeout covers the
        // browser's part of the load.
        StartPdfDeadlineIfVisible(state);
    }

    private void ResetPdfDocumentStateProperties(WebControlState state)
    {
        state.SetProperty("IsLoading", WebPropertyValue.Boolean(false));
        state.SetProperty("IsLoaded", WebPropertyValue.Boolean(false));
        state.SetProperty("PageCount", WebPropertyValue.Integer(0));
        // PageIndex -1 means no page is selected; PdfSucceed later sets it to 0.
        state.SetProperty("PageIndex", WebPropertyValue.Integer(-1));
        state.SetProperty("EffectiveZoom", WebPropertyValue.Double(0));
        state.SetProperty("ErrorCode", WebPropertyValue.Enum("None", WebPdfViewerProtocol.ErrorNames));
        state.SetProperty("ErrorMessage", WebPropertyValue.String(
            "", WebControlDescriptors.Property(state.Type, "ErrorMessage").MaximumStringLength));
    }

    /// <summary>
    /// Unlike PdfClear, the document name is kept, so the failed viewer still reports which
    /// document failed.
    /// </summary>
    private void PdfFail(WebControlState state, WebPdfViewerError code, string message)
    {
        var pdf = PdfDataOf(state);
        StopPdfDeadline(pdf);
        pdf.Phase = WebPdfLoadPhase.Failed;
        pdf.Document = null;
        pdf.Resolving = false;
        _pdfDocuments.RevokeForControl(pdf.DocumentOwnerId);
        state.SetProperty("IsLoading", WebPropertyValue.Boolean(false));
        state.SetProperty("IsLoaded", WebPropertyValue.Boolean(false));
        state.SetProperty("PageCount", WebPropertyValue.Integer(0));
        state.SetProperty("PageIndex", WebPropertyValue.Integer(-1));
        state.SetProperty("EffectiveZoom", WebPropertyValue.Double(0));
        state.SetProperty("ErrorCode", WebPropertyValue.Enum(code.ToString(), WebPdfViewerProtocol.ErrorNames));
        state.SetProperty("ErrorMessage", WebPropertyValue.String(
            message, WebControlDescriptors.Property(state.Type, "ErrorMessage").MaximumStringLength));
        EnqueuePdfStateForActiveControl(state.Instance);
        // Handlers receive the numeric error code and the same message stored in ErrorMessage.
        EnqueueControlEvent(state.Instance, "PDFViewer", "LoadFailed",
            new Value[] { Value.Int((long)code), Value.Str(message) });
    }

    /// <summary>
    /// Generation and Document are left as they are, and the first page is selected.
    /// </summary>
    private void PdfSucceed(WebControlState state, int pageCount, double effectiveZoom)
    {
        var pdf = PdfDataOf(state);
        StopPdfDeadline(pdf);
        pdf.Phase = WebPdfLoadPhase.Loaded;
        state.SetProperty("IsLoading", WebPropertyValue.Boolean(false));
        state.SetProperty("IsLoaded", WebPropertyValue.Boolean(true));
        state.SetProperty("PageCount", WebPropertyValue.Integer(pageCount));
        state.SetProperty("PageIndex", WebPropertyValue.Integer(0));
        state.SetProperty("EffectiveZoom", WebPropertyValue.Double(effectiveZoom));
        state.SetProperty("ErrorCode", WebPropertyValue.Enum("None", WebPdfViewerProtocol.ErrorNames));
        state.SetProperty("ErrorMessage", WebPropertyValue.String(
            "", WebControlDescriptors.Property(state.Type, "ErrorMessage").MaximumStringLength));
        EnqueuePdfStateForActiveControl(state.Instance);
        EnqueueControlEvent(state.Instance, "PDFViewer", "DocumentLoaded");
    }

    private void StartPdfDeadlineIfVisible(WebControlState state)
    {
        var pdf = state.PdfData;
        // Only one deadline runs at a time, and only while the viewer is still loading.
        if (pdf is null || pdf.Phase != WebPdfLoadPhase.Loading || pdf.Deadline is not null) return;
        // Inactive controls have no browser to confirm the load, so no deadline is started.
        if (!IsActiveControl(state.Instance)) return;
        // The generation is captured now, so a timer that fires after a replacement load finds a
        // different generation and does nothing.
        var generation = pdf.Generation;
        // The timer fires once on a pool thread and only queues a callback; the phase check and
        // the failure run on the VM thread.
        pdf.Deadline = new System.Threading.Timer(_ => _vm.EnqueueCallback(vm =>
        {
            if (pdf.Phase != WebPdfLoadPhase.Loading || pdf.Generation != generation) return;
            PdfFail(state, WebPdfViewerError.LoadFailed, "The document did not finish loading in time.");
        }), null, WebPdfViewerProtocol.InitialLoadDeadline, Timeout.InfiniteTimeSpan);
    }

    private void StopPdfDeadline(WebPdfViewerData pdf)
    {
        // A callback already queued before disposal is still filtered by the phase and generation
        // checks above.
        pdf.Deadline?.Dispose();
        pdf.Deadline = null;
    }

    private void ResolvePdfResourceInBackground(WebControlState state, string canonical, long generation)
    {
        // Configuration failures are reported through the VM queue rather than thrown, so the
        // script sees them as LoadFailed events after the current work.
        var root = _vm.ResourceRootDirectory;
        var pdf = state.PdfData!;
        if (string.IsNullOrWhiteSpace(root))
        {
            _vm.EnqueueCallback(_ => PdfFailIfCurrent(state, generation,
                WebPdfViewerError.LoadFailed, "The PDF resource directory is not configured."));
            return;
        }
        // Both paths are made absolute before comparing, so ".." segments in the name are resolved
        // before the containment check.
        var fullPath = Path.GetFullPath(Path.Combine(root, canonical.Replace('/', Path.DirectorySeparatorChar)));
        var relative = Path.GetRelativePath(Path.GetFullPath(root), fullPath);
        // A path that leaves the root, or lands on another root, is refused with a generic message
        // and the TooLarge code.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            _vm.EnqueueCallback(_ => PdfFailIfCurrent(state, generation,
                WebPdfViewerError.TooLarge, "The PDF resource cannot be loaded."));
            return;
        }

        // The file is read off the VM thread; the result is applied only while the load
        // generation is still current.
        void Resolve()
        {
            byte[]? bytes = null;
            try
            {
                var info = new FileInfo(fullPath);
                // Missing, empty or oversized files are never read; they leave bytes null and end
                // as LoadFailed.
                if (info.Exists && info.Length > 0 && info.Length <= WebPdfViewerProtocol.MaximumDocumentBytes)
                {
                    var read = File.ReadAllBytes(fullPath);
                    // Content without the PDF header is discarded just like an unreadable file.
                    if (LooksLikePdf(read)) bytes = read;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // Each outcome, including swallowed I/O errors, comes back through one VM callback;
            // exceptions of other types escape Resolve before it is queued.
            _vm.EnqueueCallback(_ =>
            {
                // A result arriving after a clear, a failure or a newer load is dropped.
                if (pdf.Generation != generation || pdf.Phase != WebPdfLoadPhase.Loading) return;
                if (bytes is null)
                {
                    PdfFail(state, WebPdfViewerError.LoadFailed, "The PDF document could not be prepared for the web.");
                    return;
                }
                // The budget is checked again here because the file size is known only after the
                // read.
                if (!_pdfDocuments.CanAdmit(pdf.DocumentOwnerId, bytes.Length, out var reason))
                {
                    PdfFail(
                        state,
                        WebPdfViewerError.TooLarge,
                        reason == "session"
                            ? "The session's resident PDF document budget is full."
                            : "The document exceeds the size or page limits.");
                    return;
                }
                var document = _pdfDocuments.Publish(pdf.DocumentOwnerId, generation, pdf.DocumentName, bytes);
                pdf.Document = document.Descriptor;
                pdf.Resolving = false;
                EnqueuePdfStateForActiveControl(state.Instance);
                StartPdfDeadlineIfVisible(state);
            });
        }

        // A scheduler that is absent or declines the work falls back to the thread pool.
        if (_vm.BlockingOperationScheduler?.TrySchedule(Resolve) ?? false)
            return;
        Task.Run(Resolve);
    }

    private void PdfFailIfCurrent(WebControlState state, long generation, WebPdfViewerError code, string message)
    {
        var pdf = state.PdfData;
        // Shared by the early failure paths, which run from the VM queue and so must also ignore
        // superseded loads.
        if (pdf is null || pdf.Generation != generation || pdf.Phase != WebPdfLoadPhase.Loading) return;
        PdfFail(state, code, message);
    }

    private static bool LooksLikePdf(byte[] bytes)
    {
        // Only the first 1024 bytes are searched for "%PDF-"; with fewer than 5 bytes the bound is
        // negative and the loop never runs.
        var searchLength = Math.Min(bytes.Length, 1024) - 5;
        for (var index = 0; index >= 0 && index <= searchLength; index++)
        {
            // At index i the bytes i to i+4 are compared; since i is at most searchLength, i+4
            // never passes the 1024-byte or array limit.
            if (bytes[index] == '%' && bytes[index + 1] == 'P' && bytes[index + 2] == 'D'
                && bytes[index + 3] == 'F' && bytes[index + 4] == '-') return true;
        }
        return false;
    }
}
