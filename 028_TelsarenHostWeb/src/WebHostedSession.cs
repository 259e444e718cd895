/*
 * Adapts one session's VM to the shared WebVmScheduler. The constructor builds the VM, registers
 * the web standard library against a new WebRuntimeSession, and routes the VM's work-available
 * callback to Signal. After Start, Signal keeps at most one turn queued; the scheduler calls
 * RunSchedulerTurn and then CompleteSchedulerTurn, which clears the flag and requeues if work
 * remains. Started and Ended complete from turn results or a scheduler failure. DisposeAsync
 * forces a stop and waits briefly before detaching the runtime.
 */
using Telsaren.StdLib;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.VM;

namespace Telsaren.Host.Web;

/// <summary>
/// One browser session's application: its own VM and <see cref="WebRuntimeSession"/>, run in turns
/// on the host's <see cref="WebVmScheduler"/>. The first turn loads the app's definitions and starts
/// its App class; later turns pump the events and callbacks the browser and the runtime queue.
/// </summary>
public sealed class WebHostedSession : IWebVmSchedulerIsolate, IAsyncDisposable
{
    private readonly WebApplicationImage _image;
    private readonly WebVmScheduler _scheduler;
    private readonly string? _defaultPage;
    private readonly TaskCompletionSource<HostedWebExecutionResult> _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<HostedWebExecutionResult> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Held for a whole turn, so two turns of this VM never overlap.
    /// </summary>
    private readonly object _turnGate = new();
    /// <summary>
    /// 1 while a turn is queued or running, 0 otherwise; this flag stops duplicate enqueues.
    /// </summary>
    private int _scheduled;
    /// <summary>
    /// Set once by Start; until then Signal queues nothing.
    /// </summary>
    private int _startRequested;
    /// <summary>
    /// Stopwatch timestamp of the latest enqueue, exposed to the scheduler through
    /// QueuedAtTimestamp.
    /// </summary>
    private long _queuedAt;
    /// <summary>
    /// False until the first turn, which performs the load and startup instead of a pump.
    /// </summary>
    private bool _launched;
    private int _disposed;

    public WebHostedSession(
        string identifier,
        Action requestEnd,
        string queryString,
        WebApplicationImage image,
        WebDeploymentInput deployment,
        WebVmScheduler scheduler,
        string resourceRoot,
        IBlockingOperationScheduler? blockingOperations = null)
    {
        _image = image;
        _scheduler = scheduler;
        _defaultPage = deployment.DefaultPage;
        // Order matters: metadata and the standard library come first, and the runtime session
        // must exist before WebStdLib.Register receives it and before it attaches.
        Vm = new VM.VM
        {
            CommandLineArgs = [],
            ResourceRootDirectory = resourceRoot,
            BlockingOperationScheduler = blockingOperations,
        };
        image.ApplyMetadata(Vm);
        StdLibRegistry.Register(Vm, StdLibProfile.Web);
        Runtime = new WebRuntimeSession(Vm, deployment);
        WebStdLib.Register(Vm, Runtime);
        Runtime.AttachToVm();
        Vm.WebSessionContext = new WebSessionContext(identifier, requestEnd, queryString);
        // Any work the VM reports triggers Signal, which ignores it until Start has run.
        Vm.HostedWebWorkAvailable = () => Signal();
    }

    public VM.VM Vm { get; }

    public WebRuntimeSession Runtime { get; }

    /// <summary>Completes when the App's startup has run (or failed).</summary>
    public Task<HostedWebExecutionResult> Started => _started.Task;

    /// <summary>Completes when the application has finished, faulted or been stopped.</summary>
    public Task<HostedWebExecutionResult> Ended => _ended.Task;

    public bool IsPausedForDebugging => Vm.IsPausedInDebugger;

    long IWebVmSchedulerIsolate.QueuedAtTimestamp => Volatile.Read(ref _queuedAt);

    /// <summary>Queues the startup turn; false when the session was already started or disposed.</summary>
    public bool Start()
    {
        // Exchange makes Start succeed once, even when called concurrently.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _startRequested, 1) != 0)
            return false;
        return Signal();
    }

    public void RequestForcedStop()
    {
        // Signalling ensures a turn runs to observe the stop request.
        Vm.RequestStop();
        Signal();
    }

