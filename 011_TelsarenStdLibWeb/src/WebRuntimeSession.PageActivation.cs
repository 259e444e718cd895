/*
 * Runs the page lifecycle of a Web runtime session. When the VM deactivates a page, its per-page
 * resources are retired and the pending transport queues are cleared. When a page activates,
 * control states are built from the deployment description, a render document is produced, and a
 * new WebPageSession is installed with a rising activation id. Browser events go through either a
 * queued VM callback (hosted execution) or a synchronous VM-thread path, and both reject events
 * whose activation id is not current. Pending patches and snapshots are drained by one coalesced
 * callback and published as batches stamped with that id.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Telsaren.VM;
using Telsaren.StdLib.Web.ComboBox;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.StdLib.Web.MarkdownViewer;
using Telsaren.StdLib.Web.NavigationBar;
using Telsaren.StdLib.Web.PDFViewer;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.StdLib.Web.TreeView;
using Telsaren.VM.Debugging;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession : IDisposable
{
    /// <summary>
    /// Coalesces drain requests. The flag stays set from the first post until the queued callback
    /// runs, so any number of posts in between lead to a single drain.
    /// </summary>
    private void PostPatchNotification()
    {
        if (_patchNotificationPosted)
        {
            return;
        }

        _patchNotificationPosted = true;
        _vm.EnqueueCallback(_ =>
        {
            // Cleared before draining, so a patch queued while the drain handlers run posts a new
            // callback rather than being ignored by the flag.
            _patchNotificationPosted = false;
            DrainAndNotifyPatches();
        });
    }

    /// <summary>
    /// Returns without touching any queue when no page is active. Otherwise it drains every queue
    /// first and then raises only the events whose batch is non-empty. Each batch carries the
    /// session's activation id, which identifies the page it belongs to.
    /// </summary>
    private void DrainAndNotifyPatches()
    {
        WebPageSession? session = _current;
        if (session is null)
        {
            return;
        }

        List<WebPatch> patches = DrainPatchesSnapshot();
        List<WebChartSnapshot> charts = DrainChartSnapshots(session);
        // Navigation bar snapshots are drained, but no result is kept and no event is raised for
        // them here.
        DrainNavigationBarSnapshots(session);
        List<WebTreeViewSnapshot> treeViews = DrainTreeViewSnapshots(session);
        List<WebMarkdownDelivery> markdownDeliveries = DrainMarkdownDeliveries(session);
        if (patches.Count > 0)
        {
            PatchesDrained?.Invoke(new WebPatchBatch(session.ActivationId, patches));
        }

        if (charts.Count > 0)
        {
            ChartSnapshotsDrained?.Invoke(new WebChartSnapshotBatch(session.ActivationId, charts));
        }

        if (treeViews.Count > 0)
        {
            TreeViewSnapshotsDrained?.Invoke(new WebTreeViewSnapshotBatch(session.ActivationId, treeViews));
        }

        if (markdownDeliveries.Count > 0)
        {
            MarkdownDeliveriesDrained?.Invoke(new WebMarkdownDeliveryBatch(session.ActivationId, markdownDeliveries));
        }

        // PDF state notification runs on every drain, even when all the batches above were empty.
        NotifyPdfStates(session);
    }

    /// <summary>
    /// Reads _current under the lock but does the retirement work outside it. Only the session swap
    /// and the new settlement source are made under the lock.
    /// </summary>
    private void OnWebPageDeactivating(TelsarenInstance page)
    {
        WebPageSession? retiringSession;
        lock (_stateLock)
        {
            retiringSession = _current;
        }

        if (retiringSession is not null)
        {
            CancelUploadsForActivation(retiringSession.ActivationId);
        }

        // With no session yet, for example when deactivation comes before OnWebPageActivated ran,
        // the PDF viewers are taken from the controls collected in OnWebPageActivating.
        RetirePdfViewersForPage(retiringSession?.ByInstance.Values
            ?? _activatingControls.Select(GetOrCreateState));

        lock (_stateLock)
        {
            // A new settlement source is made only when a session was retired, so waiters on it
            // block until OnWebPageActivated completes it. RunContinuationsAsynchronously keeps
            // their continuations from running inside that TrySetResult call.
            if (retiringSession is not null)
            {
                _current = null;
                _pageSettlement = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        DropMessageDialogsForPresentationLoss();
        CancelBarcodeScanForPresentationLoss();
        // Keeps the page passed to this callback for audio handling until OnWebPageActivated
        // resets the field to null.
        _audioActivatingPage = page;
        // Uses activation id 0 when no session was active.
        ClearPageTransportState(retiringSession?.ActivationId ?? 0);
        _activationFocusRequest = null;
    }

    /// <summary>
    /// Resets every per-activation queue and cache, and sets the patch sequence back to 0 so the
    /// next page starts numbering afresh. It runs on deactivation and again on activation. Markdown
    /// image tokens are cleared only for the given activation id.
    /// </summary>
    private void ClearPageTransportState(long activationId)
    {
        _canvasTextLayout?.ClearCache();
        _canvasPictures?.ResetTransportResources();
        _activatingControls.Clear();
        _pendingPatches.Clear();
        _pendingCanvasFrames.Clear();
        _pendingChartControls.Clear();
        _pendingTreeViewControls.Clear();
        _pendingNavigationBars.Clear();
        _pendingMarkdownControls.Clear();
        _pendingPdfControls.Clear();
        ClearMarkdownImageTokens(activationId);
        _publishedCanvasPictures.Clear();
        _patchSequence = 0;
        _replacementDuringDispatch = null;
    }

    /// <summary>
    /// Audio players are prepared even for a null page or a detached session. Only after that check
    /// are the incoming page's control instances recorded as the fallback set that deactivation
    /// uses.
    /// </summary>
    private void OnWebPageActivating(TelsarenInstance? page)
    {
        PrepareAudioPlayersForPage(page);
        if (page is null || _detached)
        {
            return;
        }

        _activatingControls.Clear();
        // A focus request left over from an earlier activation is discarded before the new page's
        // controls are prepared.
        _activationFocusRequest = null;
        foreach (WebControlState state in PreparePageControlStates(page, initialiseTabStructure: true))
        {
            _activatingControls.Add(state.Instance);
        }
    }

    /// <summary>
    /// Reports through the completion callback instead of throwing, and a null error means success.
    /// A page or session that cannot run handlers completes at once with null.
    /// </summary>
    private void OnWebControlOpenings(
        TelsarenInstance? page,
        Action<RuntimeError?> completion)
    {
        if (page is null || _detached)
        {
            completion(null);
            return;
        }

        WebControlState[] openings;
        bool HasOpeningHandler(WebControlState state) =>
            state.Instance.TryGetField(EventRuntimeNames.EventField("Control", "Opening"), out Value handlers) &&
            handlers.IsArray &&
            handlers.AsArray.Count > 0;
        try
        {
            // Only controls whose Opening has not fired yet are selected, so calling this again
            // for the same page runs nothing twice.
            openings = PreparePageControlStates(page, initialiseTabStructure: true)
                .Where(state => !state.OpeningFired)
                .ToArray();
        }
        catch (RuntimeError error)
        {
            completion(error);
            return;
        }

        foreach (WebControlState opening in openings)
        {
            // Transport deduplication, not handler presence, governs this one
            // lifecycle fact.
            opening.OpeningFired = true;
        }
        // Filtering happens after marking. For example, with three new controls of which one has
        // handlers, all three are marked and only one is invoked, so the other two are never
        // considered again.
        openings = openings.Where(HasOpeningHandler).ToArray();
        if (openings.Length == 0)
        {
            completion(null);
            return;
        }

        // With neither hosted execution nor hosted work available, handlers run inline on the
        // calling thread. The first RuntimeError stops the remaining handlers and is passed to
        // completion.
        if (!_vm.IsHostedWebExecution && _vm.HostedWebWorkAvailable is null)
        {
            try
            {
                foreach (WebControlState opening in openings)
                {
                    _vm.InvokeEventForVmLifecycle(
                        Value.Obj(opening.Instance),
                        "Control",
                        "Opening");
                }
                completion(null);
            }
            catch (RuntimeError error)
            {
                completion(error);
            }
            return;
        }

        // In hosted mode the handlers are queued as a VM callback, and completion runs later on
        // the VM thread.
        _vm.EnqueueCallback(submittedVm =>
        {
            // The callback may run after the VM was swapped or the session detached. In that case
            // the handlers are skipped and success is reported.
            if (!ReferenceEquals(submittedVm, _vm) || _detached)
            {
                completion(null);
                return;
            }

            try
            {
                foreach (WebControlState opening in openings)
                {
                    submittedVm.InvokeEventForVmLifecycle(
                        Value.Obj(opening.Instance),
                        "Control",
                        "Opening");
                }
            }
            catch (RuntimeError error)
            {
                completion(error);
                return;
            }

            completion(null);
        });
    }

    /// <summary>
    /// Each activation takes the next counter value, so ids start at 1 and rise. Control states go
    /// into the session's lookup maps only when the page has a deployment entry, so without one
    /// every browser event for it resolves to UnknownControl.
    /// </summary>
    private void OnWebPageActivated(TelsarenInstance? page)
    {
        if (page is null || _detached)
        {
            return;
        }

        WebDeploymentPage? deploymentPage = _deployment.FindPage(page.Class.Name);
        long activationId = ++_activationCounter;
        List<WebControlState> pageStates = PreparePageControlStates(page, initialiseTabStructure: true);
        // Must run before BuildDocument, because the document snapshots control properties.
        // References to the control itself or to an instance outside this page would otherwise be
        // rendered.
        RemoveInvalidControlReferences(pageStates);
        WebRenderDocument document = BuildDocument(activationId, page, deploymentPage);
        var session = new WebPageSession(activationId, page, deploymentPage, document);
        if (deploymentPage is not null)
        {
            foreach (WebControlState state in pageStates)
            {
                // Drop acceptance starts as false on each activation, until a DragEnter or
                // DragOver handler accepts data (see EventHandled).
                state.AcceptsBrowserDrop = false;
                session.ByInstance[state.Instance] = state;
                session.ById[state.Id] = state;
            }
        }

        // Clears the previous session's queues before _current changes, passing 0 when there was
        // no previous session.
        ClearPageTransportState(_current?.ActivationId ?? 0);
        _current = session;
        PreparePdfViewersForActivation(session);
        _audioActivatingPage = null;
        RefreshAudioSnapshot();
        // Only the first activation completes the initial render source, and later TrySetResult
        // calls have no effect. The settlement source made at deactivation is completed here.
        _initialRenderSource.TrySetResult(document);
        _pageSettlement.TrySetResult();
        // During an event dispatch the replacement document is held instead of raising
        // PageActivated immediately. ClearPageTransportState resets this field to null.
        if (_dispatchDepth > 0)
        {
            _replacementDuringDispatch = document;
        }
        else
        {
            PageActivated?.Invoke(document);
        }

        // A focus request is honoured only when its target belongs to the new page, and it is
        // cleared either way.
        if (_activationFocusRequest is not null && session.ByInstance.ContainsKey(_activationFocusRequest))
        {
            EnqueueCommandPatchForActiveControl(_activationFocusRequest, WebPatchOperationKind.FocusControl);
        }
        _activationFocusRequest = null;
    }

    /// <summary>
    /// Returns an empty list when the page class has no deployment entry. Otherwise it walks each
    /// top-level deployment control through BuildActiveTree, sharing the ActiveTreeState by ref so
    /// every call adds to the same result list, and then hands that list to PrepareRadioButtons.
    /// </summary>
    private List<WebControlState> PreparePageControlStates(
        TelsarenInstance page,
        bool initialiseTabStructure)
    {
        var result = new List<WebControlState>();
        WebDeploymentPage? deployment = _deployment.FindPage(page.Class.Name);
        if (deployment is null)
        {
            return result;
        }

        var tree = new ActiveTreeState { initialiseTabStructure = initialiseTabStructure, result = result };
        foreach (WebDeploymentControl control in deployment.Controls)
        {
            BuildActiveTree(control, page, page, null, ref tree);
        }

        PrepareRadioButtons(result);
        return result;
    }

    internal Value CreateControlsSnapshot(TelsarenInstance container)
    {
        // The array holds only the container's direct children, in their stored order.
        return _vm.CreateArray(GetOrCreateState(container).Children.Select(Value.Obj).ToList());
    }

    internal Value CreateControlsSnapshot(IReadOnlyList<TelsarenInstance> controls)
    {
        return _vm.CreateArray(controls.Select(Value.Obj).ToList());
    }

    internal TelsarenInstance? FindControl(TelsarenInstance container, string name)
    {
        // A blank or whitespace name returns null without searching. Names compare
        // case-insensitively, the container itself is not tested, and the first depth-first match
        // wins.
        return string.IsNullOrWhiteSpace(name)
            ? null
            : FindDescendant(
                GetOrCreateState(container).Children,
                state => string.Equals(state.Name, name, StringComparison.OrdinalIgnoreCase),
                []);
    }

    internal TelsarenInstance? FindControlByTag(TelsarenInstance container, Value tag)
    {
        // A Nothing tag returns null. Otherwise tags are matched with Value.Equals over the same
        // depth-first search as FindControl.
        return tag.IsNothing
            ? null
            : FindDescendant(
                GetOrCreateState(container).Children,
                state => state.Tag.Equals(tag),
                []);
    }

    /// <summary>
    /// Searches only instances reachable from the runtime container.
    /// </summary>
    private TelsarenInstance? FindDescendant(
        IReadOnlyList<TelsarenInstance> children,
        Func<WebControlState, bool> predicate,
        HashSet<TelsarenInstance> visited)
    {
        // Depth-first pre-order. For children [A, B] where A has child C, the order is A, C, B.
        // The shared visited set keeps an instance from being tested twice and stops cycles.
        foreach (TelsarenInstance child in children)
        {
            if (!visited.Add(child))
            {
                continue;
            }

            WebControlState state = GetOrCreateState(child);
            if (predicate(state))
            {
                return child;
            }

            TelsarenInstance? descendant = FindDescendant(state.Children, predicate, visited);
            if (descendant is not null)
            {
                return descendant;
            }
        }

        return null;
    }

    /// <summary>
    /// Runs at most once and never after detach. Pending scans, audio, uploads and dialogs are
    /// ended before the end source completes and LifecycleEnded is raised.
    /// </summary>
    private void OnLifecycleEnded()
    {
        if (_detached || _lifecycleEnded)
        {
            return;
        }

        _lifecycleEnded = true;
        CancelBarcodeScanForPresentationLoss();
        RetireAllAudioPlayers();
        DisposeUploads();
        _dialogs.DropAllPending();
        _lifecycleEndSource.TrySetResult();
        LifecycleEnded?.Invoke();
    }

    private WebRenderDocument BuildDocument(
        long activationId,
        TelsarenInstance page,
        WebDeploymentPage? deploymentPage)
    {
        // The runtime $title field takes precedence. When it is empty, the deployment title is
        // used, or "" when that is null.
        string title = ReadRuntimeTitle(page);
        if (string.IsNullOrEmpty(title) && deploymentPage is not null)
        {
            title = deploymentPage.Title ?? "";
        }

        var controls = new List<WebRenderControl>();
        // Without a deployment page the document has no controls, Guid.Empty as its source id and
        // Contained width.
        if (deploymentPage is not null)
        {
            controls.AddRange(
                deploymentPage.Controls
                    .Select(control => BuildRenderControl(page, control)));
        }

        return new WebRenderDocument(
            activationId,
            deploymentPage?.SourceId ?? Guid.Empty,
            page.Class.Name,
            title,
            controls,
            deploymentPage?.NavigationFrame,
            deploymentPage?.PageWidth ?? WebPageWidth.Contained,
            deploymentPage?.ExtraWideThreshold);
    }

    /// <summary>
    /// Recursively builds one control with its child slots. It throws InvalidOperationException
    /// when the page instance has no object-valued field for a deployment control.
    /// </summary>
    private WebRenderControl BuildRenderControl(
        TelsarenInstance page,
        WebDeploymentControl control)
    {
        if (!page.TryGetField(control.Name, out Value controlValue) || !controlValue.IsObject)
        {
            throw new InvalidOperationException(
                "The active Web page is missing its generated control '" + control.Name + "'.");
        }

        WebControlState state = GetOrCreateState(controlValue.AsObject);
        WebRenderPlacement[] placements = control.Placements
            .Select(placement => new WebRenderPlacement(
                placement.Breakpoint,
                placement.Row,
                placement.Column,
                placement.ColumnSpan,
                placement.RowSpan,
                placement.HeightMode))
            .ToArray();
        WebRenderSlot[] childSlots = control.ChildSlots
            .Select(slot => new WebRenderSlot(
                slot.Id,
                slot.Name,
                state.IsTabPanel ? state.TabCaption(state.TabIndexForSlot(slot.Id)) : slot.Caption,
                slot.Controls
                    .Select(child => BuildRenderControl(
                        control.Type == "ContainerControl"
                            ? controlValue.AsObject
                            : page,
                        child))
                    .ToArray()))
            .ToArray();
        // The combo box view records the data generation, the item count and the case-sensitive
        // index of the current Text property within the items.
        WebComboBoxData? comboData = state.IsComboBox
            ? WebComboBoxMethods.GetData(_vm, this, controlValue.AsObject)
            : null;

        return new WebRenderControl(
            control.Id,
            control.Type,
            control.Name,
            state.SnapshotRenderProperties(ResolveControlId),
            placements,
            childSlots,
            state.IsListBox ? ListBoxView(WebListBoxMethods.GetData(
                _vm,
                this,
                controlValue.AsObject)) : null,
            state.IsChart ? state.ChartData!.CreateSnapshot(control.Id) : null,
            comboData is null
                ? null
                : new WebComboBoxView(
                    comboData.Generation,
                    comboData.Count,
                    comboData.IndexOf(state.GetProperty("Text").StringValue, caseSensitive: true)),
            state.IsTreeView
                ? WebTreeViewMethods.GetData(_vm, this, controlValue.AsObject).CreateSnapshot(control.Id)
                : null,
            state.IsMarkdownViewer ? MarkdownViewerDocumentFor(state) : null,
            state.IsPdfViewer ? (state.PdfData ?? (state.PdfData = new())).CreateSnapshot(state) : null,
            control.Type == "NavigationBar"
                ? WebNavigationBarMethods.Bar(controlValue.AsObject).SnapshotBar()
                : null);
    }

    private WebMarkdownDocument MarkdownViewerDocumentFor(WebControlState state)
    {
        // Uses the state's cached viewer data when present and otherwise fetches it. Both ensure
        // calls run before the document is read.
        WebMarkdownViewerData data = state.MarkdownViewerData
            ?? WebMarkdownViewerMethods.GetData(_vm, this, state.Instance);
        data.EnsureDocument();
        data.EnsureCurrent();
        return data.Document;
    }

    private static string ReadRuntimeTitle(TelsarenInstance page)
    {
        // Returns "" when the field is missing or does not hold a string.
        return page.TryGetField("$title", out Value title) && title.IsString
            ? title.AsString
            : "";
    }

    /// <summary>
    /// Any control-reference property that points at its own control, or at an instance not in
    /// pageStates, is set to null. For example, a reference to a control from another page is
    /// cleared.
    /// </summary>
    private static void RemoveInvalidControlReferences(IReadOnlyList<WebControlState> pageStates)
    {
        foreach (WebControlState owner in pageStates)
        {
            foreach (WebControlPropertyDescriptor descriptor in
                     WebControlDescriptors.Properties(owner.Type)
                         .Where(property => property.ValueKind == WebControlValueKind.ControlReference))
            {
                TelsarenInstance? target = owner.GetControlReference(descriptor.Name);
                if (target is not null &&
                    (ReferenceEquals(owner.Instance, target) ||
                     !pageStates.Any(candidate => ReferenceEquals(candidate.Instance, target))))
                {
                    owner.SetControlReference(descriptor.Name, null);
                }
            }
        }
    }

    /// <summary>
    /// Returns at once when a session is active. Otherwise it waits for the first render, the
    /// lifecycle end or cancellation. The infinite Delay completes only when the token is
    /// cancelled.
    /// </summary>
    public async Task<WebRenderDocument> WaitForInitialRenderAsync(CancellationToken cancellationToken)
    {
        WebPageSession? current = _current;
        if (current is not null)
        {
            return current.Document;
        }

        Task completed = await Task.WhenAny(
                _initialRenderSource.Task,
                _lifecycleEndSource.Task,
                Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken))
            .ConfigureAwait(false);
        // Checked before the winner is inspected, so a cancelled token throws even if another task
        // also finished.
        cancellationToken.ThrowIfCancellationRequested();

        if (ReferenceEquals(completed, _initialRenderSource.Task))
        {
            return await _initialRenderSource.Task.ConfigureAwait(false);
        }

        // Reached when the lifecycle ended before any page rendered.
        throw new WebRuntimeEndedException(
            "The Web application ended before any page became active.");
    }

    /// <summary>
    /// Returns without awaiting once the lifecycle has ended. Otherwise cancellation throws, and
    /// the end is awaited only if its task won.
    /// </summary>
    public async Task WhenLifecycleEndsAsync(CancellationToken cancellationToken)
    {
        if (_lifecycleEnded)
        {
            return;
        }

        Task completed = await Task.WhenAny(
                _lifecycleEndSource.Task,
                Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken))
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (ReferenceEquals(completed, _lifecycleEndSource.Task))
        {
            await _lifecycleEndSource.Task.ConfigureAwait(false);
        }
    }

    public WebRuntimeError? SafeLastError()
    {
        RuntimeError? error = _vm.LastError;
        if (error is null)
        {
            return null;
        }

        // Secrets are copied under _stateLock so that the sanitiser works on a stable array while
        // other threads may change the set.
        string[] secrets;
        lock (_stateLock)
        {
            secrets = _secrets.ToArray();
        }

        return WebErrorSanitiser.ToSafeError(error, secrets);
    }

    public Task<WebDispatchResult> DispatchBrowserEventAsync(
        WebBrowserEvent evt,
        CancellationToken cancellationToken)
    {
        // Hosted execution goes through a queued VM callback. Otherwise the dispatch runs through
        // RunOnVmThreadAsync, with debugger commands pumped first.
        if (_vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable is not null)
        {
            return DispatchHostedBrowserEventAsync(evt, cancellationToken);
        }

        return RunOnVmThreadAsync(
            token =>
            {
                _vm.PumpDebuggerCommands();
                return DispatchOnVmThread(evt, token);
            },
            cancellationToken);
    }

    /// <summary>
    /// Throws if already cancelled, before anything is queued. The result comes from the VM thread,
    /// and RunContinuationsAsynchronously stops the awaiter from resuming inline on that thread.
    /// </summary>
    private async Task<WebDispatchResult> DispatchHostedBrowserEventAsync(
        WebBrowserEvent evt,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var completion = new TaskCompletionSource<WebDispatchResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _vm.EnqueueCallback(vm =>
            BeginHostedDispatchOnVmThread(evt, cancellationToken, completion));
        return await completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Checks run in this order: cancellation, debugger pump, stale activation, unknown control,
    /// then browser state application. Each rejection completes the task with a matching result.
    /// </summary>
    private void BeginHostedDispatchOnVmThread(
        WebBrowserEvent evt,
        CancellationToken cancellationToken,
        TaskCompletionSource<WebDispatchResult> completion)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            completion.TrySetResult(WebDispatchResult.Cancelled());
            return;
        }

        _vm.PumpDebuggerCommands();

        WebPageSession? session = _current;
        if (session is null || evt.ActivationId != session.ActivationId)
        {
            completion.TrySetResult(WebDispatchResult.StalePage());
            return;
        }

        if (!session.ById.TryGetValue(evt.ControlId, out WebControlState? state))
        {
            completion.TrySetResult(WebDispatchResult.UnknownControl());
            return;
        }

        if (!TryApplyBrowserEventState(
                session,
                state,
                evt,
                out string eventName,
                out Value[] handlerArguments,
                out WebDispatchResult rejected))
        {
            completion.TrySetResult(rejected);
            return;
        }

        // Dispatch depth and the keyboard scope stay held while the handler runs asynchronously.
        // Each exit path below, including the handler callback, releases them in a finally block.
        _dispatchDepth++;
        IDisposable keyboardScope = _keyboard.BeginEvent(evt);
        // A navigation item that is not an action navigates directly, and no handler runs.
        if (evt.NavigationItemId is not null && !NavigationNode(state, evt).IsAction)
        {
            try
            {
                completion.TrySetResult(NavigateToItem(session, state, evt));
            }
            finally
            {
                keyboardScope.Dispose();
                _dispatchDepth--;
            }
            return;
        }

        // Navigation items use the NavigationBarAction owner. Other events use the descriptor's
        // owner, falling back to the control type.
        string hostHandlersOwner = evt.NavigationItemId is null
            ? WebControlDescriptors.EventOwner(state.Type, eventName) ?? state.Type
            : "NavigationBarAction";

        // An empty event name means the browser state was applied but there is no handler to
        // invoke.
        if (eventName.Length == 0)
        {
            try
            {
                completion.TrySetResult(CompleteAppliedDispatch(session, null));
            }
            finally
            {
                keyboardScope.Dispose();
                _dispatchDepth--;
            }
            return;
        }

        _vm.BeginInvokeEventForHostedWeb(
            Value.Obj(NavigationEventSource(state, evt)),
            hostHandlersOwner,
            eventName,
            handlerArguments,
            (eventResult, error, cancelled) =>
            {
                // Cancellation is checked first, then errors. Only a clean completion records
                // whether the event was handled.
                try
                {
                    if (cancelled)
                    {
                        completion.TrySetResult(WebDispatchResult.Cancelled());
                        return;
                    }

                    if (error is not null)
                    {
                        string[] hostedSecrets;
                        lock (_stateLock)
                        {
                            hostedSecrets = _secrets.ToArray();
                        }

                        completion.TrySetResult(WebDispatchResult.RuntimeErrorResult(
                            WebErrorSanitiser.ToSafeError(error, hostedSecrets)));
                        return;
                    }

                    completion.TrySetResult(CompleteAppliedDispatch(
                        session,
                        EventHandled(state, eventName, eventResult, handlerArguments)));
                }
                finally
                {
                    keyboardScope.Dispose();
                    _dispatchDepth--;
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Synchronous counterpart of the hosted path, with the same rejection order but without its
    /// cancellation and debugger checks. Cancellation and runtime errors become results instead of
    /// exceptions.
    /// </summary>
    private WebDispatchResult DispatchOnVmThread(
        WebBrowserEvent evt,
        CancellationToken cancellationToken)
    {
        WebPageSession? session = _current;
        if (session is null || evt.ActivationId != session.ActivationId)
        {
            return WebDispatchResult.StalePage();
        }

        if (!session.ById.TryGetValue(evt.ControlId, out WebControlState? state))
        {
            return WebDispatchResult.UnknownControl();
        }

        if (!TryApplyBrowserEventState(
                session,
                state,
                evt,
                out string eventName,
                out Value[] handlerArguments,
                out WebDispatchResult rejected))
        {
            return rejected;
        }

        _dispatchDepth++;
        // Stays null when the handler throws, and EventHandled returns null for events that report
        // no handled state.
        bool? handled = null;
        using IDisposable keyboardScope = _keyboard.BeginEvent(evt);
        try
        {
            if (evt.NavigationItemId is not null && !NavigationNode(state, evt).IsAction)
            {
                return NavigateToItem(session, state, evt);
            }

            try
            {
                if (eventName.Length == 0)
                {
                    return CompleteAppliedDispatch(session, null);
                }

                string hostHandlersOwner = evt.NavigationItemId is null
                    ? WebControlDescriptors.EventOwner(state.Type, eventName) ?? state.Type
                    : "NavigationBarAction";

                Value result = _vm.InvokeEventForHost(
                    Value.Obj(NavigationEventSource(state, evt)),
                    hostHandlersOwner,
                    eventName,
                    handlerArguments,
                    cancellationToken);

                handled = EventHandled(state, eventName, result, handlerArguments);
            }
            catch (OperationCanceledException)
            {
                // A disconnected browser is a presentation fact, not a VM fault.
                return WebDispatchResult.Cancelled();
            }
            catch (RuntimeError error)
            {
                string[] secrets;
                lock (_stateLock)
                {
                    secrets = _secrets.ToArray();
                }

                return WebDispatchResult.RuntimeErrorResult(
                    WebErrorSanitiser.ToSafeError(error, secrets));
            }
        }
        finally
        {
            _dispatchDepth--;
        }

        // Runs after the dispatch depth is decremented, while the keyboard scope is still open
        // until the method returns.
        return CompleteAppliedDispatch(session, handled);
    }

    /// <summary>
    /// Returns a bool only for events whose handler result means handled, and null for all others.
    /// For Canvas KeyDown, a handler returning true gives true, and any non-bool result gives
    /// false.
    /// </summary>
    private bool? EventHandled(
        WebControlState state,
        string eventName,
        Value eventResult,
        IReadOnlyList<Value> handlerArguments)
    {
        if (state.Type.Equals("Canvas", StringComparison.OrdinalIgnoreCase) &&
            eventName.Equals("KeyDown", StringComparison.OrdinalIgnoreCase))
        {
            return eventResult.IsBool && eventResult.AsBool;
        }

        if (eventName.Equals("CharacterPressed", StringComparison.OrdinalIgnoreCase))
        {
            // CharacterPressed counts only when the control type's descriptor accepts browser
            // dispatch of it. Otherwise the checks below continue.
            WebControlEventDescriptor? text = WebControlDescriptors.Event(
                state.Type,
                eventName);
            if (text is not null && text.AcceptsBrowserDispatch)
            {
                return eventResult.IsBool && eventResult.AsBool;
            }
        }

        if (state.Type.Equals("MarkdownViewer", StringComparison.OrdinalIgnoreCase) &&
            eventName.Equals("LinkPressed", StringComparison.OrdinalIgnoreCase))
        {
            return eventResult.IsBool && eventResult.AsBool;
        }

        // With three handler arguments, the third is judged by the drag data. The verdict is
        // stored on the state so later drop handling sees it, and it is also returned.
        if (eventName is "DragEnter" or "DragOver" && handlerArguments.Count == 3)
        {
            state.AcceptsBrowserDrop = _dragData.IsAccepted(handlerArguments[2]);
            return state.AcceptsBrowserDrop;
        }

        return null;
    }
}
