/*
 * Runs a pool of Telsaren Web request-handler isolates and routes each incoming request, WebSocket
 * authorization or WebSocket connection to one of them. HandleCoreAsync reserves one of
 * QueueCapacity slots, wraps the request in a WebRequestJob and hands it to Admit, which picks
 * isolates round-robin. A job's Completion can be resolved by its cancellation callback or by the
 * isolate, but its slot is returned only when CompleteFromVm runs. Isolates report faults back,
 * which swaps in a fresh isolate. DisposeAsync cancels the shared stopping token, empties the pool
 * and disposes every isolate.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Telsaren.Runtime.Loader;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.VM;
using Telsaren.VM.Debugging;

namespace Telsaren.Host.Web;

/// <summary>
/// Accepted, conservative Web request-service policy.
/// </summary>
public sealed record WebRequestServicePolicy(
    int MaximumRequestBodyBytes,
    int MaximumResponseBytes,
    int QueueCapacity,
    TimeSpan RequestDeadline,
    int IsolateCount)
{
    /// <summary>Applies accepted deployment data and clamps to deliberate maxima.</summary>
    public static WebRequestServicePolicy FromDeployment(WebRequestHandlerDeployment? deployment)
        => new(
            Math.Clamp(deployment?.MaximumRequestBodyBytes ?? 1048576, 1, 16777216),
            Math.Clamp(deployment?.MaximumResponseBytes ?? 4194304, 1, 16777216),
            Math.Clamp(deployment?.QueueCapacity ?? 256, 1, 4096),
            TimeSpan.FromSeconds(Math.Clamp(deployment?.RequestDeadlineSeconds ?? 30, 1, 600)),
            Math.Clamp(deployment?.IsolateCount ?? 2, 1, 16));
}

/// <summary>
/// One admitted request on its way to an isolate; a deadline or abort resolves the waiting caller
/// early, but the admission slot stays held until CompleteFromVm is called.
/// </summary>
internal sealed class WebRequestJob(
    WebRequestService service,
    WebRequestData data,
    CancellationToken clientAborted)
{
    private readonly WebRequestService _service = service;
    /// <summary>
    /// Zero until the first CompleteFromVm call, then one; guards the single slot release.
    /// </summary>
    private int _released;

    public WebRequestData Data { get; } = data;
    public CancellationToken ClientAborted { get; } = clientAborted;
    public string EventName { get; init; } = "RequestReceived";
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting caller's continuation off the thread that
    /// sets the result, such as an isolate thread or a cancellation callback.
    /// </summary>
    public TaskCompletionSource<WebRequestOutcome> Completion { get; }
        = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public WebApplicationSocket? Socket { get; init; }

    public void CompleteFromVm(WebRequestOutcome outcome)
    {
        // TrySetResult because the cancellation callback may already have stored Deadline or
        // Disconnected; the first result wins and later ones are ignored.
        Completion.TrySetResult(outcome);
        // Only the first caller sees zero, so repeated completions never decrement _inFlight
        // twice.
        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            _service.NotifyRequestActivity();
            _service.ReleaseAdmission();
        }
    }
}

/// <summary>
/// Application-lived fail-fast shell around a pool of authenticated Telsaren Web request-service isolates.
/// </summary>
public sealed class WebRequestService : IAsyncDisposable
{
    internal readonly WebApplicationImage _image;
    internal readonly string _handlerClassName;
    internal readonly WebRequestServicePolicy _policy;
    internal readonly WebVmScheduler _scheduler;
    internal readonly WebBlockingOperationScheduler? _blockingOperations;
    internal readonly RemoteDebugger? _debugController;
    internal readonly PluginHostGraph? _pluginGraph;
    /// <summary>
    /// Cancelled once by DisposeAsync; every request token is linked to it, and ReplaceIsolate
    /// stops creating isolates after it fires.
    /// </summary>
    internal readonly CancellationTokenSource _stopping = new();
    internal readonly Action<string>? _outputSink;
    internal readonly Action<string>? _errorSink;
    internal readonly Action? _onRequestActivity;
    private readonly List<WebRequestServiceIsolate> _isolates = [];
    /// <summary>
    /// Round-robin counter that may overflow; Admit casts it to uint so the modulo never goes
    /// negative.
    /// </summary>
    private int _nextIsolate;
    /// <summary>
    /// Number of admitted requests whose slot has not been released, kept at or below
    /// QueueCapacity.
    /// </summary>
    private int _inFlight;
    /// <summary>
    /// Incremented for each created isolate, giving each one a distinct number for error messages.
    /// </summary>
    private int _isolateEpoch;
    private int _disposed;

    private WebRequestService(
        WebApplicationImage image,
        string handlerClassName,
        WebRequestServicePolicy policy,
        WebVmScheduler scheduler,
        WebBlockingOperationScheduler? blockingOperations,
        RemoteDebugger? debugController,
        PluginHostGraph? pluginGraph,
        Action<string>? outputSink,
        Action<string>? errorSink,
        Action? onRequestActivity)
    {
        _image = image;
        _handlerClassName = handlerClassName;
        _policy = policy;
        _scheduler = scheduler;
        _blockingOperations = blockingOperations;
        _debugController = debugController;
        _pluginGraph = pluginGraph;
        _outputSink = outputSink;
        _errorSink = errorSink;
        _onRequestActivity = onRequestActivity;
        // Fills the pool up front, for example two isolates under the default policy.
        for (var index = 0; index < policy.IsolateCount; index++)
            _isolates.Add(CreateIsolate());
    }

    /// <summary>Accepted, deliberately conservative service policy.</summary>
    public WebRequestServicePolicy Policy => _policy;

    internal int LiveIsolateCount
    {
        get
        {
            // The list itself is the lock object; every read or change of _isolates takes this
            // lock.
            lock (_isolates)
                return _isolates.Count;
        }
    }

    internal WebRequestServiceIsolate[] LiveIsolates => SnapshotIsolates();

    /// <summary>Whether any accepted request still has not yet released queue admission.</summary>
    public bool HasInFlightRequests => Volatile.Read(ref _inFlight) != 0;

    /// <summary>
    /// Creates the service when the deployment declares a request handler; otherwise returns null.
    /// </summary>
    public static WebRequestService? TryCreate(
        WebApplicationImage image,
        WebDeploymentInput deployment,
        WebVmScheduler scheduler,
        WebBlockingOperationScheduler? blockingOperations = null,
        RemoteDebugger? debugController = null,
        PluginHostGraph? pluginGraph = null,
        Action<string>? outputSink = null,
        Action<string>? errorSink = null,
        Action? onRequestActivity = null)
    {
        ArgumentNullException.ThrowIfNull(deployment);
        ArgumentNullException.ThrowIfNull(scheduler);
        // Returns null without a handler before the image is checked, so a null image is accepted
        // in that case.
        if (!deployment.HasRequestHandler ||
            deployment.RequestHandler is not { } requestHandler)
            return null;
        ArgumentNullException.ThrowIfNull(image);
        return new WebRequestService(
            image,
            requestHandler.HandlerClass,
            WebRequestServicePolicy.FromDeployment(deployment.RequestHandler),
            scheduler,
            blockingOperations,
            debugController,
            pluginGraph,
            outputSink,
            errorSink,
            onRequestActivity);
    }

    /// <summary>
    /// Enqueues one Web request unconditionally. Dynamic and root-object LiveView
    /// stream lifetime is represented inside the completed outcome rather than by
    /// keeping this method open under a fixed request deadline.
    /// </summary>
    public Task<WebRequestOutcome> HandleAsync(WebRequestData requestTemplate, CancellationToken requestAborted)
        => HandleCoreAsync(requestTemplate, requestAborted, "RequestReceived");

    /// <summary>
    /// Same pipeline as HandleAsync under a different event name; with no socket, the finite
    /// request deadline applies.
    /// </summary>
    internal Task<WebRequestOutcome> AuthorizeWebSocketAsync(WebRequestData request, CancellationToken requestAborted)
        => HandleCoreAsync(request, requestAborted, "AuthorizeWebSocket");

    internal Task<WebRequestOutcome> HandleWebSocketAsync(WebRequestData request, WebApplicationSocket socket)
    {
        // The handshake is already accepted, so the socket handler does not
        // receive the handshake's headers or cookies.
        var bounded = request with
        {
            Headers = Array.Empty<KeyValuePair<string, string>>(),
            Cookies = Array.Empty<KeyValuePair<string, string>>(),
        };
        // The socket's Disconnected token acts as the abort token, so closing the socket ends the
        // wait with Disconnected.
        return HandleCoreAsync(
            bounded,
            socket.Disconnected,
            "WebSocketConnected",
            socket);
    }

    private async Task<WebRequestOutcome> HandleCoreAsync(
        WebRequestData requestTemplate,
        CancellationToken requestAborted,
        string eventName,
        WebApplicationSocket? socket = null)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Catches shutdown that began after the disposed check and answers with Deadline instead
        // of queuing.
        if (_stopping.IsCancellationRequested)
            return WebRequestOutcome.Deadline;
        // One token that fires on client abort, on service stop, or when the deadline elapses.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(requestAborted, _stopping.Token);
        // WebSocket connections are ordinary long-running root event handlers.
        // They must not consume the finite request deadline meant for the handshake.
        if (socket is null)
            linked.CancelAfter(_policy.RequestDeadline);
        // Increment first, then compare: with capacity 256, the 257th concurrent request sees 257,
        // undoes its increment and gets Saturated.
        if (Interlocked.Increment(ref _inFlight) > _policy.QueueCapacity)
        {
            Interlocked.Decrement(ref _inFlight);
            return WebRequestOutcome.Saturated;
        }

        NotifyRequestActivity();
        var job = new WebRequestJob(
            this,
            requestTemplate with { CancellationToken = linked.Token },
            requestAborted) { EventName = eventName, Socket = socket };
        // If the linked token fires first, the client token tells a disconnect apart from a
        // deadline or shutdown; the registration is removed when this method returns.
        using var cancellationRegistration = linked.Token.Register(
            static state =>
            {
                var job = (WebRequestJob)state!;
                job.Completion.TrySetResult(job.ClientAborted.IsCancellationRequested
                    ? WebRequestOutcome.Disconnected
                    : WebRequestOutcome.Deadline);
            },
            job);
        // Admit either places the job or completes it with HandlerError, so the await below always
        // ends.
        Admit(job);
        return await job.Completion.Task.ConfigureAwait(false);
    }

    internal void ReleaseAdmission() => Interlocked.Decrement(ref _inFlight);

    /// <summary>
    /// First pass tries up to twice the pool size, for example four attempts with two isolates;
    /// then one faulted isolate is replaced and each isolate is tried once more.
    /// </summary>
    internal void Admit(WebRequestJob job)
    {
        var isolates = SnapshotIsolates();
        for (var attempt = 0; attempt < isolates.Length * 2; attempt++)
        {
            // Avoids a modulo by zero once DisposeAsync has emptied the pool.
            if (isolates.Length == 0)
                break;
            var index = (int)((uint)Interlocked.Increment(ref _nextIsolate) % (uint)isolates.Length);
            if (isolates[index].TryAdmit(job))
                return;
        }

        ReplaceIsolate();
        isolates = SnapshotIsolates();
        for (var attempt = 0; attempt < isolates.Length; attempt++)
        {
            var index = (int)((uint)Interlocked.Increment(ref _nextIsolate) % (uint)isolates.Length);
            if (isolates[index].TryAdmit(job))
                return;
        }

        // Goes through CompleteFromVm so the admission slot is released as well.
        job.CompleteFromVm(WebRequestOutcome.HandlerError);
    }

    private WebRequestServiceIsolate[] SnapshotIsolates()
    {
        // Returns a copy so callers can iterate without holding the lock.
        lock (_isolates)
            return [.. _isolates];
    }

    private WebRequestServiceIsolate CreateIsolate()
    {
        var epoch = Interlocked.Increment(ref _isolateEpoch);
        return new WebRequestServiceIsolate(this, epoch);
    }

    internal void ReplaceIsolate(WebRequestServiceIsolate? faulted = null)
    {
        lock (_isolates)
        {
            // No replacement isolates are created once disposal or stopping has started.
            if (Volatile.Read(ref _disposed) != 0 || _stopping.IsCancellationRequested)
                return;
            // With no argument, the first isolate reporting IsFaulted is swapped out; if none is
            // faulted, nothing changes.
            var candidate = faulted ?? _isolates.FirstOrDefault(candidate => candidate.IsFaulted);
            // Remove failing means another caller already replaced this isolate, so it is not
            // replaced twice.
            if (candidate is null || !_isolates.Remove(candidate))
                return;
            _isolates.Add(CreateIsolate());
            // Disposal is started but not awaited, so the lock is never held across an await.
            _ = candidate.DisposeAsync();
        }
    }

    internal void ReportIsolateFault(WebRequestServiceIsolate isolate, RuntimeError? error)
    {
        // Used when the fault carries no runtime error.
        var message = error?.DiagnosticMessage ?? "The Web request service isolate faulted.";
        ReportIsolateMessage(isolate, message);
        ReplaceIsolate(isolate);
    }

    internal void ReportIsolateMessage(WebRequestServiceIsolate isolate, string message)
    {
        // Sink exceptions are swallowed so reporting can never interrupt fault handling.
        try { _errorSink?.Invoke($"Web request service isolate {isolate.Epoch}: {message}"); } catch { }
    }

    internal void NotifyRequestActivity()
    {
        var callback = _onRequestActivity;
        if (callback is null)
            return;
        // Callback exceptions are swallowed so they cannot fail request admission or completion.
        try { callback(); } catch { }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Only the first call continues; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Cancelling first fires every linked request token and stops isolate replacement before
        // the pool is emptied.
        _stopping.Cancel();
        WebRequestServiceIsolate[] isolates;
        lock (_isolates)
        {
            isolates = [.. _isolates];
            _isolates.Clear();
        }
        // Isolates are disposed concurrently, and the method waits for all of them.
        await Task.WhenAll(isolates.Select(async isolate =>
        {
            await isolate.DisposeAsync().ConfigureAwait(false);
        })).ConfigureAwait(false);
        // The token source is disposed last, after every isolate has finished disposing.
        _stopping.Dispose();
    }
}
