/*
 * Connects Canvas controls on the active page to the browser and queues control patches for the
 * page. Browser messages (ready, metrics, frame acknowledgement, resynchronise, image load error)
 * are checked against the current page's activation id, the control id, a per-control client
 * generation and a metrics revision. Accepted messages then update WebCanvasState and may paint
 * it. PaintCanvas raises the VM's Paint event with a recording graphics value, stores the finished
 * command list, and publishes it with its picture resources. Patches and canvas frames raised
 * while a dispatch is in progress (_dispatchDepth above zero) are held back. Otherwise they are
 * published, with pending patches drained ahead of each frame.
 */
using Telsaren.Compiler;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.VM;
using Telsaren.WebCanvas.Client;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession : IDisposable
{
    /// <summary>
    /// Returns a Picture built from the last completed frame, or Nothing when no picture store is
    /// registered, no frame has been painted yet, or the canvas has never been measured.
    /// </summary>
    internal Value CanvasToPicture(TelsarenInstance instance)
    {
        var canvas = GetOrCreateState(instance).CanvasData;
        return _canvasPictures is not null && canvas.LatestFrame is not null && canvas.HasMetrics
            ? _canvasPictures.CreateFromCanvasFrame(canvas.LatestFrame)
            : Value.NothingValue;
    }

    /// <summary>
    /// Reports the picture store's handle count and byte total, or (0, 0) when no picture store is
    /// registered.
    /// </summary>
    internal (int Handles, long Bytes) CanvasResourceUsage => _canvasPictures?.ResourceUsage ?? (0, 0L);

    /// <summary>
    /// The event is raised later from the VM callback queue, not on the caller's stack.
    /// </summary>
    internal void EnqueueControlEvent(TelsarenInstance instance, string typeName, string eventName, params Value[]? arguments)
        => _vm.EnqueueCallback(v =>
        {
            // Events declared on a base control type are raised under that owner; unknown pairs
            // fall back to the concrete type name.
            var owner = WebControlDescriptors.EventOwner(typeName, eventName) ?? typeName;
            var receiver = Value.Obj(instance);
            // Under hosted web execution the event is started asynchronously, and its completion
            // callback rethrows any error on the thread that completes it. Otherwise the event
            // runs to completion inline.
            if (v.IsHostedWebExecution || v.HostedWebWorkAvailable is not null)
            {
                v.BeginInvokeEventForHostedWeb(
                    receiver,
                    owner,
                    eventName,
                    arguments ?? Array.Empty<Value>(),
                    static (_, error, _) => { if (error is not null) throw error; },
                    default);
                return;
            }

            v.InvokeEventForHost(
                receiver,
                owner,
                eventName,
                arguments ?? Array.Empty<Value>(),
                default);
        });

    /// <summary>
    /// Canvas.Refresh entry point. A refresh for a canvas that is not on the current page, or not
    /// yet measured, is kept as a pending first paint rather than dropped.
    /// </summary>
    internal void EnqueueCanvasRefresh(TelsarenInstance instance)
    {
        var current = _current;
        // An instance not projected on the current page may still have canvas state from
        // GetOrCreateState. Any such state only records the request, and an instance without
        // canvas data is an error.
        if (current is null || !current.ByInstance.TryGetValue(instance, out var state))
        {
            state = GetOrCreateState(instance);
            if (state.CanvasData is { } pendingCanvas)
            {
                pendingCanvas.PendingFirstPaint = true;
                return;
            }

            throw new RuntimeError(
                "Canvas.Refresh requires an active Canvas on the current page.",
                SourceLocation.None,
                ErrorCategory.General);
        }
        // The instance is on the page but is another control type, so Refresh is rejected with the
        // same message.
        if (!state.Type.Equals("Canvas", StringComparison.OrdinalIgnoreCase))
        {
            throw new RuntimeError(
                "Canvas.Refresh requires an active Canvas on the current page.",
                SourceLocation.None,
                ErrorCategory.General);
        }

        var canvas = state.CanvasData!;
        if (!canvas.HasMetrics)
        {
            // Metrics have not reached the VM thread yet. Preserve the user's
            // request as an initial Paint instead of overtaking Hello or
            // publishing a frame at a provisional size.
            canvas.PendingFirstPaint = true;
            return;
        }
        // Metrics are known, so the paint happens now, or PaintCanvas defers it when a paint is
        // already running.
        PaintCanvas(current, state);
    }

    /// <summary>
    /// Hosted execution cannot block on a VM-thread round trip, so it uses the callback and
    /// completion-source path. Otherwise the work is marshalled through RunOnVmThreadAsync.
    /// </summary>
    public Task<WebDispatchResult> DispatchCanvasReadyAsync(
        WebCanvasReadyRequest request,
        CancellationToken cancellationToken) =>
        _vm.IsHostedWebExecution || _vm.HostedWebWorkAvailable is not null
            ? DispatchHostedCanvasReadyAsync(request, cancellationToken)
            : RunOnVmThreadAsync(
                _ => DispatchCanvasReady(request, cancellationToken),
                cancellationToken);

    public Task<WebDispatchResult> DispatchCanvasMetricsAsync(
        WebCanvasMetricsRequest request,
        CancellationToken cancellationToken) =>
        RunOnVmThreadAsync(_ => DispatchCanvasMetrics(request), cancellationToken);

    public Task<WebDispatchResult> DispatchCanvasFrameAcknowledgementAsync(
        WebCanvasFrameAcknowledgementRequest request,
        CancellationToken cancellationToken) =>
        RunOnVmThreadAsync(_ => DispatchCanvasFrameAcknowledgement(request), cancellationToken);

    public Task<WebCanvasFrameMessage?> ReadLatestCanvasFrameAsync(
        WebCanvasFrameResynchroniseRequest request,
        CancellationToken cancellationToken) =>
        RunOnVmThreadAsync(_ => ReadLatestCanvasFrame(request), cancellationToken);

    /// <summary>
    /// Always completes with true once the report has been processed; the report produces no
    /// dispatch result.
    /// </summary>
    public Task ReportImageLoadErrorAsync(
        WebImageLoadErrorRequest request,
        CancellationToken cancellationToken) =>
        RunOnVmThreadAsync(_ =>
        {
            ReportImageLoadError(request);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Reports are ignored unless they still match the page: same activation, known control, an
    /// image of that name in the deployment, and a control property that still names that asset. A
    /// late error for an asset that has since been replaced stays silent.
    /// </summary>
    private void ReportImageLoadError(WebImageLoadErrorRequest request)
    {
        var current = _current;
        if (current is null || current.ActivationId != request.ActivationId ||
            !current.ById.TryGetValue(request.ControlId, out var state) ||
            Deployment.FindImage(request.LogicalName) is null)
        {
            return;
        }

        // ImageViewer reads AssetName, Canvas and Chart read BackdropAssetName, and any other type
        // yields null and is ignored.
        var property = state.Type.Equals("ImageViewer", StringComparison.OrdinalIgnoreCase)
            ? "AssetName"
            : state.Type.Equals("Canvas", StringComparison.OrdinalIgnoreCase) ||
              state.Type.Equals("Chart", StringComparison.OrdinalIgnoreCase)
                ? "BackdropAssetName"
                : null;
        // The comparison is case-insensitive, so a property value of "Logo" matches a report for
        // "logo".
        if (property is null || !state.GetProperty(property).StringValue.Equals(
            request.LogicalName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ErrorOutput?.Invoke(
            $"{state.Type} '{state.Name}' could not load image asset '{request.LogicalName}'." +
            Environment.NewLine);
    }

    /// <summary>
    /// Handles the browser announcing a (re)connected canvas. Checks run in order: absolute size
    /// limits, page and control match, the page-wide pixel budget, then the client generation.
    /// </summary>
    private WebDispatchResult DispatchCanvasReady(
        WebCanvasReadyRequest request,
        CancellationToken cancellationToken)
    {
        if (!CanvasMetricsAreValid(request.Width, request.Height, request.ScaleFactor))
        {
            return WebDispatchResult.InvalidEvent();
        }

        var current = _current;
        if (!TryGetCanvas(current, request.ActivationId, request.ControlId, out var state))
        {
            // A matching activation id with an unknown control means the control is missing. A
            // different activation id means the message belongs to an earlier page.
            return current?.ActivationId == request.ActivationId
                ? WebDispatchResult.UnknownControl()
                : WebDispatchResult.StalePage();
        }
        if (!CanvasSessionMetricsAreValid(
            current!, state, request.Width, request.Height, request.ScaleFactor))
        {
            return WebDispatchResult.InvalidEvent();
        }

        var connection = GetCanvasConnection(current!, request.ControlId);
        // Each ready message must carry a strictly larger generation. A replayed or reordered
        // ready with generation 3 after 3 was accepted is rejected, and the stored generation
        // stays 3.
        if (request.ClientGeneration <= connection.Generation)
        {
            return WebDispatchResult.InvalidSequence();
        }
        // The generation is stored before painting, so frames and resources created by the paint
        // below are addressed to this new generation.
        connection.Generation = request.ClientGeneration;

        try
        {
            var needsFirstPaint = ApplyCanvasMetricsAndPaint(
                current!,
                state,
                request.Width,
                request.Height,
                request.ScaleFactor,
                request.MetricsRevision,
                newGeneration: true);
            if (!needsFirstPaint)
            {
                // No repaint can re-use transport handles created for a discarded
                // older generation.  Register every live handle for the new
                // generation before returning the ready response.
                PublishCanvasResources(current!, state, force: true);
                // Re-send the already rendered command list instead of leaving
                // the new generation without a frame.
                PublishLatestCanvasFrame(current!, state);
            }
            // A RuntimeError from the Paint handler becomes an error result; the generation stays
            // advanced.
            return CompleteAppliedDispatch(current!);
        }
        catch (RuntimeError error)
        {
            return WebDispatchResult.RuntimeErrorResult(SafeRuntimeError(error));
        }
    }

    /// <summary>
    /// Hosted counterpart of DispatchCanvasReady: the same checks and paint run inside a VM
    /// callback, and the outcome is delivered through a completion source.
    /// </summary>
    private Task<WebDispatchResult> DispatchHostedCanvasReadyAsync(
        WebCanvasReadyRequest request,
        CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so whoever awaits the result does not continue inline
        // on the VM thread inside the callback.
        var completion = new TaskCompletionSource<WebDispatchResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _vm.EnqueueCallback(_ => BeginHostedCanvasReadyOnVmThread(request, cancellationToken, completion));
        return completion.Task;
    }

    private void BeginHostedCanvasReadyOnVmThread(
        WebCanvasReadyRequest request,
        CancellationToken cancellationToken,
        TaskCompletionSource<WebDispatchResult> completion)
    {
        // Cancellation is only observed when the callback starts, and the result is Cancelled
        // rather than a cancelled task. Once painting starts, the token is no longer consulted.
        if (cancellationToken.IsCancellationRequested)
        {
            completion.TrySetResult(WebDispatchResult.Cancelled());
            return;
        }
        if (!CanvasMetricsAreValid(request.Width, request.Height, request.ScaleFactor))
        {
            completion.TrySetResult(WebDispatchResult.InvalidEvent());
            return;
        }

        var current = _current;
        if (!TryGetCanvas(current, request.ActivationId, request.ControlId, out var state))
        {
            completion.TrySetResult(current?.ActivationId == request.ActivationId
                ? WebDispatchResult.UnknownControl()
                : WebDispatchResult.StalePage());
            return;
        }
        if (!CanvasSessionMetricsAreValid(
            current!, state, request.Width, request.Height, request.ScaleFactor))
        {
            completion.TrySetResult(WebDispatchResult.InvalidEvent());
            return;
        }

        var connection = GetCanvasConnection(current!, request.ControlId);
        if (request.ClientGeneration <= connection.Generation)
        {
            completion.TrySetResult(WebDispatchResult.InvalidSequence());
            return;
        }
        connection.Generation = request.ClientGeneration;

        try
        {
            var needsFirstPaint = ApplyCanvasMetricsAndPaint(
                current!,
                state,
                request.Width,
                request.Height,
                request.ScaleFactor,
                request.MetricsRevision,
                newGeneration: true);
            // As in the non-hosted path, when no paint ran, every live resource is re-sent with
            // force, then the stored frame, so the new generation receives a complete frame.
            if (!needsFirstPaint)
            {
                PublishCanvasResources(current!, state, force: true);
                PublishLatestCanvasFrame(current!, state);
            }
            completion.TrySetResult(CompleteAppliedDispatch(current!));
        }
        catch (RuntimeError error)
        {
            completion.TrySetResult(WebDispatchResult.RuntimeErrorResult(SafeRuntimeError(error)));
        }
    }

    /// <summary>
    /// Handles a resize or DPI change for an already connected canvas.
    /// </summary>
    private WebDispatchResult DispatchCanvasMetrics(WebCanvasMetricsRequest request)
    {
        if (!CanvasMetricsAreValid(request.Width, request.Height, request.ScaleFactor))
        {
            return WebDispatchResult.InvalidEvent();
        }

        var current = _current;
        if (!TryGetCanvas(current, request.ActivationId, request.ControlId, out var state))
        {
            return current?.ActivationId == request.ActivationId
                ? WebDispatchResult.UnknownControl()
                : WebDispatchResult.StalePage();
        }
        if (!CanvasSessionMetricsAreValid(
            current!, state, request.Width, request.Height, request.ScaleFactor))
        {
            return WebDispatchResult.InvalidEvent();
        }

        var connection = GetCanvasConnection(current!, request.ControlId);
        // Metrics are only accepted for the generation that is currently connected; a Generation
        // of 0 means no ready message has been accepted yet.
        if (connection.Generation != request.ClientGeneration || connection.Generation == 0)
        {
            return WebDispatchResult.InvalidSequence();
        }
        // Revisions must increase. With the stored revision at 7, a metrics message carrying 7 or
        // 6 is rejected as out of order.
        if (request.MetricsRevision <= state.CanvasData!.MetricsRevision)
        {
            return WebDispatchResult.InvalidSequence();
        }

        try
        {
            // The return value is ignored here. A metrics message with unchanged values and no
            // pending first paint applies without repainting.
            ApplyCanvasMetricsAndPaint(
                current!,
                state,
                request.Width,
                request.Height,
                request.ScaleFactor,
                request.MetricsRevision);
            return CompleteAppliedDispatch(current!);
        }
        catch (RuntimeError error)
        {
            return WebDispatchResult.RuntimeErrorResult(SafeRuntimeError(error));
        }
    }

    /// <summary>
    /// Records that the browser presented, or at least received, a frame.
    /// </summary>
    private WebDispatchResult DispatchCanvasFrameAcknowledgement(
        WebCanvasFrameAcknowledgementRequest request)
    {
        var current = _current;
        if (!TryGetCanvas(current, request.ActivationId, request.ControlId, out var state))
        {
            return current?.ActivationId == request.ActivationId
                ? WebDispatchResult.UnknownControl()
                : WebDispatchResult.StalePage();
        }

        var connection = GetCanvasConnection(current!, request.ControlId);
        var canvas = state.CanvasData!;
        // An acknowledgement must match the connected generation and current metrics revision. It
        // must not name a frame newer than the last completed one, and for the latest frame its
        // hash must match. Older frame revisions with any hash are accepted.
        if (connection.Generation == 0 ||
            connection.Generation != request.ClientGeneration ||
            request.MetricsRevision != canvas.MetricsRevision ||
            request.FrameRevision > canvas.FrameRevision ||
            request.FrameRevision == canvas.FrameRevision &&
            !request.Sha256.Equals(canvas.LatestHash, StringComparison.Ordinal))
        {
            return WebDispatchResult.InvalidSequence();
        }

        if (request.Presented)
        {
            // Max keeps the acknowledged revision from going backwards. With 5 recorded, a late
            // acknowledgement of 3 leaves it at 5.
            canvas.LastAcknowledgedFrameRevision = Math.Max(
                canvas.LastAcknowledgedFrameRevision, request.FrameRevision);
        }
        return WebDispatchResult.Applied(current!.ActivationId, Array.Empty<WebPatch>());
    }

    /// <summary>
    /// Returns null for any stale, unknown, unconnected or never-painted canvas, so the caller gets
    /// nothing to resend rather than an error.
    /// </summary>
    private WebCanvasFrameMessage? ReadLatestCanvasFrame(
        WebCanvasFrameResynchroniseRequest request)
    {
        var current = _current;
        if (!TryGetCanvas(current, request.ActivationId, request.ControlId, out var state))
        {
            return null;
        }
        var connection = GetCanvasConnection(current!, request.ControlId);
        var canvas = state.CanvasData!;
        if (connection.Generation == 0 ||
            connection.Generation != request.ClientGeneration ||
            canvas.LatestFrame is null)
        {
            return null;
        }
        // Resources are re-sent with force before the frame message, because the browser asking to
        // resynchronise may have lost what was published earlier.
        PublishCanvasResources(current!, state, force: true);
        return CreateCanvasFrameMessage(current!, state);
    }

    private static bool TryGetCanvas(
        WebPageSession? current,
        long activationId,
        Guid controlId,
        out WebControlState state)
    {
        // The out parameter must be assigned before the short-circuiting condition can return
        // false.
        state = null!;
        return current is not null && current.ActivationId == activationId &&
               current.ById.TryGetValue(controlId, out state) &&
               state.Type.Equals("Canvas", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Connection state is created lazily per control id and kept in the page session, so it is
    /// dropped along with that session.
    /// </summary>
    private static WebCanvasConnectionState GetCanvasConnection(
        WebPageSession current,
        Guid controlId)
    {
        if (!current.CanvasConnections.TryGetValue(controlId, out var connection))
        {
            connection = new WebCanvasConnectionState();
            current.CanvasConnections.Add(controlId, connection);
        }
        return connection;
    }

    /// <summary>
    /// Applies a new canvas measurement and, when the metrics changed or a
    /// first paint is pending, paints the canvas.  Returns true when a paint
    /// was performed.
    /// </summary>
    private bool ApplyCanvasMetricsAndPaint(
        WebPageSession current,
        WebControlState state,
        double width,
        double height,
        double scaleFactor,
        long metricsRevision,
        bool newGeneration = false)
    {
        // The previous scale factor and metrics flag are captured before SetMetrics overwrites
        // them.
        var canvas = state.CanvasData!;
        var priorScaleFactor = canvas.ScaleFactor;
        var hadMetrics = canvas.HasMetrics;
        var metricsChanged = canvas.SetMetrics(
            width, height, scaleFactor, metricsRevision, newGeneration);
        // ScaleFactorChanged is a VM event.  Dispatch it immediately rather
        // than through the ordinary host queue.
        if (hadMetrics && priorScaleFactor != scaleFactor)
        {
            // The event is raised before the repaint below, so anything its handler changes is
            // already in place when Paint runs.
            _vm.InvokeEventForVmLifecycle(
                Value.Obj(state.Instance),
                "Canvas",
                "ScaleFactorChanged");
        }

        if (metricsChanged || canvas.PendingFirstPaint)
        {
            PaintCanvas(current, state);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sends the stored frame again without repainting; nothing is sent when there is no connected
    /// generation or no frame yet.
    /// </summary>
    private void PublishLatestCanvasFrame(WebPageSession current, WebControlState state)
    {
        var message = CreateCanvasFrameMessage(current, state);
        if (message is not null)
        {
            PublishCompletedCanvasFrame(message);
        }
    }

    /// <summary>
    /// Returns null when no generation is connected or nothing has been painted, so callers can
    /// skip publishing.
    /// </summary>
    private WebCanvasFrameMessage? CreateCanvasFrameMessage(WebPageSession current, WebControlState state)
    {
        var canvas = state.CanvasData!;
        var connection = GetCanvasConnection(current, state.Id);
        return connection.Generation != 0 && canvas.LatestFrame is not null
            ? new WebCanvasFrameMessage(
                current.ActivationId,
                state.Id,
                connection.Generation,
                canvas.MetricsRevision,
                canvas.FrameRevision,
                canvas.LatestHash,
                canvas.LatestFrame,
                CanvasFrameResources(canvas))
            : null;
    }

    /// <summary>
    /// Runs the VM Paint event against a new recording and publishes the resulting command list.
    /// Paints never nest. A request during a paint is replayed once afterwards, and a request
    /// before metrics waits as a pending first paint.
    /// </summary>
    private void PaintCanvas(WebPageSession current, WebControlState state)
    {
        var canvas = state.CanvasData!;
        if (canvas.IsPainting)
        {
            canvas.RefreshAfterPaint = true;
            return;
        }
        if (!canvas.HasMetrics)
        {
            canvas.PendingFirstPaint = true;
            return;
        }
        // The recorder must be registered before any paint; its absence is a setup error, not a
        // RuntimeError.
        if (_canvasGraphics is null)
        {
            throw new InvalidOperationException("The Web Canvas Graphics recorder has not been registered.");
        }

        canvas.IsPainting = true;
        // A fresh set collects the handles this frame uses, so pruning during the paint keeps them
        // alive before the frame completes.
        canvas.BuildingResourceHandles = new HashSet<int>();
        var graphics = Value.NothingValue;
        try
        {
            graphics = _canvasGraphics.BeginFrame(canvas.Width, canvas.Height, canvas.ScaleFactor);
            // _paintingCanvas tells the backdrop code which control is painting. It is cleared in
            // finally, even when Paint throws.
            _paintingCanvas = state;
            // The backdrop is recorded first, so everything the Paint handler draws appears on top
            // of it.
            RecordCanvasBackdrop(graphics, canvas);
            _vm.InvokeEventForVmLifecycle(
                Value.Obj(state.Instance),
                "Canvas",
                "Paint",
                new[] { graphics });
            var commands = _canvasGraphics.CompleteFrame(graphics);
            // Complete stores the commands as the latest frame and yields its revision and hash;
            // the frame is kept even when no browser is connected yet.
            var (revision, hash) = canvas.Complete(commands);
            var connection = GetCanvasConnection(current, state.Id);
            // With no connected generation, only the stored frame remains; a later ready message
            // sends it through PublishLatestCanvasFrame.
            if (connection.Generation != 0)
            {
                var message = new WebCanvasFrameMessage(
                    current.ActivationId,
                    state.Id,
                    connection.Generation,
                    canvas.MetricsRevision,
                    revision,
                    hash,
                    commands,
                    CanvasFrameResources(canvas));
                PublishCompletedCanvasFrame(message);
            }
            // Pruning runs after Complete, so the finished frame's handles count as live and
            // handles no longer used by any canvas are released.
            PruneCanvasPictureResources(current);
        }
        catch
        {
            // On any failure, this frame's half-built resources and recording are discarded,
            // unused resources are pruned, and the exception is rethrown unchanged.
            canvas.AbortFrameResources();
            if (!graphics.IsNothing)
            {
                _canvasGraphics.AbortFrame(graphics);
            }
            PruneCanvasPictureResources(current);
            throw;
        }
        finally
        {
            _paintingCanvas = null;
            canvas.IsPainting = false;
            // A refresh requested during the paint is replayed once from the VM queue, and only if
            // the same page is still current and the control still exists.
            if (canvas.RefreshAfterPaint)
            {
                canvas.RefreshAfterPaint = false;
                _vm.EnqueueCallback(_ =>
                {
                    if (ReferenceEquals(_current, current) && current.ById.ContainsKey(state.Id))
                    {
                        PaintCanvas(current, state);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Draws the canvas backdrop as one picture covering the stretch-mode rectangle. A Picture
    /// value set on the canvas wins over the BackdropAssetName property.
    /// </summary>
    private void RecordCanvasBackdrop(Value graphics, WebCanvasState canvas)
    {
        var canvasControl = GetOrCreateState(_paintingCanvas!.Instance);
        WebCanvasPictureReference picture;
        if (!canvas.Backdrop.IsNothing)
        {
            picture = ResolveCanvasPicture(canvas.Backdrop.AsObject);
        }
        else
        {
            var assetName = canvasControl.GetProperty("BackdropAssetName").StringValue;
            // An empty asset name, or no picture store, means no backdrop is drawn.
            if (string.IsNullOrWhiteSpace(assetName) || _canvasPictures is null)
            {
                return;
            }
            picture = _canvasPictures.ResolveAsset(assetName);
            // Asset pictures are added to the building handle set and published before drawing, so
            // the frame never refers to a resource the browser has not been offered.
            canvas.BuildingResourceHandles?.Add(picture.Handle);
            PublishCanvasPicture(picture);
        }

        // Modes other than Fill, Fit and ScaleProportional draw the picture at its natural size at
        // the top-left corner.
        var stretch = canvasControl.GetProperty("BackdropStretch").IntegerValue;
        var sourceLeft = 0d;
        var sourceTop = 0d;
        var sourceWidth = picture.Width;
        var sourceHeight = picture.Height;
        var left = 0d;
        var top = 0d;
        var width = picture.Width;
        var height = picture.Height;
        if (stretch == (long)ImageStretch.Fill)
        {
            width = canvas.Width;
            height = canvas.Height;
        }
        else if (stretch == (long)ImageStretch.Fit)
        {
            // Fit letterboxes. For a 400 by 300 canvas and an 800 by 400 picture, the scale is
            // min(0.5, 0.75) = 0.5, giving a 400 by 200 rectangle at left 0 and top 50.
            var scale = Math.Min(canvas.Width / picture.Width, canvas.Height / picture.Height);
            width = picture.Width * scale;
            height = picture.Height * scale;
            left = (canvas.Width - width) / 2;
            top = (canvas.Height - height) / 2;
        }
        else if (stretch == (long)ImageStretch.ScaleProportional)
        {
            // ScaleProportional fills and crops the centre. For the same sizes the scale is
            // max(0.5, 0.75) = 0.75. The source crop is 533.33 by 400, starting at x 133.33, y 0,
            // and is stretched over the whole 400 by 300 canvas.
            var scale = Math.Max(canvas.Width / picture.Width, canvas.Height / picture.Height);
            var cropWidth = canvas.Width / scale;
            var cropHeight = canvas.Height / scale;
            sourceLeft = (picture.Width - cropWidth) / 2;
            sourceTop = (picture.Height - cropHeight) / 2;
            sourceWidth = cropWidth;
            sourceHeight = cropHeight;
            width = canvas.Width;
            height = canvas.Height;
        }
        _canvasGraphics!.RecordPicture(
            graphics,
            picture,
            left,
            top,
            width,
            height,
            sourceLeft,
            sourceTop,
            sourceWidth,
            sourceHeight);
    }

    /// <summary>
    /// While a dispatch is in progress, only the newest frame per page and control is kept, so two
    /// paints during one event send one frame.
    /// </summary>
    private void PublishCompletedCanvasFrame(WebCanvasFrameMessage message)
    {
        if (_dispatchDepth > 0)
        {
            _pendingCanvasFrames.RemoveAll(candidate =>
                candidate.ActivationId == message.ActivationId &&
                candidate.ControlId == message.ControlId);
            _pendingCanvasFrames.Add(message);
            return;
        }
        // Pending patches are drained and notified before the frame, so control property changes
        // reach the browser ahead of the drawing made with them.
        DrainAndNotifyPatches();
        CanvasFrameReady?.Invoke(message);
    }

    /// <summary>
    /// Publishes picture resources for the canvas's current handles to its connected generation.
    /// Each is sent once per (activation, control, generation, handle, hash) unless force resends
    /// them all.
    /// </summary>
    private void PublishCanvasResources(
        WebPageSession current,
        WebControlState state,
        bool force = false)
    {
        if (_canvasPictures is null)
        {
            return;
        }
        var connection = GetCanvasConnection(current, state.Id);
        if (connection.Generation == 0)
        {
            return;
        }
        foreach (var handle in state.CanvasData!.ResourceHandles)
        {
            // Handles with no dynamic reference are skipped; force is also passed to the store
            // lookup.
            if (!_canvasPictures.TryGetDynamicReference(handle, out var reference, force))
            {
                continue;
            }
            var identity = (
                current.ActivationId,
                state.Id,
                connection.Generation,
                reference.Handle,
                reference.Sha256);
            // HashSet.Add returns false for an identity that was already sent, and such identities
            // are skipped unless force is set. A new generation gives a new identity, so it gets
            // its own copy.
            if (!_publishedCanvasPictures.Add(identity) && !force)
            {
                continue;
            }
            CanvasPictureResourceReady?.Invoke(CanvasPictureResourceMessage(
                current,
                state,
                connection,
                state.CanvasData.FrameRevision,
                reference));
        }
    }

    /// <summary>
    /// Releases transport resources not used by any canvas on the current page. Pruning for a page
    /// that has been replaced is skipped.
    /// </summary>
    private void PruneCanvasPictureResources(WebPageSession current)
    {
        if (_canvasPictures is null || !ReferenceEquals(_current, current))
        {
            return;
        }
        var live = new HashSet<int>();
        foreach (var canvas in current.ById.Values.Select(state => state.CanvasData).Where(data => data is not null))
        {
            live.UnionWith(canvas!.ResourceHandles);
            if (canvas.BuildingResourceHandles is not null)
            {
                // Handles of a frame still being recorded count as live, so a paint running at the
                // same time keeps its resources.
                live.UnionWith(canvas.BuildingResourceHandles);
            }
        }
        var removed = _canvasPictures.RetainTransportResources(live);
        if (removed.Count > 0)
        {
            // Published records for removed handles are forgotten, so a handle that becomes live
            // again is published afresh.
            _publishedCanvasPictures.RemoveWhere(identity => removed.Contains(identity.Handle));
        }
    }

    /// <summary>
    /// Lists the frame's resources ordered by handle, so equal frames list them in the same order.
    /// </summary>
    private IReadOnlyList<WebCanvasFrameResource> CanvasFrameResources(WebCanvasState canvas)
    {
        if (_canvasPictures is null || canvas.ResourceHandles.Count == 0)
        {
            return Array.Empty<WebCanvasFrameResource>();
        }
        var resources = new List<WebCanvasFrameResource>(canvas.ResourceHandles.Count);
        foreach (var handle in canvas.ResourceHandles.OrderBy(value => value))
        {
            if (!_canvasPictures.TryGetDynamicReference(handle, out var reference, false))
            {
                // A handle the frame uses must still resolve; a missing one throws rather than
                // sending a frame the browser cannot draw.
                throw new InvalidOperationException($"Canvas Picture resource {handle} is unavailable.");
            }
            resources.Add(new WebCanvasFrameResource(handle, reference.Sha256));
        }
        return resources;
    }

    private WebRuntimeError SafeRuntimeError(RuntimeError error)
    {
        string[] secrets;
        // The list is copied under the lock, and the sanitiser works on that copy outside it.
        lock (_stateLock)
        {
            secrets = _secrets.ToArray();
        }
        return WebErrorSanitiser.ToSafeError(error, secrets);
    }

    /// <summary>
    /// Absolute limits for one canvas: finite values, CSS sizes of 1 to 8192, a scale of 0.25 to 8,
    /// at most 8192 device pixels per side and 64,000,000 device pixels in all. For example, 4000
    /// by 3000 at scale 2 is 8000 by 6000, or 48,000,000, which passes; at scale 2.1 the width
    /// becomes 8400 and fails.
    /// </summary>
    private static bool CanvasMetricsAreValid(double width, double height, double scaleFactor) =>
        double.IsFinite(width) && double.IsFinite(height) && double.IsFinite(scaleFactor) &&
        width > 0 && height > 0 && width <= 8192 && height <= 8192 &&
        scaleFactor >= 0.25 && scaleFactor <= 8 &&
        width * scaleFactor <= 8192 && height * scaleFactor <= 8192 &&
        width * scaleFactor * height * scaleFactor <= 64_000_000;

    /// <summary>
    /// Page-wide budget: the proposed size plus every other measured canvas must stay within
    /// 128,000,000 device pixels. Two canvases of 48,000,000 pass, and a third of that size would
    /// bring the total to 144,000,000 and be rejected.
    /// </summary>
    private static bool CanvasSessionMetricsAreValid(
        WebPageSession current,
        WebControlState target,
        double width,
        double height,
        double scaleFactor)
    {
        var targetPixels = width * scaleFactor * height * scaleFactor;
        // The target's own current size is excluded, so resizing one canvas is not counted twice.
        var otherPixels = current.ById.Values
            .Where(state => !ReferenceEquals(state, target) && state.CanvasData?.HasMetrics == true)
            .Sum(state => state.CanvasData!.Width * state.CanvasData!.ScaleFactor *
                          state.CanvasData!.Height * state.CanvasData!.ScaleFactor);
        return targetPixels + otherPixels <= 128_000_000;
    }

    internal void EnqueuePropertyPatchForActiveControl(TelsarenInstance instance, string propertyName, WebPropertyValue value)
    {
        var current = _current;
        if (current is null || !current.ByInstance.TryGetValue(instance, out var state))
        {
            return;
        }

        // Each patch takes the next sequence number. The notification is only posted when no
        // dispatch is in progress; otherwise the patch waits in _pendingPatches.
        _pendingPatches.Add(WebPatch.SetProperty(++_patchSequence, state.Id, propertyName, value));
        if (_dispatchDepth == 0)
        {
            PostPatchNotification();
        }
    }

    internal void EnqueueRadialGaugeSnapshotForActiveControl(TelsarenInstance instance, WebPropertyValue value)
    {
        if (_current is null || !_current.ByInstance.TryGetValue(instance, out var state))
        {
            return;
        }

        // Each gauge snapshot replaces any that is still pending for the control, so only the
        // latest state is sent, under a new sequence number.
        _pendingPatches.RemoveAll(patch => patch.ControlId == state.Id && patch.Property == "GaugeState");
        EnqueuePropertyPatchForActiveControl(instance, "GaugeState", value);
    }

    internal void EnqueueMeterBarSnapshotForActiveControl(TelsarenInstance instance, WebPropertyValue value)
    {
        if (_current is null || !_current.ByInstance.TryGetValue(instance, out var state))
        {
            return;
        }

        // As for gauges, only the newest pending meter snapshot survives.
        _pendingPatches.RemoveAll(patch => patch.ControlId == state.Id && patch.Property == "MeterState");
        EnqueuePropertyPatchForActiveControl(instance, "MeterState", value);
    }

    internal void EnqueueChartSnapshotForActiveControl(TelsarenInstance instance)
    {
        if (_current is null || !_current.ByInstance.TryGetValue(instance, out var state) || !state.IsChart)
        {
            return;
        }

        // Only the instance is recorded here; its chart snapshot is not built in this method.
        _pendingChartControls.Add(instance);
        if (_dispatchDepth == 0)
        {
            PostPatchNotification();
        }
    }

    internal void EnqueueTreeViewSnapshotForActiveControl(TelsarenInstance instance)
    {
        if (_current is null || !_current.ByInstance.TryGetValue(instance, out var state) || !state.IsTreeView)
        {
            return;
        }

        // As with charts, the instance is recorded for a later tree view snapshot.
        _pendingTreeViewControls.Add(instance);
        if (_dispatchDepth == 0)
        {
            PostPatchNotification();
        }
    }

    internal void EnqueueMarkdownDocumentForActiveControl(TelsarenInstance instance)
    {
        if (_current is null || !_current.ByInstance.TryGetValue(instance, out var state) || !state.IsMarkdownViewer)
        {
            return;
        }

        // As with charts, the instance is recorded for a later Markdown document update.
        _pendingMarkdownControls.Add(instance);
        if (_dispatchDepth == 0)
        {
            PostPatchNotification();
        }
    }

    internal void EnqueueCollectionPatchForActiveControl(
        TelsarenInstance instance,
        WebPatchOperationKind operation,
        string propertyName,
        WebPropertyValue? value = null,
        int? index = null)
    {
        if (_current is null || !_current.ByInstance.TryGetValue(instance, out var state))
        {
            return;
        }

        // Collection patches are never coalesced, because each operation and index must be applied
        // in order.
        _pendingPatches.Add(WebPatch.Collection(++_patchSequence, state.Id, operation, propertyName, value, index));
        if (_dispatchDepth == 0)
        {
            PostPatchNotification();
        }
    }

    internal void EnqueueCommandPatchForActiveControl(TelsarenInstance instance, WebPatchOperationKind operation, int? index = null)
    {
        if (_current is null || !_current.ByInstance.TryGetValue(instance, out var state))
        {
            return;
        }
        // Repeated list box and combo box invalidations of the same control
        // are coalesced into the one already pending.
        if ((operation == WebPatchOperationKind.InvalidateListBox ||
             operation == WebPatchOperationKind.InvalidateComboBox) &&
            _pendingPatches.Any(patch => patch.ControlId == state.Id && patch.Operation == operation))
        {
            return;
        }
        _pendingPatches.Add(WebPatch.Command(++_patchSequence, state.Id, operation, index));
        if (_dispatchDepth == 0)
        {
            PostPatchNotification();
        }
    }

    /// <summary>
    /// Focus requests for a control that is neither active nor being activated are ignored.
    /// </summary>
    internal void RequestControlFocus(TelsarenInstance instance)
    {
        if (IsActiveControl(instance))
        {
            // The control is already rendered, so focus is sent as an ordinary command patch.
            EnqueueCommandPatchForActiveControl(instance, WebPatchOperationKind.FocusControl);
        }
        else if (_activatingControls.Contains(instance))
        {
            // An activation event may add a control and immediately request its focus.
            // No rendered patch can exist yet, so real projection completes that request.
            _activationFocusRequest = instance;
        }
    }
}
