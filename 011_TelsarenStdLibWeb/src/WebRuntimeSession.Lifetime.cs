/*
 * Manages the lifetime of one Web session over a Telsaren VM, and turns script changes to
 * canvases, backdrops and combo boxes into messages for the browser. The constructor wires upload,
 * notification, dialog, barcode, audio and download support into the VM. AttachToVm subscribes to
 * VM page and lifecycle events, Detach undoes that and clears all pending work, and Dispose
 * detaches before releasing the runtimes. CaptureDeliverySnapshotAsync runs on the VM thread and
 * waits until a page is active, then builds a full document and drops queued incremental updates.
 * Most methods share the current page session, the per-instance control states guarded by
 * _stateLock, and the pending sets.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Telsaren.Runtime.Loader;
using Telsaren.VM;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.ComboBox;
using Telsaren.StdLib.Web.ListBox;
using Telsaren.StdLib.Web.Notifications;
using Telsaren.StdLib.Web.Dialogs;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.StdLib.Web.TreeView;
using Telsaren.StdLib.Web.Uploads;
using Telsaren.StdLib.Web.PDFViewer;
using Telsaren.WebCanvas.Client;
using Telsaren.Compiler;
using System.Collections.Concurrent;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession : IDisposable
{
    /// <summary>
    /// Per-instance audio state held in a weak table, so an entry goes away when its instance is
    /// collected.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, WebRuntimeSession.AudioState> _audioStates = new();
    private readonly Dictionary<string, WebRuntimeSession.AudioState> _audioPlayers = new();
    /// <summary>
    /// Starts with zero and no players.
    /// </summary>
    private WebAudioPlayersMessage _audioSnapshot = new(0, Array.Empty<WebAudioPlayerState>());
    private readonly ConditionalWeakTable<TelsarenInstance, WebRuntimeSession.BarcodeScannerConfiguration> _barcodeScanners = new();
    private readonly ConditionalWeakTable<TelsarenInstance, WebBarcodeScanResultRequest> _barcodeResults = new();
    private readonly object _barcodeLock = new();
    /// <summary>
    /// Control state for each script instance, read and created only through GetOrCreateState under
    /// _stateLock.
    /// </summary>
    private readonly ConditionalWeakTable<TelsarenInstance, WebControlState> _states = new();
    private readonly object _stateLock = new();
    /// <summary>
    /// Filled by AddSecret under _stateLock.
    /// </summary>
    private readonly List<string> _secrets = new();
    private readonly WebKeyboardRuntime _keyboard = new();
    /// <summary>
    /// A picture resource counts as sent only for one activation, control, connection generation,
    /// handle and hash, so a new connection generation sends it again.
    /// </summary>
    private readonly HashSet<(long ActivationId, Guid ControlId, long Generation, int Handle, string Sha256)> _publishedCanvasPictures = new();
    private readonly List<WebPatch> _pendingPatches = new();
    private readonly List<WebCanvasFrameMessage> _pendingCanvasFrames = new();
    /// <summary>
    /// These pending sets compare instances by identity, so an instance's own equality rules never
    /// merge two distinct controls.
    /// </summary>
    private readonly HashSet<TelsarenInstance> _pendingChartControls = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<TelsarenInstance> _pendingTreeViewControls = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<TelsarenInstance> _pendingMarkdownControls = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<TelsarenInstance> _activatingControls = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Continuations run asynchronously, so awaiters do not run inline on whichever thread
    /// completes these tasks.
    /// </summary>
    private readonly TaskCompletionSource<WebRenderDocument> _initialRenderSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _lifecycleEndSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Not readonly, because it can be replaced. CaptureDeliverySnapshotAsync reads it on the VM
    /// thread in the same step that finds no active page.
    /// </summary>
    private TaskCompletionSource _pageSettlement = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _markdownImageLock = new();
    private readonly Dictionary<string, WebMarkdownImageContext> _markdownImageTokens = new();
    private readonly Dictionary<Guid, string> _markdownTokensByControl = new();
    private readonly HashSet<TelsarenInstance> _pendingNavigationBars = new(ReferenceEqualityComparer.Instance);
    private readonly WebPdfDocumentStore _pdfDocuments = new();
    private readonly Dictionary<TelsarenInstance, WebControlState> _pdfStatesByInstance = new();
    private readonly HashSet<TelsarenInstance> _pendingPdfControls = new(ReferenceEqualityComparer.Instance);
    private string _pdfCapability = NewPdfCapability();
    private readonly object _uploadSync = new();
    private readonly Dictionary<string, WebFileUploadRecord> _uploadsById = new();
    /// <summary>
    /// Maps a string key to a control generation and a session token.
    /// </summary>
    private readonly Dictionary<string, (int ControlGeneration, long SessionToken)> _selections = new();
    private WebUploadLimits _uploadLimits = new();

    public WebRuntimeSession(
        VM.VM vm,
        WebDeploymentInput deployment,
        WebUploadLimits? uploadLimits = null,
        string? uploadStorageRoot = null)
    {
        // A null VM or deployment fails at once, before any runtime is built or registered.
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        _deployment = deployment ?? throw new ArgumentNullException(nameof(deployment));
        // The drag data runtime gets CreateDragDropFilePath as a callback for producing file
        // paths.
        _dragData = new WebDragDataRuntime(_vm, CreateDragDropFilePath);
        _listBoxCopyData = new WebListBoxCopyDataRuntime(_vm);
        _fileUploads = new WebFileUploadRuntime(vm);
        WebFileUploadRuntime.RegisterEnums(vm);
        InitialiseUploads(uploadLimits, uploadStorageRoot);
        InitialiseNotifications();
        InitialiseInAppNotifications();
        InitialiseMessageDialogs();
        InitialiseBarcodeScanner();
        InitialiseAudioPlayers();
        // Registers WebPage.DownloadBytes with three arguments, and passes this session through so
        // the download can reach the active page.
        _vm.RegisterNativeMethod("WebPage", nameof(WebPageMethods.DownloadBytes), 3,
            (vm, args) => WebPageMethods.DownloadBytes(vm, this, args));
    }

    public VM.VM Vm => _vm;
    public WebDeploymentInput Deployment => _deployment;
    /// <summary>
    /// Falls back to this colour when there is no appearance or no accent colour.
    /// </summary>
    public string ResolveAccentColour() => _deployment.Appearance?.AccentColour ?? "#2563EB";
    /// <summary>
    /// Throws until InitialiseCanvasGraphicsRecorder has created the picture runtime, and
    /// PluginPictureAdapter fails the same way.
    /// </summary>
    internal WebCanvasPictureRuntime Pictures => _canvasPictures
        ?? throw new InvalidOperationException("Canvas Picture is unavailable.");
    public IPluginPictureAdapter PluginPictureAdapter => Pictures;
    internal void InitialiseKeyboard() => _keyboard.Register(_vm);
    public bool HasActivePage => _current is not null;
    public long? CurrentActivationId => _current?.ActivationId;
    public WebRenderDocument? TryGetCurrentDocument() => _current?.Document;
    public string? SessionEndedMessage => _vm.GetWebSessionEndedMessage();
    public event Action<WebRenderDocument>? PageActivated;
    public event Action<WebPatchBatch>? PatchesDrained;
    public event Action<WebChartSnapshotBatch>? ChartSnapshotsDrained;
    public event Action<WebTreeViewSnapshotBatch>? TreeViewSnapshotsDrained;
    public event Action<WebMarkdownDeliveryBatch>? MarkdownDeliveriesDrained;
    public event Action<WebCanvasFrameMessage>? CanvasFrameReady;
    public event Action<WebCanvasPictureResourceMessage>? CanvasPictureResourceReady;
    public event Action<WebPictureDownloadMessage>? PictureDownloadReady;
    public event Action? LifecycleEnded;
    public event Action<string>? Output;
    public event Action<string>? ErrorOutput;

    /// <summary>
    /// Each pass runs on the VM thread. If a page is active, its snapshot is returned. Otherwise
    /// the method waits for the page settlement task or for the lifecycle to end, then tries again.
    /// Cancellation ends the wait with an exception.
    /// </summary>
    public async Task<WebDeliverySnapshot> CaptureDeliverySnapshotAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var (snapshot, settlement) = await RunOnVmThreadAsync(_ =>
            {
                var captured = _current is null ? null : CaptureDeliverySnapshotOnVmThread();
                // The settlement task is taken in the same VM-thread step as the null check, so a
                // page activated just after the check still completes the task being awaited.
                return (captured, _pageSettlement.Task);
            }, cancellationToken).ConfigureAwait(false);
            if (snapshot is not null)
                return snapshot;
            // WhenAny itself never faults, so only cancellation or the lifecycle check below ends
            // the loop early.
            await Task.WhenAny(settlement, _lifecycleEndSource.Task).WaitAsync(cancellationToken).ConfigureAwait(false);
            // A finished lifecycle wins even if settlement also completed, because no page can
            // become active after it.
            if (_lifecycleEndSource.Task.IsCompleted)
                throw new WebRuntimeEndedException("The Web application ended before a page became active.");
        }
    }

    /// <summary>
    /// Builds the whole current document, then clears every pending patch and control set, because
    /// the full document already carries their effect. It records the patch sequence as it stood
    /// before the clear.
    /// </summary>
    private WebDeliverySnapshot CaptureDeliverySnapshotOnVmThread()
    {
        var current = _current ?? throw new WebRuntimeEndedException(
            "The Web application ended before any page became active.");
        // Setting every canvas generation to zero stops PublishCanvasPicture from sending picture
        // resources until a connection sets a new generation.
        ResetCanvasConnectionsForDelivery(current);
        PrepareAudioForDelivery();
        var document = BuildDocument(current.ActivationId, current.Page, current.DeploymentPage);
        var patchSequence = _patchSequence;
        _pendingPatches.Clear();
        _pendingChartControls.Clear();
        _pendingTreeViewControls.Clear();
        _pendingNavigationBars.Clear();
        _pendingMarkdownControls.Clear();
        _pendingPdfControls.Clear();
        // Client sequence numbering starts again from zero for the delivered document.
        current.LastClientSequence = 0;
        return new WebDeliverySnapshot(
            current.ActivationId,
            document,
            patchSequence);
    }

    /// <summary>
    /// Sets the generation of every canvas connection on the page to zero.
    /// </summary>
    private static void ResetCanvasConnectionsForDelivery(WebPageSession current)
    {
        foreach (var state in current.CanvasConnections)
            state.Value.Generation = 0;
    }

    /// <summary>
    /// Null or whitespace input is ignored. Duplicates are kept, because the store is a list.
    /// </summary>
    public void AddSecret(string secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
            return;
        lock (_stateLock)
            _secrets.Add(secret);
    }

    /// <summary>
    /// Does nothing if already attached, and never reattaches after Detach.
    /// </summary>
    public void AttachToVm()
    {
        if (_attached || _detached)
            return;
        _attached = true;
        _vm.WebPageDeactivating += OnWebPageDeactivating;
        _vm.WebPageActivating += OnWebPageActivating;
        _vm.WebControlOpeningsDispatcher += OnWebControlOpenings;
        _vm.WebPageActivated += OnWebPageActivated;
        _vm.WebApplicationLifecycleEnding += OnLifecycleEnded;
        _vm.OnOutput += ForwardOutput;
        _vm.OnErrorOutput += ForwardErrorOutput;
    }

    private void ForwardOutput(string text) => Output?.Invoke(text);
    private void ForwardErrorOutput(string text) => ErrorOutput?.Invoke(text);

    /// <summary>
    /// Unsubscribes the same handlers AttachToVm added and clears page and pending state under
    /// _stateLock. It completes the lifecycle end task, so a waiting CaptureDeliverySnapshotAsync
    /// throws, and nulls every event so subscribers are released. A second call returns at once.
    /// </summary>
    public void Detach()
    {
        if (_detached)
            return;
        _detached = true;
        _vm.WebPageDeactivating -= OnWebPageDeactivating;
        _vm.WebPageActivating -= OnWebPageActivating;
        _vm.WebControlOpeningsDispatcher -= OnWebControlOpenings;
        _vm.WebPageActivated -= OnWebPageActivated;
        _vm.WebApplicationLifecycleEnding -= OnLifecycleEnded;
        _vm.OnOutput -= ForwardOutput;
        _vm.OnErrorOutput -= ForwardErrorOutput;
        lock (_stateLock)
        {
            _current = null;
            _pendingPatches.Clear();
            _pendingCanvasFrames.Clear();
            _pendingChartControls.Clear();
            _pendingTreeViewControls.Clear();
            _pendingNavigationBars.Clear();
            _pendingMarkdownControls.Clear();
            _pendingPdfControls.Clear();
            _replacementDuringDispatch = null;
            _activatingControls.Clear();
            _activationFocusRequest = null;
        }
        CancelBarcodeScanForPresentationLoss(false);
        BarcodeScanShowReady = null;
        BarcodeScanStopReady = null;
        RetireAllAudioPlayers();
        AudioPlayersChanged = null;
        _patchNotificationPosted = false;
        // TrySetResult does not throw if the task is already complete.
        _lifecycleEndSource.TrySetResult();
        PageActivated = null;
        PatchesDrained = null;
        ChartSnapshotsDrained = null;
        TreeViewSnapshotsDrained = null;
        NavigationBarSnapshotsDrained = null;
        MarkdownDeliveriesDrained = null;
        CanvasFrameReady = null;
        CanvasPictureResourceReady = null;
        PictureDownloadReady = null;
        NotificationShowReady = null;
        NotificationPermissionRequestReady = null;
        InAppNotificationShowReady = null;
        InAppNotificationDismissReady = null;
        InAppNotificationDismissAllReady = null;
        InAppNotificationPositionReady = null;
        DialogShowReady = null;
        LifecycleEnded = null;
        Output = null;
        ErrorOutput = null;
    }

    /// <summary>
    /// Detaches first, so no VM event reaches a runtime while it is disposed. The canvas runtimes
    /// are null-checked because only InitialiseCanvasGraphicsRecorder creates them.
    /// </summary>
    public void Dispose()
    {
        Detach();
        _canvasTextLayout?.Dispose();
        _canvasTextLayout = null;
        _canvasPictures?.Dispose();
        _canvasPictures = null;
        _dragData.Dispose();
        DisposeUploads();
        _notifications.Dispose();
        _inAppNotifications.Dispose();
        _dialogs.Dispose();
        DisposePdfViewer();
    }

    /// <summary>
    /// Creates state on first request under the lock, so two threads cannot both add an entry.
    /// Walking the superclass chain by name means any subclass of ContainerControl, at any depth,
    /// is initialised as a container.
    /// </summary>
    internal WebControlState GetOrCreateState(TelsarenInstance instance)
    {
        lock (_stateLock)
        {
            if (!_states.TryGetValue(instance, out var state))
            {
                state = new WebControlState { Instance = instance };
                for (var type = instance.Class; type != null; type = type.Superclass)
                {
                    if (type.Name == "ContainerControl")
                    {
                        state.Initialise("ContainerControl");
                        break;
                    }
                }
                _states.Add(instance, state);
            }
            return state;
        }
    }

    /// <summary>
    /// Compares with true because a null current page yields null and counts as inactive.
    /// </summary>
    internal bool IsActiveControl(TelsarenInstance instance)
        => _current?.ByInstance.ContainsKey(instance) == true;

    /// <summary>
    /// Guid.Empty is reported as null. Calling this creates a state for the instance if none exists
    /// yet.
    /// </summary>
    internal Guid? ResolveControlId(TelsarenInstance instance)
    {
        var state = GetOrCreateState(instance);
        return state.Id == Guid.Empty ? null : state.Id;
    }

    /// <summary>
    /// Runs once. Image assets are numbered from 1 in case-insensitive name order, for example
    /// "logo", "Banner" and "icon" become Banner=1, icon=2, logo=3. Names that differ only in case
    /// would make ToDictionary throw.
    /// </summary>
    internal void InitialiseCanvasGraphicsRecorder()
    {
        if (_canvasGraphics is not null)
            return;
        var handles = Deployment.ImageAssets
            .OrderBy(image => image.LogicalName, StringComparer.OrdinalIgnoreCase)
            .Select((image, index) => (image.LogicalName, Handle: index + 1))
            .ToDictionary(pair => pair.LogicalName, pair => pair.Handle, StringComparer.OrdinalIgnoreCase);
        _canvasPictures = new WebCanvasPictureRuntime(_vm, Deployment, handles.Count,
            PublishPictureDownload);
        _canvasPictures.Register();
        _canvasTextLayout = new WebCanvasTextLayoutService(_canvasPictures, PublishCanvasPicture);
        _canvasGraphics = WebCanvasGraphicsRecorderRuntime.Register(
            _vm,
            logicalName =>
            {
                // An undeclared name becomes a script runtime error, not a missing handle.
                if (!handles.TryGetValue(logicalName, out var handle))
                    throw new RuntimeError(
                        $"Unknown Canvas image asset '{logicalName}'.",
                        SourceLocation.None,
                        ErrorCategory.General);
                return handle;
            },
            ResolveCanvasPicture,
            _canvasTextLayout);
        // The picture runtime gets the recorder only after the recorder, built from that runtime,
        // is registered.
        _canvasPictures.AttachGraphics(_canvasGraphics);
    }

    /// <summary>
    /// Needs an active page. Each download gets a fresh 32-character hex id and a lowercase hex
    /// SHA-256 of its bytes.
    /// </summary>
    internal void PublishPictureDownload(string fileName, string mimeType,
        byte[] data)
    {
        if (_current is null)
            throw new RuntimeError("A download requires an active Web page.",
                SourceLocation.None, ErrorCategory.General);
        PictureDownloadReady?.Invoke(new WebPictureDownloadMessage(
            _current.ActivationId, Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture),
            fileName, mimeType,
            Convert.ToHexStringLower(
                System.Security.Cryptography.SHA256.HashData(data)), data));
    }

    /// <summary>
    /// Records the handle for the canvas being painted, if any, and publishes the resource before
    /// returning the reference.
    /// </summary>
    private WebCanvasPictureReference ResolveCanvasPicture(TelsarenInstance picture)
    {
        if (_canvasPictures is null)
            throw new InvalidOperationException("Canvas Picture is unavailable.");
        var resolved = _canvasPictures.Resolve(picture);
        _paintingCanvas?.CanvasData?.BuildingResourceHandles?.Add(resolved.Handle);
        PublishCanvasPicture(resolved);
        return resolved;
    }

    /// <summary>
    /// Returns unless a page is active and a canvas is painting. HashSet.Add returning false skips
    /// a resource already sent for this generation, and generation zero sends nothing. A patch
    /// whose base has not been sent in this generation is swapped for the full image when one can
    /// be had; otherwise the patch goes out as is.
    /// </summary>
    private void PublishCanvasPicture(WebCanvasPictureReference resolved)
    {
        var current = _current;
        var canvas = _paintingCanvas;
        if (current is null || canvas is null)
            return;
        var connection = GetCanvasConnection(current, canvas.Id);
        canvas.CanvasData?.BuildingResourceHandles?.Add(resolved.Handle);
        var key = (current.ActivationId, canvas.Id, connection.Generation, resolved.Handle, resolved.Sha256);
        if (connection.Generation == 0 || !_publishedCanvasPictures.Add(key))
            return;
        var baseAlreadyPublished = resolved.IsPatch && _publishedCanvasPictures.Contains(
            (current.ActivationId, canvas.Id, connection.Generation,
                resolved.BaseHandle!.Value, resolved.BaseSha256!));
        if (resolved.IsPatch && !baseAlreadyPublished && _canvasPictures!
            .TryGetDynamicReference(resolved.Handle, out var full, forceFull: true))
            resolved = full;
        // The message uses the revision after the current frame. Checked arithmetic throws instead
        // of wrapping at the type's maximum.
        CanvasPictureResourceReady?.Invoke(CanvasPictureResourceMessage(current, canvas, connection,
            checked(canvas.CanvasData!.FrameRevision + 1), resolved));
    }

    private static WebCanvasPictureResourceMessage CanvasPictureResourceMessage(
        WebPageSession current, WebControlState canvas, WebCanvasConnectionState connection,
        long frameRevision, WebCanvasPictureReference resource)
        => new(current.ActivationId, canvas.Id, connection.Generation,
            frameRevision, resource.Handle, resource.Width, resource.Height,
            resource.ScaleFactor, resource.MimeType, resource.Sha256, resource.Bytes,
            resource.BaseHandle, resource.BaseSha256, resource.PatchX, resource.PatchY,
            resource.BodySha256);

    /// <summary>
    /// Assumes the instance is a canvas; CanvasData is not null-checked.
    /// </summary>
    internal VM.Value GetCanvasBackdrop(TelsarenInstance instance)
        => GetOrCreateState(instance).CanvasData!.Backdrop;

    /// <summary>
    /// Only Nothing or a Picture is accepted. A picture clears BackdropAssetName locally and on the
    /// client, so only one backdrop source is in effect. Nothing leaves the asset name as it was.
    /// Either way the canvas is queued for refresh.
    /// </summary>
    internal void SetCanvasBackdrop(TelsarenInstance instance, VM.Value value)
    {
        if (!value.IsNothing && (_canvasPictures is null || !_canvasPictures.IsPicture(value)))
            throw new RuntimeError("Canvas.Backdrop must be a Picture or Nothing.", SourceLocation.None, ErrorCategory.InvalidArgument);
        var state = GetOrCreateState(instance);
        state.CanvasData!.SetBackdrop(_vm, value);
        if (!value.IsNothing)
        {
            state.SetProperty("BackdropAssetName", WebPropertyValue.String("", 65536));
            EnqueuePropertyPatchForActiveControl(instance, "BackdropAssetName",
                WebPropertyValue.String("", 65536));
        }
        EnqueueCanvasRefresh(instance);
    }

    /// <summary>
    /// Names longer than 256 characters are rejected, and a non-empty name must be a declared
    /// image. An empty name clears the asset. The picture backdrop is always reset to Nothing.
    /// </summary>
    internal void SetCanvasBackdropAssetName(TelsarenInstance instance, string logicalName)
    {
        if (logicalName.Length > 256 || (logicalName.Length > 0 && Deployment.FindImage(logicalName) is null))
            throw new RuntimeError($"Picture asset '{logicalName}' is not declared.", SourceLocation.None, ErrorCategory.General);
        var state = GetOrCreateState(instance);
        state.SetProperty("BackdropAssetName", WebPropertyValue.String(logicalName, 256));
        state.CanvasData!.SetBackdrop(_vm, VM.Value.NothingValue);
        EnqueuePropertyPatchForActiveControl(instance, "BackdropAssetName",
            WebPropertyValue.String(logicalName, 256));
        EnqueueCanvasRefresh(instance);
    }

    /// <summary>
    /// Measured values are used once the canvas has metrics, otherwise the stored property. An
    /// unknown name throws only in the measured branch.
    /// </summary>
    internal double GetCanvasMetric(TelsarenInstance instance, string name)
    {
        var state = GetOrCreateState(instance);
        var canvas = state.CanvasData;
        return canvas?.HasMetrics == true ? name switch
        {
            "Width" => canvas.Width,
            "Height" => canvas.Height,
            "ScaleFactor" => canvas.ScaleFactor,
            _ => throw new ArgumentOutOfRangeException(nameof(name))
        } : state.GetProperty(name).DoubleValue;
    }

    /// <summary>
    /// Every value must be finite, and Width and Height must also be at least zero, so NaN is
    /// rejected for any name and -1 for Width. A patch is queued only for render properties.
    /// </summary>
    internal void SetCanvasLayoutOverride(TelsarenInstance instance, string name, double value)
    {
        if (!double.IsFinite(value) ||
            (name is "Width" or "Height" && value < 0))
            throw new RuntimeError($"Canvas.{name} requires a finite value{(name is "Width" or "Height" ? " greater than or equal to zero" : "")}.",
                SourceLocation.None, ErrorCategory.General);
        var state = GetOrCreateState(instance);
        var descriptor = WebControlDescriptors.Property("Canvas", name)
            ?? throw new InvalidOperationException($"Canvas.{name} is not registered.");
        var wireValue = WebPropertyValue.Double(value);
        state.SetProperty(name, wireValue);
        if (descriptor.IsRenderProperty)
            EnqueuePropertyPatchForActiveControl(instance, name, wireValue);
    }

    /// <summary>
    /// A stale activation or an unknown or non-combo control returns null with a specific failure.
    /// Every other rejection returns null with failure left as InvalidEvent. An accepted request
    /// yields one Changed event carrying the new Text.
    /// </summary>
    private WebBrowserEvent? PrepareComboBoxEvent(WebComboBoxChangeRequest request, out WebDispatchResult failure)
    {
        failure = WebDispatchResult.InvalidEvent();
        var current = _current;
        if (current is null || current.ActivationId != request.ActivationId)
        {
            failure = WebDispatchResult.StalePage();
            return null;
        }
        if (!current.ById.TryGetValue(request.ControlId, out var state) || !state.IsComboBox)
        {
            failure = WebDispatchResult.UnknownControl();
            return null;
        }
        if (!state.GetProperty("Enabled").BooleanValue)
            return null;
        var data = WebComboBoxMethods.GetData(_vm, this, state.Instance);
        string text;
        if (request.Operation == "input")
        {
            // Typed input needs an editable box and SelectedIndex -1.
            if (state.GetProperty("ReadOnly").BooleanValue || request.SelectedIndex != -1)
                return null;
            text = request.Text;
        }
        else if (request.Operation == "select")
        {
            // Drops selections made against an older item list or outside it. For example, index 2
            // with a count of 2 is rejected.
            if (request.ItemGeneration != data.Generation || request.SelectedIndex < 0 || request.SelectedIndex >= data.Count)
                return null;
            text = data.ItemAt(request.SelectedIndex);
            // The item text must match the client's text exactly (ordinal comparison), or the
            // event is dropped.
            if (!text.Equals(request.Text, StringComparison.Ordinal))
                return null;
        }
        else
        {
            return null;
        }
        // No event is raised when the text would not change.
        if (state.GetProperty("Text").StringValue.Equals(text, StringComparison.Ordinal))
            return null;
        return new WebBrowserEvent(request.ActivationId, request.ControlId, "Changed", request.ClientSequence,
            [new WebBrowserEventValue("Text", WebControlValueKind.String, text, false, 0, 0, default(Guid), null, null)],
            null, 0);
    }
}
