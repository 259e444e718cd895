/*
 * Runs one web request-service VM as a schedulable isolate. Requests enter through TryAdmit into a
 * mailbox and an in-flight set. The scheduler then calls RunSchedulerTurn followed by
 * CompleteSchedulerTurn, which dispatch queued jobs into handler invocations, pump the VM and
 * request the next turn. Flags shared across threads (_scheduled, _faulted, _disposing, _disposed)
 * are read with Volatile and changed with Interlocked, and they decide whether work is admitted or
 * scheduled. A fault or a disposal drains both collections and completes their jobs. When a debug
 * controller exists, a channel-backed transport carries messages between the VM's remote debugger
 * and the worker debug router.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Telsaren.DebugProtocol;
using Telsaren.StdLib;
using Telsaren.StdLib.Web;
using Telsaren.Runtime.Loader;
using Telsaren.VM.Debugging;

namespace Telsaren.Host.Web;

/// <summary>
/// Owns one VM for its lifetime: a fault or a Stopped pump ends it for good, and the service
/// replaces it with a new epoch.
/// </summary>
internal sealed class WebRequestServiceIsolate : IWebVmSchedulerIsolate, IAsyncDisposable
{
    private readonly WebRequestService _service;
    private readonly Telsaren.VM.VM _vm;
    private readonly PluginVmRegistration _plugins;
    private readonly ConcurrentQueue<WebRequestJob> _mailbox = new();
    /// <summary>
    /// Keys are every job admitted and not yet completed, whether still queued or already
    /// dispatched; the byte value is unused, and TryRemove decides which path completes a job.
    /// </summary>
    private readonly ConcurrentDictionary<WebRequestJob, byte> _inFlight = new();
    /// <summary>
    /// Allows one scheduler turn or one teardown at a time; RunSchedulerTurn tries it without
    /// waiting and throws if it is already taken.
    /// </summary>
    private readonly SemaphoreSlim _turnSerial = new(1, 1);
    /// <summary>
    /// Set by the first final state, Stopped from a turn or Faulted from Fault;
    /// RunContinuationsAsynchronously keeps awaiters of Ended from running inline on the thread
    /// that ends the isolate.
    /// </summary>
    private readonly TaskCompletionSource<Telsaren.VM.HostedWebExecutionResult> _ended =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly WebRequestServiceDebugTransport? _debugTransport;
    private readonly RemoteDebugger? _debugger;
    private readonly string? _debugTargetId;
    /// <summary>
    /// 1 while a turn is requested or running; cleared by CompleteSchedulerTurn or a failed
    /// deferred schedule, so SignalReady asks the scheduler at most once per pending turn.
    /// </summary>
    private int _scheduled;
    private long _queuedAt;
    private int _definitionsLoaded;
    /// <summary>
    /// Counts dispatched handler invocations not yet completed; with a debugger attached, a turn
    /// dispatches only while it is zero.
    /// </summary>
    private int _activeInvocationCount;
    private int _faulted;
    private int _disposing;
    private int _disposed;
    private int _debugTargetRegistered;
    private readonly long _turnYieldAfterTicks;
    private long _turnStartedAt;

    public WebRequestServiceIsolate(WebRequestService service, int epoch)
    {
        _service = service;
        Epoch = epoch;
        // The yield budget is an eighth of the maximum turn duration, in Stopwatch ticks: a 2 s
        // maximum at a frequency of 10,000,000 gives 2,500,000 ticks, a quarter second.
        _turnYieldAfterTicks = (long)(service._scheduler.MaximumTurnDuration.TotalSeconds * Stopwatch.Frequency / 8);
        _vm = new Telsaren.VM.VM
        {
            CommandLineArgs = [],
            ResourceRootDirectory = null,
            BlockingOperationScheduler = service._blockingOperations,
        };
        service._image.ApplyMetadata(_vm);
        // A request-service isolate registers the Web profile (stdlib's answer, requests.md).
        StdLibRegistry.Register(_vm, StdLibProfile.Web);
        WebRequestRuntime.Register(_vm);
        WebApplicationSocketRuntime.Register(_vm);
        if (service._pluginGraph is { } plugins)
        {
            // A failed plugin registration faults the isolate during construction, with the
            // diagnostics joined by "; ", so TryAdmit refuses work from the start.
            _plugins = PluginHostLoader.TryRegister(_vm, plugins, false, out var pluginResult)!;
            if (_plugins is null)
                Fault(new Telsaren.VM.RuntimeError(
                    string.Join("; ", pluginResult.Diagnostics.Select(d => d.ToString())),
                    Telsaren.Compiler.SourceLocation.None));
        }
        // Work the VM reports on its own requests a turn the same way an admission does.
        _vm.HostedWebWorkAvailable = () => SignalReady();
        // The VM has no turn-yield hook (HostedWebTurnYieldRequested); the isolate yields between
        // dispatched requests (TurnYieldRequested in RunSchedulerTurn).
        if (service._debugController is not null)
        {
            _debugTargetId = DebugTargetIds.WebRequest(epoch);
            // Outgoing debugger messages are serialized and published as events of this isolate's
            // target id.
            _debugTransport = new WebRequestServiceDebugTransport(message =>
                service._debugController.WorkerDebugRouter.PublishTargetEvent(_debugTargetId,
                    DebugProtocolSerializer.SerializeMessage(message)));
            _debugger = new RemoteDebugger(_debugTransport);
            _vm.Debugger = _debugger;
        }
        else
        {
            // Output sinks are attached only when there is no debug controller.
            if (service._outputSink is not null)
                _vm.OnOutput += service._outputSink;
            if (service._errorSink is not null)
                _vm.OnErrorOutput += service._errorSink;
        }
    }

    public int Epoch { get; }
    public bool IsFaulted => Volatile.Read(ref _faulted) != 0;
    internal Task<Telsaren.VM.HostedWebExecutionResult> Ended => _ended.Task;
    /// <summary>
    /// Stamped by SignalReady when it asks for a turn.
    /// </summary>
    long IWebVmSchedulerIsolate.QueuedAtTimestamp => Volatile.Read(ref _queuedAt);
    bool IWebVmSchedulerIsolate.IsPausedForDebugging => _vm.IsPausedInDebugger;
    bool IWebVmSchedulerIsolate.RunSchedulerTurn(int maximumMailboxItems)
        => RunSchedulerTurn(maximumMailboxItems);
    void IWebVmSchedulerIsolate.CompleteSchedulerTurn() => CompleteSchedulerTurn();

    /// <summary>
    /// Scheduler failures fault the isolate; exceptions that are not runtime errors are wrapped
    /// with their message.
    /// </summary>
    void IWebVmSchedulerIsolate.FailScheduler(Exception error)
        => Fault(error as Telsaren.VM.RuntimeError
            ?? new Telsaren.VM.RuntimeError("Web request-service isolate failure: " + error.Message,
                Telsaren.Compiler.SourceLocation.None));

    void IWebVmSchedulerIsolate.RequestTurnTimeout(TimeSpan turnDuration)
    {
        // During disposal or service shutdown only the VM is stopped, and the final turn completes
        // the jobs as cancelled instead of faulting them.
        if (Volatile.Read(ref _disposing) != 0 || _service._stopping.IsCancellationRequested)
        {
            _vm.RequestStop();
            return;
        }

        List<WebRequestJob>? moved = null;
        // Queued jobs leave both collections before Fault runs, so its drain skips them and they
        // can be admitted elsewhere.
        while (_mailbox.TryDequeue(out var job))
        {
            _inFlight.TryRemove(job, out _);
            (moved ??= []).Add(job);
        }

        // What remains in _inFlight is the dispatched work, which Fault fails with HandlerError
        // and the error message lists.
        var rejected = _inFlight.Keys.Select(static job => job.Data).ToArray();
        Fault(CreateTurnTimeoutError(turnDuration, rejected, moved?.Count ?? 0));
        if (moved is null) return;

        // Retrying the material in another isolate is safe: these requests are
        // disjoint and this isolate has no handler turn remaining to use them.
        // Already in-flight work is not retried because VM state may have
        // changed before the runaway.
        foreach (var job in moved) _service.Admit(job);
    }

    /// <summary>
    /// Returns false only when this isolate can no longer take work, so the caller can try another;
    /// true means the job was queued or already completed.
    /// </summary>
    public bool TryAdmit(WebRequestJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (Volatile.Read(ref _faulted) != 0 || Volatile.Read(ref _disposing) != 0 ||
            Volatile.Read(ref _disposed) != 0 || _ended.Task.IsCompleted)
            return false;
        // Once the service is stopping, the job is completed as Deadline and still counts as
        // admitted.
        if (_service._stopping.IsCancellationRequested)
        {
            job.CompleteFromVm(WebRequestOutcome.Deadline);
            return true;
        }

        // The debug target is registered lazily, on the first admission.
        EnsureDebugTargetRegistered();
        // Added to _inFlight before the mailbox, so a drain running from here on finds the job in
        // at least one collection.
        _inFlight.TryAdd(job, 0);
        _mailbox.Enqueue(job);
        // A fault or final turn that drained the collections before the add cannot see this job,
        // so it is completed here unless a drain already removed it.
        if ((Volatile.Read(ref _faulted) != 0 || Volatile.Read(ref _disposing) != 0) &&
            _inFlight.TryRemove(job, out _))
            job.CompleteFromVm(IsFaulted ? WebRequestOutcome.HandlerError : ClassifyCancellation(job));
        // Signalled after the enqueue, so the requested turn finds the job.
        SignalReady();
        return true;
    }

    /// <summary>
    /// Registers this isolate with the worker debug router once; the Exchange lets only one of
    /// several concurrent first admissions register. Payloads the router returns as a backlog are
    /// replayed into the transport.
    /// </summary>
    private void EnsureDebugTargetRegistered()
    {
        if (_debugTargetId is null || Volatile.Read(ref _debugTargetRegistered) != 0) return;
        if (Interlocked.Exchange(ref _debugTargetRegistered, 1) != 0) return;
        var backlog = _service._debugController!.WorkerDebugRouter.RegisterTarget(
            new Telsaren.WorkerProtocol.WorkerDebugTarget(_debugTargetId, "web-request-service",
                $"HTTP Request Handler {Epoch}", Environment.ProcessId),
            payload => _debugTransport!.Enqueue(DebugProtocolSerializer.DeserializeMessage(payload)));
        foreach (var payload in backlog)
            _debugTransport!.Enqueue(DebugProtocolSerializer.DeserializeMessage(payload));
    }

    /// <summary>
    /// Runs one turn: a disposing isolate only finishes its jobs; otherwise definitions load on the
    /// first turn, up to maximumMailboxItems jobs are dispatched and the VM is pumped. Returns true
    /// when the isolate is faulted.
    /// </summary>
    private bool RunSchedulerTurn(int maximumMailboxItems)
    {
        if (!_turnSerial.Wait(0))
            throw new InvalidOperationException(
                "A Web request-service isolate cannot execute two scheduler turns concurrently.");
        try
        {
            // The turn's start time feeds TurnYieldRequested.
            Volatile.Write(ref _turnStartedAt, Stopwatch.GetTimestamp());
            // This is disposal's final turn. It ends the isolate as Stopped and completes every
            // remaining job as Disconnected or Deadline, without running the VM.
            if (Volatile.Read(ref _disposing) != 0)
            {
                var ended = new Telsaren.VM.HostedWebExecutionResult(
                    Telsaren.VM.HostedWebExecutionState.Stopped, null);
                _ended.TrySetResult(ended);
                foreach (var job in _inFlight.Keys)
                    CompleteJob(job, ClassifyCancellation(job));
                while (_mailbox.TryDequeue(out var job))
                    job.CompleteFromVm(ClassifyCancellation(job));
                return false;
            }

            // Only the first turn runs the isolate function to load definitions and starts the
            // handler service; a failure in either faults the isolate and ends the turn.
            if (Interlocked.CompareExchange(ref _definitionsLoaded, 1, 0) == 0)
            {
                var result = _vm.Execute(
                    new Telsaren.VM.TelsarenClosure(_service._image.CreateIsolateFunction()),
                    Telsaren.VM.VMExecutionEntryPoint.Script);
                if (result != Telsaren.VM.InterpretResult.Ok)
                {
                    _service.ReportIsolateMessage(this, $"definition load returned {result}");
                    Fault(_vm.LastError);
                    return true;
                }
                var start = _vm.StartHostedWebRequestService(_service._handlerClassName);
                if (start.State == Telsaren.VM.HostedWebExecutionState.Faulted)
                {
                    Fault(start.Error);
                    return true;
                }
            }

            // With a debugger attached, the loop stops while an invocation is active, so handlers
            // run one at a time. Cancelled jobs are completed without dispatch and don't count
            // toward the limit.
            var dispatched = 0;
            while (dispatched < maximumMailboxItems &&
                   (_debugger is null || Volatile.Read(ref _activeInvocationCount) == 0) &&
                   !IsFaulted && _mailbox.TryDequeue(out var job))
            {
                if (job.Data.CancellationToken.IsCancellationRequested)
                {
                    CompleteJob(job, ClassifyCancellation(job));
                    continue;
                }
                BeginInvocation(job);
                dispatched++;
                // Checked after each dispatch, so a turn with queued work dispatches at least one
                // job even past the budget.
                if (TurnYieldRequested()) break;
            }

            // Pumping runs the VM's pending hosted work, including invocations just begun; Stopped
            // ends the isolate and completes all remaining jobs as cancelled.
            var execution = _vm.PumpHostedWebApplication();
            if (execution.State == Telsaren.VM.HostedWebExecutionState.Faulted)
            {
                Fault(execution.Error);
                return true;
            }
            if (execution.State == Telsaren.VM.HostedWebExecutionState.Stopped)
            {
                _ended.TrySetResult(execution);
                foreach (var job in _inFlight.Keys)
                    CompleteJob(job, ClassifyCancellation(job));
                while (_mailbox.TryDequeue(out var job))
                    job.CompleteFromVm(ClassifyCancellation(job));
            }
            return IsFaulted;
        }
        catch (Exception ex)
        {
            // Any exception from the turn faults the isolate instead of reaching the scheduler.
            Fault(ex as Telsaren.VM.RuntimeError ?? new Telsaren.VM.RuntimeError(
                "Web request-service isolate failure: " + ex.Message,
                Telsaren.Compiler.SourceLocation.None));
            return true;
        }
        finally
        {
            // Released on every path, so a later turn or DisposeAsync can acquire it.
            _turnSerial.Release();
        }
    }

    /// <summary>
    /// Starts a handler invocation without waiting for it; the VM reports the end through the
    /// callback to CompleteInvocation.
    /// </summary>
    private void BeginInvocation(WebRequestJob job)
    {
        try
        {
            // Counted before anything can throw; the catch decrements it again so a failed start
            // does not leave the debugger gate in the dispatch loop closed.
            Interlocked.Increment(ref _activeInvocationCount);
            _debugger?.BeginWorkerInvocation();
            // Cancelling the request calls the debugger's release for a pause held during host
            // cancellation.
            if (_debugger is not null)
                job.Data.CancellationToken.Register(_debugger.ReleasePauseForHostCancellation);
            // A socket job passes a socket value to the handler, an HTTP job a request value.
            Telsaren.VM.Value request = job.Socket is null
                ? WebRequestRuntime.CreateRequestValue(_vm, job.Data)
                : WebApplicationSocketRuntime.CreateValue(_vm, job.Socket);
            var receiver = _vm.CreateWebRequestHandlerInstance(_service._handlerClassName);
            _vm.BeginInvokeEventForHostedWeb(receiver, "WebRequestHandler", job.EventName, [request],
                (result, error, cancelled) => CompleteInvocation(job, result, error, cancelled),
                job.Data.CancellationToken);
        }
        catch (Exception ex)
        {
            _service.ReportIsolateMessage(this,
                $"dispatch-start failure: {ex.GetType().Name}: {ex.Message} at {ex.StackTrace}");
            Interlocked.Decrement(ref _activeInvocationCount);
            CompleteJob(job, WebRequestOutcome.HandlerError);
        }
    }

    /// <summary>
    /// Maps the handler's end to an outcome. The checks run in order, so a faulted isolate wins
    /// over an error, and an error wins over cancellation.
    /// </summary>
    private void CompleteInvocation(
        WebRequestJob job,
        Telsaren.VM.Value result,
        Telsaren.VM.RuntimeError? error,
        bool cancelled)
    {
        WebRequestOutcome outcome;
        try
        {
            if (IsFaulted)
                outcome = WebRequestOutcome.HandlerError;
            else if (error is not null)
            {
                ReportCompletionError(error.DiagnosticMessage);
                outcome = WebRequestOutcome.HandlerError;
            }
            else if (cancelled)
                outcome = ClassifyCancellation(job);
            else if (job.EventName == "AuthorizeWebSocket")
            {
                // AuthorizeWebSocket accepts by returning a non-blank string of at most 256
                // characters, which becomes the socket identity; a 300-character string, a blank
                // one or a non-string leaves it Unhandled.
                string? identity = result.IsString ? result.AsString : null;
                outcome = identity is { Length: <= 256 } &&
                          !string.IsNullOrWhiteSpace(identity)
                    ? new WebRequestOutcome(
                        WebRequestOutcomeKind.Response,
                        null) { SocketIdentity = identity }
                    : WebRequestOutcome.Unhandled;
            }
            else if (job.Socket is not null)
                outcome = WebRequestOutcome.Unhandled;
            else
            {
                // A body whose Content.Length exceeds MaximumResponseBytes is reported and turned
                // into HandlerError instead of being returned.
                var response = WebRequestRuntime.TryExtractResponse(_vm, result);
                if (response is null)
                    outcome = WebRequestOutcome.Unhandled;
                else if (response.Content.Length > _service._policy.MaximumResponseBytes)
                {
                    _service.ReportIsolateMessage(this,
                        "Discarded a WebResponse body that exceeded the configured response limit.");
                    outcome = WebRequestOutcome.HandlerError;
                }
                else outcome = WebRequestOutcome.FromResponse(response);
            }
        }
        catch (Telsaren.VM.RuntimeError ex)
        {
            outcome = WebRequestOutcome.HandlerError;
            ReportCompletionError(ex.DiagnosticMessage);
        }
        catch (Exception ex)
        {
            outcome = WebRequestOutcome.HandlerError;
            ReportCompletionError(ex.Message);
        }

        // Decremented only once the outcome is settled, including after a caught exception.
        Interlocked.Decrement(ref _activeInvocationCount);
        CompleteJob(job, outcome);
    }

    private void ReportCompletionError(string message)
    {
        // Errors that follow a stop request are not reported.
        if (!_vm.IsStopRequested) _service.ReportIsolateMessage(this, message);
    }

    /// <summary>
    /// True once the current turn has run longer than the budget set in the constructor.
    /// </summary>
    private bool TurnYieldRequested()
        => Stopwatch.GetTimestamp() - Volatile.Read(ref _turnStartedAt) > _turnYieldAfterTicks;

    /// <summary>
    /// Builds the fault message. With 10 requests in flight, the first 8 are listed as method and
    /// path, followed by ", …" under "10 requests were in flight and failed". Three moved jobs add
    /// " 3 queued requests were moved to another isolate."
    /// </summary>
    private Telsaren.VM.RuntimeError CreateTurnTimeoutError(
        TimeSpan turnDuration,
        WebRequestData[] inFlight,
        int movedCount)
    {
        string rejected;
        if (inFlight.Length == 0)
        {
            rejected = "No request was in flight.";
        }
        else
        {
            var shown = string.Join(", ", inFlight.Take(8).Select(DescribeRequest));
            if (inFlight.Length > 8)
                shown += ", …";
            rejected = inFlight.Length == 1
                ? $"1 request was in flight and failed: {shown}."
                : $"{inFlight.Length} requests were in flight and failed: {shown}.";
        }

        var moved = movedCount switch
        {
            0 => "",
            1 => " 1 queued request was moved to another isolate.",
            _ => $" {movedCount} queued requests were moved to another isolate.",
        };

        return new Telsaren.VM.RuntimeError(
            $"A scheduler turn ran for {WebVmScheduler.DescribeDuration(turnDuration)} and exceeded the " +
            $"{WebVmScheduler.DescribeDuration(_service._scheduler.MaximumTurnDuration)} maximum turn duration, " +
            $"so the isolate was stopped and replaced. {rejected}{moved}",
            Telsaren.Compiler.SourceLocation.None);
    }

    private static string DescribeRequest(WebRequestData request)
    {
        // Paths longer than 256 characters are cut to 256 and marked with an ellipsis.
        var path = request.Path.Length <= 256
            ? request.Path
            : request.Path[..256] + "…";
        return request.Method + " " + path;
    }

    /// <summary>
    /// A client abort is checked first; any other cancellation counts as a deadline.
    /// </summary>
    private static WebRequestOutcome ClassifyCancellation(WebRequestJob job)
        => job.ClientAborted.IsCancellationRequested
            ? WebRequestOutcome.Disconnected
            : WebRequestOutcome.Deadline;

    private void CompleteJob(WebRequestJob job, WebRequestOutcome outcome)
    {
        _inFlight.TryRemove(job, out _);
        job.CompleteFromVm(outcome);
    }

    /// <summary>
    /// Clears the scheduled flag, then requests another turn if jobs are queued or the VM reports
    /// pending work; a faulted or disposed isolate is not rescheduled.
    /// </summary>
    private void CompleteSchedulerTurn()
    {
        Volatile.Write(ref _scheduled, 0);
        if (Volatile.Read(ref _disposing) != 0)
        {
            // A disposal that arrived during this turn still needs its final turn.
            SignalReady();
            return;
        }
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _faulted) != 0) return;
        if (!_mailbox.IsEmpty || _vm.HasHostedWebWork) SignalReady();
    }

    private void Fault(Telsaren.VM.RuntimeError error)
    {
        // Only the first call acts. It ends the isolate as Faulted, stops the debugger, VM and
        // plugins, fails every tracked job with HandlerError and reports the fault to the service.
        if (Interlocked.Exchange(ref _faulted, 1) != 0) return;
        var result = new Telsaren.VM.HostedWebExecutionResult(
            Telsaren.VM.HostedWebExecutionState.Faulted, error);
        _ended.TrySetResult(result);
        _debugger?.RequestStop();
        _vm.RequestStop();
        _plugins?.Shutdown();
        foreach (var job in _inFlight.Keys)
        {
            _inFlight.TryRemove(job, out _);
            job.CompleteFromVm(WebRequestOutcome.HandlerError);
        }
        while (_mailbox.TryDequeue(out var job))
            job.CompleteFromVm(WebRequestOutcome.HandlerError);
        _service.ReportIsolateFault(this, error);
    }

    /// <summary>
    /// Returns false when no turn can follow: disposed, faulted, or disposing with the isolate
    /// already ended. True means a schedule was started or was already pending.
    /// </summary>
    private bool SignalReady()
    {
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _faulted) != 0)
            return false;
        if (Interlocked.CompareExchange(ref _scheduled, 1, 0) != 0) return true;
        if (Volatile.Read(ref _disposing) != 0 && _ended.Task.IsCompleted)
        {
            Volatile.Write(ref _scheduled, 0);
            return false;
        }
        // Stamped before TrySchedule, so the scheduler can tell how long the isolate has waited.
        Volatile.Write(ref _queuedAt, Stopwatch.GetTimestamp());
        // When the scheduler cannot take the isolate now, scheduling continues asynchronously and
        // the flag stays set in the meantime.
        if (!_service._scheduler.TrySchedule(this))
            _ = CompleteDeferredScheduleAsync();
        return true;
    }

    private async Task CompleteDeferredScheduleAsync()
    {
        // If the wait fails, the flag is cleared so a later signal can try again.
        if (!await _service._scheduler.ScheduleWhenAvailableAsync(this).ConfigureAwait(false))
            Volatile.Write(ref _scheduled, 0);
    }

    /// <summary>
    /// Stops the VM, requests a final turn to finish pending jobs, waits for the isolate to end,
    /// then tears down under the turn semaphore. Only the first call acts.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposing, 1) != 0) return;
        _debugger?.RequestStop();
        // Detached first, so VM-side work no longer triggers turns once disposal has begun.
        _vm.HostedWebWorkAvailable = null;
        _vm.RequestStop();
        SignalReady();
        if (!_ended.Task.IsCompleted)
        {
            // Waits at most 5 s, then goes on to the teardown below.
            try { await _ended.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                // A pathological native operation must not hold the edge shutdown
                // path forever.
            }
        }

        try
        {
            // Holding the turn semaphore keeps teardown from overlapping a running turn. At service
            // shutdown it is waited for at most 5 s: a turn still running then keeps the VM and
            // releases the semaphore later, so teardown is skipped and the semaphore left undisposed.
            if (!await _turnSerial.WaitAsync(_service._stopping.IsCancellationRequested
                    ? TimeSpan.FromSeconds(5) : Timeout.InfiniteTimeSpan).ConfigureAwait(false))
                return;
            try
            {
                _vm.HostedWebWorkAvailable = null;
                if (_debugTargetId is not null)
                    _service._debugController?.WorkerDebugRouter.UnregisterTarget(_debugTargetId);
                _debugger?.Dispose();
                _debugTransport?.Dispose();
                _plugins?.Shutdown();
                _vm.Reset();
                // Set only after teardown; from then on SignalReady refuses and
                // CompleteSchedulerTurn does nothing.
                Volatile.Write(ref _disposed, 1);
            }
            finally
            {
                _turnSerial.Release();
            }
        }
        catch { }
        // Reached after teardown or a swallowed exception; the early return on a timed-out wait
        // skips it.
        _turnSerial.Dispose();
    }
}

/// <summary>
/// Bridges the remote debugger and the worker debug router. Router payloads are queued into an
/// unbounded channel with a single reader, and outgoing messages go straight to the callback.
/// </summary>
internal sealed class WebRequestServiceDebugTransport : Telsaren.DebugProtocol.IDebugMessageTransport, IDisposable
{
    private readonly Action<Telsaren.DebugProtocol.DebugMessage> _outgoing;
    private readonly Channel<Telsaren.DebugProtocol.DebugMessage> _incoming;
    private int _connected;

    public WebRequestServiceDebugTransport(Action<Telsaren.DebugProtocol.DebugMessage> outgoing)
    {
        _outgoing = outgoing;
        _incoming = Channel.CreateUnbounded<Telsaren.DebugProtocol.DebugMessage>(
            new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
            });
        _connected = 1;
    }

    public bool IsConnected => Volatile.Read(ref _connected) != 0;

    /// <summary>
    /// Messages arriving after Dispose are dropped.
    /// </summary>
    public void Enqueue(Telsaren.DebugProtocol.DebugMessage message)
    {
        if (IsConnected) _incoming.Writer.TryWrite(message);
    }

    /// <summary>
    /// Blocks the calling thread until a message arrives. After Dispose, messages already queued
    /// are still returned, then null.
    /// </summary>
    public Telsaren.DebugProtocol.DebugMessage ReadMessage()
    {
        try { return _incoming.Reader.ReadAsync().AsTask().GetAwaiter().GetResult(); }
        catch (ChannelClosedException) { return null!; }
    }

    public void WriteMessage(Telsaren.DebugProtocol.DebugMessage message)
    {
        // Throws EndOfStreamException once the transport is disposed.
        if (!IsConnected) throw new EndOfStreamException("The Web request debugger transport is closed.");
        _outgoing(message);
    }

    public void Dispose()
    {
        // Only the first call acts; completing the writer ends ReadMessage's wait.
        if (Interlocked.Exchange(ref _connected, 0) == 0) return;
        _incoming.Writer.TryComplete();
    }
}