    public Task RequestGracefulShutdownAsync()
    {
        Vm.RequestGracefulShutdown();
        Signal();
        // The returned task is Ended, so awaiting it waits for the application to finish.
        return Ended;
    }

    bool IWebVmSchedulerIsolate.RunSchedulerTurn(int maximumMailboxItems)
    {
        lock (_turnGate)
        {
            // Once ended, further turns do nothing.
            if (_ended.Task.IsCompleted) return false;
            HostedWebExecutionResult result;
            if (!_launched)
            {
                _launched = true;
                // The first turn runs the image's isolate function as a script, which loads the
                // app's definitions.
                var load = Vm.Execute(new TelsarenClosure(_image.CreateIsolateFunction()), VMExecutionEntryPoint.Script);
                // The deployment's default page opens once the App's startup has run (queued after
                // the load, which resets the VM's page queue).
                if (load == InterpretResult.Ok && !string.IsNullOrWhiteSpace(_defaultPage))
                    Vm.QueueInitialWebPageActivation(_defaultPage);
                // A failed load becomes a Faulted result carrying the VM's last error, and startup
                // is skipped.
                result = load == InterpretResult.Ok
                    ? Vm.StartHostedWebApplication()
                    : new HostedWebExecutionResult(HostedWebExecutionState.Faulted, Vm.LastError);
                // Started completes after the first turn, whatever its state.
                _started.TrySetResult(result);
            }
            else
            {
                result = Vm.PumpHostedWebApplication();
            }
            // Terminal states complete both tasks; TrySetResult makes a second completion
            // harmless.
            if (result.State is HostedWebExecutionState.Faulted or HostedWebExecutionState.Finished
                or HostedWebExecutionState.Halted or HostedWebExecutionState.Stopped)
            {
                _started.TrySetResult(result);
                _ended.TrySetResult(result);
            }
            return result.State == HostedWebExecutionState.Faulted;
        }
    }

    void IWebVmSchedulerIsolate.CompleteSchedulerTurn()
    {
        // The flag is cleared before checking for work. A Signal that arrived mid-turn saw 1 and
        // queued nothing, so this check requeues instead of losing that work.
        Volatile.Write(ref _scheduled, 0);
        if (!_ended.Task.IsCompleted && Vm.HasHostedWebWork) Signal();
    }

    void IWebVmSchedulerIsolate.FailScheduler(Exception error)
    {
        // Errors other than RuntimeError are wrapped with the "Web session failure:" prefix.
        var fault = new HostedWebExecutionResult(HostedWebExecutionState.Faulted,
            error as RuntimeError ?? new RuntimeError("Web session failure: " + error.Message, Telsaren.Compiler.SourceLocation.None));
        _started.TrySetResult(fault);
        _ended.TrySetResult(fault);
        Vm.RequestStop();
    }

    /// <summary>
    /// A turn that overruns its time is handled by asking the VM to stop.
    /// </summary>
    void IWebVmSchedulerIsolate.RequestTurnTimeout(TimeSpan turnDuration) => Vm.RequestStop();

    private bool Signal()
    {
        // Returns false before Start or after the end, so callers can tell that nothing was
        // queued.
        if (Volatile.Read(ref _startRequested) == 0 || _ended.Task.IsCompleted) return false;
        // A turn is already pending, and it will see the new work.
        if (Interlocked.CompareExchange(ref _scheduled, 1, 0) != 0) return true;
        Volatile.Write(ref _queuedAt, System.Diagnostics.Stopwatch.GetTimestamp());
        // When the scheduler is full, enqueueing waits asynchronously. If that also fails, the
        // flag is cleared so a later Signal can try again.
        if (!_scheduler.TrySchedule(this))
            _ = ScheduleLaterAsync();
        return true;
    }

    private async Task ScheduleLaterAsync()
    {
        if (!await _scheduler.ScheduleWhenAvailableAsync(this).ConfigureAwait(false))
            Volatile.Write(ref _scheduled, 0);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does the work.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // A running session is forced to stop and given up to 5 seconds to end; after a timeout,
        // disposal continues anyway.
        if (Volatile.Read(ref _startRequested) != 0 && !_ended.Task.IsCompleted)
        {
            RequestForcedStop();
            try { await _ended.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        // The callback is cleared so late VM work cannot signal a disposed session.
        Vm.HostedWebWorkAvailable = null;
        Runtime.Detach();
        Runtime.Dispose();
    }
}
