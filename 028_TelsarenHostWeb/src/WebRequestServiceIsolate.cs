/*
 * Runs one request-service epoch in its own VM, taking request jobs through a mailbox and
 * executing them only during scheduler turns. TryAdmit queues a job and calls SignalReady, which
 * sets the _scheduled flag so the isolate is handed to the scheduler at most once at a time. The
 * scheduler then calls RunSchedulerTurn and afterwards CompleteSchedulerTurn, which clears that
 * flag and signals again while work remains. The first turn loads definitions and starts the
 * service; later turns start queued invocations and pump the VM. VM callbacks map each finished
 * invocation to an outcome. Fault, termination and DisposeAsync all finish outstanding jobs and
 * settle the Ended task.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Loader;
using Telsaren.StdLib;
using Telsaren.StdLib.Web;
using Telsaren.VM;
using Telsaren.VM.Debugging;
using Telsaren.WorkerProtocol;
using RuntimeFaultLocation = Telsaren.Compiler.SourceLocation;
using TelsarenRuntimeError = Telsaren.VM.RuntimeError;
using TelsarenValue = Telsaren.VM.Value;

namespace Telsaren.Host.Web;

internal sealed class WebRequestServiceIsolate : IWebVmSchedulerIsolate, IAsyncDisposable
{
    private readonly WebRequestService _service;
    private readonly VM.VM _vm;
    private readonly PluginVmRegistration? _plugins;
    private readonly ConcurrentQueue<WebRequestJob> _mailbox = new();
    /// <summary>
    /// Holds every admitted job until it is completed, so termination, fault and disposal can
    /// finish all outstanding jobs; only the keys are read.
    /// </summary>
    private readonly ConcurrentDictionary<WebRequestJob, byte> _inFlight = new();
    /// <summary>
    /// Single permit: RunSchedulerTurn takes it without waiting and throws if a turn is already
    /// running, and DisposeAsync takes it so teardown cannot overlap a turn.
    /// </summary>
    private readonly SemaphoreSlim _turnSerial = new(1, 1);
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Ended does not run inline inside Fault or
    /// inside a turn that still holds the turn lock.
    /// </summary>
    private readonly TaskCompletionSource<HostedWebExecutionResult> _ended =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly WebRequestServiceDebugTransport? _debugTransport;
    private readonly RemoteDebugger? _debugger;
    private readonly string? _debugTargetId;
    /// <summary>
    /// Set to 1 by SignalReady while the isolate is queued with or running in the scheduler, and
    /// cleared by CompleteSchedulerTurn or a failed deferred schedule.
    /// </summary>
    private int _scheduled;
    /// <summary>
    /// Stopwatch timestamp of the latest schedule request, which the scheduler reads through
    /// QueuedAtTimestamp.
    /// </summary>
    private long _queuedAt;
    private int _definitionsLoaded;
    /// <summary>
    /// Counts invocations that have started but not completed; while a debugger is attached, no new
    /// job is dequeued unless it is zero.
    /// </summary>
    private int _activeInvocationCount;
    private int _faulted;
    private int _disposing;
    private int _disposed;
    private int _debugTargetRegistered;

    /// <summary>
    /// Builds the VM with the Web standard-library profile and the request runtime. If plugin
    /// registration fails, the isolate is faulted at once, so TryAdmit will reject every job. The
    /// output and error sinks are attached only when the service has no debug controller.
    /// </summary>
    public WebRequestServiceIsolate(WebRequestService service, int epoch)
    {
        _service = service;
        Epoch = epoch;
        _vm = new VM.VM
        {
            CommandLineArgs = [],
            ResourceRootDirectory = null,
            BlockingOperationScheduler = service._blockingOperations
        };
        service._image.ApplyMetadata(_vm);
        StdLibRegistry.Register(_vm, StdLibProfile.Web);
        WebRequestRuntime.Register(_vm);
        PluginHostGraph? plugins = service._pluginGraph;
        if (plugins is not null)
        {
            PluginHostLoadResult result;
            _plugins = PluginHostLoader.TryRegister(_vm, plugins, instantiate:false, out result);
            if (_plugins is null)
            {
                // All plugin diagnostics are joined with "; " into a single runtime error.
                Fault(new TelsarenRuntimeError(
                    string.Join("; ",
                        result.Diagnostics.Select(static diagnostic => diagnostic.ToString())),
                    RuntimeFaultLocation.None));
            }
        }

        // Any hosted work the VM reports becomes a request for another scheduler turn.
        _vm.HostedWebWorkAvailable = () => SignalReady();
        if (service._debugController is not null)
        {
            _debugTargetId = DebugTargetIds.WebRequest(epoch);
            // Each outgoing debug message is serialized and published under this epoch's target
            // id.
            _debugTransport = new WebRequestServiceDebugTransport(message =>
                service._debugController.WorkerDebugRouter.PublishTargetEvent(
                    _debugTargetId,
                    DebugProtocolSerializer.SerializeMessage(message)));
            _debugger = new RemoteDebugger(_debugTransport, runToCompletion: true);
            _vm.Debugger = _debugger;
        }
        else
        {
            if (service._outputSink is not null)
            {
                _vm.OnOutput += service._outputSink;
            }
            if (service._errorSink is not null)
            {
                _vm.OnErrorOutput += service._errorSink;
            }
        }
    }

    public int Epoch { get; }

    public bool IsFaulted => Volatile.Read(ref _faulted) != 0;

    internal Task<HostedWebExecutionResult> Ended => _ended.Task;

    long IWebVmSchedulerIsolate.QueuedAtTimestamp => Volatile.Read(ref _queuedAt);

    bool IWebVmSchedulerIsolate.IsPausedForDebugging => _vm.IsPausedInDebugger;

    bool IWebVmSchedulerIsolate.RunSchedulerTurn(int maximumMailboxItems) =>
        RunSchedulerTurn(maximumMailboxItems);

    void IWebVmSchedulerIsolate.CompleteSchedulerTurn() => CompleteSchedulerTurn();

    /// <summary>
    /// Exceptions that are not runtime errors are wrapped, so Fault always receives a runtime
    /// error.
    /// </summary>
    void IWebVmSchedulerIsolate.FailScheduler(Exception error) =>
        Fault(error as TelsarenRuntimeError ??
              new TelsarenRuntimeError(
                  $"Web request-service isolate failure: {error.Message}",
                  RuntimeFaultLocation.None));

    void IWebVmSchedulerIsolate.RequestTurnTimeout() => _vm.RequestStop();

    /// <summary>
    /// Returns false, leaving the job untouched, once the isolate is faulted, disposing, disposed
    /// or ended. While the service is stopping, the job is completed as Deadline and true is
    /// returned, because the job has been dealt with. Otherwise the job is recorded in _inFlight
    /// before it is enqueued, so a concurrent drain cannot miss it.
    /// </summary>
    public bool TryAdmit(WebRequestJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (Volatile.Read(ref _faulted) != 0 || Volatile.Read(ref _disposing) != 0 ||
            Volatile.Read(ref _disposed) != 0 || _ended.Task.IsCompleted)
        {
            return false;
        }
        if (_service._stopping.IsCancellationRequested)
        {
            job.CompleteFromVm(WebRequestOutcome.Deadline);
            return true;
        }
        // The debug target is registered on the first admitted job, not in the constructor.
        EnsureDebugTargetRegistered();
        _inFlight.TryAdd(job, 0);
        _mailbox.Enqueue(job);
        SignalReady();
        return true;
    }

    /// <summary>
    /// The volatile read is a cheap early exit; the Interlocked.Exchange lets exactly one caller do
    /// the registration. Payloads the router buffered before the target existed are replayed into
    /// the transport once registration returns.
    /// </summary>
    private void EnsureDebugTargetRegistered()
    {
        if (_debugTargetId is null || Volatile.Read(ref _debugTargetRegistered) != 0)
        {
            return;
        }
        if (Interlocked.Exchange(ref _debugTargetRegistered, 1) != 0)
        {
            return;
        }
        byte[][] buffered = _service._debugController!.WorkerDebugRouter.RegisterTarget(
            new WorkerDebugTarget(
                _debugTargetId,
                "web-request-service",
                $"HTTP Request Handler {Epoch}",
                Environment.ProcessId),
            payload => _debugTransport!.Enqueue(
                DebugProtocolSerializer.DeserializeMessage(payload)));
        foreach (byte[] payload in buffered)
        {
            _debugTransport!.Enqueue(DebugProtocolSerializer.DeserializeMessage(payload));
        }
    }

    /// <summary>
    /// Returns true only when this turn faulted the isolate. Disposal drains and normal termination
    /// both return false.
    /// </summary>
    private bool RunSchedulerTurn(int maximumMailboxItems)
    {
        if (!_turnSerial.Wait(0))
        {
            throw new InvalidOperationException(
                "A Web request-service isolate cannot execute two scheduler turns concurrently.");
        }
        try
        {
            // Disposing: Ended becomes Terminated and every admitted or queued job is completed
            // with its cancellation classification, not run.
            if (Volatile.Read(ref _disposing) != 0)
            {
                HostedWebExecutionResult terminal = new(HostedWebExecutionState.Terminated);
                _ended.TrySetResult(terminal);
                foreach (WebRequestJob job in _inFlight.Keys)
                {
                    CompleteJob(job, ClassifyCancellation(job));
                }
                while (_mailbox.TryDequeue(out WebRequestJob? job))
                {
                    job.CompleteFromVm(ClassifyCancellation(job));
                }
                return false;
            }

            // The exchange makes definition loading and service start happen on the first turn
            // only. If either step fails, Fault stops all further turns, so the flag staying set
            // does no harm.
            if (Interlocked.CompareExchange(ref _definitionsLoaded, 1, 0) == 0)
            {
                InterpretResult load = _vm.Execute(
                    new TelsarenClosure(_service._image.CreateIsolateFunction()),
                    VMExecutionEntryPoint.IsolateEntry);
                if (load != InterpretResult.Ok)
                {
                    _service.ReportIsolateMessage(this, $"definition load returned {load}");
                    Fault(_vm.LastError);
                    return true;
                }
                HostedWebExecutionResult started =
                    _vm.StartHostedWebRequestService(_service._handlerClassName);
                if (started.State == HostedWebExecutionState.Faulted)
                {
                    Fault(started.Error);
                    return true;
                }
            }

            // Starts at most maximumMailboxItems jobs per turn. For example, with a limit of 4 and
            // 6 queued jobs and no debugger, 4 start and CompleteSchedulerTurn reschedules for the
            // other 2. Already-cancelled jobs are completed without counting toward the limit.
            // With a debugger, BeginInvocation raises the active count, so at most one job starts
            // per turn, and only when none is running.
            int processed = 0;
            while (processed < maximumMailboxItems &&
                   (_debugger is null || Volatile.Read(ref _activeInvocationCount) == 0) &&
                   _mailbox.TryDequeue(out WebRequestJob? job))
            {
                if (job.Data.CancellationToken.IsCancellationRequested)
                {
                    CompleteJob(job, ClassifyCancellation(job));
                    continue;
                }
                BeginInvocation(job);
                processed++;
            }

            // The pump runs even when no job was dequeued, so invocations that are already running
            // keep advancing.
            HostedWebExecutionResult pump = _vm.PumpHostedWebApplication();
            if (pump.State == HostedWebExecutionState.Faulted)
            {
                Fault(pump.Error);
                return true;
            }
            // Termination stores the pump result as the final result and completes every remaining
            // job instead of leaving it pending.
            if (pump.State == HostedWebExecutionState.Terminated)
            {
                _ended.TrySetResult(pump);
                foreach (WebRequestJob job in _inFlight.Keys)
                {
                    CompleteJob(job, ClassifyCancellation(job));
                }
                while (_mailbox.TryDequeue(out WebRequestJob? job))
                {
                    CompleteJob(job, ClassifyCancellation(job));
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            Fault(ex as TelsarenRuntimeError ??
                  new TelsarenRuntimeError(
                      $"Web request-service isolate failure: {ex.Message}",
                      RuntimeFaultLocation.None));
            return true;
        }
        finally
        {
            _turnSerial.Release();
        }
    }

    /// <summary>
    /// The count is raised before dispatch so the debugger gate in RunSchedulerTurn sees the new
    /// invocation at once. If dispatch throws, the count is lowered again and the job ends as
    /// HandlerError. Under a debugger, cancelling the job's token also releases a debugger pause,
    /// so a paused request can still end through cancellation.
    /// </summary>
    private void BeginInvocation(WebRequestJob job)
    {
        try
        {
            Interlocked.Increment(ref _activeInvocationCount);
            _debugger?.BeginWorkerInvocation();
            if (_debugger is not null)
            {
                job.Data.CancellationToken.Register(_debugger.ReleasePauseForHostCancellation);
            }

            TelsarenValue requestValue = WebRequestRuntime.CreateRequestValue(_vm, job.Data);
            TelsarenValue handler = _vm.CreateWebRequestHandlerInstance(_service._handlerClassName);
            // The VM calls CompleteInvocation later, with a result, an error or a cancellation
            // flag.
            _vm.BeginInvokeEventForHostedWeb(
                handler,
                "WebRequestHandler",
                "RequestReceived",
                [requestValue],
                (result, error, cancelled) => CompleteInvocation(job, result, error, cancelled),
                job.Data.CancellationToken);
        }
        catch (Exception ex)
        {
            _service.ReportIsolateMessage(
                this,
                $"dispatch-start failure: {ex.GetType().Name}: {ex.Message} at {ex.StackTrace}");
            Interlocked.Decrement(ref _activeInvocationCount);
            CompleteJob(job, WebRequestOutcome.HandlerError);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: a runtime error, then cancellation, then a missing response
    /// (Unhandled), then an oversized body, and finally a normal response. The active count is
    /// lowered after classification even when classification throws, so the debugger gate reopens.
    /// </summary>
    private void CompleteInvocation(
        WebRequestJob job,
        TelsarenValue result,
        TelsarenRuntimeError? error,
        bool cancelled)
    {
        WebRequestOutcome outcome;
        try
        {
            if (error is not null)
            {
                _service.ReportIsolateMessage(this, error.DiagnosticMessage);
                outcome = WebRequestOutcome.HandlerError;
            }
            else if (cancelled)
            {
                outcome = ClassifyCancellation(job);
            }
            else if (WebRequestRuntime.TryExtractResponse(_vm, result) is not
                     { } response)
            {
                outcome = WebRequestOutcome.Unhandled;
            }
            else if (response.Content.Length > _service._policy.MaximumResponseBytes)
            {
                _service.ReportIsolateMessage(
                    this,
                    "Discarded a WebResponse body that exceeded the configured response limit.");
                outcome = WebRequestOutcome.HandlerError;
            }
            else
            {
                outcome = WebRequestOutcome.FromResponse(response);
            }
        }
        catch (TelsarenRuntimeError ex)
        {
            outcome = WebRequestOutcome.HandlerError;
            _service.ReportIsolateMessage(this, ex.DiagnosticMessage);
        }
        catch (Exception ex)
        {
            outcome = WebRequestOutcome.HandlerError;
            _service.ReportIsolateMessage(this, ex.Message);
        }
        Interlocked.Decrement(ref _activeInvocationCount);
        CompleteJob(job, outcome);
    }

    /// <summary>
    /// A client abort counts as Disconnected; any other cancellation counts as Deadline.
    /// </summary>
    private static WebRequestOutcome ClassifyCancellation(WebRequestJob job) =>
        job.ClientAborted.IsCancellationRequested
            ? WebRequestOutcome.Disconnected
            : WebRequestOutcome.Deadline;

    private void CompleteJob(WebRequestJob job, WebRequestOutcome outcome)
    {
        _inFlight.TryRemove(job, out _);
        job.CompleteFromVm(outcome);
    }

    /// <summary>
    /// The flag is cleared first, so a SignalReady that races with the end of the turn can schedule
    /// again. Another turn is requested while disposing (to run the drain), while the mailbox is
    /// not empty, or while the VM still reports hosted work.
    /// </summary>
    private void CompleteSchedulerTurn()
    {
        Volatile.Write(ref _scheduled, 0);
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _faulted) != 0)
        {
            return;
        }
        if (Volatile.Read(ref _disposing) != 0 || !_mailbox.IsEmpty || _vm.HasHostedWebWork)
        {
            SignalReady();
        }
    }

    /// <summary>
    /// The exchange makes only the first fault take effect. Ended becomes Faulted and the VM and
    /// debugger are told to stop before the jobs are drained, so every outstanding job ends as
    /// HandlerError. The service is told of the fault last.
    /// </summary>
    private void Fault(TelsarenRuntimeError error)
    {
        if (Interlocked.Exchange(ref _faulted, 1) != 0)
        {
            return;
        }
        _ended.TrySetResult(new HostedWebExecutionResult(HostedWebExecutionState.Faulted, error));
        _debugger?.RequestStop();
        _vm.RequestStop();
        _plugins?.Shutdown();
        foreach (WebRequestJob job in _inFlight.Keys)
        {
            _inFlight.TryRemove(job, out _);
            job.CompleteFromVm(WebRequestOutcome.HandlerError);
        }
        while (_mailbox.TryDequeue(out WebRequestJob? job))
        {
            job.CompleteFromVm(WebRequestOutcome.HandlerError);
        }
        _service.ReportIsolateFault(this, error);
    }

    /// <summary>
    /// Returns false when the isolate will not run again. Returns true when it is already scheduled
    /// or scheduling has begun.
    /// </summary>
    private bool SignalReady()
    {
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _faulted) != 0)
        {
            return false;
        }
        if (Interlocked.CompareExchange(ref _scheduled, 1, 0) != 0)
        {
            return true;
        }
        // Once disposal has begun and Ended is settled, no drain turn is needed, so the flag is
        // released.
        if (Volatile.Read(ref _disposing) != 0 && _ended.Task.IsCompleted)
        {
            Volatile.Write(ref _scheduled, 0);
            return false;
        }
        Volatile.Write(ref _queuedAt, Stopwatch.GetTimestamp());
        if (_service._scheduler.TrySchedule(this))
        {
            return true;
        }
        // If the scheduler cannot take the isolate now, scheduling continues asynchronously. If
        // that also fails, the flag is cleared so a later signal can try again.
        _ = CompleteDeferredScheduleAsync();
        return true;
    }

    private async Task CompleteDeferredScheduleAsync()
    {
        bool scheduled = await _service._scheduler
            .ScheduleWhenAvailableAsync(this)
            .ConfigureAwait(false);
        if (!scheduled)
        {
            Volatile.Write(ref _scheduled, 0);
        }
    }

    /// <summary>
    /// Steps run in order: mark disposing, stop the debugger and VM, wake the isolate so a drain
    /// turn settles Ended, and wait up to 5 s. Teardown then happens under the turn lock. _disposed
    /// is set only after the VM reset, and it stops any further scheduling.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposing, 1) != 0)
        {
            return;
        }
        _debugger?.RequestStop();
        _vm.HostedWebWorkAvailable = null;
        _vm.RequestStop();
        // Wake an idle isolate so it can flush accepted work and drain as Terminated.
        SignalReady();
        if (!_ended.Task.IsCompleted)
        {
            try
            {
                await _ended.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Proceed to reset VM-owned references.
            }
        }
        try
        {
            // Holding the turn lock keeps the reset from overlapping a turn still running after
            // the timeout. At service shutdown it is waited for at most 5 s: a turn still running
            // then releases it later, so the reset is skipped and the lock left undisposed.
            if (!await _turnSerial.WaitAsync(_service._stopping.IsCancellationRequested
                    ? TimeSpan.FromSeconds(5) : Timeout.InfiniteTimeSpan).ConfigureAwait(false))
            {
                return;
            }
            try
            {
                _vm.HostedWebWorkAvailable = null;
                if (_debugTargetId is not null)
                {
                    _service._debugController?.WorkerDebugRouter.UnregisterTarget(_debugTargetId);
                }
                _debugger?.Dispose();
                _debugTransport?.Dispose();
                _plugins?.Shutdown();
                _vm.Reset();
                Volatile.Write(ref _disposed, 1);
            }
            finally
            {
                _turnSerial.Release();
            }
        }
        catch
        {
            // A failure during cleanup must not mask the already-completed terminal transition.
        }
        // Reached after a successful teardown and after a swallowed teardown failure; skipped when
        // the lock wait at shutdown timed out.
        _turnSerial.Dispose();
    }
}
