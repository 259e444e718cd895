/*
 * Runs web requests on a pool of VM isolates, with a cap on requests in flight and a deadline for
 * each request. HandleAsync counts the request against the queue capacity and wraps it in a job.
 * The job's task completes either from the VM side or from a cancellation callback. Admit hands
 * the job to an isolate round-robin, and grows the pool or retires a faulted isolate when none
 * accepts. The isolate list is guarded by locking on itself, and disposal stops replacements
 * before tearing every isolate down.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Telsaren.Compiler.IL;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Loader;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.VM;
using Telsaren.VM.Debugging;

namespace Telsaren.Host.Web;

/// <summary>
/// Carries one request through an isolate; the service's in-flight slot stays taken until
/// CompleteFromVm runs, even when the deadline callback in HandleAsync has already completed the
/// task.
/// </summary>
internal sealed class WebRequestJob(
    WebRequestService service,
    WebRequestData data,
    CancellationToken clientAborted)
{
    private readonly WebRequestService _service = service;

    // Completion and admission may be released from different paths, so keep
    // the shared release idempotent.
    private int _released;

    public WebRequestData Data { get; } = data;

    public CancellationToken ClientAborted { get; } = clientAborted;

    public TaskCompletionSource<WebRequestOutcome> Completion { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// TrySetResult lets whichever of the VM result and the cancellation callback comes first win;
    /// the Interlocked exchange makes only the first call decrement the in-flight count, so a
    /// second completion cannot free a slot twice.
    /// </summary>
    public void CompleteFromVm(WebRequestOutcome outcome)
    {
        Completion.TrySetResult(outcome);

        if (Interlocked.Exchange(ref _released, 1) == 0)
        {
            _service.NotifyRequestActivity();
            _service.ReleaseAdmission();
        }
    }
}

public sealed class WebRequestService : IAsyncDisposable
{
    internal readonly WebApplicationImage _image;
    internal readonly string _handlerClassName;
    internal readonly WebRequestServicePolicy _policy;
    internal readonly WebVmScheduler _scheduler;
    internal readonly WebBlockingOperationScheduler? _blockingOperations;
    internal readonly RemoteDebugger? _debugController;
    internal readonly PluginHostGraph? _pluginGraph;
    internal readonly Action<string>? _outputSink;
    internal readonly Action<string>? _errorSink;
    internal readonly Action? _onRequestActivity;
    internal readonly CancellationTokenSource _stopping = new();
    private readonly List<WebRequestServiceIsolate> _isolates = [];
    /// <summary>
    /// Shared round-robin counter; it may wrap past int.MaxValue, which Admit handles by reading it
    /// as unsigned.
    /// </summary>
    private int _nextIsolate;
    private int _inFlight;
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

        for (var index = 0; index < policy.IsolateCount; index++)
        {
            _isolates.Add(CreateIsolate());
        }
    }

    public WebRequestServicePolicy Policy => _policy;

    public bool HasInFlightRequests => Volatile.Read(in _inFlight) != 0;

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
        // A deployment without a request handler is not an error: the caller gets null and no
        // service.
        if (!deployment.HasRequestHandler || deployment.RequestHandler is null)
        {
            return null;
        }

        ArgumentNullException.ThrowIfNull(image);
        return new WebRequestService(
            image,
            deployment.RequestHandler.HandlerClass,
            WebRequestServicePolicy.FromDeployment(deployment.RequestHandler),
            scheduler,
            blockingOperations,
            debugController,
            pluginGraph,
            outputSink,
            errorSink,
            onRequestActivity);
    }

    public async Task<WebRequestOutcome> HandleAsync(
        WebRequestData requestTemplate,
        CancellationToken requestAborted)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // Once stopping, new requests get the Deadline outcome without being counted or queued.
        if (_stopping.IsCancellationRequested)
        {
            return WebRequestOutcome.Deadline;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(requestAborted, _stopping.Token);
        // The deadline clock starts before the capacity check, so it covers time spent waiting for
        // an isolate as well as time spent running.
        linked.CancelAfter(_policy.RequestDeadline);

        // Increment first and undo on overflow, so concurrent callers never get more than
        // QueueCapacity requests admitted; with capacity 256, the 257th concurrent request gets
        // Saturated.
        if (Interlocked.Increment(ref _inFlight) > _policy.QueueCapacity)
        {
            Interlocked.Decrement(ref _inFlight);
            return WebRequestOutcome.Saturated;
        }

        NotifyRequestActivity();
        var job = new WebRequestJob(
            this,
            requestTemplate with { CancellationToken = linked.Token },
            requestAborted);
        // On deadline, shutdown or client abort, the caller's task completes at once, with
        // Disconnected only when the client's own token fired. Disposing the registration after
        // the await keeps it from firing for a finished request.
        using var deadline = linked.Token.Register(static state =>
        {
            var job = (WebRequestJob)state!;
            job.Completion.TrySetResult(job.ClientAborted.IsCancellationRequested
                ? WebRequestOutcome.Disconnected
                : WebRequestOutcome.Deadline);
        }, job);

        Admit(job);
        return await job.Completion.Task.ConfigureAwait(false);
    }

    internal void ReleaseAdmission() => Interlocked.Decrement(ref _inFlight);

    private void Admit(WebRequestJob job)
    {
        // Try the live isolates round-robin before replacing any isolate:
        // network/file operations can occupy an isolate without making the
        // HTTP service saturated. When no queue slot remains, add a fresh
        // isolate, retire the first faulted isolate, if any, then retry once.
        var snapshot = SnapshotIsolates();
        // Each isolate gets about two chances, because other callers advance the shared counter
        // between attempts and the picks need not cover every isolate.
        for (var attempts = 0; attempts < snapshot.Length * 2; attempts++)
        {
            if (snapshot.Length == 0)
            {
                break;
            }

            // Casting to uint keeps the index non-negative after the counter wraps to negative
            // values; with 3 isolates and a counter of 7, the index is 1.
            var index = (int)((uint)Interlocked.Increment(ref _nextIsolate) % (uint)snapshot.Length);
            if (snapshot[index].TryAdmit(job))
            {
                return;
            }
        }

        // While running, ReplaceIsolate always adds an isolate, so the retry sees at least one
        // fresh isolate; when stopping it adds nothing, and the retry uses the old set.
        ReplaceIsolate();
        snapshot = SnapshotIsolates();
        for (var index = 0; index < snapshot.Length; index++)
        {
            var selected = (int)((uint)Interlocked.Increment(ref _nextIsolate) % (uint)snapshot.Length);
            if (snapshot[selected].TryAdmit(job))
            {
                return;
            }
        }

        // When no isolate accepts, the job completes as HandlerError, and its slot is released
        // through CompleteFromVm.
        job.CompleteFromVm(WebRequestOutcome.HandlerError);
    }

    private WebRequestServiceIsolate[] SnapshotIsolates()
    {
        lock (_isolates)
        {
            // Copying under the lock lets callers iterate without holding it while faults or
            // disposal change the list.
            return [.. _isolates];
        }
    }

    private WebRequestServiceIsolate CreateIsolate()
    {
        var epoch = Interlocked.Increment(ref _isolateEpoch);
        return new WebRequestServiceIsolate(this, epoch);
    }

    private void ReplaceIsolate()
    {
        lock (_isolates)
        {
            if (_disposed != 0 || _stopping.IsCancellationRequested)
            {
                return;
            }

            var replacement = CreateIsolate();
            _isolates.Add(replacement);
            // The new isolate is added before the faulted one is removed, so the pool grows by one
            // when nothing is faulted. Only the first faulted isolate is retired per call, and its
            // disposal is not awaited.
            var faulted = _isolates.FirstOrDefault(static candidate => candidate.IsFaulted);
            if (faulted is not null)
            {
                _ = _isolates.Remove(faulted);
                _ = faulted.DisposeAsync();
            }
        }
    }

    internal void ReportIsolateFault(WebRequestServiceIsolate isolate, RuntimeError? error)
    {
        var message = error?.DiagnosticMessage
            ?? "The Web request service isolate faulted.";
        ReportIsolateMessage(isolate, message);
        ReplaceIsolate();
    }

    internal void ReportIsolateMessage(WebRequestServiceIsolate isolate, string message)
    {
        try
        {
            _errorSink?.Invoke($"Web request service isolate {isolate.Epoch}: {message}");
        }
        catch
        {
            // Isolate sink callbacks are diagnostic conveniences. They must not participate in VM scheduling.
        }
    }

    internal void NotifyRequestActivity()
    {
        var activity = _onRequestActivity;
        if (activity is null)
        {
            return;
        }

        try
        {
            activity();
        }
        catch
        {
            // A liveness callback must not strand an accepted request in the
            // service admission path. The activity is advisory.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first makes ReplaceIsolate refuse new isolates and fires every pending
        // request's linked token, so waiting callers complete before the isolates are torn down.
        _stopping.Cancel();
        WebRequestServiceIsolate[] snapshot;
        lock (_isolates)
        {
            snapshot = [.. _isolates];
            _isolates.Clear();
        }

        await Task.WhenAll(snapshot.Select(async isolate =>
        {
            await isolate.DisposeAsync().ConfigureAwait(false);
        })).ConfigureAwait(false);
        _stopping.Dispose();
    }
}
